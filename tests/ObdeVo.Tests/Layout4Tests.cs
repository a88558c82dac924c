/*
 * Checks that GerarXMLEnvioNF builds NF-e layout 4.00 XML correctly from invoice rows placed in
 * the test database. Each test starts from an empty database, builds a Nota, adjusts a few fields
 * and inserts it. It then runs the generator in send, export or receipt mode and reads the written
 * file back through the Xml helpers. Dv and Chave rebuild the 44-digit access key on their own, so
 * expected file names do not depend on the code under test. Some tests switch the thread culture
 * to pt-BR and restore it in finally, so number formatting is checked without affecting later
 * tests.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using ProjetoWeb.business;
using Xunit;

namespace ObdeVo.Tests
{
    /// <summary>NF-e layout 4.00: send and export files, and the distribution file with receipt.</summary>
    [Collection("Banco")]
    public class Layout4Tests : IDisposable
    {
        /// <summary>
        /// Each xUnit test gets a new instance, so every test has its own temporary folder for
        /// export and receipt files. Send mode does not use it; those files go to
        /// ConfiguracaoApp.vPastaXMLEnvio.
        /// </summary>
        private readonly string pasta = Path.Combine(Path.GetTempPath(), "obdevo-l4-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Empties the shared database before every test. The "Banco" collection keeps these tests
        /// from running in parallel with other tests in that collection.
        /// </summary>
        public Layout4Tests()
        {
            Banco.Limpar();
        }

        /// <summary>
        /// Removes the export folder and everything in it. The folder exists only if a test wrote
        /// into it.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(pasta))
                Directory.Delete(pasta, true);
        }

        /// <summary>Modulus-11 digit: weights 2..9 from the right; remainder 0 or 1 gives 0.</summary>
        private static int Dv(string chave43)
        {
            // Reads exactly the first 43 characters, so the caller must pass at least 43 digits. A
            // non-digit character would silently give a wrong weight product.
            int soma = 0;
            for (int i = 0; i < 43; i++)
                soma += (chave43[i] - '0') * (2 + (42 - i) % 8);
            // For example, a sum of 100 leaves remainder 1, so the digit is 0. A sum of 105 leaves
            // remainder 6, so the digit is 11 - 6 = 5.
            return soma % 11 < 2 ? 0 : 11 - soma % 11;
        }

        /// <summary>The 44-digit key of Nota(numero) as the receipt step looks it up.</summary>
        private static string Chave(int numero)
        {
            // The pieces add up to 43 digits only if the CNPJ has 14: 6 + 14 + 5 + 9 (zero-padded
            // number) + 1 + 8 (zero-padded code). The numeric code comes from the generator's own
            // GerarCodigoNumerico, so this key matches the one the generator writes.
            string chave43 = "352401" + Certificado.Cnpj + "55001" + numero.ToString("000000000") + "1" + new UnitxtTOxmlClass().GerarCodigoNumerico(numero).ToString("00000000");
            return chave43 + Dv(chave43);
        }

        private static XmlElement Det(XmlDocument doc, int i)
        {
            // XmlNodeList's indexer returns null for an index past the end, so a missing item
            // gives null here instead of throwing.
            return (XmlElement)doc.GetElementsByTagName("det")[i];
        }

        private static string V4_0(bool envio, string caminho, int numero, ref int gerados)
        {
            // Stays null when the generator writes nothing, as the flag_enviado test relies on.
            string arquivo = null;
            // Company 1 and the given invoice number are fixed. gerados is passed by reference so
            // tests can add up counts over several calls.
            new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V4_0(envio, null, null, caminho, 1, numero, ref gerados, ref arquivo, "1");
            return arquivo;
        }

        /// <summary>Inserts only the invoice's own rows, for a second invoice of the same company.</summary>
        private static void InserirOutraNota(Nota nota)
        {
            // Leaves out Empresa, Ipi, Duplicatas and Outros, so the second invoice reuses the
            // company row the first Inserir already wrote. The second invoice also has no IPI,
            // duplicate or other rows of its own.
            Banco.Inserir(nota.Linhas.Cast<object>().Concat(nota.Icms).Concat(nota.Pis).Concat(nota.Cofins).Append(nota.Header).ToArray());
        }

        private static NotaFiscalItem Reforma(int numero, int item, string completo)
        {
            // Values follow base × rate percent: 300 × 0.1% = 0.30 for the state, 300 × 0.05% =
            // 0.15 for the municipality, and 300 × 0.9% = 2.70 for CBS. The state and municipal
            // parts add up to the 0.45 IBS the tests expect.
            return new NotaFiscalItem
            {
                fk_cod_emp = 1, nf = numero, serie_nf = "1", item = item, completo = completo, cst_ibscbs = "000", cclasstrib_ibscbs = "000001",
                base_ibscbs = 300, perc_ibs_uf = 0.1, vlr_ibs_uf = 0.3, perc_ibs_munic = 0.05, vlr_ibs_munic = 0.15, perc_cbs = 0.9, vlr_cbs = 2.7
            };
        }

        [Fact]
        public void V4_0ModoEnvioGravaNFeSemAssinarNaPastaDeEnvio()
        {
            Nota nota = new Nota();
            nota.Header.nome_razao_emitente = "SILVA & FILHOS LTDA";
            nota.Inserir();
            int gerados = 0;

            // Send mode with no folder writes to the send folder, as the file name check below
            // confirms.
            string arquivo = V4_0(true, null, 123, ref gerados);

            XmlDocument doc = Xml.Ler(arquivo);
            string id = ((XmlElement)doc.GetElementsByTagName("infNFe")[0]).GetAttribute("Id");
            // The Id attribute is "NFe" followed by the key, so dropping the first three
            // characters leaves the 44 digits.
            string chave = id.Substring(3);
            Assert.Equal(ConfiguracaoApp.vPastaXMLEnvio + @"\" + chave + "-NFe.xml", arquivo);
            // "550010000001231" is "55001", then 123 padded to nine digits, then "1". The key must
            // be built from the invoice number and the generated cNF.
            Assert.Equal("352401" + Certificado.Cnpj + "550010000001231" + Xml.Valor(doc, "cNF"), chave.Substring(0, 43));
            Assert.Equal(Dv(chave.Substring(0, 43)).ToString(), Xml.Valor(doc, "cDV"));
            Assert.Equal(chave.Substring(43), Xml.Valor(doc, "cDV"));
            // cNF must not simply be the invoice number padded to eight digits.
            Assert.NotEqual("00000123", Xml.Valor(doc, "cNF"));
            Assert.Equal("123", Xml.Valor(doc, "nNF"));
            Assert.Equal("SILVA & FILHOS LTDA", Xml.Valor(doc, "xNome"));
            Assert.Equal(2, doc.GetElementsByTagName("det").Count);
            Assert.Equal("54.00", Xml.Valor(doc, "vICMS"));
            Assert.Equal("5.00", Xml.Valor(doc, "vISSQN"));
            Assert.Equal("415.00", Xml.Valor(doc, "vNF"));
            // dVenc index 1 below reads the second duplicate's due date.
            Assert.Equal(2, doc.GetElementsByTagName("dup").Count);
            Assert.Equal("2024-03-15", Xml.Valor(doc, "dVenc", 1));
            // Send mode leaves the file unsigned, without technical-responsible, pickup or
            // delivery groups, and without the IBS/CBS groups. Send-mode calls also do not add to
            // gerados.
            Assert.Equal(0, doc.GetElementsByTagName("Signature").Count);
            Assert.Equal(0, doc.GetElementsByTagName("infRespTec").Count);
            Assert.Equal(0, doc.GetElementsByTagName("retirada").Count + doc.GetElementsByTagName("entrega").Count);
            Assert.Equal(0, doc.GetElementsByTagName("IBSCBS").Count + doc.GetElementsByTagName("IBSCBSTot").Count);
            Assert.Equal(0, gerados);
        }

        [Fact]
        public void V4_0ModoExportacaoAssinaEContaOArquivo()
        {
            Certificado.Instalar();
            Nota nota = new Nota();
            nota.Header.uf_emitente = "PR";
            nota.Inserir();
            int gerados = 0;

            // Export mode signs the file, adds infRespTec inside infNFe and counts each written
            // file.
            string arquivo = V4_0(false, pasta, 123, ref gerados);

            // Export names end in "-proc-NFe.xml", and receipt mode uses "-procNFe.xml". The two
            // suffixes are easy to confuse.
            Assert.Equal(pasta + @"\" + Chave(123) + "-proc-NFe.xml", arquivo);
            Assert.Equal(1, gerados);
            Assert.True(Xml.AssinaturaConfere(arquivo));
            XmlElement responsavel = (XmlElement)Xml.Ler(arquivo).GetElementsByTagName("infRespTec")[0];
            Assert.Equal("00000000000000", responsavel["CNPJ"].InnerText);
            Assert.Equal("infNFe", responsavel.ParentNode.Name);
        }

        [Fact]
        public void V4_0SoOModoEnvioDeixaDeForaAsNotasJaEnviadas()
        {
            Certificado.Instalar();
            Nota nota = new Nota();
            nota.Header.flag_enviado = "S";
            nota.Inserir();
            int gerados = 0;

            // An invoice flagged as already sent is skipped in send mode, but export mode below
            // still writes it.
            Assert.Null(V4_0(true, null, 123, ref gerados));
            Assert.NotNull(V4_0(false, pasta, 123, ref gerados));
            // Number 999 has no rows, so nothing is written and gerados stays at the single
            // export.
            Assert.Null(V4_0(false, pasta, 999, ref gerados));
            Assert.Equal(1, gerados);
        }

        [Fact]
        public void V4_0LocalDeRetiradaTiraOLugarDaEntrega()
        {
            Nota nota = new Nota();
            nota.Header.logradouro_entrega = "RUA ENTREGA"; nota.Header.nome_razao_entrega = "DEPOSITO"; nota.Header.cnpj_entrega = "22222222000122";
            nota.Header.nome_cida_entrega = "CAMPINAS"; nota.Header.uf_entrega = "SP"; nota.Header.ibge_municipio_entrega = "3509502"; nota.Header.numero_entrega = "10 & 12";
            // Invoice 124 has both a delivery and a pickup address. Only pickup must appear, since
            // a pickup address replaces the delivery group.
            Nota comRetirada = new Nota(124);
            comRetirada.Header.logradouro_entrega = "RUA ENTREGA"; comRetirada.Header.nome_razao_entrega = "DEPOSITO"; comRetirada.Header.nome_cida_entrega = "CAMPINAS";
            comRetirada.Header.logradouro_retirada = "RUA RETIRADA"; comRetirada.Header.nome_razao_retirada = "FABRICA"; comRetirada.Header.cnpj_retirada = "33333333000133";
            comRetirada.Header.nome_cida_retirada = "SANTOS"; comRetirada.Header.uf_retirada = "SP"; comRetirada.Header.inscr_est_retirada = "444555"; comRetirada.Header.numero_retirada = "S/N <fundos>";
            nota.Inserir();
            InserirOutraNota(comRetirada);
            int gerados = 0;

            XmlDocument doc = Xml.Ler(V4_0(true, null, 123, ref gerados));
            XmlElement entrega = (XmlElement)doc.GetElementsByTagName("entrega")[0];
            Assert.Equal("22222222000122", entrega["CNPJ"].InnerText);
            Assert.Equal("RUA ENTREGA", entrega["xLgr"].InnerText);
            Assert.Equal("3509502", entrega["cMun"].InnerText);
            // "&" and "<" in address fields must come back unchanged, so the writer must escape
            // them.
            Assert.Equal("10 & 12", entrega["nro"].InnerText);
            Assert.Null(entrega["IE"]);

            doc = Xml.Ler(V4_0(true, null, 124, ref gerados));
            XmlElement retirada = (XmlElement)doc.GetElementsByTagName("retirada")[0];
            Assert.Equal("33333333000133", retirada["CNPJ"].InnerText);
            Assert.Equal("FABRICA", retirada["xNome"].InnerText);
            Assert.Equal("S/N <fundos>", retirada["nro"].InnerText);
            Assert.Equal("SANTOS", retirada["xMun"].InnerText);
            Assert.Equal("444555", retirada["IE"].InnerText);
            Assert.Equal(0, doc.GetElementsByTagName("entrega").Count);
        }

        [Fact]
        public void V4_0GrupoIBSCBSSoNaLinhaComDadosCompletos()
        {
            new Nota().Inserir();
            // Item 1 is complete ("S") and item 2 is not. Only item 1 should get an IBSCBS group,
            // and the totals come from that item alone.
            Banco.Inserir(Reforma(123, 1, "S"), Reforma(123, 2, "N"));
            int gerados = 0;

            XmlDocument doc = Xml.Ler(V4_0(true, null, 123, ref gerados));

            XmlElement grupo = Det(doc, 0)["imposto"]["IBSCBS"];
            Assert.Equal("000", grupo["CST"].InnerText);
            Assert.Equal("000001", grupo["cClassTrib"].InnerText);
            Assert.Equal("300.00", grupo["gIBSCBS"]["vBC"].InnerText);
            Assert.Equal("0.30", grupo["gIBSCBS"]["gIBSUF"]["vIBSUF"].InnerText);
            // vIBS is the state plus municipal amount, 0.30 + 0.15 = 0.45.
            Assert.Equal("0.45", grupo["gIBSCBS"]["vIBS"].InnerText);
            Assert.Equal("2.70", grupo["gIBSCBS"]["gCBS"]["vCBS"].InnerText);
            Assert.Null(Det(doc, 1)["imposto"]["IBSCBS"]);
            XmlElement total = (XmlElement)doc.GetElementsByTagName("IBSCBSTot")[0];
            Assert.Equal("300.00", total["vBCIBSCBS"].InnerText);
            Assert.Equal("0.15", total["gIBS"]["gIBSMun"]["vIBSMun"].InnerText);
            Assert.Equal("0.45", total["gIBS"]["vIBS"].InnerText);
            Assert.Equal("2.70", total["gCBS"]["vCBS"].InnerText);
            // The reform totals must come after the ICMS and ISSQN totals within total.
            Assert.Equal(new[] { "ICMSTot", "ISSQNtot", "IBSCBSTot" }, total.ParentNode.ChildNodes.OfType<XmlElement>().Select(e => e.Name));
        }

        [Fact]
        public void V4_0ComReciboJuntaNFeAssinadaEProtocoloNaDistribuicao()
        {
            Certificado.Instalar();
            Nota nota = new Nota();
            nota.Empresa.industria = "S";
            // Only the first IPI row has a devolved percentage and value, so only det 0 should
            // carry impostoDevol.
            nota.Ipi[0].perc_ipi_devolvido = 100; nota.Ipi[0].vlr_ipi_devolvido = 15;
            nota.Header.nome_razao_emitente = "SILVA & FILHOS LTDA";
            nota.Inserir();
            string chave = Chave(123);
            // The control row is found through the key rebuilt by Chave. Its status, protocol and
            // processing data become the protNFe part of the nfeProc file.
            Banco.Inserir(Reforma(123, 2, "S"), new GNFE_NF_Control
            {
                chave_acesso = chave, cod_acao = "100", numr_protocolo = "135240000012345", situacao = "Autorizado o uso da NF-e",
                versao_aplic = "SP_NFE_PL", data_process = new DateTime(2024, 1, 15, 12, 0, 0)
            });
            int gerados = 0;
            string arquivo = null;

            // Receipt mode has no send/export switch. It always writes a signed "-procNFe.xml"
            // into the given folder.
            new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V4_0_ComRecibo(null, null, pasta, 1, 123, ref gerados, ref arquivo, "1");

            Assert.Equal(pasta + @"\" + chave + "-procNFe.xml", arquivo);
            Assert.Equal(1, gerados);
            // The temporary file used while signing must be deleted once the final file exists.
            Assert.False(File.Exists(Path.Combine(pasta, "temp.xml")));
            Assert.True(Xml.AssinaturaConfere(arquivo));
            XmlDocument doc = Xml.Ler(arquivo);
            Assert.Equal("nfeProc", doc.DocumentElement.Name);
            Assert.Equal("NFe" + chave, ((XmlElement)doc.GetElementsByTagName("infNFe")[0]).GetAttribute("Id"));
            Assert.Equal(chave, Xml.Valor(doc, "chNFe"));
            Assert.Equal("135240000012345", Xml.Valor(doc, "nProt"));
            Assert.Equal("100", Xml.Valor(doc, "cStat"));
            Assert.Equal("Autorizado o uso da NF-e", Xml.Valor(doc, "xMotivo"));
            Assert.Equal("SILVA & FILHOS LTDA", Xml.Valor(doc, "xNome"));
            // digVal in the protocol must equal the signature's DigestValue, so the protocol is
            // built after the NFe is signed.
            Assert.Equal(Xml.Valor(doc, "DigestValue"), Xml.Valor(doc, "digVal"));
            Assert.Equal("100.00", Xml.Valor(doc, "pDevol"));
            Assert.Equal("15.00", Det(doc, 0)["impostoDevol"]["IPI"]["vIPIDevol"].InnerText);
            Assert.Null(Det(doc, 1)["impostoDevol"]);
            // The reform row is for item 2 only, so item 1 has no IBSCBS group and item 2 does.
            Assert.Null(Det(doc, 0)["imposto"]["IBSCBS"]);
            Assert.Equal("0.45", Det(doc, 1)["imposto"]["IBSCBS"]["gIBSCBS"]["vIBS"].InnerText);
            Assert.Equal("2.70", ((XmlElement)doc.GetElementsByTagName("IBSCBSTot")[0])["gCBS"]["vCBS"].InnerText);
            Assert.Equal(new[] { "ICMSTot", "ISSQNtot", "IBSCBSTot" }, doc.GetElementsByTagName("total")[0].ChildNodes.OfType<XmlElement>().Select(e => e.Name));
        }

        [Fact]
        public void V4_0ComReciboDoClienteSoLeAsLinhasDoCliente()
        {
            Certificado.Instalar();
            Nota outro = new Nota();
            // Reflection sets fk_adm_cli = 8 on every row of the other invoice. Both invoices then
            // share company, series and number 123 but belong to different clients.
            foreach (object o in new object[] { outro.Empresa, outro.Header }.Concat(outro.Linhas).Concat(outro.Icms).Concat(outro.Ipi)
                .Concat(outro.Pis).Concat(outro.Cofins).Concat(outro.Duplicatas).Concat(outro.Outros))
                o.GetType().GetProperty("fk_adm_cli").SetValue(o, 8);
            outro.Empresa.industria = "S";
            outro.Ipi[0].perc_ipi_devolvido = 50; outro.Ipi[0].vlr_ipi_devolvido = 7.5m;
            // Client 8's duplicates are set to 999. Any of them leaking into client 7's file would
            // break the vPag check.
            outro.Duplicatas.ForEach(d => d.vlr_dupl = 999);
            outro.Inserir();
            Nota nota = new Nota();
            nota.Empresa.industria = "S";
            nota.Ipi[0].perc_ipi_devolvido = 100; nota.Ipi[0].vlr_ipi_devolvido = 15;
            nota.Header.nome_razao_emitente = "SILVA & FILHOS LTDA";
            nota.Inserir();
            string chave = Chave(123);
            Banco.Inserir(new GNFE_NF_Control { chave_acesso = chave, cod_acao = "100", numr_protocolo = "135240000054321", situacao = "Autorizado", versao_aplic = "X", data_process = DateTime.Now });
            int gerados = 0;
            string arquivo = null;

            // The trailing 7 limits reading to client 7's rows, so client 8's items, duplicates
            // and IPI return must be ignored.
            new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V4_0_ComRecibo(null, null, pasta, 1, 123, ref gerados, ref arquivo, "1", 7);

            Assert.Equal(pasta + @"\" + chave + "-procNFe.xml", arquivo);
            Assert.Equal(1, gerados);
            Assert.True(Xml.AssinaturaConfere(arquivo));
            XmlDocument doc = Xml.Ler(arquivo);
            Assert.Equal("135240000054321", Xml.Valor(doc, "nProt"));
            Assert.Equal(2, doc.GetElementsByTagName("det").Count);
            Assert.Equal(2, doc.GetElementsByTagName("dup").Count);
            // Each of client 7's two duplicates is 207.50, which adds up to the 415.00 invoice
            // total. Client 8's 999 duplicates must not appear.
            Assert.Equal(new[] { "207.50", "207.50" }, doc.GetElementsByTagName("vPag").Cast<XmlNode>().Select(v => v.InnerText));
            Assert.Equal("100.00", Xml.Valor(doc, "pDevol"));
            Assert.Equal("15.00", Xml.Valor(doc, "vIPIDevol"));
            Assert.Equal(1, doc.GetElementsByTagName("impostoDevol").Count);
            Assert.Equal("SILVA & FILHOS LTDA", Xml.Valor(doc, "xNome"));
        }

        [Fact]
        public void TodasAsNotasDaEmpresaCadaUmaComSeuGrupoDeServico()
        {
            Certificado.Instalar();
            new Nota().Inserir();
            Nota semServico = new Nota(124);
            // Item 2 of invoice 124 is no longer a service, so that invoice should have no
            // ISSQNtot. Invoice 123 keeps its service total.
            semServico.Linhas[1].item_servico = "N";
            InserirOutraNota(semServico);
            int gerados = 0;
            string arquivo = null;

            // A null number processes every invoice of company 1 in turn. arquivo ends up holding
            // the last file written, which the checks treat as invoice 124.
            new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V4_0(true, null, null, null, 1, null, ref gerados, ref arquivo, "1");
            Assert.Equal(1, Xml.Ler(ConfiguracaoApp.vPastaXMLEnvio + @"\" + Chave(123) + "-NFe.xml").GetElementsByTagName("ISSQNtot").Count);
            Assert.Equal(0, Xml.Ler(arquivo).GetElementsByTagName("ISSQNtot").Count);

            // Only invoice 123 has a control row here, so invoice 124's nfeProc has no protNFe.
            new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V4_0_ComRecibo(null, null, pasta, 1, null, ref gerados, ref arquivo, "1");
            Assert.Equal(1, Xml.Ler(pasta + @"\" + Chave(123) + "-procNFe.xml").GetElementsByTagName("ISSQNtot").Count);
            XmlDocument doc = Xml.Ler(arquivo);
            Assert.Equal("124", Xml.Valor(doc, "nNF"));
            Assert.Equal(0, doc.GetElementsByTagName("ISSQNtot").Count);
            Assert.Equal(0, doc.GetElementsByTagName("protNFe").Count);

            new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V4_0_ComRecibo(null, null, pasta, 1, null, ref gerados, ref arquivo, "1", 7);
            Assert.Equal(0, Xml.Ler(arquivo).GetElementsByTagName("ISSQNtot").Count);
            // Send mode adds nothing. Each of the two receipt runs writes two files, giving 2 + 2
            // = 4.
            Assert.Equal(4, gerados);
        }

        [Fact]
        public void V4_0ComReciboGravaORetornoGuardadoSemRemontar()
        {
            Nota nota = new Nota();
            // The stored receipt text contains no det items, so a file without det proves it was
            // written as stored and not assembled from the invoice rows.
            nota.Header.conteudo_xml_recibo = "<nfeProc versao=\"4.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\"><NFe><infNFe><ide><xNome>A & B</xNome></ide></infNFe></NFe>"
                + "<?xml version=\"1.0\" encoding=\"UTF-8\"?><protNFe versao=\"4.00\"><infProt><nProt>135240000099999</nProt></infProt></protNFe></nfeProc>";
            nota.Inserir();
            string chave = Chave(123);
            int gerados = 0;
            string arquivo = null;

            new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V4_0_ComRecibo(null, null, pasta, 1, 123, ref gerados, ref arquivo, "1");
            Assert.Equal(pasta + @"\" + chave + "-procNFe.xml", arquivo);
            XmlDocument doc = Xml.Ler(arquivo);
            Assert.Equal("135240000099999", Xml.Valor(doc, "nProt"));
            Assert.Equal("A & B", Xml.Valor(doc, "xNome"));
            Assert.Equal(0, doc.GetElementsByTagName("det").Count);
            // The first file is deleted so that the checks after the client-filtered run below
            // read a newly written file.
            File.Delete(arquivo.Replace('\\', '/'));

            new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V4_0_ComRecibo(null, null, pasta, 1, 123, ref gerados, ref arquivo, "1", 7);
            Assert.Equal(pasta + @"\" + chave + "-procNFe.xml", arquivo);
            Assert.Equal("135240000099999", Xml.Valor(Xml.Ler(arquivo), "nProt"));
            // Both receipt runs count one file each, which gives 2.
            Assert.Equal(2, gerados);
        }

        [Fact]
        public void V4_0EmPtBRCst30Cofins50FreteDoEmitenteServicoSemIcmsETextoComMarcacao()
        {
            CultureInfo antes = Thread.CurrentThread.CurrentCulture;
            // pt-BR uses a comma as decimal separator, so expected values like "12.50" show that
            // numbers are written without depending on the current culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
            try
            {
                Nota nota = new Nota();
                // Freight by the issuer with a blank carrier should still produce a transporta
                // group that has a CNPJ.
                nota.Header.tp_frete = "0"; nota.Header.cnpj_transp = ""; nota.Header.nome_transp = "";
                nota.Header.nome_razao_destinatario = "CLIENTE <FILIAL 2>";
                nota.Header.msg_complementar = "Entregar de 8h < 12h";
                nota.Header.logradouro_entrega = "RUA ENTREGA"; nota.Header.nome_razao_entrega = "DEPOSITO & CIA"; nota.Header.nome_cida_entrega = "CAMPINAS";
                nota.Linhas[0].dsc_produto = "TUBO < 3M";
                nota.Icms[0].cst = "30"; nota.Icms[0].pRedBCST = 12.5; nota.Icms[0].pMVAST = 40.5;
                // Removing the second ICMS row leaves item 2, a service, without ICMS. The checks
                // expect neither ICMS nor ICMSUFDest for it, even for a final consumer with CFOP
                // 6933.
                nota.Icms.RemoveAt(1);
                nota.Header.consumidor_final = "S"; nota.Header.indIEDest = "9"; nota.Linhas[1].cod_cfop = "6933";
                // COFINS CST 50 is written in the COFINSOutr group.
                nota.Cofins[0].cst = "50";
                nota.Inserir();
                int gerados = 0;

                XmlDocument doc = Xml.Ler(V4_0(true, null, 123, ref gerados));

                XmlElement icms = Det(doc, 0)["imposto"]["ICMS"]["ICMS30"];
                Assert.Equal("12.50", icms["pRedBCST"].InnerText);
                Assert.Equal("40.50", icms["pMVAST"].InnerText);
                Assert.Equal("50", Det(doc, 0)["imposto"]["COFINS"]["COFINSOutr"]["CST"].InnerText);
                Assert.Null(Det(doc, 1)["imposto"]["ICMS"]);
                Assert.Null(Det(doc, 1)["imposto"]["ICMSUFDest"]);
                Assert.Equal("5.00", Det(doc, 1)["imposto"]["ISSQN"]["vISSQN"].InnerText);
                XmlElement transporta = (XmlElement)doc.GetElementsByTagName("transporta")[0];
                Assert.Equal("12345678000195", transporta["CNPJ"].InnerText);
                Assert.Equal("TUBO < 3M", Det(doc, 0)["prod"]["xProd"].InnerText);
                Assert.Equal("CLIENTE <FILIAL 2>", ((XmlElement)doc.GetElementsByTagName("dest")[0])["xNome"].InnerText);
                Assert.Equal("DEPOSITO & CIA", ((XmlElement)doc.GetElementsByTagName("entrega")[0])["xNome"].InnerText);
                Assert.Equal("Entregar de 8h < 12h", Xml.Valor(doc, "infCpl"));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = antes;
            }
        }

        [Fact]
        public void V4_0EmPtBRIcmsPartSt51ENotaReferenciadaAusente()
        {
            CultureInfo antes = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
            try
            {
                Nota nota = new Nota();
                GNFE_NF_Icms part = nota.Icms[0];
                // The "Part" group reads pICMS from percentual_icms. The other fields map to tags
                // of the same name.
                part.cst = "Part"; part.modBCST = 4; part.pRedBC = 10.5; part.percentual_icms = 12.5; part.pMVAST = 30.25; part.pRedBCST = 5.5;
                part.vBCST = 100.5; part.pICMSST = 18.5; part.vICMSST = 7.25; part.pBCOp = 100; part.UFST = "RJ";
                nota.Icms[1].cst = "51"; nota.Icms[1].pRedBC = 33.33;
                Nota st = new Nota(124);
                // finNFE 2 refers to invoice 999, which does not exist, so no NFref should be
                // written.
                st.Header.finNFE = "2"; st.Header.nf_referenciada = 999;
                st.Icms[0].cst = "ST"; st.Icms[0].vBCSTRet = 50.5; st.Icms[0].vICMSSTRet = 9.09; st.Icms[0].vBCSTDest = 60.5; st.Icms[0].vICMSSTDest = 10.89;
                nota.Inserir();
                InserirOutraNota(st);
                int gerados = 0;

                XmlDocument doc = Xml.Ler(V4_0(true, null, 123, ref gerados));
                XmlElement grupo = Det(doc, 0)["imposto"]["ICMS"]["ICMSPart"];
                Assert.Equal(new[] { "10.50", "12.50", "30.25", "5.50", "100.50", "18.50", "7.25", "100.00" },
                    new[] { "pRedBC", "pICMS", "pMVAST", "pRedBCST", "vBCST", "pICMSST", "vICMSST", "pBCOp" }.Select(t => grupo[t].InnerText));
                Assert.Equal("33.33", Det(doc, 1)["imposto"]["ICMS"]["ICMS51"]["pRedBC"].InnerText);

                doc = Xml.Ler(V4_0(true, null, 124, ref gerados));
                grupo = Det(doc, 0)["imposto"]["ICMS"]["ICMSST"];
                Assert.Equal(new[] { "50.50", "9.09", "60.50", "10.89" },
                    new[] { "vBCSTRet", "vICMSSTRet", "vBCSTDest", "vICMSSTDest" }.Select(t => grupo[t].InnerText));
                Assert.Equal(0, doc.GetElementsByTagName("NFref").Count);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = antes;
            }
        }

        /// <summary>A copy of an invoice row as the given item.</summary>
        private static T ComoItem<T>(T linha, int item) where T : new()
        {
            // Builds a copy by setting each public property from the original and replacing only
            // "item". Every property must therefore have a public getter and setter, and
            // reference-type values end up shared between the rows.
            T copia = new T();
            foreach (var p in typeof(T).GetProperties())
                p.SetValue(copia, p.Name == "item" ? item : p.GetValue(linha));
            return copia;
        }

        [Fact]
        public void V4_0ComReciboComESemClienteEscreveTextoNumerosEGruposCertos()
        {
            Certificado.Instalar();
            Nota nota = new Nota();
            nota.Header.nome_razao_emitente = "SILVA & FILHOS <LTDA>";
            nota.Header.consumidor_final = "S"; nota.Header.indIEDest = "9";
            nota.Header.tp_frete = "0"; nota.Header.cnpj_transp = "";
            nota.Header.msg_complementar = "Pedido <55> & cia";
            nota.Linhas[0].dsc_produto = "PARAFUSO <M10> & PORCA";
            nota.Linhas[1].cod_cfop = "6933";
            nota.Icms[0].cst = "30"; nota.Icms[0].pMVAST = 40.5; nota.Icms[0].pRedBCST = 10;
            nota.Icms.RemoveAt(1);
            nota.Pis[0].cst = "50"; nota.Cofins[0].cst = "50";
            nota.Inserir();
            Nota devolucao = new Nota(124);
            devolucao.Header.finNFE = "2"; devolucao.Header.nf_referenciada = 999;
            // Adds a third item to the return invoice by copying item 1's line, PIS and COFINS
            // rows. The ST ICMS row for item 3 is built by hand below.
            devolucao.Linhas.Add(ComoItem(devolucao.Linhas[0], 3)); devolucao.Pis.Add(ComoItem(devolucao.Pis[0], 3)); devolucao.Cofins.Add(ComoItem(devolucao.Cofins[0], 3));
            devolucao.Icms.Add(new GNFE_NF_Icms { cod_empresa = 1, fk_adm_cli = 7, numr_nf = 124, numr_serie = "1", item = 3, cst = "ST", vBCSTRet = 10.5, vICMSSTRet = 1.89, vBCSTDest = 20.25, vICMSSTDest = 3.65, cest = "" });
            // The return invoice's items carry ICMS 51, Part and ST groups. These are checked as
            // det 0, 1 and 2.
            devolucao.Icms[0].cst = "51"; devolucao.Icms[0].pRedBC = 33.33;
            GNFE_NF_Icms part = devolucao.Icms[1];
            part.cst = "Part"; part.pRedBC = 12.5; part.pMVAST = 40.5; part.pRedBCST = 10; part.vBCST = 100.5; part.pICMSST = 18; part.vICMSST = 18.09; part.pBCOp = 50.5; part.UFST = "RJ";
            InserirOutraNota(devolucao);
            int gerados = 0;
            string arquivo = null;
            // The same checks run after both the unfiltered and the client 7 receipt runs, so both
            // paths must write identical content for invoices 123 and 124.
            Action conferir = () =>
            {
                XmlDocument doc = Xml.Ler(pasta + @"\" + Chave(123) + "-procNFe.xml");
                XmlElement icms = Det(doc, 0)["imposto"]["ICMS"]["ICMS30"];
                Assert.Equal("10.00", icms["pRedBCST"].InnerText);
                Assert.Equal("40.50", icms["pMVAST"].InnerText);
                Assert.Null(Det(doc, 1)["imposto"]["ICMS"]);
                Assert.Null(Det(doc, 1)["imposto"]["ICMSUFDest"]);
                Assert.Equal("4.95", Det(doc, 0)["imposto"]["PIS"]["PISOutr"]["vPIS"].InnerText);
                Assert.Equal("22.80", Det(doc, 0)["imposto"]["COFINS"]["COFINSOutr"]["vCOFINS"].InnerText);
                Assert.Equal("PARAFUSO <M10> & PORCA", Xml.Valor(doc, "xProd"));
                Assert.Equal("Pedido <55> & cia", Xml.Valor(doc, "infCpl"));
                Assert.Equal("SILVA & FILHOS <LTDA>", Xml.Valor(doc, "xNome"));
                XmlElement transporta = (XmlElement)doc.GetElementsByTagName("transporta")[0];
                // With freight by the issuer and a blank carrier CNPJ, transporta takes the
                // certificate's CNPJ and the issuer's name.
                Assert.Equal(Certificado.Cnpj, transporta["CNPJ"].InnerText);
                Assert.Equal("SILVA & FILHOS <LTDA>", transporta["xNome"].InnerText);
                Assert.True(Xml.AssinaturaConfere(pasta + @"\" + Chave(123) + "-procNFe.xml"));

                doc = Xml.Ler(pasta + @"\" + Chave(124) + "-procNFe.xml");
                Assert.Equal(0, doc.GetElementsByTagName("NFref").Count);
                Assert.Equal("33.33", Det(doc, 0)["imposto"]["ICMS"]["ICMS51"]["pRedBC"].InnerText);
                Assert.Equal(new[] { "12.50", "18.00", "40.50", "10.00", "100.50", "18.00", "18.09", "50.50" },
                    new[] { "pRedBC", "pICMS", "pMVAST", "pRedBCST", "vBCST", "pICMSST", "vICMSST", "pBCOp" }.Select(e => Det(doc, 1)["imposto"]["ICMS"]["ICMSPart"][e].InnerText));
                Assert.Equal(new[] { "10.50", "1.89", "20.25", "3.65" },
                    new[] { "vBCSTRet", "vICMSSTRet", "vBCSTDest", "vICMSSTDest" }.Select(e => Det(doc, 2)["imposto"]["ICMS"]["ICMSST"][e].InnerText));
            };
            CultureInfo antes = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
            try
            {
                new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V4_0_ComRecibo(null, null, pasta, 1, null, ref gerados, ref arquivo, "1");
                conferir();
                new GerarXMLEnvioNF().GerarArquivosEnvioNFEIndividual_V4_0_ComRecibo(null, null, pasta, 1, null, ref gerados, ref arquivo, "1", 7);
                conferir();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = antes;
            }
            // Two receipt runs, each writing invoices 123 and 124, add up to 4.
            Assert.Equal(4, gerados);
        }
    }
}
