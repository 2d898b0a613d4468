/*
 * Turns one XML file into another by running an XSLT stylesheet that is embedded in the assembly
 * and chosen by profile name.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Xsl;

namespace XMLObjects.Helpers.Transformers
{
    public class XmlTransformer
    {
        /// <summary>
        /// Applies the embedded XSLT named after the profile, e.g. "PrilaRenInvoice.xslt", to source
        /// and writes dest.
        /// </summary>
        public void Transform(string source, string dest, string profileID)
        {
            var xslt = new XslCompiledTransform();

            // The manifest resource name must equal the profile plus ".xslt" exactly. A null
            // stream means there is no such resource and becomes the ArgumentException whose
            // message reaches the user.
            using (var stream = typeof(XmlTransformer).Assembly.GetManifestResourceStream(profileID + ".xslt"))
            {
                if (stream == null)
                    throw new ArgumentException("No transformation for profile '" + profileID + "'!");

                xslt.Load(XmlReader.Create(stream));
            }

            // CloseInput makes the reader close the file stream it was given. The writer takes the
            // stylesheet's output settings, so its xsl:output choices apply, and it replaces any
            // existing dest file.
            using (var reader = XmlReader.Create(File.OpenRead(source), new XmlReaderSettings() { CloseInput = true }))
            using (var writer = XmlWriter.Create(dest, xslt.OutputSettings))
            {
                xslt.Transform(reader, writer);
            }
        }
    }
}
