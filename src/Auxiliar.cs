using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace ObdeVo
{
    /// <summary>
    /// Signs documents with the company's certificate.
    /// </summary>
    public class Auxiliar
    {
        /// <summary>
        /// Signs the file in place: an enveloped XML-DSig (RSA-SHA1, enveloped and C14N transforms)
        /// of the element that SchemaXML names for the document, placed after that element. The
        /// certificate is the one in the current user's personal store whose subject holds the
        /// CNPJ. A failure is written to erro and thrown.
        /// </summary>
        public void AssinarXML(string arquivo, ref string erro, string cnpj)
        {
            try
            {
                X509Certificate2 certificado = null;
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    if (cert.Subject.Contains(cnpj) && cert.HasPrivateKey)
                    {
                        certificado = cert;
                    }
                }
                store.Close();
                if (certificado == null)
                {
                    throw new Exception("Certificado digital do CNPJ " + cnpj + " nao encontrado.");
                }

                XmlDocument doc = new XmlDocument();
                doc.PreserveWhitespace = true;
                doc.Load(arquivo);
                XmlElement elemento = (XmlElement)doc.GetElementsByTagName(SchemaXML.TagAssinatura[doc.DocumentElement.LocalName])[0];

                SignedXml signedXml = new SignedXml(doc);
                signedXml.SigningKey = certificado.PrivateKey;
                signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
                Reference reference = new Reference("#" + elemento.GetAttribute("Id"));
                reference.DigestMethod = SignedXml.XmlDsigSHA1Url;
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                reference.AddTransform(new XmlDsigC14NTransform());
                signedXml.AddReference(reference);
                KeyInfo keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(certificado));
                signedXml.KeyInfo = keyInfo;
                signedXml.ComputeSignature();

                elemento.ParentNode.InsertAfter(doc.ImportNode(signedXml.GetXml(), true), elemento);
                doc.Save(arquivo);
            }
            catch (Exception ex)
            {
                erro = ex.Message;
                throw;
            }
        }
    }
}
