/*
 * Builds NF-e XML text in three forms: distribution files, protocol fragments and inutilization
 * requests. A distribution file wraps a signed NFe element and a protocol fragment in nfeProc and
 * is saved under the access key. A protNFe fragment is assembled from a stored control record plus
 * the tpAmb and DigestValue of a signed file. An inutilization request covers a range of invoice
 * numbers. The protocol builders read the signed file through RetornarStringXML, and their output
 * has the shape the distribution builders take as strProtNfe, right after the NFe element. The
 * numbered variants repeat the same steps and differ mainly in the versao attribute, while two
 * private helpers append the technical-responsible and pickup-location groups to a StringBuilder
 * owned by the caller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using ProjetoWeb.business;
using System.Xml;
using ProjetoWeb.controller;
using System.Linq;

using System.Windows.Forms;

namespace ObdeVo
{
    public partial class GerarXMLEnvioNF
    {
        #region "Métodos"

        /// <summary>
        /// Gerando o XML de distribuição da NFe e retornando o caminho do arquivo gravado
        /// </summary>
        /// <param name="strArqNFe">strArqNFe</param>
        /// <param name="strProtNfe">strProtNfe</param>
        /// <param name="sCaminhoGravarXML">Path do Arquivo no servidor</param>
        /// <param name="sChaveAcesso">Chave de Acesso gerado pela Sefaz</param>
        /// <returns>string</returns>
        public string CriarXmlDistribuicao(String strArqNFe, String strProtNfe, String sCaminhoGravarXML, String sChaveAcesso)
        {
            // The writer is declared outside the try so the finally block can close it; it stays
            // null when anything fails before the file is opened, and then no close is attempted.
            StreamWriter sw = null;

            try
            {
                XmlDocument doc = new XmlDocument();
                // PreserveWhitespace keeps the whitespace text of the loaded document, so the
                // OuterXml copied below reproduces the signed NFe content as loaded rather than a
                // reformatted copy.
                doc.PreserveWhitespace = true;

                #region "Gerando o XML"

                doc.LoadXml(strArqNFe);
                
                // The first NFe element anywhere in the document is used, so the input may be a
                // bare NFe or a wrapper holding one; with no NFe element the list yields null at
                // index 0 and reading OuterXml throws NullReferenceException, which reaches the
                // caller.
                XmlNodeList nodeAssinada = doc.GetElementsByTagName("NFe");//Monta o arquivo com a tag principal assinado digitalmente.
                XmlNode rootAss = nodeAssinada[0];
                String XMLNFeAss = rootAss.OuterXml;

                // The envelope is plain string concatenation: NFe element, then strProtNfe exactly
                // as given, inside nfeProc versao 1.10 with the portal namespace as default.
                // Nothing parses the result, so a malformed strProtNfe is written unchanged, and a
                // protNFe fragment without its own xmlns takes the nfeProc namespace.
                String XMLNFEconsSitRetorno = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><nfeProc versao=\"1.10\" xmlns=\"http://www.portalfiscal.inf.br/nfe\" >" //
                                               + XMLNFeAss + strProtNfe + "</nfeProc>";
                #endregion

                #region "Gravando o arquivo"

                //Validando os Caminhos, caso não existam já são criados caso tenham valor
                if (!Directory.Exists(sCaminhoGravarXML))
                {
                    // CreateDirectory also creates missing parent folders; a null or empty folder
                    // makes Directory.Exists false and CreateDirectory throw, so the method fails
                    // before any file exists.
                    Directory.CreateDirectory(sCaminhoGravarXML);
                }

                String sCaminhoCompleto;

                // The file name is the access key plus the ExtXmlRet.ProcNFe suffix, joined to the
                // folder with a literal backslash; no version appears in the name.
                sCaminhoCompleto = sCaminhoGravarXML + @"\" + sChaveAcesso + ExtXmlRet.ProcNFe;

                // File.CreateText creates the file or overwrites an earlier one for the same key,
                // writing UTF-8 text, which matches the encoding named in the declaration above.
                sw = File.CreateText(sCaminhoCompleto);

                #endregion            

                // The text is written before the return value is produced, and the finally block
                // closes the writer, which flushes it, so the file is complete by the time the
                // caller gets the path.
                sw.Write(XMLNFEconsSitRetorno);

                return sCaminhoCompleto; //retorna o caminho da dist
            }
            catch (Exception ex)
            {
                // Any failure is passed on to the caller; the finally block still closes an opened
                // writer, but an empty or partly written file can remain on disk.
                throw ex;
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }

        }

        /// <summary>
        /// Gerando o XML de distribuição da NFe e retornando o caminho do arquivo gravado - VERSAO 2.00
        /// </summary>
        /// <param name="strArqNFe">strArqNFe</param>
        /// <param name="strProtNfe">strProtNfe</param>
        /// <param name="sCaminhoGravarXML">Path do Arquivo no servidor</param>
        /// <param name="sChaveAcesso">Chave de Acesso gerado pela Sefaz</param>
        /// <returns>string</returns>
        public string CriarXmlDistribuicao_2_0(String strArqNFe, String strProtNfe, String sCaminhoGravarXML, String sChaveAcesso)
        {
            StreamWriter sw = null;

            try
            {

                XmlDocument doc = new XmlDocument();
                doc.PreserveWhitespace = true;

                #region "Gerando o XML"
                
                doc.LoadXml(strArqNFe);
                XmlNodeList nodeAssinada = doc.GetElementsByTagName("NFe");//Monta o arquivo com a tag principal assinado digitalmente.
                XmlNode rootAss = nodeAssinada[0];
                String XMLNFeAss = rootAss.OuterXml;

                // Same steps as CriarXmlDistribuicao, with versao 2.00 on nfeProc; since the file
                // name carries no version, calling two variants for one access key leaves only the
                // last file.
                String XMLNFEconsSitRetorno = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><nfeProc versao=\"2.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\" >" //
                                               + XMLNFeAss + strProtNfe + "</nfeProc>";

                #endregion

                #region "Gravando o arquivo"
                //Validando os Caminhos, caso não existam já são criados caso tenham valor
                if (!Directory.Exists(sCaminhoGravarXML))
                {
                    Directory.CreateDirectory(sCaminhoGravarXML);
                }

                String sCaminhoCompleto;

                sCaminhoCompleto = sCaminhoGravarXML + @"\" + sChaveAcesso + ExtXmlRet.ProcNFe;

                // As in every variant, the path opened here is the same string handed back to the
                // caller below.
                sw = File.CreateText(sCaminhoCompleto);

                #endregion                

                sw.Write(XMLNFEconsSitRetorno);

                return sCaminhoCompleto; //retorna o caminho da dist
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }

        }
        
        /// <summary>
        /// Gerando o XML de distribuição da NFe e retornando o caminho do arquivo gravado - VERSAO 3.10
        /// </summary>
        /// <param name="strArqNFe">strArqNFe</param>
        /// <param name="strProtNfe">strProtNfe</param>
        /// <param name="sCaminhoGravarXML">Path do Arquivo no servidor</param>
        /// <param name="sChaveAcesso">Chave de Acesso gerado pela Sefaz</param>
        /// <returns>string</returns>
        public string CriarXmlDistribuicao_3_1(String strArqNFe, String strProtNfe, String sCaminhoGravarXML, String sChaveAcesso)
        {
            StreamWriter sw = null;

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.PreserveWhitespace = true;

                #region "Gerando o XML"

                doc.LoadXml(strArqNFe);
                XmlNodeList nodeAssinada = doc.GetElementsByTagName("NFe");//Monta o arquivo com a tag principal assinado digitalmente.
                XmlNode rootAss = nodeAssinada[0];
                String XMLNFeAss = rootAss.OuterXml;
                // Same steps as CriarXmlDistribuicao, with versao 3.10 on nfeProc and the NFe
                // element and strProtNfe joined unchanged.
                String XMLNFEconsSitRetorno = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><nfeProc versao=\"3.10\" xmlns=\"http://www.portalfiscal.inf.br/nfe\" >" //
                                               + XMLNFeAss + strProtNfe + "</nfeProc>";


                #endregion

                #region "Gravando o arquivo"

                //Validando os Caminhos, caso não existam já são criados caso tenham valor
                if (!Directory.Exists(sCaminhoGravarXML))
                {
                    Directory.CreateDirectory(sCaminhoGravarXML);
                }

                String sCaminhoCompleto;

                sCaminhoCompleto = sCaminhoGravarXML + @"\" + sChaveAcesso + ExtXmlRet.ProcNFe;

                sw = File.CreateText(sCaminhoCompleto);

                #endregion


                sw.Write(XMLNFEconsSitRetorno);

                return sCaminhoCompleto; //retorna o caminho da dist
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }

        }

        /// <summary>
        /// Gerando o XML de distribuição da NFe e retornando o caminho do arquivo gravado - VERSAO 4.00
        /// </summary>
        /// <param name="strArqNFe">strArqNFe</param>
        /// <param name="strProtNfe">strProtNfe</param>
        /// <param name="sCaminhoGravarXML">Path do Arquivo no servidor</param>
        /// <param name="sChaveAcesso">Chave de Acesso gerado pela Sefaz</param>
        /// <returns>string</returns>
        public string CriarXmlDistribuicao_4_0(String strArqNFe, String strProtNfe, String sCaminhoGravarXML, String sChaveAcesso)
        {
            StreamWriter sw = null;

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.PreserveWhitespace = true;

                #region "Gerando o XML"

                doc.LoadXml(strArqNFe);
                XmlNodeList nodeAssinada = doc.GetElementsByTagName("NFe");//Monta o arquivo com a tag principal assinado digitalmente.
                XmlNode rootAss = nodeAssinada[0];
                String XMLNFeAss = rootAss.OuterXml;
                // Same steps as CriarXmlDistribuicao, with versao 4.00 on nfeProc; the target
                // folder, file name and overwrite behaviour are identical to the other three
                // variants.
                String XMLNFEconsSitRetorno = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><nfeProc versao=\"4.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\" >" //
                                               + XMLNFeAss + strProtNfe + "</nfeProc>";


                #endregion

                #region "Gravando o arquivo"

                //Validando os Caminhos, caso não existam já são criados caso tenham valor
                if (!Directory.Exists(sCaminhoGravarXML))
                {
                    Directory.CreateDirectory(sCaminhoGravarXML);
                }

                String sCaminhoCompleto;

                sCaminhoCompleto = sCaminhoGravarXML + @"\" + sChaveAcesso + ExtXmlRet.ProcNFe;

                sw = File.CreateText(sCaminhoCompleto);

                #endregion


                sw.Write(XMLNFEconsSitRetorno);

                return sCaminhoCompleto; //retorna o caminho da dist
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }

        }

        /// <summary>
        /// Retorna o Texto que Compões o Arquivo XML
        /// </summary>
        public string RetornarStringXML(string sCaminhoArquivo)
        {
            try
            {
                // File.OpenText decodes the file as UTF-8 and the whole content is read into one
                // string.
                StreamReader sr = File.OpenText(sCaminhoArquivo);
                string input = sr.ReadToEnd();
                sr.Close();

				return input;
            }
            catch
            {
                // Any failure, such as a missing file or a denied path, gives an empty string
                // instead of an exception; the protocol builders pass that to LoadXml, which then
                // throws an XmlException, so a missing signed file surfaces as an XML error.
                return string.Empty;
            }
        }
		
		/// <summary>
        /// Gerando Recibo NFE
        /// </summary>
        public string ReciboXMLNFE(string sArquivoAssinado, string sChaveAcesso)
        {
            // Builds a protNFe fragment from the stored control row for the access key and the
            // signed file. It returns an empty string when no row exists; a failing step throws.
            try
            {
                StringBuilder sbXMLProt = new StringBuilder();

                /*COLOCO OS DADOS DO PROTOCOLO*/
                GNFE_NF_Control gControle = new GNFE_NF_Control();
                // The control lookup is filtered only by the access key set on this object.
                gControle.chave_acesso = sChaveAcesso;

                // Only the first returned row is used below, so with several rows for one key the
                // outcome depends on the order the facade returns them.
                List<GNFE_NF_Control> gNfeControle = GNFE_NF_ControlFacade.Instance.ListGNFE_NF_Control(gControle);

                if (gNfeControle.Count > 0)
                {
                    XmlDocument doc = new XmlDocument();

                    // String da Distribuicao
                    String strxmlNfeDistribuicao = this.RetornarStringXML(sArquivoAssinado);

                    doc.LoadXml(strxmlNfeDistribuicao);

                    // tpAmb comes from the first ide element of the signed file; without an ide
                    // element the cast gives null and the next access throws.
                    XmlNodeList ideNodelist = doc.GetElementsByTagName("ide");

                    XmlElement ideElem = (XmlElement)ideNodelist[0];

                    // This fragment declares no xmlns, so inside an nfeProc that sets the portal
                    // namespace as default its elements take that namespace. Row values such as
                    // versao_aplic are inserted without escaping.
                    sbXMLProt.Append("<protNFe versao=\"1.10\"> <infProt><tpAmb>" + 
                        ideElem.GetElementsByTagName("tpAmb")[0].InnerText +
                        "</tpAmb> <verAplic>" + gNfeControle[0].versao_aplic + "</verAplic><chNFe>" + sChaveAcesso + "</chNFe>");

                    try
                    {
                        // dhRecbto joins two custom formats with a literal T, giving the date, T,
                        // then hours, minutes and seconds with no offset. If building it throws,
                        // the element is left out and the rest of the protocol is still produced.
                        sbXMLProt.Append("<dhRecbto>" + gNfeControle[0].data_process.ToString("yyyy-MM-dd") + "T" + gNfeControle[0].data_process.ToString("HH:mm:ss") + "</dhRecbto>");
                    }
                    catch { }

                    // digVal is copied from the first DigestValue in the signed file. A file
                    // without a signature throws here, and the exception reaches the caller.
                    sbXMLProt.Append("<nProt>" + gNfeControle[0].numr_protocolo + "</nProt><digVal>" +
                                                                  doc.GetElementsByTagName("DigestValue")[0].InnerText + "</digVal><cStat>" +
                                                                  gNfeControle[0].cod_acao + "</cStat><xMotivo>" +
                                                                  gNfeControle[0].situacao + "</xMotivo></infProt></protNFe>");
                }

                return sbXMLProt.ToString();
            }
            catch (Exception ex)
            {
                // Failures from the lookup, file read, parsing or a missing DigestValue reach the
                // caller as exceptions.
                throw ex;
            }
        }

        /// <summary>
        /// Gerando Recibo NFE
        /// </summary>
        public string ReciboXMLNFE(string sArquivoAssinado
                                    , string sChaveAcesso
                                    , int iCodEmp
                                    , int iNf
                                    , string sSerieNF
                                    , int iFkAdmCli)
        {
            try
            {
                StringBuilder sbXMLProt = new StringBuilder();


                // The control record comes from a web service proxy, looked up by company code,
                // invoice number, series and client key rather than by access key; sChaveAcesso is
                // only copied into chNFe.
                ObdeVo.br.com.jallemex.nfe.wsNFe serv = new ObdeVo.br.com.jallemex.nfe.wsNFe();

                ObdeVo.br.com.jallemex.nfe.GNFE_NF_Control gNfeControle =
                    serv.ListGnfeControl(iCodEmp, iNf, sSerieNF, iFkAdmCli);

                // A null reply from the service leaves the builder empty, so an empty string is
                // returned.
                if (gNfeControle != null)
                {
                    XmlDocument doc = new XmlDocument();

                    // String da Distribuicao
                    String strxmlNfeDistribuicao = this.RetornarStringXML(sArquivoAssinado);

                    doc.LoadXml(strxmlNfeDistribuicao);

                    XmlNodeList ideNodelist = doc.GetElementsByTagName("ide");

                    XmlElement ideElem = (XmlElement)ideNodelist[0];

                    // Same 1.10 fragment without xmlns as the access-key overload, with
                    // versao_aplic taken from the service record.
                    sbXMLProt.Append("<protNFe versao=\"1.10\"> <infProt><tpAmb>" +
                        ideElem.GetElementsByTagName("tpAmb")[0].InnerText +
                        "</tpAmb> <verAplic>" + gNfeControle.versao_aplic + "</verAplic><chNFe>" + sChaveAcesso + "</chNFe>");

                    try
                    {
                        sbXMLProt.Append("<dhRecbto>" + gNfeControle.data_process.ToString("yyyy-MM-dd") + "T" + gNfeControle.data_process.ToString("HH:mm:ss") + "</dhRecbto>");
                    }
                    catch { }

                    // digVal is copied from the first DigestValue of the signed file, as in the
                    // access-key overload.
                    sbXMLProt.Append("<nProt>" + gNfeControle.numr_protocolo + "</nProt><digVal>" +
                                                                  doc.GetElementsByTagName("DigestValue")[0].InnerText + "</digVal><cStat>" +
                                                                  gNfeControle.cod_acao + "</cStat><xMotivo>" +
                                                                  gNfeControle.situacao + "</xMotivo></infProt></protNFe>");
                }

                return sbXMLProt.ToString();
            }
            catch
            {
                // Every failure, whether the service call, an unreadable signed file or a missing
                // DigestValue, returns an empty string, the same value as when no record exists.
                return string.Empty;
            }
        }
		
		
		/// <summary>
        /// Gerando Recibo NFE - VERSAO 2.00
        /// </summary>
        public string ReciboXMLNFE_2_0(string sArquivoAssinado, string sChaveAcesso)
        {
            try
            {
                StringBuilder sbXMLProt = new StringBuilder();

                /*COLOCO OS DADOS DO PROTOCOLO*/
                GNFE_NF_Control gControle = new GNFE_NF_Control();
                gControle.chave_acesso = sChaveAcesso;

                // The lookup and first-row rule match ReciboXMLNFE; only the fragment format below
                // differs.
                List<GNFE_NF_Control> gNfeControle = GNFE_NF_ControlFacade.Instance.ListGNFE_NF_Control(gControle);

                if (gNfeControle.Count > 0)
                {
                    XmlDocument doc = new XmlDocument();

                    // String da Distribuicao
                    String strxmlNfeDistribuicao = this.RetornarStringXML(sArquivoAssinado);

                    doc.LoadXml(strxmlNfeDistribuicao);

                    XmlNodeList ideNodelist = doc.GetElementsByTagName("ide");

                    XmlElement ideElem = (XmlElement)ideNodelist[0];

                    // This fragment declares the portal namespace itself and writes versao 3.10;
                    // verAplic is a fixed literal here, not the stored versao_aplic.
                    sbXMLProt.Append("<protNFe versao=\"3.10\" xmlns=\"http://www.portalfiscal.inf.br/nfe\"> <infProt><tpAmb>" + 
                        ideElem.GetElementsByTagName("tpAmb")[0].InnerText +
                        "</tpAmb> <verAplic>SP_NFE_PL_008e</verAplic><chNFe>" + sChaveAcesso + "</chNFe>");

                    try
                    {
                        // The zzz specifier appends a UTC offset as sign, hours, colon and
                        // minutes, so this dhRecbto carries a time zone, unlike the 1.10 fragment.
                        sbXMLProt.Append("<dhRecbto>" + gNfeControle[0].data_process.ToString("yyyy-MM-dd") + "T" + gNfeControle[0].data_process.ToString("HH:mm:sszzz") + "</dhRecbto>");
                    }
                    catch { }

                    sbXMLProt.Append("<nProt>" + gNfeControle[0].numr_protocolo + "</nProt><digVal>" +
                                                                  doc.GetElementsByTagName("DigestValue")[0].InnerText + "</digVal><cStat>" +
                                                                  gNfeControle[0].cod_acao + "</cStat><xMotivo>" +
                                                                  gNfeControle[0].situacao + "</xMotivo></infProt></protNFe>");
                }

                // With no control row for the key the builder stays empty and an empty string is
                // returned.
                return sbXMLProt.ToString();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Gerando Recibo NFE - VERSAO 4.00
        /// </summary>
        public string ReciboXMLNFE_4_0(string sArquivoAssinado, string sChaveAcesso)
        {
            try
            {
                StringBuilder sbXMLProt = new StringBuilder();

                /*COLOCO OS DADOS DO PROTOCOLO*/
                GNFE_NF_Control gControle = new GNFE_NF_Control();
                gControle.chave_acesso = sChaveAcesso;

                // Lookup by access key and use of the first row follow ReciboXMLNFE_2_0 step for
                // step.
                List<GNFE_NF_Control> gNfeControle = GNFE_NF_ControlFacade.Instance.ListGNFE_NF_Control(gControle);

                if (gNfeControle.Count > 0)
                {
                    XmlDocument doc = new XmlDocument();

                    // String da Distribuicao
                    String strxmlNfeDistribuicao = this.RetornarStringXML(sArquivoAssinado);

                    doc.LoadXml(strxmlNfeDistribuicao);

                    XmlNodeList ideNodelist = doc.GetElementsByTagName("ide");

                    XmlElement ideElem = (XmlElement)ideNodelist[0];

                    // Only versao 4.00 differs from ReciboXMLNFE_2_0; verAplic is the same fixed
                    // literal and the namespace is declared on protNFe.
                    sbXMLProt.Append("<protNFe versao=\"4.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\"> <infProt><tpAmb>" +
                        ideElem.GetElementsByTagName("tpAmb")[0].InnerText +
                        "</tpAmb> <verAplic>SP_NFE_PL_008e</verAplic><chNFe>" + sChaveAcesso + "</chNFe>");

                    try
                    {
                        // dhRecbto includes the zzz offset, as in ReciboXMLNFE_2_0; a failure here
                        // drops the element and keeps the rest.
                        sbXMLProt.Append("<dhRecbto>" + gNfeControle[0].data_process.ToString("yyyy-MM-dd") + "T" + gNfeControle[0].data_process.ToString("HH:mm:sszzz") + "</dhRecbto>");
                    }
                    catch { }

                    sbXMLProt.Append("<nProt>" + gNfeControle[0].numr_protocolo + "</nProt><digVal>" +
                                                                  doc.GetElementsByTagName("DigestValue")[0].InnerText + "</digVal><cStat>" +
                                                                  gNfeControle[0].cod_acao + "</cStat><xMotivo>" +
                                                                  gNfeControle[0].situacao + "</xMotivo></infProt></protNFe>");
                }

                // An empty string means no control row was found; other failures are thrown to the
                // caller.
                return sbXMLProt.ToString();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
		
		#endregion

        #region "Métodos"

        /// <summary>
        /// Gerar arquivo de inutilizacao de NFe´s
        /// </summary>
        /// <param name="sCNPJ">CNPJ da Empresa</param>
        /// <param name="nNFIni">NF Inicial para Inutilizar</param>
        /// <param name="nNFFin">NF Final para Inutilizar</param>    
        /// <param name="strArquivoGerado">Caminho do Arquivo Gerado para Transmissão</param>
        public void GerarArquivoInutilizacao(string sCNPJ, int nNFIni, int nNFFin, string xJust, ref string strArquivoGerado)
        {
            try
            {

                //Consulta os dados cadastrais da Empresa
                Empresa gEmpresa = new Empresa();
                gEmpresa.cnpj_emp = sCNPJ;
                // The company is looked up by CNPJ only, and the first row is used; with no row,
                // index 0 throws and the catch below rewraps the error.
                List<Empresa> vLstEmpresa = EmpresaFacade.Instance.ListEmpresa(gEmpresa);

                // tipo_ambiente_nfe must hold an integer; it is written back as a plain number in
                // tpAmb.
                int tpAmb = Int32.Parse(vLstEmpresa[0].tipo_ambiente_nfe);
                // The state code is the first two characters of cod_municipio parsed as an
                // integer; a code starting with 35 gives 35, printed back as "35", and a code
                // shorter than two characters throws.
                int cUF = Int32.Parse(vLstEmpresa[0].cod_municipio.Substring(0, 2));

                // The two-digit year is characters three and four of the current four-digit year;
                // a year ending in 07 parses to 7, and ToString("00") below restores "07". The
                // clock is read at call time.
                int ano = Int32.Parse(DateTime.Now.Year.ToString().Substring(2, 2));
                // Model 55 and series 1 are fixed, so only that series of that model can be
                // requested here.
                int mod = 55;
                int serie = 1;

                StringBuilder strBuilder = new StringBuilder();

                strBuilder.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>");
                strBuilder.Append("<inutNFe versao=\"3.10\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                // Id is "ID" + cUF(2) + ano(2) + CNPJ as given + mod(2) + serie(3) + nNFIni(9) +
                // nNFFin(9); with a 14-digit CNPJ that is 2+2+2+14+2+3+9+9 = 43 characters, and
                // number 15 becomes 000000015. The CNPJ is neither padded nor checked.
                strBuilder.AppendFormat("<infInut Id=\"ID{0}{1}{2}{3}{4}{5}{6}\">", cUF.ToString("00"), ano.ToString("00"), sCNPJ, mod.ToString("00"), serie.ToString("000"), nNFIni.ToString("000000000"), nNFFin.ToString("000000000"));
                strBuilder.AppendFormat("<tpAmb>{0}</tpAmb>", tpAmb);
                strBuilder.Append("<xServ>INUTILIZAR</xServ>");
                strBuilder.AppendFormat("<cUF>{0}</cUF>", cUF.ToString("00"));
                strBuilder.AppendFormat("<ano>{0}</ano>", ano.ToString("00"));
                strBuilder.AppendFormat("<CNPJ>{0}</CNPJ>", sCNPJ);
                strBuilder.AppendFormat("<mod>{0}</mod>", mod.ToString("00"));
                // serie, nNFIni and nNFFin are written without padding, unlike in the Id: series 1
                // is "1" here but "001" there, and number 15 is "15" here.
                strBuilder.AppendFormat("<serie>{0}</serie>", serie);
                strBuilder.AppendFormat("<nNFIni>{0}</nNFIni>", nNFIni);
                // Nothing checks that nNFIni is not greater than nNFFin; a negative number gets a
                // leading minus sign in both the Id and the element.
                strBuilder.AppendFormat("<nNFFin>{0}</nNFFin>", nNFFin);
                // xJust is escaped, so markup characters in the justification stay text.
                strBuilder.AppendFormat("<xJust>{0}</xJust>", TextoXml(xJust));
                strBuilder.Append("</infInut>");
                strBuilder.Append("</inutNFe>");

                XmlDocument xmlInut = new XmlDocument();

                // Parsing the built text before saving makes malformed content, for example from
                // the unescaped CNPJ, fail here before any file is written.
                xmlInut.LoadXml(strBuilder.ToString());

                // The file name is the Id digits without "ID" plus "-ped-inu.xml" in
                // ConfiguracaoApp.vPastaXMLEnvio; Save overwrites an earlier request for the same
                // range and year, and the folder must already exist.
                xmlInut.Save(ConfiguracaoApp.vPastaXMLEnvio + @"\" + cUF.ToString("00") + ano.ToString("00") + sCNPJ + mod.ToString("00") + serie.ToString("000") + nNFIni.ToString("000000000") + nNFFin.ToString("000000000") + "-ped-inu.xml");

                /*retorno o caminho do arquivo gerado */
                strArquivoGerado = ConfiguracaoApp.vPastaXMLEnvio + @"\" + cUF.ToString("00") + ano.ToString("00") + sCNPJ + mod.ToString("00") + serie.ToString("000") + nNFIni.ToString("000000000") + nNFFin.ToString("000000000") + "-ped-inu.xml";
            }
            catch (Exception ex)
            {
                // The error is rethrown as a plain Exception carrying only the original message,
                // not its type or inner exception.
                throw new Exception("Erro ao criar o arquivo de inutilização de NF´s! Detalhe: " + ex.Message);
            }
        }

        /// <summary>
        /// Gerar arquivo de inutilizacao de NFe´s
        /// </summary>
        /// <param name="sCNPJ">CNPJ da Empresa</param>
        /// <param name="nNFIni">NF Inicial para Inutilizar</param>
        /// <param name="nNFFin">NF Final para Inutilizar</param>  
        public string GerarArquivoInutilizacao(string sCNPJ, int nNFIni, int nNFFin, string xJust, int iFkAdmCli)
        {
            try
            {
                //Consulta os dados cadastrais da Empresa
                Empresa gEmpresa = new Empresa();
                gEmpresa.cnpj_emp = sCNPJ;
                // Besides the CNPJ, the company lookup is also filtered by the client key.
                gEmpresa.fk_adm_cli = iFkAdmCli;
                List<Empresa> vLstEmpresa = EmpresaFacade.Instance.ListEmpresa(gEmpresa);

                int tpAmb = Int32.Parse(vLstEmpresa[0].tipo_ambiente_nfe);
                int cUF = Int32.Parse(vLstEmpresa[0].cod_municipio.Substring(0, 2));

                int ano = Int32.Parse(DateTime.Now.Year.ToString().Substring(2, 2));
                int mod = 55;
                int serie = 1;

                StringBuilder strBuilder = new StringBuilder();

                strBuilder.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>");
                strBuilder.Append("<inutNFe versao=\"3.10\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                strBuilder.AppendFormat("<infInut Id=\"ID{0}{1}{2}{3}{4}{5}{6}\">", cUF.ToString("00"), ano.ToString("00"), sCNPJ, mod.ToString("00"), serie.ToString("000"), nNFIni.ToString("000000000"), nNFFin.ToString("000000000"));
                strBuilder.AppendFormat("<tpAmb>{0}</tpAmb>", tpAmb);
                strBuilder.Append("<xServ>INUTILIZAR</xServ>");
                strBuilder.AppendFormat("<cUF>{0}</cUF>", cUF.ToString("00"));
                strBuilder.AppendFormat("<ano>{0}</ano>", ano.ToString("00"));
                strBuilder.AppendFormat("<CNPJ>{0}</CNPJ>", sCNPJ);
                strBuilder.AppendFormat("<mod>{0}</mod>", mod.ToString("00"));
                strBuilder.AppendFormat("<serie>{0}</serie>", serie);
                strBuilder.AppendFormat("<nNFIni>{0}</nNFIni>", nNFIni);
                strBuilder.AppendFormat("<nNFFin>{0}</nNFFin>", nNFFin);
                strBuilder.AppendFormat("<xJust>{0}</xJust>", TextoXml(xJust));
                strBuilder.Append("</infInut>");
                strBuilder.Append("</inutNFe>");

                // The text is returned without parsing or saving, so nothing is written to disk;
                // any failure, including no company row, returns null instead of throwing.
                return strBuilder.ToString();
            }
            catch
            { return null; }
        }

        /// <summary>
        /// Gerar arquivo de inutilizacao de NFe´s
        /// </summary>
        /// <param name="sCNPJ">CNPJ da Empresa</param>
        /// <param name="nNFIni">NF Inicial para Inutilizar</param>
        /// <param name="nNFFin">NF Final para Inutilizar</param>    
        /// <param name="strArquivoGerado">Caminho do Arquivo Gerado para Transmissão</param>
        public void GerarArquivoInutilizacao_4_0(string sCNPJ, int nNFIni, int nNFFin, string xJust, ref string strArquivoGerado)
        {
            try
            {

                //Consulta os dados cadastrais da Empresa
                Empresa gEmpresa = new Empresa();
                gEmpresa.cnpj_emp = sCNPJ;
                List<Empresa> vLstEmpresa = EmpresaFacade.Instance.ListEmpresa(gEmpresa);

                int tpAmb = Int32.Parse(vLstEmpresa[0].tipo_ambiente_nfe);
                int cUF = Int32.Parse(vLstEmpresa[0].cod_municipio.Substring(0, 2));

                int ano = Int32.Parse(DateTime.Now.Year.ToString().Substring(2, 2));
                int mod = 55;
                int serie = 1;

                StringBuilder strBuilder = new StringBuilder();

                strBuilder.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>");
                // Same steps as the ref overload of GerarArquivoInutilizacao with versao 4.00; Id,
                // file name and folder are identical, so 3.10 and 4.00 requests for the same range
                // and year overwrite each other's file.
                strBuilder.Append("<inutNFe versao=\"4.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                strBuilder.AppendFormat("<infInut Id=\"ID{0}{1}{2}{3}{4}{5}{6}\">", cUF.ToString("00"), ano.ToString("00"), sCNPJ, mod.ToString("00"), serie.ToString("000"), nNFIni.ToString("000000000"), nNFFin.ToString("000000000"));
                strBuilder.AppendFormat("<tpAmb>{0}</tpAmb>", tpAmb);
                strBuilder.Append("<xServ>INUTILIZAR</xServ>");
                strBuilder.AppendFormat("<cUF>{0}</cUF>", cUF.ToString("00"));
                strBuilder.AppendFormat("<ano>{0}</ano>", ano.ToString("00"));
                strBuilder.AppendFormat("<CNPJ>{0}</CNPJ>", sCNPJ);
                strBuilder.AppendFormat("<mod>{0}</mod>", mod.ToString("00"));
                strBuilder.AppendFormat("<serie>{0}</serie>", serie);
                strBuilder.AppendFormat("<nNFIni>{0}</nNFIni>", nNFIni);
                strBuilder.AppendFormat("<nNFFin>{0}</nNFFin>", nNFFin);
                strBuilder.AppendFormat("<xJust>{0}</xJust>", TextoXml(xJust));
                strBuilder.Append("</infInut>");
                strBuilder.Append("</inutNFe>");

                XmlDocument xmlInut = new XmlDocument();

                xmlInut.LoadXml(strBuilder.ToString());

                // The folder must already exist; Save replaces any file with this name.
                xmlInut.Save(ConfiguracaoApp.vPastaXMLEnvio + @"\" + cUF.ToString("00") + ano.ToString("00") + sCNPJ + mod.ToString("00") + serie.ToString("000") + nNFIni.ToString("000000000") + nNFFin.ToString("000000000") + "-ped-inu.xml");

                /*retorno o caminho do arquivo gerado */
                strArquivoGerado = ConfiguracaoApp.vPastaXMLEnvio + @"\" + cUF.ToString("00") + ano.ToString("00") + sCNPJ + mod.ToString("00") + serie.ToString("000") + nNFIni.ToString("000000000") + nNFFin.ToString("000000000") + "-ped-inu.xml";
            }
            catch (Exception ex)
            {
                // As in the 3.10 overload, only the message of the original error is kept.
                throw new Exception("Erro ao criar o arquivo de inutilização de NF´s! Detalhe: " + ex.Message);
            }
        }

        /// <summary>
        /// Gerar arquivo de inutilizacao de NFe´s
        /// </summary>
        /// <param name="sCNPJ">CNPJ da Empresa</param>
        /// <param name="nNFIni">NF Inicial para Inutilizar</param>
        /// <param name="nNFFin">NF Final para Inutilizar</param>  
        public string GerarArquivoInutilizacao_4_0(string sCNPJ, int nNFIni, int nNFFin, string xJust, int iFkAdmCli)
        {
            try
            {
                //Consulta os dados cadastrais da Empresa
                Empresa gEmpresa = new Empresa();
                gEmpresa.cnpj_emp = sCNPJ;
                gEmpresa.fk_adm_cli = iFkAdmCli;
                // Company lookup by CNPJ and client key, first row used, as in the 3.10 string
                // overload.
                List<Empresa> vLstEmpresa = EmpresaFacade.Instance.ListEmpresa(gEmpresa);

                int tpAmb = Int32.Parse(vLstEmpresa[0].tipo_ambiente_nfe);
                int cUF = Int32.Parse(vLstEmpresa[0].cod_municipio.Substring(0, 2));

                int ano = Int32.Parse(DateTime.Now.Year.ToString().Substring(2, 2));
                int mod = 55;
                int serie = 1;

                StringBuilder strBuilder = new StringBuilder();

                strBuilder.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>");
                // Only versao 4.00 differs from the 3.10 string overload; the text is not parsed
                // here.
                strBuilder.Append("<inutNFe versao=\"4.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                strBuilder.AppendFormat("<infInut Id=\"ID{0}{1}{2}{3}{4}{5}{6}\">", cUF.ToString("00"), ano.ToString("00"), sCNPJ, mod.ToString("00"), serie.ToString("000"), nNFIni.ToString("000000000"), nNFFin.ToString("000000000"));
                strBuilder.AppendFormat("<tpAmb>{0}</tpAmb>", tpAmb);
                strBuilder.Append("<xServ>INUTILIZAR</xServ>");
                strBuilder.AppendFormat("<cUF>{0}</cUF>", cUF.ToString("00"));
                strBuilder.AppendFormat("<ano>{0}</ano>", ano.ToString("00"));
                strBuilder.AppendFormat("<CNPJ>{0}</CNPJ>", sCNPJ);
                strBuilder.AppendFormat("<mod>{0}</mod>", mod.ToString("00"));
                strBuilder.AppendFormat("<serie>{0}</serie>", serie);
                strBuilder.AppendFormat("<nNFIni>{0}</nNFIni>", nNFIni);
                strBuilder.AppendFormat("<nNFFin>{0}</nNFFin>", nNFFin);
                strBuilder.AppendFormat("<xJust>{0}</xJust>", TextoXml(xJust));
                strBuilder.Append("</infInut>");
                strBuilder.Append("</inutNFe>");

                // Returns the text without saving it; any failure returns null, so callers must
                // test for null.
                return strBuilder.ToString();
            }
            catch
            { return null; }
        }

        /// <summary>
        /// Identificando as informações do Responsavel Técnico conforme NT 2014.002-V.1.30
        /// </summary>
        private void InformacoesDoResponsavelTecnico(ref StringBuilder aXML, String ufEmitente)
        {
            // The group is appended only for these seven abbreviations; the comparison is exact
            // and case-sensitive, and for any other value, null included, the builder is left
            // unchanged.
            if (ufEmitente == "PE" || ufEmitente == "TO" || ufEmitente == "MS" || ufEmitente == "AM" || ufEmitente == "AL" || ufEmitente == "SC" || ufEmitente == "PR")
            {
                // The identifying values are fixed literals in this method, not read from
                // configuration or from the invoice, and they are appended without escaping.
                string cnpj = "00000000000000";
                string contato = "Suporte";
                string email = "suporte@empresa.example";
                string fone = "0000000000";

                // The children go in the fixed order CNPJ, xContato, email, fone, at wherever the
                // caller's builder currently ends.
                aXML.Append("<infRespTec>");
                aXML.Append("<CNPJ>" + cnpj + "</CNPJ>");
                aXML.Append("<xContato>" + contato + "</xContato>");
                aXML.Append("<email>" + email + "</email>");
                aXML.Append("<fone>" + fone + "</fone>");
                aXML.Append("</infRespTec>");
            }
        }

        /// <summary>
        /// Identificação do local de retirada (grupo F)
        /// </summary>
        private bool IdentificacaoLocalRetirada_Grupo_F(ref StringBuilder aXML, GNFE_NF_Header itemHeader)
        {

            // An empty street is the sole signal that there is no pickup location: nothing is
            // appended and false is returned, while other empty fields do not stop the group.
            if (string.IsNullOrEmpty(itemHeader.logradouro_retirada)) { return false; }

            aXML.Append("<retirada>");

            // CNPJ wins when both identifiers are set; with neither, an empty CNPJ element keeps
            // an identifier element in the group.
            if (!string.IsNullOrEmpty(itemHeader.cnpj_retirada))
            {
                aXML.Append("<CNPJ>" + itemHeader.cnpj_retirada + "</CNPJ>");
            }
            else if (!string.IsNullOrEmpty(itemHeader.cpf_retirada))
            {
                aXML.Append("<CPF>" + itemHeader.cpf_retirada + "</CPF>");
            }
            else
            {
                aXML.Append("<CNPJ></CNPJ>");
            }

            // Only this field has Ú replaced; the free-text fields are escaped.
            // nome_razao_retirada must not be null, because Replace is called on it.
            aXML.Append("<xNome>" + TextoXml(itemHeader.nome_razao_retirada.Replace("Ú", "U")) + "</xNome>");
            aXML.Append("<xLgr>" + TextoXml(itemHeader.logradouro_retirada) + "</xLgr>");
            aXML.Append("<nro>" + TextoXml(itemHeader.numero_retirada) + "</nro>");

            if (!string.IsNullOrEmpty(itemHeader.complemento_retirada))
            {
                aXML.Append("<xCpl>" + TextoXml(itemHeader.complemento_retirada) + "</xCpl>");
            }

            aXML.Append("<xBairro>" + TextoXml(itemHeader.bairro_retirada) + "</xBairro>");
            // cMun, and further down UF, CEP, cPais, fone and IE, are appended exactly as stored,
            // without passing through TextoXml.
            aXML.Append("<cMun>" + itemHeader.ibge_municipio_retirada + "</cMun>"); //CODIGO IBGE DO MUNICIPIO
            aXML.Append("<xMun>" + TextoXml(itemHeader.nome_cida_retirada) + "</xMun>");

            // A city name equal to EXTERIOR after upper-casing marks a foreign location: UF
            // becomes EX and IE is skipped below; nome_cida_retirada must not be null, since
            // ToUpper is called on it.
            if (itemHeader.nome_cida_retirada.ToUpper() != "EXTERIOR")
            {
                aXML.Append("<UF>" + itemHeader.uf_retirada + "</UF>");
            }
            else
            {
                aXML.Append("<UF>EX</UF>");
            }

            aXML.Append("<CEP>" + itemHeader.cep_retirada + "</CEP>");
            aXML.Append("<cPais>" + itemHeader.cod_pais_retirada + "</cPais>");
            aXML.Append("<xPais>" + TextoXml(itemHeader.nome_pais_retirada) + "</xPais>");

            // fone is written only when a phone number is stored.
            if (!string.IsNullOrEmpty(itemHeader.telefone_retirada))
            {
                aXML.Append("<fone>" + (itemHeader.telefone_retirada.ToString() != string.Empty ? itemHeader.telefone_retirada : ".") + "</fone>");
            }

            if (!string.IsNullOrEmpty(itemHeader.email_retirada))
            {
                aXML.Append("<email>" + TextoXml(itemHeader.email_retirada) + "</email>");
            }

            // IE is written only for a domestic location whose indIEDest is "1" or "9" and whose
            // recipient IE is not empty; the pickup IE is preferred, else the recipient's. With
            // indIEDest "2" no IE is written.
            if (itemHeader.nome_cida_retirada.ToUpper() != "EXTERIOR")
            {
                if (itemHeader.indIEDest == "1" || itemHeader.indIEDest == "9")
                {//Contribuinte ou Isento
                    if (itemHeader.inscr_est_destinatario.ToString() != string.Empty)
                    {
                        if (!string.IsNullOrEmpty(itemHeader.inscr_est_retirada))
                        {
                            aXML.Append("<IE>" + itemHeader.inscr_est_retirada.ToString() + "</IE>");
                        }
                        else
                        {
                            aXML.Append("<IE>" + (itemHeader.inscr_est_destinatario.ToString() != string.Empty ? itemHeader.inscr_est_destinatario.ToString() : "ISENTO") + "</IE>");
                        }
                    }
                }
            }

            aXML.Append("</retirada>");

            // True tells the caller that a complete, closed retirada group was appended.
            return true;
        }        
        #endregion
    }
}
