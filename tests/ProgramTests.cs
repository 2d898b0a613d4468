/*
 * Tests of argument handling, error responses and logging, run without starting the exchange
 * service.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace PrilaRen.Drivers.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void MissingRequiredOptionPrintsHelpAndError()
        {
            // -pass is left out while the other required options are given, so both the help text
            // and the missing-option error appear.
            var output = Driver.Run("-method", "convert", "-id", "1", "-oib", "1", "-outputdir", Driver.NewFolder());

            Assert.Contains("-outputdir", output);
            Assert.Contains("(required)", output);
            Assert.Contains("Error: Missing required option: '-pass'", output);
        }

        [Fact]
        public void UnknownOptionAndBadDateAreErrors()
        {
            var dir = Driver.NewFolder();

            // RunAs supplies every required option, so the only error is the unknown name; the
            // second run passes a date with no time part.
            Assert.Contains("Error: Unknown option: '-colour'", Driver.RunAs("alfa", dir, "-method", "getstatus", "-colour", "red"));
            Assert.Contains("Error: Option '-startdate' expects a date", Driver.RunAs("alfa", dir, "-method", "getstatus", "-startdate", "2026-12-01"));
        }

        [Fact]
        public void UnknownMethodWritesErrorResponse()
        {
            var dir = Driver.NewFolder();

            var output = Driver.RunAs("alfa", dir, "-method", "fly");

            Assert.Contains("Error: Unrecognized API method!", output);
            // An unknown method still writes an error response file, with the same message that is
            // printed.
            var response = File.ReadAllText(Path.Combine(dir, "response.xml"));
            Assert.Contains("<Status>error</Status>", response);
            Assert.Contains("Unrecognized API method!", response);
        }

        [Fact]
        public void LogHoldsArgumentsWithPasswordMasked()
        {
            var dir = Driver.NewFolder();

            // Run rather than RunAs, so the id and password are distinctive strings to search for.
            Driver.Run("-method", "fly", "-id", "logged-user", "-pass", "secret-pass", "-oib", "1", "-outputdir", dir, "-hidemessagebox");

            // Concatenates every log file in the shared application-data folder, since all runs in
            // the test session write there.
            var log = string.Concat(Directory.GetFiles(Path.Combine(Driver.AppData, "PrilaRen.Drivers", "Log")).Select(File.ReadAllText));
            Assert.Contains("\"Id\":\"logged-user\"", log);
            Assert.Contains("\"Pass\":\"xxxxxxxx\"", log);
            Assert.DoesNotContain("secret-pass", log);
        }
    }
}
