/*
 * Gives typed, read-only access to the options a command-line parser produced, looking each one up
 * by its switch name in the parsed list on every property read. Properties cast the stored value
 * to the type the parser gave it, so most absent options come back as null. ValidateArgument turns
 * an absent required option into a parser exception, and GetJsonEntity copies the values into the
 * JSON entity that request payloads are built from.
 */
using PrilaRen.Drivers.Abstract;
using PrilaRen.Drivers.Entities;
using System;
using System.Collections;
using System.IO;
using System.Text;

namespace PrilaRen.Drivers.Helpers
{
    public class Arguments
    {
        /// <summary>
        /// Kept as the list the constructor receives; every property scans it again on each read.
        /// </summary>
        private ArrayList Opts { get; set; }

        public Arguments(ArrayList opts)
        {
            Opts = opts;
        }

        public string Method
        {
            get { return (string)GetValue("-method"); }
        }
        public string Container
        {
            get { return (string)GetValue("-container"); }
        }
        public DateTime? EndDate
        {
            get { return (DateTime?)GetValue("-enddate"); }
        }
        public bool? Headers
        {
            get { return (bool?)GetValue("-headers"); }
        }
        public string Id
        {
            get { return (string)GetValue("-id"); }
        }
        public string Oib
        {
            get { return (string)GetValue("-oib"); }
        }
        public string Pass
        {
            get { return (string)GetValue("-pass"); }
        }
        public string PJ
        {
            get { return (string)GetValue("-pj"); }
        }
        public string Query
        {
            get { return (string)GetValue("-query"); }
        }
        public string SoftwareId
        {
            get { return (string)GetValue("-softwareid"); }
        }
        public DateTime? StartDate
        {
            get { return (DateTime?)GetValue("-startdate"); }
        }
        public int? Type
        {
            get
            {
                // Stored as text; a missing, empty or non-numeric value yields 0 rather than null,
                // e.g. "-type 3" gives 3 and "-type x" gives 0, because TryParse leaves 0 in its
                // out value on failure.
                var val = (string)GetValue("-type");
                int type = 0;
                if(!string.IsNullOrEmpty(val))
                    int.TryParse(val, out type);
                return type;
            }
        }
        public string FileName
        {
            get { return (string)GetValue("-filename"); }
        }
        public string OutputDir
        {
            get { return (string)GetValue("-outputdir"); }
        }
        public string ParamId
        {
            get { return (string)GetValue("-paramid"); }
        }
        public string ParamOib
        {
            get { return (string)GetValue("-paramoib"); }
        }
        public bool HideMessageBox
        {
            // A missing switch reads as false.
            get { return (bool?)GetValue("-hidemessagebox") ?? false; }
        }
        public string XmlFormat
        {
            get { return (string)GetValue("-xmlformat"); }
        }

        private object GetValue(string key)
        {
            // Linear scan in which the first option whose name matches exactly, case included,
            // wins; null means the key is absent.
            foreach (CMDLineParser.Option item in Opts)
            {
                if (item.Name == key)
                {
                    return item.Value;
                }
            }
            return null;
        }

        public void ValidateArgument(string argName)
        {
            // Only presence is checked here, so an empty string still passes.
            if (GetValue(argName) == null)
            {
                throw new CMDLineParser.MissingRequiredOptionException("This API Method Is Missing Required Option:'" + argName + "'");
            }
        }

        public IJsonEntity GetJsonEntity(bool readFile = true)
        {
            var entity = new JsonEntity();
            entity.Id = Id;
            entity.Pass = Pass;
            entity.Oib = Oib;
            entity.PJ = PJ;
            entity.SoftwareId = SoftwareId;
            entity.StartDate = StartDate;
            entity.EndDate = EndDate;
            entity.Container = Container;
            entity.Headers = Headers;
            entity.Type = Type;
            entity.Query = Query;

            // With readFile false the File property is left unset so the caller can fill it;
            // otherwise the named file is read as UTF-8 text.
            if (!string.IsNullOrEmpty(FileName) && readFile)
            {
                entity.File = File.ReadAllText(FileName, Encoding.UTF8);
            }

            return entity;
        }
    }
}
