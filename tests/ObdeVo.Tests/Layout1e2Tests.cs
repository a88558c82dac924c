/*
 * Runs the NF-e 1.10 and 2.00 generators of GerarXMLEnvioNF against a shared database and reads
 * back the XML they write. The constructor clears the tables before each test. Each test stores
 * invoices through Inserir, changing the flag, series or fields as needed, and installs the test
 * certificate first when the output must be signed. It then calls a V1_1 or V2_0 generator,
 * passing gerados and gerado by ref, and checks the result with ConfereNota and ConfereRecibo.
 * Send mode writes unsigned "-NFe.xml" files to ConfiguracaoApp.vPastaXMLEnvio; export and receipt
 * runs write signed "-proc-NFe.xml" or "-procNFe.xml" files into the per-test folder that Dispose
 * removes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography.Xml;
using System.Threading;
using System.Xml;
using ProjetoWeb.business;
using Xunit;

namespace ObdeVo.Tests
{
    /// <summary>NF-e layouts 1.10 and 2.00: send file, signed file, and distribution file with its receipt.</summary>
    [Collection("Banco")]
    public class Layout1e2Tests : IDisposable
    {
        // Keys of invoice 124 (series 1, January 2024), check digit worked out by hand (modulus 11,
        // weights 2 to 9 from the right). 1.10: nNF twice; 2.00: nNF, tpEmis 1 and cNF of 8 digits.
        private const string Chave124V1 = "35240112345678000195550010000001240000001246";
        private const string Chave124V2 = "35240112345678000195550010000001241000001244";
        /// <summary>
        /// Invoice 125 after Inserir moves it to series 2, so the series field of the key reads 002
        /// instead of 001 and the check digit works out to 6.
        /// </summary>
        private const string Chave125V2Serie2 = "35240112345678000195550020000001251000001256";

        /// <summary>
        /// A new GUID for each instance, and xUnit builds one instance per test, so no two tests
        /// share an output folder.
        /// </summary>
        private readonly string _pasta = Path.Combine(Path.GetTempPath(), "obdevo-layout12", Guid.NewGuid().ToString("N"));

        public Layout1e2Tests()
        {
            // Runs before every test. The Banco collection keeps these tests from running in
            // parallel with the other tests that use the same tables.
            Banco.Limpar();
        }

        public void Dispose()
        {
            // The folder exists only if a generator wrote into it, and Directory.Delete throws on
            // a folder that is not there.
            if (Directory.Exists(_pasta))
                Directory.Delete(_pasta, true);
        }

        /// <summary>
        /// Stores one invoice of an industry company with the given sent flag, then moves it to
        /// another series if asked.
        /// </summary>
        private static void Inserir(int numero, string flag = "N", string serie = "1", Action<Nota> ajuste = null)
        {
            Nota nota = new Nota(numero);
            nota.Empresa.industria = "S";
            nota.Header.flag_enviado = flag;
            // Runs before Nota.Inserir so that the edits reach the stored rows.
            ajuste?.Invoke(nota);
            nota.Inserir();
            // For example, Inserir(125, "N", "2") first stores series 1 rows and then sets
            // numr_serie = '2' WHERE numr_nf = 125 in all seven tables, so the header, lines,
            // taxes and installments stay on the same series. Series "1" skips the updates.
            if (serie != "1")
                foreach (string tabela in new[] { "gnfe_nf_header", "gnfe_nf_lines", "gnfe_nf_icms", "gnfe_nf_ipi", "gnfe_nf_pis", "gnfe_nf_cofins", "gnfe_nf_duplicatas" })
                    Banco.Executar("UPDATE " + tabela + " SET numr_serie = '" + serie + "' WHERE numr_nf = " + numero);
        }

        /// <summary>
        /// Builds a protocol row for a key. ConfereRecibo expects cod_acao back as cStat,
        /// numr_protocolo as nProt, situacao as xMotivo and data_process as dhRecbto, and the 1.10
        /// receipt test reads versao_aplic as verAplic.
        /// </summary>
        private static GNFE_NF_Control Controle(string chave)
        {
            return new GNFE_NF_Control
            {
                chave_acesso = chave, cod_acao = "100", numr_protocolo = "135240000012345", situacao = "Autorizado o uso da NF-e",
                versao_aplic = "SP_NFE_PL_006q", data_process = new DateTime(2024, 1, 15, 10, 35, 20)
            };
        }

        /// <summary>
        /// Returns the send-folder path, in the backslash form a generator reports in gerado, so
        /// the two compare equal.
        /// </summary>
        private static string EmEnvio(string chave)
        {
            string arquivo = ConfiguracaoApp.vPastaXMLEnvio + @"\" + chave + "-NFe.xml";
            // Deletes the file first, under the forward-slash form that the File.Exists checks
            // use, so a file left from an earlier run cannot satisfy those checks.
            File.Delete(arquivo.Replace('\\', '/'));
            return arquivo;
        }

        /// <summary>The invoice as rows of Nota give it: key, two lines with their taxes, totals, two installments.</summary>
        private static void ConfereNota(XmlDocument doc, string chave, string versao)
        {
            XmlElement inf = (XmlElement)doc.GetElementsByTagName("infNFe")[0];
            Assert.Equal(versao, inf.GetAttribute("versao"));
            Assert.Equal("NFe" + chave, inf.GetAttribute("Id"));
            // The last of the 44 digits is the check digit, which the generator must write as cDV.
            Assert.Equal(chave.Substring(43), Xml.Valor(doc, "cDV"));
            Assert.Equal("124", Xml.Valor(doc, "nNF"));
            Assert.Equal("12345678000195", Xml.Valor(doc, "CNPJ"));
            // One product line and one service line (INSTALACAO).
            Assert.Equal(2, doc.GetElementsByTagName("det").Count);
            Assert.Equal("P1", Xml.Valor(doc, "cProd", 0));
            Assert.Equal("INSTALACAO", Xml.Valor(doc, "xProd", 1));
            Assert.Equal("150.0000", Xml.Valor(doc, "vUnCom", 0));
            Assert.Equal("300.00", Xml.Valor(doc, "vProd", 0));
            Assert.Equal("100.00", Xml.Valor(doc, "vProd", 1));
            Assert.Equal("54.00", Xml.Valor(doc, "vICMS", 1));
            Assert.Equal("15.00", Xml.Valor(doc, "vIPI", 1));
            Assert.Equal("4.95", Xml.Valor(doc, "vPIS", 1));
            Assert.Equal("22.80", Xml.Valor(doc, "vCOFINS", 1));
            // The third vProd is the total. It is 300.00, the product line alone, so the 100.00
            // service line stays out of the product total.
            Assert.Equal("300.00", Xml.Valor(doc, "vProd", 2));
            Assert.Equal("54.00", Xml.Valor(doc, "vICMS", 2));
            Assert.Equal("415.00", Xml.Valor(doc, "vNF"));
            Assert.Equal(2, doc.GetElementsByTagName("dup").Count);
            // The second installment, numbered 124/2, is 207.50: half of the 415.00 vNF.
            Assert.Equal("124/2", Xml.Valor(doc, "nDup", 1));
            Assert.Equal("2024-03-15", Xml.Valor(doc, "dVenc", 1));
            Assert.Equal("207.50", Xml.Valor(doc, "vDup", 1));
        }

        private static void ConfereRecibo(XmlDocument doc, string chave)
        {
            Assert.Equal(chave, Xml.Valor(doc, "chNFe"));
            Assert.Equal("135240000012345", Xml.Valor(doc, "nProt"));
            Assert.Equal("100", Xml.Valor(doc, "cStat"));
            Assert.Equal("Autorizado o uso da NF-e", Xml.Valor(doc, "xMotivo"));
            // StartsWith leaves room for anything the generator adds after the seconds.
            Assert.StartsWith("2024-01-15T10:35:20", Xml.Valor(doc, "dhRecbto"));
            // The protocol's digVal must equal the DigestValue of the note's signature, which ties
            // the protocol to the signed note it is joined to.
            Assert.Equal(Xml.Valor(doc, "DigestValue"), Xml.Valor(doc, "digVal"));
        }

        [Fact]
        public void V1_1EnvioGravaSoAsNaoEnviadasSemAssinar()
        {
            // Invoice 124 is unsent and 125 is flagged as sent, so send mode must write only 124.
            Inserir(124);
            Inserir(125, "S");
            string arquivo = EmEnvio(Chave124V1);
            // Invoice 125's 1.10 key. Its file is deleted up front, so its absence at the end
            // shows that the generator skipped the invoice.
            string enviada = EmEnvio("35240112345678000195550010000001250000001251");
            int gerados = 0;
            string gerado = null;

            // true selects send mode. The null after company 1 leaves the invoice number open, so
            // every invoice that matches is considered.
            new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V1_1(true, null, null, _pasta, 1, null, ref gerados, ref gerado);

            Assert.Equal(arquivo, gerado);
            // Send mode writes files but leaves gerados at 0.
            Assert.Equal(0, gerados);
            XmlDocument doc = Xml.Ler(arquivo);
            ConfereNota(doc, Chave124V1, "1.10");
            Assert.Equal(0, doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).Count);
            Assert.False(File.Exists(enviada.Replace('\\', '/')));
        }

        [Fact]
        public void V1_1ExportacaoAssinaTodasEConta()
        {
            // Installs the certificate used for signing. The failure tests below instead give the
            // issuer a CNPJ without a certificate.
            Certificado.Instalar();
            // Invoice 124 is flagged as sent, yet export must still take it, unlike send mode.
            Inserir(124, "S");
            Inserir(125);
            int gerados = 0;
            string gerado = null;

            // Exports invoice 124 alone: one signed file in _pasta, counted once.
            new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V1_1(false, null, null, _pasta, 1, 124, ref gerados, ref gerado);

            Assert.Equal(_pasta + @"\" + Chave124V1 + "-proc-NFe.xml", gerado);
            Assert.Equal(1, gerados);
            Assert.True(Xml.AssinaturaConfere(gerado));
            XmlDocument doc = Xml.Ler(gerado);
            ConfereNota(doc, Chave124V1, "1.10");
            // The first Reference points at the infNFe Id, so the signature covers the note body.
            Assert.Equal("#NFe" + Chave124V1, doc.GetElementsByTagName("Reference", SignedXml.XmlDsigNamespaceUrl)[0].Attributes["URI"].Value);

            // gerados is not reset between calls. The first export left 1 and this export of both
            // invoices adds 2, giving 3; gerado ends on 125, the last file written.
            new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V1_1(false, null, null, _pasta, 1, null, ref gerados, ref gerado);
            Assert.Equal(3, gerados);
            Assert.EndsWith("0000001250000001251-proc-NFe.xml", gerado);
        }

        [Fact]
        public void V1_1ComReciboJuntaNotaAssinadaEProtocolo()
        {
            Certificado.Instalar();
            Inserir(124);
            // Stores the protocol row whose values ConfereRecibo expects inside nfeProc.
            Banco.Inserir(Controle(Chave124V1));
            int gerados = 0;
            string gerado = null;

            new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V1_1_ComRecibo(null, null, _pasta, 1, 124, ref gerados, ref gerado);

            Assert.Equal(_pasta + @"\" + Chave124V1 + "-procNFe.xml", gerado);
            Assert.Equal(1, gerados);
            XmlDocument doc = Xml.Ler(gerado);
            Assert.Equal("nfeProc", doc.DocumentElement.Name);
            Assert.Equal("1.10", doc.DocumentElement.GetAttribute("versao"));
            ConfereNota(doc, Chave124V1, "1.10");
            ConfereRecibo(doc, Chave124V1);
            Assert.Equal("SP_NFE_PL_006q", Xml.Valor(doc, "verAplic"));
            Assert.True(Xml.AssinaturaConfere(gerado));
            // No temp.xml may be left in the output folder once the receipt file is built.
            Assert.False(File.Exists(_pasta + "/temp.xml"));
        }

        [Fact]
        public void V2_0ExportacaoAssinaSoASerieInformada()
        {
            Certificado.Instalar();
            Inserir(124);
            // Invoice 125 moves to series 2, so the series "1" filter must leave it out and
            // gerados reaches only 1.
            Inserir(125, "N", "2");
            int gerados = 0;
            string gerado = null;

            new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V2_0(false, null, null, _pasta, 1, null, ref gerados, ref gerado, "1");

            Assert.Equal(_pasta + @"\" + Chave124V2 + "-proc-NFe.xml", gerado);
            Assert.Equal(1, gerados);
            Assert.True(Xml.AssinaturaConfere(gerado));
            XmlDocument doc = Xml.Ler(gerado);
            ConfereNota(doc, Chave124V2, "2.00");
            // In 2.00, cNF is the invoice number padded to 8 digits, and the service line adds
            // cListServ and vISS.
            Assert.Equal("00000124", Xml.Valor(doc, "cNF"));
            Assert.Equal("14.01", Xml.Valor(doc, "cListServ"));
            Assert.Equal("5.00", Xml.Valor(doc, "vISS"));
        }

        [Fact]
        public void V2_0ComReciboJuntaNotaAssinadaEProtocolo()
        {
            Certificado.Instalar();
            Inserir(124);
            Banco.Inserir(Controle(Chave124V2));
            int gerados = 0;
            string gerado = null;

            new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V2_0_ComRecibo(null, null, _pasta, 1, 124, ref gerados, ref gerado, "1");

            Assert.Equal(_pasta + @"\" + Chave124V2 + "-procNFe.xml", gerado);
            Assert.Equal(1, gerados);
            XmlDocument doc = Xml.Ler(gerado);
            Assert.Equal("nfeProc", doc.DocumentElement.Name);
            Assert.Equal("2.00", doc.DocumentElement.GetAttribute("versao"));
            ConfereNota(doc, Chave124V2, "2.00");
            ConfereRecibo(doc, Chave124V2);
            Assert.True(Xml.AssinaturaConfere(gerado));
            Assert.False(File.Exists(_pasta + "/temp.xml"));
        }

        [Fact]
        public void V2_0EnvioSemSerieGravaAsNaoEnviadasDeTodasAsSeries()
        {
            Inserir(124);
            Inserir(125, "N", "2");
            // Invoice 126 is flagged as sent and must not be written.
            Inserir(126, "S");
            string arquivo124 = EmEnvio(Chave124V2), arquivo125 = EmEnvio(Chave125V2Serie2);
            string arquivo126 = EmEnvio("35240112345678000195550010000001261000001265");
            int gerados = 0;
            string gerado = null;

            // Series "9" matches no invoice, so nothing is written and gerado stays null.
            new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V2_0(true, null, null, _pasta, 1, null, ref gerados, ref gerado, "9");
            Assert.Null(gerado);

            // An empty series selects every series. Invoice 124 of series 1 and invoice 125 of
            // series 2 are written, and gerado reports 125's file last.
            new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V2_0(true, null, null, _pasta, 1, null, ref gerados, ref gerado, "");

            Assert.Equal(arquivo125, gerado);
            Assert.Equal(0, gerados);
            // Series 2 in 125's file shows that the numr_serie update from Inserir reached the
            // generator.
            Assert.Equal("2", Xml.Valor(Xml.Ler(arquivo125), "serie"));
            XmlDocument doc = Xml.Ler(arquivo124);
            Assert.Equal("NFe" + Chave124V2, ((XmlElement)doc.GetElementsByTagName("infNFe")[0]).GetAttribute("Id"));
            Assert.Equal(0, doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).Count);
            Assert.False(File.Exists(arquivo126.Replace('\\', '/')));
        }

        [Fact]
        public void V2_0EscapaOEComercialUmaVezENaoLevaOISSQNParaANotaSeguinte()
        {
            // The issuer name holds an ampersand. Reading back the exact name shows it was escaped
            // once: a bare '&' would not parse, and a double escape would read back as "&amp;".
            Inserir(124, "N", "1", n => n.Header.nome_razao_emitente = "SILVA & FILHOS LTDA");
            // Invoice 125's second line is not a service, so its file must have no ISSQNtot even
            // though 124, written just before, has one.
            Inserir(125, "N", "1", n => n.Linhas[1].item_servico = "N");
            string arquivo124 = EmEnvio(Chave124V2), arquivo125 = EmEnvio("35240112345678000195550010000001251000001250");
            int gerados = 0;
            string gerado = null;

            new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V2_0(true, null, null, _pasta, 1, null, ref gerados, ref gerado, "1");

            XmlDocument doc = Xml.Ler(arquivo124);
            Assert.Equal("SILVA & FILHOS LTDA", Xml.Valor(doc, "xNome"));
            Assert.Equal(1, doc.GetElementsByTagName("ISSQNtot").Count);
            Assert.Equal(0, Xml.Ler(arquivo125).GetElementsByTagName("ISSQNtot").Count);
        }

        [Fact]
        public void V2_0ComReciboEscapaOEComercialUmaVezENaoLevaOISSQNParaANotaSeguinte()
        {
            Certificado.Instalar();
            Inserir(124, "N", "1", n => n.Header.nome_razao_emitente = "SILVA & FILHOS LTDA");
            Inserir(125, "N", "1", n => n.Linhas[1].item_servico = "N");
            int gerados = 0;
            string gerado = null;

            // A null number with series "1" takes both invoices, giving 2, and gerado ends on
            // 125's file.
            new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V2_0_ComRecibo(null, null, _pasta, 1, null, ref gerados, ref gerado, "1");

            Assert.Equal(2, gerados);
            XmlDocument doc = Xml.Ler(_pasta + @"\" + Chave124V2 + "-procNFe.xml");
            Assert.Equal("SILVA & FILHOS LTDA", Xml.Valor(doc, "xNome"));
            Assert.Equal(1, doc.GetElementsByTagName("ISSQNtot").Count);
            Assert.Equal(0, Xml.Ler(gerado).GetElementsByTagName("ISSQNtot").Count);
        }

        [Fact]
        public void V1_1ExportacaoSemCertificadoDaEmpresaFalhaDepoisDeGravar()
        {
            // An issuer CNPJ with no installed certificate, so signing fails.
            Inserir(124, "N", "1", n => n.Empresa.cnpj_emp = "99999999000199");
            int gerados = 0;
            string gerado = null;

            // Assert.Throws<Exception> demands exactly Exception, not a subclass, and the message
            // must name the CNPJ.
            Exception erro = Assert.Throws<Exception>(() => new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V1_1(false, null, null, _pasta, 1, 124, ref gerados, ref gerado));

            Assert.StartsWith("Erro ao criar o arquivo: ", erro.Message);
            Assert.Contains("99999999000199", erro.Message);
            // By then the file has been written and counted but not signed: the failure comes
            // after writing.
            Assert.Equal(1, gerados);
            Assert.Equal(0, Xml.Ler(gerado).GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).Count);
        }

        [Fact]
        public void V1_1ComReciboSoDoPeriodoESemControleFicaSemProtocolo()
        {
            Certificado.Instalar();
            Inserir(124);
            // Invoice 125 is issued on 10 February 2024, outside the 1 to 31 January period, so
            // only 124 is taken.
            Inserir(125, "N", "1", n => n.Header.data_emissao = new DateTime(2024, 2, 10));
            int gerados = 0;
            string gerado = null;

            // No Controle row is stored, so the distribution file carries the note without a
            // protNFe.
            new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V1_1_ComRecibo(new DateTime(2024, 1, 1), new DateTime(2024, 1, 31), _pasta, 1, null, ref gerados, ref gerado);

            Assert.Equal(1, gerados);
            Assert.Equal(_pasta + @"\" + Chave124V1 + "-procNFe.xml", gerado);
            XmlDocument doc = Xml.Ler(gerado);
            Assert.Equal("NFe" + Chave124V1, ((XmlElement)doc.GetElementsByTagName("infNFe")[0]).GetAttribute("Id"));
            Assert.Equal(0, doc.GetElementsByTagName("protNFe").Count);
            // Invoice 125's key would read 2402 for its February issue, and that file must not
            // exist.
            Assert.False(File.Exists(_pasta + "/35240212345678000195550010000001250000001255-procNFe.xml"));
        }

        [Fact]
        public void V2_0ComReciboGravaOReciboGuardadoSoDasNotasDoPeriodo()
        {
            // A stored receipt with a protocol number other than Controle's. Both invoices carry
            // it, but only the invoice inside the period is written.
            string recibo = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><protNFe versao=\"2.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\"><infProt>" +
                "<chNFe>" + Chave124V2 + "</chNFe><nProt>135240000099999</nProt><cStat>100</cStat></infProt></protNFe>";
            Inserir(124, "N", "1", n => n.Header.conteudo_xml_recibo = recibo);
            Inserir(125, "N", "1", n => { n.Header.data_emissao = new DateTime(2024, 2, 10); n.Header.conteudo_xml_recibo = recibo; });
            int gerados = 0;
            string gerado = null;

            new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V2_0_ComRecibo(new DateTime(2024, 1, 1), new DateTime(2024, 1, 31), _pasta, 1, null, ref gerados, ref gerado, "1");

            Assert.Equal(1, gerados);
            Assert.Equal(_pasta + @"\" + Chave124V2 + "-procNFe.xml", gerado);
            XmlDocument doc = Xml.Ler(gerado);
            // The stored receipt is written as it is: protNFe is the root and there is no NFe
            // inside.
            Assert.Equal("protNFe", doc.DocumentElement.Name);
            Assert.Equal("135240000099999", Xml.Valor(doc, "nProt"));
            Assert.Equal(0, doc.GetElementsByTagName("NFe").Count);
            Assert.False(File.Exists(_pasta + "/35240212345678000195550010000001251000001253-procNFe.xml"));
        }

        [Fact]
        public void V1_1EnvioEmPtBrEscreveIcmsComPontoCsosnTransportadorEmitenteETextoComMarcacao()
        {
            // Invoice 124 has a CST 30 item with fractional MVA and reduction, a CSOSN 101 item,
            // freight mode 0, and '<' or '&' in the recipient's street, a line description and the
            // complementary message.
            Inserir(124, "N", "1", n =>
            {
                n.Header.tp_frete = "0";
                n.Header.logradouro_destinatario = "AV B & C";
                n.Header.msg_complementar = "Pedido <55> & 56";
                n.Linhas[0].dsc_produto = "PARAFUSO <M8> & PORCA";
                n.Icms[0].cst = "30"; n.Icms[0].pMVAST = 40.5; n.Icms[0].pRedBCST = 10.5;
                n.Icms[1].cst = "SN101"; n.Icms[1].CSOSN = "101"; n.Icms[1].pCredSN = 1.5; n.Icms[1].vCredICMSSN = 1.5;
            });
            Inserir(125, "N", "1", n =>
            {
                n.Icms[0].cst = "Part"; n.Icms[0].pRedBC = 10.5; n.Icms[0].percentual_icms = 12.5; n.Icms[0].pBCOp = 100;
                n.Icms[1].cst = "SN900"; n.Icms[1].CSOSN = "900"; n.Icms[1].vBCST = 10.5; n.Icms[1].pCredSN = 1.5;
            });
            string arquivo124 = EmEnvio(Chave124V1), arquivo125 = EmEnvio("35240112345678000195550010000001250000001251");
            int gerados = 0;
            string gerado = null;
            // pt-BR writes decimals with a comma, so this proves the generator still writes them
            // with a point. The finally block restores the thread's culture so that later tests
            // are unaffected.
            CultureInfo antes = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
            try { new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V1_1(true, null, null, _pasta, 1, null, ref gerados, ref gerado); }
            finally { Thread.CurrentThread.CurrentCulture = antes; }

            XmlDocument doc = Xml.Ler(arquivo124);
            Assert.Equal("10.50", Xml.Valor(doc, "pRedBCST"));
            Assert.Equal("40.50", Xml.Valor(doc, "pMVAST"));
            Assert.Equal("101", Xml.Valor(doc, "CSOSN"));
            Assert.Equal("1.50", Xml.Valor(doc, "pCredSN"));
            // With freight mode 0 the carrier block takes the issuer's CNPJ.
            Assert.Equal("12345678000195", ((XmlElement)doc.GetElementsByTagName("transporta")[0])["CNPJ"].InnerText);
            Assert.Equal("PARAFUSO <M8> & PORCA", Xml.Valor(doc, "xProd"));
            // The second xLgr is the recipient's street, since the issuer's address comes first.
            Assert.Equal("AV B & C", Xml.Valor(doc, "xLgr", 1));
            Assert.Equal("Pedido <55> & 56", Xml.Valor(doc, "infCpl"));
            // Invoice 125: a Part item with pBCOp 100 written as 100.00, and an SN900 item with
            // its own vBCST.
            doc = Xml.Ler(arquivo125);
            Assert.Equal("10.50", Xml.Valor(doc, "pRedBC"));
            Assert.Equal("12.50", Xml.Valor(doc, "pICMS"));
            Assert.Equal("100.00", Xml.Valor(doc, "pBCOp"));
            Assert.Equal("10.50", Xml.Valor(doc, "vBCST", 1));
            Assert.Equal("1.50", Xml.Valor(doc, "pCredSN"));
        }

        [Fact]
        public void V1_1ComReciboEmPtBrEscreveIcmsComPontoETransportadorEmitenteSoComDigitos()
        {
            Certificado.Instalar();
            Inserir(124, "N", "1", n =>
            {
                n.Header.tp_frete = "0";
                // CST 20 with a reduction of 33.33 and a Part item at 12.5; all must come out with
                // a point under pt-BR.
                n.Icms[0].cst = "20"; n.Icms[0].pRedBC = 33.33;
                n.Icms[1].cst = "Part"; n.Icms[1].percentual_icms = 12.5; n.Icms[1].vBCST = 10.5;
            });
            int gerados = 0;
            string gerado = null;
            CultureInfo antes = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
            try { new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V1_1_ComRecibo(null, null, _pasta, 1, 124, ref gerados, ref gerado); }
            finally { Thread.CurrentThread.CurrentCulture = antes; }

            XmlDocument doc = Xml.Ler(gerado);
            Assert.Equal("33.33", Xml.Valor(doc, "pRedBC"));
            Assert.Equal("12.50", Xml.Valor(doc, "pICMS", 1));
            Assert.Equal("10.50", Xml.Valor(doc, "vBCST"));
            Assert.Equal("12345678000195", ((XmlElement)doc.GetElementsByTagName("transporta")[0])["CNPJ"].InnerText);
            Assert.True(Xml.AssinaturaConfere(gerado));
        }

        [Fact]
        public void V1_1ComReciboSemCertificadoDaEmpresaFalha()
        {
            // The issuer has no certificate, so the receipt generator must throw before any
            // protocol is joined.
            Inserir(124, "N", "1", n => n.Empresa.cnpj_emp = "99999999000199");
            int gerados = 0;
            string gerado = null;

            Exception erro = Assert.Throws<Exception>(() => new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V1_1_ComRecibo(null, null, _pasta, 1, 124, ref gerados, ref gerado));

            Assert.StartsWith("Erro ao criar o arquivo: ", erro.Message);
            Assert.Contains("99999999000199", erro.Message);
        }

        /// <summary>Layout 2.00 faults: complementary invoice whose reference is not found, CST 30 and 51 items, '&lt;' in texts, freight mode 0.</summary>
        private static void NotaV2_0ComplementarCst30(Nota n)
        {
            n.Header.finNFE = "2";
            // Invoice 999 is never inserted, so no NFref can be built.
            n.Header.nf_referenciada = 999;
            n.Header.tp_frete = "0";
            // An empty carrier CNPJ with freight mode 0: the issuer's CNPJ must fill transporta.
            n.Header.cnpj_transp = "";
            n.Header.msg_complementar = "Fragil: 2 < 3 & 4 > 1";
            n.Linhas[0].dsc_produto = "PARAFUSO <10MM> & PORCA";
            n.Icms[0].cst = "30";
            n.Icms[0].pMVAST = 40.5;
            n.Icms[0].pRedBCST = 10.5;
            n.Icms[1].cst = "51";
            n.Icms[1].pRedBC = 33.33;
            // CST 50 on PIS and COFINS, which ConfereNotaV2_0ComplementarCst30 expects under
            // PISOutr and COFINSOutr.
            n.Pis[0].cst = n.Cofins[0].cst = "50";
        }

        private static void ConfereNotaV2_0ComplementarCst30(XmlDocument doc)
        {
            Assert.Equal(0, doc.GetElementsByTagName("NFref").Count);
            Assert.Equal("40.50", Xml.Valor(doc, "pMVAST"));
            Assert.Equal("10.50", Xml.Valor(doc, "pRedBCST"));
            Assert.Equal("33.33", Xml.Valor(doc, "pRedBC"));
            Assert.Equal("PARAFUSO <10MM> & PORCA", Xml.Valor(doc, "xProd"));
            Assert.Equal("Fragil: 2 < 3 & 4 > 1", Xml.Valor(doc, "infCpl"));
            Assert.Equal("12345678000195", doc.GetElementsByTagName("transporta")[0]["CNPJ"].InnerText);
            Assert.Equal("50", doc.GetElementsByTagName("PISOutr")[0]["CST"].InnerText);
            Assert.Equal("50", doc.GetElementsByTagName("COFINSOutr")[0]["CST"].InnerText);
        }

        [Fact]
        public void V2_0EnvioEmPtBrComReferenciaNaoAchadaCst30MenorNoTextoEFreteDoEmitente()
        {
            Inserir(124, "N", "1", NotaV2_0ComplementarCst30);
            // Invoice 125 references 124, which is stored, so its file holds 124 as the second
            // nNF, after its own number.
            Inserir(125, "N", "1", n => { n.Header.finNFE = "2"; n.Header.nf_referenciada = 124; });
            string arquivo124 = EmEnvio(Chave124V2), arquivo125 = EmEnvio("35240112345678000195550010000001251000001250");
            int gerados = 0;
            string gerado = null;
            CultureInfo antes = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
            try
            {
                new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V2_0(true, null, null, _pasta, 1, null, ref gerados, ref gerado, "1");
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = antes;
            }

            ConfereNotaV2_0ComplementarCst30(Xml.Ler(arquivo124));
            Assert.Equal("124", Xml.Valor(Xml.Ler(arquivo125), "nNF", 1));
        }

        [Fact]
        public void V2_0ComReciboEmPtBrComReferenciaNaoAchadaCst30MenorNoTextoEFreteDoEmitente()
        {
            Certificado.Instalar();
            // The same faulty invoice as in the send test, now through the receipt generator,
            // which must also sign it.
            Inserir(124, "N", "1", NotaV2_0ComplementarCst30);
            int gerados = 0;
            string gerado = null;
            CultureInfo antes = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
            try
            {
                new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V2_0_ComRecibo(null, null, _pasta, 1, 124, ref gerados, ref gerado, "1");
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = antes;
            }

            Assert.Equal(_pasta + @"\" + Chave124V2 + "-procNFe.xml", gerado);
            ConfereNotaV2_0ComplementarCst30(Xml.Ler(gerado));
            Assert.True(Xml.AssinaturaConfere(gerado));
        }

        [Fact]
        public void V2_0ComReciboSemCertificadoDaEmpresaFalha()
        {
            // The 2.00 receipt generator fails the same way for an issuer without a certificate.
            Inserir(124, "N", "1", n => n.Empresa.cnpj_emp = "99999999000199");
            int gerados = 0;
            string gerado = null;

            Exception erro = Assert.Throws<Exception>(() => new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V2_0_ComRecibo(null, null, _pasta, 1, 124, ref gerados, ref gerado, "1"));

            Assert.StartsWith("Erro ao criar o arquivo: ", erro.Message);
            Assert.Contains("99999999000199", erro.Message);
        }
    }
}
