/*
 * End-to-end tests of the exchange methods. Each test drives the built program as two users, alfa
 * and beta, each writing into its own new folder, against a local Python service that the fixture
 * starts once for the whole class. xUnit creates a new ExchangeTests instance for each test, so
 * the folders are fresh, but the service and the invoices it stores are shared by all tests. That
 * is why results are mostly matched by electronic id rather than counted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace PrilaRen.Drivers.Tests
{
    /// <summary>
    /// Starts the stand-in of the exchange service from stubs/ on the port of App.config's server.
    /// </summary>
    public class ExchangeServiceFixture : IDisposable
    {
        /// <summary>
        /// Handle to the python3 process, killed when xUnit disposes the fixture after the class's
        /// tests.
        /// </summary>
        private readonly Process service;

        public ExchangeServiceFixture()
        {
            // The first add element whose key is server gives the service URL, of which only the
            // port is used; startup fails if no such element exists.
            var server = XDocument.Load(Path.Combine(Driver.Root, "src", "App.config")).Descendants("add").First(a => (string)a.Attribute("key") == "server");
            var port = new Uri((string)server.Attribute("value")).Port;
            service = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Driver.Root, "stubs", "exchange_service.py") + "\"") { UseShellExecute = false });

            // Polls up to 50 times, 200 ms apart (about ten seconds in all), until a TCP
            // connection to the port succeeds. The first success returns, and the probe connection
            // closes at once.
            for (int i = 0; i < 50; i++)
            {
                try
                {
                    using (new TcpClient("localhost", port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(200);
                }
            }
            // Reached only when all 50 attempts fail.
            throw new Exception("The stand-in of the exchange service did not start");
        }

        public void Dispose()
        {
            service.Kill();
        }
    }

    public class ExchangeTests : IClassFixture<ExchangeServiceFixture>
    {
        private const string Since = "2000-01-01T00:00:00";
        /// <summary>
        /// Tomorrow's time keeps invoices sent during the run inside the date window queried below.
        /// </summary>
        private static readonly string Until = DateTime.Now.AddDays(1).ToString("yyyy-MM-ddTHH:mm:ss");
        /// <summary>
        /// Field initializers run for each test instance, so each test gets new folders for both
        /// users.
        /// </summary>
        private readonly string alfa = Driver.NewFolder();
        private readonly string beta = Driver.NewFolder();

        private string Read(string dir, string name)
        {
            return File.ReadAllText(Path.Combine(dir, name));
        }

        /// <summary>
        /// Alfa sends the invoice to Beta and returns its electronic id.
        /// </summary>
        private string Send(string file = "invoice.xml")
        {
            Assert.Equal("ok", Driver.RunAs("alfa", alfa, "-method", "send", "-softwareid", "S1", "-filename", Path.Combine(Driver.Data, file)).Trim());
            // The id is the digits after "with id " in the sender's response.xml; with no match,
            // the group yields an empty string rather than failing.
            return Regex.Match(Read(alfa, "response.xml"), @"with id (\d+)").Groups[1].Value;
        }

        private string[] Transformed()
        {
            // File names only, sorted, so comparisons with expected arrays do not depend on
            // directory order.
            return Directory.GetFiles(Path.Combine(beta, "transformed\\")).Select(Path.GetFileName).OrderBy(f => f).ToArray();
        }

        [Fact]
        public void SentInvoicesAreReceivedAndConverted()
        {
            // Takes what other tests left in Beta's inbox first.
            Driver.RunAs("beta", beta, "-method", "receivenew", "-softwareid", "S1");
            // One plain and one signed invoice, both sent by alfa.
            var ids = new[] { Send(), Send("invoice-signed.xml") };

            // With a profile given, each received invoice is also converted into the transformed
            // folder.
            Assert.Equal("ok", Driver.RunAs("beta", beta, "-method", "receivenew", "-softwareid", "S1", "-xmlformat", "PrilaRenInvoice").Trim());
            Assert.All(ids, id => Assert.Contains("<ElectronicId>" + id + "</ElectronicId>", Read(beta, "invoicearray.xml")));
            // Exactly two files numbered in sequence, one per received invoice. This count holds
            // only because the earlier call emptied the inbox.
            Assert.Equal(new[] { "000001.xml", "000002.xml" }, Transformed());
            Assert.All(Transformed(), f => Assert.Contains("<PayableAmount>125.00</PayableAmount>", Read(beta, "transformed\\/" + f)));

            // A container and date-window query returns the same invoices again, even after
            // receivenew fetched them.
            Assert.Equal("ok", Driver.RunAs("beta", beta, "-method", "receive", "-container", "inbox", "-startdate", Since, "-enddate", Until, "-softwareid", "S1").Trim());
            Assert.All(ids, id => Assert.Contains("<ElectronicId>" + id + "</ElectronicId>", Read(beta, "invoicearray.xml")));

            // The next run leaves only its own invoice, split and converted.
            var next = Send();
            Assert.Equal("ok", Driver.RunAs("beta", beta, "-method", "receivenew", "-softwareid", "S1", "-xmlformat", "PrilaRenInvoice-reduced").Trim());
            Assert.Contains("<ElectronicId>" + next + "</ElectronicId>", Read(beta, "invoicearray.xml"));
            // Numbering starts again at 000001 for the new run.
            Assert.Equal(new[] { "000001.xml" }, Transformed());
        }

        [Fact]
        public void ReceivedInvoiceShowsInStatusAndCanBeResentAndPrinted()
        {
            var id = Send();

            // Fetching by id writes both the invoice itself and its converted form.
            Assert.Equal("ok", Driver.RunAs("beta", beta, "-method", "receivebyid", "-softwareid", "S1", "-paramid", id, "-xmlformat", "PrilaRenInvoice").Trim());
            Assert.Contains("<cbc:ID>7-1-1</cbc:ID>", Read(beta, "invoice.xml"));
            Assert.Contains("<Number>7-1-1</Number>", Read(beta, "invoice-transformed.xml"));

            Assert.Equal("ok", Driver.RunAs("alfa", alfa, "-method", "getstatusbyid", "-paramid", id).Trim());
            // The sender sees Received once beta has fetched the invoice, both by id and by date
            // window.
            Assert.Contains("<ElectronicId>" + id + "</ElectronicId><Number>7-1-1</Number><Status>Received</Status>", Read(alfa, "data.xml"));
            Assert.Equal("ok", Driver.RunAs("alfa", alfa, "-method", "getstatus", "-startdate", Since, "-enddate", Until).Trim());
            Assert.Contains("<ElectronicId>" + id + "</ElectronicId><Number>7-1-1</Number><Status>Received</Status>", Read(alfa, "data.xml"));

            // Resending by the sender sets the status back to Sent. The receiver may not resend,
            // and the service's 404 shows up in the program output.
            Assert.Equal("ok", Driver.RunAs("alfa", alfa, "-method", "resend", "-paramid", id).Trim());
            Driver.RunAs("alfa", alfa, "-method", "getstatusbyid", "-paramid", id);
            Assert.Contains("<Status>Sent</Status>", Read(alfa, "data.xml"));
            Assert.Contains("404", Driver.RunAs("beta", beta, "-method", "resend", "-paramid", id));

            // ispisi, run by the receiver, puts the invoice amount and currency into response.xml.
            Assert.Equal("ok", Driver.RunAs("beta", beta, "-method", "ispisi", "-paramid", id).Trim());
            Assert.Contains("Amount: 125.00 EUR", Read(beta, "response.xml"));
        }

        [Fact]
        public void SubjectsAndBusinessUnitsAreLookedUp()
        {
            // A query containing an ampersand still matches alfa's subject and excludes beta's.
            Assert.Equal("ok", Driver.RunAs("beta", beta, "-method", "getsubjekt", "-query", "A & c").Trim());
            Assert.Contains("<Oib>12345678901</Oib>", Read(beta, "data.xml"));
            Assert.DoesNotContain("98765432109", Read(beta, "data.xml"));

            Assert.Equal("ok", Driver.RunAs("beta", beta, "-method", "getpj", "-paramoib", "12345678901").Trim());
            // The business units for 12345678901 come back as the root's children, in exactly this
            // order.
            Assert.Equal(new[] { "Zagreb", "Split" }, XDocument.Load(Path.Combine(beta, "data.xml")).Root.Elements().Select(e => e.Value));
        }

        /// <summary>
        /// Runs once for each list method, with its sample file and the entry count the service
        /// reports storing.
        /// </summary>
        [Theory]
        [InlineData("adresar", "ddoc.xml", "1 entries stored")]
        [InlineData("updatesblist", "sblist.xml", "2 entries stored")]
        public void ListIsValidatedThenStored(string method, string file, string stored)
        {
            Assert.Equal("ok", Driver.RunAs("alfa", alfa, "-method", method, "-filename", Path.Combine(Driver.Data, file)).Trim());
            Assert.Contains(stored, Read(alfa, "response.xml"));

            var invalid = Path.Combine(alfa, file);
            // Turning a digit into a letter in one identifier breaks a schema pattern, so the
            // edited copy in alfa's folder must be rejected.
            File.WriteAllText(invalid, File.ReadAllText(Path.Combine(Driver.Data, file)).Replace("98765432109", "9876543210x"));
            Assert.Contains("The Pattern constraint failed", Driver.RunAs("alfa", alfa, "-method", method, "-filename", invalid));
            Assert.Contains("<Status>error</Status>", Read(alfa, "response.xml"));
        }

        [Fact]
        public void WrongPasswordEndsInServiceError()
        {
            // Uses Run directly so the password can differ from the one RunAs derives.
            var output = Driver.Run("-method", "getstatusbyid", "-paramid", "1", "-id", "alfa", "-pass", "wrong", "-oib", "12345678901", "-outputdir", alfa, "-hidemessagebox");

            // The service's refusal reaches both the output and response.xml.
            Assert.Contains("Error: Wrong user id, password or OIB", output);
            Assert.Contains("<Status>error</Status>", Read(alfa, "response.xml"));
        }
    }
}
