/*
 * Tests the cancellation outputs: the cancNFe request, the procCancNFe file that pairs the request
 * with a return XML, and the envEvento 110111 event, each in its file or text overload. Each test
 * empties the database and inserts headers through Cabecalho. It then checks where the file lands,
 * which key it carries and how the ref counter _gerados moves. A true first argument writes to
 * vPastaXMLEnvio with a -NFe.xml name and leaves the counter alone. False writes to the folder
 * passed in, uses a -proc-NFe.xml name and raises the counter.
 */
using System;
using System.IO;
using System.Xml;
using ProjetoWeb.business;
using Xunit;

namespace ObdeVo.Tests
{
    /// <summary>Cancellation request (cancNFe) and cancellation event (envEvento 110111).</summary>
    [Collection("Banco")]
    public class CancelamentoTests
    {
        private const string Chave = "35240112345678000195550010000001231000001234";
        private const string OutraChave = "35240112345678000195550010000001231000005678";
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder name.
        /// </summary>
        private readonly string _pasta = Path.Combine(Path.GetTempPath(), "obdevo-canc-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Receives the written path by ref; it stays null when a call writes nothing.
        /// </summary>
        private string _arquivo;
        /// <summary>
        /// Passed by ref; it is raised only when a file is written to the given folder, so it stays
        /// 0 for send-folder writes and for failures.
        /// </summary>
        private int _gerados;

        public CancelamentoTests()
        {
            Banco.Limpar();
            // The send folder is created up front because the tests with a true first argument
            // write there.
            Directory.CreateDirectory(ConfiguracaoApp.vPastaXMLEnvio);
        }

        /// <summary>
        /// Defaults to invoice 123 of client 7 with key Chave; every other header field comes from
        /// new Nota(numero), including the emitter CNPJ the event tests read back.
        /// </summary>
        private static GNFE_NF_Header Cabecalho(int numero = 123, int fkAdmCli = 7, string chave = Chave)
        {
            Nota nota = new Nota(numero);
            nota.Header.fk_adm_cli = fkAdmCli;
            nota.Header.chave_acesso = chave;
            return nota.Header;
        }

        [Fact]
        public void CancelamentoGravadoNaPastaDeEnvio()
        {
            Banco.Inserir(Cabecalho());

            // True sends the file to the send folder. The justification holds < and & to show they
            // are escaped in the file and read back intact.
            new GerarXmlEnvioNFCancelar().Cancelamento(true, 2, 123, "135240000001234", "Erro <no> pedido & valor", 1, _pasta, ref _arquivo, ref _gerados, Chave);

            Assert.Equal(ConfiguracaoApp.vPastaXMLEnvio + @"\" + Chave + "-NFe.xml", _arquivo);
            XmlDocument doc = Xml.Ler(_arquivo);
            Assert.Equal("cancNFe", doc.DocumentElement.Name);
            Assert.Equal("ID" + Chave, doc.GetElementsByTagName("infCanc")[0].Attributes["Id"].Value);
            Assert.Equal("2", Xml.Valor(doc, "tpAmb"));
            Assert.Equal("CANCELAR", Xml.Valor(doc, "xServ"));
            Assert.Equal(Chave, Xml.Valor(doc, "chNFe"));
            Assert.Equal("135240000001234", Xml.Valor(doc, "nProt"));
            Assert.Equal("Erro <no> pedido & valor", Xml.Valor(doc, "xJust"));
            // Files written to the send folder are not counted.
            Assert.Equal(0, _gerados);
        }

        [Fact]
        public void CancelamentoComReciboMontaAChaveComDigito()
        {
            Banco.Inserir(Cabecalho(124));

            // The last argument here is the return XML, left empty. The stored chave_acesso ends
            // in 1234, yet the file uses a key built from invoice 124's own fields, so this method
            // assembles the key itself.
            new GerarXmlEnvioNFCancelar().GeraArqCancelamentoComRecibo(false, 2, 124, "135240000001234", "Erro no pedido", 1, _pasta, ref _arquivo, ref _gerados, "");

            // 35 2401 12345678000195 55 001 000000124 1 00000124: weighted sum 480, remainder 7, digit 4.
            const string chave = "35240112345678000195550010000001241000001244";
            // False writes to the given folder under a -proc-NFe.xml name.
            Assert.Equal(_pasta + @"\" + chave + "-proc-NFe.xml", _arquivo);
            XmlDocument doc = Xml.Ler(_arquivo);
            Assert.Equal("ID" + chave, doc.GetElementsByTagName("infCanc")[0].Attributes["Id"].Value);
            Assert.Equal(chave, Xml.Valor(doc, "chNFe"));
            Assert.Equal("135240000001234", Xml.Valor(doc, "nProt"));
            Assert.Equal(1, _gerados);
        }

        [Fact]
        public void CancelamentoComReciboGuardaORetornoJunto()
        {
            Banco.Inserir(Cabecalho(124));
            const string recibo = "<retCancNFe versao=\"2.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\"><infCanc><tpAmb>2</tpAmb><cStat>101</cStat><xMotivo>Cancelamento de NF-e homologado</xMotivo></infCanc></retCancNFe>";

            // With a return XML given, the file wraps the request and that return under
            // procCancNFe, in that order.
            new GerarXmlEnvioNFCancelar().GeraArqCancelamentoComRecibo(false, 2, 124, "135240000001234", "Erro no pedido", 1, _pasta, ref _arquivo, ref _gerados, recibo);

            XmlDocument doc = Xml.Ler(_pasta + @"\35240112345678000195550010000001241000001244-proc-NFe.xml");
            Assert.Equal("procCancNFe", doc.DocumentElement.Name);
            XmlNodeList filhos = doc.DocumentElement.SelectNodes("*");
            // The order of the two child elements is part of the check.
            Assert.Equal(new[] { "cancNFe", "retCancNFe" }, new[] { filhos[0].Name, filhos[1].Name });
            Assert.Equal("101", Xml.Valor(doc, "cStat"));
        }

        [Fact]
        public void CancelamentoQueFalhaLancaErro()
        {
            GNFE_NF_Header curto = Cabecalho(124);
            // Only invoice 124 gets a shortened, punctuated emitter CNPJ, so invoice 123 stays
            // valid for the first call.
            curto.cnpj_emitente = "12.345.678/0001";
            Banco.Inserir(Cabecalho(), curto);
            string arquivo = Path.GetTempFileName();
            GerarXmlEnvioNFCancelar gerar = new GerarXmlEnvioNFCancelar();

            // The folder argument is the path of an existing file, so nothing can be written
            // beneath it. The failure surfaces as an Exception with the "Erro ao criar o arquivo:
            // " prefix.
            Exception erro = Assert.Throws<Exception>(() => gerar.Cancelamento(false, 2, 123, "1", "Erro", 1, arquivo, ref _arquivo, ref _gerados, Chave));
            Assert.StartsWith("Erro ao criar o arquivo: ", erro.Message);
            // The one field that sets invoice 124 apart is its malformed CNPJ, and this call fails
            // with the same prefix.
            erro = Assert.Throws<Exception>(() => gerar.GeraArqCancelamentoComRecibo(false, 2, 124, "1", "Erro", 1, _pasta, ref _arquivo, ref _gerados, ""));
            Assert.StartsWith("Erro ao criar o arquivo: ", erro.Message);
            // Neither failed call counts a file.
            Assert.Equal(0, _gerados);
        }

        private static void ConfereEvento(XmlDocument doc, string chave)
        {
            Assert.Equal("envEvento", doc.DocumentElement.Name);
            // idLote is the invoice number 123, left-padded with zeros to 15 digits.
            Assert.Equal("000000000000123", Xml.Valor(doc, "idLote"));
            // The event Id joins "ID", the event type 110111, the key and the two-digit sequence
            // 01.
            Assert.Equal("ID110111" + chave + "01", doc.GetElementsByTagName("infEvento")[0].Attributes["Id"].Value);
            Assert.Equal("35", Xml.Valor(doc, "cOrgao"));
            Assert.Equal("2", Xml.Valor(doc, "tpAmb"));
            // CNPJ and cOrgao are not set by Cabecalho, so they come from the header that Nota
            // builds.
            Assert.Equal("12345678000195", Xml.Valor(doc, "CNPJ"));
            Assert.Equal(chave, Xml.Valor(doc, "chNFe"));
            Assert.Equal("110111", Xml.Valor(doc, "tpEvento"));
            Assert.Equal("1", Xml.Valor(doc, "nSeqEvento"));
            Assert.Equal("Cancelamento", Xml.Valor(doc, "descEvento"));
            Assert.Equal("135240000001234", Xml.Valor(doc, "nProt"));
            Assert.Equal("Erro <no> pedido", Xml.Valor(doc, "xJust"));
        }

        [Fact]
        public void CancelamentoEventoPorSerieGravadoNaPastaDeEnvio()
        {
            Banco.Inserir(Cabecalho());

            // This overload takes the series ("1") before the protocol.
            new GerarXmlEnvioNFCancelar().GerarArqCancelamentoEvento(true, 2, 123, "1", "135240000001234", "Erro <no> pedido", 1, _pasta, ref _arquivo, ref _gerados, Chave);

            Assert.Equal(ConfiguracaoApp.vPastaXMLEnvio + @"\ID110111" + Chave + "01-NFe.xml", _arquivo);
            ConfereEvento(Xml.Ler(_arquivo), Chave);
        }

        [Fact]
        public void CancelamentoEventoDoClienteGravadoNaPastaDeEnvio()
        {
            Banco.Inserir(Cabecalho());

            // This overload takes the key and then the client (7), with no series.
            new GerarXmlEnvioNFCancelar().GerarArqCancelamentoEvento(false, 2, 123, "135240000001234", "Erro <no> pedido", 1, _pasta, ref _arquivo, ref _gerados, Chave, 7);

            Assert.Equal(ConfiguracaoApp.vPastaXMLEnvio + @"\ID110111" + Chave + "01-NFe.xml", _arquivo);
            ConfereEvento(Xml.Ler(_arquivo), Chave);
        }

        [Fact]
        public void CancelamentoEventoEmTexto()
        {
            Banco.Inserir(Cabecalho());

            // The overload without the boolean returns the event XML as a string, which is parsed
            // here.
            string texto = new GerarXmlEnvioNFCancelar().GerarArqCancelamentoEvento(2, 123, "135240000001234", "Erro <no> pedido", 1, _pasta, ref _arquivo, ref _gerados, Chave, 7);

            ConfereEvento(Xml.Texto(texto), Chave);
        }

        [Fact]
        public void CancelamentoSoDeNaoEnviadasNaPastaDeEnvioEDasDemaisNoCaminhoInformado()
        {
            GNFE_NF_Header enviada = Cabecalho();
            // Marks the invoice as already sent.
            enviada.flag_enviado = "S";
            Banco.Inserir(enviada);
            GerarXmlEnvioNFCancelar gerar = new GerarXmlEnvioNFCancelar();

            // With true, the sent invoice yields no file and _arquivo stays null.
            gerar.Cancelamento(true, 2, 123, "1", "Erro no pedido", 1, _pasta, ref _arquivo, ref _gerados, Chave);
            Assert.Null(_arquivo);

            // No invoice 999 exists, so nothing is written and no exception is raised.
            gerar.Cancelamento(false, 2, 999, "1", "Erro no pedido", 1, _pasta, ref _arquivo, ref _gerados, Chave);
            Assert.Equal(0, _gerados);

            // With false, the sent invoice is taken and written to the given folder.
            gerar.Cancelamento(false, 2, 123, "1", "Erro no pedido", 1, _pasta, ref _arquivo, ref _gerados, Chave);
            Assert.Equal(1, _gerados);
            Assert.Equal(_pasta + @"\" + Chave + "-proc-NFe.xml", _arquivo);
            Assert.Equal(Chave, Xml.Valor(Xml.Ler(_arquivo), "chNFe"));
        }

        [Fact]
        public void CancelamentoEventoFiltraClienteESemNotaLancaErro()
        {
            // Two headers share invoice number 123 but belong to clients 7 and 8, with different
            // keys.
            Banco.Inserir(Cabecalho(), Cabecalho(123, 8, OutraChave));
            GerarXmlEnvioNFCancelar gerar = new GerarXmlEnvioNFCancelar();

            // Client 8 with its key picks the second row, in the file overload and in the text
            // overload alike.
            gerar.GerarArqCancelamentoEvento(true, 2, 123, "1", "Erro", 1, _pasta, ref _arquivo, ref _gerados, OutraChave, 8);
            Assert.Equal(OutraChave, Xml.Valor(Xml.Ler(_arquivo), "chNFe"));
            Assert.Equal(OutraChave, Xml.Valor(Xml.Texto(gerar.GerarArqCancelamentoEvento(2, 123, "1", "Erro", 1, _pasta, ref _arquivo, ref _gerados, OutraChave, 8)), "chNFe"));

            // Series 2, client 9 and invoice 999 each match no row, and each throws
            // ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => gerar.GerarArqCancelamentoEvento(true, 2, 123, "2", "1", "Erro", 1, _pasta, ref _arquivo, ref _gerados, Chave));
            Assert.Throws<ArgumentOutOfRangeException>(() => gerar.GerarArqCancelamentoEvento(true, 2, 123, "1", "Erro", 1, _pasta, ref _arquivo, ref _gerados, Chave, 9));
            Assert.Throws<ArgumentOutOfRangeException>(() => gerar.GerarArqCancelamentoEvento(2, 999, "1", "Erro", 1, _pasta, ref _arquivo, ref _gerados, Chave, 7));
        }
    }
}
