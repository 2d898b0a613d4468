/*
 * Reads a document's root element to decide which schema applies and, for invoices, which profile
 * the document names. GetVersion returns an XmlVersion whose schema type feeds SchemaValidator and
 * whose ProfileID holds the profile text, or null for any other root.
 */
using System.Xml;
using XMLObjects.Validation;

namespace XMLObjects.Helpers
{
    public class ProfileID
    {
        public string ID { get; set; }
    }

    /// <summary>
    /// The kind of a document, told by its root element, and the profile that it declares.
    /// </summary>
    public class XmlVersion
    {
        public const string InvoiceNamespace = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
        public const string BasicComponentsNamespace = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

        private SchemaType schemaType;

        public ProfileID ProfileID
        {
            get;
            private set;
        }

        public SchemaType GetSchema()
        {
            return schemaType;
        }

        /// <summary>
        /// Returns null when the file is no kind of document that the program knows.
        /// </summary>
        public static XmlVersion GetVersion(string path)
        {
            var doc = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the file are not fetched.
            doc.XmlResolver = null;
            doc.Load(path);

            var root = doc.DocumentElement;
            var version = new XmlVersion() { ProfileID = new ProfileID() };

            // An invoice must match both local name and namespace, so any prefix is accepted but
            // another namespace is not.
            if (root.LocalName == "Invoice" && root.NamespaceURI == InvoiceNamespace)
            {
                version.schemaType = SchemaType.SchemaInvoice;
                // Only a direct child ProfileID in the basic components namespace counts; when it
                // is absent, ID stays null.
                var profile = root["ProfileID", BasicComponentsNamespace];
                version.ProfileID.ID = profile == null ? null : profile.InnerText;
            }
            else if (root.Name == "SBList")
            {
                // SBList and DDOC are compared by qualified name with no namespace, so a prefixed
                // root falls through to null, and their ProfileID keeps a null ID.
                version.schemaType = SchemaType.SchemaSBList;
            }
            else if (root.Name == "DDOC")
            {
                version.schemaType = SchemaType.SchemaDDOC;
            }
            else
            {
                return null;
            }

            return version;
        }
    }
}
