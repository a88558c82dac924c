/*
 * Builds NF-e cancellation XML in two shapes: cancNFe version 2.00, optionally wrapped together
 * with a receipt in procCancNFe, and envEvento version 1.00 carrying event 110111. Every method
 * first asks GNFE_NF_HeaderFacade for headers matching a filter of company, an optional invoice
 * number and flag_enviado N when sending. The XML is assembled as text in a StringBuilder. Most
 * methods then parse it with XmlDocument.LoadXml, so malformed markup fails before any file is
 * written, and save it under ConfiguracaoApp.vPastaXMLEnvio or a caller folder, reporting the path
 * through sArquivoGerado; the last overload only returns the text.
 */
using ProjetoWeb.business;
using ProjetoWeb.controller;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text;
using System.Xml;

namespace ObdeVo
{
    public class GerarXmlEnvioNFCancelar
    {
        private XmlDocument xmldoc;
        private XmlNode xmlnode;
        private string _xmlpath;
        private static string NFeNamespace = "http://www.portalfiscal.inf.br/nfe";

        /// <summary>
        /// Writes a cancNFe for sChaveAcesso. With bGerarEnvio it goes to the send folder as
        /// "-NFe.xml"; otherwise to sCaminhoGravarXML as "-proc-NFe.xml" and iArquivosGerados is
        /// incremented. Any exception reaches the caller as "Erro ao criar o arquivo: ".
        /// </summary>
        public void Cancelamento(bool bGerarEnvio, int tpAmb, int? chNFe, string nProt, string xJust, int iEmpresa, string sCaminhoGravarXML, ref string sArquivoGerado, ref int iArquivosGerados, string sChaveAcesso)
        {
            try
            {
                GNFE_NF_Header _PAR_GNFE_NF_Header = new GNFE_NF_Header();
                _PAR_GNFE_NF_Header.cod_empresa = iEmpresa;
                // With bGerarEnvio only headers flagged N are listed; otherwise flag_enviado stays
                // null in the filter.
                _PAR_GNFE_NF_Header.flag_enviado = (bGerarEnvio ? "N" : null);

                // Without chNFe numr_nf stays unset, so the lookup is by company and flag alone.
                if (chNFe != null)
                {
                    _PAR_GNFE_NF_Header.numr_nf = chNFe;
                }

                List<GNFE_NF_Header> _gnfe_nf_header = GNFE_NF_HeaderFacade.Instance.ListGNFE_NF_Header(_PAR_GNFE_NF_Header);

                // An empty result writes nothing and leaves sArquivoGerado and iArquivosGerados as
                // they were.
                if (_gnfe_nf_header.Count > 0)
                {
                    foreach (GNFE_NF_Header _header in _gnfe_nf_header)
                    {
                        // The text uses only the parameters, not _header, so each match produces
                        // the same content at the same path and iArquivosGerados rises once per
                        // match.
                        StringBuilder sXMLCanc = new StringBuilder();

                        sXMLCanc.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                        sXMLCanc.Append("<cancNFe versao=\"2.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");

                        // sChaveAcesso goes into Id, after the ID prefix, and into chNFe without
                        // escaping; nProt and xJust are escaped so &, < and quotes cannot break
                        // the markup.
                        sXMLCanc.AppendFormat("<infCanc Id=\"ID{0}\">", sChaveAcesso);
                        sXMLCanc.AppendFormat("<tpAmb>{0}</tpAmb>", tpAmb);
                        sXMLCanc.Append("<xServ>CANCELAR</xServ>");
                        sXMLCanc.AppendFormat("<chNFe>{0}</chNFe>", sChaveAcesso);
                        sXMLCanc.AppendFormat("<nProt>{0}</nProt>", SecurityElement.Escape(nProt));
                        sXMLCanc.AppendFormat("<xJust>{0}</xJust>", SecurityElement.Escape(xJust));
                        sXMLCanc.Append("</infCanc>");

                        sXMLCanc.Append("</cancNFe>");

                        XmlDocument doc = new XmlDocument();
                        // LoadXml rejects malformed text with an XmlException before anything is
                        // saved; the outer catch turns it into the Erro message.
                        doc.LoadXml(sXMLCanc.ToString());
                        if (bGerarEnvio)
                        {
                            // The send folder is not created here, so Save needs vPastaXMLEnvio to
                            // exist already.
                            doc.Save(ConfiguracaoApp.vPastaXMLEnvio + @"\" + sChaveAcesso + ExtXml.Nfe);
                            sArquivoGerado = ConfiguracaoApp.vPastaXMLEnvio + @"\" + sChaveAcesso + ExtXml.Nfe;
                        }
                        else
                        {
                            try
                            {
                                if (!System.IO.Directory.Exists(sCaminhoGravarXML))
                                {
                                    System.IO.Directory.CreateDirectory(sCaminhoGravarXML);
                                }
                                // A failed folder creation or save reaches the caller through the
                                // outer catch.
                                doc.Save(sCaminhoGravarXML + @"\" + sChaveAcesso + @"-proc-NFe.xml");
                                iArquivosGerados += 1;
                                sArquivoGerado = sCaminhoGravarXML + @"\" + sChaveAcesso + @"-proc-NFe.xml";
                            }
                            catch
                            { throw; }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message survives: the new Exception is built without an inner
                // exception, so the original type and stack trace do not reach the caller.
                throw new Exception("Erro ao criar o arquivo: " + ex.Message);
            }
        }

        /// <summary>
        /// Like Cancelamento, but derives the key from each header and, with a non-empty sRecibo,
        /// writes procCancNFe holding the cancNFe and then sRecibo.
        /// </summary>
        public void GeraArqCancelamentoComRecibo(bool bGerarEnvio, int tpAmb, int? chNFe, string nProt, string xJust, int iEmpresa, string sCaminhoGravarXML, ref string sArquivoGerado, ref int iArquivosGerados, string sRecibo)
        {
            try
            {
                GNFE_NF_Header _PAR_GNFE_NF_Header = new GNFE_NF_Header();
                _PAR_GNFE_NF_Header.cod_empresa = iEmpresa;
                _PAR_GNFE_NF_Header.flag_enviado = (bGerarEnvio ? "N" : null);

                if (chNFe != null)
                {
                    _PAR_GNFE_NF_Header.numr_nf = chNFe;
                }

                List<GNFE_NF_Header> _gnfe_nf_header = GNFE_NF_HeaderFacade.Instance.ListGNFE_NF_Header(_PAR_GNFE_NF_Header);

                if (_gnfe_nf_header.Count > 0)
                {

                    foreach (GNFE_NF_Header _header in _gnfe_nf_header)
                    {
                        // A fresh helper per header; the result of GerarDigito, through ToString,
                        // is appended to the 43-character base, so Id, chNFe and the file name all
                        // carry base plus digit.
                        UnitxtTOxmlClass _myLib = new UnitxtTOxmlClass();

                        // 43 characters: two from cod_municio_uf, emission yyMM, the 14 CNPJ
                        // digits left after removing ".", "-" and "/", the literal "55", a 3-digit
                        // series, the 9-digit number, emission type "1" and the number as the
                        // 8-digit numeric code, as the 2.00 invoice builds it. Series 1 and number
                        // 123 give "001" + "000000123" + "1" + "00000123". A CNPJ shorter than 14
                        // digits throws.
                        string sChaveAcesso = _header.cod_municio_uf.Substring(0, 2) +
                                                _header.data_emissao.ToString("yyMM") +
                                                _header.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "").Substring(0, 14) +
                                                "55" +
                                                int.Parse(_header.numr_serie.ToString()).ToString("000") +
                                                int.Parse(_header.numr_nf.ToString()).ToString("000000000") +
                                                "1" + int.Parse(_header.numr_nf.ToString()).ToString("00000000");

                        // The digit is computed from the base alone and never stored back on the
                        // header.
                        string sDigito = _myLib.GerarDigito(sChaveAcesso).ToString();


                        StringBuilder sXMLCanc = new StringBuilder();

                        sXMLCanc.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                        // A receipt goes with the request inside procCancNFe, as nfeProc joins NFe
                        // and protNFe; without one the root stays cancNFe.
                        if (!string.IsNullOrEmpty(sRecibo)) sXMLCanc.Append("<procCancNFe versao=\"2.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                        sXMLCanc.Append("<cancNFe versao=\"2.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");

                        sXMLCanc.AppendFormat("<infCanc Id=\"ID{0}\">", sChaveAcesso + sDigito);
                        sXMLCanc.AppendFormat("<tpAmb>{0}</tpAmb>", tpAmb);
                        sXMLCanc.Append("<xServ>CANCELAR</xServ>");
                        sXMLCanc.AppendFormat("<chNFe>{0}</chNFe>", sChaveAcesso + sDigito);
                        sXMLCanc.AppendFormat("<nProt>{0}</nProt>", SecurityElement.Escape(nProt));
                        sXMLCanc.AppendFormat("<xJust>{0}</xJust>", SecurityElement.Escape(xJust));
                        sXMLCanc.Append("</infCanc>");

                        sXMLCanc.Append("</cancNFe>");
                        // sRecibo is appended unescaped, so it must already be well-formed XML;
                        // null or empty appends nothing and the root stays cancNFe.
                        sXMLCanc.Append(sRecibo);
                        if (!string.IsNullOrEmpty(sRecibo)) sXMLCanc.Append("</procCancNFe>");

                        XmlDocument doc = new XmlDocument();
                        // Parsing the combined text also checks that the receipt fits as a sibling
                        // of cancNFe inside procCancNFe.
                        doc.LoadXml(sXMLCanc.ToString());

                        if (bGerarEnvio)
                        {
                            // CreateDirectory builds missing parent folders too, so this also
                            // makes sure vPastaXMLEnvio exists for the Save below.
                            if (!System.IO.Directory.Exists(ConfiguracaoApp.vPastaXMLEnvio + @"\Canceladas"))
                            {
                                System.IO.Directory.CreateDirectory(ConfiguracaoApp.vPastaXMLEnvio + @"\Canceladas");
                            }
                            doc.Save(ConfiguracaoApp.vPastaXMLEnvio + @"\" + sChaveAcesso + sDigito + ExtXml.Nfe);
                            sArquivoGerado = ConfiguracaoApp.vPastaXMLEnvio + @"\" + sChaveAcesso + sDigito + ExtXml.Nfe;
                        }
                        else
                        {
                            try
                            {
                                if (!System.IO.Directory.Exists(sCaminhoGravarXML))
                                {
                                    System.IO.Directory.CreateDirectory(sCaminhoGravarXML);
                                }
                                // The caller folder is created on demand; the file is named by the
                                // full key plus -proc-NFe.xml.
                                doc.Save(sCaminhoGravarXML + @"\" + sChaveAcesso + sDigito + @"-proc-NFe.xml");
                                iArquivosGerados += 1;
                                sArquivoGerado = sCaminhoGravarXML + @"\" + sChaveAcesso + sDigito + @"-proc-NFe.xml";
                            }
                            catch
                            { throw; }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Same wrapping as in Cancelamento: only the message of the original exception is
                // kept.
                throw new Exception("Erro ao criar o arquivo: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes one envEvento cancellation request, built from the first header found, into
        /// vPastaXMLEnvio under a name taken from the event Id, and reports that path through
        /// sArquivoGerado. Key, environment, CNPJ and state code all come from that header.
        /// </summary>
        public void GerarArqCancelamentoEvento(bool bGerarEnvio, int tpAmb, int? chNFe, string serie, string nProt, string xJust, int iEmpresa, string sCaminhoGravarXML, ref string sArquivoGerado, ref int iArquivosGerados, string sChaveAcesso)
        {
            try
            {
                GNFE_NF_Header _PAR_GNFE_NF_Header = new GNFE_NF_Header();
                _PAR_GNFE_NF_Header.cod_empresa = iEmpresa;
                _PAR_GNFE_NF_Header.flag_enviado = (bGerarEnvio ? "N" : null);

                if (chNFe != null)
                {
                    _PAR_GNFE_NF_Header.numr_nf = chNFe;
                    // serie narrows the lookup only together with a number.
                    _PAR_GNFE_NF_Header.numr_serie = serie;
                }

                List<GNFE_NF_Header> _gnfe_nf_header = GNFE_NF_HeaderFacade.Instance.ListGNFE_NF_Header(_PAR_GNFE_NF_Header);

                // An empty result throws ArgumentOutOfRangeException on [0]. With a stored
                // 44-character key K the Id is ID110111 + K + 01, 54 characters in all, the
                // trailing 01 being nSeqEvento 1 in two digits.
                string idCancelamento = "ID110111" + _gnfe_nf_header[0].chave_acesso + "01";

                StringBuilder sXMLCanc = new StringBuilder();

                sXMLCanc.Append("<envEvento versao=\"1.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                // idLote is the invoice number padded to 15 digits, so 123 gives 000000000000123;
                // numr_nf must parse as an int.
                sXMLCanc.Append("<idLote>" + int.Parse(_gnfe_nf_header[0].numr_nf.ToString()).ToString("000000000000000") + "</idLote>");
                sXMLCanc.Append("<evento versao=\"1.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                sXMLCanc.Append("<infEvento Id=\"" + idCancelamento + "\">");
                // cOrgao takes the first two digits of the IBGE city code, which are the state
                // code; a code shorter than two characters throws.
                sXMLCanc.Append("<cOrgao>" + _gnfe_nf_header[0].cod_cidade_ibge.Substring(0, 2) + "</cOrgao>");
                sXMLCanc.Append("<tpAmb>" + _gnfe_nf_header[0].tipo_ambiente_nfe + "</tpAmb>");
                // Only dots, dashes and slashes are removed, so 11.222.333/0001-44 becomes
                // 11222333000144.
                sXMLCanc.Append("<CNPJ>" + _gnfe_nf_header[0].cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                sXMLCanc.Append("<chNFe>" + _gnfe_nf_header[0].chave_acesso + "</chNFe>");
                // Local time of the machine with its UTC offset, which zzz writes as ±hh:mm, for
                // example -03:00.
                sXMLCanc.Append("<dhEvento>" + System.DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</dhEvento>");
                sXMLCanc.Append("<tpEvento>110111</tpEvento>");
                sXMLCanc.Append("<nSeqEvento>1</nSeqEvento>");
                sXMLCanc.Append("<verEvento>1.00</verEvento>");
                sXMLCanc.Append("<detEvento versao=\"1.00\">");
                sXMLCanc.Append("<descEvento>Cancelamento</descEvento>");
                sXMLCanc.Append("<nProt>" + SecurityElement.Escape(nProt) + "</nProt>");
                sXMLCanc.Append("<xJust>" + SecurityElement.Escape(xJust) + "</xJust>");
                sXMLCanc.Append("</detEvento>");
                sXMLCanc.Append("</infEvento>");
                sXMLCanc.Append("</evento>");
                sXMLCanc.Append("</envEvento>");

                XmlDocument doc = new XmlDocument();
                // Parsing checks well-formedness before the file is written.
                doc.LoadXml(sXMLCanc.ToString());

                // Unlike Cancelamento, this creates the send folder when it is missing.
                if (!System.IO.Directory.Exists(ConfiguracaoApp.vPastaXMLEnvio))
                {
                    System.IO.Directory.CreateDirectory(ConfiguracaoApp.vPastaXMLEnvio);
                }

                doc.Save(ConfiguracaoApp.vPastaXMLEnvio + @"\" + idCancelamento + ExtXml.Nfe);

                sArquivoGerado = ConfiguracaoApp.vPastaXMLEnvio + @"\" + idCancelamento + ExtXml.Nfe;

            }
            catch (Exception error)
            {
                // throw error rethrows the same exception object, restarting its stack trace here;
                // unlike the cancNFe methods, its type and message reach the caller unchanged.
                throw error;
            }
        }

        /// <summary>
        /// Same request as the overload with serie, but the lookup filters by fk_adm_cli instead of
        /// series.
        /// </summary>
        public void GerarArqCancelamentoEvento(bool bGerarEnvio, int tpAmb, int? chNFe, string nProt, string xJust, int iEmpresa, string sCaminhoGravarXML, ref string sArquivoGerado, ref int iArquivosGerados, string sChaveAcesso, int iFkAdmCli)
        {
            try
            {
                GNFE_NF_Header _PAR_GNFE_NF_Header = new GNFE_NF_Header();
                _PAR_GNFE_NF_Header.cod_empresa = iEmpresa;
                _PAR_GNFE_NF_Header.fk_adm_cli = iFkAdmCli;
                _PAR_GNFE_NF_Header.flag_enviado = (bGerarEnvio ? "N" : null);

                if (chNFe != null)
                {
                    _PAR_GNFE_NF_Header.numr_nf = chNFe;
                }

                List<GNFE_NF_Header> _gnfe_nf_header = GNFE_NF_HeaderFacade.Instance.ListGNFE_NF_Header(_PAR_GNFE_NF_Header);

                // Same Id layout as above, and an empty result likewise throws on [0].
                string idCancelamento = "ID110111" + _gnfe_nf_header[0].chave_acesso + "01";

                StringBuilder sXMLCanc = new StringBuilder();

                sXMLCanc.Append("<envEvento versao=\"1.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                sXMLCanc.Append("<idLote>" + int.Parse(_gnfe_nf_header[0].numr_nf.ToString()).ToString("000000000000000") + "</idLote>");
                sXMLCanc.Append("<evento versao=\"1.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                sXMLCanc.Append("<infEvento Id=\"" + idCancelamento + "\">");
                sXMLCanc.Append("<cOrgao>" + _gnfe_nf_header[0].cod_cidade_ibge.Substring(0, 2) + "</cOrgao>");
                sXMLCanc.Append("<tpAmb>" + _gnfe_nf_header[0].tipo_ambiente_nfe + "</tpAmb>");
                sXMLCanc.Append("<CNPJ>" + _gnfe_nf_header[0].cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                sXMLCanc.Append("<chNFe>" + _gnfe_nf_header[0].chave_acesso + "</chNFe>");
                sXMLCanc.Append("<dhEvento>" + System.DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</dhEvento>");
                sXMLCanc.Append("<tpEvento>110111</tpEvento>");
                sXMLCanc.Append("<nSeqEvento>1</nSeqEvento>");
                sXMLCanc.Append("<verEvento>1.00</verEvento>");
                sXMLCanc.Append("<detEvento versao=\"1.00\">");
                sXMLCanc.Append("<descEvento>Cancelamento</descEvento>");
                sXMLCanc.Append("<nProt>" + SecurityElement.Escape(nProt) + "</nProt>");
                sXMLCanc.Append("<xJust>" + SecurityElement.Escape(xJust) + "</xJust>");
                sXMLCanc.Append("</detEvento>");
                sXMLCanc.Append("</infEvento>");
                sXMLCanc.Append("</evento>");
                sXMLCanc.Append("</envEvento>");

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(sXMLCanc.ToString());

                if(!System.IO.Directory.Exists(ConfiguracaoApp.vPastaXMLEnvio))
                {
                    System.IO.Directory.CreateDirectory(ConfiguracaoApp.vPastaXMLEnvio);
                }

                // The file name is the event Id plus ExtXml.Nfe, so a second cancellation of the
                // same key reuses the same path.
                doc.Save(ConfiguracaoApp.vPastaXMLEnvio + @"\" + idCancelamento + ExtXml.Nfe);

                sArquivoGerado = ConfiguracaoApp.vPastaXMLEnvio + @"\" + idCancelamento + ExtXml.Nfe;

            }
            catch (Exception error)
            {
                throw error;
            }
        }

        /// <summary>
        /// Builds the same envEvento text for the first header matching company, fk_adm_cli, flag N
        /// and the optional number, and returns it without parsing or saving; sArquivoGerado and
        /// iArquivosGerados are left untouched.
        /// </summary>
        public string GerarArqCancelamentoEvento(int tpAmb, int? chNFe, string nProt, string xJust, int iEmpresa, string sCaminhoGravarXML, ref string sArquivoGerado, ref int iArquivosGerados, string sChaveAcesso, int iFkAdmCli)
        {
            try
            {
                GNFE_NF_Header _PAR_GNFE_NF_Header = new GNFE_NF_Header();
                _PAR_GNFE_NF_Header.cod_empresa = iEmpresa;
                // Always N here, since this overload has no bGerarEnvio switch.
                _PAR_GNFE_NF_Header.flag_enviado = "N";

                if (chNFe != null)
                {
                    _PAR_GNFE_NF_Header.numr_nf = chNFe;
                }
                
                _PAR_GNFE_NF_Header.fk_adm_cli = iFkAdmCli;
                
                List<GNFE_NF_Header> _gnfe_nf_header = GNFE_NF_HeaderFacade.Instance.ListGNFE_NF_Header(_PAR_GNFE_NF_Header);

                // An empty result throws on [0], and the Id follows the same ID110111 + key + 01
                // layout.
                string idCancelamento = "ID110111" + _gnfe_nf_header[0].chave_acesso + "01";

                StringBuilder sXMLCanc = new StringBuilder();

                sXMLCanc.Append("<envEvento versao=\"1.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                sXMLCanc.Append("<idLote>" + int.Parse(_gnfe_nf_header[0].numr_nf.ToString()).ToString("000000000000000") + "</idLote>");
                sXMLCanc.Append("<evento versao=\"1.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                sXMLCanc.Append("<infEvento Id=\"" + idCancelamento + "\">");
                sXMLCanc.Append("<cOrgao>" + _gnfe_nf_header[0].cod_cidade_ibge.Substring(0, 2) + "</cOrgao>");
                sXMLCanc.Append("<tpAmb>" + _gnfe_nf_header[0].tipo_ambiente_nfe + "</tpAmb>");
                sXMLCanc.Append("<CNPJ>" + _gnfe_nf_header[0].cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                sXMLCanc.Append("<chNFe>" + _gnfe_nf_header[0].chave_acesso + "</chNFe>");
                sXMLCanc.Append("<dhEvento>" + System.DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</dhEvento>");
                sXMLCanc.Append("<tpEvento>110111</tpEvento>");
                sXMLCanc.Append("<nSeqEvento>1</nSeqEvento>");
                sXMLCanc.Append("<verEvento>1.00</verEvento>");
                sXMLCanc.Append("<detEvento versao=\"1.00\">");
                sXMLCanc.Append("<descEvento>Cancelamento</descEvento>");
                sXMLCanc.Append("<nProt>" + SecurityElement.Escape(nProt) + "</nProt>");
                sXMLCanc.Append("<xJust>" + SecurityElement.Escape(xJust) + "</xJust>");
                sXMLCanc.Append("</detEvento>");
                sXMLCanc.Append("</infEvento>");
                sXMLCanc.Append("</evento>");
                sXMLCanc.Append("</envEvento>");

                // The text has no XML declaration and is not parsed, so a malformed nProt or xJust
                // is caught only by the escaping above.
                string retorno = sXMLCanc.ToString();

                return retorno;
            }
            catch (Exception error)
            {
                // Rethrows the same exception object, so the caller sees the original type and
                // message.
                throw error;
            }
        }
    }
}
