/*
 * Validation is one forward read of the file through a schema-validating XmlReader, whose handler
 * records each error and warning instead of stopping. Validate must run before HasWarnings or
 * GetValidationErrors mean anything, and each call replaces the previous call's findings. On every
 * call, the schemas are read again from the manifest resources listed in SchemaFiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;

namespace XMLObjects.Validation
{
    /// <summary>
    /// Validates a file against the embedded schema of its type and collects what it finds, with
    /// line numbers.
    /// </summary>
    public class SchemaValidator
    {
        /// <summary>
        /// Resource names for each document type. The UBL invoice schema is loaded in one set
        /// together with the two component schemas it refers to.
        /// </summary>
        private static readonly Dictionary<SchemaType, string[]> SchemaFiles = new Dictionary<SchemaType, string[]>()
        {
            { SchemaType.SchemaInvoice, new[] { "UBL-Invoice-2.1.xsd", "UBL-CommonBasicComponents-2.1.xsd", "UBL-CommonAggregateComponents-2.1.xsd" } },
            { SchemaType.SchemaSBList, new[] { "SBList.xsd" } },
            { SchemaType.SchemaDDOC, new[] { "DDOC.xsd" } }
        };

        private readonly string fileName;
        private readonly SchemaType schemaType;
        /// <summary>
        /// The severity and text of each finding, in the order found.
        /// </summary>
        private readonly List<KeyValuePair<XmlSeverityType, string>> messages = new List<KeyValuePair<XmlSeverityType, string>>();

        public SchemaValidator(string fileName, SchemaType schemaType)
        {
            this.fileName = fileName;
            this.schemaType = schemaType;
        }

        public bool HasWarnings
        {
            get { return messages.Any(m => m.Key == XmlSeverityType.Warning); }
        }

        /// <summary>
        /// With reportWarnings the validator also reports warnings, such as an element that the
        /// schema leaves lax. Returns true when no error was found.
        /// </summary>
        public bool Validate(bool reportWarnings)
        {
            messages.Clear();

            var settings = new XmlReaderSettings();
            settings.ValidationType = ValidationType.Schema;
            // No resolver for external references in the file being read; the schemas come only
            // from the set built below.
            settings.XmlResolver = null;
            if (reportWarnings)
                settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;

            var assembly = typeof(SchemaValidator).Assembly;
            foreach (var schemaFile in SchemaFiles[schemaType])
            {
                using (var stream = assembly.GetManifestResourceStream(schemaFile))
                {
                    settings.Schemas.Add(XmlSchema.Read(stream, null));
                }
            }

            settings.ValidationEventHandler += (sender, e) =>
                messages.Add(new KeyValuePair<XmlSeverityType, string>(e.Severity, string.Format("Line {0}, position {1}: {2}", e.Exception.LineNumber, e.Exception.LinePosition, e.Message)));

            try
            {
                using (var reader = XmlReader.Create(fileName, settings))
                {
                    // Reading to the end is what drives validation; the nodes themselves need no
                    // handling.
                    while (reader.Read())
                    {
                    }
                }
            }
            catch (XmlException ex)
            {
                // Malformed XML ends the read at that point; earlier findings are kept and this
                // one is added as an error.
                messages.Add(new KeyValuePair<XmlSeverityType, string>(XmlSeverityType.Error, ex.Message));
            }

            // Warnings alone still return true.
            return !messages.Any(m => m.Key == XmlSeverityType.Error);
        }

        public string GetValidationErrors(XmlSeverityType severity)
        {
            // Joins the findings of one severity with new lines; if there are none, the result is
            // an empty string.
            return string.Join(Environment.NewLine, messages.Where(m => m.Key == severity).Select(m => m.Value));
        }
    }
}
