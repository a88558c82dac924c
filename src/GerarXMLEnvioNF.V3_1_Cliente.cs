/*
 * Builds NF-e invoice XML documents from stored invoice records and saves one file per invoice,
 * either to a configured send folder or to a caller-given folder where the file is also signed.
 * For each invoice header that matches the filter, the method derives the access key. It then
 * appends elements to one StringBuilder: identification and references, issuer, recipient, items
 * with their ICMS, IPI, II, PIS, COFINS and ISSQN taxes, totals, transport, installments and extra
 * data. Company settings come from the first Empresa row, and per-item tax rows come from separate
 * facade queries keyed by company, number, series, item and client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;

using ProjetoWeb.business;
using ProjetoWeb.controller;


namespace ObdeVo
{

    public partial class GerarXMLEnvioNF
    {

        /// <summary>
        /// Processes each matching invoice in turn. bGerarEnvio picks the mode: true saves to the
        /// configured send folder under the key plus ExtXml.Nfe; false saves to sCaminhoGravarXML
        /// as key plus "-proc-NFe.xml", adds one to iArquivosGerados and signs the file.
        /// sArquivoGerado is overwritten for each saved invoice, so after several invoices it holds
        /// the path of the last one. An exception thrown while building or parsing stops the loop,
        /// and files already saved stay in place.
        /// </summary>
        public void GerarArquivosEnvioNFEIndividual_V3_1(bool bGerarEnvio, DateTime? dInicial, DateTime? dFinal,
                string sCaminhoGravarXML, int iEmpresa, int? iNumr_NF, ref int iArquivosGerados, ref string sArquivoGerado, string sSerieNF, int? iFkAdmCli)
        {
            // Set when any item of the current invoice is a service line. It decides whether the
            // <ISSQNtot> block follows the ICMS totals.
            Boolean bISSQN = false;
            // This header object is the query filter passed to ListGNFE_NF_Header. In send mode it
            // also carries flag_enviado "N"; otherwise flag_enviado stays null.
            GNFE_NF_Header transHeader = new GNFE_NF_Header();
            transHeader.flag_enviado = (bGerarEnvio) ? "N" : null;
            transHeader.cod_empresa = iEmpresa;
            transHeader.fk_adm_cli = iFkAdmCli;

            // The number is copied only when iNumr_NF has a value, and the series only when
            // sSerieNF differs from the empty string. The same sSerieNF is reused later for the
            // purpose-2 reference lookup.
            if (iNumr_NF != null) transHeader.numr_nf = iNumr_NF;
            if (sSerieNF != string.Empty) transHeader.numr_serie = sSerieNF;

            // Company settings are read through lstEmp[0] throughout the loop. This query must
            // return at least one row, or the first such index throws ArgumentOutOfRangeException
            // while the first invoice is being built.
            Empresa vEmpr = new Empresa();
            vEmpr.cod_emp = iEmpresa;
            vEmpr.fk_adm_cli = iFkAdmCli;

            List<Empresa> lstEmp = EmpresaFacade.Instance.ListEmpresa(vEmpr);
            List<GNFE_NF_Header> lstNotas = GNFE_NF_HeaderFacade.Instance.ListGNFE_NF_Header(transHeader);
            // With no matching header the method returns without touching either ref output.
            if (lstNotas.Count > 0)
            {
                foreach (GNFE_NF_Header item in lstNotas)
                {
                    bISSQN = false;
                    // A fresh helper is made for each invoice. Here it is used only to compute the
                    // access-key check digit.
                    UnitxtTOxmlClass funcoes = new UnitxtTOxmlClass();

                    String sChaveTemp = String.Empty;

                    // Key body, 43 digits when each value fits its width: first two characters of
                    // cod_municio_uf, yyMM of emission, 14 CNPJ digits after stripping '.', '-'
                    // and '/', model 55, series to 3 digits, number to 9, emission type 1, then
                    // the number again to 8. Example: 35, March 2015, CNPJ 12345678000190, series
                    // 1, number 123 give 35 1503 12345678000190 55 001 000000123 1 00000123
                    // (spaces added here). Series and number go through int.Parse of their text,
                    // so both must be numeric.
                    sChaveTemp = item.cod_municio_uf.Substring(0, 2) + item.data_emissao.ToString("yyMM") +
                                       item.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "").Substring(0, 14) +
                                       "55" + int.Parse(item.numr_serie.ToString()).ToString("000") + int.Parse(item.numr_nf.ToString()).ToString("000000000") +
                                       "1" + int.Parse(item.numr_nf.ToString()).ToString("00000000");

                    // The check digit is computed from the key body. Its text is appended in the
                    // Id attribute, in <cDV> and in the file name, so all three agree.
                    Int32 iDigito = funcoes.GerarDigito(sChaveTemp);

                    String sChaveTempDigito = iDigito.ToString();

                    // One builder per invoice. The element order in the output is exactly the
                    // order of the Append calls, so moving a call moves its element.
                    StringBuilder xml = new StringBuilder();
                    // The default namespace is declared on the root, so every unprefixed element
                    // appended later belongs to the NF-e namespace once the string is parsed.
                    xml.Append("<NFe xmlns=" + "\"http://www.portalfiscal.inf.br/nfe\"" + ">");
                    // Id is "NFe" followed by the key body and the check digit. The same key plus
                    // digit later names the saved file.
                    xml.Append("<infNFe versao=\"3.10\" Id=\"NFe" + sChaveTemp + sChaveTempDigito + "\" >");
                    xml.Append("<ide>");
                    xml.Append("<cUF>" + item.cod_municio_uf.Substring(0, 2) + "</cUF>");
                    // For numbers of up to eight digits, this equals the last eight digits of the
                    // key body, which used the same number at the same width.
                    xml.Append("<cNF>" + item.numr_nf.ToString().PadLeft(8, '0') + "</cNF>");
                    // Only lower-case ç and ã are replaced before TextoXml; other accented letters
                    // are not changed at this step.
                    xml.Append("<natOp>" + TextoXml(item.natureza_operacao.Replace("ç", "c").Replace("ã", "a")) + "</natOp>");
                    xml.Append("<indPag>" + item.indPag + "</indPag>");
                    xml.Append("<mod>55</mod>");
                    xml.Append("<serie>" + item.numr_serie + "</serie>");
                    xml.Append("<nNF>" + item.numr_nf.ToString() + "</nNF>");
                    // The zzz specifier appends the UTC offset, for example
                    // 2015-03-10T14:05:00-03:00. For local or unspecified values the offset is the
                    // machine's time zone. The 'T' is copied literally because it is not a .NET
                    // format specifier.
                    xml.Append("<dhEmi>" + item.data_emissao.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</dhEmi>");

                    #region dhSaiEnt
                    // DateTime.MinValue means there is no exit date, and the element is omitted.
                    // Any exception in this step is swallowed, so a failing value also just leaves
                    // <dhSaiEnt> out.
                    try
                    {
                        if (item.data_saida != DateTime.MinValue)
                        {
                            xml.Append("<dhSaiEnt>" + item.data_saida.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</dhSaiEnt>");
                        }
                    }
                    catch (Exception)
                    { }
                    #endregion

                    xml.Append("<tpNF>" + item.tp_nf + "</tpNF>");
                    xml.Append("<idDest>" + item.idDest + "</idDest>");
                    xml.Append("<cMunFG>" + item.cod_cidade_ibge.ToString() + "</cMunFG>");
                    // A company layout_danfe of exactly "R" gives print type 1. Any other value,
                    // including lower-case "r", gives 2. layout_danfe must not be null, since
                    // Equals is called on it.
                    xml.Append("<tpImp>" + ((!lstEmp[0].layout_danfe.Equals("R")) ? "2" : "1") + "</tpImp>");
                    // The emission type is fixed at 1, matching the 1 placed in the key body.
                    // Changing one without the other makes the Id and this field disagree.
                    xml.Append("<tpEmis>1</tpEmis>");
                    xml.Append("<cDV>" + sChaveTempDigito + "</cDV>");
                    // The environment comes from the company row, not from the invoice, so every
                    // invoice in one run shares it.
                    xml.Append("<tpAmb>" + lstEmp[0].tipo_ambiente_nfe.ToString() + "</tpAmb>");
                    xml.Append("<finNFe>" + item.finNFE + "</finNFe>");
                    // "S" in either case marks a final-consumer sale; anything else gives 0.
                    xml.Append("<indFinal>" + ((item.consumidor_final.ToUpper().Equals("S")) ? "1" : "0") + "</indFinal>");
                    xml.Append("<indPres>" + item.indPres + "</indPres>");
                    // The issuing process and the application version are fixed values.
                    xml.Append("<procEmi>0</procEmi>");
                    xml.Append("<verProc>NFE MODULOS</verProc>");

                    // For purpose 1, each stored coupon row becomes its own <NFref><refECF>, and
                    // no rows means no reference. NFref elements come in a fixed order: coupons,
                    // then purpose 2 or 4 references, then export keys taken from the lines.
                    if (item.finNFE.Equals("1"))
                    {
                        GNFE_NF_Cupom cupom = new GNFE_NF_Cupom();
                        cupom.cod_empresa = item.cod_empresa;
                        cupom.numr_nf = int.Parse(item.numr_nf.ToString());
                        cupom.numr_serie = item.numr_serie;
                        cupom.fk_adm_cli = iFkAdmCli;

                        List<GNFE_NF_Cupom> lstcupom = GNFE_NF_CupomFacade.Instance.ListGNFE_NF_Cupom(cupom);
                        if (lstcupom.Count > 0)
                        {

                            foreach (GNFE_NF_Cupom itemlstcupom in lstcupom)
                            {
                                xml.Append("<NFref>");
                                xml.Append("<refECF>");
                                xml.Append("<mod>" + itemlstcupom.mod_doc_fiscal + "</mod>");
                                xml.Append("<nECF>" + itemlstcupom.numr_ecf + "</nECF>");
                                xml.Append("<nCOO>" + itemlstcupom.numr_coo + "</nCOO>");
                                xml.Append("</refECF>");
                                xml.Append("</NFref>");
                            }
                        }
                    }
                    // Purpose "2" looks up the referenced invoice by number, using the series
                    // passed in (no filter when empty), and cites its stored access key. When
                    // no such invoice is found, no NFref is written.
                    if (item.finNFE.Equals("2"))
                    {
                        GNFE_NF_Header transHeaderRef = new GNFE_NF_Header();
                        transHeaderRef.numr_nf = item.nf_referenciada;
                        transHeaderRef.numr_serie = sSerieNF;
                        transHeaderRef.cod_empresa = item.cod_empresa;
                        transHeaderRef.fk_adm_cli = iFkAdmCli;

                        List<GNFE_NF_Header> lstNotasRef = GNFE_NF_HeaderFacade.Instance.ListGNFE_NF_Header(transHeaderRef);
                        if (lstNotasRef.Count > 0)
                        {
                            xml.Append("<NFref>");
                            xml.Append("<refNFe>" + lstNotasRef[0].chave_acesso + "</refNFe>");
                            xml.Append("</NFref>");
                        }
                    }
                    else
                        if (item.finNFE.Equals("4"))
                    {
                        // Purpose 4 takes a comma-separated list of access keys, one NFref each.
                        // Items are written exactly as split, without trimming, and an empty field
                        // gives one empty refNFe.
                        foreach (String itemNF in item.chave_acesso_nf_ref.Split(','))
                        {
                            xml.Append("<NFref>");
                            xml.Append("<refNFe>" + itemNF + "</refNFe>");
                            xml.Append("</NFref>");
                        }
                    }

                    // The lines are fetched before </ide> is written because export lines add
                    // their own NFref entries inside <ide>. The same list then drives the <det>
                    // loop.
                    GNFE_NF_Lines transLines = new GNFE_NF_Lines();
                    transLines.cod_empresa = item.cod_empresa;
                    transLines.numr_nf = int.Parse(item.numr_nf.ToString());
                    transLines.numr_serie = item.numr_serie;
                    transLines.fk_adm_cli = iFkAdmCli;
                    List<GNFE_NF_Lines> lstLines = GNFE_NF_LinesFacade.Instance.ListGNFE_NF_Lines(transLines);

                    #region REFERENCIA EXPORTACAO
                    // Holds the keys already referenced, so a key shared by several export lines
                    // is written once. Example: three lines with CFOP 7101 and keys A, A, B give
                    // two NFref entries, A then B.
                    List<String> lstRefNfeExport = new List<string>();
                    if (lstLines.Count > 0)
                    {
                        for (int i = 0; i < lstLines.Count; i++)
                        {
                            // Only lines whose CFOP starts with 7 count, and a key that is blank
                            // after trimming or equal to "0" is skipped. exportacao_chave_acesso
                            // must not be null, because Trim is called before the emptiness test.
                            if (lstLines[i].cod_cfop.StartsWith("7") && !string.IsNullOrEmpty(lstLines[i].exportacao_chave_acesso.Trim()) && lstLines[i].exportacao_chave_acesso.Trim() != "0")
                            {
                                if (!lstRefNfeExport.Contains(lstLines[i].exportacao_chave_acesso.Trim()))
                                {
                                    xml.Append("<NFref>");
                                    xml.Append("<refNFe>" + lstLines[i].exportacao_chave_acesso.Trim() + "</refNFe>");
                                    xml.Append("</NFref>");

                                    lstRefNfeExport.Add(lstLines[i].exportacao_chave_acesso.Trim());
                                }
                            }
                        }
                    }
                    #endregion

                    xml.Append("</ide>");
                    xml.Append("<emit>");
                    // Punctuation is removed from the CNPJ, giving only digits for the usual
                    // formatted value. The key body took the first 14 of these.
                    xml.Append("<CNPJ>" + item.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                    xml.Append("<xNome>" + TextoXml(item.nome_razao_emitente) + "</xNome>");
                    xml.Append("<xFant>" + TextoXml(item.nome_fantasia_emitente) + "</xFant>");
                    xml.Append("<enderEmit>");
                    xml.Append("<xLgr>" + TextoXml(item.logradouro_emitente) + "</xLgr>");
                    xml.Append("<nro>" + TextoXml(item.numero_emitente) + "</nro>");
                    xml.Append("<xBairro>" + TextoXml(item.bairro_emitente) + "</xBairro>");
                    xml.Append("<cMun>" + item.ibge_municipio_emitente + "</cMun>");
                    xml.Append("<xMun>" + TextoXml(item.nome_cida_emitente) + "</xMun>");
                    xml.Append("<UF>" + item.uf_emitente + "</UF>");
                    xml.Append("<CEP>" + item.cep_emitente + "</CEP>");
                    xml.Append("<cPais>1058</cPais>");
                    xml.Append("<xPais>BRASIL</xPais>");
                    // An empty phone is replaced by "."; the recipient phone follows the same
                    // rule.
                    xml.Append("<fone>" + ((item.telefone_emitente.ToString() != string.Empty) ? item.telefone_emitente : ".") + "</fone>");
                    xml.Append("</enderEmit>");
                    // An empty state registration is written as ISENTO.
                    xml.Append("<IE>" + ((item.inscr_est_emitente != string.Empty) ? item.inscr_est_emitente : "ISENTO") + "</IE>");
                    // IEST is added only when iesubtribut differs from the empty string.
                    if (item.iesubtribut != string.Empty)
                        xml.Append("<IEST>" + item.iesubtribut + "</IEST>");
                    // A CRT stored on the invoice wins. Otherwise it is derived from the company:
                    // simples "S" with simples_exced_fat not "S" gives 1, simples_exced_fat "S"
                    // gives 2 whatever simples is, and anything else gives 3. Example: simples "S"
                    // and simples_exced_fat "S" give 2; "N" and "N" give 3.
                    if (item.crt != null && item.crt != string.Empty)
                        xml.Append("<CRT>" + item.crt +"</CRT>");
                    else
                        xml.Append("<CRT>" + ((lstEmp[0].simples == "S" && lstEmp[0].simples_exced_fat != "S") ? "1" : ((lstEmp[0].simples_exced_fat == "S") ? "2" : "3")) + "</CRT>");
                    xml.Append("</emit>");
                    xml.Append("<dest>");

                    // Recipient identity is chosen in order: CNPJ, then CPF, then, for a city
                    // named EXTERIOR in any case, the state-registration field as the foreign id.
                    // A domestic recipient with neither CNPJ nor CPF gets no identity element.
                    if (item.cnpj_destinatario != null && !item.cnpj_destinatario.Equals(string.Empty))
                        xml.Append("<CNPJ>" + item.cnpj_destinatario + "</CNPJ>");
                    else if (item.cpf_destinatario != null && !item.cpf_destinatario.Equals(string.Empty))
                        xml.Append("<CPF>" + item.cpf_destinatario + "</CPF>");
                    else if (item.nome_cida_destinatario.ToUpper() == "EXTERIOR")
                        xml.Append("<idEstrangeiro>" + item.inscr_est_destinatario + "</idEstrangeiro>");

                    // Only upper-case Ú is replaced here before TextoXml.
                    xml.Append("<xNome>" + TextoXml(item.nome_razao_destinatario.ToString().Replace("Ú", "U")) + "</xNome>");
                    xml.Append("<enderDest>");
                    xml.Append("<xLgr>" + TextoXml(item.logradouro_destinatario) + "</xLgr>");
                    xml.Append("<nro>" + TextoXml(item.numero_destinatario) + "</nro>");

                    // The city name EXTERIOR, compared upper-cased, is the foreign-recipient
                    // switch used throughout. It forces district and state to EX, drops the IE
                    // element and, in freight mode 1, sets the carrier state to EX.
                    if (item.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                        xml.Append("<xBairro>" + TextoXml(item.bairro_destinatario) + "</xBairro>");
                    else
                        xml.Append("<xBairro>EX</xBairro>");

                    xml.Append("<cMun>" + item.ibge_municipio_destinatario + "</cMun>");
                    xml.Append("<xMun>" + TextoXml(item.nome_cida_destinatario) + "</xMun>");

                    if (item.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                        xml.Append("<UF>" + item.uf_destinatario + "</UF>");
                    else
                        xml.Append("<UF>EX</UF>");


                    xml.Append("<CEP>" + item.cep_destinatario + "</CEP>");
                    // The country code is read from cod_pais_emitenmte and the country name from
                    // nome_pais_destinatario.
                    xml.Append("<cPais>" + item.cod_pais_emitenmte + "</cPais>");
                    xml.Append("<xPais>" + TextoXml(item.nome_pais_destinatario) + "</xPais>");
                    xml.Append("<fone>" + ((item.telefone_destinatario.ToString() != string.Empty) ? item.telefone_destinatario : ".") + "</fone>");
                    xml.Append("</enderDest>");
                    xml.Append("<indIEDest>" + item.indIEDest + "</indIEDest>");
                    // IE is written only for a domestic recipient whose indIEDest is "1" or "9"
                    // and whose registration text is not empty. With indIEDest "2" or an empty
                    // value, no IE element appears.
                    if (item.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                    {
                        if (item.indIEDest == "1" || item.indIEDest == "9")
                        {
                            if (item.inscr_est_destinatario.ToString() != string.Empty)
                                xml.Append("<IE>" + ((item.inscr_est_destinatario.ToString() != string.Empty) ? item.inscr_est_destinatario.ToString() : "ISENTO") + "</IE>");
                        }
                    }
                    // The SUFRAMA registration is added only when it is neither null nor empty.
                    if (item.inscricao_suframa != null && item.inscricao_suframa != string.Empty)
                        xml.Append("<ISUF>" + item.inscricao_suframa + "</ISUF>");
                    xml.Append("</dest>");

                    #region AUTORIZACAO DOWNLOAD
                    // Each comma-separated entry of the company setting becomes a CPF when it has
                    // exactly 11 characters and a CNPJ otherwise, all inside one <autXML>.
                    // Example: "12345678901,12345678000190" gives one CPF, then one CNPJ. Entries
                    // are not trimmed, so a space counts toward the length.
                    if (!string.IsNullOrEmpty(lstEmp[0].cpf_cnpj_download_xml))
                    {
                        xml.Append("<autXML>");
                        foreach (string sDownload in lstEmp[0].cpf_cnpj_download_xml.Split(','))
                        {
                            if (sDownload.Length == 11)
                                xml.Append("<CPF>" + sDownload + "</CPF>");
                            else
                                xml.Append("<CNPJ>" + sDownload + "</CNPJ>");
                        }
                        xml.Append("</autXML>");
                    }
                    #endregion

                    // Everything from here to the save is inside this test. An invoice with no
                    // lines is therefore never closed, parsed or saved, and it leaves both ref
                    // outputs unchanged.
                    if (lstLines.Count > 0)
                    {
                        for (int i = 0; i < lstLines.Count; i++)
                        {
                            // Item numbers are positional: 1 for the first line returned. The
                            // stored item field is used only to look up the tax rows.
                            xml.Append("<det nItem=\"" + (i + 1).ToString() + "\">");
                            xml.Append("<prod>");
                            // When the product code is empty, the description is used instead, cut
                            // to its first 60 characters when longer.
                            xml.Append("<cProd>" + TextoXml((lstLines[i].cod_produto != string.Empty) ? lstLines[i].cod_produto :
                                                  (lstLines[i].dsc_produto.Length <= 60) ? lstLines[i].dsc_produto : lstLines[i].dsc_produto.Substring(0, 60)) + "</cProd>");

                            // The EAN is sent only when the company enables it and the line has
                            // one; otherwise an empty <cEAN/> is written. The <cEANTrib/> below is
                            // always empty.
                            if (lstEmp[0].envia_cean_xml == "S")
                            {
                                if (lstLines[i].cean != string.Empty && lstLines[i].cean != null)
                                    xml.Append("<cEAN>" + lstLines[i].cean + "</cEAN>");
                                else
                                    xml.Append("<cEAN/>");
                            }
                            else
                                xml.Append("<cEAN/>");

                            // The description is trimmed and its hyphens become spaces before
                            // TextoXml.
                            xml.Append("<xProd>" + TextoXml(lstLines[i].dsc_produto.ToString().Trim().Replace("-"," ")) + "</xProd>");
                            // An empty NCM is sent as 99.
                            xml.Append("<NCM>" + ((lstLines[i].cod_ncm != string.Empty) ? lstLines[i].cod_ncm : "99") + "</NCM>");

                            #region INFORMACAO ICMS
                            // ICMS row for this item; only the first row returned is used. The
                            // same list feeds the CEST test, the ICMS group and the ICMSUFDest
                            // group, so it is queried once per line, before <CFOP>.
                            GNFE_NF_Icms transIcms = new GNFE_NF_Icms();
                            transIcms.cod_empresa = item.cod_empresa;
                            transIcms.numr_nf = int.Parse(item.numr_nf.ToString());
                            transIcms.item = lstLines[i].item;
                            transIcms.numr_serie = item.numr_serie;
                            transIcms.fk_adm_cli = iFkAdmCli;
                            List<GNFE_NF_Icms> lstIcms = GNFE_NF_IcmsFacade.Instance.ListGNFE_NF_Icms(transIcms);

                            // && binds tighter than ||. So the vICMSST > 0 test applies only to
                            // CST "900", and every other code listed writes <CEST> whatever its ST
                            // value. A line with no ICMS record gets no CEST and no ICMS group.
                            if (lstIcms.Count > 0 && (lstIcms[0].cst == "10" || lstIcms[0].cst == "30" || lstIcms[0].cst == "60" || lstIcms[0].cst == "70" || lstIcms[0].cst == "90" ||
                                lstIcms[0].cst =="201"|| lstIcms[0].cst == "202" || lstIcms[0].cst == "203" || lstIcms[0].cst == "500" || lstIcms[0].cst == "900" && lstIcms[0].vICMSST > 0))
                                xml.Append("<CEST>" + lstIcms[0].cest + "</CEST>");
                            #endregion

                            xml.Append("<CFOP>" + lstLines[i].cod_cfop + "</CFOP>");
                            // The unit defaults to COM when empty. uTrib uses the same value and
                            // qTrib repeats qCom, so the commercial and taxable units never
                            // differ.
                            xml.Append("<uCom>" + ((lstLines[i].cod_unidade_medida != string.Empty) ? lstLines[i].cod_unidade_medida : "COM") + "</uCom>");
                            // Formatting uses the current culture, and the comma-to-dot
                            // replacement turns a decimal comma into the dot the XML needs. The
                            // patterns have no group separator, so no other comma can appear.
                            // Example: 2.5 under a comma culture gives "2,5000", sent as "2.5000".
                            xml.Append("<qCom>" + lstLines[i].qtde.ToString("0.0000").Replace(",", ".") + "</qCom>");

                            // The unit price uses the company's casas_decimais when it is above 2,
                            // and four decimals otherwise. Example: 6 gives the pattern 0.000000,
                            // so 12.3456789 becomes 12.345679. A value of 3 gives three decimals,
                            // one fewer than the four used for 2 or less.
                            if (lstEmp[0].casas_decimais > 2)
                                xml.Append("<vUnCom>" + lstLines[i].vlr_unitario.ToString("0." + new string('0', lstEmp[0].casas_decimais)).Replace(",", ".") + "</vUnCom>");
                            else
                                xml.Append("<vUnCom>" + lstLines[i].vlr_unitario.ToString("0.0000").Replace(",", ".") + "</vUnCom>");

                            xml.Append("<vProd>" + lstLines[i].total_produto.ToString("0.00").Replace(",", ".") + "</vProd>");
                            xml.Append("<cEANTrib/>");
                            xml.Append("<uTrib>" + ((lstLines[i].cod_unidade_medida != string.Empty) ? lstLines[i].cod_unidade_medida : "COM") + "</uTrib>");
                            xml.Append("<qTrib>" + lstLines[i].qtde.ToString("0.0000").Replace(",", ".") + "</qTrib>");

                            if (lstEmp[0].casas_decimais > 2)
                                xml.Append("<vUnTrib>" + lstLines[i].vlr_unitario.ToString("0." + new string('0', lstEmp[0].casas_decimais)).Replace(",", ".") + "</vUnTrib>");
                            else
                                xml.Append("<vUnTrib>" + lstLines[i].vlr_unitario.ToString("0.0000").Replace(",", ".") + "</vUnTrib>");

                            #region VALOR FRETE/SEGURO
                            // Freight, insurance, discount and other expenses are each written
                            // only when positive.
                            if (lstLines[i].vFrete > 0)
                                xml.Append("<vFrete>" + lstLines[i].vFrete.ToString("0.00").Replace(",", ".") + "</vFrete>");

                            if (lstLines[i].vSeguro > 0)
                                xml.Append("<vSeg>" + lstLines[i].vSeguro.ToString("0.00").Replace(",", ".") + "</vSeg>");

                            if (lstLines[i].desconto > 0)
                                xml.Append("<vDesc>" + lstLines[i].desconto.ToString("0.00").Replace(",", ".") + "</vDesc>");

                            if (lstLines[i].vDespAcessorias > 0)
                                xml.Append("<vOutro>" + lstLines[i].vDespAcessorias.ToString("0.00").Replace(",", ".") + "</vOutro>");
                            #endregion

                            #region INDIC. MONTA VALOR TOTAL NOTA
                            // indTot is 0 only when the CFOP record's nao_soma_em_produtos is "S"
                            // in any case. A missing CFOP record, or any exception during the
                            // lookup, gives 1.
                            try
                            {
                                CFOP vCfop = new CFOP();
                                vCfop.cod_cfop = lstLines[i].cod_cfop;
                                vCfop.fk_adm_cli = iFkAdmCli;
                                List<CFOP> lstCfop = CFOPFacade.Instance.ListCFOP(vCfop);

                                if (lstCfop.Count > 0)
                                {
                                    xml.Append("<indTot>" + ((lstCfop[0].nao_soma_em_produtos.ToUpper().Equals("S")) ? "0" : "1") + "</indTot>");
                                }
                                else
                                {
                                    xml.Append("<indTot>1</indTot>");
                                }
                            }
                            catch {
                                xml.Append("<indTot>1</indTot>");
                            }

                            #endregion

                            #region DADOS DA IMPORTACAO
                            // Import-declaration data is sent when nr_di is neither null, empty
                            // nor "0". Each line carries one <DI> with a single <adi>. data_di
                            // goes through ToString and then DateTime.Parse, so both steps use the
                            // current culture.
                            if (lstLines[i].nr_di != null && lstLines[i].nr_di != string.Empty && lstLines[i].nr_di != "0")
                            {
                                xml.Append("<DI>");
                                xml.Append("<nDI>" + lstLines[i].nr_di + "</nDI>");
                                xml.Append("<dDI>" + DateTime.Parse(lstLines[i].data_di.ToString()).ToString("yyyy-MM-dd") + "</dDI>");
                                xml.Append("<xLocDesemb>" + TextoXml(lstLines[i].xLocDesemb) + "</xLocDesemb>");
                                xml.Append("<UFDesemb>" + lstLines[i].UFDesemb + "</UFDesemb>");
                                xml.Append("<dDesemb>" + lstLines[i].dDesemb.ToString("yyyy-MM-dd") + "</dDesemb>");
                                xml.Append("<tpViaTransp>" + lstLines[i].tpViaTransp + "</tpViaTransp>");
                                xml.Append("<vAFRMM>" + lstLines[i].vAFRMM.ToString("0.00").Replace(",", ".") + "</vAFRMM>");
                                xml.Append("<tpIntermedio>" + lstLines[i].tpIntermedio + "</tpIntermedio>");
                                xml.Append("<CNPJ>" + lstLines[i].cnpj_adquirente + "</CNPJ>");
                                xml.Append("<UFTerceiro>" + lstLines[i].uf_adquirente + "</UFTerceiro>");
                                xml.Append("<cExportador>" + lstLines[i].cExportador + "</cExportador>");
                                xml.Append("<adi>");
                                xml.Append("<nAdicao>" + lstLines[i].nAdicao + "</nAdicao>");
                                xml.Append("<nSeqAdic>" + lstLines[i].nSeqAdic.ToString() + "</nSeqAdic>");
                                xml.Append("<cFabricante>" + lstLines[i].cFabricante + "</cFabricante>");
                                xml.Append("</adi>");
                                xml.Append("</DI>");
                            }
                            #endregion

                            #region DADOS COMBUSTIVEL
                            // The fuel group is added when the line's ANP code differs from the
                            // empty string. Its consumption state is always the issuer's state.
                            if (lstLines[i].cod_prod_anp != string.Empty)
                            {
                                xml.Append("<comb>");
                                xml.Append("<cProdANP>" + lstLines[i].cod_prod_anp + "</cProdANP>");
                                xml.Append("<UFCons>" + item.uf_emitente + "</UFCons>");
                                xml.Append("</comb>");
                            }
                            #endregion

                            #region DADOS COMPRA
                            // The order reference and the order item number are written together
                            // when xPed differs from the empty string.
                            if (lstLines[i].xPed != string.Empty)
                            {
                                xml.Append("<xPed>" + TextoXml(lstLines[i].xPed) + "</xPed>");
                                xml.Append("<nItemPed>" + lstLines[i].nItemPed.ToString() + "</nItemPed>");
                            }
                            #endregion

                            #region IMPORTACAO - EXPORTACAO
                            // Export detail applies only to CFOPs starting with 7. detExport opens
                            // when drawback, registration or key is set (not blank and not "0") or
                            // the quantity is positive; exportInd opens only for the last three.
                            // Example: a drawback number alone gives
                            // <detExport><nDraw>…</nDraw></detExport> with no exportInd.
                            double dQtdeExp = lstLines[i].exportacao_quantidade;
                            if (lstLines[i].cod_cfop.Substring(0, 1) == "7")
                            {
                                if (!string.IsNullOrEmpty(lstLines[i].exportacao_drawback.Trim()) && lstLines[i].exportacao_drawback.Trim() != "0" ||
                                    !string.IsNullOrEmpty(lstLines[i].exportacao_registro.Trim()) && lstLines[i].exportacao_registro.Trim() != "0" ||
                                    !string.IsNullOrEmpty(lstLines[i].exportacao_chave_acesso.Trim()) && lstLines[i].exportacao_chave_acesso.Trim() != "0" || dQtdeExp > 0)
                                {
                                    xml.Append("<detExport>");

                                    // nDraw and nRE are written untrimmed, as stored, while chNFe
                                    // uses the trimmed key.
                                    if (!string.IsNullOrEmpty(lstLines[i].exportacao_drawback.Trim()) && lstLines[i].exportacao_drawback.Trim() != "0")
                                        xml.Append("<nDraw>" + lstLines[i].exportacao_drawback + "</nDraw>");

                                    if (!string.IsNullOrEmpty(lstLines[i].exportacao_registro.Trim()) && lstLines[i].exportacao_registro.Trim() != "0" ||
                                        !string.IsNullOrEmpty(lstLines[i].exportacao_chave_acesso.Trim()) && lstLines[i].exportacao_chave_acesso.Trim() != "0" || dQtdeExp > 0)
                                    {
                                        xml.Append("<exportInd>");

                                        if (!string.IsNullOrEmpty(lstLines[i].exportacao_registro.Trim()) && lstLines[i].exportacao_registro.Trim() != "0")
                                            xml.Append("<nRE>" + lstLines[i].exportacao_registro + "</nRE>");

                                        if (!string.IsNullOrEmpty(lstLines[i].exportacao_chave_acesso.Trim()) && lstLines[i].exportacao_chave_acesso.Trim() != "0")
                                            xml.Append("<chNFe>" + lstLines[i].exportacao_chave_acesso.Trim() + "</chNFe>");

                                        // The exported quantity uses four decimals with a dot.
                                        if (dQtdeExp > 0)
                                            xml.Append("<qExport>" + dQtdeExp.ToString("0.0000").Replace(",", ".") + "</qExport>");

                                        xml.Append("</exportInd>");
                                    }
                                    xml.Append("</detExport>");
                                }
                            }
                            #endregion

                            xml.Append("</prod>");
                            xml.Append("<imposto>");

                            #region VLR_TOT_IMPOSTOS
                            // The per-item vTotTrib is written only for final-consumer invoices,
                            // the same test that sets indFinal to 1. Its value falls back to 0.00
                            // only when its text is empty.
                            if (item.consumidor_final.ToUpper().Equals("S"))
                            {
                                xml.Append("<vTotTrib>" + ((lstLines[i].vlr_tot_impostos.ToString() != string.Empty) ? lstLines[i].vlr_tot_impostos.ToString("0.00").Replace(",", ".") : "0.00") + "</vTotTrib>");
                            }
                            #endregion

                            // The ICMS group is chosen by the stored code of the first ICMS row. A
                            // code not matched by any branch, or no row at all, leaves <imposto>
                            // without an ICMS group.
                            if (lstIcms.Count > 0)
                            {
                                #region CST 00
                                // CST 00 fixes modBC at 3 and reads base_icms for vBC, as CST 10
                                // does. CST 20, 51, 70, Part, 90/99 and 900 read vBC instead.
                                if (lstIcms[0].cst == "00")
                                {
                                    xml.Append("<ICMS>");
                                    xml.Append("<ICMS00>");
                                    xml.Append("<orig>" + lstIcms[0].orig + "</orig>");
                                    xml.Append("<CST>" + lstIcms[0].cst.ToString() + "</CST>");
                                    xml.Append("<modBC>3</modBC>");
                                    xml.Append("<vBC>" + (((lstIcms[0].base_icms.ToString() != string.Empty) ? lstIcms[0].base_icms.ToString("0.00").Replace(",", ".") : "0.00")) + "</vBC>");
                                    xml.Append("<pICMS>" + (((lstIcms[0].percentual_icms.ToString() != string.Empty) ? lstIcms[0].percentual_icms.ToString("0.00").Replace(",", ".") : "0.00")) + "</pICMS>");
                                    xml.Append("<vICMS>" + lstIcms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    xml.Append("</ICMS00>");
                                    xml.Append("</ICMS>");
                                }
                                #endregion

                                #region CST 10
                                else if (lstIcms[0].cst == "10")
                                {
                                    // CST 10 writes the own-operation base, rate and value first,
                                    // then the substitution fields, all taken from the same row.
                                    xml.Append("<ICMS>");
                                    xml.Append("<ICMS10>");
                                    xml.Append("<orig>" + lstIcms[0].orig + "</orig>");
                                    xml.Append("<CST>" + lstIcms[0].cst.ToString() + "</CST>");
                                    xml.Append("<modBC>" + lstIcms[0].modBC + "</modBC>");
                                    xml.Append("<vBC>" + (((lstIcms[0].base_icms.ToString() != string.Empty) ? lstIcms[0].base_icms.ToString("0.00").Replace(",", ".") : "0.00")) + "</vBC>");
                                    xml.Append("<pICMS>" + lstIcms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    xml.Append("<vICMS>" + lstIcms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    xml.Append("<modBCST>" + lstIcms[0].modBCST.ToString() + "</modBCST>");
                                    xml.Append("<pMVAST>" + lstIcms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    xml.Append("<vBCST>" + ((lstIcms[0].vBCST.ToString() != string.Empty) ? lstIcms[0].vBCST.ToString("0.00").Replace(",", ".") : "0.00") + "</vBCST>");
                                    xml.Append("<pICMSST>" + lstIcms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    xml.Append("<vICMSST>" + lstIcms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    xml.Append("</ICMS10>");
                                    xml.Append("</ICMS>");
                                }
                                #endregion

                                #region CST 20
                                else if (lstIcms[0].cst == "20")
                                {
                                    xml.Append("<ICMS>");
                                    xml.Append("<ICMS20>");
                                    xml.Append("<orig>" + lstIcms[0].orig + "</orig>");
                                    xml.Append("<CST>" + lstIcms[0].cst.ToString() + "</CST>");
                                    xml.Append("<modBC>" + lstIcms[0].modBC + "</modBC>");
                                    xml.Append("<pRedBC>" + lstIcms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    xml.Append("<vBC>" + (((lstIcms[0].vBC.ToString() != string.Empty) ? lstIcms[0].vBC.ToString("0.00").Replace(",", ".") : "0.00")) + "</vBC>");
                                    xml.Append("<pICMS>" + lstIcms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    xml.Append("<vICMS>" + lstIcms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    // The desoneration value and its reason are written as a pair,
                                    // only when vICMSDeson is positive. The same rule holds in the
                                    // CST 30, 40 and 41 branches.
                                    if (lstIcms[0].vICMSDeson > 0)
                                    {
                                        xml.Append("<vICMSDeson>" + lstIcms[0].vICMSDeson.ToString("0.00").Replace(",", ".") + "</vICMSDeson>");
                                        xml.Append("<motDesICMS>" + lstIcms[0].motDesICMS + "</motDesICMS>");
                                    }
                                    xml.Append("</ICMS20>");
                                    xml.Append("</ICMS>");
                                }
                                #endregion

                                #region CST 30
                                else if (lstIcms[0].cst == "30")
                                {
                                    xml.Append("<ICMS>");
                                    xml.Append("<ICMS30>");
                                    xml.Append("<orig>" + lstIcms[0].orig + "</orig>");
                                    xml.Append("<CST>" + lstIcms[0].cst.ToString() + "</CST>");
                                    xml.Append("<modBCST>" + lstIcms[0].modBCST.ToString() + "</modBCST>");
                                    xml.Append("<pMVAST>" + lstIcms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    xml.Append("<pRedBCST>" + lstIcms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    xml.Append("<vBCST>" + ((lstIcms[0].vBCST.ToString() != string.Empty) ? lstIcms[0].vBCST.ToString("0.00").Replace(",", ".") : "0.00") + "</vBCST>");
                                    xml.Append("<pICMSST>" + lstIcms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    xml.Append("<vICMSST>" + lstIcms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    if (lstIcms[0].vICMSDeson > 0)
                                    {
                                        xml.Append("<vICMSDeson>" + lstIcms[0].vICMSDeson.ToString("0.00").Replace(",", ".") + "</vICMSDeson>");
                                        xml.Append("<motDesICMS>" + lstIcms[0].motDesICMS + "</motDesICMS>");
                                    }
                                    xml.Append("</ICMS30>");
                                    xml.Append("</ICMS>");
                                }
                                #endregion

                                #region CST 40 - 41 - 50
                                else if (lstIcms[0].cst == "40" || lstIcms[0].cst == "41" || lstIcms[0].cst == "50")
                                {
                                    // One ICMS40 group serves CST 40, 41 and 50. CST 50 never gets
                                    // the desoneration pair, even when vICMSDeson is positive.
                                    xml.Append("<ICMS>");
                                    xml.Append("<ICMS40>");
                                    xml.Append("<orig>" + lstIcms[0].orig + "</orig>");
                                    xml.Append("<CST>" + lstIcms[0].cst.ToString() + "</CST>");
                                    if (lstIcms[0].cst != "50" && lstIcms[0].vICMSDeson > 0)
                                    {
                                        xml.Append("<vICMSDeson>" + lstIcms[0].vICMSDeson.ToString("0.00").Replace(",", ".") + "</vICMSDeson>");
                                        xml.Append("<motDesICMS>" + lstIcms[0].motDesICMS + "</motDesICMS>");
                                    }
                                    xml.Append("</ICMS40>");
                                    xml.Append("</ICMS>");
                                }
                                #endregion

                                #region CST 51
                                else if (lstIcms[0].cst == "51")
                                {
                                    // CST 51 writes the operation ICMS, the deferral rate and the
                                    // deferred amount before the ICMS value itself, all from the
                                    // stored row.
                                    xml.Append("<ICMS>");
                                    xml.Append("<ICMS51>");
                                    xml.Append("<orig>" + lstIcms[0].orig + "</orig>");
                                    xml.Append("<CST>" + lstIcms[0].cst.ToString() + "</CST>");
                                    xml.Append("<modBC>" + lstIcms[0].modBC.ToString() + "</modBC>");
                                    xml.Append("<pRedBC>" + lstIcms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    xml.Append("<vBC>" + ((lstIcms[0].vBC.ToString() != string.Empty) ? lstIcms[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    xml.Append("<pICMS>" + lstIcms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    xml.Append("<vICMSOp>" + lstIcms[0].vICMSOp.ToString("0.00").Replace(",", ".") + "</vICMSOp>");
                                    xml.Append("<pDif>" + lstIcms[0].pDif.ToString("0.00").Replace(",", ".") + "</pDif>");
                                    xml.Append("<vICMSDif>" + lstIcms[0].vICMSDif.ToString("0.00").Replace(",", ".") + "</vICMSDif>");
                                    xml.Append("<vICMS>" + lstIcms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    xml.Append("</ICMS51>");
                                    xml.Append("</ICMS>");
                                }
                                #endregion

                                #region CST 60
                                else if (lstIcms[0].cst == "60")
                                {
                                    xml.Append("<ICMS>");
                                    xml.Append("<ICMS60>");
                                    xml.Append("<orig>" + lstIcms[0].orig + "</orig>");
                                    xml.Append("<CST>" + lstIcms[0].cst.ToString() + "</CST>");
                                    // CST 60 reports the retained base and ICMS from vBCST and
                                    // vICMSST, each only when positive. The ST and 500 branches
                                    // instead read vBCSTRet and vICMSSTRet and write them
                                    // unconditionally.
                                    if (lstIcms[0].vBCST > 0)
                                        xml.Append("<vBCSTRet>" + lstIcms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                    if (lstIcms[0].vICMSST > 0)
                                        xml.Append("<vICMSSTRet>" + lstIcms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                    xml.Append("</ICMS60>");
                                    xml.Append("</ICMS>");
                                }
                                #endregion

                                #region CST 70
                                else if (lstIcms[0].cst == "70")
                                {
                                    xml.Append("<ICMS>");
                                    xml.Append("<ICMS70>");
                                    xml.Append("<orig>" + lstIcms[0].orig + "</orig>");
                                    xml.Append("<CST>" + lstIcms[0].cst.ToString() + "</CST>");
                                    xml.Append("<modBC>" + lstIcms[0].modBC.ToString() + "</modBC>");
                                    xml.Append("<pRedBC>" + lstIcms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    xml.Append("<vBC>" + ((lstIcms[0].vBC.ToString() != string.Empty) ? lstIcms[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    xml.Append("<pICMS>" + lstIcms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    xml.Append("<vICMS>" + lstIcms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");

                                    xml.Append("<modBCST>" + lstIcms[0].modBCST.ToString() + "</modBCST>");
                                    xml.Append("<pMVAST>" + lstIcms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    xml.Append("<pRedBCST>" + lstIcms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    xml.Append("<vBCST>" + lstIcms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    xml.Append("<pICMSST>" + lstIcms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    xml.Append("<vICMSST>" + lstIcms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    xml.Append("</ICMS70>");
                                    xml.Append("</ICMS>");
                                }
                                #endregion

                                #region CST PART
                                else if (lstIcms[0].cst == "Part")
                                {
                                    // This branch is chosen by the stored code "Part", and that
                                    // same text is written inside <CST>. UFST is written as its
                                    // text.
                                    xml.Append("<ICMS>");
                                    xml.Append("<ICMSPart>");
                                    xml.Append("<orig>" + lstIcms[0].orig + "</orig>");
                                    xml.Append("<CST>" + lstIcms[0].cst.ToString() + "</CST>");
                                    xml.Append("<modBC>" + lstIcms[0].modBC.ToString() + "</modBC>");
                                    xml.Append("<vBC>" + ((lstIcms[0].vBC.ToString() != string.Empty) ? lstIcms[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    xml.Append("<pRedBC>" + lstIcms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    xml.Append("<pICMS>" + lstIcms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    xml.Append("<vICMS>" + lstIcms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    xml.Append("<modBCST>" + lstIcms[0].modBCST.ToString() + "</modBCST>");
                                    xml.Append("<pMVAST>" + lstIcms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    xml.Append("<pRedBCST>" + lstIcms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    xml.Append("<vBCST>" + lstIcms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    xml.Append("<pICMSST>" + lstIcms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    xml.Append("<vICMSST>" + lstIcms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    xml.Append("<pBCOp>" + lstIcms[0].pBCOp.ToString("0.00").Replace(",", ".") + "</pBCOp>");
                                    xml.Append("<UFST>" + lstIcms[0].UFST.ToString() + "</UFST>");
                                    xml.Append("</ICMSPart>");
                                    xml.Append("</ICMS>");
                                }
                                #endregion

                                #region CST ST
                                else if (lstIcms[0].cst == "ST")
                                {
                                    // This branch is chosen by the stored code "ST". All four
                                    // retained and destination values are always written, zeros
                                    // included.
                                    xml.Append("<ICMS>");
                                    xml.Append("<ICMSST>");
                                    xml.Append("<orig>" + lstIcms[0].orig + "</orig>");
                                    xml.Append("<CST>" + lstIcms[0].cst.ToString() + "</CST>");
                                    xml.Append("<vBCSTRet>" + lstIcms[0].vBCSTRet.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                    xml.Append("<vICMSSTRet>" + lstIcms[0].vICMSSTRet.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                    xml.Append("<vBCSTDest>" + lstIcms[0].vBCSTDest.ToString("0.00").Replace(",", ".") + "</vBCSTDest>");
                                    xml.Append("<vICMSSTDest>" + lstIcms[0].vICMSSTDest.ToString("0.00").Replace(",", ".") + "</vICMSSTDest>");
                                    xml.Append("</ICMSST>");
                                    xml.Append("</ICMS>");
                                }
                                #endregion

                                #region CST 101
                                else if (lstIcms[0].cst == "101")
                                {
                                    // Codes from 101 up are written as <CSOSN> instead of <CST>,
                                    // taken from the same cst field.
                                    xml.Append("<ICMS>");
                                    xml.Append("<ICMSSN101>");
                                    xml.Append("<orig>" + lstIcms[0].orig + "</orig>");
                                    xml.Append("<CSOSN>" + lstIcms[0].cst + "</CSOSN>");
                                    xml.Append("<pCredSN>" + lstIcms[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                    xml.Append("<vCredICMSSN>" + lstIcms[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                    xml.Append("</ICMSSN101>");
                                    xml.Append("</ICMS>");
                                }
                                #endregion

                                #region CST 102 - 103 - 300 - 400
                                else if (lstIcms[0].cst == "102" || lstIcms[0].cst == "103" || lstIcms[0].cst == "300" || lstIcms[0].cst == "400")
                                {
                                    // CSOSN 102, 103, 300 and 400 share the ICMSSN102 group, which
                                    // carries only the origin and the code.
                                    xml.Append("<ICMS>");
                                    xml.Append("<ICMSSN102>");
                                    xml.Append("<orig>" + lstIcms[0].orig + "</orig>");
                                    xml.Append("<CSOSN>" + lstIcms[0].cst + "</CSOSN>");
                                    xml.Append("</ICMSSN102>");
                                    xml.Append("</ICMS>");
                                }
                                #endregion


                                #region CST 201
                                else if (lstIcms[0].cst == "201")
                                {
                                    xml.Append("<ICMS>");
                                    xml.Append("<ICMSSN201>");
                                    xml.Append("<orig>" + lstIcms[0].orig + "</orig>");
                                    xml.Append("<CSOSN>" + lstIcms[0].cst + "</CSOSN>");
                                    xml.Append("<modBCST>" + lstIcms[0].modBCST + "</modBCST>");
                                    // For CSOSN 201, 202, 203 and 900, pMVAST and pRedBCST are
                                    // omitted when not positive. The other values are always
                                    // written, zeros included.
                                    if (lstIcms[0].pMVAST > 0)
                                        xml.Append("<pMVAST>" + lstIcms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");

                                    if (lstIcms[0].pRedBCST > 0)
                                    {
                                        xml.Append("<pRedBCST>" + lstIcms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    }
                                    xml.Append("<vBCST>" + lstIcms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    xml.Append("<pICMSST>" + lstIcms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    xml.Append("<vICMSST>" + lstIcms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    xml.Append("<pCredSN>" + lstIcms[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                    xml.Append("<vCredICMSSN>" + lstIcms[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                    xml.Append("</ICMSSN201>");
                                    xml.Append("</ICMS>");
                                }
                                #endregion

                                #region CST 202 - 203
                                else if (lstIcms[0].cst == "202" || lstIcms[0].cst == "203")
                                {
                                    xml.Append("<ICMS>");
                                    // CSOSN 202 and 203 share ICMSSN202, which has the same fields
                                    // as the 201 branch except the two credit fields.
                                    xml.Append("<ICMSSN202>");
                                    xml.Append("<orig>" + lstIcms[0].orig + "</orig>");
                                    xml.Append("<CSOSN>" + lstIcms[0].cst + "</CSOSN>");
                                    xml.Append("<modBCST>" + lstIcms[0].modBCST + "</modBCST>");
                                    if (lstIcms[0].pMVAST > 0)
                                        xml.Append("<pMVAST>" + lstIcms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");

                                    if (lstIcms[0].pRedBCST > 0)
                                    {
                                        xml.Append("<pRedBCST>" + lstIcms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    }
                                    xml.Append("<vBCST>" + lstIcms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    xml.Append("<pICMSST>" + lstIcms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    xml.Append("<vICMSST>" + lstIcms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    xml.Append("</ICMSSN202>");
                                    xml.Append("</ICMS>");
                                }
                                #endregion

                                #region CST 500
                                else if (lstIcms[0].cst == "500")
                                {
                                    xml.Append("<ICMS>");
                                    xml.Append("<ICMSSN500>");
                                    xml.Append("<orig>" + lstIcms[0].orig + "</orig>");
                                    xml.Append("<CSOSN>" + lstIcms[0].cst + "</CSOSN>");
                                    xml.Append("<vBCSTRet>" + lstIcms[0].vBCSTRet.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                    xml.Append("<vICMSSTRet>" + lstIcms[0].vICMSSTRet.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                    xml.Append("</ICMSSN500>");
                                    xml.Append("</ICMS>");
                                }
                                #endregion

                                #region CST 900
                                else if (lstIcms[0].cst == "900")
                                {
                                    xml.Append("<ICMS>");
                                    // CSOSN 900 also omits pRedBC when it is not positive. It
                                    // carries own and substitution values plus the credit fields.
                                    xml.Append("<ICMSSN900>");
                                    xml.Append("<orig>" + lstIcms[0].orig + "</orig>");
                                    xml.Append("<CSOSN>" + lstIcms[0].cst + "</CSOSN>");
                                    xml.Append("<modBC>" + lstIcms[0].modBC.ToString() + "</modBC>");
                                    xml.Append("<vBC>" + lstIcms[0].vBC.ToString("0.00").Replace(",", ".") + "</vBC>");

                                    if (lstIcms[0].pRedBC > 0)
                                    {
                                        xml.Append("<pRedBC>" + lstIcms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    }

                                    xml.Append("<pICMS>" + lstIcms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    xml.Append("<vICMS>" + lstIcms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    xml.Append("<modBCST>" + lstIcms[0].modBCST.ToString() + "</modBCST>");
                                    if (lstIcms[0].pMVAST > 0)
                                        xml.Append("<pMVAST>" + lstIcms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");

                                    if (lstIcms[0].pRedBCST > 0)
                                    {
                                        xml.Append("<pRedBCST>" + lstIcms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    }
                                    xml.Append("<vBCST>" + lstIcms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    xml.Append("<pICMSST>" + lstIcms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    xml.Append("<vICMSST>" + lstIcms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    xml.Append("<pCredSN>" + lstIcms[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                    xml.Append("<vCredICMSSN>" + lstIcms[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                    xml.Append("</ICMSSN900>");
                                    xml.Append("</ICMS>");
                                }
                                #endregion

                                #region CST 99 - 90
                                else if (lstIcms[0].cst == "99" || lstIcms[0].cst == "90")
                                {
                                    // Codes 99 and 90 both produce ICMS90, with the stored code in
                                    // <CST>; only base, rate and value are sent.
                                    xml.Append("<ICMS>");
                                    xml.Append("<ICMS90>");
                                    xml.Append("<orig>" + lstIcms[0].orig + "</orig>");
                                    xml.Append("<CST>" + lstIcms[0].cst + "</CST>");
                                    xml.Append("<modBC>" + lstIcms[0].modBC + "</modBC>");
                                    xml.Append("<vBC>" + (((lstIcms[0].vBC.ToString() != string.Empty) ? lstIcms[0].vBC.ToString("0.00").Replace(",", ".") : "0.00")) + "</vBC>");
                                    xml.Append("<pICMS>" + lstIcms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    xml.Append("<vICMS>" + lstIcms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    xml.Append("</ICMS90>");
                                    xml.Append("</ICMS>");
                                }
                                #endregion
                            }


                            // IPI is written only for companies whose industria is "S" in any
                            // case. Other companies send no IPI group even if IPI rows exist.
                            if (lstEmp[0].industria.ToUpper() == "S")
                            {

                                #region IPI
                                GNFE_NF_Ipi transIpi = new GNFE_NF_Ipi();
                                transIpi.cod_empresa = item.cod_empresa;
                                transIpi.numr_nf = int.Parse(item.numr_nf.ToString());
                                transIpi.numr_serie = item.numr_serie;
                                transIpi.item = lstLines[i].item;
                                transIpi.fk_adm_cli = iFkAdmCli;
                                List<GNFE_NF_Ipi> lstIpi = GNFE_NF_IpiFacade.Instance.ListGNFE_NF_Ipi(transIpi);
                                if (lstIpi.Count > 0)
                                {
                                    // IPI codes 00, 49, 50 and 99 give a taxed IPITrib group; any
                                    // other stored code gives IPINT with only the code. The
                                    // numbers go through ToString and then double.Parse, a round
                                    // trip through the current culture, before two-decimal
                                    // formatting.
                                    if (lstIpi[0].cst == "00" || lstIpi[0].cst == "49" || lstIpi[0].cst == "50" || lstIpi[0].cst == "99")
                                    {
                                        xml.Append("<IPI>");
                                        xml.Append("<cEnq>" + lstIpi[0].cenq + "</cEnq>");
                                        xml.Append("<IPITrib>");
                                        xml.Append("<CST>" + lstIpi[0].cst + "</CST>");
                                        xml.Append("<vBC>" + (double.Parse(lstIpi[0].base_ipi.ToString())).ToString("0.00").Replace(",", ".") + "</vBC>");
                                        xml.Append("<pIPI>" + (double.Parse(lstIpi[0].percentual_ipi.ToString())).ToString("0.00").Replace(",", ".") + "</pIPI>");
                                        xml.Append("<vIPI>" + (double.Parse(lstIpi[0].vlr_ipi.ToString())).ToString("0.00").Replace(",", ".") + "</vIPI>");
                                        xml.Append("</IPITrib>");
                                        xml.Append("</IPI>");
                                    }
                                    else
                                    {
                                        xml.Append("<IPI>");
                                        xml.Append("<cEnq>" + lstIpi[0].cenq + "</cEnq>");
                                        xml.Append("<IPINT>");
                                        xml.Append("<CST>" + lstIpi[0].cst + "</CST>");
                                        xml.Append("</IPINT>");
                                        xml.Append("</IPI>");
                                    }
                                    
                                }
                                #endregion
                            }
                            #region II
                            // The II group is added for lines whose CFOP starts with 3 or 7. All
                            // four values are written as stored, zeros included.
                            if (lstLines[i].cod_cfop.Substring(0, 1) == "3" || lstLines[i].cod_cfop.Substring(0, 1) == "7")
                            {
                                xml.Append("<II>");
                                xml.Append("<vBC>" + lstLines[i].vlr_bc_II.ToString("0.00").Replace(",", ".") + "</vBC>");
                                xml.Append("<vDespAdu>" + lstLines[i].vlr_desp_aduan.ToString("0.00").Replace(",", ".") + "</vDespAdu>");
                                xml.Append("<vII>" + lstLines[i].vlr_ii.ToString("0.00").Replace(",", ".") + "</vII>");
                                xml.Append("<vIOF>" + lstLines[i].vlr_iof.ToString("0.00").Replace(",", ".") + "</vIOF>");
                                xml.Append("</II>");
                            }
                            #endregion

                            #region PIS
                            // PIS and COFINS rows are read through lstPis[0] and lstCofins[0] with
                            // no count check, so each line needs at least one row of each. An
                            // empty list throws ArgumentOutOfRangeException and ends the run.
                            GNFE_NF_Pis transPis = new GNFE_NF_Pis();
                            transPis.cod_empresa = item.cod_empresa;
                            transPis.numr_nf = int.Parse(item.numr_nf.ToString());
                            transPis.item = lstLines[i].item;
                            transPis.numr_serie = item.numr_serie;
                            transPis.fk_adm_cli = iFkAdmCli;
                            List<GNFE_NF_Pis> lstPis = GNFE_NF_PisFacade.Instance.ListGNFE_NF_Pis(transPis);

                            xml.Append("<PIS>");

                            // PIS groups by code: 01 and 02 rate-based; 03 quantity-based; 04 and
                            // 06 to 09 untaxed; 99 other with fixed zeros; 71, 49 and 50 other
                            // with stored values. Any other code, such as 05, leaves <PIS> empty.
                            if (lstPis[0].cst == "01" || lstPis[0].cst == "02")
                            {
                                xml.Append("<PISAliq>");
                                xml.Append("<CST>" + lstPis[0].cst + "</CST>");
                                xml.Append("<vBC>" + ((lstPis[0].base_pis.ToString() != string.Empty) ? double.Parse(lstPis[0].base_pis.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                xml.Append("<pPIS>" + double.Parse(lstPis[0].percentual_pis.ToString()).ToString("0.00").Replace(",", ".") + "</pPIS>");
                                xml.Append("<vPIS>" + double.Parse(lstPis[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                xml.Append("</PISAliq>");
                            }
                            else if (lstPis[0].cst == "03")
                            {
                                xml.Append("<PISQtde>");
                                xml.Append("<CST>" + lstPis[0].cst + "</CST>");
                                // The quantity base is the line's commercial quantity, not a
                                // PIS-specific field. The per-unit rate has four decimals.
                                xml.Append("<qBCProd>" + lstLines[i].qtde.ToString("0.0000").Replace(",", ".") + "</qBCProd>");
                                xml.Append("<vAliqProd>" + double.Parse(lstPis[0].vAliqProd.ToString()).ToString("0.0000").Replace(",", ".") + "</vAliqProd>");
                                xml.Append("<vPIS>" + double.Parse(lstPis[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                xml.Append("</PISQtde>");
                            }
                            else if (lstPis[0].cst == "04" || lstPis[0].cst == "06" || lstPis[0].cst == "07" || lstPis[0].cst == "08" || lstPis[0].cst == "09")
                            {
                                xml.Append("<PISNT>");
                                xml.Append("<CST>" + lstPis[0].cst + "</CST>");
                                xml.Append("</PISNT>");
                            }
                            else if (lstPis[0].cst == "99")
                            {
                                xml.Append("<PISOutr>");
                                xml.Append("<CST>99</CST>");
                                xml.Append("<vBC>0.00</vBC>");
                                xml.Append("<pPIS>0.00</pPIS>");
                                xml.Append("<vPIS>0.00</vPIS>");
                                xml.Append("</PISOutr>");
                            }
                            else if (lstPis[0].cst == "71" || lstPis[0].cst == "49" || lstPis[0].cst == "50")
                            {
                                xml.Append("<PISOutr>");
                                xml.Append("<CST>" + lstPis[0].cst + "</CST>");
                                xml.Append("<vBC>" + ((lstPis[0].base_pis.ToString() != string.Empty) ? double.Parse(lstPis[0].base_pis.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                xml.Append("<pPIS>" + double.Parse(lstPis[0].percentual_pis.ToString()).ToString("0.00").Replace(",", ".") + "</pPIS>");
                                xml.Append("<vPIS>" + double.Parse(lstPis[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                xml.Append("</PISOutr>");
                            }
                            xml.Append("</PIS>");

                            #endregion

                            #region COFINS
                            GNFE_NF_Cofins transCofins = new GNFE_NF_Cofins();
                            transCofins.cod_empresa = item.cod_empresa;
                            transCofins.numr_nf = int.Parse(item.numr_nf.ToString());
                            transCofins.item = lstLines[i].item;
                            transCofins.numr_serie = item.numr_serie;
                            transCofins.fk_adm_cli = iFkAdmCli;
                            List<GNFE_NF_Cofins> lstCofins = GNFE_NF_CofinsFacade.Instance.ListGNFE_NF_Cofins(transCofins);

                            xml.Append("<COFINS>");
                            // COFINS puts CST "50" in Outr, as PIS does.
                            if (lstCofins[0].cst == "01" || lstCofins[0].cst == "02")
                            {
                                xml.Append("<COFINSAliq>");
                                xml.Append("<CST>" + lstCofins[0].cst + "</CST>");
                                // Unlike PIS, the rate-based and other-with-values COFINS branches
                                // format their fields directly, without a double.Parse round trip.
                                xml.Append("<vBC>" + ((lstCofins[0].base_cofins.ToString() != string.Empty) ? lstCofins[0].base_cofins.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                xml.Append("<pCOFINS>" + lstCofins[0].percentual_cofins.ToString("0.00").Replace(",", ".") + "</pCOFINS>");
                                xml.Append("<vCOFINS>" + lstCofins[0].vlr_cofins.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                xml.Append("</COFINSAliq>");
                            }
                            else if (lstCofins[0].cst == "03")
                            {
                                xml.Append("<COFINSQtde>");
                                xml.Append("<CST>" + lstCofins[0].cst + "</CST>");
                                xml.Append("<qBCProd>" + lstLines[i].qtde.ToString("0.0000").Replace(",", ".") + "</qBCProd>");
                                xml.Append("<vAliqProd>" + double.Parse(lstCofins[0].vAliqProd.ToString()).ToString("0.0000").Replace(",", ".") + "</vAliqProd>");
                                xml.Append("<vCOFINS>" + double.Parse(lstCofins[0].vlr_cofins.ToString()).ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                xml.Append("</COFINSQtde>");
                            }
                            else if (lstCofins[0].cst == "04" || lstCofins[0].cst == "06" || lstCofins[0].cst == "07" || lstCofins[0].cst == "08" || lstCofins[0].cst == "09")
                            {
                                xml.Append("<COFINSNT>");
                                xml.Append("<CST>" + lstCofins[0].cst + "</CST>");
                                xml.Append("</COFINSNT>");
                            }
                            else if (lstCofins[0].cst == "99")
                            {
                                // COFINS 99 writes quantity-style zeros (qBCProd and vAliqProd),
                                // where the PIS 99 branch writes zeros for vBC and pPIS.
                                xml.Append("<COFINSOutr>");
                                xml.Append("<CST>99</CST>");
                                xml.Append("<qBCProd>0.0000</qBCProd>");
                                xml.Append("<vAliqProd>0.0000</vAliqProd>");
                                xml.Append("<vCOFINS>0.00</vCOFINS>");
                                xml.Append("</COFINSOutr>");
                            }
                            else if (lstCofins[0].cst == "71" || lstCofins[0].cst == "49" || lstCofins[0].cst == "50")
                            {
                                xml.Append("<COFINSOutr>");
                                xml.Append("<CST>" + lstCofins[0].cst + "</CST>");
                                xml.Append("<vBC>" + ((lstCofins[0].base_cofins.ToString() != string.Empty) ? lstCofins[0].base_cofins.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                xml.Append("<pCOFINS>" + lstCofins[0].percentual_cofins.ToString("0.00").Replace(",", ".") + "</pCOFINS>");
                                xml.Append("<vCOFINS>" + lstCofins[0].vlr_cofins.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                xml.Append("</COFINSOutr>");
                            }
                            xml.Append("</COFINS>");

                            #endregion

                            #region ISSQN
                            // A line marked as service (item_servico "S" in any case) adds its
                            // ISSQN group and sets bISSQN for the totals. The municipality here is
                            // the line's cMunFG, not the header's.
                            if (lstLines[i].item_servico != null && lstLines[i].item_servico.ToString().ToUpper() == "S")
                            {
                                bISSQN = true;
                                xml.Append("<ISSQN>");
                                xml.Append("<vBC>" + lstLines[i].vBaseISSQN.ToString("0.00").Replace(",", ".") + "</vBC>");
                                xml.Append("<vAliq>" + lstLines[i].vAliqISSQN.ToString("0.00").Replace(",", ".") + "</vAliq>");
                                xml.Append("<vISSQN>" + lstLines[i].vISSQN.ToString("0.00").Replace(",", ".") + "</vISSQN>");
                                xml.Append("<cMunFG>" + lstLines[i].cMunFG + "</cMunFG>");
                                xml.Append("<cListServ>" + lstLines[i].cListServ + "</cListServ>");
                                xml.Append("<cSitTrib>" + lstLines[i].cSitTributISSQN + "</cSitTrib>");
                                xml.Append("</ISSQN>");
                            }
                            #endregion

                            #region ICMSUFDest
                            // Destination-state sharing is sent for final-consumer invoices to
                            // another state with indIEDest 9. It goes only on lines that have an
                            // ICMS row and a CFOP starting with 6 or 2. Example: issuer SP,
                            // recipient RJ, CFOP 6108 qualifies; CFOP 5102 on the same invoice
                            // does not.
                            if (item.consumidor_final.ToUpper().Equals("S") && item.uf_destinatario != item.uf_emitente && item.indIEDest == "9")
                            {
                                if (lstIcms.Count > 0 && (lstLines[i].cod_cfop.Substring(0, 1).ToString() == "6" || lstLines[i].cod_cfop.Substring(0, 1).ToString() == "2"))
                                {
                                    xml.Append("<ICMSUFDest>");
                                    xml.Append("<vBCUFDest>" + lstIcms[0].vBCUFDest.ToString("0.00").Replace(",", ".") + "</vBCUFDest>");
                                    xml.Append("<pFCPUFDest>" + lstIcms[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCPUFDest>");
                                    xml.Append("<pICMSUFDest>" + lstIcms[0].pICMSUFDest.ToString("0.00").Replace(",", ".") + "</pICMSUFDest>");
                                    xml.Append("<pICMSInter>" + lstIcms[0].pICMSInter.ToString("0.00").Replace(",", ".") + "</pICMSInter>");
                                    xml.Append("<pICMSInterPart>" + lstIcms[0].pICMSInterPart.ToString("0.00").Replace(",", ".") + "</pICMSInterPart>");
                                    xml.Append("<vFCPUFDest>" + lstIcms[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCPUFDest>");
                                    xml.Append("<vICMSUFDest>" + lstIcms[0].vICMSUFDest.ToString("0.00").Replace(",", ".") + "</vICMSUFDest>");
                                    xml.Append("<vICMSUFRemet>" + lstIcms[0].vICMSUFRemet.ToString("0.00").Replace(",", ".") + "</vICMSUFRemet>");
                                    xml.Append("</ICMSUFDest>");
                                }
                            }
                            #endregion

                            xml.Append("</imposto>");

                            // Extra item information is added only when it differs from the empty
                            // string.
                            if (lstLines[i].infAdProd != string.Empty)
                                xml.Append("<infAdProd>" + TextoXml(lstLines[i].infAdProd) + "</infAdProd>");

                            xml.Append("</det>");
                        }

                        xml.Append("<total>");
                        xml.Append("<ICMSTot>");
                        // Invoice totals come from the header as stored; nothing is summed from
                        // the lines here, so header values and line values must already agree.
                        xml.Append("<vBC>" + ((item.base_calc_icms.ToString() != string.Empty) ? item.base_calc_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                        xml.Append("<vICMS>" + ((item.vlr_icms.ToString() != string.Empty) ? item.vlr_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vICMS>");
                        // vICMSDeson is always written, as 0.00 when it is not positive.
                        xml.Append("<vICMSDeson>" + ((item.vICMSDeson > 0) ? item.vICMSDeson.ToString("0.00").Replace(",", ".") : "0.00") + "</vICMSDeson>");
                        // Same condition as the per-line ICMSUFDest group. The destination-state
                        // totals are written when any line has a CFOP starting with 6 or 2.
                        if (item.consumidor_final.ToUpper().Equals("S") && item.uf_destinatario != item.uf_emitente && item.indIEDest == "9")
                        {

                            // Unlike the per-line check, this one does not require any ICMS row.
                            if (lstLines.Count(p => p.cod_cfop.StartsWith("6")) > 0 ||
                                lstLines.Count(p => p.cod_cfop.StartsWith("2")) > 0)
                            {
                                xml.Append("<vFCPUFDest>" + item.vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCPUFDest>");
                                xml.Append("<vICMSUFDest>" + item.vICMSUFDest.ToString("0.00").Replace(",", ".") + "</vICMSUFDest>");
                                xml.Append("<vICMSUFRemet>" + item.vICMSUFRemet.ToString("0.00").Replace(",", ".") + "</vICMSUFRemet>");
                            }
                        }
                        xml.Append("<vBCST>" + item.VBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                        xml.Append("<vST>" + item.VST.ToString("0.00").Replace(",", ".") + "</vST>");
                        xml.Append("<vProd>" + item.tot_produtos.ToString("0.00").Replace(",", ".") + "</vProd>");
                        xml.Append("<vFrete>" + ((item.tot_frete.ToString() != string.Empty) ? item.tot_frete.ToString("0.00").Replace(",", ".") : "0.00") + "</vFrete>");
                        xml.Append("<vSeg>" + ((item.tot_seguro.ToString() != string.Empty) ? item.tot_seguro.ToString("0.00").Replace(",", ".") : "0.00") + "</vSeg>");
                        xml.Append("<vDesc>" + ((item.tot_desconto.ToString() != string.Empty) ? item.tot_desconto.ToString("0.00").Replace(",", ".") : "0.00") + "</vDesc>");
                        xml.Append("<vII>" + item.VII.ToString("0.00").Replace(",", ".") + "</vII>");
                        xml.Append("<vIPI>" + ((item.vlr_ipi.ToString() != string.Empty) ? item.vlr_ipi.ToString("0.00").Replace(",", ".") : "0.00") + "</vIPI>");
                        xml.Append("<vPIS>" + ((item.tot_pis.ToString() != string.Empty) ? item.tot_pis.ToString("0.00").Replace(",", ".") : "0.00") + "</vPIS>");
                        xml.Append("<vCOFINS>" + ((item.tot_cofins.ToString() != string.Empty) ? item.tot_cofins.ToString("0.00").Replace(",", ".") : "0.00") + "</vCOFINS>");
                        xml.Append("<vOutro>" + ((item.tot_outros.ToString() != string.Empty) ? item.tot_outros.ToString("0.00").Replace(",", ".") : "0.00") + "</vOutro>");
                        xml.Append("<vNF>" + ((item.tot_nf.ToString() != string.Empty) ? item.tot_nf.ToString("0.00").Replace(",", ".") : "0.00") + "</vNF>");
                        // The invoice-level vTotTrib follows the same final-consumer rule as the
                        // per-item value, using tot_impostos.
                        if (item.consumidor_final.ToUpper().Equals("S"))
                        {
                            xml.Append("<vTotTrib>" + ((item.tot_impostos.ToString() != string.Empty) ? item.tot_impostos.ToString("0.00").Replace(",", ".") : "0.00") + "</vTotTrib>");
                        }
                        xml.Append("</ICMSTot>");

                        // bISSQN is reset for each invoice, so only an invoice with a service
                        // line writes <ISSQNtot>.
                        if (bISSQN)
                        {
                            // Service totals come from header fields, including separate PIS and
                            // COFINS amounts on services.
                            xml.Append("<ISSQNtot>");
                            xml.Append("<vServ>" + item.tot_servicos.ToString("0.00").Replace(",", ".") + "</vServ>");
                            xml.Append("<vBC>" + item.bc_servicos.ToString("0.00").Replace(",", ".") + "</vBC>");
                            xml.Append("<vISS>" + item.tot_iss.ToString("0.00").Replace(",", ".") + "</vISS>");
                            xml.Append("<vPIS>" + item.tot_pis_ss.ToString("0.00").Replace(",", ".") + "</vPIS>");
                            xml.Append("<vCOFINS>" + item.tot_cofins_ss.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                            xml.Append("</ISSQNtot>");
                        }
                        xml.Append("</total>");

                        #region MODAL TRANSPORTADORA
                        xml.Append("<transp>");
                        // The freight mode falls back to 9 when its text is empty.
                        xml.Append("<modFrete>" + ((item.tp_frete.ToString() != string.Empty) ? item.tp_frete.ToString() : "9") + "</modFrete>");

                        // Carrier data is chosen in order: a stored carrier with both CNPJ and
                        // name; otherwise mode 0 uses the issuer, mode 1 the recipient, and mode 2
                        // the stored carrier with CPF preferred over CNPJ. Any other mode without
                        // a stored carrier writes no <transporta>.
                        if (item.cnpj_transp != string.Empty && item.nome_transp != string.Empty)
                        {
                            xml.Append("<transporta>");
                            xml.Append("<CNPJ>" + item.cnpj_transp + "</CNPJ>");
                            xml.Append("<xNome>" + TextoXml(item.nome_transp) + "</xNome>");
                            xml.Append("<IE>" + ((item.inscr_est_transp != string.Empty) ? item.inscr_est_transp : "ISENTO") + "</IE>");
                            xml.Append("<xEnder>" + TextoXml(item.endereco_transp) + "</xEnder>");
                            xml.Append("<xMun>" + TextoXml(item.municipio_transp) + "</xMun>");
                            xml.Append("<UF>" + item.uf_transp + "</UF>");
                            xml.Append("</transporta>");
                        }
                        else
                            if (item.tp_frete.ToString() == "0")
                        {
                            xml.Append("<transporta>");
                            // The issuer CNPJ is written without punctuation, as in <emit>.
                            xml.Append("<CNPJ>" + item.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                            xml.Append("<xNome>" + TextoXml(item.nome_razao_emitente) + "</xNome>");
                            xml.Append("<IE>" + ((item.inscr_est_emitente != string.Empty) ? item.inscr_est_emitente : "ISENTO") + "</IE>");
                            xml.Append("<xEnder>" + TextoXml(item.logradouro_emitente) + "</xEnder>");
                            xml.Append("<xMun>" + TextoXml(item.nome_cida_emitente) + "</xMun>");
                            xml.Append("<UF>" + item.uf_emitente + "</UF>");
                            xml.Append("</transporta>");
                        }
                        else
                                if (item.tp_frete.ToString() == "1")
                        {
                            xml.Append("<transporta>");

                            // Mode 1 repeats the recipient's CNPJ or CPF. A recipient with neither
                            // gets no document element here.
                            if (item.cnpj_destinatario != null && !item.cnpj_destinatario.Equals(string.Empty))
                                xml.Append("<CNPJ>" + item.cnpj_destinatario + "</CNPJ>");
                            else if (item.cpf_destinatario != null && !item.cpf_destinatario.Equals(string.Empty))
                                xml.Append("<CPF>" + item.cpf_destinatario + "</CPF>");

                            xml.Append("<xNome>" + TextoXml(item.nome_razao_destinatario) + "</xNome>");
                            xml.Append("<IE>" + ((item.inscr_est_destinatario != string.Empty) ? item.inscr_est_destinatario : "ISENTO") + "</IE>");
                            xml.Append("<xEnder>" + TextoXml(item.logradouro_destinatario) + "</xEnder>");
                            xml.Append("<xMun>" + TextoXml(item.nome_cida_destinatario) + "</xMun>");

                            if (item.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                                xml.Append("<UF>" + item.uf_destinatario + "</UF>");
                            else
                                xml.Append("<UF>EX</UF>");

                            xml.Append("</transporta>");
                        }
                        else
                                    if (item.tp_frete.ToString() == "2")
                        {
                            xml.Append("<transporta>");
                            if (!string.IsNullOrEmpty(item.cpf_transp))
                                xml.Append("<CPF>" + item.cpf_transp + "</CPF>");
                            else
                                xml.Append("<CNPJ>" + item.cnpj_transp + "</CNPJ>");
                            xml.Append("<xNome>" + TextoXml(item.nome_transp) + "</xNome>");
                            xml.Append("<IE>" + ((item.inscr_est_transp != string.Empty) ? item.inscr_est_transp : "ISENTO") + "</IE>");
                            xml.Append("<xEnder>" + TextoXml(item.endereco_transp) + "</xEnder>");
                            // Mode 2 writes no <xMun>; the other carrier branches do.
                            xml.Append("<UF>" + item.uf_transp + "</UF>");
                            xml.Append("</transporta>");
                        }
                        #endregion

                        #region VOLUMES
                        // One <vol> is always written. nVol is qtde_transp converted with
                        // Convert.ToInt32, and both weights use three decimals.
                        xml.Append("<vol>");
                        xml.Append("<qVol>" + item.qtde_transp.ToString() + "</qVol>");
                        // An empty species or brand is sent as ".".
                        xml.Append("<esp>" + ((item.especie_transp.ToString() != string.Empty) ? TextoXml(item.especie_transp) : ".") + "</esp>");
                        xml.Append("<marca>" + ((item.marca_transp.ToString() != string.Empty) ? TextoXml(item.marca_transp) : ".") + "</marca>");
                        xml.Append("<nVol>" + (Convert.ToInt32(item.qtde_transp)).ToString() + "</nVol>");
                        xml.Append("<pesoL>" + item.peso_liquido_transp.ToString("0.000").Replace(",", ".") + "</pesoL>");
                        xml.Append("<pesoB>" + item.peso_bruto_transp.ToString("0.000").Replace(",", ".") + "</pesoB>");
                        xml.Append("</vol>");
                        #endregion

                        xml.Append("</transp>");

                        #region DUPLICATAS
                        // Installments are sent only for purpose 1. Each becomes a <dup> numbered
                        // as numr_dupl, a slash, then the item, for example 1234/2. The due date
                        // is parsed again from its text in the current culture and formatted
                        // yyyy-MM-dd.
                        if (item.finNFE == "1")
                        {
                            GNFE_NF_Duplicatas transDupli = new GNFE_NF_Duplicatas();
                            transDupli.cod_empresa = item.cod_empresa;
                            transDupli.numr_nf = int.Parse(item.numr_nf.ToString());
                            transDupli.numr_serie = item.numr_serie;
                            transDupli.fk_adm_cli = iFkAdmCli;
                            List<GNFE_NF_Duplicatas> lstDuplicatas = GNFE_NF_DuplicatasFacade.Instance.ListGNFE_NF_Lines(transDupli);

                            if (lstDuplicatas.Count > 0)
                            {
                                xml.Append("<cobr>");
                                foreach (GNFE_NF_Duplicatas itemLstDup in lstDuplicatas)
                                {
                                    xml.Append("<dup>");
                                    xml.Append("<nDup>" + itemLstDup.numr_dupl + "/" + itemLstDup.item + "</nDup>");
                                    xml.Append("<dVenc>" + DateTime.Parse(itemLstDup.dt_vencimento.ToString()).ToString("yyyy-MM-dd") + "</dVenc>");
                                    xml.Append("<vDup>" + (((itemLstDup.vlr_dupl.ToString() != string.Empty) ? double.Parse(itemLstDup.vlr_dupl.ToString()).ToString("0.00").Replace(",", ".") : "0.00")) + "</vDup>");
                                    xml.Append("</dup>");
                                }
                                xml.Append("</cobr>");
                            }
                        }
                        #endregion

                        #region INFORMACOES ADICIONAIS
                        // The complementary message is trimmed only for the test. Inside, each
                        // CRLF pair becomes a space, while a lone LF is left as it is.
                        if (item.msg_complementar.Trim() != String.Empty)
                        {
                            xml.Append("<infAdic>");
                            xml.Append("<infCpl>" + TextoXml(item.msg_complementar.ToString().Replace("\r\n", " ")) + "</infCpl>");
                            xml.Append("</infAdic>");
                        }
                        #endregion

                        #region EXPORTACAO

                        // Export shipping data needs both the state and the place to be non-empty.
                        if (item.uf_embarque != null && item.uf_embarque != string.Empty && item.local_embarque != null && item.local_embarque != string.Empty)
                        {
                            xml.Append("<exporta>");
                            xml.Append("<UFSaidaPais>" + item.uf_embarque + "</UFSaidaPais>");
                            xml.Append("<xLocExporta>" + TextoXml(item.local_embarque) + "</xLocExporta>");
                            xml.Append("</exporta>");
                        }

                        #endregion

                        #region COMPRA

                        // The purchase order is trimmed before it is written.
                        if (item.pedido_compra_cli != null && item.pedido_compra_cli != string.Empty)
                        {
                            xml.Append("<compra>");
                            xml.Append("<xPed>" + TextoXml(item.pedido_compra_cli.Trim()) + "</xPed>");
                            xml.Append("</compra>");
                        }

                        #endregion

                        xml.Append("</infNFe>");
                        xml.Append("</NFe>");

                        // LoadXml throws XmlException on malformed text. It sits outside any try,
                        // so one failing invoice ends the loop, and files saved earlier stay in
                        // place.
                        XmlDocument xmlEnvio = new XmlDocument();
                        // The whole document is built as a string and parsed only here. The
                        // free-text fields were escaped as they were written.
                        xmlEnvio.LoadXml(xml.ToString());

                        // Send mode: the folder is created if missing, and the file is named by
                        // key and check digit plus ExtXml.Nfe. This branch neither counts the file
                        // nor signs it.
                        if (bGerarEnvio)
                        {
                            if (!Directory.Exists(ConfiguracaoApp.vPastaXMLEnvio))
                            {
                                Directory.CreateDirectory(ConfiguracaoApp.vPastaXMLEnvio);
                            }

                            // Paths are joined with a backslash; the same full path is stored in
                            // sArquivoGerado.
                            xmlEnvio.Save(ConfiguracaoApp.vPastaXMLEnvio + "\\" + sChaveTemp + sChaveTempDigito + ExtXml.Nfe);
                            sArquivoGerado = ConfiguracaoApp.vPastaXMLEnvio + "\\" + sChaveTemp + sChaveTempDigito + ExtXml.Nfe;
                        }
                        else
                        {
                            // Export mode: any failure in folder creation, saving or signing is
                            // rethrown as a new Exception whose message starts with "Erro ao criar
                            // o arquivo: ". The original exception is not attached as
                            // InnerException.
                            try
                            {
                                if (!Directory.Exists(sCaminhoGravarXML))
                                {
                                    Directory.CreateDirectory(sCaminhoGravarXML);
                                }

                                xmlEnvio.Save(sCaminhoGravarXML + "\\" + sChaveTemp + sChaveTempDigito + "-proc-NFe.xml");
                                // The counter is raised right after saving and before signing, so
                                // a file whose signing throws is still counted.
                                iArquivosGerados += 1;
                                sArquivoGerado = sCaminhoGravarXML + "\\" + sChaveTemp + sChaveTempDigito + "-proc-NFe.xml";

                                #region ASSINAR XML

                                // Signing works on the saved file path, not on xmlEnvio, so the
                                // save must come first. CriarListaIDXML is called again before
                                // each signing.
                                SchemaXML.CriarListaIDXML();
                                Auxiliar auxiliar = new Auxiliar();
                                String sMsgErro = String.Empty;
                                // The company's cnpj_emp is passed to the signing call, and any
                                // message it returns is placed in sMsgErro.
                                auxiliar.AssinarXML(sArquivoGerado, ref sMsgErro, lstEmp[0].cnpj_emp);

                                #endregion
                            }
                            catch (Exception ex)
                            {
                                throw new Exception("Erro ao criar o arquivo: " + ex.Message);
                            }
                        }
                    }
                }
            }
        }


    }

}
