/*
 * Loads a written XML file or string with whitespace kept, reads element text, and checks the
 * file's XML signature. Whitespace must be preserved, because reformatting the document would
 * change what the signature covers.
 */
using System.Security.Cryptography.Xml;
using System.Xml;

namespace ObdeVo.Tests
{
    /// <summary>Reads back what a job wrote.</summary>
    public static class Xml
    {
        public static XmlDocument Ler(string arquivo)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.Load(arquivo.Replace('\\', '/'));
            return doc;
        }

        public static XmlDocument Texto(string texto)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.LoadXml(texto);
            return doc;
        }

        /// <summary>The text of the i-th element of that name.</summary>
        public static string Valor(XmlDocument doc, string tag, int i = 0)
        {
            // If fewer than i + 1 elements exist, the node is null and reading InnerText throws.
            return doc.GetElementsByTagName(tag)[i].InnerText;
        }

        public static bool AssinaturaConfere(string arquivo)
        {
            XmlDocument doc = Ler(arquivo);
            SignedXml signedXml = new SignedXml(doc);
            // Takes the first Signature element in the XML-DSig namespace. With none present,
            // LoadXml receives null and throws.
            signedXml.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            return signedXml.CheckSignature();
        }
    }
}
