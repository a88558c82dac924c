/*
 * For each invoice header that matches the company, the client key and any given dates or number,
 * the method writes one NF-e XML file into sCaminhoGravarXML. When the header carries stored
 * receipt XML, that text is parsed and saved under the access key. Otherwise the full NFe document
 * is built as text from the header and its coupon, line, ICMS, IPI, PIS, COFINS and duplicate
 * rows, which are all read through facade singletons. That document is saved as temp.xml, signed,
 * passed to ReciboXMLNFE_2_0 for a protocol, and then turned into the distribution file by
 * CriarXmlDistribuicao_3_1. The two ref parameters carry back a running file count and the last
 * path written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Web.Services.Protocols;
using System.Security.Cryptography.Xml;
using System.Security;
using Microsoft.Win32;
using ProjetoWeb.business;
using ProjetoWeb.controller;

namespace ObdeVo
{
    public partial class GerarXMLEnvioNF
    {
        /// <summary>
        /// dInicial, dFinal and iNumr_NF narrow the header search only when they are not null.
        /// sSerieNF is read only to find the invoice that a finNFE "2" header points to. iFkAdmCli
        /// goes into every filter built here. iArquivosGerados is never reset, so it adds to
        /// whatever the caller passes in. sArquivoGerado ends up holding the path produced for the
        /// last header handled. Any failure while writing a file is rethrown as a plain Exception,
        /// which stops the headers that have not been handled yet.
        /// </summary>
        public void GerarArquivosEnvioNFEIndividual_V3_1_ComRecibo(DateTime? dInicial, DateTime? dFinal, string sCaminhoGravarXML, int iEmpresa, int? iNumr_NF,
            ref int iArquivosGerados, ref string sArquivoGerado, string sSerieNF, int? iFkAdmCli)
        {
            // Reset for each invoice; a service item sets it, and then the ISSQNtot block is
            // emitted for that invoice.
            bool bISSQN = false;
            // The filter always carries the company code and the client key. Dates and the invoice
            // number are set only when given, so a null argument leaves that field at the default
            // of a new GNFE_NF_Header.
            GNFE_NF_Header objGNFE_NF_HeaderFiltro = new GNFE_NF_Header();
            objGNFE_NF_HeaderFiltro.cod_empresa = iEmpresa;
            objGNFE_NF_HeaderFiltro.fk_adm_cli = iFkAdmCli;
            if (dInicial != null)
            {
                objGNFE_NF_HeaderFiltro.data_emissao_ini = dInicial;
            }
            if (dFinal != null)
            {
                objGNFE_NF_HeaderFiltro.data_emissao_fim = dFinal;
            }

            if (iNumr_NF != null)
            {
                objGNFE_NF_HeaderFiltro.numr_nf = iNumr_NF;
            }

            // The company is looked up once, before the loop. Its first entry, listaEmpresa[0],
            // then supplies DANFE layout, environment, CRT fallback, decimal places, EAN and IPI
            // switches, the authorised-download list and the signing CNPJ for every header built
            // from scratch. The stored-receipt branch never reads it.
            Empresa objEmpresa = new Empresa();
            objEmpresa.cod_emp = iEmpresa;
            objEmpresa.fk_adm_cli = iFkAdmCli;
            List<Empresa> listaEmpresa = EmpresaFacade.Instance.ListEmpresa(objEmpresa);


            // Every matching header is handled in list order. An empty result writes nothing and
            // leaves both ref arguments unchanged.
            List<GNFE_NF_Header> colecao = GNFE_NF_HeaderFacade.Instance.ListGNFE_NF_Header(objGNFE_NF_HeaderFiltro);
            if (colecao.Count > 0)
            {
                foreach (GNFE_NF_Header header in colecao)
                {
                    bISSQN = false;
                    // A new instance is created per header and is used only to compute the check
                    // digit of the access key.
                    UnitxtTOxmlClass classe = new UnitxtTOxmlClass();
                    // The 43-digit key body is built as: the first two characters of
                    // cod_municio_uf, the emission year and month as yyMM, the first 14 characters
                    // of the emitter CNPJ after removing dots, hyphens and slashes, "55", the
                    // series padded to 3 digits, the number padded to 9, "1", and the number again
                    // padded to 8. Example: series 1 and number 123 give "001", "000000123", "1",
                    // "00000123". The padding only widens a value, so a number wider than its
                    // pattern is written in full. Series and number pass through int.Parse, so
                    // non-numeric text throws FormatException.
                    string sChaveAcesso = header.cod_municio_uf.Substring(0, 2) + header.data_emissao.ToString("yyMM") + header.cnpj_emitente.Replace(".", "").
                        Replace("-", "").Replace("/", "").Substring(0, 14) + "55" + int.Parse(header.numr_serie.ToString()).ToString("000") + int.Parse(header.numr_nf.ToString()).
                        ToString("000000000") + "1" + int.Parse(header.numr_nf.ToString()).ToString("00000000");
                    // The check digit is appended after the 43 digits, so sChaveAcesso +
                    // sDigito is the full 44-character key used as the Id and as file names.
                    int iDV = classe.GerarDigito(sChaveAcesso);
                    // The text form is used for the Id and file names; the integer iDV goes into
                    // cDV. All three therefore carry the same digit.
                    string sDigito = iDV.ToString();
                    // When a stored receipt text exists, that text is written out as-is and none
                    // of the build branch runs for this header, including the signing and protocol
                    // steps.
                    if (header.conteudo_xml_recibo != string.Empty)
                    {
                        XmlDocument docXML = new XmlDocument();
                        // With a null resolver, loading does not fetch external DTDs or entities
                        // referenced by the stored text.
                        docXML.XmlResolver = null;
                        // Every ampersand becomes &amp; before parsing, so a bare ampersand in the
                        // stored text does not make LoadXml fail. An XML declaration that sits
                        // directly before a protNFe element is removed, because a declaration
                        // anywhere but the very start of the text is rejected by LoadXml.
                        docXML.LoadXml(header.conteudo_xml_recibo.Replace("&", "&amp;").
                            Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?><protNFe", "<protNFe"));
                        try
                        {
                            // The output folder is created on demand, so a missing folder does not
                            // make the save fail. The same check is repeated in the build branch.
                            if (!Directory.Exists(sCaminhoGravarXML))
                            {
                                Directory.CreateDirectory(sCaminhoGravarXML);
                            }
                            // The file name is the folder, a backslash, the 44-character key
                            // (sChaveAcesso plus sDigito) and the ExtXmlRet.ProcNFe suffix. A
                            // second header with the same key overwrites the earlier file.
                            sArquivoGerado = sCaminhoGravarXML + @"\" + sChaveAcesso + sDigito + ExtXmlRet.ProcNFe;
                            using (XmlTextWriter writer = new XmlTextWriter(sArquivoGerado, Encoding.UTF8))
                            {
                                // Formatting.None keeps the writer from adding indentation or line
                                // breaks to the saved document.
                                writer.Formatting = Formatting.None;
                                docXML.Save(writer);
                            }
                            // The counter rises only after the file has been saved and the writer
                            // closed by the using block.
                            iArquivosGerados++;
                        }
                        catch (Exception ex)
                        {
                            // The new exception keeps only the inner message. Files written for
                            // earlier headers stay on disk, and the counter still reflects them.
                            throw new Exception("Erro ao gerar o arquivo! Detalhe: " + ex.Message);
                        }
                    }
                    else
                    {
                        // The document is assembled as raw text; free-text values are escaped
                        // one by one.
                        StringBuilder XMLValues = new StringBuilder();
                        // Element names are written without a prefix, so every element appended
                        // below falls under the default namespace declared on this root.
                        XMLValues.Append(@"<NFe xmlns=""http://www.portalfiscal.inf.br/nfe"">");
                        // The Id is "NFe" followed by the 44-character key, and versao is fixed at
                        // 3.10. The space before the closing bracket is allowed by XML.
                        XMLValues.Append(@"<infNFe versao=""3.10"" Id=""NFe" + sChaveAcesso + sDigito + @""" >");
                        XMLValues.Append("<ide>");
                        // This takes the same two characters as the start of the access key, so
                        // cUF and the key agree.
                        XMLValues.Append("<cUF>" + header.cod_municio_uf.Substring(0, 2) + "</cUF>");
                        // cNF pads the raw number text to 8 digits, so number 123 gives
                        // "00000123". That matches the last 8 digits of the key for plain numeric
                        // numbers.
                        XMLValues.Append("<cNF>" + header.numr_nf.ToString().PadLeft(8, '0') + "</cNF>");
                        // Only lower-case ç and ã are replaced before escaping; every other
                        // accented character passes through TextoXml unchanged.
                        XMLValues.Append("<natOp>" + TextoXml(header.natureza_operacao.Replace("ç", "c").Replace("ã", "a")) + "</natOp>");
                        // indPag, serie, nNF, tpNF, idDest and indPres are copied from the header
                        // as text, with no padding or checks.
                        XMLValues.Append("<indPag>" + header.indPag + "</indPag>");
                        XMLValues.Append("<mod>55</mod>");
                        XMLValues.Append("<serie>" + header.numr_serie + "</serie>");
                        XMLValues.Append("<nNF>" + header.numr_nf + "</nNF>");
                        // The pattern gives local date and time plus the UTC offset, for example
                        // 2016-03-05T14:30:00-03:00. The T is not a format specifier, so it is
                        // written literally.
                        XMLValues.Append("<dhEmi>" + header.data_emissao.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</dhEmi>");
                        try
                        {
                            // DateTime.MinValue marks a header without an exit date, and then
                            // dhSaiEnt is left out. Any exception thrown while formatting is
                            // swallowed, which also leaves the element out.
                            if (header.data_saida != DateTime.MinValue)
                            {
                                XMLValues.Append("<dhSaiEnt>" + header.data_saida.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</dhSaiEnt>");
                            }
                        }
                        catch
                        {
                        }
                        XMLValues.Append("<tpNF>" + header.tp_nf + "</tpNF>");
                        XMLValues.Append("<idDest>" + header.idDest + "</idDest>");
                        XMLValues.Append("<cMunFG>" + header.cod_cidade_ibge.ToString() + "</cMunFG>");
                        // Only an exact, case-sensitive "R" in the company layout gives tpImp 1.
                        // Any other value, including lower-case r, gives 2.
                        XMLValues.Append("<tpImp>" + ((listaEmpresa[0].layout_danfe.Equals("R")) ? "1" : "2") + "</tpImp>");
                        // tpEmis is fixed at 1, the same value placed inside the access key, so
                        // key and field stay consistent.
                        XMLValues.Append("<tpEmis>1</tpEmis>");
                        XMLValues.Append("<cDV>" + iDV + "</cDV>");
                        // The environment code comes from the company record, so every invoice of
                        // one run goes to the same environment.
                        XMLValues.Append("<tpAmb>" + listaEmpresa[0].tipo_ambiente_nfe.ToString() + "</tpAmb>");
                        // finNFE drives several later choices. "1" adds coupon references and
                        // duplicates, "2" adds one referenced invoice key, and "4" adds the keys
                        // listed on the header.
                        XMLValues.Append("<finNFe>" + header.finNFE + "</finNFe>");
                        // "S" in either case marks a final consumer, as in the later checks.
                        XMLValues.Append("<indFinal>" + ((header.consumidor_final.ToUpper().Equals("S")) ? "1" : "0") + "</indFinal>");
                        XMLValues.Append("<indPres>" + header.indPres + "</indPres>");
                        // procEmi and verProc are constants for every invoice built here.
                        XMLValues.Append("<procEmi>0</procEmi>");
                        XMLValues.Append("<verProc>NFE MODULOS</verProc>");
                        // For finNFE "1", each coupon row found for the same company, number,
                        // series and client becomes its own NFref holding a refECF. When no coupon
                        // rows are found, no NFref is written from this source.
                        if (header.finNFE.Equals("1"))
                        {
                            GNFE_NF_Cupom cupomFiltro = new GNFE_NF_Cupom();
                            cupomFiltro.cod_empresa = header.cod_empresa;
                            // The invoice number reaches the int filter field by parsing its text,
                            // so a non-numeric value throws FormatException.
                            cupomFiltro.numr_nf = int.Parse(header.numr_nf.ToString());
                            cupomFiltro.numr_serie = header.numr_serie;
                            cupomFiltro.fk_adm_cli = iFkAdmCli;
                            List<GNFE_NF_Cupom> cupomCollection = GNFE_NF_CupomFacade.Instance.ListGNFE_NF_Cupom(cupomFiltro);
                            if (cupomCollection.Count > 0)
                            {
                                foreach (GNFE_NF_Cupom cupom in cupomCollection)
                                {
                                    XMLValues.Append("<NFref>");
                                    XMLValues.Append("<refECF>");
                                    XMLValues.Append("<mod>" + cupom.mod_doc_fiscal + "</mod>");
                                    XMLValues.Append("<nECF>" + cupom.numr_ecf + "</nECF>");
                                    XMLValues.Append("<nCOO>" + cupom.numr_coo + "</nCOO>");
                                    XMLValues.Append("</refECF>");
                                    XMLValues.Append("</NFref>");
                                }
                            }
                        }
                        // For finNFE "2", the referenced invoice is looked up with the series
                        // passed in by the caller, not this header's series. The first result's
                        // key is used; when none is found, no NFref is written.
                        if (header.finNFE.Equals("2"))
                        {
                            // The referenced number comes from nf_referenciada, while the series
                            // comes from the sSerieNF argument and the company and client from
                            // this header.
                            GNFE_NF_Header nf = new GNFE_NF_Header();
                            nf.numr_nf = header.nf_referenciada;
                            nf.numr_serie = sSerieNF;
                            nf.cod_empresa = header.cod_empresa;
                            nf.fk_adm_cli = iFkAdmCli;
                            List<GNFE_NF_Header> nfCollection = GNFE_NF_HeaderFacade.Instance.ListGNFE_NF_Header(nf);
                            if (nfCollection.Count > 0)
                            {
                                XMLValues.Append("<NFref>");
                                XMLValues.Append("<refNFe>" + nfCollection[0].chave_acesso + "</refNFe>");
                                XMLValues.Append("</NFref>");
                            }
                        }
                        else if (header.finNFE.Equals("4"))
                        {
                            // The list is split on commas without trimming, so spaces around a key
                            // are kept inside refNFe. For example "k1,k2" gives two NFref
                            // elements. An empty string splits into one empty item, which gives a
                            // single empty refNFe.
                            string[] referenciasNotas = header.chave_acesso_nf_ref.Split(',');
                            foreach (string sChave in referenciasNotas)
                            {
                                XMLValues.Append("<NFref>");
                                XMLValues.Append("<refNFe>" + sChave + "</refNFe>");
                                XMLValues.Append("</NFref>");
                            }
                        }
                        // The lines are read here only to collect export references for the ide
                        // block. They are read again further down to build the det items.
                        GNFE_NF_Lines linesFiltro = new GNFE_NF_Lines();
                        linesFiltro.cod_empresa = header.cod_empresa;
                        linesFiltro.numr_nf = int.Parse(header.numr_nf.ToString());
                        linesFiltro.numr_serie = header.numr_serie;
                        linesFiltro.fk_adm_cli = iFkAdmCli;
                        List<GNFE_NF_Lines> linesCollection = GNFE_NF_LinesFacade.Instance.ListGNFE_NF_Lines(linesFiltro);
                        // Keys already written are tracked here, so several lines sharing one
                        // export key produce a single NFref.
                        List<string> listaChavesInformadas = new List<string>();
                        if (linesCollection.Count > 0)
                        {
                            for (int iLoop = 0; iLoop < linesCollection.Count; iLoop++)
                            {
                                // A line adds a reference only when its CFOP starts with 7, its
                                // trimmed export key is not blank, the key is not "0", and the
                                // trimmed key has not been written yet. Example: three lines with
                                // CFOP 7101 and the same key give one NFref, and a CFOP 5102 line
                                // is skipped.
                                if (linesCollection[iLoop].cod_cfop.StartsWith("7") && !string.IsNullOrEmpty(linesCollection[iLoop].exportacao_chave_acesso.Trim())
                                    && linesCollection[iLoop].exportacao_chave_acesso != "0" && !listaChavesInformadas.Contains(linesCollection[iLoop].exportacao_chave_acesso.Trim()))
                                {
                                    XMLValues.Append("<NFref>");
                                    XMLValues.Append("<refNFe>" + linesCollection[iLoop].exportacao_chave_acesso.Trim() + "</refNFe>");
                                    XMLValues.Append("</NFref>");
                                    // The trimmed form is stored, matching the form used in the
                                    // Contains test above.
                                    listaChavesInformadas.Add(linesCollection[iLoop].exportacao_chave_acesso.Trim());
                                }
                            }
                        }

                        // Every NFref element from the coupon, finNFE and export sources is
                        // written before ide is closed, in that order.
                        XMLValues.Append("</ide>");
                        XMLValues.Append("<emit>");
                        // Dots, hyphens and slashes are removed, so "11.222.333/0001-44" becomes
                        // "11222333000144". Unlike the key, the result is not cut to 14
                        // characters.
                        XMLValues.Append("<CNPJ>" + header.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                        XMLValues.Append("<xNome>" + TextoXml(header.nome_razao_emitente) + "</xNome>");
                        XMLValues.Append("<xFant>" + TextoXml(header.nome_fantasia_emitente) + "</xFant>");
                        XMLValues.Append("<enderEmit>");
                        XMLValues.Append("<xLgr>" + TextoXml(header.logradouro_emitente) + "</xLgr>");
                        XMLValues.Append("<nro>" + TextoXml(header.numero_emitente) + "</nro>");
                        XMLValues.Append("<xBairro>" + TextoXml(header.bairro_emitente) + "</xBairro>");
                        XMLValues.Append("<cMun>" + header.ibge_municipio_emitente + "</cMun>");
                        XMLValues.Append("<xMun>" + TextoXml(header.nome_cida_emitente) + "</xMun>");
                        XMLValues.Append("<UF>" + header.uf_emitente + "</UF>");
                        XMLValues.Append("<CEP>" + header.cep_emitente + "</CEP>");
                        XMLValues.Append("<cPais>1058</cPais>");
                        XMLValues.Append("<xPais>BRASIL</xPais>");
                        // An empty phone number is written as "." so the fone element is never
                        // empty.
                        XMLValues.Append("<fone>" + ((header.telefone_emitente.ToString() != string.Empty) ? header.telefone_emitente : ".") + "</fone>");
                        XMLValues.Append("</enderEmit>");
                        // An empty state registration is written as ISENTO.
                        XMLValues.Append("<IE>" + ((header.inscr_est_emitente != string.Empty) ? header.inscr_est_emitente : "ISENTO") + "</IE>");

                        // IEST appears only when the header has a substitute-taxpayer
                        // registration.
                        if (header.iesubtribut != string.Empty)
                        {
                            XMLValues.Append("<IEST>" + header.iesubtribut + "</IEST>");
                        }

                        // A CRT stored on the header takes priority. Otherwise it comes from the
                        // company flags: simples "S" without the excess flag gives 1, excess flag
                        // "S" gives 2 whatever simples holds, and anything else gives 3. For
                        // example simples N with excess N gives 3.
                        if (header.crt != null && header.crt != string.Empty)
                        {
                            XMLValues.Append("<CRT>" + header.crt + "</CRT>");
                        }
                        else
                        {
                            XMLValues.Append("<CRT>" + ((listaEmpresa[0].simples == "S" && listaEmpresa[0].simples_exced_fat != "S") ? "1" :
                                (listaEmpresa[0].simples_exced_fat == "S") ? "2" : "3") + "</CRT>");
                        }

                        XMLValues.Append("</emit>");
                        XMLValues.Append("<dest>");
                        // The recipient is identified by CNPJ first, then CPF. If neither is
                        // present and the city name is EXTERIOR in any case, idEstrangeiro is
                        // written using inscr_est_destinatario. Otherwise no identifier element is
                        // written. The CNPJ and CPF are written as stored, without the punctuation
                        // stripping used for the emitter.
                        if (header.cnpj_destinatario != null && !header.cnpj_destinatario.Equals(string.Empty))
                        {
                            XMLValues.Append("<CNPJ>" + header.cnpj_destinatario + "</CNPJ>");
                        }
                        else
                        {
                            if (header.cpf_destinatario != null && !header.cpf_destinatario.Equals(string.Empty))
                            {
                                XMLValues.Append("<CPF>" + header.cpf_destinatario + "</CPF>");
                            }
                            else if (header.nome_cida_destinatario.ToUpper() == "EXTERIOR")
                            {
                                XMLValues.Append("<idEstrangeiro>" + header.inscr_est_destinatario + "</idEstrangeiro>");
                            }
                        }
                        // Only upper-case Ú is replaced before escaping.
                        XMLValues.Append("<xNome>" + TextoXml(header.nome_razao_destinatario.ToString().Replace("Ú", "U")) + "</xNome>");
                        XMLValues.Append("<enderDest>");
                        XMLValues.Append("<xLgr>" + TextoXml(header.logradouro_destinatario) + "</xLgr>");
                        XMLValues.Append("<nro>" + TextoXml(header.numero_destinatario) + "</nro>");
                        // A foreign recipient, whose city name is EXTERIOR in any case, gets the
                        // fixed text EX for both neighbourhood and UF instead of the header
                        // values.
                        if (header.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                        {
                            XMLValues.Append("<xBairro>" + TextoXml(header.bairro_destinatario) + "</xBairro>");
                        }
                        else
                        {
                            XMLValues.Append("<xBairro>EX</xBairro>");
                        }
                        // cMun and CEP are copied even for foreign recipients; only xBairro and UF
                        // are replaced.
                        XMLValues.Append("<cMun>" + header.ibge_municipio_destinatario + "</cMun>");
                        XMLValues.Append("<xMun>" + TextoXml(header.nome_cida_destinatario) + "</xMun>");
                        if (header.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                        {
                            XMLValues.Append("<UF>" + header.uf_destinatario + "</UF>");
                        }
                        else
                        {
                            XMLValues.Append("<UF>EX</UF>");
                        }
                        XMLValues.Append("<CEP>" + header.cep_destinatario + "</CEP>");
                        // The recipient country code is read from the header field
                        // cod_pais_emitenmte, while the emitter's own country above is fixed at
                        // 1058 BRASIL.
                        XMLValues.Append("<cPais>" + header.cod_pais_emitenmte + "</cPais>");
                        XMLValues.Append("<xPais>" + TextoXml(header.nome_pais_destinatario) + "</xPais>");
                        // As for the emitter, an empty recipient phone is written as ".".
                        XMLValues.Append("<fone>" + ((header.telefone_destinatario.ToString() != string.Empty) ? header.telefone_destinatario : ".") + "</fone>");
                        XMLValues.Append("</enderDest>");
                        XMLValues.Append("<indIEDest>" + header.indIEDest + "</indIEDest>");
                        // IE is added only for a domestic recipient whose indIEDest is "1" or "9"
                        // and whose registration text is not empty. Any other indicator leaves IE
                        // out.
                        if (header.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                        {
                            if (header.indIEDest == "1" || header.indIEDest == "9")
                            {
                                if (header.inscr_est_destinatario.ToString() != string.Empty)
                                {
                                    XMLValues.Append("<IE>" + ((header.inscr_est_destinatario.ToString() != string.Empty) ? header.inscr_est_destinatario.ToString() : "ISENTO") + "</IE>");
                                }
                            }
                        }
                        // ISUF is written only when a SUFRAMA registration is present.
                        if (header.inscricao_suframa != null && header.inscricao_suframa != string.Empty)
                        {
                            XMLValues.Append("<ISUF>" + header.inscricao_suframa + "</ISUF>");
                        }

                        XMLValues.Append("</dest>");

                        // When the company lists authorised CPF or CNPJ numbers, they all go
                        // inside one autXML element. An entry exactly 11 characters long becomes
                        // CPF, and any other length becomes CNPJ. Entries are not trimmed, so a
                        // leading space changes the length. For example
                        // "12345678901,11222333000144" gives a CPF and then a CNPJ.
                        if (!string.IsNullOrEmpty(listaEmpresa[0].cpf_cnpj_download_xml))
                        {
                            XMLValues.Append("<autXML>");
                            foreach (string sCNPJCPF in listaEmpresa[0].cpf_cnpj_download_xml.Split(','))
                            {
                                if (sCNPJCPF.Length == 11)
                                {
                                    XMLValues.Append("<CPF>" + sCNPJCPF + "</CPF>");
                                }
                                else
                                {
                                    XMLValues.Append("<CNPJ>" + sCNPJCPF + "</CNPJ>");
                                }
                            }
                            XMLValues.Append("</autXML>");
                        }

                        // The lines are read again with the same keys. Everything from the items
                        // down to saving the file sits inside the Count check below, so an invoice
                        // with no lines produces no file and does not raise the counter.
                        linesFiltro = new GNFE_NF_Lines();
                        linesFiltro.cod_empresa = header.cod_empresa;
                        linesFiltro.numr_nf = int.Parse(header.numr_nf.ToString());
                        linesFiltro.numr_serie = header.numr_serie;
                        linesFiltro.fk_adm_cli = iFkAdmCli;
                        linesCollection = GNFE_NF_LinesFacade.Instance.ListGNFE_NF_Lines(linesFiltro);
                        if (linesCollection.Count > 0)
                        {



                            for (int iLoop = 0; iLoop < linesCollection.Count; iLoop++)
                            {
                                // nItem is the 1-based position in the list, while the line's own
                                // item field is what keys the ICMS, IPI, PIS and COFINS lookups.
                                XMLValues.Append("<det nItem=\"" + (iLoop + 1).ToString() + "\">");
                                XMLValues.Append("<prod>");
                                // Without a product code, cProd falls back to the description, cut
                                // to its first 60 characters when longer. A 75-character
                                // description therefore gives its first 60. The chosen text is
                                // escaped.
                                XMLValues.Append("<cProd>" + TextoXml((linesCollection[iLoop].cod_produto != string.Empty) ? linesCollection[iLoop].cod_produto
                                    : (linesCollection[iLoop].dsc_produto.Length <= 60)
                                        ? linesCollection[iLoop].dsc_produto
                                        : linesCollection[iLoop].dsc_produto.Substring(0, 60)) + "</cProd>");
                                // A real EAN is written only when the company flag is "S" and the
                                // line has one. Every other case writes the empty cEAN element,
                                // and cEANTrib is written empty for every item.
                                if (listaEmpresa[0].envia_cean_xml == "S")
                                {
                                    if (linesCollection[iLoop].cean != string.Empty && linesCollection[iLoop].cean != null)
                                    {
                                        XMLValues.Append("<cEAN>" + linesCollection[iLoop].cean + "</cEAN>");
                                    }
                                    else
                                    {
                                        XMLValues.Append("<cEAN/>");
                                    }
                                }
                                else
                                {
                                    XMLValues.Append("<cEAN/>");
                                }
                                // The description is trimmed, each hyphen becomes a space, and the
                                // text is escaped, so "ABC-123" is written as "ABC 123". Unlike
                                // cProd, it is not cut to a length.
                                XMLValues.Append("<xProd>" + TextoXml(linesCollection[iLoop].dsc_produto.ToString().Trim().
                                    Replace("-", " ")) + "</xProd>");
                                // An empty NCM is written as 99.
                                XMLValues.Append("<NCM>" + ((linesCollection[iLoop].cod_ncm != string.Empty) ? linesCollection[iLoop].cod_ncm : "99") + "</NCM>");

                                // Only the first ICMS row found for this invoice item is used,
                                // both for CEST and for the ICMS group below.
                                GNFE_NF_Icms icmsFiltro = new GNFE_NF_Icms();
                                icmsFiltro.cod_empresa = header.cod_empresa;
                                icmsFiltro.numr_nf = int.Parse(header.numr_nf.ToString());
                                icmsFiltro.item = linesCollection[iLoop].item;
                                icmsFiltro.numr_serie = header.numr_serie;
                                icmsFiltro.fk_adm_cli = iFkAdmCli;
                                // A line without an ICMS row writes no CEST and no ICMS group.
                                List<GNFE_NF_Icms> icmsCollection = GNFE_NF_IcmsFacade.Instance.ListGNFE_NF_Icms(icmsFiltro);

                                // CEST is written for CST 10, 30, 60, 70, 90 and CSOSN 201, 202,
                                // 203 and 500, and for CSOSN 900 only when vICMSST is above zero.
                                // It sits between NCM and CFOP.
                                if (icmsCollection.Count > 0 && (icmsCollection[0].cst == "10" || icmsCollection[0].cst == "30" || icmsCollection[0].cst == "60" || icmsCollection[0].cst == "70" ||
                                    icmsCollection[0].cst == "90" || icmsCollection[0].cst == "201" || icmsCollection[0].cst == "202" || icmsCollection[0].cst == "203" ||
                                    icmsCollection[0].cst == "500" || (icmsCollection[0].cst == "900" && icmsCollection[0].vICMSST > 0)))
                                {
                                    XMLValues.Append("<CEST>" + icmsCollection[0].cest + "</CEST>");
                                }
                                XMLValues.Append("<CFOP>" + linesCollection[iLoop].cod_cfop + "</CFOP>");
                                // An empty unit is written as COM, both here and for uTrib.
                                XMLValues.Append("<uCom>" + ((linesCollection[iLoop].cod_unidade_medida != string.Empty) ?
                                    linesCollection[iLoop].cod_unidade_medida : "COM") + "</uCom>");
                                // Quantities use four decimals. Replacing the comma makes the
                                // output use a point under cultures whose decimal separator is a
                                // comma: 2.5 under pt-BR formats as "2,5000" and is written as
                                // "2.5000".
                                XMLValues.Append("<qCom>" + linesCollection[iLoop].qtde.ToString("0.0000").Replace(",", ".") + "</qCom>");
                                // A company setting above 2 sets the number of unit-price
                                // decimals. With 6, the pattern is "0.000000" and 12.3456789 is
                                // written as 12.345679. A setting of 2 or less still gives four
                                // decimals. The same rule is used for vUnTrib.
                                if (listaEmpresa[0].casas_decimais > 2)
                                {
                                    XMLValues.Append("<vUnCom>" + linesCollection[iLoop].vlr_unitario.
                                        ToString("0." + new string('0', listaEmpresa[0].casas_decimais)).Replace(",", ".") + "</vUnCom>");
                                }
                                else
                                {
                                    XMLValues.Append("<vUnCom>" + linesCollection[iLoop].vlr_unitario.ToString("0.0000").Replace(",", ".") + "</vUnCom>");
                                }
                                // Money values are rounded to two decimals through
                                // ToString("0.00"), with the comma swapped for a point as above.
                                XMLValues.Append("<vProd>" + linesCollection[iLoop].total_produto.ToString("0.00").Replace(",", ".") + "</vProd>");
                                XMLValues.Append("<cEANTrib/>");
                                XMLValues.Append("<uTrib>" + ((linesCollection[iLoop].cod_unidade_medida != string.Empty) ?
                                    linesCollection[iLoop].cod_unidade_medida : "COM") + "</uTrib>");
                                XMLValues.Append("<qTrib>" + linesCollection[iLoop].qtde.ToString("0.0000").Replace(",", ".") + "</qTrib>");
                                if (listaEmpresa[0].casas_decimais > 2)
                                {
                                    XMLValues.Append("<vUnTrib>" + linesCollection[iLoop].vlr_unitario.ToString("0." + new string('0', listaEmpresa[0].casas_decimais)).Replace(",", ".") + "</vUnTrib>");
                                }
                                else
                                {
                                    XMLValues.Append("<vUnTrib>" + linesCollection[iLoop].vlr_unitario.ToString("0.0000").Replace(",", ".") + "</vUnTrib>");
                                }
                                // Freight, insurance, discount and other charges appear on an item
                                // only when their value is above zero.
                                if (linesCollection[iLoop].vFrete > 0)
                                {
                                    XMLValues.Append("<vFrete>" + linesCollection[iLoop].vFrete.ToString("0.00").Replace(",", ".") + "</vFrete>");
                                }
                                if (linesCollection[iLoop].vSeguro > 0)
                                {
                                    XMLValues.Append("<vSeg>" + linesCollection[iLoop].vSeguro.ToString("0.00").Replace(",", ".") + "</vSeg>");
                                }
                                if (linesCollection[iLoop].desconto > 0)
                                {
                                    XMLValues.Append("<vDesc>" + linesCollection[iLoop].desconto.ToString("0.00").Replace(",", ".") + "</vDesc>");
                                }
                                if (linesCollection[iLoop].vDespAcessorias > 0)
                                {
                                    XMLValues.Append("<vOutro>" + linesCollection[iLoop].vDespAcessorias.ToString("0.00").Replace(",", ".") + "</vOutro>");
                                }
                                // indTot is 0 when the CFOP record's nao_soma_em_produtos is "S"
                                // in any case. It is 1 when no CFOP record is found, when the flag
                                // is anything else, or when the lookup throws.
                                try
                                {
                                    CFOP cfopFiltro = new CFOP();
                                    cfopFiltro.cod_cfop = linesCollection[iLoop].cod_cfop;
                                    cfopFiltro.fk_adm_cli = iFkAdmCli;
                                    List<CFOP> cfopCollection = CFOPFacade.Instance.ListCFOP(cfopFiltro);
                                    if (cfopCollection.Count > 0)
                                    {
                                        XMLValues.Append("<indTot>" + ((cfopCollection[0].nao_soma_em_produtos.ToUpper().Equals("S")) ? "0" : "1") + "</indTot>");
                                    }
                                    else
                                    {
                                        XMLValues.Append("<indTot>1</indTot>");
                                    }
                                }
                                catch
                                {
                                    XMLValues.Append("<indTot>1</indTot>");
                                }

                                // The import group is added only for a declaration number that is
                                // not null, not empty and not "0". Each line produces one DI with
                                // exactly one adi entry.
                                if (linesCollection[iLoop].nr_di != null && linesCollection[iLoop].nr_di != string.Empty && linesCollection[iLoop].nr_di != "0")
                                {
                                    XMLValues.Append("<DI>");
                                    XMLValues.Append("<nDI>" + linesCollection[iLoop].nr_di + "</nDI>");
                                    // The declaration date passes through text and DateTime.Parse,
                                    // so it depends on the current culture being able to read its
                                    // own output.
                                    XMLValues.Append("<dDI>" + DateTime.Parse(linesCollection[iLoop].data_di.ToString()).ToString("yyyy-MM-dd") + "</dDI>");
                                    XMLValues.Append("<xLocDesemb>" + TextoXml(linesCollection[iLoop].xLocDesemb) + "</xLocDesemb>");
                                    XMLValues.Append("<UFDesemb>" + linesCollection[iLoop].UFDesemb + "</UFDesemb>");
                                    XMLValues.Append("<dDesemb>" + linesCollection[iLoop].dDesemb.ToString("yyyy-MM-dd") + "</dDesemb>");
                                    XMLValues.Append("<tpViaTransp>" + linesCollection[iLoop].tpViaTransp + "</tpViaTransp>");
                                    XMLValues.Append("<vAFRMM>" + linesCollection[iLoop].vAFRMM.ToString("0.00").Replace(",", ".") + "</vAFRMM>");
                                    XMLValues.Append("<tpIntermedio>" + linesCollection[iLoop].tpIntermedio + "</tpIntermedio>");
                                    XMLValues.Append("<CNPJ>" + linesCollection[iLoop].cnpj_adquirente + "</CNPJ>");
                                    XMLValues.Append("<UFTerceiro>" + linesCollection[iLoop].uf_adquirente + "</UFTerceiro>");
                                    XMLValues.Append("<cExportador>" + linesCollection[iLoop].cExportador + "</cExportador>");
                                    XMLValues.Append("<adi>");
                                    XMLValues.Append("<nAdicao>" + linesCollection[iLoop].nAdicao + "</nAdicao>");
                                    XMLValues.Append("<nSeqAdic>" + linesCollection[iLoop].nSeqAdic.ToString() + "</nSeqAdic>");
                                    XMLValues.Append("<cFabricante>" + linesCollection[iLoop].cFabricante + "</cFabricante>");
                                    XMLValues.Append("</adi>");
                                    XMLValues.Append("</DI>");
                                }

                                // A fuel code adds the comb group, and the consuming state is
                                // always taken from the emitter's UF.
                                if (linesCollection[iLoop].cod_prod_anp != string.Empty)
                                {
                                    XMLValues.Append("<comb>");
                                    XMLValues.Append("<cProdANP>" + linesCollection[iLoop].cod_prod_anp + "</cProdANP>");
                                    XMLValues.Append("<UFCons>" + header.uf_emitente + "</UFCons>");
                                    XMLValues.Append("</comb>");
                                }
                                // A non-empty order reference adds both xPed and nItemPed to the
                                // item.
                                if (linesCollection[iLoop].xPed != string.Empty)
                                {
                                    XMLValues.Append("<xPed>" + TextoXml(linesCollection[iLoop].xPed) + "</xPed>");
                                    XMLValues.Append("<nItemPed>" + linesCollection[iLoop].nItemPed.ToString() + "</nItemPed>");
                                }



                                XMLValues.Append("</prod>");
                                XMLValues.Append("<imposto>");
                                // The per-item approximate tax total appears only when the header
                                // marks a final consumer ("S" in any case).
                                if (header.consumidor_final.ToUpper().Equals("S"))
                                {
                                    XMLValues.Append("<vTotTrib>" + ((linesCollection[iLoop].vlr_tot_impostos.ToString() != string.Empty)
                                                        ? linesCollection[iLoop].vlr_tot_impostos.ToString("0.00").Replace(",", ".")
                                                        : "0.00") + "</vTotTrib>");
                                }

                                // The first ICMS row's cst text chooses exactly one group shape. A
                                // value that matches no branch below, or a missing ICMS row,
                                // leaves the item without an ICMS element.
                                if (icmsCollection.Count > 0)
                                {
                                    // For CST 00, modBC is fixed at 3 and the base comes from
                                    // base_icms. The other shapes read vBC instead.
                                    if (icmsCollection[0].cst == "00")
                                    {
                                        XMLValues.Append("<ICMS>");
                                        XMLValues.Append("<ICMS00>");
                                        XMLValues.Append("<orig>" + icmsCollection[0].orig + "</orig>");
                                        XMLValues.Append("<CST>" + icmsCollection[0].cst.ToString() + "</CST>");
                                        XMLValues.Append("<modBC>3</modBC>");
                                        XMLValues.Append("<vBC>" + ((icmsCollection[0].base_icms.ToString() != string.Empty) ?
                                            icmsCollection[0].base_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                        XMLValues.Append("<pICMS>" + ((icmsCollection[0].percentual_icms.ToString() != string.Empty) ?
                                                                      icmsCollection[0].percentual_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</pICMS>");
                                        XMLValues.Append("<vICMS>" + icmsCollection[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        XMLValues.Append("</ICMS00>");
                                        XMLValues.Append("</ICMS>");
                                    }
                                    else if (icmsCollection[0].cst == "10")
                                    {
                                        // CST 10 writes the normal ICMS part, built from
                                        // base_icms, followed by the full substitution part. Every
                                        // field is written even when it is zero.
                                        XMLValues.Append("<ICMS>");
                                        XMLValues.Append("<ICMS10>");
                                        XMLValues.Append("<orig>" + icmsCollection[0].orig + "</orig>");
                                        XMLValues.Append("<CST>" + icmsCollection[0].cst.ToString() + "</CST>");
                                        XMLValues.Append("<modBC>" + icmsCollection[0].modBC + "</modBC>");
                                        XMLValues.Append("<vBC>" + ((icmsCollection[0].base_icms.ToString() != string.Empty) ?
                                            icmsCollection[0].base_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                        XMLValues.Append("<pICMS>" + icmsCollection[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                        XMLValues.Append("<vICMS>" + icmsCollection[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        XMLValues.Append("<modBCST>" + icmsCollection[0].modBCST.ToString() + "</modBCST>");
                                        XMLValues.Append("<pMVAST>" + icmsCollection[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                        XMLValues.Append("<vBCST>" + ((icmsCollection[0].vBCST.ToString() != string.Empty) ?
                                            icmsCollection[0].vBCST.ToString("0.00").Replace(",", ".") : "0.00") + "</vBCST>");
                                        XMLValues.Append("<pICMSST>" + icmsCollection[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                        XMLValues.Append("<vICMSST>" + icmsCollection[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                        XMLValues.Append("</ICMS10>");
                                        XMLValues.Append("</ICMS>");
                                    }
                                    else if (icmsCollection[0].cst == "20")
                                    {
                                        // CST 20 uses the reduced base (pRedBC and vBC). The
                                        // desoneration value and its reason are added only when
                                        // vICMSDeson is above zero.
                                        XMLValues.Append("<ICMS>");
                                        XMLValues.Append("<ICMS20>");
                                        XMLValues.Append("<orig>" + icmsCollection[0].orig + "</orig>");
                                        XMLValues.Append("<CST>" + icmsCollection[0].cst.ToString() + "</CST>");
                                        XMLValues.Append("<modBC>" + icmsCollection[0].modBC + "</modBC>");
                                        XMLValues.Append("<pRedBC>" + icmsCollection[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                        XMLValues.Append("<vBC>" + ((icmsCollection[0].vBC.ToString() != string.Empty) ?
                                            icmsCollection[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                        XMLValues.Append("<pICMS>" + icmsCollection[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                        XMLValues.Append("<vICMS>" + icmsCollection[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        if (icmsCollection[0].vICMSDeson > 0)
                                        {
                                            XMLValues.Append("<vICMSDeson>" + icmsCollection[0].vICMSDeson.ToString("0.00").Replace(",", ".") + "</vICMSDeson>");
                                            XMLValues.Append("<motDesICMS>" + icmsCollection[0].motDesICMS + "</motDesICMS>");
                                        }
                                        XMLValues.Append("</ICMS20>");
                                        XMLValues.Append("</ICMS>");
                                    }
                                    else if (icmsCollection[0].cst == "30")
                                    {
                                        // CST 30 has only substitution fields, plus the optional
                                        // desoneration pair under the same above-zero rule.
                                        XMLValues.Append("<ICMS>");
                                        XMLValues.Append("<ICMS30>");
                                        XMLValues.Append("<orig>" + icmsCollection[0].orig + "</orig>");
                                        XMLValues.Append("<CST>" + icmsCollection[0].cst.ToString() + "</CST>");
                                        XMLValues.Append("<modBCST>" + icmsCollection[0].modBCST.ToString() + "</modBCST>");
                                        XMLValues.Append("<pMVAST>" + icmsCollection[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                        XMLValues.Append("<pRedBCST>" + icmsCollection[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                        XMLValues.Append("<vBCST>" + ((icmsCollection[0].vBCST.ToString() != string.Empty) ?
                                            icmsCollection[0].vBCST.ToString("0.00").Replace(",", ".") : "0.00") + "</vBCST>");
                                        XMLValues.Append("<pICMSST>" + icmsCollection[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                        XMLValues.Append("<vICMSST>" + icmsCollection[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                        if (icmsCollection[0].vICMSDeson > 0)
                                        {
                                            XMLValues.Append("<vICMSDeson>" + icmsCollection[0].vICMSDeson.ToString("0.00").Replace(",", ".") + "</vICMSDeson>");
                                            XMLValues.Append("<motDesICMS>" + icmsCollection[0].motDesICMS + "</motDesICMS>");
                                        }
                                        XMLValues.Append("</ICMS30>");
                                        XMLValues.Append("</ICMS>");
                                    }
                                    else if (icmsCollection[0].cst == "40" || icmsCollection[0].cst == "41" || icmsCollection[0].cst == "50")
                                    {
                                        // CST 40, 41 and 50 share the ICMS40 shape. The
                                        // desoneration pair can be added for 40 and 41, but never
                                        // for 50.
                                        XMLValues.Append("<ICMS>");
                                        XMLValues.Append("<ICMS40>");
                                        XMLValues.Append("<orig>" + icmsCollection[0].orig + "</orig>");
                                        XMLValues.Append("<CST>" + icmsCollection[0].cst.ToString() + "</CST>");
                                        if (icmsCollection[0].cst != "50")
                                        {
                                            if (icmsCollection[0].vICMSDeson > 0)
                                            {
                                                XMLValues.Append("<vICMSDeson>" + icmsCollection[0].vICMSDeson.ToString("0.00").Replace(",", ".") + "</vICMSDeson>");
                                                XMLValues.Append("<motDesICMS>" + icmsCollection[0].motDesICMS + "</motDesICMS>");
                                            }
                                        }
                                        XMLValues.Append("</ICMS40>");
                                        XMLValues.Append("</ICMS>");
                                    }
                                    else if (icmsCollection[0].cst == "51")
                                    {
                                        // CST 51 adds the deferral fields vICMSOp, pDif and
                                        // vICMSDif before the remaining vICMS.
                                        XMLValues.Append("<ICMS>");
                                        XMLValues.Append("<ICMS51>");
                                        XMLValues.Append("<orig>" + icmsCollection[0].orig + "</orig>");
                                        XMLValues.Append("<CST>" + icmsCollection[0].cst.ToString() + "</CST>");
                                        XMLValues.Append("<modBC>" + icmsCollection[0].modBC.ToString() + "</modBC>");
                                        XMLValues.Append("<pRedBC>" + icmsCollection[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                        XMLValues.Append("<vBC>" + ((icmsCollection[0].vBC.ToString() != string.Empty) ?
                                            icmsCollection[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                        XMLValues.Append("<pICMS>" + icmsCollection[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                        XMLValues.Append("<vICMSOp>" + icmsCollection[0].vICMSOp.ToString("0.00").Replace(",", ".") + "</vICMSOp>");
                                        XMLValues.Append("<pDif>" + icmsCollection[0].pDif.ToString("0.00").Replace(",", ".") + "</pDif>");
                                        XMLValues.Append("<vICMSDif>" + icmsCollection[0].vICMSDif.ToString("0.00").Replace(",", ".") + "</vICMSDif>");
                                        XMLValues.Append("<vICMS>" + icmsCollection[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        XMLValues.Append("</ICMS51>");
                                        XMLValues.Append("</ICMS>");
                                    }
                                    else if (icmsCollection[0].cst == "60")
                                    {
                                        // For CST 60, the retained values are read from vBCST and
                                        // vICMSST, not from the *Ret fields, and each is written
                                        // only when above zero.
                                        XMLValues.Append("<ICMS>");
                                        XMLValues.Append("<ICMS60>");
                                        XMLValues.Append("<orig>" + icmsCollection[0].orig + "</orig>");
                                        XMLValues.Append("<CST>" + icmsCollection[0].cst.ToString() + "</CST>");
                                        if (icmsCollection[0].vBCST > 0)
                                        {
                                            XMLValues.Append("<vBCSTRet>" + icmsCollection[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                        }

                                        if (icmsCollection[0].vICMSST > 0)
                                        {
                                            XMLValues.Append("<vICMSSTRet>" + icmsCollection[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                        }
                                        XMLValues.Append("</ICMS60>");
                                        XMLValues.Append("</ICMS>");
                                    }
                                    else if (icmsCollection[0].cst == "70")
                                    {
                                        // CST 70 writes every reduced-base and substitution field
                                        // unconditionally.
                                        XMLValues.Append("<ICMS>");
                                        XMLValues.Append("<ICMS70>");
                                        XMLValues.Append("<orig>" + icmsCollection[0].orig + "</orig>");
                                        XMLValues.Append("<CST>" + icmsCollection[0].cst.ToString() + "</CST>");
                                        XMLValues.Append("<modBC>" + icmsCollection[0].modBC.ToString() + "</modBC>");
                                        XMLValues.Append("<pRedBC>" + icmsCollection[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                        XMLValues.Append("<vBC>" + ((icmsCollection[0].vBC.ToString() != string.Empty) ?
                                            icmsCollection[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                        XMLValues.Append("<pICMS>" + icmsCollection[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                        XMLValues.Append("<vICMS>" + icmsCollection[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        XMLValues.Append("<modBCST>" + icmsCollection[0].modBCST.ToString() + "</modBCST>");
                                        XMLValues.Append("<pMVAST>" + icmsCollection[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                        XMLValues.Append("<pRedBCST>" + icmsCollection[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                        XMLValues.Append("<vBCST>" + icmsCollection[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                        XMLValues.Append("<pICMSST>" + icmsCollection[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                        XMLValues.Append("<vICMSST>" + icmsCollection[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                        XMLValues.Append("</ICMS70>");
                                        XMLValues.Append("</ICMS>");
                                    }
                                    else if (icmsCollection[0].cst == "Part")
                                    {
                                        // Rows whose cst text is Part produce the ICMSPart shape,
                                        // and that same text is written into CST unchanged.
                                        XMLValues.Append("<ICMS>");
                                        XMLValues.Append("<ICMSPart>");
                                        XMLValues.Append("<orig>" + icmsCollection[0].orig + "</orig>");
                                        XMLValues.Append("<CST>" + icmsCollection[0].cst.ToString() + "</CST>");
                                        XMLValues.Append("<modBC>" + icmsCollection[0].modBC.ToString() + "</modBC>");
                                        XMLValues.Append("<vBC>" + ((icmsCollection[0].vBC.ToString() != string.Empty) ? icmsCollection[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                        XMLValues.Append("<pRedBC>" + icmsCollection[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                        XMLValues.Append("<pICMS>" + icmsCollection[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                        XMLValues.Append("<vICMS>" + icmsCollection[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        XMLValues.Append("<modBCST>" + icmsCollection[0].modBCST.ToString() + "</modBCST>");
                                        XMLValues.Append("<pMVAST>" + icmsCollection[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                        XMLValues.Append("<pRedBCST>" + icmsCollection[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                        XMLValues.Append("<vBCST>" + icmsCollection[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                        XMLValues.Append("<pICMSST>" + icmsCollection[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                        XMLValues.Append("<vICMSST>" + icmsCollection[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                        XMLValues.Append("<pBCOp>" + icmsCollection[0].pBCOp.ToString("0.00").Replace(",", ".") + "</pBCOp>");
                                        XMLValues.Append("<UFST>" + icmsCollection[0].UFST.ToString() + "</UFST>");
                                        XMLValues.Append("</ICMSPart>");
                                        XMLValues.Append("</ICMS>");
                                    }
                                    else if (icmsCollection[0].cst == "ST")
                                    {
                                        // Rows whose cst text is ST produce the ICMSST shape,
                                        // which is filled from the *Ret and *Dest fields.
                                        XMLValues.Append("<ICMS>");
                                        XMLValues.Append("<ICMSST>");
                                        XMLValues.Append("<orig>" + icmsCollection[0].orig + "</orig>");
                                        XMLValues.Append("<CST>" + icmsCollection[0].cst.ToString() + "</CST>");
                                        XMLValues.Append("<vBCSTRet>" + icmsCollection[0].vBCSTRet.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                        XMLValues.Append("<vICMSSTRet>" + icmsCollection[0].vICMSSTRet.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                        XMLValues.Append("<vBCSTDest>" + icmsCollection[0].vBCSTDest.ToString("0.00").Replace(",", ".") + "</vBCSTDest>");
                                        XMLValues.Append("<vICMSSTDest>" + icmsCollection[0].vICMSSTDest.ToString("0.00").Replace(",", ".") + "</vICMSSTDest>");
                                        XMLValues.Append("</ICMSST>");
                                        XMLValues.Append("</ICMS>");
                                    }
                                    else if (icmsCollection[0].cst == "101")
                                    {
                                        // Simples Nacional codes from here on are written as CSOSN
                                        // rather than CST. Code 101 carries only the credit rate
                                        // and credit value.
                                        XMLValues.Append("<ICMS>");
                                        XMLValues.Append("<ICMSSN101>");
                                        XMLValues.Append("<orig>" + icmsCollection[0].orig + "</orig>");
                                        XMLValues.Append("<CSOSN>" + icmsCollection[0].cst + "</CSOSN>");
                                        XMLValues.Append("<pCredSN>" + icmsCollection[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                        XMLValues.Append("<vCredICMSSN>" + icmsCollection[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                        XMLValues.Append("</ICMSSN101>");
                                        XMLValues.Append("</ICMS>");
                                    }
                                    else if (icmsCollection[0].cst == "102" || icmsCollection[0].cst == "103" || icmsCollection[0].cst == "300" ||
                                             icmsCollection[0].cst == "400")
                                    {
                                        // Codes 102, 103, 300 and 400 share one shape that carries
                                        // only origin and CSOSN.
                                        XMLValues.Append("<ICMS>");
                                        XMLValues.Append("<ICMSSN102>");
                                        XMLValues.Append("<orig>" + icmsCollection[0].orig + "</orig>");
                                        XMLValues.Append("<CSOSN>" + icmsCollection[0].cst + "</CSOSN>");
                                        XMLValues.Append("</ICMSSN102>");
                                        XMLValues.Append("</ICMS>");
                                    }
                                    else if (icmsCollection[0].cst == "201")
                                    {
                                        // For 201, pMVAST and pRedBCST appear only when above
                                        // zero. The base, rate and value of the substitution and
                                        // the credit fields are always written.
                                        XMLValues.Append("<ICMS>");
                                        XMLValues.Append("<ICMSSN201>");
                                        XMLValues.Append("<orig>" + icmsCollection[0].orig + "</orig>");
                                        XMLValues.Append("<CSOSN>" + icmsCollection[0].cst + "</CSOSN>");
                                        XMLValues.Append("<modBCST>" + icmsCollection[0].modBCST + "</modBCST>");
                                        if (icmsCollection[0].pMVAST > 0)
                                        {
                                            XMLValues.Append("<pMVAST>" + icmsCollection[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                        }
                                        if (icmsCollection[0].pRedBCST > 0)
                                        {
                                            XMLValues.Append("<pRedBCST>" + icmsCollection[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                        }
                                        XMLValues.Append("<vBCST>" + icmsCollection[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                        XMLValues.Append("<pICMSST>" + icmsCollection[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                        XMLValues.Append("<vICMSST>" + icmsCollection[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                        XMLValues.Append("<pCredSN>" + icmsCollection[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                        XMLValues.Append("<vCredICMSSN>" + icmsCollection[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                        XMLValues.Append("</ICMSSN201>");
                                        XMLValues.Append("</ICMS>");
                                    }
                                    else if (icmsCollection[0].cst == "202" || icmsCollection[0].cst == "203")
                                    {
                                        // 202 and 203 follow the 201 shape without the credit
                                        // fields.
                                        XMLValues.Append("<ICMS>");
                                        XMLValues.Append("<ICMSSN202>");
                                        XMLValues.Append("<orig>" + icmsCollection[0].orig + "</orig>");
                                        XMLValues.Append("<CSOSN>" + icmsCollection[0].cst + "</CSOSN>");
                                        XMLValues.Append("<modBCST>" + icmsCollection[0].modBCST + "</modBCST>");
                                        if (icmsCollection[0].pMVAST > 0)
                                        {
                                            XMLValues.Append("<pMVAST>" + icmsCollection[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                        }
                                        if (icmsCollection[0].pRedBCST > 0)
                                        {
                                            XMLValues.Append("<pRedBCST>" + icmsCollection[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                        }
                                        XMLValues.Append("<vBCST>" + icmsCollection[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                        XMLValues.Append("<pICMSST>" + icmsCollection[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                        XMLValues.Append("<vICMSST>" + icmsCollection[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                        XMLValues.Append("</ICMSSN202>");
                                        XMLValues.Append("</ICMS>");
                                    }
                                    else if (icmsCollection[0].cst == "500")
                                    {
                                        // For 500, the retained values come from vBCSTRet and
                                        // vICMSSTRet, unlike CST 60, which reuses vBCST and
                                        // vICMSST.
                                        XMLValues.Append("<ICMS>");
                                        XMLValues.Append("<ICMSSN500>");
                                        XMLValues.Append("<orig>" + icmsCollection[0].orig + "</orig>");
                                        XMLValues.Append("<CSOSN>" + icmsCollection[0].cst + "</CSOSN>");
                                        XMLValues.Append("<vBCSTRet>" + icmsCollection[0].vBCSTRet.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                        XMLValues.Append("<vICMSSTRet>" + icmsCollection[0].vICMSSTRet.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                        XMLValues.Append("</ICMSSN500>");
                                        XMLValues.Append("</ICMS>");
                                    }
                                    else if (icmsCollection[0].cst == "900")
                                    {
                                        // For 900, pRedBC, pMVAST and pRedBCST are each optional,
                                        // shown only when above zero. Every other field is always
                                        // written.
                                        XMLValues.Append("<ICMS>");
                                        XMLValues.Append("<ICMSSN900>");
                                        XMLValues.Append("<orig>" + icmsCollection[0].orig + "</orig>");
                                        XMLValues.Append("<CSOSN>" + icmsCollection[0].cst + "</CSOSN>");
                                        XMLValues.Append("<modBC>" + icmsCollection[0].modBC.ToString() + "</modBC>");
                                        XMLValues.Append("<vBC>" + icmsCollection[0].vBC.ToString("0.00").Replace(",", ".") + "</vBC>");
                                        if (icmsCollection[0].pRedBC > 0)
                                        {
                                            XMLValues.Append("<pRedBC>" + icmsCollection[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                        }
                                        XMLValues.Append("<pICMS>" + icmsCollection[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                        XMLValues.Append("<vICMS>" + icmsCollection[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        XMLValues.Append("<modBCST>" + icmsCollection[0].modBCST.ToString() + "</modBCST>");
                                        if (icmsCollection[0].pMVAST > 0)
                                        {
                                            XMLValues.Append("<pMVAST>" + icmsCollection[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                        }
                                        if (icmsCollection[0].pRedBCST > 0)
                                        {
                                            XMLValues.Append("<pRedBCST>" + icmsCollection[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                        }
                                        XMLValues.Append("<vBCST>" + icmsCollection[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                        XMLValues.Append("<pICMSST>" + icmsCollection[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                        XMLValues.Append("<vICMSST>" + icmsCollection[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                        XMLValues.Append("<pCredSN>" + icmsCollection[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                        XMLValues.Append("<vCredICMSSN>" + icmsCollection[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                        XMLValues.Append("</ICMSSN900>");
                                        XMLValues.Append("</ICMS>");
                                    }
                                    else if (icmsCollection[0].cst == "99" || icmsCollection[0].cst == "90")
                                    {
                                        // 90 and 99 share the ICMS90 shape, and the row's own code
                                        // is written into CST, so 99 stays 99.
                                        XMLValues.Append("<ICMS>");
                                        XMLValues.Append("<ICMS90>");
                                        XMLValues.Append("<orig>" + icmsCollection[0].orig + "</orig>");
                                        XMLValues.Append("<CST>" + icmsCollection[0].cst + "</CST>");
                                        XMLValues.Append("<modBC>" + icmsCollection[0].modBC + "</modBC>");
                                        XMLValues.Append("<vBC>" + ((icmsCollection[0].vBC.ToString() != string.Empty) ? icmsCollection[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                        XMLValues.Append("<pICMS>" + icmsCollection[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                        XMLValues.Append("<vICMS>" + icmsCollection[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        XMLValues.Append("</ICMS90>");
                                        XMLValues.Append("</ICMS>");
                                    }
                                }
                                // IPI is looked up only when the company's industria flag is "S"
                                // in any case, and only the first row is used. CST 00, 49, 50 and
                                // 99 give IPITrib with base, rate and value. Any other CST gives
                                // IPINT with the code alone. No row means no IPI element.
                                if (listaEmpresa[0].industria.ToUpper() == "S")
                                {
                                    GNFE_NF_Ipi ipiFiltro = new GNFE_NF_Ipi();
                                    ipiFiltro.cod_empresa = header.cod_empresa;
                                    ipiFiltro.numr_nf = int.Parse(header.numr_nf.ToString());
                                    ipiFiltro.numr_serie = header.numr_serie;
                                    ipiFiltro.item = linesCollection[iLoop].item;
                                    ipiFiltro.fk_adm_cli = iFkAdmCli;
                                    List<GNFE_NF_Ipi> ipiCollection = GNFE_NF_IpiFacade.Instance.ListGNFE_NF_Ipi(ipiFiltro);
                                    if (ipiCollection.Count > 0)
                                    {
                                        if (ipiCollection[0].cst == "00" || ipiCollection[0].cst == "49" || ipiCollection[0].cst == "50" ||
                                            ipiCollection[0].cst == "99")
                                        {
                                            XMLValues.Append("<IPI>");
                                            XMLValues.Append("<cEnq>" + ipiCollection[0].cenq + "</cEnq>");
                                            XMLValues.Append("<IPITrib>");
                                            XMLValues.Append("<CST>" + ipiCollection[0].cst + "</CST>");
                                            // Each amount is turned into text, parsed back as
                                            // double under the current culture, and then formatted
                                            // with two decimals and a point.
                                            XMLValues.Append("<vBC>" + double.Parse(ipiCollection[0].base_ipi.ToString()).ToString("0.00").Replace(",", ".") + "</vBC>");
                                            XMLValues.Append("<pIPI>" + double.Parse(ipiCollection[0].percentual_ipi.ToString()).ToString("0.00").Replace(",", ".") + "</pIPI>");
                                            XMLValues.Append("<vIPI>" + double.Parse(ipiCollection[0].vlr_ipi.ToString()).ToString("0.00").Replace(",", ".") + "</vIPI>");
                                            XMLValues.Append("</IPITrib>");
                                            XMLValues.Append("</IPI>");
                                        }
                                        else
                                        {
                                            XMLValues.Append("<IPI>");
                                            XMLValues.Append("<cEnq>" + ipiCollection[0].cenq + "</cEnq>");
                                            XMLValues.Append("<IPINT>");
                                            XMLValues.Append("<CST>" + ipiCollection[0].cst + "</CST>");
                                            XMLValues.Append("</IPINT>");
                                            XMLValues.Append("</IPI>");
                                        }
                                    }
                                }
                                // Lines whose CFOP starts with 3 or 7 get the II group, filled
                                // from the line's import-tax fields.
                                if (linesCollection[iLoop].cod_cfop.Substring(0, 1) == "3" || linesCollection[iLoop].cod_cfop.Substring(0, 1) == "7")
                                {
                                    XMLValues.Append("<II>");
                                    XMLValues.Append("<vBC>" + linesCollection[iLoop].vlr_bc_II.ToString("0.00").Replace(",", ".") + "</vBC>");
                                    XMLValues.Append("<vDespAdu>" + linesCollection[iLoop].vlr_desp_aduan.ToString("0.00").Replace(",", ".") + "</vDespAdu>");
                                    XMLValues.Append("<vII>" + linesCollection[iLoop].vlr_ii.ToString("0.00").Replace(",", ".") + "</vII>");
                                    XMLValues.Append("<vIOF>" + linesCollection[iLoop].vlr_iof.ToString("0.00").Replace(",", ".") + "</vIOF>");
                                    XMLValues.Append("</II>");
                                }
                                // The first PIS row is read directly, without a count check, so
                                // every item must have one.
                                GNFE_NF_Pis pisFiltro = new GNFE_NF_Pis();
                                pisFiltro.cod_empresa = header.cod_empresa;
                                pisFiltro.numr_nf = int.Parse(header.numr_nf.ToString());
                                pisFiltro.item = linesCollection[iLoop].item;
                                pisFiltro.numr_serie = header.numr_serie;
                                pisFiltro.fk_adm_cli = iFkAdmCli;
                                List<GNFE_NF_Pis> pisCollection = GNFE_NF_PisFacade.Instance.ListGNFE_NF_Pis(pisFiltro);
                                // The PIS wrapper is always written. A CST outside the branches
                                // below leaves it empty.
                                XMLValues.Append("<PIS>");
                                // CST 01 and 02 give the rate-based shape, with base, percentage
                                // and value.
                                if (pisCollection[0].cst == "01" || pisCollection[0].cst == "02")
                                {
                                    XMLValues.Append("<PISAliq>");
                                    XMLValues.Append("<CST>" + pisCollection[0].cst + "</CST>");
                                    XMLValues.Append("<vBC>" + ((pisCollection[0].base_pis.ToString() != string.Empty) ?
                                        double.Parse(pisCollection[0].base_pis.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    XMLValues.Append("<pPIS>" + double.Parse(pisCollection[0].percentual_pis.ToString()).ToString("0.00").Replace(",", ".") + "</pPIS>");
                                    XMLValues.Append("<vPIS>" + double.Parse(pisCollection[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                    XMLValues.Append("</PISAliq>");
                                }
                                else if (pisCollection[0].cst == "03")
                                {
                                    // For CST 03, the quantity base is the line quantity with four
                                    // decimals, and the per-unit rate also uses four decimals.
                                    XMLValues.Append("<PISQtde>");
                                    XMLValues.Append("<CST>" + pisCollection[0].cst + "</CST>");
                                    XMLValues.Append("<qBCProd>" + linesCollection[iLoop].qtde.ToString("0.0000").Replace(",", ".") + "</qBCProd>");

                                    XMLValues.Append("<vAliqProd>" + double.Parse(pisCollection[0].vAliqProd.ToString()).ToString("0.0000").Replace(",", ".") + "</vAliqProd>");

                                    XMLValues.Append("<vPIS>" + double.Parse(pisCollection[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                    XMLValues.Append("</PISQtde>");
                                }
                                else if (pisCollection[0].cst == "04" || pisCollection[0].cst == "06" || pisCollection[0].cst == "07" || pisCollection[0].cst == "08" ||
                                    pisCollection[0].cst == "09")
                                {
                                    // CST 04, 06, 07, 08 and 09 carry only the code.
                                    XMLValues.Append("<PISNT>");
                                    XMLValues.Append("<CST>" + pisCollection[0].cst + "</CST>");
                                    XMLValues.Append("</PISNT>");
                                }
                                else if (pisCollection[0].cst == "99")
                                {
                                    // CST 99 always writes zero base, rate and value, ignoring the
                                    // row's amounts.
                                    XMLValues.Append("<PISOutr>");
                                    XMLValues.Append("<CST>99</CST>");
                                    XMLValues.Append("<vBC>0.00</vBC>");
                                    XMLValues.Append("<pPIS>0.00</pPIS>");
                                    XMLValues.Append("<vPIS>0.00</vPIS>");
                                    XMLValues.Append("</PISOutr>");
                                }
                                else if (pisCollection[0].cst == "71" || pisCollection[0].cst == "49" || pisCollection[0].cst == "50")
                                {
                                    // CST 71, 49 and 50 use the Outr shape filled from the row's
                                    // own base, rate and value.
                                    XMLValues.Append("<PISOutr>");
                                    XMLValues.Append("<CST>" + pisCollection[0].cst + "</CST>");
                                    XMLValues.Append("<vBC>" + ((pisCollection[0].base_pis.ToString() != string.Empty) ? double.Parse(pisCollection[0].base_pis.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    XMLValues.Append("<pPIS>" + double.Parse(pisCollection[0].percentual_pis.ToString()).ToString("0.00").Replace(",", ".") + "</pPIS>");
                                    XMLValues.Append("<vPIS>" + double.Parse(pisCollection[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                    XMLValues.Append("</PISOutr>");
                                }
                                XMLValues.Append("</PIS>");
                                GNFE_NF_Cofins cofinsFiltro = new GNFE_NF_Cofins();
                                cofinsFiltro.cod_empresa = header.cod_empresa;
                                cofinsFiltro.numr_nf = int.Parse(header.numr_nf.ToString());
                                cofinsFiltro.item = linesCollection[iLoop].item;
                                cofinsFiltro.numr_serie = header.numr_serie;
                                cofinsFiltro.fk_adm_cli = iFkAdmCli;
                                // Each item needs a COFINS row as well. CST 50 goes to Outr, as
                                // for PIS.
                                List<GNFE_NF_Cofins> cofinsCollection = GNFE_NF_CofinsFacade.Instance.ListGNFE_NF_Cofins(cofinsFiltro);
                                // COFINS follows the PIS branches. The difference is CST 99, which
                                // writes zero quantity-base fields (qBCProd and vAliqProd) where
                                // PIS writes a zero vBC and pPIS.
                                XMLValues.Append("<COFINS>");
                                if (cofinsCollection[0].cst == "01" || cofinsCollection[0].cst == "02")
                                {
                                    XMLValues.Append("<COFINSAliq>");
                                    XMLValues.Append("<CST>" + cofinsCollection[0].cst + "</CST>");
                                    XMLValues.Append("<vBC>" + ((cofinsCollection[0].base_cofins.ToString() != string.Empty) ? cofinsCollection[0].base_cofins.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    XMLValues.Append("<pCOFINS>" + cofinsCollection[0].percentual_cofins.ToString("0.00").Replace(",", ".") + "</pCOFINS>");
                                    XMLValues.Append("<vCOFINS>" + cofinsCollection[0].vlr_cofins.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                    XMLValues.Append("</COFINSAliq>");
                                }
                                else if (cofinsCollection[0].cst == "03")
                                {
                                    XMLValues.Append("<COFINSQtde>");
                                    XMLValues.Append("<CST>" + cofinsCollection[0].cst + "</CST>");
                                    XMLValues.Append("<qBCProd>" + linesCollection[iLoop].qtde.ToString("0.0000").Replace(",", ".") + "</qBCProd>");

                                    XMLValues.Append("<vAliqProd>" + double.Parse(cofinsCollection[0].vAliqProd.ToString()).ToString("0.0000").Replace(",", ".") + "</vAliqProd>");

                                    XMLValues.Append("<vCOFINS>" + double.Parse(cofinsCollection[0].vlr_cofins.ToString()).ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                    XMLValues.Append("</COFINSQtde>");
                                }
                                else if (cofinsCollection[0].cst == "04" || cofinsCollection[0].cst == "06" || cofinsCollection[0].cst == "07" || cofinsCollection[0].cst == "08" ||
                                    cofinsCollection[0].cst == "09")
                                {
                                    XMLValues.Append("<COFINSNT>");
                                    XMLValues.Append("<CST>" + cofinsCollection[0].cst + "</CST>");
                                    XMLValues.Append("</COFINSNT>");
                                }
                                else if (cofinsCollection[0].cst == "99")
                                {
                                    XMLValues.Append("<COFINSOutr>");
                                    XMLValues.Append("<CST>99</CST>");
                                    XMLValues.Append("<qBCProd>0.0000</qBCProd>");
                                    XMLValues.Append("<vAliqProd>0.0000</vAliqProd>");
                                    XMLValues.Append("<vCOFINS>0.00</vCOFINS>");
                                    XMLValues.Append("</COFINSOutr>");
                                }
                                else if (cofinsCollection[0].cst == "71" || cofinsCollection[0].cst == "49" || cofinsCollection[0].cst == "50")
                                {
                                    XMLValues.Append("<COFINSOutr>");
                                    XMLValues.Append("<CST>" + cofinsCollection[0].cst + "</CST>");
                                    XMLValues.Append("<vBC>" + ((cofinsCollection[0].base_cofins.ToString() != string.Empty) ? cofinsCollection[0].base_cofins.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    XMLValues.Append("<pCOFINS>" + cofinsCollection[0].percentual_cofins.ToString("0.00").Replace(",", ".") + "</pCOFINS>");
                                    XMLValues.Append("<vCOFINS>" + cofinsCollection[0].vlr_cofins.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                    XMLValues.Append("</COFINSOutr>");
                                }
                                XMLValues.Append("</COFINS>");

                                // A service line, item_servico "S" in any case, adds ISSQN from
                                // its own fields and sets bISSQN, so the invoice totals will
                                // include ISSQNtot.
                                if (linesCollection[iLoop].item_servico != null && linesCollection[iLoop].item_servico.ToString().ToUpper() == "S")
                                {
                                    bISSQN = true;
                                    XMLValues.Append("<ISSQN>");
                                    XMLValues.Append("<vBC>" + linesCollection[iLoop].vBaseISSQN.ToString("0.00").Replace(",", ".") + "</vBC>");
                                    XMLValues.Append("<vAliq>" + linesCollection[iLoop].vAliqISSQN.ToString("0.00").Replace(",", ".") + "</vAliq>");
                                    XMLValues.Append("<vISSQN>" + linesCollection[iLoop].vISSQN.ToString("0.00").Replace(",", ".") + "</vISSQN>");
                                    XMLValues.Append("<cMunFG>" + linesCollection[iLoop].cMunFG + "</cMunFG>");
                                    XMLValues.Append("<cListServ>" + linesCollection[iLoop].cListServ + "</cListServ>");
                                    XMLValues.Append("<cSitTrib>" + linesCollection[iLoop].cSitTributISSQN + "</cSitTrib>");
                                    XMLValues.Append("</ISSQN>");
                                }

                                // The destination-state sharing group is added only when all of
                                // these hold: final consumer, recipient UF different from emitter
                                // UF, indIEDest "9", an ICMS row exists, and the CFOP starts with
                                // 6 or 2. Example: emitter SP, recipient RJ, CFOP 6108 adds the
                                // group, while CFOP 5102 with the same header does not.
                                if (header.consumidor_final.ToUpper().Equals("S") && header.uf_destinatario != header.uf_emitente
                                    && header.indIEDest == "9")
                                {
                                    if (icmsCollection.Count > 0 && (linesCollection[iLoop].cod_cfop.Substring(0, 1).ToString() == "6" || linesCollection[iLoop].cod_cfop.Substring(0, 1).ToString() == "2"))
                                    {
                                        XMLValues.Append("<ICMSUFDest>");
                                        XMLValues.Append("<vBCUFDest>" + icmsCollection[0].vBCUFDest.ToString("0.00").Replace(",", ".") + "</vBCUFDest>");
                                        XMLValues.Append("<pFCPUFDest>" + icmsCollection[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCPUFDest>");
                                        XMLValues.Append("<pICMSUFDest>" + icmsCollection[0].pICMSUFDest.ToString("0.00").Replace(",", ".") + "</pICMSUFDest>");
                                        XMLValues.Append("<pICMSInter>" + icmsCollection[0].pICMSInter.ToString("0.00").Replace(",", ".") + "</pICMSInter>");
                                        XMLValues.Append("<pICMSInterPart>" + icmsCollection[0].pICMSInterPart.ToString("0.00").Replace(",", ".") + "</pICMSInterPart>");
                                        XMLValues.Append("<vFCPUFDest>" + icmsCollection[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCPUFDest>");
                                        XMLValues.Append("<vICMSUFDest>" + icmsCollection[0].vICMSUFDest.ToString("0.00").Replace(",", ".") + "</vICMSUFDest>");
                                        XMLValues.Append("<vICMSUFRemet>" + icmsCollection[0].vICMSUFRemet.ToString("0.00").Replace(",", ".") + "</vICMSUFRemet>");
                                        XMLValues.Append("</ICMSUFDest>");
                                    }
                                }
                                XMLValues.Append("</imposto>");
                                // Extra product text is written, escaped, only when it is not
                                // empty.
                                if (linesCollection[iLoop].infAdProd != string.Empty)
                                {
                                    XMLValues.Append("<infAdProd>" + TextoXml(linesCollection[iLoop].infAdProd) + "</infAdProd>");
                                }
                                XMLValues.Append("</det>");
                            }
                            // Every invoice total is copied from header fields; none is summed
                            // from the items written above.
                            XMLValues.Append("<total>");
                            XMLValues.Append("<ICMSTot>");
                            XMLValues.Append("<vBC>" + ((header.base_calc_icms.ToString() != string.Empty) ? header.base_calc_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                            XMLValues.Append("<vICMS>" + ((header.vlr_icms.ToString() != string.Empty) ? header.vlr_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vICMS>");
                            // A desoneration total of zero or less is written as 0.00.
                            XMLValues.Append("<vICMSDeson>" + ((header.vICMSDeson > 0) ? header.vICMSDeson.ToString("0.00").Replace(",", ".") : "0.00") + "</vICMSDeson>");
                            // The three sharing totals appear under the same consumer, UF and
                            // indIEDest conditions as the per-item group, when any line's CFOP
                            // starts with 6 or 2. Unlike the per-item test, no ICMS row is
                            // required.
                            if (header.consumidor_final.ToUpper().Equals("S") && header.uf_destinatario != header.uf_emitente
                                && header.indIEDest == "9" && ((linesCollection.Where(o => o.cod_cfop.Substring(0, 1) == "6").Count() > 0)
                                || (linesCollection.Where(o => o.cod_cfop.Substring(0, 1) == "2").Count() > 0)))
                            {
                                XMLValues.Append("<vFCPUFDest>" + header.vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCPUFDest>");
                                XMLValues.Append("<vICMSUFDest>" + header.vICMSUFDest.ToString("0.00").Replace(",", ".") + "</vICMSUFDest>");
                                XMLValues.Append("<vICMSUFRemet>" + header.vICMSUFRemet.ToString("0.00").Replace(",", ".") + "</vICMSUFRemet>");
                            }

                            XMLValues.Append("<vBCST>" + header.VBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                            XMLValues.Append("<vST>" + header.VST.ToString("0.00").Replace(",", ".") + "</vST>");
                            XMLValues.Append("<vProd>" + header.tot_produtos.ToString("0.00").Replace(",", ".") + "</vProd>");
                            XMLValues.Append("<vFrete>" + ((header.tot_frete.ToString() != string.Empty) ? header.tot_frete.ToString("0.00").Replace(",", ".")
                                : "0.00") + "</vFrete>");
                            XMLValues.Append("<vSeg>" + ((header.tot_seguro.ToString() != string.Empty)
                                ? header.tot_seguro.ToString("0.00").Replace(",", ".") : "0.00") + "</vSeg>");
                            XMLValues.Append("<vDesc>" + ((header.tot_desconto.ToString() != string.Empty)
                                ? header.tot_desconto.ToString("0.00").Replace(",", ".") : "0.00") + "</vDesc>");
                            XMLValues.Append("<vII>" + header.VII.ToString("0.00").Replace(",", ".") + "</vII>");
                            XMLValues.Append("<vIPI>" + ((header.vlr_ipi.ToString() != string.Empty) ? header.vlr_ipi.ToString("0.00").Replace(",", ".") : "0.00") + "</vIPI>");
                            XMLValues.Append("<vPIS>" + ((header.tot_pis.ToString() != string.Empty) ? header.tot_pis.ToString("0.00").Replace(",", ".") : "0.00") + "</vPIS>");
                            XMLValues.Append("<vCOFINS>" + ((header.tot_cofins.ToString() != string.Empty) ? header.tot_cofins.ToString("0.00").Replace(",", ".") : "0.00") + "</vCOFINS>");
                            XMLValues.Append("<vOutro>" + ((header.tot_outros.ToString() != string.Empty) ? header.tot_outros.ToString("0.00").Replace(",", ".") : "0.00") + "</vOutro>");
                            XMLValues.Append("<vNF>" + ((header.tot_nf.ToString() != string.Empty) ? header.tot_nf.ToString("0.00").Replace(",", ".") : "0.00") + "</vNF>");
                            // The approximate tax total appears only for a final consumer,
                            // matching the per-item vTotTrib.
                            if (header.consumidor_final.ToUpper().Equals("S"))
                            {
                                XMLValues.Append("<vTotTrib>" + ((header.tot_impostos.ToString() != string.Empty) ? header.tot_impostos.ToString("0.00").Replace(",", ".") :
                                                                "0.00") + "</vTotTrib>");
                            }
                            XMLValues.Append("</ICMSTot>");
                            // ISSQNtot follows ICMSTot only when at least one line of this invoice
                            // was a service line.
                            if (bISSQN)
                            {
                                XMLValues.Append("<ISSQNtot>");
                                XMLValues.Append("<vServ>" + header.tot_servicos.ToString("0.00").Replace(",", ".") + "</vServ>");
                                XMLValues.Append("<vBC>" + header.bc_servicos.ToString("0.00").Replace(",", ".") + "</vBC>");
                                XMLValues.Append("<vISS>" + header.tot_iss.ToString("0.00").Replace(",", ".") + "</vISS>");
                                XMLValues.Append("<vPIS>" + header.tot_pis_ss.ToString("0.00").Replace(",", ".") + "</vPIS>");
                                XMLValues.Append("<vCOFINS>" + header.tot_cofins_ss.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                XMLValues.Append("</ISSQNtot>");
                            }
                            XMLValues.Append("</total>");

                            XMLValues.Append("<transp>");
                            // modFrete is tp_frete's text, with 9 used when that text is empty.
                            XMLValues.Append("<modFrete>" + ((header.tp_frete.ToString() != string.Empty) ? header.tp_frete.ToString() : "9") + "</modFrete>");
                            // A carrier with both a CNPJ and a name is written from the carrier
                            // fields. Otherwise tp_frete chooses the data: "0" uses the emitter,
                            // "1" the recipient, and "2" the carrier fields again. Any other value
                            // writes no transporta.
                            if (header.cnpj_transp != string.Empty && header.nome_transp != string.Empty)
                            {
                                XMLValues.Append("<transporta>");
                                XMLValues.Append("<CNPJ>" + header.cnpj_transp + "</CNPJ>");
                                XMLValues.Append("<xNome>" + TextoXml(header.nome_transp) + "</xNome>");
                                XMLValues.Append("<IE>" + ((header.inscr_est_transp != string.Empty) ? header.inscr_est_transp : "ISENTO") + "</IE>");
                                XMLValues.Append("<xEnder>" + TextoXml(header.endereco_transp) + "</xEnder>");
                                XMLValues.Append("<xMun>" + TextoXml(header.municipio_transp) + "</xMun>");
                                XMLValues.Append("<UF>" + header.uf_transp + "</UF>");
                                XMLValues.Append("</transporta>");
                            }
                            else if (header.tp_frete.ToString() == "0")
                            {
                                XMLValues.Append("<transporta>");
                                // The emitter CNPJ is written as digits only, as in the emit block.
                                XMLValues.Append("<CNPJ>" + header.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                                XMLValues.Append("<xNome>" + TextoXml(header.nome_razao_emitente) + "</xNome>");
                                XMLValues.Append("<IE>" + ((header.inscr_est_emitente != string.Empty) ? header.inscr_est_emitente : "ISENTO") + "</IE>");
                                XMLValues.Append("<xEnder>" + TextoXml(header.logradouro_emitente) + "</xEnder>");
                                XMLValues.Append("<xMun>" + TextoXml(header.nome_cida_emitente) + "</xMun>");
                                XMLValues.Append("<UF>" + header.uf_emitente + "</UF>");
                                XMLValues.Append("</transporta>");
                            }
                            else if (header.tp_frete.ToString() == "1")
                            {
                                // For tp_frete "1", the recipient's CNPJ is preferred over the
                                // CPF, and no identifier is written when both are empty. A foreign
                                // recipient gets UF EX.
                                XMLValues.Append("<transporta>");
                                if (header.cnpj_destinatario != null && !header.cnpj_destinatario.Equals(string.Empty))
                                {
                                    XMLValues.Append("<CNPJ>" + header.cnpj_destinatario + "</CNPJ>");
                                }
                                else if (header.cpf_destinatario != null && !header.cpf_destinatario.Equals(string.Empty))
                                {
                                    XMLValues.Append("<CPF>" + header.cpf_destinatario + "</CPF>");
                                }
                                XMLValues.Append("<xNome>" + TextoXml(header.nome_razao_destinatario) + "</xNome>");
                                XMLValues.Append("<IE>" + ((header.inscr_est_destinatario != string.Empty) ? header.inscr_est_destinatario : "ISENTO") + "</IE>");
                                XMLValues.Append("<xEnder>" + TextoXml(header.logradouro_destinatario) + "</xEnder>");
                                XMLValues.Append("<xMun>" + TextoXml(header.nome_cida_destinatario) + "</xMun>");
                                if (header.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                                {
                                    XMLValues.Append("<UF>" + header.uf_destinatario + "</UF>");
                                }
                                else
                                {
                                    XMLValues.Append("<UF>EX</UF>");
                                }
                                XMLValues.Append("</transporta>");
                            }
                            else if (header.tp_frete.ToString() == "2")
                            {
                                // For tp_frete "2", a non-empty carrier CPF is used. Otherwise the
                                // CNPJ field is written even if empty. This branch writes no xMun.
                                XMLValues.Append("<transporta>");
                                if (!string.IsNullOrEmpty(header.cpf_transp))
                                {
                                    XMLValues.Append("<CPF>" + header.cpf_transp + "</CPF>");
                                }
                                else
                                {
                                    XMLValues.Append("<CNPJ>" + header.cnpj_transp + "</CNPJ>");
                                }
                                XMLValues.Append("<xNome>" + TextoXml(header.nome_transp) + "</xNome>");
                                XMLValues.Append("<IE>" + ((header.inscr_est_transp != string.Empty) ? header.inscr_est_transp : "ISENTO") + "</IE>");
                                XMLValues.Append("<xEnder>" + TextoXml(header.endereco_transp) + "</xEnder>");
                                XMLValues.Append("<UF>" + header.uf_transp + "</UF>");
                                XMLValues.Append("</transporta>");
                            }
                            // qVol and nVol both take qtde_transp. Species and brand fall back to
                            // "." when empty. Weights use three decimals, for example 12.5 becomes
                            // 12.500.
                            XMLValues.Append("<vol>");
                            XMLValues.Append("<qVol>" + header.qtde_transp.ToString() + "</qVol>");
                            XMLValues.Append("<esp>" + TextoXml((header.especie_transp.ToString() != string.Empty) ? header.especie_transp.ToString() : ".") + "</esp>");
                            XMLValues.Append("<marca>" + TextoXml((header.marca_transp.ToString() != string.Empty) ? header.marca_transp.ToString() : ".") + "</marca>");
                            XMLValues.Append("<nVol>" + header.qtde_transp.ToString() + "</nVol>");
                            XMLValues.Append("<pesoL>" + header.peso_liquido_transp.ToString("0.000").Replace(",", ".") + "</pesoL>");
                            XMLValues.Append("<pesoB>" + header.peso_bruto_transp.ToString("0.000").Replace(",", ".") + "</pesoB>");
                            XMLValues.Append("</vol>");
                            XMLValues.Append("</transp>");

                            // Duplicates are added only for finNFE "1", and the cobr element only
                            // when at least one duplicate row exists.
                            if (header.finNFE == "1")
                            {
                                GNFE_NF_Duplicatas dupliFiltro = new GNFE_NF_Duplicatas();
                                dupliFiltro.cod_empresa = header.cod_empresa;
                                dupliFiltro.numr_nf = int.Parse(header.numr_nf.ToString());
                                dupliFiltro.numr_serie = header.numr_serie;
                                dupliFiltro.fk_adm_cli = iFkAdmCli;
                                List<GNFE_NF_Duplicatas> dupliCollection = GNFE_NF_DuplicatasFacade.Instance.ListGNFE_NF_Lines(dupliFiltro);
                                if (dupliCollection.Count > 0)
                                {
                                    XMLValues.Append("<cobr>");
                                    foreach (GNFE_NF_Duplicatas duplicata in dupliCollection)
                                    {
                                        XMLValues.Append("<dup>");
                                        // The duplicate number joins numr_dupl and item with a
                                        // slash, so duplicate 1234 item 2 gives "1234/2".
                                        XMLValues.Append("<nDup>" + duplicata.numr_dupl + "/" + duplicata.item + "</nDup>");
                                        // The due date passes through text and DateTime.Parse
                                        // before being written as yyyy-MM-dd.
                                        XMLValues.Append("<dVenc>" + DateTime.Parse(duplicata.dt_vencimento.ToString()).ToString("yyyy-MM-dd") + "</dVenc>");
                                        // The duplicate amount is parsed back as double under the
                                        // current culture and then formatted with two decimals and
                                        // a point.
                                        XMLValues.Append("<vDup>" + ((duplicata.vlr_dupl.ToString() != string.Empty) ? double.Parse(duplicata.vlr_dupl.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vDup>");
                                        XMLValues.Append("</dup>");
                                    }
                                    XMLValues.Append("</cobr>");
                                }
                            }

                            // The complementary message is added when it is not blank after
                            // trimming. Each CRLF pair becomes a space, while a lone line feed is
                            // left in place.
                            if (header.msg_complementar.Trim() != string.Empty)
                            {
                                XMLValues.Append("<infAdic>");
                                XMLValues.Append("<infCpl>" + TextoXml(header.msg_complementar.ToString().Replace("\r\n", " ")) + "</infCpl>");
                                XMLValues.Append("</infAdic>");
                            }

                            // The export block needs both the boarding UF and the boarding place
                            // to be non-empty.
                            if (header.uf_embarque != null && header.uf_embarque != string.Empty && header.local_embarque != null &&
                                header.local_embarque != string.Empty)
                            {
                                XMLValues.Append("<exporta>");
                                XMLValues.Append("<UFSaidaPais>" + header.uf_embarque + "</UFSaidaPais>");
                                XMLValues.Append("<xLocExporta>" + TextoXml(header.local_embarque) + "</xLocExporta>");
                                XMLValues.Append("</exporta>");
                            }

                            // The customer's purchase order is trimmed and escaped into the compra
                            // group.
                            if (header.pedido_compra_cli != null && header.pedido_compra_cli != string.Empty)
                            {
                                XMLValues.Append("<compra>");
                                XMLValues.Append("<xPed>" + TextoXml(header.pedido_compra_cli.Trim()) + "</xPed>");
                                XMLValues.Append("</compra>");
                            }
                            XMLValues.Append("</infNFe>");
                            XMLValues.Append("</NFe>");
                            // Loading the built text checks that it is well-formed XML before
                            // anything is saved. LoadXml sits outside the try below, so a parse
                            // error leaves the method unwrapped.
                            XmlDocument doc = new XmlDocument();
                            // As for the stored receipt, a null resolver stops external DTDs or
                            // entities from being fetched while parsing.
                            doc.XmlResolver = null;
                            // Free-text values were escaped one by one above.
                            doc.LoadXml(XMLValues.ToString());
                            try
                            {
                                if (!Directory.Exists(sCaminhoGravarXML))
                                {
                                    Directory.CreateDirectory(sCaminhoGravarXML);
                                }
                                // Each invoice is saved under the same temp.xml name in the output
                                // folder, so it replaces whatever the previous header left there.
                                doc.Save(sCaminhoGravarXML + @"\temp.xml");
                                // The counter rises as soon as temp.xml is saved, before signing
                                // and the protocol step run.
                                iArquivosGerados++;
                                // sArquivoGerado points at temp.xml for the signing and receipt
                                // calls. It is replaced below by the path that
                                // CriarXmlDistribuicao_3_1 returns.
                                sArquivoGerado = sCaminhoGravarXML + @"\temp.xml";
                                // This runs for every built invoice, before AssinarXML.
                                SchemaXML.CriarListaIDXML();
                                Auxiliar c = new Auxiliar();
                                string sRetorno = string.Empty;
                                // The temp file path and the company CNPJ from listaEmpresa[0] are
                                // passed in. Signing runs before the receipt call and before
                                // RetornarStringXML reads that same path.
                                c.AssinarXML(sArquivoGerado, ref sRetorno, listaEmpresa[0].cnpj_emp);
                                // The receipt step gets the temp file path and the full
                                // 44-character key, and its returned text is kept as the protocol
                                // for the distribution file.
                                string sProtocolo = ReciboXMLNFE_2_0(sArquivoGerado, sChaveAcesso + sDigito);

                                // The distribution file is built from the temp file's text, the
                                // protocol, the output folder and the key. Its returned path
                                // becomes what the caller sees in sArquivoGerado.
                                sArquivoGerado = CriarXmlDistribuicao_3_1(RetornarStringXML(sArquivoGerado), sProtocolo, sCaminhoGravarXML,
                                    sChaveAcesso + sDigito);
                                try
                                {
                                    // The temp file is removed once the distribution file exists.
                                    // A failed delete is ignored, and the next header overwrites
                                    // the file anyway.
                                    System.IO.File.Delete(sCaminhoGravarXML + @"\temp.xml");
                                }
                                catch
                                {
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any failure while saving, signing, getting the protocol or
                                // building the distribution file ends the whole run. Only the
                                // inner message is kept, and files written for earlier headers
                                // remain.
                                throw new Exception("Erro ao criar o arquivo: " + ex.Message);
                            }
                        }
                    }
                }
            }
        }
    }
}
