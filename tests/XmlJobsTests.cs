/*
 * Tests of the local XML jobs, convert and validate, run on copies of the sample data. The folder
 * is new for each test instance, so within a test each run sees the files written by the one
 * before.
 */
using System.IO;
using Xunit;

namespace PrilaRen.Drivers.Tests
{
    public class XmlJobsTests
    {
        private readonly string dir = Driver.NewFolder();

        /// <summary>
        /// Copies a sample file under a new name, optionally replacing one piece of text, and
        /// returns the copy's path; the edited copies give the invalid or altered documents the
        /// tests need.
        /// </summary>
        private string Copy(string name, string target, string from = null, string to = null)
        {
            var text = File.ReadAllText(Path.Combine(Driver.Data, name));
            var path = Path.Combine(dir, target);
            File.WriteAllText(path, from == null ? text : text.Replace(from, to));
            return path;
        }

        [Fact]
        public void ConvertWritesReducedByDefaultAndFullOnRequest()
        {
            var invoice = Copy("invoice.xml", "invoice.xml");
            var transformed = Path.Combine(dir, "invoice-transformed.xml");

            // Without -xmlformat the reduced profile applies, and its output has no line items.
            Assert.Equal("ok", Driver.RunAs("alfa", dir, "-method", "convert", "-filename", invoice).Trim());
            var reduced = File.ReadAllText(transformed);
            Assert.Contains("<ProfileID>PrilaRenInvoice-reduced</ProfileID>", reduced);
            Assert.Contains("<Number>7-1-1</Number>", reduced);
            Assert.Contains("<CustomerOib>98765432109</CustomerOib>", reduced);
            Assert.Contains("<PayableAmount>125.00</PayableAmount>", reduced);
            Assert.DoesNotContain("<Lines>", reduced);

            // The full profile keeps the lines and writes the supplier name with its ampersand
            // escaped, overwriting the same output file.
            Assert.Equal("ok", Driver.RunAs("alfa", dir, "-method", "convert", "-filename", invoice, "-xmlformat", "PrilaRenInvoice").Trim());
            var full = File.ReadAllText(transformed);
            Assert.Contains("<ProfileID>PrilaRenInvoice</ProfileID>", full);
            Assert.Contains("<Name>Paper</Name>", full);
            Assert.Contains("<SupplierName>Alfa &amp; Co d.o.o.</SupplierName>", full);

            // An unknown profile ends with the same text XmlTransformer throws when a stylesheet
            // resource is missing.
            Assert.Contains("Error: No transformation for profile 'Nope'!", Driver.RunAs("alfa", dir, "-method", "convert", "-filename", invoice, "-xmlformat", "Nope"));
        }

        [Fact]
        public void ValidateReportsSchemaAndSignature()
        {
            // A valid signed invoice passes both the schema and the signature check, yet
            // response.xml still reports error status.
            var output = Driver.RunAs("alfa", dir, "-method", "validate", "-filename", Copy("invoice-signed.xml", "invoice-signed.xml"));
            Assert.Contains("Schema validation result:" + System.Environment.NewLine + "ok", output);
            Assert.Contains("Signature valid: True", output);
            Assert.Contains("<Status>error</Status>", File.ReadAllText(Path.Combine(dir, "response.xml")));

            // Changing the amount inside a signed copy invalidates the signature, and an unsigned
            // invoice also reports False.
            Assert.Contains("Signature valid: False", Driver.RunAs("alfa", dir, "-method", "validate", "-filename", Copy("invoice-signed.xml", "changed.xml", "125.00", "126.00")));

            Assert.Contains("Signature valid: False", Driver.RunAs("alfa", dir, "-method", "validate", "-filename", Copy("invoice.xml", "invoice.xml")));
        }

        [Fact]
        public void ValidateRejectsInvalidAndUnknownDocuments()
        {
            // Removing the issue date leaves DocumentCurrencyCode where the schema expects another
            // element, and no signature check follows a schema failure.
            var output = Driver.RunAs("alfa", dir, "-method", "validate", "-filename", Copy("invoice.xml", "missing.xml", "<cbc:IssueDate>2026-12-01</cbc:IssueDate>", ""));
            Assert.Contains("has invalid child element 'DocumentCurrencyCode'", output);
            Assert.DoesNotContain("Signature valid", output);

            File.WriteAllText(Path.Combine(dir, "other.xml"), "<Other/>");
            // A root that is neither an invoice, SBList nor DDOC is reported with this message.
            Assert.Contains("Version not found!", Driver.RunAs("alfa", dir, "-method", "validate", "-filename", Path.Combine(dir, "other.xml")));
        }
    }
}
