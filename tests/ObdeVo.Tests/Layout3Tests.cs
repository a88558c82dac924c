/*
 * Runs the NF-e 3.10 generators of GerarXMLEnvioNF: send to ConfiguracaoApp.vPastaXMLEnvio, signed
 * export, an overload that returns the XML as text, the receipt variants, and a distribution built
 * from a signed send file plus a receipt. Each test clears the database and stores invoices
 * through Nota123 or the multi-invoice helpers. It may add a Controle protocol row and install the
 * certificate, then runs a generator with series, period and sometimes a client number. Chave
 * computes the expected keys, so that file names and Id attributes can be compared, and
 * ConfereNota checks the common content.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;
using ProjetoWeb.business;
using Xunit;

namespace ObdeVo.Tests
{
    /// <summary>Layout 3.10 invoices: send folder, export signed, text, and with receipt.</summary>
    [Collection("Banco")]
    public class Layout3Tests : IDisposable
    {
        /// <summary>
        /// Unique for each instance, and xUnit creates one instance per test.
        /// </summary>
        private readonly string _pasta = Path.Combine(Path.GetTempPath(), "obdevo-l3-" + Guid.NewGuid().ToString("N"));

        public Layout3Tests()
        {
            Banco.Limpar();
        }

        public void Dispose()
        {
            if (Directory.Exists(_pasta))
                Directory.Delete(_pasta, true);
        }

        /// <summary>The 44-digit key of company 1's invoice of series 1, issued in January 2024.</summary>
        private static string Chave(int numero)
        {
            // The 43 digits before the check digit: 35, 2401 for January 2024, the certificate
            // CNPJ, 55, series 001, the number in nine digits, tpEmis 1 and the number again as an
            // eight-digit cNF.
            string corpo = "35" + "2401" + Certificado.Cnpj + "55" + "001" + numero.ToString("000000000") + "1" + numero.ToString("00000000");
            int soma = 0;
            for (int i = 0; i < corpo.Length; i++)
                soma += (corpo[corpo.Length - 1 - i] - '0') * (2 + i % 8);
            int resto = soma % 11;
            // A remainder of 0 or 1 gives check digit 0, and any other remainder r gives 11 − r.
            // For example, remainder 4 gives 7 and remainder 1 gives 0.
            return corpo + (resto < 2 ? 0 : 11 - resto);
        }

        /// <summary>Invoice 123 of an industry, its service line taxed apart from the product line.</summary>
        private static Nota Nota123()
        {
            // The parameterless Nota is invoice 123, as the calls to Chave(123) and
            // ConfereNota(doc, 123) rely on.
            Nota nota = new Nota();
            nota.Empresa.industria = "S";
            nota.Header.nome_razao_emitente = "SILVA & FILHOS LTDA";
            // The second line's own taxes, which ConfereNota reads as the second occurrence of
            // each: ICMS 18.00 on a base of 100, IPI 5.00, PIS 1.65 and COFINS 7.60.
            nota.Icms[1].base_icms = 100;
            nota.Icms[1].vlr_icms = 18;
            nota.Ipi[1].vlr_ipi = 5;
            nota.Pis[1].vlr_pis = 1.65m;
            nota.Cofins[1].vlr_cofins = 7.6m;
            return nota;
        }

        private static void ConfereNota(XmlDocument doc, int numero)
        {
            string chave = Chave(numero);
            Assert.Equal("NFe" + chave, ((XmlElement)doc.GetElementsByTagName("infNFe")[0]).GetAttribute("Id"));
            Assert.Equal("3.10", ((XmlElement)doc.GetElementsByTagName("infNFe")[0]).GetAttribute("versao"));
            Assert.Equal(chave.Substring(43), Xml.Valor(doc, "cDV"));
            // cNF is the number in 8 digits and nNF is the number unpadded, matching how Chave
            // builds the key.
            Assert.Equal(numero.ToString("00000000"), Xml.Valor(doc, "cNF"));
            Assert.Equal(numero.ToString(), Xml.Valor(doc, "nNF"));
            Assert.Equal("SILVA & FILHOS LTDA", Xml.Valor(doc, "xNome"));
            Assert.StartsWith("2024-01-15T10:30:00", Xml.Valor(doc, "dhEmi"));
            // Xml.Texto parses the subtree into its own document, so the lookups that follow see
            // only the refECF values.
            XmlDocument ecf = Xml.Texto(doc.GetElementsByTagName("refECF")[0].OuterXml);
            Assert.Equal("2D", Xml.Valor(ecf, "mod"));
            Assert.Equal("001", Xml.Valor(ecf, "nECF"));
            Assert.Equal("000456", Xml.Valor(ecf, "nCOO"));
            Assert.Equal(2, doc.GetElementsByTagName("det").Count);
            Assert.Equal("P1", Xml.Valor(doc, "cProd", 0));
            Assert.Equal("PRODUTO 1", Xml.Valor(doc, "xProd", 0));
            Assert.Equal("150.0000", Xml.Valor(doc, "vUnCom", 0));
            Assert.Equal("INSTALACAO", Xml.Valor(doc, "xProd", 1));
            Assert.Equal("5933", Xml.Valor(doc, "CFOP", 1));
            Assert.Equal("100.00", Xml.Valor(doc, "vProd", 1));
            Assert.Equal("54.00", Xml.Valor(doc, "vICMS", 0));
            Assert.Equal("18.00", Xml.Valor(doc, "vICMS", 1));
            Assert.Equal("15.00", Xml.Valor(doc, "vIPI", 0));
            Assert.Equal("5.00", Xml.Valor(doc, "vIPI", 1));
            Assert.Equal("4.95", Xml.Valor(doc, "vPIS", 0));
            Assert.Equal("1.65", Xml.Valor(doc, "vPIS", 1));
            Assert.Equal("7.60", Xml.Valor(doc, "vCOFINS", 1));
            XmlNodeList issqn = doc.GetElementsByTagName("ISSQN");
            Assert.Equal(1, issqn.Count);
            // ISSQN appears only once, and its grandparent is det nItem 2, the service line.
            Assert.Equal("2", ((XmlElement)issqn[0].ParentNode.ParentNode).GetAttribute("nItem"));
            XmlDocument iss = Xml.Texto(issqn[0].OuterXml);
            // The tax is 5.00 on a 100.00 base at a rate of 5.00, that is, 100 × 5%.
            Assert.Equal("100.00", Xml.Valor(iss, "vBC"));
            Assert.Equal("5.00", Xml.Valor(iss, "vAliq"));
            Assert.Equal("5.00", Xml.Valor(iss, "vISSQN"));
            Assert.Equal("3550308", Xml.Valor(iss, "cMunFG"));
            Assert.Equal("14.01", Xml.Valor(iss, "cListServ"));
            Assert.Equal("N", Xml.Valor(iss, "cSitTrib"));
            // Reading totals from their own subtree makes vProd the total, 300.00, rather than the
            // first line's value; vServ holds the 100.00 service line apart.
            XmlDocument tot = Xml.Texto(doc.GetElementsByTagName("total")[0].OuterXml);
            Assert.Equal("300.00", Xml.Valor(tot, "vProd"));
            Assert.Equal("415.00", Xml.Valor(tot, "vNF"));
            Assert.Equal("100.00", Xml.Valor(tot, "vServ"));
            Assert.Equal("5.00", Xml.Valor(tot, "vISS"));
            Assert.Equal(2, doc.GetElementsByTagName("dup").Count);
            Assert.Equal("2024-03-15", Xml.Valor(doc, "dVenc", 1));
            Assert.Equal("207.50", Xml.Valor(doc, "vDup", 1));
        }

        /// <summary>
        /// Stores a protocol row for the key. The receipt tests expect numr_protocolo as nProt and
        /// cod_acao as cStat.
        /// </summary>
        private static void Controle(string chave)
        {
            Banco.Inserir(new GNFE_NF_Control
            {
                chave_acesso = chave, cod_acao = "100", numr_protocolo = "135240000012345", situacao = "Autorizado o uso da NF-e",
                versao_aplic = "SP_NFE_PL_008i2", data_process = new DateTime(2024, 1, 15, 12, 0, 0)
            });
        }

        [Fact]
        public void NFe310GravadaNaPastaDeEnvioSemAssinatura()
        {
            Nota123().Inserir();
            int gerados = 0;
            string arquivo = null;

            // Send mode: no signature, the file goes under ConfiguracaoApp.vPastaXMLEnvio, and
            // gerados stays at 0.
            new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V3_1(true, null, null, _pasta, 1, 123, ref gerados, ref arquivo, "1");

            Assert.Equal(ConfiguracaoApp.vPastaXMLEnvio + @"\" + Chave(123) + "-NFe.xml", arquivo);
            Assert.Equal(0, gerados);
            XmlDocument doc = Xml.Ler(arquivo);
            ConfereNota(doc, 123);
            // Looks up Signature by name alone, so a signature in any namespace would fail the
            // check.
            Assert.Empty(doc.GetElementsByTagName("Signature"));
        }

        [Fact]
        public void NFe310DoClienteExportadaEAssinada()
        {
            Certificado.Instalar();
            Nota123().Inserir();
            int gerados = 0;
            string arquivo = null;

            // The trailing 7 is the client number, and invoice 123 passes that filter.
            new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V3_1(false, null, null, _pasta, 1, 123, ref gerados, ref arquivo, "1", 7);

            Assert.Equal(_pasta + @"\" + Chave(123) + "-proc-NFe.xml", arquivo);
            Assert.Equal(1, gerados);
            ConfereNota(Xml.Ler(arquivo), 123);
            Assert.True(Xml.AssinaturaConfere(arquivo));
        }

        [Fact]
        public void NFe310DevolvidaComoTexto()
        {
            Nota123().Inserir();
            int gerados = 0;
            string arquivo = null;

            // The overload without the send flag returns the XML text and leaves arquivo null.
            string texto = new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V3_1(null, null, _pasta, 1, 123, ref gerados, ref arquivo, "1", 7);

            ConfereNota(Xml.Texto(texto), 123);
            Assert.Null(arquivo);
        }

        [Fact]
        public void NFe310EnvioSoNaoEnviadasExportacaoTodasEClienteFiltrado()
        {
            Certificado.Instalar();
            Nota123().Inserir();
            // Invoice 124 is flagged as sent and stored with one line and no IPI row.
            Nota enviada = new Nota(124);
            enviada.Header.flag_enviado = "S";
            Banco.Inserir(enviada.Header, enviada.Linhas[0], enviada.Icms[0], enviada.Pis[0], enviada.Cofins[0]);
            GerarXMLEnvioNF gerar = new GerarXMLEnvioNF();
            int gerados = 0;
            string arquivo = null;

            // Send across every series: 124 is flagged as sent, so the reported file is 123's.
            gerar.GerarArquivosEnvioNFEIndividual_V3_1(true, null, null, _pasta, 1, null, ref gerados, ref arquivo, "");
            Assert.EndsWith(Chave(123) + "-NFe.xml", arquivo);
            // The client overload with client 7 reports the same file.
            gerar.GerarArquivosEnvioNFEIndividual_V3_1(true, null, null, _pasta, 1, null, ref gerados, ref arquivo, "", 7);
            Assert.EndsWith(Chave(123) + "-NFe.xml", arquivo);

            // Export also takes the sent invoice. Both are counted, 124's signed file comes last,
            // and with one product line it has no ISSQNtot.
            gerar.GerarArquivosEnvioNFEIndividual_V3_1(false, null, null, _pasta, 1, null, ref gerados, ref arquivo, "");
            Assert.Equal(2, gerados);
            Assert.EndsWith(Chave(124) + "-proc-NFe.xml", arquivo);
            Assert.True(Xml.AssinaturaConfere(arquivo));
            Assert.Empty(Xml.Ler(arquivo).GetElementsByTagName("ISSQNtot"));

            // Reset so that this call's result is visible: client 8 matches neither invoice, so
            // gerados stays 2 and arquivo stays null.
            arquivo = null;
            gerar.GerarArquivosEnvioNFEIndividual_V3_1(false, null, null, _pasta, 1, null, ref gerados, ref arquivo, "", 8);
            Assert.Equal(2, gerados);
            Assert.Null(arquivo);
            // The text overload returns "Erro ao obter dados" for 124 under client 7 and for 123
            // under client 8.
            Assert.Equal("Erro ao obter dados", gerar.GerarArquivosEnvioNFEIndividual_V3_1(null, null, _pasta, 1, 124, ref gerados, ref arquivo, "1", 7));
            Assert.Equal("Erro ao obter dados", gerar.GerarArquivosEnvioNFEIndividual_V3_1(null, null, _pasta, 1, 123, ref gerados, ref arquivo, "1", 8));
        }

        [Fact]
        public void NFe310ComReciboGravaDistribuicaoAssinadaComProtocolo()
        {
            Certificado.Instalar();
            Nota123().Inserir();
            Controle(Chave(123));
            int gerados = 0;
            string arquivo = null;

            // A one-day period of 15 January still takes invoice 123, issued at 10:30 that day.
            new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V3_1_ComRecibo(new DateTime(2024, 1, 15), new DateTime(2024, 1, 15), _pasta, 1, 123, ref gerados, ref arquivo, "1");

            Assert.Equal(_pasta + @"\" + Chave(123) + "-procNFe.xml", arquivo);
            Assert.Equal(1, gerados);
            XmlDocument doc = Xml.Ler(arquivo);
            Assert.Equal("nfeProc", doc.DocumentElement.Name);
            ConfereNota(doc, 123);
            Assert.Equal(Chave(123), Xml.Valor(doc, "chNFe"));
            Assert.Equal("135240000012345", Xml.Valor(doc, "nProt"));
            Assert.Equal("100", Xml.Valor(doc, "cStat"));
            // The protocol's digVal must equal the signature's DigestValue.
            Assert.Equal(Xml.Valor(doc, "DigestValue"), Xml.Valor(doc, "digVal"));
            Assert.True(Xml.AssinaturaConfere(arquivo));
            // No temp.xml may remain in the output folder.
            Assert.False(File.Exists(Path.Combine(_pasta, "temp.xml")));
        }

        [Fact]
        public void NFe310ComReciboDoClienteGravaReciboGuardado()
        {
            Nota nota = new Nota();
            // The stored receipt holds a bare '&' in xMotivo. The written file must still parse
            // and give the text back intact.
            nota.Header.conteudo_xml_recibo = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><protNFe versao=\"3.10\"><infProt><chNFe>" + Chave(123) + "</chNFe><nProt>135240000099999</nProt><xMotivo>Autorizado & conferido</xMotivo></infProt></protNFe>";
            nota.Inserir();
            int gerados = 0;
            string arquivo = null;

            // The client overload with a stored receipt writes that receipt as the file, with
            // protNFe as the root.
            new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V3_1_ComRecibo(null, null, _pasta, 1, 123, ref gerados, ref arquivo, "1", 7);

            Assert.Equal(_pasta + @"\" + Chave(123) + "-procNFe.xml", arquivo);
            Assert.Equal(1, gerados);
            XmlDocument doc = Xml.Ler(arquivo);
            Assert.Equal("protNFe", doc.DocumentElement.Name);
            Assert.Equal("135240000099999", Xml.Valor(doc, "nProt"));
            Assert.Equal("Autorizado & conferido", Xml.Valor(doc, "xMotivo"));
        }

        [Fact]
        public void NFe310ComReciboFiltraDataDeEmissaoECliente()
        {
            Certificado.Instalar();
            Nota123().Inserir();
            Controle(Chave(123));
            GerarXMLEnvioNF gerar = new GerarXMLEnvioNF();
            int gerados = 0;
            string arquivo = null;

            // The start date falls after the issue date.
            gerar.GerarArquivosEnvioNFEIndividual_V3_1_ComRecibo(new DateTime(2024, 1, 16), null, _pasta, 1, null, ref gerados, ref arquivo, "");
            // The end date falls before the issue date, with client 7.
            gerar.GerarArquivosEnvioNFEIndividual_V3_1_ComRecibo(null, new DateTime(2024, 1, 14), _pasta, 1, null, ref gerados, ref arquivo, "", 7);
            // Client 8 with no period. None of these three calls may take invoice 123, so gerados
            // stays 0 and arquivo stays null.
            gerar.GerarArquivosEnvioNFEIndividual_V3_1_ComRecibo(null, null, _pasta, 1, null, ref gerados, ref arquivo, "", 8);
            Assert.Equal(0, gerados);
            Assert.Null(arquivo);

            // A period that covers 15 January, with client 7, takes the invoice and joins the
            // Controle protocol.
            gerar.GerarArquivosEnvioNFEIndividual_V3_1_ComRecibo(new DateTime(2024, 1, 1), new DateTime(2024, 1, 15), _pasta, 1, null, ref gerados, ref arquivo, "", 7);
            Assert.Equal(1, gerados);
            XmlDocument doc = Xml.Ler(arquivo);
            ConfereNota(doc, 123);
            Assert.Equal("135240000012345", Xml.Valor(doc, "nProt"));
            Assert.True(Xml.AssinaturaConfere(arquivo));
        }

        // The 3.10 ComRecibo generators (GerarXMLEnvioNF.V3_1_ComRecibo.cs without,
        // .V3_1_ComRecibo_Cliente.cs with the client filter) and the distribution from a
        // validated send file and a receipt (.V3_1_ComRecibo_ArquivoValidado.cs).

        /// <summary>
        /// Invoice 123 with its service line, and invoice 124 without one: a CST 30 item, COFINS
        /// CST 50, a second item with no ICMS row, a complementary invoice whose referenced invoice
        /// is not stored, the issuer carrying (mode 0) and '&lt;' in free text.
        /// </summary>
        private static void InserirNotas123E124()
        {
            Nota123().Inserir();
            Nota nota = new Nota(124);
            nota.Header.nome_razao_emitente = "SILVA & FILHOS LTDA";
            nota.Header.nome_razao_destinatario = "CLIENTE <FILIAL 2>";
            nota.Header.msg_complementar = "Entregar <urgente>";
            nota.Header.finNFE = "2";
            nota.Header.nf_referenciada = 999;
            nota.Header.tp_frete = "0";
            nota.Header.cnpj_transp = "";
            nota.Linhas[0].dsc_produto = "PARAFUSO <M8>";
            // The second line is not a service, so invoice 124 must have no ISSQNtot.
            nota.Linhas[1].item_servico = "N";
            nota.Icms[0].cst = "30";
            nota.Icms[0].pMVAST = 40.5;
            nota.Icms[0].pRedBCST = 10;
            nota.Pis[0].cst = nota.Cofins[0].cst = "50";
            // Only the first ICMS row is stored, so 124's second item has none.
            Banco.Inserir(nota.Header, nota.Linhas[0], nota.Linhas[1], nota.Icms[0], nota.Ipi[0], nota.Ipi[1],
                nota.Pis[0], nota.Pis[1], nota.Cofins[0], nota.Cofins[1]);
        }

        /// <summary>Runs the job under pt-BR (decimal comma) and reads back both invoices.</summary>
        private XmlDocument GerarEmPtBr(Action gerar)
        {
            CultureInfo antes = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
            // The culture is restored in finally so that a failed job does not leave pt-BR on the
            // thread.
            try { gerar(); } finally { Thread.CurrentThread.CurrentCulture = antes; }

            ConfereNota(Xml.Ler(_pasta + @"\" + Chave(123) + "-procNFe.xml"), 123);
            Assert.True(Xml.AssinaturaConfere(_pasta + @"\" + Chave(124) + "-procNFe.xml"));
            XmlDocument doc = Xml.Ler(_pasta + @"\" + Chave(124) + "-procNFe.xml");
            Assert.Equal(2, doc.GetElementsByTagName("det").Count);
            // The first xNome is the issuer and the second is the recipient; both keep their '&'
            // and '<'.
            Assert.Equal("SILVA & FILHOS LTDA", Xml.Valor(doc, "xNome", 0));
            Assert.Equal("CLIENTE <FILIAL 2>", Xml.Valor(doc, "xNome", 1));
            Assert.Equal("PARAFUSO <M8>", Xml.Valor(doc, "xProd", 0));
            Assert.Equal("Entregar <urgente>", Xml.Valor(doc, "infCpl"));
            Assert.Empty(doc.GetElementsByTagName("NFref"));
            XmlElement icms = (XmlElement)doc.GetElementsByTagName("ICMS30")[0];
            Assert.Equal("40.50", icms["pMVAST"].InnerText);
            // The reduction set to 10 comes out as 10.00, with a point.
            Assert.Equal("10.00", icms["pRedBCST"].InnerText);
            Assert.Empty(doc.GetElementsByTagName("ISSQNtot"));
            XmlElement transporta = (XmlElement)doc.GetElementsByTagName("transporta")[0];
            // With freight mode 0 and empty carrier fields, the carrier block takes the issuer's
            // CNPJ and name.
            Assert.Equal(Certificado.Cnpj, transporta["CNPJ"].InnerText);
            Assert.Equal("SILVA & FILHOS LTDA", transporta["xNome"].InnerText);
            Assert.Equal("50", ((XmlElement)doc.GetElementsByTagName("PISOutr")[0])["CST"].InnerText);
            Assert.Equal("50", ((XmlElement)doc.GetElementsByTagName("COFINSOutr")[0])["CST"].InnerText);
            return doc;
        }

        [Fact]
        public void NFe310ComReciboDuasNotasEmPtBr()
        {
            Certificado.Instalar();
            InserirNotas123E124();
            int gerados = 0;
            string arquivo = null;

            // No number and series "1" take both 123 and 124, so gerados reaches 2.
            GerarEmPtBr(() => new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V3_1_ComRecibo(null, null, _pasta, 1, null, ref gerados, ref arquivo, "1"));

            Assert.Equal(2, gerados);
        }

        [Fact]
        public void NFe310ComReciboDoClienteDuasNotasEmPtBr()
        {
            Certificado.Instalar();
            InserirNotas123E124();
            int gerados = 0;
            string arquivo = null;

            // The client overload with client 7 must produce the same two files.
            GerarEmPtBr(() => new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V3_1_ComRecibo(null, null, _pasta, 1, null, ref gerados, ref arquivo, "1", 7));

            Assert.Equal(2, gerados);
        }

        [Fact]
        public void NFe310ComReciboSemCertificadoDaEmpresaFalha()
        {
            Nota nota = new Nota();
            nota.Empresa.cnpj_emp = "99999999000199";
            nota.Inserir();
            GerarXMLEnvioNF gerar = new GerarXMLEnvioNF();
            int gerados = 0;
            string arquivo = null;

            Exception erro = Assert.Throws<Exception>(() => gerar.GerarArquivosEnvioNFEIndividual_V3_1_ComRecibo(null, null, _pasta, 1, 123, ref gerados, ref arquivo, "1"));
            Assert.StartsWith("Erro ao criar o arquivo: ", erro.Message);
            Assert.Contains("99999999000199", erro.Message);
            // The client overload fails the same way.
            erro = Assert.Throws<Exception>(() => gerar.GerarArquivosEnvioNFEIndividual_V3_1_ComRecibo(null, null, _pasta, 1, 123, ref gerados, ref arquivo, "1", 7));
            Assert.StartsWith("Erro ao criar o arquivo: ", erro.Message);
            // Neither failure leaves a distribution file behind.
            Assert.False(File.Exists(Path.Combine(_pasta, Chave(123) + "-procNFe.xml")));
        }

        [Fact]
        public void DistribuicaoDoArquivoValidadoLevaOReciboRecebido()
        {
            Certificado.Instalar();
            string chave = Chave(123);
            string enviado = Path.Combine(_pasta, chave + "-NFe.xml");
            Directory.CreateDirectory(_pasta);
            // A minimal 3.10 send file for the key, signed in place below before it is joined to a
            // receipt.
            File.WriteAllText(enviado, "<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\"><infNFe Id=\"NFe" + chave + "\" versao=\"3.10\"><ide><cUF>35</cUF><tpAmb>2</tpAmb></ide></infNFe></NFe>");
            string erro = string.Empty;
            SchemaXML.CriarListaIDXML();
            new Auxiliar().AssinarXML(enviado, ref erro, Certificado.Cnpj);
            string recibo = "<protNFe versao=\"3.10\" xmlns=\"http://www.portalfiscal.inf.br/nfe\"><infProt><tpAmb>2</tpAmb><chNFe>" + chave + "</chNFe><nProt>135240000077777</nProt><cStat>100</cStat></infProt></protNFe>";

            // This overload takes the folder, the signed send file, the receipt text and the key.
            // It returns the nfeProc text and writes the "-procNFe.xml" file.
            string texto = new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V3_1_ComRecibo(_pasta, enviado, recibo, chave, 1, 123, "1", 7);

            XmlDocument doc = Xml.Texto(texto);
            Assert.Equal("nfeProc", doc.DocumentElement.Name);
            // The receipt must be embedded verbatim: its OuterXml equals the input string.
            Assert.Equal(recibo, doc.GetElementsByTagName("protNFe")[0].OuterXml);
            Assert.True(Xml.AssinaturaConfere(_pasta + @"\" + chave + "-procNFe.xml"));
        }

        // The 3.10 send generators: GerarXMLEnvioNF.V3_1_Texto.cs, .V3_1_Cliente.cs and GerarXMLEnvioNFe_v3_1.cs.

        /// <summary>
        /// Invoice 123 as a complementary invoice whose referenced invoice is not stored, with five
        /// lines: ICMS CST 30, 51 (the service line), Part and ST with fractional values, and a
        /// fifth line with no ICMS row; PIS and COFINS CST 50 on line 1, '&lt;' and '&amp;' in free
        /// text, freight mode 0 without a carrier. Invoice 124 has one line and no service.
        /// </summary>
        private static void InserirNota123CincoLinhasE124()
        {
            Nota nota = Nota123();
            // Adds items 3 to 5, each copied from a fresh Nota and renumbered. Item 5 gets no ICMS
            // row, which gives five det and four ICMS groups.
            for (int item = 3; item <= 5; item++)
            {
                Nota copia = new Nota();
                copia.Icms[0].item = copia.Pis[0].item = copia.Cofins[0].item = copia.Linhas[0].item = item;
                nota.Linhas.Add(copia.Linhas[0]);
                if (item < 5)
                    nota.Icms.Add(copia.Icms[0]);
                nota.Pis.Add(copia.Pis[0]);
                nota.Cofins.Add(copia.Cofins[0]);
            }
            foreach (GNFE_NF_Icms icms in nota.Icms)
            {
                // Every ICMS value is set to 12.5, so each group can be checked for 12.50 written
                // with a point.
                icms.pRedBC = icms.pMVAST = icms.pRedBCST = icms.vBCST = icms.pICMSST = icms.vICMSST = icms.pBCOp = 12.5;
                icms.vBCSTRet = icms.vICMSSTRet = icms.vBCSTDest = icms.vICMSSTDest = 12.5;
            }
            // Icms[0] to Icms[3] are items 1 to 4: CST 30, then 51 on the service line, then Part
            // and ST.
            nota.Icms[0].cst = "30";
            nota.Icms[1].cst = "51";
            nota.Icms[2].cst = "Part";
            nota.Icms[2].percentual_icms = 12.5;
            nota.Icms[3].cst = "ST";
            nota.Pis[0].cst = nota.Cofins[0].cst = "50";
            nota.Header.finNFE = "2";
            // Invoice 99 is not stored, so no refNFe may appear.
            nota.Header.nf_referenciada = 99;
            nota.Header.tp_frete = "0";
            nota.Header.cnpj_transp = nota.Header.nome_transp = "";
            nota.Header.nome_razao_destinatario = "CLIENTE <A> & CIA";
            nota.Linhas[0].dsc_produto = "PARAFUSO <10MM>";
            nota.Inserir();
            Nota semServico = new Nota(124);
            // Invoice 124 is stored with one line and no service.
            Banco.Inserir(semServico.Header, semServico.Linhas[0], semServico.Icms[0], semServico.Pis[0], semServico.Cofins[0]);
        }

        private static void ConfereNota123CincoLinhas(XmlDocument doc)
        {
            Assert.Empty(doc.GetElementsByTagName("refNFe"));
            Assert.Equal(5, doc.GetElementsByTagName("det").Count);
            // Four ICMS groups for five items, since item 5 has no ICMS row.
            Assert.Equal(4, doc.GetElementsByTagName("ICMS").Count);
            Assert.Equal("PARAFUSO <10MM>", Xml.Valor(doc, "xProd", 0));
            Assert.Equal("CLIENTE <A> & CIA", Xml.Valor(doc, "xNome", 1));
            XmlDocument icms30 = Xml.Texto(doc.GetElementsByTagName("ICMS30")[0].OuterXml);
            Assert.Equal("12.50", Xml.Valor(icms30, "pMVAST"));
            Assert.Equal("12.50", Xml.Valor(icms30, "pRedBCST"));
            Assert.Equal("12.50", Xml.Valor(Xml.Texto(doc.GetElementsByTagName("ICMS51")[0].OuterXml), "pRedBC"));
            XmlDocument part = Xml.Texto(doc.GetElementsByTagName("ICMSPart")[0].OuterXml);
            foreach (string campo in new[] { "pRedBC", "pICMS", "pMVAST", "pRedBCST", "vBCST", "pICMSST", "vICMSST", "pBCOp" })
                Assert.Equal("12.50", Xml.Valor(part, campo));
            XmlDocument st = Xml.Texto(doc.GetElementsByTagName("ICMSST")[0].OuterXml);
            foreach (string campo in new[] { "vBCSTRet", "vICMSSTRet", "vBCSTDest", "vICMSSTDest" })
                Assert.Equal("12.50", Xml.Valor(st, campo));
            Assert.Equal("50", Xml.Valor(Xml.Texto(doc.GetElementsByTagName("PISOutr")[0].OuterXml), "CST"));
            Assert.Equal("50", Xml.Valor(Xml.Texto(doc.GetElementsByTagName("COFINSOutr")[0].OuterXml), "CST"));
            XmlDocument transporta = Xml.Texto(doc.GetElementsByTagName("transporta")[0].OuterXml);
            Assert.Equal(Certificado.Cnpj, Xml.Valor(transporta, "CNPJ"));
            Assert.Equal("SILVA & FILHOS LTDA", Xml.Valor(transporta, "xNome"));
        }

        [Fact]
        public void NFe310DosTresGeradoresEmPtBRComTodasAsNotasDoFiltro()
        {
            InserirNota123CincoLinhasE124();
            GerarXMLEnvioNF gerar = new GerarXMLEnvioNF();
            int gerados = 0;
            string arquivo = null;
            // Invoice 123's send file. Each loop run deletes it first, so the check reads that
            // run's output.
            string envio123 = ConfiguracaoApp.vPastaXMLEnvio + @"\" + Chave(123) + "-NFe.xml";
            CultureInfo antes = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
            try
            {
                string texto = gerar.GerarArquivosEnvioNFEIndividual_V3_1(null, null, _pasta, 1, null, ref gerados, ref arquivo, "", 7);
                // The text holds both notes one after another, and wrapping them in <notas> gives
                // one root to parse.
                XmlNodeList notas = Xml.Texto("<notas>" + texto + "</notas>").GetElementsByTagName("NFe");
                Assert.Equal(2, notas.Count);
                ConfereNota123CincoLinhas(Xml.Texto(notas[0].OuterXml));
                Assert.Empty(Xml.Texto(notas[1].OuterXml).GetElementsByTagName("ISSQNtot"));

                // Runs the send generator with client 7 and then without a client. Both runs must
                // write 123 with all five lines and end on 124.
                foreach (int? cliente in new int?[] { 7, null })
                {
                    if (File.Exists(envio123))
                        File.Delete(envio123);
                    if (cliente.HasValue)
                        gerar.GerarArquivosEnvioNFEIndividual_V3_1(true, null, null, _pasta, 1, null, ref gerados, ref arquivo, "", cliente);
                    else
                        gerar.GerarArquivosEnvioNFEIndividual_V3_1(true, null, null, _pasta, 1, null, ref gerados, ref arquivo, "");
                    ConfereNota123CincoLinhas(Xml.Ler(envio123));
                    Assert.EndsWith(Chave(124) + "-NFe.xml", arquivo);
                    Assert.Empty(Xml.Ler(arquivo).GetElementsByTagName("ISSQNtot"));
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = antes;
            }
        }

        [Fact]
        public void NFe310ConsumidorDeOutroEstadoComServicoSemIcmsNosCincoGeradores()
        {
            Certificado.Instalar();
            Nota nota = Nota123();
            nota.Header.consumidor_final = "S";
            nota.Header.indIEDest = "9";
            nota.Header.vICMSUFDest = 9;
            nota.Linhas[0].cod_cfop = "6102";
            nota.Linhas[1].cod_cfop = "6933";
            nota.Icms[0].vBCUFDest = 300;
            nota.Icms[0].vICMSUFDest = 9;
            // Removes the service line's ICMS row, so item 2 has no ICMS group.
            nota.Icms.RemoveAt(1);
            nota.Inserir();
            Controle(Chave(123));
            GerarXMLEnvioNF gerar = new GerarXMLEnvioNF();
            int gerados = 0;
            string arquivo = null;
            List<XmlDocument> docs = new List<XmlDocument>();

            // Five paths: text with client 7, send, send with client 7, receipt, and receipt with
            // client 7.
            docs.Add(Xml.Texto(gerar.GerarArquivosEnvioNFEIndividual_V3_1(null, null, _pasta, 1, 123, ref gerados, ref arquivo, "1", 7)));
            gerar.GerarArquivosEnvioNFEIndividual_V3_1(true, null, null, _pasta, 1, 123, ref gerados, ref arquivo, "1");
            docs.Add(Xml.Ler(arquivo));
            gerar.GerarArquivosEnvioNFEIndividual_V3_1(true, null, null, _pasta, 1, 123, ref gerados, ref arquivo, "1", 7);
            docs.Add(Xml.Ler(arquivo));
            gerar.GerarArquivosEnvioNFEIndividual_V3_1_ComRecibo(null, null, _pasta, 1, 123, ref gerados, ref arquivo, "1");
            docs.Add(Xml.Ler(arquivo));
            gerar.GerarArquivosEnvioNFEIndividual_V3_1_ComRecibo(null, null, _pasta, 1, 123, ref gerados, ref arquivo, "1", 7);
            docs.Add(Xml.Ler(arquivo));

            foreach (XmlDocument doc in docs)
            {
                XmlNodeList dest = doc.GetElementsByTagName("ICMSUFDest");
                Assert.Equal(1, dest.Count);
                Assert.Equal("1", ((XmlElement)dest[0].ParentNode.ParentNode).GetAttribute("nItem"));
                Assert.Equal("300.00", ((XmlElement)dest[0])["vBCUFDest"].InnerText);
                Assert.Equal("9.00", ((XmlElement)doc.GetElementsByTagName("ICMSTot")[0])["vICMSUFDest"].InnerText);
                Assert.Equal("6933", Xml.Valor(doc, "CFOP", 1));
            }
        }
    }
}
