/*
 * Tests the correction letter (CCe) request built from gnfe_nf_carta_correcao rows. Each test
 * inserts rows through Correcao and checks which row is picked by the filters on invoice, company,
 * series, sequence, key and client. The ref overload writes to the send folder and hands back the
 * path, while the other returns the XML text. A request that matches no unauthorized row throws
 * ArgumentOutOfRangeException.
 */
using System;
using System.IO;
using System.Xml;
using ProjetoWeb.business;
using Xunit;

namespace ObdeVo.Tests
{
    /// <summary>Correction letter and cancellation documents.</summary>
    [Collection("Banco")]
    public class EventosTests
    {
        private const string Chave = "35240112345678000195550010000001231000001234";

        public EventosTests()
        {
            Banco.Limpar();
        }

        private static GNFE_NF_Carta_Correcao Correcao(int seq, int fkAdmCli, string autorizada = null)
        {
            // The event Id joins "ID", type 110110, the key, a "0" and the sequence, so for seq 1
            // it ends in 01. The correction text holds < and & to check escaping.
            return new GNFE_NF_Carta_Correcao
            {
                numr_nf = 123, cod_empresa = 1, numr_serie = "1", fk_adm_cli = fkAdmCli, chave_acesso = Chave,
                id_tag_evento = "ID110110" + Chave + "0" + seq, cod_uf = "35", tp_ambiente = "2", cpf_cnpj = "12345678000195",
                dt_evento = new DateTime(2024, 1, 15, 10, 30, 0), tp_evento = "110110", seq_evento = seq, versao_evento = "1.00",
                dsc_evento = "Carta de Correcao", dsc_correcao = "Corrige o endereco <rua> & numero"
            };
        }

        [Fact]
        public void CartaCorrecaoGravadaNaPastaDeEnvio()
        {
            Banco.Inserir(Correcao(1, 7));
            string arquivo = null;

            // Without a client, the ref overload writes to the send folder under the event Id with
            // a -NFe.xml suffix.
            new GerarXMLCCe().GerarArquivoEnvioCCe(123, 1, "1", 1, ref arquivo, Chave);

            Assert.Equal(ConfiguracaoApp.vPastaXMLEnvio + @"\ID110110" + Chave + "01-NFe.xml", arquivo);
            XmlDocument doc = Xml.Ler(arquivo);
            Assert.Equal("envEvento", doc.DocumentElement.Name);
            Assert.Equal("000000000000123", Xml.Valor(doc, "idLote"));
            Assert.Equal(Chave, Xml.Valor(doc, "chNFe"));
            Assert.Equal("Corrige o endereco <rua> & numero", Xml.Valor(doc, "xCorrecao"));
            // Only the prefix is compared, so any offset suffix after the seconds passes.
            Assert.StartsWith("2024-01-15T10:30:00", Xml.Valor(doc, "dhEvento"));
        }

        [Fact]
        public void CartaCorrecaoFiltraClienteEDeixaDeForaAsAutorizadas()
        {
            Banco.Inserir(Correcao(1, 7), Correcao(2, 8));
            string arquivo = null;

            // Client 8 with sequence 2 selects the second row.
            new GerarXMLCCe().GerarArquivoEnvioCCe(123, 1, "1", 2, ref arquivo, Chave, 8);
            Assert.Equal("2", Xml.Valor(Xml.Ler(arquivo), "nSeqEvento"));

            string texto = new GerarXMLCCe().GerarArquivoEnvioCCe(123, 1, "1", 1, Chave, 7);
            XmlDocument doc = Xml.Texto(texto);
            Assert.Equal("1", Xml.Valor(doc, "nSeqEvento"));

            // Once sequence 1 is marked authorized, the same request finds no row and throws.
            Banco.Executar("UPDATE gnfe_nf_carta_correcao SET autorizada = 'S' WHERE seq_evento = 1");
            Assert.Throws<ArgumentOutOfRangeException>(() => new GerarXMLCCe().GerarArquivoEnvioCCe(123, 1, "1", 1, Chave, 7));
        }

        [Fact]
        public void CartaCorrecaoDaSequenciaEChavePedidas()
        {
            const string outraChave = "35240112345678000195550010000001231000005678";
            GNFE_NF_Carta_Correcao outra = Correcao(1, 7);
            outra.chave_acesso = outraChave;
            Banco.Inserir(Correcao(1, 7), Correcao(2, 7), outra);
            string arquivo = null;

            // Both without a client and with client 7, the key narrows the choice to Chave's
            // sequence 2.
            new GerarXMLCCe().GerarArquivoEnvioCCe(123, 1, "1", 2, ref arquivo, Chave);
            Assert.Equal("2", Xml.Valor(Xml.Ler(arquivo), "nSeqEvento"));
            new GerarXMLCCe().GerarArquivoEnvioCCe(123, 1, "1", 2, ref arquivo, Chave, 7);
            Assert.Equal("2", Xml.Valor(Xml.Ler(arquivo), "nSeqEvento"));

            // The other key's row shares sequence 1 and client 7 with Chave's first row, so only
            // the key tells them apart.
            XmlDocument doc = Xml.Texto(new GerarXMLCCe().GerarArquivoEnvioCCe(123, 1, "1", 1, outraChave, 7));
            Assert.Equal(outraChave, Xml.Valor(doc, "chNFe"));
        }
    }
}
