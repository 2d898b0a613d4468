/*
 * Runs the command-line tool once: it makes sure the log folders exist, registers the accepted
 * options, parses the arguments, runs the chosen operation and finally logs the arguments with the
 * password masked. The steps must stay in this order, since parsing needs the registered options
 * and execution needs the parsed arguments. Errors are printed, written as an error response.xml
 * in the output directory when it exists, logged, and shown in a message box unless
 * -hidemessagebox was given. Anything escaping these handlers is only printed by Main.
 */
using PrilaRen.Drivers.Helpers;
using PrilaRen.Drivers.Logic;
using System;
using System.Windows.Forms;
using System.IO;
using System.Xml.Serialization;
using XMLObjects.Validation;
using XMLObjects.Helpers;
using XMLObjects.Helpers.Transformers;
using PrilaRen.Drivers.Entities;

namespace PrilaRen.Drivers
{
    internal class Program
    {
        private static CMDLineParser parser;
        private static Arguments arguments;
        /// <summary>
        /// Stays false until arguments parse, so errors from parsing itself always show the box.
        /// </summary>
        private static bool hideMsgBox = false;

        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                CheckFolders();

                Init();

                // ParseArgs handles its own errors, so after a failed parse Execute still runs
                // with null arguments and reports them as missing.
                ParseArgs(args);

                Execute();

                // Execute catches its exceptions, so logging also follows failed operations.
                LogEvent();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        private static void CheckFolders()
        {
            if (!Directory.Exists(Log.LocalAppDirectory))
            {
                Directory.CreateDirectory(Log.LocalAppDirectory);
            }
            if (!Directory.Exists(Log.LogFolder))
            {
                Directory.CreateDirectory(Log.LogFolder);
            }
        }

        private static void Execute()
        {
            try
            {
               var methodProcessor = new MethodProcessor(arguments);
                methodProcessor.Run();

                string msg = methodProcessor.OutputResult();

                if (!string.IsNullOrEmpty(msg))
                    Console.WriteLine(msg);

                // A Result without Success shows its error text, already printed above, in the box
                // and the log.
                if (!methodProcessor.Result.Success)
                    ShowError(msg);
            }
            catch (CMDLineParser.CMDLineParserException ex)
            {
                // Parser errors, such as an unrecognized method, print the usage text first.
                Console.Write(parser.HelpMessage());
                Console.WriteLine();
                Console.WriteLine("Error: " + ex.Message);
                OutputError(ex.Message);

                ShowError(ex);
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                while (ex.InnerException != null)
                {
                    // Each inner exception is appended on its own line through its ToString, so
                    // its type and stack trace are included along with its message.
                    msg += string.Format("{0}{1}", Environment.NewLine, ex.InnerException);
                    ex = ex.InnerException;
                }

                Console.WriteLine("Error: " + msg);
                OutputError(msg);

                ShowError(msg);
            }
        }

        private static void ParseArgs(string[] args)
        {
            try
            {
                parser.Parse(args);

                // Built from the parser's option list; only once this succeeds can the message-box
                // switch be read.
                arguments = new Arguments(parser.Options);//Konstruktor
                if (arguments != null)
                    hideMsgBox = arguments.HideMessageBox;
            }
            catch(CMDLineParser.CMDLineParserException ex)
            {
                Console.Write(parser.HelpMessage());
                Console.WriteLine();
                Console.WriteLine("Error: " + ex.Message);
                OutputError(ex.Message);

                ShowError(ex.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                OutputError(ex.Message);

                ShowError(ex.Message);
            }
        }

        private static void Init()
        {
            InitParser();
        }

        private static void InitParser()
        {
            parser = new CMDLineParser();
            parser.AddStringParameter("-method", "API metoda", true);
            parser.AddStringParameter("-id", "id korisnika", true);
            parser.AddStringParameter("-pass", "lozinka korisnika", true);
            parser.AddStringParameter("-oib", "oib subjekta pod kojim korisnik djeluje", true);
            parser.AddStringParameter("-pj", "poslovna jedinica subjekta pod kojom korisnik djeluje", false);
            parser.AddStringParameter("-softwareid", "softwareId integriranog rješenja", false);
            parser.AddStringParameter("-container", "varijabla oznake inbox ili outbox za provjeru računa i statusa", false);
            parser.AddStringParameter("-query", "varijabla koja sadržava upit", false);
            parser.AddStringParameter("-type", "varijabla koja označava tip dokumenta", false);

            // Dates must be given in this form; the parser converts them to DateTime, which
            // Arguments reads back as DateTime?.
            const string dateTimeFormat = "yyyy-MM-ddTHH:mm:ss";

            parser.AddDateTimeParameter("-startdate", "početni datum i vrijeme formata " + dateTimeFormat, false, dateTimeFormat);
            parser.AddDateTimeParameter("-enddate", "završni datum i vrijeme formata " + dateTimeFormat, false, dateTimeFormat);

            parser.AddStringParameter("-filename", "putanja do xml dokumenta", false);
            parser.AddStringParameter("-outputdir", "putanja do output direktorija gdje će biti smješten response sa servera", true);

            // A switch without a value, read back as bool? and defaulting to false.
            parser.AddBoolSwitch("-hidemessagebox", "sakrij windows prozor s greškama");
            parser.AddStringParameter("-paramid", "varijabla koja sadržava id dokumenta u upitu", false);
            parser.AddStringParameter("-paramoib", "varijabla koja sadržava oib u upitu", false);
            parser.AddStringParameter("-xmlformat", "naziv formata u koji treba konvertirati UBL", false);
        }

        private static void ShowError(string msg)
        {
            Log.Write(msg, LogSeverity.Error);
            if (!hideMsgBox)
                MessageBox.Show(msg, "Moj-eRačun greška!", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
        }
        private static void ShowError(Exception ex)
        {
            Log.Write(ex, "");
            if (!hideMsgBox)
                MessageBox.Show(ex.Message, "Moj-eRačun greška!", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
        }

        private static void OutputError(string message)
        {
            // Written only when the output directory is given and exists; otherwise nothing is
            // written here.
            if (!string.IsNullOrEmpty(arguments?.OutputDir)
                && Directory.Exists(arguments.OutputDir))
            {
                var outputFile = PlatformHelper.GetPath(Path.Combine(arguments.OutputDir, "response.xml"));

                if (File.Exists(outputFile))
                {
                    // Removed first, so if writing the error fails no earlier response is left
                    // behind; response.xml is also the name a successful operation's response
                    // uses.
                    File.Delete(outputFile);
                }

                var resp = new Response()
                {
                    Status = "error",
                    Message = message
                };

                try
                {
                    resp.Write(outputFile);
                }
                catch (Exception e)
                {
                    // A failed write is shown and printed but not rethrown, so reporting of the
                    // original error still finishes.
                    ShowError(e);
                    Console.WriteLine(e.Message);
                }
            }
        }

        private static void LogEvent()
        {
            string message = "";

            if (arguments != null)
            {
                message = arguments.Serialize();
                // The password value is replaced wherever it appears in the serialized text before
                // the line is logged.
                message = message.Replace(arguments.Pass, "xxxxxxxx");
            }
            else
            {
                message = "No arguments";
            }

            Log.Write(message, LogSeverity.Info);
        }
    }
}
