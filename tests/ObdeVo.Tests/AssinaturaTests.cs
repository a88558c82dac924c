/*
 * Signs a minimal NFe with the installed test certificate and checks the enveloped signature that
 * results. It then checks that signing with a CNPJ that has no certificate throws, and that the
 * error text names that CNPJ.
 */
using System;
using System.IO;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

namespace ObdeVo.Tests
{
    /// <summary>
    /// Joins the "Banco" collection, so this test runs one at a time with the database tests.
    /// </summary>
    [Collection("Banco")]
    public class AssinaturaTests
    {
        [Fact]
        public void AssinaANFeComOCertificadoDaEmpresa()
        {
            Certificado.Instalar();
            string arquivo = Path.GetTempFileName();
            File.WriteAllText(arquivo, "<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\"><infNFe Id=\"NFe35240112345678000195550010000001231000001234\" versao=\"4.00\"><ide><cNF>1</cNF></ide></infNFe></NFe>");
            string erro = string.Empty;
            SchemaXML.CriarListaIDXML();

            new Auxiliar().AssinarXML(arquivo, ref erro, Certificado.Cnpj);

            XmlDocument doc = new XmlDocument();
            doc.Load(arquivo);
            // The signature is appended as the last child of the NFe root, and its reference
            // points at the infNFe Id with a leading '#'.
            Assert.Equal("Signature", doc.DocumentElement.LastChild.LocalName);
            Assert.Equal("#NFe35240112345678000195550010000001231000001234", doc.GetElementsByTagName("Reference", SignedXml.XmlDsigNamespaceUrl)[0].Attributes["URI"].Value);
            Assert.True(Xml.AssinaturaConfere(arquivo));

            // The file is already signed at this point; erro, passed by ref, still holds the text
            // naming the CNPJ after the exception.
            Assert.Throws<Exception>(() => new Auxiliar().AssinarXML(arquivo, ref erro, "99999999000199"));
            Assert.Contains("99999999000199", erro);
        }
    }
}
