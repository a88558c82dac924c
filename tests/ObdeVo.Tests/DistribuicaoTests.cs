using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using ProjetoWeb.business;
using Xunit;

namespace ObdeVo.Tests
{
    /// <summary>Number voiding, receipts (local and from the web service) and the distribution file.</summary>
    [Collection("Banco")]
    public class DistribuicaoTests
    {
        private const string Chave = "35240112345678000195550010000001231000001234";
        private const string Protocolo = "<protNFe versao=\"4.00\"><infProt><nProt>135240000001234</nProt><cStat>100</cStat></infProt></protNFe>";
        /// <summary>
        /// Two-digit current year, carried by the voiding Id, the file name and the ano field.
        /// </summary>
        private static readonly string Ano = DateTime.Now.ToString("yy");
        private readonly string _pasta = Path.Combine(Path.GetTempPath(), "obdevo-dist-" + Guid.NewGuid().ToString("N"));

        /// <summary>A signed NFe of key Chave, ambiente 2.</summary>
        private static readonly Lazy<string> Assinada = new Lazy<string>(() =>
        {
            // Runs on the first access to Assinada.Value. It writes an NFe with key Chave, cUF 35
            // and tpAmb 2 to a temp file and signs it with the test certificate; callers then use
            // either the path or the text.
            Certificado.Instalar();
            string arquivo = Path.GetTempFileName();
            File.WriteAllText(arquivo, "<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\"><infNFe Id=\"NFe" + Chave + "\" versao=\"4.00\"><ide><cUF>35</cUF><tpAmb>2</tpAmb></ide></infNFe></NFe>");
            string erro = string.Empty;
            SchemaXML.CriarListaIDXML();
            new Auxiliar().AssinarXML(arquivo, ref erro, Certificado.Cnpj);
            return arquivo;
        });

        /// <summary>The wsNFe stand-in, on the port of the service URL in App.config.</summary>
        private static readonly Lazy<WsNFeStub.Servidor> Servico = new Lazy<WsNFeStub.Servidor>(() =>
        {
            // Mono's System.Web, first touched by the proxy in xunit's own AppDomain, swaps in a
            // web configuration system that cannot find this assembly's config file; let that
            // happen now and put the application's configuration system back.
            FieldInfo sistema = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            // Saves the current configuration system from a private static field; if that field
            // does not exist, the ?. calls skip both the save and the restore.
            object original = sistema?.GetValue(null);
            // Running HttpRuntime's static constructor here causes the swap at a known moment,
            // before any test touches the proxy.
            RuntimeHelpers.RunClassConstructor(Type.GetType("System.Web.HttpRuntime, System.Web, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a").TypeHandle);
            sistema?.SetValue(null, original);

            ClientSettingsSection config = (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/ObdeVo.Properties.Settings");
            // The service URL is read straight from this assembly's applicationSettings section.
            string url = config.Settings.Get("ObdeVo_br_com_jallemex_nfe_wsNFe").Value.ValueXml.InnerText;
            // Mono's settings provider, in that AppDomain, reads the entry assembly's config rather
            // than this one, so the proxy would keep its built-in URL: give it App.config's.
            SettingsBase configuracoes = (SettingsBase)typeof(ConfiguracaoApp).Assembly.GetType("ObdeVo.Properties.Settings").GetProperty("Default").GetValue(null);
            // Setting the entry in memory is what points the proxy at the configured URL.
            configuracoes["ObdeVo_br_com_jallemex_nfe_wsNFe"] = url;

            WsNFeStub.Servidor servidor = new WsNFeStub.Servidor();
            servidor.Iniciar("http://127.0.0.1:" + new Uri(url).Port + "/");
            return servidor;
        });

        public DistribuicaoTests()
        {
            // Runs before each test: the shared signed file and the server survive, but the
            // database rows do not.
            Banco.Limpar();
            Directory.CreateDirectory(ConfiguracaoApp.vPastaXMLEnvio);
        }

        private static string DigestAssinada()
        {
            // Receipts must carry this DigestValue of the shared signed NFe as digVal.
            return Xml.Valor(Xml.Ler(Assinada.Value), "DigestValue");
        }

        private static GNFE_NF_Control Controle(string chave)
        {
            // The processing time, protocol, situation and cod_acao set here are what
            // ConfereRecibo expects in dhRecbto, nProt, xMotivo and cStat.
            return new GNFE_NF_Control
            {
                chave_acesso = chave, cod_acao = "100", data_process = new DateTime(2024, 1, 15, 10, 45, 30),
                numr_protocolo = "135240000001234", situacao = "Autorizado o uso da NF-e", versao_aplic = "SP_NFE_PL_009"
            };
        }

        private static void InserirControle()
        {
            // The invoice row and its control row both carry Chave.
            Nota nota = new Nota();
            nota.Header.chave_acesso = Chave;
            nota.Inserir();
            Banco.Inserir(Controle(Chave));
        }

        private static void ConfereInutilizacao(XmlDocument doc, string versao)
        {
            // The Id concatenates cUF 35, the year, the CNPJ, model 55, series 001, and the first
            // and last numbers 15 and 20, each padded to nine digits. This matches the fields
            // asserted below.
            string id = "35" + Ano + Certificado.Cnpj + "55001000000015000000020";
            Assert.Equal("inutNFe", doc.DocumentElement.Name);
            Assert.Equal(versao, doc.DocumentElement.Attributes["versao"].Value);
            Assert.Equal("ID" + id, doc.GetElementsByTagName("infInut")[0].Attributes["Id"].Value);
            Assert.Equal("2", Xml.Valor(doc, "tpAmb"));
            Assert.Equal("INUTILIZAR", Xml.Valor(doc, "xServ"));
            Assert.Equal("35", Xml.Valor(doc, "cUF"));
            Assert.Equal(Ano, Xml.Valor(doc, "ano"));
            Assert.Equal(Certificado.Cnpj, Xml.Valor(doc, "CNPJ"));
            Assert.Equal("55", Xml.Valor(doc, "mod"));
            Assert.Equal("1", Xml.Valor(doc, "serie"));
            Assert.Equal("15", Xml.Valor(doc, "nNFIni"));
            Assert.Equal("20", Xml.Valor(doc, "nNFFin"));
            Assert.Equal("Numeracao pulada no sistema", Xml.Valor(doc, "xJust"));
        }

        private static string ArquivoInutilizacao()
        {
            // The voiding file is named after that Id with a -ped-inu.xml suffix and sits in the
            // send folder.
            return ConfiguracaoApp.vPastaXMLEnvio + @"\35" + Ano + Certificado.Cnpj + "55001000000015000000020-ped-inu.xml";
        }

        [Fact]
        public void InutilizacaoGravadaNaPastaDeEnvio()
        {
            new Nota().Inserir();
            string arquivo = null;

            // The ref overload writes to the send folder and returns the path; this one produces
            // version 3.10.
            new GerarXMLEnvioNF().GerarArquivoInutilizacao(Certificado.Cnpj, 15, 20, "Numeracao pulada no sistema", ref arquivo);

            Assert.Equal(ArquivoInutilizacao(), arquivo);
            ConfereInutilizacao(Xml.Ler(arquivo), "3.10");
        }

        [Fact]
        public void InutilizacaoEmTexto()
        {
            new Nota().Inserir();

            // The overload with a client (7) returns the XML as text instead of writing a file.
            string texto = new GerarXMLEnvioNF().GerarArquivoInutilizacao(Certificado.Cnpj, 15, 20, "Numeracao pulada no sistema", 7);

            ConfereInutilizacao(Xml.Texto(texto), "3.10");
        }

        [Fact]
        public void Inutilizacao_4_0GravadaNaPastaDeEnvio()
        {
            new Nota().Inserir();
            string arquivo = null;

            // The _4_0 variant keeps the same Id and file name but sets version 4.00.
            new GerarXMLEnvioNF().GerarArquivoInutilizacao_4_0(Certificado.Cnpj, 15, 20, "Numeracao pulada no sistema", ref arquivo);

            Assert.Equal(ArquivoInutilizacao(), arquivo);
            ConfereInutilizacao(Xml.Ler(arquivo), "4.00");
        }

        [Fact]
        public void Inutilizacao_4_0EmTexto()
        {
            new Nota().Inserir();

            string texto = new GerarXMLEnvioNF().GerarArquivoInutilizacao_4_0(Certificado.Cnpj, 15, 20, "Numeracao pulada no sistema", 7);

            ConfereInutilizacao(Xml.Texto(texto), "4.00");
        }

        [Fact]
        public void InutilizacaoDeEmpresaDesconhecidaDaErroOuNulo()
        {
            new Nota().Inserir();
            GerarXMLEnvioNF gerar = new GerarXMLEnvioNF();
            string arquivo = null;

            // With an unknown CNPJ, the ref overloads throw with this prefix and leave arquivo
            // null.
            Exception erro = Assert.Throws<Exception>(() => gerar.GerarArquivoInutilizacao("99999999000199", 15, 20, "Numeracao pulada", ref arquivo));
            Assert.StartsWith("Erro ao criar o arquivo de inutilização de NF´s! Detalhe: ", erro.Message);
            erro = Assert.Throws<Exception>(() => gerar.GerarArquivoInutilizacao_4_0("99999999000199", 15, 20, "Numeracao pulada", ref arquivo));
            Assert.StartsWith("Erro ao criar o arquivo de inutilização de NF´s! Detalhe: ", erro.Message);
            Assert.Null(arquivo);

            // The text overloads return null instead of throwing, both for an unknown CNPJ and for
            // client 8.
            Assert.Null(gerar.GerarArquivoInutilizacao("99999999000199", 15, 20, "Numeracao pulada", 7));
            Assert.Null(gerar.GerarArquivoInutilizacao(Certificado.Cnpj, 15, 20, "Numeracao pulada", 8));
            Assert.Null(gerar.GerarArquivoInutilizacao_4_0("99999999000199", 15, 20, "Numeracao pulada", 7));
            Assert.Null(gerar.GerarArquivoInutilizacao_4_0(Certificado.Cnpj, 15, 20, "Numeracao pulada", 8));
        }

        private void ConfereDistribuicao(Func<string, string, string, string, string> criar, string versao)
        {
            // criar receives the signed NFe text, the protocol, the folder and the key, and
            // returns the path it wrote.
            string arquivo = criar(File.ReadAllText(Assinada.Value), Protocolo, _pasta, Chave);

            Assert.Equal(_pasta + @"\" + Chave + "-procNFe.xml", arquivo);
            XmlDocument doc = Xml.Ler(arquivo);
            Assert.Equal("nfeProc", doc.DocumentElement.Name);
            Assert.Equal(versao, doc.DocumentElement.Attributes["versao"].Value);
            // NFe must be the first child node and protNFe the second.
            Assert.Equal(new[] { "NFe", "protNFe" }, new[] { doc.DocumentElement.ChildNodes[0].Name, doc.DocumentElement.ChildNodes[1].Name });
            Assert.Equal("135240000001234", Xml.Valor(doc, "nProt"));
            // The signature still verifies after wrapping, so the signed NFe content is carried
            // into nfeProc unchanged.
            Assert.True(Xml.AssinaturaConfere(arquivo));
        }

        [Fact]
        public void DistribuicaoUneNFeAssinadaEProtocolo()
        {
            // The four generators are checked alike and differ only in the nfeProc version: 1.10,
            // 2.00, 3.10 and 4.00.
            ConfereDistribuicao(new GerarXMLEnvioNF().CriarXmlDistribuicao, "1.10");
        }

        [Fact]
        public void Distribuicao_2_0UneNFeAssinadaEProtocolo()
        {
            ConfereDistribuicao(new GerarXMLEnvioNF().CriarXmlDistribuicao_2_0, "2.00");
        }

        [Fact]
        public void Distribuicao_3_1UneNFeAssinadaEProtocolo()
        {
            ConfereDistribuicao(new GerarXMLEnvioNF().CriarXmlDistribuicao_3_1, "3.10");
        }

        [Fact]
        public void Distribuicao_4_0UneNFeAssinadaEProtocolo()
        {
            ConfereDistribuicao(new GerarXMLEnvioNF().CriarXmlDistribuicao_4_0, "4.00");
        }

        private static void ConfereRecibo(string recibo, string versao, string verAplic)
        {
            XmlDocument doc = Xml.Texto(recibo);
            Assert.Equal("protNFe", doc.DocumentElement.Name);
            Assert.Equal(versao, doc.DocumentElement.Attributes["versao"].Value);
            Assert.Equal("2", Xml.Valor(doc, "tpAmb"));
            Assert.Equal(verAplic, Xml.Valor(doc, "verAplic"));
            Assert.Equal(Chave, Xml.Valor(doc, "chNFe"));
            // Only the prefix is compared, so any fraction or zone offset after the seconds is
            // accepted.
            Assert.StartsWith("2024-01-15T10:45:30", Xml.Valor(doc, "dhRecbto"));
            Assert.Equal("135240000001234", Xml.Valor(doc, "nProt"));
            Assert.Equal(DigestAssinada(), Xml.Valor(doc, "digVal"));
            Assert.Equal("100", Xml.Valor(doc, "cStat"));
            Assert.Equal("Autorizado o uso da NF-e", Xml.Valor(doc, "xMotivo"));
        }

        [Fact]
        public void ReciboDoControleDaChave()
        {
            InserirControle();

            // Version 1.10; verAplic matches the control row's versao_aplic.
            ConfereRecibo(new GerarXMLEnvioNF().ReciboXMLNFE(Assinada.Value, Chave), "1.10", "SP_NFE_PL_009");
        }

        [Fact]
        public void Recibo_2_0DoControleDaChave()
        {
            InserirControle();

            // Version 3.10 and verAplic SP_NFE_PL_008e, although the control row holds
            // SP_NFE_PL_009, so this variant does not take verAplic from the row.
            ConfereRecibo(new GerarXMLEnvioNF().ReciboXMLNFE_2_0(Assinada.Value, Chave), "3.10", "SP_NFE_PL_008e");
        }

        [Fact]
        public void Recibo_4_0DoControleDaChave()
        {
            InserirControle();

            // Same as the _2_0 variant apart from version 4.00.
            ConfereRecibo(new GerarXMLEnvioNF().ReciboXMLNFE_4_0(Assinada.Value, Chave), "4.00", "SP_NFE_PL_008e");
        }

        [Fact]
        public void ReciboDoServicoWeb()
        {
            InserirControle();
            // Forces the stub server to start before the call.
            _ = Servico.Value;

            // The overload with company 1, invoice 123, series "1" and client 7 is the one this
            // test exercises against the stub service.
            ConfereRecibo(new GerarXMLEnvioNF().ReciboXMLNFE(Assinada.Value, Chave, 1, 123, "1", 7), "1.10", "SP_NFE_PL_009");
        }

        [Fact]
        public void DistribuicaoComReciboDoServicoWeb()
        {
            InserirControle();
            _ = Servico.Value;

            // Returns a 3.10 nfeProc for the signed NFe and also writes it to the given folder.
            string texto = new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V3_1_ComRecibo(_pasta, Assinada.Value, "", Chave, 1, 123, "1", 7);

            XmlDocument doc = Xml.Texto(texto);
            Assert.Equal("nfeProc", doc.DocumentElement.Name);
            Assert.Equal("3.10", doc.DocumentElement.Attributes["versao"].Value);
            Assert.Equal("NFe" + Chave, doc.GetElementsByTagName("infNFe")[0].Attributes["Id"].Value);
            Assert.Equal("135240000001234", Xml.Valor(doc, "nProt"));
            Assert.Equal(DigestAssinada(), Xml.Valor(doc, "digVal"));
            // The returned text must equal the written file's content exactly.
            Assert.Equal(texto, File.ReadAllText(_pasta + "/" + Chave + "-procNFe.xml"));
        }

        [Fact]
        public void ReciboSemControleFicaVazio()
        {
            // Invoice 123 not sent yet (no key); the only control row is another invoice's.
            new Nota().Inserir();
            // This control row is for another key, so no control row matches Chave.
            Banco.Inserir(Controle("35240112345678000195550010000001241000005678"));
            _ = Servico.Value;
            GerarXMLEnvioNF gerar = new GerarXMLEnvioNF();

            // Every receipt variant, local or through the service, returns an empty string when no
            // control row matches.
            Assert.Equal("", gerar.ReciboXMLNFE(Assinada.Value, Chave));
            Assert.Equal("", gerar.ReciboXMLNFE_2_0(Assinada.Value, Chave));
            Assert.Equal("", gerar.ReciboXMLNFE_4_0(Assinada.Value, Chave));
            Assert.Equal("", gerar.ReciboXMLNFE(Assinada.Value, Chave, 1, 123, "1", 7));
        }
    }
}
