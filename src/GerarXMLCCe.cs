/*
 * Builds the XML request for a correction-letter event on an electronic invoice from one record
 * read through the carta-correcao facade. All three overloads fill a filter object, take the first
 * record returned and append the fields in a fixed order into a StringBuilder, escaping text
 * values with EscaparXml. The two void overloads parse the result with XmlDocument, save it under
 * ConfiguracaoApp.vPastaXMLEnvio and hand back the path by ref. The string overload returns the
 * XML text without writing any file. The only state used across calls is the static folder setting
 * and the facade singleton.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ObdeVo
{
    /// <summary>
    /// Holds no fields, so each call depends only on its arguments, the facade lookup and
    /// ConfiguracaoApp.vPastaXMLEnvio.
    /// </summary>
    public class GerarXMLCCe
    {
        /// <summary>
        /// Writes the message to the outgoing folder and returns its full path through
        /// sArquivoGerado. The lookup is filtered by invoice, company, series, sequence and key,
        /// with listar_autoriz set to "N".
        /// </summary>
        public void GerarArquivoEnvioCCe(int iNumrNF, int iCodEmp, string sSerieNF, int iSeqEvento, ref string sArquivoGerado, string sChaveAcesso)
        {
            // Any exception from the lookup, the parse or the file write reaches the catch block
            // and is thrown again to the caller, so sArquivoGerado keeps whatever value it was
            // passed with.
            try
            {
                ProjetoWeb.business.GNFE_NF_Carta_Correcao f_nf_cce = new ProjetoWeb.business.GNFE_NF_Carta_Correcao();
                f_nf_cce.numr_nf = iNumrNF;
                f_nf_cce.cod_empresa = iCodEmp;
                f_nf_cce.numr_serie = sSerieNF;
                // listar_autoriz is always "N" here, in all three overloads, so the facade is
                // asked with the same fixed flag whatever the caller passes.
                f_nf_cce.listar_autoriz = "N";
                f_nf_cce.seq_evento = iSeqEvento;
                f_nf_cce.chave_acesso = sChaveAcesso;

                // Only l_gnfe[0] is used below. If several records match, the rest are ignored. If
                // none match, the first index access throws and the exception is rethrown.
                List<ProjetoWeb.business.GNFE_NF_Carta_Correcao> l_gnfe = ProjetoWeb.controller.GNFE_NF_Carta_CorrecaoFacade.Instance.ListGNFE_NF_Carta_Correcao(f_nf_cce);

                System.Text.StringBuilder s_sb_xml = new System.Text.StringBuilder();

                // The outer envEvento and the inner evento both declare the same default
                // namespace, and both carry the literal version 1.00 rather than versao_evento.
                s_sb_xml.Append("<envEvento versao=\"1.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                // The invoice number is zero-padded to 15 digits, so numr_nf 1234 becomes
                // 000000000001234. It is numeric, so it is not escaped.
                s_sb_xml.Append("<idLote>" + l_gnfe[0].numr_nf.ToString("000000000000000") + "</idLote>");
                s_sb_xml.Append("<evento versao=\"1.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                // id_tag_evento is escaped here for the attribute, but it is used as written when
                // it is joined into the file name further down.
                s_sb_xml.Append("<infEvento Id=\"" + EscaparXml(l_gnfe[0].id_tag_evento) + "\">");
                s_sb_xml.Append("<cOrgao>" + EscaparXml(l_gnfe[0].cod_uf) + "</cOrgao>");
                s_sb_xml.Append("<tpAmb>" + EscaparXml(l_gnfe[0].tp_ambiente) + "</tpAmb>");

                s_sb_xml.Append("<CNPJ>" + EscaparXml(l_gnfe[0].cpf_cnpj) + "</CNPJ>");

                s_sb_xml.Append("<chNFe>" + EscaparXml(l_gnfe[0].chave_acesso) + "</chNFe>");

                // In the custom format the T is copied literally, and zzz appends the time zone
                // offset with sign and colon, such as -03:00.
                s_sb_xml.Append("<dhEvento>" + l_gnfe[0].dt_evento.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</dhEvento>");
                s_sb_xml.Append("<tpEvento>" + EscaparXml(l_gnfe[0].tp_evento) + "</tpEvento>");
                // seq_evento comes from the record, which the lookup limits to iSeqEvento (and to
                // sChaveAcesso when one is given).
                s_sb_xml.Append("<nSeqEvento>" + l_gnfe[0].seq_evento.ToString() + "</nSeqEvento>");
                s_sb_xml.Append("<verEvento>" + EscaparXml(l_gnfe[0].versao_evento) + "</verEvento>");
                s_sb_xml.Append("<detEvento versao=\"" + EscaparXml(l_gnfe[0].versao_evento) + "\">");
                s_sb_xml.Append("<descEvento>" + EscaparXml(l_gnfe[0].dsc_evento) + "</descEvento>");
                s_sb_xml.Append("<xCorrecao>" + EscaparXml(l_gnfe[0].dsc_correcao) + "</xCorrecao>");
                // The conditions-of-use text is a fixed literal, identical in all three overloads.
                // A change to it must be repeated in each of them.
                s_sb_xml.Append("<xCondUso>A Carta de Correcao e disciplinada pelo paragrafo 1o-A do art. 7o do Convenio S/N, de 15 de dezembro de 1970 e pode ser utilizada para regularizacao de erro ocorrido na emissao de documento fiscal, desde que o erro nao esteja relacionado com: I - as variaveis que determinam o valor do imposto tais como: base de calculo, aliquota, diferenca de preco, quantidade, valor da operacao ou da prestacao; II - a correcao de dados cadastrais que implique mudanca do remetente ou do destinatario; III - a data de emissao ou de saida.</xCondUso>");
                s_sb_xml.Append("</detEvento>");
                s_sb_xml.Append("</infEvento>");
                s_sb_xml.Append("</evento>");
                s_sb_xml.Append("</envEvento>");

                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                // LoadXml parses the built string first, so text that is not well-formed throws an
                // XmlException before the folder is created or any file is written.
                doc.LoadXml(s_sb_xml.ToString());

                // CreateDirectory also creates any missing parent folders. Checking first means an
                // existing folder is left as it is.
                if (!System.IO.Directory.Exists(ConfiguracaoApp.vPastaXMLEnvio))
                {
                    System.IO.Directory.CreateDirectory(ConfiguracaoApp.vPastaXMLEnvio);
                }

                // The file name is id_tag_evento plus the ExtXml.Nfe suffix, joined with a
                // backslash. Save replaces any file of the same name in the folder.
                doc.Save(ConfiguracaoApp.vPastaXMLEnvio + @"\" + l_gnfe[0].id_tag_evento + ExtXml.Nfe);

                // The path is built again from the same parts, so it matches the file saved above.
                // It is assigned only after Save has succeeded.
                sArquivoGerado = ConfiguracaoApp.vPastaXMLEnvio + @"\" + l_gnfe[0].id_tag_evento + ExtXml.Nfe;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Same steps as the previous overload, except that the lookup is also filtered by
        /// iFkAdmCli.
        /// </summary>
        public void GerarArquivoEnvioCCe(int iNumrNF, int iCodEmp, string sSerieNF, int iSeqEvento, ref string sArquivoGerado, string sChaveAcesso, int iFkAdmCli)
        {
            try
            {
                ProjetoWeb.business.GNFE_NF_Carta_Correcao f_nf_cce = new ProjetoWeb.business.GNFE_NF_Carta_Correcao();
                f_nf_cce.numr_nf = iNumrNF;
                f_nf_cce.cod_empresa = iCodEmp;
                f_nf_cce.numr_serie = sSerieNF;
                f_nf_cce.listar_autoriz = "N";
                f_nf_cce.seq_evento = iSeqEvento;
                f_nf_cce.chave_acesso = sChaveAcesso;
                // fk_adm_cli is the only extra filter value. Everything from the lookup onward
                // matches the overload without it.
                f_nf_cce.fk_adm_cli = iFkAdmCli;

                // As above, only the first matching record is used, and an empty result throws on
                // index access.
                List<ProjetoWeb.business.GNFE_NF_Carta_Correcao> l_gnfe = ProjetoWeb.controller.GNFE_NF_Carta_CorrecaoFacade.Instance.ListGNFE_NF_Carta_Correcao(f_nf_cce);

                System.Text.StringBuilder s_sb_xml = new System.Text.StringBuilder();

                s_sb_xml.Append("<envEvento versao=\"1.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                s_sb_xml.Append("<idLote>" + l_gnfe[0].numr_nf.ToString("000000000000000") + "</idLote>");
                s_sb_xml.Append("<evento versao=\"1.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                s_sb_xml.Append("<infEvento Id=\"" + EscaparXml(l_gnfe[0].id_tag_evento) + "\">");
                s_sb_xml.Append("<cOrgao>" + EscaparXml(l_gnfe[0].cod_uf) + "</cOrgao>");
                s_sb_xml.Append("<tpAmb>" + EscaparXml(l_gnfe[0].tp_ambiente) + "</tpAmb>");

                s_sb_xml.Append("<CNPJ>" + EscaparXml(l_gnfe[0].cpf_cnpj) + "</CNPJ>");

                s_sb_xml.Append("<chNFe>" + EscaparXml(l_gnfe[0].chave_acesso) + "</chNFe>");

                s_sb_xml.Append("<dhEvento>" + l_gnfe[0].dt_evento.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</dhEvento>");
                s_sb_xml.Append("<tpEvento>" + EscaparXml(l_gnfe[0].tp_evento) + "</tpEvento>");
                s_sb_xml.Append("<nSeqEvento>" + l_gnfe[0].seq_evento.ToString() + "</nSeqEvento>");
                s_sb_xml.Append("<verEvento>" + EscaparXml(l_gnfe[0].versao_evento) + "</verEvento>");
                s_sb_xml.Append("<detEvento versao=\"" + EscaparXml(l_gnfe[0].versao_evento) + "\">");
                s_sb_xml.Append("<descEvento>" + EscaparXml(l_gnfe[0].dsc_evento) + "</descEvento>");
                s_sb_xml.Append("<xCorrecao>" + EscaparXml(l_gnfe[0].dsc_correcao) + "</xCorrecao>");
                s_sb_xml.Append("<xCondUso>A Carta de Correcao e disciplinada pelo paragrafo 1o-A do art. 7o do Convenio S/N, de 15 de dezembro de 1970 e pode ser utilizada para regularizacao de erro ocorrido na emissao de documento fiscal, desde que o erro nao esteja relacionado com: I - as variaveis que determinam o valor do imposto tais como: base de calculo, aliquota, diferenca de preco, quantidade, valor da operacao ou da prestacao; II - a correcao de dados cadastrais que implique mudanca do remetente ou do destinatario; III - a data de emissao ou de saida.</xCondUso>");
                s_sb_xml.Append("</detEvento>");
                s_sb_xml.Append("</infEvento>");
                s_sb_xml.Append("</evento>");
                s_sb_xml.Append("</envEvento>");

                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                // The parse here only checks that the XML is well-formed before saving. The
                // document is not checked against any schema.
                doc.LoadXml(s_sb_xml.ToString());

                if (!System.IO.Directory.Exists(ConfiguracaoApp.vPastaXMLEnvio))
                {
                    System.IO.Directory.CreateDirectory(ConfiguracaoApp.vPastaXMLEnvio);
                }
         
                // The output folder and file naming are the same as in the first overload, so
                // records with the same id_tag_evento write to the same file.
                doc.Save(ConfiguracaoApp.vPastaXMLEnvio + @"\" + l_gnfe[0].id_tag_evento + ExtXml.Nfe);

                sArquivoGerado = ConfiguracaoApp.vPastaXMLEnvio + @"\" + l_gnfe[0].id_tag_evento + ExtXml.Nfe;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Uses the same lookup filters as the previous overload, but returns the XML as a string.
        /// It does not parse it, create the folder or write a file.
        /// </summary>
        public string GerarArquivoEnvioCCe(int iNumrNF, int iCodEmp, string sSerieNF, int iSeqEvento, string sChaveAcesso, int iFKAdmCLi)
        {
            // The empty-string start value is never returned on failure, because the catch block
            // always rethrows.
            string s_xml = "";

            try
            {
                ProjetoWeb.business.GNFE_NF_Carta_Correcao f_nf_cce = new ProjetoWeb.business.GNFE_NF_Carta_Correcao();
                f_nf_cce.numr_nf = iNumrNF;
                f_nf_cce.cod_empresa = iCodEmp;
                f_nf_cce.numr_serie = sSerieNF;
                f_nf_cce.listar_autoriz = "N";
                f_nf_cce.seq_evento = iSeqEvento;
                f_nf_cce.chave_acesso = sChaveAcesso;
                f_nf_cce.fk_adm_cli = iFKAdmCLi;

                // The filter includes fk_adm_cli, and only l_gnfe[0] is read, as in the other
                // overloads.
                List<ProjetoWeb.business.GNFE_NF_Carta_Correcao> l_gnfe = ProjetoWeb.controller.GNFE_NF_Carta_CorrecaoFacade.Instance.ListGNFE_NF_Carta_Correcao(f_nf_cce);

                System.Text.StringBuilder s_sb_xml = new System.Text.StringBuilder();

                s_sb_xml.Append("<envEvento versao=\"1.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                s_sb_xml.Append("<idLote>" + l_gnfe[0].numr_nf.ToString("000000000000000") + "</idLote>");
                s_sb_xml.Append("<evento versao=\"1.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                s_sb_xml.Append("<infEvento Id=\"" + EscaparXml(l_gnfe[0].id_tag_evento) + "\">");
                s_sb_xml.Append("<cOrgao>" + EscaparXml(l_gnfe[0].cod_uf) + "</cOrgao>");
                s_sb_xml.Append("<tpAmb>" + EscaparXml(l_gnfe[0].tp_ambiente) + "</tpAmb>");

                s_sb_xml.Append("<CNPJ>" + EscaparXml(l_gnfe[0].cpf_cnpj) + "</CNPJ>");

                s_sb_xml.Append("<chNFe>" + EscaparXml(l_gnfe[0].chave_acesso) + "</chNFe>");

                s_sb_xml.Append("<dhEvento>" + l_gnfe[0].dt_evento.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</dhEvento>");
                s_sb_xml.Append("<tpEvento>" + EscaparXml(l_gnfe[0].tp_evento) + "</tpEvento>");
                s_sb_xml.Append("<nSeqEvento>" + l_gnfe[0].seq_evento.ToString() + "</nSeqEvento>");
                s_sb_xml.Append("<verEvento>" + EscaparXml(l_gnfe[0].versao_evento) + "</verEvento>");
                s_sb_xml.Append("<detEvento versao=\"" + EscaparXml(l_gnfe[0].versao_evento) + "\">");
                s_sb_xml.Append("<descEvento>" + EscaparXml(l_gnfe[0].dsc_evento) + "</descEvento>");
                s_sb_xml.Append("<xCorrecao>" + EscaparXml(l_gnfe[0].dsc_correcao) + "</xCorrecao>");
                s_sb_xml.Append("<xCondUso>A Carta de Correcao e disciplinada pelo paragrafo 1o-A do art. 7o do Convenio S/N, de 15 de dezembro de 1970 e pode ser utilizada para regularizacao de erro ocorrido na emissao de documento fiscal, desde que o erro nao esteja relacionado com: I - as variaveis que determinam o valor do imposto tais como: base de calculo, aliquota, diferenca de preco, quantidade, valor da operacao ou da prestacao; II - a correcao de dados cadastrais que implique mudanca do remetente ou do destinatario; III - a data de emissao ou de saida.</xCondUso>");
                s_sb_xml.Append("</detEvento>");
                s_sb_xml.Append("</infEvento>");
                s_sb_xml.Append("</evento>");
                s_sb_xml.Append("</envEvento>");

                // The text is not loaded into an XmlDocument, so a malformed result is only
                // detected by whoever consumes the returned string.
                s_xml = s_sb_xml.ToString();
               
            }
            catch (Exception ex)
            {
                // Exceptions propagate to the caller, so the return below is reached only when the
                // XML was built in full.
                throw ex;
            }

            // The string has no XML declaration and no whitespace between elements, exactly as
            // appended above.
            return s_xml;
        }

        /// <summary>
        /// Takes object, so string, numeric or null field values can all pass through the same
        /// escape step.
        /// </summary>
        private static string EscaparXml(object valor)
        {
            // Convert.ToString turns the value into text, and SecurityElement.Escape replaces the
            // characters <, >, &, " and ' with entities, so "A&B" becomes "A&amp;B" in both
            // element text and attribute values.
            return System.Security.SecurityElement.Escape(Convert.ToString(valor));
        }
    }
}
