/*
 * Executes one server operation chosen by the method option. Run maps the name to a handler;
 * handlers check their required options, which throws the parser's missing-option exception, and
 * most then call CheckAuth and post to their endpoint. Request bodies are the options serialized
 * as JSON with the text of the file option, and responses are written in the output directory
 * under a name taken from the result type. Handlers leave their outcome in Result and report
 * failures as exceptions out of Run. Received invoices can be converted to another XML format,
 * split into one file per invoice for batch receives.
 */
using PrilaRen.Drivers.Abstract;
using PrilaRen.Drivers.Helpers;
using PrilaRen.Drivers.Entities;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using XMLObjects.Helpers;
using XMLObjects.Helpers.Transformers;
using XMLObjects.Validation;

namespace PrilaRen.Drivers.Logic
{
    public class MethodProcessor
    {
        private Arguments args;
        /// <summary>
        /// Base address read from the app settings; endpoint paths are appended to it with no
        /// separator, so the setting has to end with a slash.
        /// </summary>
        private string server = ConfigurationManager.AppSettings["server"];
        private string xmlFileLoc;

        public MethodProcessor(Arguments args)
        {
            // Starts out unsuccessful, since a new Result has Success false until a handler
            // replaces it.
            Result = new Result();
            this.args = args;
            // Captured once so GetArgsAsBytes embeds the same file for every request in a run,
            // including the auth request. Null arguments are left for Run to reject.
            xmlFileLoc = args?.FileName;
        }

        public Result Result
        {
            get;
            private set;
        }

        public string OutputResult()
        {
            if (Result != null)
            {
                return Result.OutputResult();
            }
            else
            {
                return "No result!";
            }
        }

        public void Run()
        {
            try
            {
                if (args != null)
                {
                    // Names match exactly and case-sensitively; a null or unknown method falls to
                    // default.
                    switch (args.Method)
                    {
                        case "send":
                            Send();
                            break;
                        case "resend":
                            Resend();
                            break;
                        case "receive":
                            Receive();
                            break;
                        case "receivebyid":
                            ReceiveById();
                            break;
                        case "receivenew":
                            ReceiveNew();
                            break;
                        case "getstatus":
                            GetStatus();
                            break;
                        case "getstatusbyid":
                            GetStatusById();
                            break;
                        case "getsubjekt":
                            GetSubjekt();
                            break;
                        case "getpj":
                            GetPJ();
                            break;
                        case "adresar":
                            Adresar();
                            break;
                        case "updatesblist":
                            UpdateSBList();
                            break;
                        case "ispisi":
                            Ispisi();
                            break;
                        case "convert":
                            Convert();
                            break;
                        case "validate":
                            Validate();
                            break;
                        default:
                            throw new CMDLineParser.CMDLineParserException("Unrecognized API method!");
                    }
                }
                else
                {
                    throw new NullReferenceException("Please supply arguments!");
                }
            }
            catch (CMDLineParser.CMDLineParserException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void Validate()
        {
            var xml = XmlVersion.GetVersion(args.FileName);

            if (xml == null)
                throw new ArgumentNullException("Version not found!");

            // The schema comes from the version detected in the file, and ValidateXML validates
            // that same file option.
            Result = ValidateXML(xml.GetSchema());

            if (Result == null)
                throw new Exception("Result is null!");

            // Success is forced false so OutputResult prints "error" followed by every collected
            // message, including the signature line, and the report reaches the user through the
            // thrown exception, which Program prints, writes to the response file and shows in the
            // error box.
            Result.Success = false;

            throw new ArgumentException(Result.OutputResult());
        }

        private void UpdateSBList()
        {
            ValidateUpdateSBList();

            // Schema validation runs before any network call, so an invalid file stops the
            // operation without contacting the server.
            var schemaValidation = ValidateXML(SchemaType.SchemaSBList);//validira prema aktualnoj šemi

            if (!schemaValidation.Success)
            {
                Result = schemaValidation;
                throw new ArgumentException(Result.OutputResult());
            }
            else
            {
                CheckAuth();

                var url = server + "exchange/updatesblist";

                // The body carries the file text through GetArgsAsBytes, read from the path
                // captured in the constructor.
                Result = SendRequest(url, ResultType.response);
            }
        }

        private void ValidateUpdateSBList()
        {
            ValidateAuth();

            Validate("-filename");
        }

        private void Adresar()
        {
            ValidateAdresar();

            var schemaValidation = ValidateXML(SchemaType.SchemaDDOC);//validira prema aktualnoj šemi

            if (!schemaValidation.Success)
            {
                Result = schemaValidation;
                throw new ArgumentException(Result.OutputResult());
            }
            else
            {
                CheckAuth();

                var url = server + "exchange/adresar";

                Result = SendRequest(url, ResultType.response);
            }
        }

        private void ValidateAdresar()
        {
            ValidateAuth();

            Validate("-filename");
        }

        private void GetPJ()
        {
            ValidateGetPJ();

            var url = server + "exchange/getpj?oib=" + args.ParamOib;

            // Unlike the other server calls this lookup skips authentication, sends no body and
            // asks for no output file; the returned text is parsed as a list of strings and
            // written to the data output file here.
            Result = HttpRequester.SendRequest(url, null, ResultType.none, "", "POST", "application/x-www-form-urlencoded", true);
            Result.OutputString.Deserialize<List<string>>().Write(GetOutputFileName(ResultType.data));
        }

        private void ValidateGetPJ()
        {
            Validate("-paramoib");
        }

        private void GetSubjekt()
        {
            ValidateGetSubjekt();

            CheckAuth();

            // The query text is encoded, so characters reserved in URLs reach the server intact.
            var url = server + "exchange/getsubjekt?query=" + Uri.EscapeDataString(args.Query);

            // Calls the requester directly to use a form content type instead of SendRequest's
            // JSON default.
            Result = HttpRequester.SendRequest(url, GetArgsAsBytes(), ResultType.data, GetOutputFileName(ResultType.data), "POST", "application/x-www-form-urlencoded", true);
        }

        private void ValidateGetSubjekt()
        {
            ValidateAuth();
            Validate("-query");
        }

        private void GetStatusById()
        {
            ValidateGetStatusById();

            CheckAuth();

            var url = server + "exchange/getstatus/" + args.ParamId;

            Result = SendRequest(url, ResultType.data);
        }

        private void ValidateGetStatusById()
        {
            ValidateAuth();
            Validate("-paramid");
        }

        private void GetStatus()
        {
            ValidateGetStatus();

            CheckAuth();

            var url = server + "exchange/getstatus/";

            // The date range is not part of the URL; it travels in the JSON body as StartDate and
            // EndDate.
            Result = SendRequest(url, ResultType.data);
        }

        private void ValidateGetStatus()
        {
            ValidateAuth();
            Validate("-startdate");
            Validate("-enddate");
        }

        private void ReceiveById()
        {
            ValidateReceiveById();
            CheckAuth();

            var url = server + "exchange/receive/" + args.ParamId;

            // Writes the invoice to the output file named after ResultType.invoice, which is the
            // invoice.xml path converted below.
            Result = SendRequest(url, ResultType.invoice);

            // Conversion runs only after a successful receive and only when a target format was
            // given.
            if (!string.IsNullOrEmpty(args.XmlFormat) && Result.Success)
            {
                // Conversion writes next to its input, e.g. out\invoice.xml becomes
                // out\invoice-transformed.xml; an exception from it escapes Run instead of
                // clearing Success.
                var transform = Convert(Path.Combine(args.OutputDir, "invoice.xml"), args.XmlFormat);
                Result.Success = transform;

                if (!transform)
                    Result.Messages.Add("Conversion failed!");
            }
        }

        private void ValidateReceiveById()
        {
            ValidateAuth();
            Validate("-softwareid");
            Validate("-paramid");
        }

        private void Receive()
        {
            ValidateReceive();

            CheckAuth();

            var url = server + "exchange/receive/";

            // The batch response is stored as invoicearray.xml, the file ConvertArray splits.
            Result = SendRequest(url, ResultType.invoicearray);

            if (!string.IsNullOrEmpty(args.XmlFormat) && Result.Success)
            {
                var transform = ConvertArray();
                Result.Success = transform;

                if (!transform)
                    Result.Messages.Add("Conversion failed!");
            }
        }

        private void ValidateReceive()
        {

            ValidateAuth();
            Validate("-container");
            Validate("-startdate");
            Validate("-enddate");
            Validate("-softwareid");
        }

        private void ReceiveNew()
        {
            ValidateReceiveNew();

            CheckAuth();

            var url = server + "exchange/receivenew/";

            Result = SendRequest(url, ResultType.invoicearray);

            if (!string.IsNullOrEmpty(args.XmlFormat) && Result.Success)
            {
                var transform = ConvertArray();
                Result.Success = transform;

                if (!transform)
                    Result.Messages.Add("Conversion failed!");
            }
        }

        private void ValidateReceiveNew()
        {
            ValidateAuth();
            Validate("-softwareid");
        }

        private void Resend()
        {
            ValidateResend();

            CheckAuth();

            var url = server + "exchange/resend/" + args.ParamId;

            Result = SendRequest(url, ResultType.response);
        }

        private void ValidateResend()
        {
            ValidateAuth();
            Validate("-paramid");
        }

        private void Ispisi()
        {
            ValidateIspisi();

            CheckAuth();

            var url = server + "exchange/ispisi/" + args.ParamId;

            // Same direct call as GetSubjekt, but the response goes to response.xml.
            Result = HttpRequester.SendRequest(url, GetArgsAsBytes(), ResultType.response, GetOutputFileName(ResultType.response), "POST", "application/x-www-form-urlencoded", true);
        }

        private void ValidateIspisi()
        {
            ValidateAuth();
            Validate("-paramid");
        }

        private void Send()
        {
            ValidateSend();

            CheckAuth();

            var url = server + "exchange/send";

            Result = SendRequest(url, ResultType.response);
        }

        private void ValidateSend()
        {
            ValidateAuth();
            Validate("-softwareid");
            // The file is mandatory because its text is the document sent inside the JSON body.
            Validate("-filename");
        }

        private bool Transform(string source, out string dest)
        {
            var xml = XmlVersion.GetVersion(source);

            if (xml == null)
                throw new ArgumentNullException("Version not found!");

            if (xml.ProfileID.ID == "PrilaRenInvoice")
            {
                dest = source;
            }
            else
            {
                dest = source.Insert(source.LastIndexOf('.'), "-transformed");

                new XmlTransformer().Transform(source, dest, "PrilaRenInvoice");
            }

            return true;
        }

        /// <summary>
        /// Credentials every authenticated operation needs; CheckAuth posts them in the JSON body.
        /// </summary>
        private void ValidateAuth()
        {
            Validate("-id");
            Validate("-pass");
            Validate("-oib");
        }


        private void Validate(string arg)
        {
            args.ValidateArgument(arg);
        }

        private bool Convert(string source, string profileID) // ovo profileID se koristi za određivanje kojoj xslt transformaciji pristupiti
        {
            var xml = XmlVersion.GetVersion(source);

            if (xml == null)
                throw new ArgumentNullException("Version not found!");

            // The output name gets "-transformed" before the last dot, e.g. a.b\inv.xml becomes
            // a.b\inv-transformed.xml; a path with no dot makes Insert throw because LastIndexOf
            // returns -1.
            var dest = source.Insert(source.LastIndexOf('.'), "-transformed");

            new XmlTransformer().Transform(source, dest, profileID);

            return true;
        }

        private bool ConvertArray()
        {
            var tempDir = Path.Combine(args.OutputDir, "_tempDir\\");
            var transformDir = Path.Combine(args.OutputDir, "transformed\\");

            // Split and converted files of an earlier run go first, so only this run's invoices are
            // converted and left in the transformed folder.
            if (Directory.Exists(tempDir))
                Directory.Delete(tempDir, true);
            if (Directory.Exists(transformDir))
                Directory.Delete(transformDir, true);
            Directory.CreateDirectory(tempDir);//svi xml direktorij
            Directory.CreateDirectory(transformDir);//svi transformed direktorij

            // FileShare.ReadWrite lets the batch file open even if another process has it open for
            // reading or writing.
            using (FileStream fs = new FileStream(Path.Combine(args.OutputDir, "invoicearray.xml"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096))
            {
                XmlReader r = XmlReader.Create(fs);
                int i = 1;
                // ReadOuterXml already advances past the element, so the loop calls Read only for
                // other nodes before testing the next one.
                r.Read();
                while (!r.EOF)
                {
                    if (r.NodeType == XmlNodeType.Element && r.LocalName == "OutgoingInvoicesData")
                    {
                        // Files are numbered in document order and zero-padded to six digits, e.g.
                        // the third invoice becomes 000003.xml, so names sort in the same order up
                        // to 999999.
                        string tempFile = Path.Combine(tempDir, i.ToString().PadLeft(6, '0') + ".xml");
                        // Each fragment gets its own declaration so it stands alone as a document;
                        // the declared utf-8 matches the BOM-less UTF-8 encoding used to write it.
                        string invoiceXml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + r.ReadOuterXml();
                        File.WriteAllText(tempFile, invoiceXml, new UTF8Encoding(false));
                        i++;
                    }
                    else
                        r.Read();
                }
            }

            foreach (var file in new DirectoryInfo(tempDir).GetFiles())
            {
                // Converted copies keep the split file's name, so transformed\000003.xml is the
                // third invoice.
                new XmlTransformer().Transform(file.FullName, Path.Combine(transformDir, file.Name), args.XmlFormat);
            }

            return true;
        }

        private bool Convert()
        {
            Validate("-filename");

            // Without an explicit format the reduced profile is used.
            string transformProfile = string.IsNullOrEmpty(args.XmlFormat) ? "PrilaRenInvoice-reduced" : args.XmlFormat;

            Convert(args.FileName, transformProfile);

            Result = new Result(new List<string>() { "Conversion succeeded!" });
            Result.Success = true;

            return true;
        }

        private Result ValidateXML(SchemaType schemaType)
        {
            var schemaValidator = new SchemaValidator(args.FileName, schemaType);
            // The validator's flag is set only for the invoice schema.
            var status = schemaValidator.Validate(schemaType == SchemaType.SchemaInvoice);

            List<string> messages = new List<string>();
            messages.Add("Schema validation result:");

            // On failure only error-level entries are listed; warnings are added separately
            // whenever any exist, even when the schema passed.
            if (status)
                messages.Add("ok");
            else
                messages.Add(schemaValidator.GetValidationErrors(XmlSeverityType.Error));

            if (schemaValidator.HasWarnings)
                messages.Add(schemaValidator.GetValidationErrors(XmlSeverityType.Warning));

            // The signature is checked only when the schema passed, and its outcome is reported as
            // a message without changing Success.
            if (status)
                messages.Add(string.Format("Signature valid: {0}", VerifyXmlFile(args.FileName)));

            var result = new Result(messages);

            result.Success = status;

            return result;
        }

        /// <summary>
        /// Verifies the first Signature element of the XML-DSig namespace, whatever its prefix; a file
        /// without one is not valid.
        /// </summary>
        public static bool VerifyXmlFile(string Name)
        {
            if (Name == null)
            {
                throw new ArgumentNullException("Name");
            }

            XmlDocument xmlDocument = new XmlDocument();
            // Whitespace must stay as loaded, since the signed digest covers the exact text of the
            // signed content and normalizing it would make a valid signature fail.
            xmlDocument.PreserveWhitespace = true;
            // With no resolver, external DTDs and entities are not fetched while loading.
            xmlDocument.XmlResolver = null;
            xmlDocument.Load(Name);


            SignedXml signedXml = new SignedXml(xmlDocument);


            XmlNodeList nodeList = xmlDocument.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);

            if (nodeList.Count == 0)
                return false;

            signedXml.LoadXml((XmlElement)nodeList[0]);


            // CheckSignature with no arguments verifies with the key given in the signature's own
            // KeyInfo.
            return signedXml.CheckSignature();
        }

        private Result SendRequest(string url, ResultType resultType, string sourceFileName = null, string contentType = "application/json;charset=utf-8")
        {
            // A source file sends its raw bytes; otherwise the body is the JSON built from the
            // options.
            byte[] bytes = !string.IsNullOrEmpty(sourceFileName) ? File.ReadAllBytes(sourceFileName) : GetArgsAsBytes();

            return HttpRequester.SendRequest(url, bytes, resultType, GetOutputFileName(resultType), "POST", contentType, true);
        }

        private byte[] GetArgsAsBytes()
        {
            // Built without reading the file so it can be read from the path captured at
            // construction; a null or empty path leaves File unset.
            var entity = args.GetJsonEntity(false) as JsonEntity;

            if (!string.IsNullOrEmpty(xmlFileLoc))
            {
                // Read with File.ReadAllText's default detection, which falls back to UTF-8.
                entity.File = File.ReadAllText(xmlFileLoc);
            }

            return Encoding.UTF8.GetBytes(entity.Serialize());
        }

        /// <summary>
        /// Posts the arguments to the auth endpoint and throws with the server message unless the
        /// status is "ok" in any case.
        /// </summary>
        private void CheckAuth()
        {
            var url = server + "exchange/auth";

            // Uses the same JSON body as the request that follows, so credentials and file are
            // sent twice.
            var authResult = SendRequest(url, ResultType.none);

            var response = authResult.OutputString.Deserialize<Response>();

            // Throwing here stops the calling handler before its main request is sent.
            if (response.Status.ToLower() != "ok")
            {
                throw new Exception(response.Message);
            }
        }

        private string GetOutputFileName(ResultType resultType)
        {
            // E.g. output dir C:\out and ResultType.data give C:\out\data.xml before
            // PlatformHelper adjusts the path.
            return PlatformHelper.GetPath(Path.Combine(args.OutputDir, resultType.ToString() + ".xml"));
        }
    }
}
