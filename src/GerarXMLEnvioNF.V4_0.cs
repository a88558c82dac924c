/*
 * Builds one NF-e XML document (infNFe versao 4.00) for each invoice header that matches the
 * filters passed to GerarArquivosEnvioNFEIndividual_V4_0, and saves each one as a file. For each
 * header the method computes the access key and its check digit. It then appends the ide, emit,
 * dest, det, total, transp, cobr, pag and closing groups to one StringBuilder in output order. The
 * data comes from facade queries for the company, item lines, per-item ICMS, IPI, PIS, COFINS and
 * IBS/CBS rows, CFOPs, coupons and installments. Per-invoice state lives in locals that each loop
 * pass resets: bISSQN and the IBS/CBS decimal accumulators, which the item loop fills and the
 * total group reads afterwards. The finished text is parsed with XmlDocument and saved either to
 * the sending folder or to the caller's folder, where it is also signed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using ProjetoWeb.business;
using ProjetoWeb.controller;
using System.Text;

namespace ObdeVo
{


    public partial class GerarXMLEnvioNF
    {
        /// <summary>
        /// bGerarEnvio sets both the query filter and the destination. True filters on flag_enviado
        /// "N" and saves to ConfiguracaoApp.vPastaXMLEnvio. False saves to sCaminhoGravarXML, signs
        /// each file and counts it in iArquivosGerados. iNumr_NF and a non-empty sSerieNF narrow
        /// the query. sArquivoGerado is overwritten for every saved file, so after the call it
        /// holds the last path. The first company row for iEmpresa is read for every invoice, so
        /// that query is expected to return at least one row.
        /// </summary>
        public void GerarArquivosEnvioNFEIndividual_V4_0(Boolean bGerarEnvio, DateTime? dInicial, DateTime? dFinal, string sCaminhoGravarXML, int iEmpresa, int? iNumr_NF, ref int iArquivosGerados, ref string sArquivoGerado, string sSerieNF)
        {
            // Records whether any item of the current invoice was written with an <ISSQN> group.
            // After the items, this flag alone decides whether an <ISSQNtot> group is appended
            // inside <total>.
            bool bISSQN = false;

            //instancia os filtros
            GNFE_NF_Header oNF_Header = new GNFE_NF_Header();
            // flag_enviado is set to "N" only when files are generated for sending; for a plain
            // export it stays null. This object then serves as the filter for the header query,
            // together with the company code and the optional number and series.
            oNF_Header.flag_enviado = bGerarEnvio == false ? null : "N";
            // Every header query, including the one for a referenced invoice further down, is
            // restricted to the same company code.
            oNF_Header.cod_empresa = iEmpresa;

            if (iNumr_NF != null)
            {
                oNF_Header.numr_nf = iNumr_NF;
            }

            // Only a non-empty series is copied into the filter. The same sSerieNF parameter is
            // reused later as the series of the invoice referenced by a complementary invoice.
            if (sSerieNF != string.Empty)
            {
                oNF_Header.numr_serie = sSerieNF;
            }

            // The company record is read once before the loop, and its first row is shared by
            // every invoice in the batch.
            Empresa oEmpresa = new Empresa();
            oEmpresa.cod_emp = iEmpresa;

            // lEmpresa[0] supplies the print layout, the environment, the CRT fallback, the GTIN
            // switch, the number of decimal places, the industry flag, the XML download list and
            // the CNPJ used for signing.
            List<Empresa> lEmpresa = EmpresaFacade.Instance.ListEmpresa(oEmpresa);

            // Each header returned becomes one XML document and one file. An empty list ends the
            // method without changing either ref parameter.
            List<GNFE_NF_Header> lstNF = GNFE_NF_HeaderFacade.Instance.ListGNFE_NF_Header(oNF_Header);
            if (lstNF.Count > 0)
            {

                // All work for one invoice, from key generation to saving, happens inside one pass
                // of this loop. An exception in any pass leaves the method, so headers after it in
                // lstNF are not processed.
                foreach (GNFE_NF_Header oGNF_Header in lstNF)
                {
                    bISSQN = false;
                    // A new helper object is created for every invoice. It supplies both the
                    // eight-digit numeric code and the check digit used in the key.
                    UnitxtTOxmlClass oFunc = new UnitxtTOxmlClass();

                    string cCodigo_Numerico;
                    // The numeric code is derived from the invoice number and padded with
                    // "00000000", so 4521 becomes "00004521". The same string is used in the key
                    // and in <cNF>, so the two always agree.
                    cCodigo_Numerico = oFunc.GerarCodigoNumerico((int)oGNF_Header.numr_nf).ToString("00000000");

                    string sDigito_Verificador;
                    string cChaveGerada;
                    // The key has 43 characters. It takes 2 from the start of cod_municio_uf, yyMM
                    // of the issue date, the first 14 CNPJ characters after removing '.', '-' and
                    // '/', "55", the series padded to 3 digits, the number padded to 9, the digit
                    // "1" (matching <tpEmis>1 below) and the 8-digit code. For series "1" and
                    // number 123 those parts are "001" and "000000123". The series and the number
                    // must parse as integers, or int.Parse throws.
                    cChaveGerada = oGNF_Header.cod_municio_uf.Substring(0, 2)
                        + oGNF_Header.data_emissao.ToString("yyMM")
                        + oGNF_Header.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "").Substring(0, 14)
                        + "55"
                        + int.Parse(oGNF_Header.numr_serie.ToString()).ToString("000")
                        + int.Parse(oGNF_Header.numr_nf.ToString()).ToString("000000000")
                        + "1"
                        + cCodigo_Numerico;

                    // GerarDigito works on the 43-character key. The digit it returns completes
                    // the 44 characters used in the Id attribute, in <cDV> and in the saved file
                    // name, so all four stay consistent.
                    sDigito_Verificador = oFunc.GerarDigito(cChaveGerada).ToString();

                    //cria strings para a montagem da NFE
                    StringBuilder sNfe = new StringBuilder();

                    // The XML is assembled as plain text. The order of the Append calls is
                    // therefore the element order of the output. Values are inserted as they are
                    // unless they pass through TextoXml.
                    sNfe.Append(@"<NFe xmlns=""http://www.portalfiscal.inf.br/nfe"">");
                    // Id is "NFe" followed by the 43-character key and its check digit.
                    sNfe.Append("<infNFe versao=\"4.00\" Id=\"NFe" + cChaveGerada + sDigito_Verificador + "\" >");

                    // The <ide> group stays open until every NFref entry has been written,
                    // including the export keys collected from the item lines.
                    sNfe.Append("<ide>");
                    // cUF repeats the two characters taken from cod_municio_uf at the start of the
                    // key.
                    sNfe.Append("<cUF>" + oGNF_Header.cod_municio_uf.Substring(0, 2) + "</cUF>");
                    sNfe.Append("<cNF>" + cCodigo_Numerico + "</cNF>");
                    // Only the lowercase 'ç' and 'ã' are replaced before TextoXml is applied;
                    // other accented characters are left to TextoXml.
                    sNfe.Append("<natOp>" + TextoXml(oGNF_Header.natureza_operacao.Replace("ç", "c").Replace("ã", "a")) + "</natOp>");
                    sNfe.Append("<mod>55</mod>");
                    sNfe.Append("<serie>" + oGNF_Header.numr_serie + "</serie>");
                    sNfe.Append("<nNF>" + oGNF_Header.numr_nf.ToString() + "</nNF>");
                    // The "zzz" specifier appends the local time zone offset of the machine, such
                    // as "-03:00", after the seconds.
                    sNfe.Append("<dhEmi>" + oGNF_Header.data_emissao.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</dhEmi>");
                    try
                    {
                        // DateTime.MinValue is treated as "no exit date", so <dhSaiEnt> is left
                        // out. The empty catch also drops the element if reading or formatting the
                        // value throws.
                        if (oGNF_Header.data_saida != DateTime.MinValue)
                        {
                            sNfe.Append("<dhSaiEnt>" + oGNF_Header.data_saida.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</dhSaiEnt>");
                        }
                    }
                    catch { }

                    // tpNF, idDest and cMunFG are copied from the header as stored, with no
                    // fallback.
                    sNfe.Append("<tpNF>" + oGNF_Header.tp_nf + "</tpNF>");
                    sNfe.Append("<idDest>" + oGNF_Header.idDest + "</idDest>");
                    sNfe.Append("<cMunFG>" + oGNF_Header.cod_cidade_ibge.ToString() + "</cMunFG>");
                    // tpImp is "1" only when layout_danfe equals "R" exactly. Any other value,
                    // including "r", gives "2".
                    sNfe.Append("<tpImp>" + (lEmpresa[0].layout_danfe.Equals("R") ? "1" : "2") + "</tpImp>");
                    sNfe.Append("<tpEmis>1</tpEmis>");
                    sNfe.Append("<cDV>" + sDigito_Verificador + "</cDV>");
                    // tpAmb comes from the company record, not the header, so every invoice in a
                    // batch uses the same environment.
                    sNfe.Append("<tpAmb>" + lEmpresa[0].tipo_ambiente_nfe.ToString() + "</tpAmb>");
                    // finNFe is copied as stored. The same field later decides the NFref sources
                    // and whether <cobr> is considered.
                    sNfe.Append("<finNFe>" + oGNF_Header.finNFE + "</finNFe>");
                    // tpNFCredito (for finNFE "5") and tpNFDebito (for finNFE "6") are written
                    // only when their field is not empty. The value is parsed as an integer and
                    // padded to two digits, so "3" becomes "03". A non-numeric value makes
                    // int.Parse throw.
                    if (oGNF_Header.finNFE == "5" && !oGNF_Header.tpNfCredito.Equals(""))
                        sNfe.Append("<tpNFCredito>" + int.Parse(oGNF_Header.tpNfCredito).ToString("00") + "</tpNFCredito>");
                    if (oGNF_Header.finNFE == "6" && !oGNF_Header.tpNfDebito.Equals(""))
                        sNfe.Append("<tpNFDebito>" + int.Parse(oGNF_Header.tpNfDebito).ToString("00") + "</tpNFDebito>");
                    // indFinal is "1" only when consumidor_final equals "S"; every other value
                    // gives "0".
                    sNfe.Append("<indFinal>" + (oGNF_Header.consumidor_final.Equals("S") ? "1" : "0") + "</indFinal>");
                    sNfe.Append("<indPres>" + oGNF_Header.indPres + "</indPres>");

                    // indIntermed is written only for indPres "2", "3", "4" or "9". It is 1 when
                    // both the intermediary CNPJ and the name are filled. The <infIntermed> group
                    // near the end uses the same tests, so a 1 here always comes with that group
                    // and a 0 never does.
                    if (oGNF_Header.indPres == "2" || oGNF_Header.indPres == "3" || oGNF_Header.indPres == "4" || oGNF_Header.indPres == "9")
                    {
                        if (!oGNF_Header.cnpj_intermediador.Equals("") && !oGNF_Header.nome_intermediador.Equals(""))
                        {
                            sNfe.Append("<indIntermed>1</indIntermed>");
                        }
                        else
                        {
                            sNfe.Append("<indIntermed>0</indIntermed>");
                        }
                    }

                    // procEmi and verProc are fixed texts, written for every invoice.
                    sNfe.Append("<procEmi>0</procEmi>");
                    sNfe.Append("<verProc>NFE MODULOS</verProc>");

                    // For finNFE "1", every coupon row stored for this company, number and series
                    // becomes its own <NFref><refECF>, in the order returned. With no rows nothing
                    // is added.
                    if (oGNF_Header.finNFE.Equals("1"))
                    {
                        //buscar o referenciado do cupom
                        GNFE_NF_Cupom oGNFE_NF_Cupom = new GNFE_NF_Cupom();
                        oGNFE_NF_Cupom.cod_empresa = oGNF_Header.cod_empresa;
                        oGNFE_NF_Cupom.numr_nf = int.Parse(oGNF_Header.numr_nf.ToString());
                        oGNFE_NF_Cupom.numr_serie = oGNF_Header.numr_serie;

                        List<GNFE_NF_Cupom> listaCupom = GNFE_NF_CupomFacade.Instance.ListGNFE_NF_Cupom(oGNFE_NF_Cupom);
                        if (listaCupom.Count > 0)
                        {
                            foreach (GNFE_NF_Cupom oCupom in listaCupom)
                            {
                                sNfe.Append(@"<NFref>");
                                sNfe.Append(@"<refECF>");
                                sNfe.Append(@"<mod>" + oCupom.mod_doc_fiscal + "</mod>");
                                sNfe.Append(@"<nECF>" + oCupom.numr_ecf + "</nECF>");
                                sNfe.Append(@"<nCOO>" + oCupom.numr_coo + "</nCOO>");
                                sNfe.Append(@"</refECF>");
                                sNfe.Append(@"</NFref>");
                            }
                        }
                    }

                    // The referenced invoice is looked up by nf_referenciada using the sSerieNF
                    // parameter, not this header's series. When nothing is found, no NFref is
                    // written.
                    if (oGNF_Header.finNFE.Equals("2"))
                    {
                        #region Emitindo uma NF-e complementar relacionada a uma NF e
                        GNFE_NF_Header oGNFE_NF_Header = new GNFE_NF_Header();
                        oGNFE_NF_Header.numr_nf = oGNF_Header.nf_referenciada;
                        oGNFE_NF_Header.numr_serie = sSerieNF;
                        oGNFE_NF_Header.cod_empresa = oGNF_Header.cod_empresa;
                        List<GNFE_NF_Header> lstGNFE_NF_Header = GNFE_NF_HeaderFacade.Instance.ListGNFE_NF_Header(oGNFE_NF_Header);
                        // If several headers match the lookup, only the first is used. A match
                        // whose chave_acesso is null or empty is handled like no match at all.
                        if (lstGNFE_NF_Header.Count > 0 && !string.IsNullOrEmpty(lstGNFE_NF_Header[0].chave_acesso))
                        {
                            sNfe.Append(@"<NFref>");
                            sNfe.Append(@"<refNFe>" + lstGNFE_NF_Header[0].chave_acesso + "</refNFe>");
                            sNfe.Append(@"</NFref>");
                        }
                        #endregion
                    }
                    else
                    {
                        #region Emitindo uma NF-e complementar de exportação
                        // For finNFE "4", chave_acesso_nf_ref is read as a comma-separated list,
                        // and each non-empty entry becomes one NFref. "K1,,K2" therefore yields
                        // two references, and a trailing comma adds none. Entries are not trimmed,
                        // so spaces around a key stay in the output.
                        if (oGNF_Header.finNFE.Equals("4"))
                        {
                            string[] arrayChavesAcessoNFRefExportacao = oGNF_Header.chave_acesso_nf_ref.Split(',');
                            foreach (String sChaveAcessoNFRefExportacao in arrayChavesAcessoNFRefExportacao)
                            {
                                if (!string.IsNullOrEmpty(sChaveAcessoNFRefExportacao))
                                {
                                    sNfe.Append(@"<NFref>");
                                    sNfe.Append(@"<refNFe>" + sChaveAcessoNFRefExportacao + "</refNFe>");
                                    sNfe.Append(@"</NFref>");
                                }
                            }
                        }
                        #endregion
                    }

                    // This filter selects every line of the current invoice by company, number and
                    // series.
                    ProjetoWeb.business.GNFE_NF_Lines oGNFE_NF_LinesItemGenrico = new ProjetoWeb.business.GNFE_NF_Lines();

                    oGNFE_NF_LinesItemGenrico.cod_empresa = oGNF_Header.cod_empresa;
                    oGNFE_NF_LinesItemGenrico.numr_nf = int.Parse(oGNF_Header.numr_nf.ToString());
                    oGNFE_NF_LinesItemGenrico.numr_serie = oGNF_Header.numr_serie;

                    List<string> arrExportInd = new List<string>();

                    // The lines are read here only to collect export access keys for <ide>. They
                    // are queried again further down to build the <det> groups.
                    List<ProjetoWeb.business.GNFE_NF_Lines> lGNFE_NF_LinesGenrico = ProjetoWeb.controller.GNFE_NF_LinesFacade.Instance.ListGNFE_NF_Lines(oGNFE_NF_LinesItemGenrico);

                    if (lGNFE_NF_LinesGenrico.Count > 0)
                    {
                        for (int j = 0; j < lGNFE_NF_LinesGenrico.Count; j++)
                        {
                            // A line adds an NFref when its CFOP starts with "7" and its trimmed
                            // exportacao_chave_acesso is neither empty nor "0". arrExportInd
                            // removes repeats, so keys A, A, B on three lines give two references,
                            // in first-seen order. These references come after any written for
                            // finNFE 1, 2 or 4 above.
                            if (lGNFE_NF_LinesGenrico[j].cod_cfop.StartsWith("7") && !string.IsNullOrEmpty(lGNFE_NF_LinesGenrico[j].exportacao_chave_acesso.Trim()) && lGNFE_NF_LinesGenrico[j].exportacao_chave_acesso.Trim() != "0" && !arrExportInd.Contains(lGNFE_NF_LinesGenrico[j].exportacao_chave_acesso.Trim()))
                            {
                                sNfe.Append(@"<NFref>");
                                sNfe.Append(@"<refNFe>" + lGNFE_NF_LinesGenrico[j].exportacao_chave_acesso.Trim() + "</refNFe>");
                                sNfe.Append(@"</NFref>");
                                arrExportInd.Add(lGNFE_NF_LinesGenrico[j].exportacao_chave_acesso.Trim());
                            }
                        }
                    }
                    // Closing <ide> here means every reference has to be known before the emitter
                    // data starts.
                    sNfe.Append("</ide>");

                    sNfe.Append("<emit>");
                    // The CNPJ is stripped of '.', '-' and '/' here, in the key and in the
                    // emitter-as-carrier case, so a formatted or unformatted value gives the same
                    // digits.
                    sNfe.Append("<CNPJ>" + oGNF_Header.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                    // Name, trade name and the address texts pass through TextoXml. The
                    // municipality code, UF and CEP are written as stored.
                    sNfe.Append("<xNome>" + TextoXml(oGNF_Header.nome_razao_emitente) + "</xNome>");
                    sNfe.Append("<xFant>" + TextoXml(oGNF_Header.nome_fantasia_emitente) + "</xFant>");
                    sNfe.Append("<enderEmit>");
                    sNfe.Append("<xLgr>" + TextoXml(oGNF_Header.logradouro_emitente) + "</xLgr>");
                    sNfe.Append("<nro>" + TextoXml(oGNF_Header.numero_emitente) + "</nro>");
                    sNfe.Append("<xBairro>" + TextoXml(oGNF_Header.bairro_emitente) + "</xBairro>");
                    sNfe.Append("<cMun>" + oGNF_Header.ibge_municipio_emitente + "</cMun>");
                    sNfe.Append("<xMun>" + TextoXml(oGNF_Header.nome_cida_emitente) + "</xMun>");
                    sNfe.Append("<UF>" + oGNF_Header.uf_emitente + "</UF>");
                    sNfe.Append("<CEP>" + oGNF_Header.cep_emitente + "</CEP>");
                    // Country code and name are fixed to Brazil for the emitter, whatever the
                    // header holds.
                    sNfe.Append("<cPais>1058</cPais>");
                    sNfe.Append("<xPais>BRASIL</xPais>");
                    // An empty phone number becomes "." rather than an empty element. The
                    // recipient's phone uses the same rule.
                    sNfe.Append("<fone>" + (oGNF_Header.telefone_emitente.ToString() != string.Empty ? oGNF_Header.telefone_emitente : ".") + "</fone>");
                    sNfe.Append("</enderEmit>");
                    // An empty state registration becomes "ISENTO". IEST is added only when
                    // iesubtribut is not empty.
                    sNfe.Append("<IE>" + (oGNF_Header.inscr_est_emitente != string.Empty ? oGNF_Header.inscr_est_emitente : "ISENTO") + "</IE>");
                    if (oGNF_Header.iesubtribut != string.Empty)
                    {
                        sNfe.Append("<IEST>" + oGNF_Header.iesubtribut + "</IEST>");
                    }

                    //UTILIZAR O CAMPO CRT DO HEADER CASO JA ESTEJA SETADO (MOBILE)
                    if (oGNF_Header.crt != null && oGNF_Header.crt != string.Empty)
                    {
                        sNfe.Append("<CRT>" + oGNF_Header.crt + "</CRT>");
                    }
                    else
                    {
                        // Fallback from the company record: simples "S" with simples_exced_fat not
                        // "S" gives 1, simples_exced_fat "S" gives 2 whatever simples holds, and
                        // anything else gives 3. For example, simples "N" with simples_exced_fat
                        // "N" gives 3.
                        sNfe.Append("<CRT>" + (lEmpresa[0].simples == "S" && lEmpresa[0].simples_exced_fat != "S" ? "1" : lEmpresa[0].simples_exced_fat == "S" ? "2" : "3") + "</CRT>");
                    }

                    sNfe.Append("</emit>");

                    sNfe.Append("<dest>");
                    // The recipient is identified by CNPJ first, then by CPF. Only when both are
                    // null or empty and the city name is "EXTERIOR" (any case) is
                    // inscr_est_destinatario written as idEstrangeiro. A domestic recipient with
                    // neither number gets no identifier element.
                    if (oGNF_Header.cnpj_destinatario != null && !oGNF_Header.cnpj_destinatario.Equals(string.Empty))
                    {
                        sNfe.Append("<CNPJ>" + oGNF_Header.cnpj_destinatario + "</CNPJ>");
                    }
                    else
                    {
                        if (oGNF_Header.cpf_destinatario != null && !oGNF_Header.cpf_destinatario.Equals(string.Empty))
                        {
                            sNfe.Append("<CPF>" + oGNF_Header.cpf_destinatario + "</CPF>");
                        }
                        else if (oGNF_Header.nome_cida_destinatario.ToUpper() == "EXTERIOR")
                        {
                            sNfe.Append("<idEstrangeiro>" + oGNF_Header.inscr_est_destinatario + "</idEstrangeiro>");
                        }
                    }

                    // Only "Ú" is replaced in the recipient name before escaping; other characters
                    // are left to TextoXml.
                    sNfe.Append("<xNome>" + TextoXml(oGNF_Header.nome_razao_destinatario.ToString().Replace(@"Ú", @"U")) + "</xNome>");
                    sNfe.Append("<enderDest>");
                    sNfe.Append("<xLgr>" + TextoXml(oGNF_Header.logradouro_destinatario) + "</xLgr>");
                    sNfe.Append("<nro>" + TextoXml(oGNF_Header.numero_destinatario) + "</nro>");
                    // For a foreign recipient, the district and the UF are written as the literal
                    // "EX" instead of the stored values. The city name is upper-cased before the
                    // test, so "Exterior" also matches.
                    if (oGNF_Header.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                    {
                        sNfe.Append("<xBairro>" + TextoXml(oGNF_Header.bairro_destinatario) + "</xBairro>");
                    }
                    else
                    {
                        sNfe.Append("<xBairro>EX</xBairro>");
                    }
                    // The municipality code is copied as stored, also for a foreign recipient.
                    sNfe.Append("<cMun>" + oGNF_Header.ibge_municipio_destinatario + "</cMun>");
                    sNfe.Append("<xMun>" + TextoXml(oGNF_Header.nome_cida_destinatario) + "</xMun>");
                    //Se o municipio eh exterior
                    if (oGNF_Header.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                    {
                        sNfe.Append("<UF>" + oGNF_Header.uf_destinatario + "</UF>");
                    }
                    else
                    {
                        sNfe.Append("<UF>EX</UF>");
                    }

                    sNfe.Append("<CEP>" + oGNF_Header.cep_destinatario + "</CEP>");
                    // The country code is read from cod_pais_emitenmte, while the country name
                    // comes from nome_pais_destinatario.
                    sNfe.Append("<cPais>" + oGNF_Header.cod_pais_emitenmte + "</cPais>");
                    sNfe.Append("<xPais>" + TextoXml(oGNF_Header.nome_pais_destinatario) + "</xPais>");
                    sNfe.Append("<fone>" + (oGNF_Header.telefone_destinatario.ToString() != string.Empty ? oGNF_Header.telefone_destinatario : ".") + "</fone>");
                    sNfe.Append("</enderDest>");

                    // indIEDest is written as stored, before the optional IE and ISUF.
                    sNfe.Append("<indIEDest>" + oGNF_Header.indIEDest + "</indIEDest>");

                    // The recipient's IE is written only for a recipient that is not foreign, has
                    // indIEDest "1" or "9", and has a non-empty registration.
                    if (oGNF_Header.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                    {
                        if (oGNF_Header.indIEDest == "1" || oGNF_Header.indIEDest == "9")
                        {
                            if (oGNF_Header.inscr_est_destinatario.ToString() != string.Empty)
                            {
                                sNfe.Append("<IE>" + (oGNF_Header.inscr_est_destinatario.ToString() != string.Empty ? oGNF_Header.inscr_est_destinatario.ToString() : "ISENTO") + "</IE>");
                            }
                        }
                    }

                    // ISUF is added only when inscricao_suframa is filled.
                    if (oGNF_Header.inscricao_suframa != null && oGNF_Header.inscricao_suframa != string.Empty)
                    {
                        sNfe.Append("<ISUF>" + oGNF_Header.inscricao_suframa + "</ISUF>");
                    }
                    sNfe.Append("</dest>");

                    // Both helpers append to the same builder through ref. Retirada is always
                    // called, and Entrega is called only when it returns false.
                    if (!IdentificacaoLocalRetirada_Grupo_F(ref sNfe, oGNF_Header))
                        IdentificacaoLocalEntrega_Grupo_G(ref sNfe, oGNF_Header);

                    // cpf_cnpj_download_xml is a comma-separated list, and all its entries go into
                    // a single <autXML>. An entry of exactly 11 characters is written as a CPF.
                    // Any other length, including an empty entry from a doubled comma, is written
                    // as a CNPJ.
                    if (!string.IsNullOrEmpty(lEmpresa[0].cpf_cnpj_download_xml))
                    {
                        sNfe.Append("<autXML>");
                        string[] arrayPermitir = lEmpresa[0].cpf_cnpj_download_xml.Split(',');
                        foreach (String sPermitir in arrayPermitir)
                        {
                            if (sPermitir.Length == 11)
                            {
                                sNfe.Append("<CPF>" + sPermitir + "</CPF>");
                            }
                            else
                            {
                                sNfe.Append("<CNPJ>" + sPermitir + "</CNPJ>");
                            }
                        }
                        sNfe.Append("</autXML>");
                    }

                    // These accumulators start at zero for every invoice. The item loop adds the
                    // IBS/CBS values of each item accepted by TemDadosReformaIBSCBS. <IBSCBSTot>
                    // is written after the items only when at least one accumulator is positive.
                    decimal dTotalValorTotaldosItensIBSCBS = 0;
                    decimal dTotalValorDiferimentoTributoUFIBSCBS = 0;
                    decimal dTotalValorTributoDevolvidoUFIBSCBS = 0;
                    decimal dTotalValorTributoUFIBSCBS = 0;
                    decimal dTotalValorDiferimentoTributosMunicipalIBSCBS = 0;
                    decimal dTotalValorTributosDevolvidosMunicipalIBSCBS = 0;
                    decimal dTotalValorTributosMunicipalIBSCBS = 0;
                    decimal dTotalValorTributosIBSIBSCBS = 0;
                    decimal dTotalValorDiferimentoTributoCBS = 0;
                    decimal dTotalValorDevolvidoTributoCBS = 0;
                    decimal dTotalCBS = 0;
                    decimal dTotalValorCreditosPresumidosIBSIBSCBS = 0;
                    decimal dTotalValorCreditosPresumidosCondicaoSuspensivaIBSIBSCBS = 0;
                    decimal dTotalValorCreditosPresumidosCBS = 0;
                    decimal dTotalValorCreditosPresumidosCondicaoSuspensivaCBS = 0;
                    decimal dTotalIBSMONO = 0;
                    decimal dTotalCBSMONO = 0;
                    decimal dTotalIBSMONORetencao = 0;
                    decimal dTotalCBSMONORetencao = 0;
                    decimal dTotalMONORetido = 0;
                    decimal dTotalMONORetidoCBS = 0;

                    // This is the same filter as the earlier line query, rebuilt for the item
                    // loop.
                    ProjetoWeb.business.GNFE_NF_Lines oGNF_NF_LinesItem = new ProjetoWeb.business.GNFE_NF_Lines();

                    oGNF_NF_LinesItem.cod_empresa = oGNF_Header.cod_empresa;
                    oGNF_NF_LinesItem.numr_nf = int.Parse(oGNF_Header.numr_nf.ToString());
                    oGNF_NF_LinesItem.numr_serie = oGNF_Header.numr_serie;

                    // nItem is the position in this list plus one, not the line's own item field.
                    // The per-item tax queries below are keyed by lNf_Lines[i].item.
                    List<ProjetoWeb.business.GNFE_NF_Lines> lNf_Lines = ProjetoWeb.controller.GNFE_NF_LinesFacade.Instance.ListGNFE_NF_Lines(oGNF_NF_LinesItem);

                    if (lNf_Lines.Count > 0)
                    {
                        for (int i = 0; i < lNf_Lines.Count; i++)
                        {

                            // Items are numbered 1, 2, 3… in the order the facade returns them.
                            sNfe.Append(@"<det nItem=""" + (i + 1) + @""">");

                            sNfe.Append("<prod>");
                            // When cod_produto is empty, cProd falls back to the description, cut
                            // to its first 60 characters. A 75-character description gives its
                            // first 60.
                            sNfe.Append("<cProd>" + TextoXml(lNf_Lines[i].cod_produto != string.Empty ? lNf_Lines[i].cod_produto : (lNf_Lines[i].dsc_produto.Length > 60 ? lNf_Lines[i].dsc_produto.Substring(0, 60) : lNf_Lines[i].dsc_produto)) + "</cProd>");

                            // A GTIN is sent only when the company's envia_cean_xml is "S" and the
                            // line has a cean. Every other case writes "SEM GTIN". The same rule
                            // is repeated for cEANTrib below.
                            if (lEmpresa[0].envia_cean_xml == "S")
                            {
                                if (lNf_Lines[i].cean != string.Empty && lNf_Lines[i].cean != null)
                                {
                                    sNfe.Append("<cEAN>" + lNf_Lines[i].cean + "</cEAN>");
                                }
                                else
                                {
                                    sNfe.Append("<cEAN>SEM GTIN</cEAN>");
                                }

                            }
                            else
                            {
                                sNfe.Append("<cEAN>SEM GTIN</cEAN>");
                            }
                            // The description is trimmed and every '-' becomes a space before
                            // escaping.
                            sNfe.Append("<xProd>" + TextoXml(lNf_Lines[i].dsc_produto.ToString().Trim().Replace("-", " ")) + "</xProd>");
                            // An empty NCM is written as "99".
                            sNfe.Append("<NCM>" + (lNf_Lines[i].cod_ncm != string.Empty ? lNf_Lines[i].cod_ncm : "99") + "</NCM>");

                            ProjetoWeb.business.GNFE_NF_Icms oNf_Icms = new ProjetoWeb.business.GNFE_NF_Icms();

                            oNf_Icms.cod_empresa = oGNF_Header.cod_empresa;
                            oNf_Icms.numr_nf = int.Parse(oGNF_Header.numr_nf.ToString());
                            oNf_Icms.item = lNf_Lines[i].item;
                            oNf_Icms.numr_serie = oGNF_Header.numr_serie;

                            // Only the first ICMS row of the item is used, both for CEST here and
                            // for the ICMS and ICMSUFDest groups later. An item with no row gets
                            // none of them.
                            List<ProjetoWeb.business.GNFE_NF_Icms> lNF_Icms = ProjetoWeb.controller.GNFE_NF_IcmsFacade.Instance.ListGNFE_NF_Icms(oNf_Icms);

                            //preenche o cest se o produto for da substituicao tributaria
                            if (lNF_Icms.Count > 0 && (lNF_Icms[0].cst == "10" || lNF_Icms[0].cst == "30" || lNF_Icms[0].cst == "60" || lNF_Icms[0].cst == "70" || lNF_Icms[0].cst == "90"
                                || lNF_Icms[0].cst == "201" || lNF_Icms[0].cst == "202" || lNF_Icms[0].cst == "203" || lNF_Icms[0].cst == "500" || (lNF_Icms[0].cst == "900" && lNF_Icms[0].vICMSST > 0)))
                            {
                                // CEST is written only for the CST/CSOSN values listed above, and
                                // only when the row has a CEST. "900" counts only when its vICMSST
                                // is positive.
                                if (!string.IsNullOrEmpty(lNF_Icms[0].cest))
                                {
                                    sNfe.Append("<CEST>" + lNF_Icms[0].cest + "</CEST>");
                                }
                            }

                            // indEscala, CNPJFab and cBenef are each written only when filled, in
                            // this order between CEST and CFOP.
                            if (!string.IsNullOrEmpty(lNf_Lines[i].escala_relevante))
                            {
                                sNfe.Append("<indEscala>" + lNf_Lines[i].escala_relevante + "</indEscala>");
                            }

                            if (!string.IsNullOrEmpty(lNf_Lines[i].cnpj_fabricante))
                            {
                                sNfe.Append("<CNPJFab>" + lNf_Lines[i].cnpj_fabricante + "</CNPJFab>");
                            }

                            if (!string.IsNullOrEmpty(lNf_Lines[i].codigo_beneficio_fiscal))
                            {
                                sNfe.Append("<cBenef>" + lNf_Lines[i].codigo_beneficio_fiscal + "</cBenef>");
                            }

                            // The CFOP is copied as stored. Its first character later selects
                            // detExport, II and ICMSUFDest, so an empty CFOP makes those Substring
                            // calls throw.
                            sNfe.Append("<CFOP>" + lNf_Lines[i].cod_cfop + "</CFOP>");
                            // uCom falls back to "COM" when the line has no unit.
                            sNfe.Append("<uCom>" + (lNf_Lines[i].cod_unidade_medida != string.Empty ? lNf_Lines[i].cod_unidade_medida : "COM") + "</uCom>");
                            // Quantities are formatted with four decimals, and Replace turns a
                            // culture comma into a dot. Under pt-BR, 12.5 formats as "12,5000" and
                            // becomes "12.5000".
                            sNfe.Append("<qCom>" + lNf_Lines[i].qtde.ToString("0.0000").Replace(",", ".") + "</qCom>");

                            // When casas_decimais is above 2, the unit value gets that many
                            // decimals: 6 builds the format "0.000000", so 1.2345678 gives
                            // "1.234568". With 2 or fewer, four decimals are used. vUnTrib follows
                            // the same rule.
                            if (lEmpresa[0].casas_decimais > 2)
                                sNfe.Append("<vUnCom>" + lNf_Lines[i].vlr_unitario.ToString("0." + new String('0', lEmpresa[0].casas_decimais)).Replace(",", ".") + "</vUnCom>");
                            else
                                sNfe.Append("<vUnCom>" + lNf_Lines[i].vlr_unitario.ToString("0.0000").Replace(",", ".") + "</vUnCom>");

                            // vProd is the line's stored total_produto, not quantity times unit
                            // value.
                            sNfe.Append("<vProd>" + lNf_Lines[i].total_produto.ToString("0.00").Replace(",", ".") + "</vProd>");

                            if (lEmpresa[0].envia_cean_xml == "S")
                            {
                                if (lNf_Lines[i].cean != string.Empty && lNf_Lines[i].cean != null)
                                {
                                    sNfe.Append("<cEANTrib>" + lNf_Lines[i].cean + "</cEANTrib>");
                                }
                                else
                                {
                                    sNfe.Append("<cEANTrib>SEM GTIN</cEANTrib>");
                                }
                            }
                            else
                            {
                                sNfe.Append("<cEANTrib>SEM GTIN</cEANTrib>");
                            }

                            // dValorUnitario starts as the commercial unit value. It changes only
                            // when a conversion factor changes the taxable quantity.
                            double dValorUnitario = lNf_Lines[i].vlr_unitario;

                            // Without a taxable unit, uTrib and qTrib repeat the commercial unit
                            // and quantity.
                            if (string.IsNullOrEmpty(lNf_Lines[i].cod_unidade_tributaria))
                            {
                                sNfe.Append("<uTrib>" + (lNf_Lines[i].cod_unidade_medida != string.Empty ? lNf_Lines[i].cod_unidade_medida : "COM") + "</uTrib>");
                                sNfe.Append("<qTrib>" + lNf_Lines[i].qtde.ToString("0.0000").Replace(",", ".") + "</qTrib>");
                            }
                            else
                            {
                                sNfe.Append("<uTrib>" + (lNf_Lines[i].cod_unidade_tributaria != string.Empty ? lNf_Lines[i].cod_unidade_tributaria : "COM") + "</uTrib>");

                                // A null factor keeps the commercial quantity. Otherwise qTrib is
                                // factor times quantity, and the taxable unit value becomes
                                // total_produto divided by it. For quantity 10, factor 12 and
                                // total 600, qTrib is 120.0000 and vUnTrib is 600 / 120 = 5.
                                if (lNf_Lines[i].fator_conversao_unidade == null)
                                {
                                    sNfe.Append("<qTrib>" + lNf_Lines[i].qtde.ToString("0.0000").Replace(",", ".") + "</qTrib>");
                                }
                                else
                                {
                                    double val = (double)(lNf_Lines[i].fator_conversao_unidade * lNf_Lines[i].qtde);

                                    sNfe.Append("<qTrib>" + val.ToString("0.0000").Replace(",", ".") + "</qTrib>");

                                    dValorUnitario = lNf_Lines[i].total_produto / val;
                                }
                            }

                            if (lEmpresa[0].casas_decimais > 2)
                                sNfe.Append("<vUnTrib>" + dValorUnitario.ToString("0." + new String('0', lEmpresa[0].casas_decimais)).Replace(",", ".") + "</vUnTrib>");
                            else
                                sNfe.Append("<vUnTrib>" + dValorUnitario.ToString("0.0000").Replace(",", ".") + "</vUnTrib>");

                            // Freight, insurance, discount and other expenses are written per item
                            // only when positive, in this fixed order.
                            if (lNf_Lines[i].vFrete > 0)
                            {
                                sNfe.Append("<vFrete>" + lNf_Lines[i].vFrete.ToString("0.00").Replace(",", ".") + "</vFrete>");
                            }

                            if (lNf_Lines[i].vSeguro > 0)
                            {
                                sNfe.Append("<vSeg>" + lNf_Lines[i].vSeguro.ToString("0.00").Replace(",", ".") + "</vSeg>");
                            }

                            if (lNf_Lines[i].desconto > 0)
                            {
                                sNfe.Append("<vDesc>" + lNf_Lines[i].desconto.ToString("0.00").Replace(",", ".") + "</vDesc>");
                            }

                            if (lNf_Lines[i].vDespAcessorias > 0)
                            {
                                sNfe.Append("<vOutro>" + lNf_Lines[i].vDespAcessorias.ToString("0.00").Replace(",", ".") + "</vOutro>");
                            }

                            // indTot is "0" when the CFOP record's nao_soma_em_produtos is "S"
                            // (any case). It is "1" when it is anything else, when no CFOP row is
                            // found, or when the lookup throws.
                            try
                            {
                                ProjetoWeb.business.CFOP oCFOP = new ProjetoWeb.business.CFOP();
                                oCFOP.cod_cfop = lNf_Lines[i].cod_cfop;

                                List<ProjetoWeb.business.CFOP> lCFOP = ProjetoWeb.controller.CFOPFacade.Instance.ListCFOP(oCFOP);
                                if (lCFOP.Count > 0)
                                {
                                    sNfe.Append("<indTot>" + (lCFOP[0].nao_soma_em_produtos.ToUpper().Equals("S") ? "0" : "1") + "</indTot>");
                                }
                                else
                                {
                                    sNfe.Append("<indTot>1</indTot>");
                                }
                            }
                            catch
                            {
                                sNfe.Append("<indTot>1</indTot>");
                            }

                            // The IBS/CBS data come from a separate NotaFiscalItem query keyed by
                            // number, series, company and item, with completo "S". The result is
                            // read here but used only after the other taxes.
                            ProjetoWeb.business.NotaFiscalItem oNotaFiscalItem = new ProjetoWeb.business.NotaFiscalItem();
                            oNotaFiscalItem.nf = int.Parse(oGNF_Header.numr_nf.ToString());
                            oNotaFiscalItem.serie_nf = oGNF_Header.numr_serie;
                            oNotaFiscalItem.fk_cod_emp = oGNF_Header.cod_empresa;
                            oNotaFiscalItem.item = lNf_Lines[i].item;
                            oNotaFiscalItem.completo = "S";

                            List<ProjetoWeb.business.NotaFiscalItem> lNotaFiscalItem = ProjetoWeb.controller.NotaFiscalItemFacade.Instance.ListNotaFiscalItemReformaIBSCBS(oNotaFiscalItem);

                            //DI
                            if (lNf_Lines[i].nr_di != null && lNf_Lines[i].nr_di != string.Empty && lNf_Lines[i].nr_di != "0")
                            {
                                // DI is written only when nr_di is non-null, non-empty and not
                                // "0". Every import field is copied as stored. data_di is
                                // converted to text and parsed back under the current culture
                                // before formatting.
                                sNfe.Append("<DI>");
                                sNfe.Append("<nDI>" + lNf_Lines[i].nr_di + "</nDI>");
                                sNfe.Append("<dDI>" + DateTime.Parse(lNf_Lines[i].data_di.ToString()).ToString("yyyy-MM-dd") + "</dDI>");
                                sNfe.Append("<xLocDesemb>" + TextoXml(lNf_Lines[i].xLocDesemb) + "</xLocDesemb>");
                                sNfe.Append("<UFDesemb>" + lNf_Lines[i].UFDesemb + "</UFDesemb>");
                                sNfe.Append("<dDesemb>" + lNf_Lines[i].dDesemb.ToString("yyyy-MM-dd") + "</dDesemb>");
                                sNfe.Append("<tpViaTransp>" + lNf_Lines[i].tpViaTransp + "</tpViaTransp>");
                                sNfe.Append("<vAFRMM>" + lNf_Lines[i].vAFRMM.ToString("0.00").Replace(",", ".") + "</vAFRMM>");
                                sNfe.Append("<tpIntermedio>" + lNf_Lines[i].tpIntermedio + "</tpIntermedio>");
                                sNfe.Append("<CNPJ>" + lNf_Lines[i].cnpj_adquirente + "</CNPJ>");
                                sNfe.Append("<UFTerceiro>" + lNf_Lines[i].uf_adquirente + "</UFTerceiro>");
                                sNfe.Append("<cExportador>" + lNf_Lines[i].cExportador + "</cExportador>");
                                sNfe.Append("<adi>");
                                sNfe.Append("<nAdicao>" + lNf_Lines[i].nAdicao + "</nAdicao>");
                                sNfe.Append("<nSeqAdic>" + lNf_Lines[i].nSeqAdic + "</nSeqAdic>");
                                sNfe.Append("<cFabricante>" + lNf_Lines[i].cFabricante + "</cFabricante>");
                                sNfe.Append("</adi>");
                                sNfe.Append("</DI>");
                            }

                            // detExport is written for CFOPs that start with "7" and for exactly
                            // "3503". Without a positive exportacao_quantidade the group holds at
                            // most nDraw. With a positive quantity, exportInd is written.
                            if (lNf_Lines[i].cod_cfop.Substring(0, 1) == "7" || lNf_Lines[i].cod_cfop == "3503")
                            {
                                double exportacao_quantidade = lNf_Lines[i].exportacao_quantidade;

                                sNfe.Append("<detExport>");

                                if (!string.IsNullOrEmpty(lNf_Lines[i].exportacao_drawback) && lNf_Lines[i].exportacao_drawback.Trim() != "0")
                                {
                                    sNfe.Append("<nDraw>" + lNf_Lines[i].exportacao_drawback + "</nDraw>");
                                }

                                if (exportacao_quantidade > 0)
                                {
                                    if (!string.IsNullOrEmpty(lNf_Lines[i].exportacao_registro) || (!string.IsNullOrEmpty(lNf_Lines[i].exportacao_chave_acesso.Trim()) && lNf_Lines[i].exportacao_chave_acesso.Trim() != "0") || exportacao_quantidade > 0)
                                    {
                                        sNfe.Append("<exportInd>");
                                        if (!string.IsNullOrEmpty(lNf_Lines[i].exportacao_registro.Trim()))
                                        {
                                            // A registration of "0" produces an empty <nRE></nRE>
                                            // instead of omitting the element. Any other non-blank
                                            // value is written untrimmed.
                                            if (lNf_Lines[i].exportacao_registro.Trim() == "0")
                                            {
                                                sNfe.Append("<nRE></nRE>");
                                            }
                                            else
                                            {
                                                sNfe.Append("<nRE>" + lNf_Lines[i].exportacao_registro + "</nRE>");
                                            }
                                        }
                                        // chNFe needs a non-blank trimmed key and a raw value
                                        // other than "0". The trimmed key is written.
                                        if (!string.IsNullOrEmpty(lNf_Lines[i].exportacao_chave_acesso.Trim()) && lNf_Lines[i].exportacao_chave_acesso != "0")
                                        {
                                            sNfe.Append("<chNFe>" + lNf_Lines[i].exportacao_chave_acesso.Trim() + "</chNFe>");
                                        }
                                        if (exportacao_quantidade > 0)
                                        {
                                            // qExport uses four decimals with the culture comma
                                            // turned into a dot.
                                            sNfe.Append("<qExport>" + exportacao_quantidade.ToString("0.0000").Replace(",", ".") + "</qExport>");
                                        }
                                        sNfe.Append("</exportInd>");
                                    }
                                }
                                sNfe.Append("</detExport>");
                            }

                            // xPed and nItemPed are written together, and only when xPed is not
                            // empty.
                            if (lNf_Lines[i].xPed != string.Empty)
                            {
                                sNfe.Append("<xPed>" + TextoXml(lNf_Lines[i].xPed) + "</xPed>");
                                sNfe.Append("<nItemPed>" + lNf_Lines[i].nItemPed.ToString() + "</nItemPed>");
                            }

                            // The fuel group is written when cod_prod_anp is filled. descANP and
                            // each percentage or value are added only when present or positive.
                            // UFCons is always the emitter's UF.
                            if (lNf_Lines[i].cod_prod_anp != string.Empty)
                            {
                                sNfe.Append(@"<comb>");
                                sNfe.Append(@"<cProdANP>" + lNf_Lines[i].cod_prod_anp + "</cProdANP>");
                                if (!string.IsNullOrEmpty(lNf_Lines[i].nome_prod_anp))
                                {
                                    sNfe.Append(@"<descANP>" + TextoXml(lNf_Lines[i].nome_prod_anp) + "</descANP>");
                                }

                                if (lNf_Lines[i].perc_glp > 0)
                                {
                                    sNfe.Append(@"<pGLP>" + lNf_Lines[i].perc_glp.ToString("0.00").Replace(",", ".") + "</pGLP>");
                                }

                                if (lNf_Lines[i].perc_gnn > 0)
                                {
                                    sNfe.Append(@"<pGNn>" + lNf_Lines[i].perc_gnn.ToString("0.00").Replace(",", ".") + "</pGNn>");
                                }

                                if (lNf_Lines[i].perc_gni > 0)
                                {
                                    sNfe.Append(@"<pGNi>" + lNf_Lines[i].perc_gni.ToString("0.00").Replace(",", ".") + "</pGNi>");
                                }

                                if (lNf_Lines[i].vlr_partida > 0)
                                {
                                    sNfe.Append(@"<vPart>" + lNf_Lines[i].vlr_partida.ToString("0.00").Replace(",", ".") + "</vPart>");
                                }

                                sNfe.Append(@"<UFCons>" + oGNF_Header.uf_emitente + "</UFCons>");
                                sNfe.Append(@"</comb>");
                            }

                            // <prod> closes here, so every product field must be appended above
                            // this point.
                            sNfe.Append("</prod>");

                            sNfe.Append("<imposto>");

                            // vTotTrib per item is written only for final consumers, with
                            // consumidor_final upper-cased first, so "s" also counts.
                            if (oGNF_Header.consumidor_final.ToUpper().Equals("S"))
                            {
                                sNfe.Append("<vTotTrib>" + (lNf_Lines[i].vlr_tot_impostos.ToString() != string.Empty ? lNf_Lines[i].vlr_tot_impostos.ToString("0.00").Replace(",", ".") : "0.00") + "</vTotTrib>");
                            }

                            // The ICMS group is chosen by an exact match on the first row's cst
                            // string. Two-digit codes, "Part" and "ST" write a CST element. The
                            // three-digit codes write the same field as CSOSN. A value that
                            // matches no branch gets no <ICMS> element.
                            if (lNF_Icms.Count > 0)
                            {
                                //00, 10, 20, 30, 40, 50, 51, 60, 70, 90
                                if (lNF_Icms[0].cst == "00")
                                {
                                    // ICMS00 always writes modBC 3 instead of the row's modBC.
                                    sNfe.Append("<ICMS>");
                                    sNfe.Append("<ICMS00>");
                                    sNfe.Append("<orig>" + lNF_Icms[0].orig + "</orig>");
                                    sNfe.Append("<CST>" + lNF_Icms[0].cst.ToString() + "</CST>");
                                    sNfe.Append("<modBC>3</modBC>");
                                    sNfe.Append("<vBC>" + (lNF_Icms[0].base_icms.ToString() != string.Empty ? lNF_Icms[0].base_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    sNfe.Append("<pICMS>" + (lNF_Icms[0].percentual_icms.ToString() != string.Empty ? lNF_Icms[0].percentual_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</pICMS>");
                                    sNfe.Append("<vICMS>" + lNF_Icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");

                                    // For a final-consumer sale to another UF with indIEDest "9",
                                    // the FCP fields are left out here. That is the same header
                                    // test that later opens ICMSUFDest, where pFCPUFDest and
                                    // vFCPUFDest are written.
                                    if (lNF_Icms[0].vFCPUFDest > 0)
                                    {
                                        if (!(oGNF_Header.consumidor_final.ToUpper().Equals("S") && oGNF_Header.uf_destinatario != oGNF_Header.uf_emitente && oGNF_Header.indIEDest == "9"))
                                        {
                                            sNfe.Append("<pFCP>" + lNF_Icms[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCP>");
                                            sNfe.Append("<vFCP>" + lNF_Icms[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCP>");
                                        }
                                    }

                                    sNfe.Append("</ICMS00>");
                                    sNfe.Append("</ICMS>");
                                }
                                else if (lNF_Icms[0].cst == "10")
                                {
                                    sNfe.Append("<ICMS>");
                                    sNfe.Append("<ICMS10>");
                                    sNfe.Append("<orig>" + lNF_Icms[0].orig + "</orig>");
                                    sNfe.Append("<CST>" + lNF_Icms[0].cst.ToString() + "</CST>");
                                    sNfe.Append("<modBC>" + lNF_Icms[0].modBC + "</modBC>");
                                    sNfe.Append("<vBC>" + (lNF_Icms[0].base_icms.ToString() != string.Empty ? lNF_Icms[0].base_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    sNfe.Append("<pICMS>" + lNF_Icms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    sNfe.Append("<vICMS>" + lNF_Icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");

                                    // CST 10 fills vBCFCP, pFCP and vFCP from the UFDest fields
                                    // when vFCPUFDest is positive. The ST fields follow, then the
                                    // FCP-ST trio when vlr_fcp_st is positive.
                                    if (lNF_Icms[0].vFCPUFDest > 0)
                                    {
                                        sNfe.Append("<vBCFCP>" + lNF_Icms[0].vBCUFDest.ToString("0.00").Replace(",", ".") + "</vBCFCP>");
                                        sNfe.Append("<pFCP>" + lNF_Icms[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCP>");
                                        sNfe.Append("<vFCP>" + lNF_Icms[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCP>");
                                    }

                                    sNfe.Append("<modBCST>" + lNF_Icms[0].modBCST.ToString() + "</modBCST>");
                                    sNfe.Append("<pMVAST>" + lNF_Icms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    sNfe.Append("<vBCST>" + (lNF_Icms[0].vBCST.ToString() != string.Empty ? lNF_Icms[0].vBCST.ToString("0.00").Replace(",", ".") : "0.00") + "</vBCST>");
                                    sNfe.Append("<pICMSST>" + lNF_Icms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    sNfe.Append("<vICMSST>" + lNF_Icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");

                                    if (lNF_Icms[0].vlr_fcp_st > 0)
                                    {
                                        sNfe.Append("<vBCFCPST>" + lNF_Icms[0].base_fcp_st.ToString("0.00").Replace(",", ".") + "</vBCFCPST>");
                                        sNfe.Append("<pFCPST>" + lNF_Icms[0].perc_fcp_st.ToString("0.00").Replace(",", ".") + "</pFCPST>");
                                        sNfe.Append("<vFCPST>" + lNF_Icms[0].vlr_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                                    }

                                    sNfe.Append("</ICMS10>");
                                    sNfe.Append("</ICMS>");
                                }
                                else if (lNF_Icms[0].cst == "20")
                                {
                                    sNfe.Append("<ICMS>");
                                    sNfe.Append("<ICMS20>");
                                    sNfe.Append("<orig>" + lNF_Icms[0].orig + "</orig>");
                                    sNfe.Append("<CST>" + lNF_Icms[0].cst.ToString() + "</CST>");
                                    sNfe.Append("<modBC>" + lNF_Icms[0].modBC + "</modBC>");
                                    // CST 20 reads vBC rather than base_icms. Desoneration is
                                    // added only when vICMSDeson is positive.
                                    sNfe.Append("<pRedBC>" + (lNF_Icms[0].pRedBC.ToString("0.00")).Replace(",", ".") + "</pRedBC>");
                                    sNfe.Append("<vBC>" + (lNF_Icms[0].vBC.ToString() != string.Empty ? lNF_Icms[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    sNfe.Append("<pICMS>" + (lNF_Icms[0].percentual_icms.ToString("0.00")).Replace(",", ".") + "</pICMS>");
                                    sNfe.Append("<vICMS>" + lNF_Icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");

                                    if (lNF_Icms[0].vFCPUFDest > 0)
                                    {
                                        sNfe.Append("<vBCFCP>" + lNF_Icms[0].vBCUFDest.ToString("0.00").Replace(",", ".") + "</vBCFCP>");
                                        sNfe.Append("<pFCP>" + lNF_Icms[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCP>");
                                        sNfe.Append("<vFCP>" + lNF_Icms[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCP>");
                                    }

                                    if (lNF_Icms[0].vICMSDeson > 0)
                                    {
                                        sNfe.Append("<vICMSDeson>" + lNF_Icms[0].vICMSDeson.ToString("0.00").Replace(",", ".") + "</vICMSDeson>");
                                        sNfe.Append("<motDesICMS>" + lNF_Icms[0].motDesICMS + "</motDesICMS>");
                                    }

                                    sNfe.Append("</ICMS20>");
                                    sNfe.Append("</ICMS>");
                                }
                                else if (lNF_Icms[0].cst == "30")
                                {
                                    sNfe.Append("<ICMS>");
                                    sNfe.Append("<ICMS30>");
                                    sNfe.Append("<orig>" + lNF_Icms[0].orig + "</orig>");
                                    sNfe.Append("<CST>" + lNF_Icms[0].cst.ToString() + "</CST>");
                                    // CST 30 writes only ST fields and no own-operation base or
                                    // value.
                                    sNfe.Append("<modBCST>" + lNF_Icms[0].modBCST.ToString() + "</modBCST>");
                                    sNfe.Append("<pMVAST>" + lNF_Icms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    sNfe.Append("<pRedBCST>" + lNF_Icms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    sNfe.Append("<vBCST>" + (lNF_Icms[0].vBCST.ToString() != string.Empty ? lNF_Icms[0].vBCST.ToString("0.00").Replace(",", ".") : "0.00") + "</vBCST>");
                                    sNfe.Append("<pICMSST>" + lNF_Icms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    sNfe.Append("<vICMSST>" + lNF_Icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");

                                    if (lNF_Icms[0].vlr_fcp_st > 0)
                                    {
                                        sNfe.Append("<vBCFCPST>" + lNF_Icms[0].base_fcp_st.ToString("0.00").Replace(",", ".") + "</vBCFCPST>");
                                        sNfe.Append("<pFCPST>" + lNF_Icms[0].perc_fcp_st.ToString("0.00").Replace(",", ".") + "</pFCPST>");
                                        sNfe.Append("<vFCPST>" + lNF_Icms[0].vlr_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                                    }

                                    if (lNF_Icms[0].vICMSDeson > 0)
                                    {
                                        sNfe.Append("<vICMSDeson>" + lNF_Icms[0].vICMSDeson.ToString("0.00").Replace(",", ".") + "</vICMSDeson>");
                                        sNfe.Append("<motDesICMS>" + lNF_Icms[0].motDesICMS + "</motDesICMS>");
                                    }

                                    sNfe.Append("</ICMS30>");
                                    sNfe.Append("</ICMS>");
                                }
                                else if (lNF_Icms[0].cst == "40" || lNF_Icms[0].cst == "41" || lNF_Icms[0].cst == "50")
                                {
                                    sNfe.Append("<ICMS>");
                                    sNfe.Append("<ICMS40>");
                                    sNfe.Append("<orig>" + lNF_Icms[0].orig + "</orig>");
                                    sNfe.Append("<CST>" + lNF_Icms[0].cst.ToString() + "</CST>");

                                    // CSTs 40, 41 and 50 share the ICMS40 element with the stored
                                    // code. Desoneration is added for 40 and 41 only, and only
                                    // when positive.
                                    if (lNF_Icms[0].cst != "50" && lNF_Icms[0].vICMSDeson > 0)
                                    {
                                        sNfe.Append("<vICMSDeson>" + lNF_Icms[0].vICMSDeson.ToString("0.00").Replace(",", ".") + "</vICMSDeson>");
                                        sNfe.Append("<motDesICMS>" + lNF_Icms[0].motDesICMS + "</motDesICMS>");
                                    }

                                    sNfe.Append("</ICMS40>");
                                    sNfe.Append("</ICMS>");
                                }
                                else if (lNF_Icms[0].cst == "51")
                                {
                                    sNfe.Append("<ICMS>");
                                    sNfe.Append("<ICMS51>");
                                    sNfe.Append("<orig>" + lNF_Icms[0].orig + "</orig>");
                                    sNfe.Append("<CST>" + lNF_Icms[0].cst.ToString() + "</CST>");
                                    sNfe.Append("<modBC>" + lNF_Icms[0].modBC.ToString() + "</modBC>");
                                    sNfe.Append("<pRedBC>" + lNF_Icms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    sNfe.Append("<vBC>" + (lNF_Icms[0].vBC.ToString() != string.Empty ? lNF_Icms[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    sNfe.Append("<pICMS>" + lNF_Icms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    // CST 51 writes the operation ICMS, the deferral percentage,
                                    // the deferred value and vICMS, all as stored. No arithmetic
                                    // links them here.
                                    sNfe.Append("<vICMSOp>" + lNF_Icms[0].vICMSOp.ToString("0.00").Replace(",", ".") + "</vICMSOp>");
                                    sNfe.Append("<pDif>" + lNF_Icms[0].pDif.ToString("0.00").Replace(",", ".") + "</pDif>");
                                    sNfe.Append("<vICMSDif>" + lNF_Icms[0].vICMSDif.ToString("0.00").Replace(",", ".") + "</vICMSDif>");
                                    sNfe.Append("<vICMS>" + lNF_Icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");

                                    if (lNF_Icms[0].vFCPUFDest > 0)
                                    {
                                        sNfe.Append("<vBCFCP>" + lNF_Icms[0].vBCUFDest.ToString("0.00").Replace(",", ".") + "</vBCFCP>");
                                        sNfe.Append("<pFCP>" + lNF_Icms[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCP>");
                                        sNfe.Append("<vFCP>" + lNF_Icms[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCP>");
                                    }

                                    sNfe.Append("</ICMS51>");
                                    sNfe.Append("</ICMS>");
                                }
                                else if (lNF_Icms[0].cst == "60")
                                {
                                    sNfe.Append("<ICMS>");
                                    sNfe.Append("<ICMS60>");
                                    sNfe.Append("<orig>" + lNF_Icms[0].orig + "</orig>");
                                    sNfe.Append("<CST>" + lNF_Icms[0].cst.ToString() + "</CST>");
                                    // CST 60 writes the retained ST fields. The retained FCP trio
                                    // follows only when vlr_fcp_ant_st is positive.
                                    sNfe.Append("<vBCSTRet>" + lNF_Icms[0].vBCSTRet.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                    sNfe.Append("<pST>" + lNF_Icms[0].pST.ToString("0.00").Replace(",", ".") + "</pST>");
                                    sNfe.Append("<vICMSSubstituto>" + lNF_Icms[0].vICMSSubstituto.ToString("0.00").Replace(",", ".") + "</vICMSSubstituto>");
                                    sNfe.Append("<vICMSSTRet>" + lNF_Icms[0].vICMSSTRet.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");

                                    if (lNF_Icms[0].vlr_fcp_ant_st > 0)
                                    {
                                        sNfe.Append("<vBCFCPSTRet>" + lNF_Icms[0].base_fcp_ant_st.ToString("0.00").Replace(",", ".") + "</vBCFCPSTRet>");
                                        sNfe.Append("<pFCPSTRet>" + lNF_Icms[0].perc_fcp_ant_st.ToString("0.00").Replace(",", ".") + "</pFCPSTRet>");
                                        sNfe.Append("<vFCPSTRet>" + lNF_Icms[0].vlr_fcp_ant_st.ToString("0.00").Replace(",", ".") + "</vFCPSTRet>");
                                    }

                                    sNfe.Append("</ICMS60>");
                                    sNfe.Append("</ICMS>");
                                }
                                else if (lNF_Icms[0].cst == "70")
                                {
                                    sNfe.Append("<ICMS>");
                                    sNfe.Append("<ICMS70>");
                                    sNfe.Append("<orig>" + lNF_Icms[0].orig + "</orig>");
                                    sNfe.Append("<CST>" + lNF_Icms[0].cst.ToString() + "</CST>");
                                    // CST 70 combines the reduced own-operation fields with the
                                    // full ST set, with optional FCP and FCP-ST trios like CST 10.
                                    sNfe.Append("<modBC>" + lNF_Icms[0].modBC.ToString() + "</modBC>");
                                    sNfe.Append("<pRedBC>" + (lNF_Icms[0].pRedBC.ToString("0.00")).Replace(",", ".") + "</pRedBC>");
                                    sNfe.Append("<vBC>" + (lNF_Icms[0].vBC.ToString() != string.Empty ? lNF_Icms[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    sNfe.Append("<pICMS>" + lNF_Icms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    sNfe.Append("<vICMS>" + lNF_Icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");

                                    if (lNF_Icms[0].vFCPUFDest > 0)
                                    {
                                        sNfe.Append("<vBCFCP>" + lNF_Icms[0].vBCUFDest.ToString("0.00").Replace(",", ".") + "</vBCFCP>");
                                        sNfe.Append("<pFCP>" + lNF_Icms[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCP>");
                                        sNfe.Append("<vFCP>" + lNF_Icms[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCP>");
                                    }

                                    sNfe.Append("<modBCST>" + lNF_Icms[0].modBCST.ToString() + "</modBCST>");
                                    sNfe.Append("<pMVAST>" + lNF_Icms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    sNfe.Append("<pRedBCST>" + lNF_Icms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    sNfe.Append("<vBCST>" + lNF_Icms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    sNfe.Append("<pICMSST>" + lNF_Icms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    sNfe.Append("<vICMSST>" + lNF_Icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");

                                    if (lNF_Icms[0].vlr_fcp_st > 0)
                                    {
                                        sNfe.Append("<vBCFCPST>" + lNF_Icms[0].base_fcp_st.ToString("0.00").Replace(",", ".") + "</vBCFCPST>");
                                        sNfe.Append("<pFCPST>" + lNF_Icms[0].perc_fcp_st.ToString("0.00").Replace(",", ".") + "</pFCPST>");
                                        sNfe.Append("<vFCPST>" + lNF_Icms[0].vlr_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                                    }

                                    sNfe.Append("</ICMS70>");
                                    sNfe.Append("</ICMS>");
                                }
                                else if (lNF_Icms[0].cst == "Part")
                                {
                                    sNfe.Append("<ICMS>");
                                    sNfe.Append("<ICMSPart>");
                                    sNfe.Append("<orig>" + lNF_Icms[0].orig + "</orig>");
                                    sNfe.Append("<CST>" + lNF_Icms[0].cst.ToString() + "</CST>");
                                    sNfe.Append("<modBC>" + lNF_Icms[0].modBC.ToString() + "</modBC>");
                                    sNfe.Append("<vBC>" + (lNF_Icms[0].vBC.ToString() != string.Empty ? lNF_Icms[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    sNfe.Append("<pRedBC>" + lNF_Icms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    sNfe.Append("<pICMS>" + lNF_Icms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    sNfe.Append("<vICMS>" + lNF_Icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    sNfe.Append("<modBCST>" + lNF_Icms[0].modBCST.ToString() + "</modBCST>");
                                    sNfe.Append("<pMVAST>" + lNF_Icms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    sNfe.Append("<pRedBCST>" + lNF_Icms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    sNfe.Append("<vBCST>" + lNF_Icms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    sNfe.Append("<pICMSST>" + lNF_Icms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    sNfe.Append("<vICMSST>" + lNF_Icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");

                                    // In ICMSPart the FCP-ST trio is written only when the emitter
                                    // UF is "PR" and vlr_fcp_st is positive.
                                    if (oGNF_Header.uf_emitente == "PR" && lNF_Icms[0].vlr_fcp_st > 0)
                                    {
                                        sNfe.Append("<vBCFCPST>" + lNF_Icms[0].base_fcp_st.ToString("0.00").Replace(",", ".") + "</vBCFCPST>");
                                        sNfe.Append("<pFCPST>" + lNF_Icms[0].perc_fcp_st.ToString("0.00").Replace(",", ".") + "</pFCPST>");
                                        sNfe.Append("<vFCPST>" + lNF_Icms[0].vlr_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                                    }

                                    sNfe.Append("<pBCOp>" + lNF_Icms[0].pBCOp.ToString("0.00").Replace(",", ".") + "</pBCOp>");
                                    sNfe.Append("<UFST>" + lNF_Icms[0].UFST + "</UFST>");
                                    sNfe.Append("</ICMSPart>");
                                    sNfe.Append("</ICMS>");
                                }
                                else if (lNF_Icms[0].cst == "ST")
                                {
                                    sNfe.Append("<ICMS>");
                                    sNfe.Append("<ICMSST>");
                                    sNfe.Append("<orig>" + lNF_Icms[0].orig + "</orig>");
                                    sNfe.Append("<CST>" + lNF_Icms[0].cst.ToString() + "</CST>");
                                    // The "ST" branch writes retained and destination ST bases and
                                    // values, with no FCP fields.
                                    sNfe.Append("<vBCSTRet>" + lNF_Icms[0].vBCSTRet.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                    sNfe.Append("<vICMSSTRet>" + lNF_Icms[0].vICMSSTRet.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                    sNfe.Append("<vBCSTDest>" + lNF_Icms[0].vBCSTDest.ToString("0.00").Replace(",", ".") + "</vBCSTDest>");
                                    sNfe.Append("<vICMSSTDest>" + lNF_Icms[0].vICMSSTDest.ToString("0.00").Replace(",", ".") + "</vICMSSTDest>");
                                    sNfe.Append("</ICMSST>");
                                    sNfe.Append("</ICMS>");
                                }
                                else if (lNF_Icms[0].cst == "101")
                                {
                                    sNfe.Append("<ICMS>");
                                    sNfe.Append("<ICMSSN101>");
                                    sNfe.Append("<orig>" + lNF_Icms[0].orig + "</orig>");
                                    // For the Simples branches the value of the cst field is
                                    // written under the CSOSN tag.
                                    sNfe.Append("<CSOSN>" + lNF_Icms[0].cst + "</CSOSN>");
                                    sNfe.Append("<pCredSN>" + lNF_Icms[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                    sNfe.Append("<vCredICMSSN>" + lNF_Icms[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                    sNfe.Append("</ICMSSN101>");
                                    sNfe.Append("</ICMS>");
                                }
                                else if (lNF_Icms[0].cst == "102" || lNF_Icms[0].cst == "103" || lNF_Icms[0].cst == "300" || lNF_Icms[0].cst == "400")
                                {
                                    // CSOSN 102, 103, 300 and 400 share ICMSSN102, which holds
                                    // only the origin and the code.
                                    sNfe.Append("<ICMS>");
                                    sNfe.Append("<ICMSSN102>");
                                    sNfe.Append("<orig>" + lNF_Icms[0].orig + "</orig>");
                                    sNfe.Append("<CSOSN>" + lNF_Icms[0].cst + "</CSOSN>");
                                    sNfe.Append("</ICMSSN102>");
                                    sNfe.Append("</ICMS>");
                                }
                                else if (lNF_Icms[0].cst == "201")
                                {
                                    sNfe.Append("<ICMS>");
                                    sNfe.Append("<ICMSSN201>");
                                    sNfe.Append("<orig>" + lNF_Icms[0].orig + "</orig>");
                                    sNfe.Append("<CSOSN>" + lNF_Icms[0].cst + "</CSOSN>");
                                    sNfe.Append("<modBCST>" + lNF_Icms[0].modBCST + "</modBCST>");

                                    // In 201, 202/203 and 900, pMVAST and pRedBCST are written
                                    // only when positive. The remaining ST fields are always
                                    // written, zero included.
                                    if (lNF_Icms[0].pMVAST > 0)
                                        sNfe.Append("<pMVAST>" + lNF_Icms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");

                                    if (lNF_Icms[0].pRedBCST > 0)
                                        sNfe.Append("<pRedBCST>" + lNF_Icms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");


                                    sNfe.Append("<vBCST>" + lNF_Icms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    sNfe.Append("<pICMSST>" + lNF_Icms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    sNfe.Append("<vICMSST>" + lNF_Icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");

                                    if (lNF_Icms[0].vlr_fcp_st > 0)
                                    {
                                        sNfe.Append("<vBCFCPST>" + lNF_Icms[0].base_fcp_st.ToString("0.00").Replace(",", ".") + "</vBCFCPST>");
                                        sNfe.Append("<pFCPST>" + lNF_Icms[0].perc_fcp_st.ToString("0.00").Replace(",", ".") + "</pFCPST>");
                                        sNfe.Append("<vFCPST>" + lNF_Icms[0].vlr_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                                    }

                                    sNfe.Append("<pCredSN>" + lNF_Icms[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                    sNfe.Append("<vCredICMSSN>" + lNF_Icms[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                    sNfe.Append("</ICMSSN201>");
                                    sNfe.Append("</ICMS>");
                                }
                                else if (lNF_Icms[0].cst == "202" || lNF_Icms[0].cst == "203")
                                {
                                    sNfe.Append("<ICMS>");
                                    sNfe.Append("<ICMSSN202>");
                                    sNfe.Append("<orig>" + lNF_Icms[0].orig + "</orig>");
                                    sNfe.Append("<CSOSN>" + lNF_Icms[0].cst + "</CSOSN>");
                                    sNfe.Append("<modBCST>" + lNF_Icms[0].modBCST + "</modBCST>");

                                    if (lNF_Icms[0].pMVAST > 0)
                                        sNfe.Append("<pMVAST>" + lNF_Icms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");

                                    if (lNF_Icms[0].pRedBCST > 0)
                                        sNfe.Append("<pRedBCST>" + lNF_Icms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");

                                    sNfe.Append("<vBCST>" + lNF_Icms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    sNfe.Append("<pICMSST>" + lNF_Icms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    sNfe.Append("<vICMSST>" + lNF_Icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");

                                    if (lNF_Icms[0].vlr_fcp_st > 0)
                                    {
                                        sNfe.Append("<vBCFCPST>" + lNF_Icms[0].base_fcp_st.ToString("0.00").Replace(",", ".") + "</vBCFCPST>");
                                        sNfe.Append("<pFCPST>" + lNF_Icms[0].perc_fcp_st.ToString("0.00").Replace(",", ".") + "</pFCPST>");
                                        sNfe.Append("<vFCPST>" + lNF_Icms[0].vlr_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                                    }

                                    sNfe.Append("</ICMSSN202>");
                                    sNfe.Append("</ICMS>");
                                }
                                else if (lNF_Icms[0].cst == "500")
                                {
                                    sNfe.Append("<ICMS>");
                                    sNfe.Append("<ICMSSN500>");
                                    sNfe.Append("<orig>" + lNF_Icms[0].orig + "</orig>");
                                    sNfe.Append("<CSOSN>" + lNF_Icms[0].cst + "</CSOSN>");
                                    // CSOSN 500 mirrors the CST 60 fields, including the optional
                                    // retained FCP trio.
                                    sNfe.Append("<vBCSTRet>" + lNF_Icms[0].vBCSTRet.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                    sNfe.Append("<pST>" + lNF_Icms[0].pST.ToString("0.00").Replace(",", ".") + "</pST>");
                                    sNfe.Append("<vICMSSubstituto>" + lNF_Icms[0].vICMSSubstituto.ToString("0.00").Replace(",", ".") + "</vICMSSubstituto>");
                                    sNfe.Append("<vICMSSTRet>" + lNF_Icms[0].vICMSSTRet.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");

                                    if (lNF_Icms[0].vlr_fcp_ant_st > 0)
                                    {
                                        sNfe.Append("<vBCFCPSTRet>" + lNF_Icms[0].base_fcp_ant_st.ToString("0.00").Replace(",", ".") + "</vBCFCPSTRet>");
                                        sNfe.Append("<pFCPSTRet>" + lNF_Icms[0].perc_fcp_ant_st.ToString("0.00").Replace(",", ".") + "</pFCPSTRet>");
                                        sNfe.Append("<vFCPSTRet>" + lNF_Icms[0].vlr_fcp_ant_st.ToString("0.00").Replace(",", ".") + "</vFCPSTRet>");
                                    }

                                    sNfe.Append("</ICMSSN500>");
                                    sNfe.Append("</ICMS>");
                                }
                                else if (lNF_Icms[0].cst == "900")
                                {
                                    sNfe.Append("<ICMS>");
                                    sNfe.Append("<ICMSSN900>");
                                    sNfe.Append("<orig>" + lNF_Icms[0].orig + "</orig>");
                                    sNfe.Append("<CSOSN>" + lNF_Icms[0].cst + "</CSOSN>");
                                    sNfe.Append("<modBC>" + lNF_Icms[0].modBC.ToString() + "</modBC>");
                                    sNfe.Append("<vBC>" + lNF_Icms[0].vBC.ToString("0.00").Replace(",", ".") + "</vBC>");

                                    // In CSOSN 900, pRedBC is added only when positive. The other
                                    // own-operation fields are always written.
                                    if (lNF_Icms[0].pRedBC > 0)
                                        sNfe.Append("<pRedBC>" + lNF_Icms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");

                                    sNfe.Append("<pICMS>" + lNF_Icms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    sNfe.Append("<vICMS>" + lNF_Icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    sNfe.Append("<modBCST>" + lNF_Icms[0].modBCST.ToString() + "</modBCST>");

                                    if (lNF_Icms[0].pMVAST > 0)
                                        sNfe.Append("<pMVAST>" + lNF_Icms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");

                                    if (lNF_Icms[0].pRedBCST > 0)
                                        sNfe.Append("<pRedBCST>" + lNF_Icms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");

                                    sNfe.Append("<vBCST>" + lNF_Icms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    sNfe.Append("<pICMSST>" + lNF_Icms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    sNfe.Append("<vICMSST>" + lNF_Icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");

                                    if (lNF_Icms[0].vlr_fcp_st > 0)
                                    {
                                        sNfe.Append("<vBCFCPST>" + lNF_Icms[0].base_fcp_st.ToString("0.00").Replace(",", ".") + "</vBCFCPST>");
                                        sNfe.Append("<pFCPST>" + lNF_Icms[0].perc_fcp_st.ToString("0.00").Replace(",", ".") + "</pFCPST>");
                                        sNfe.Append("<vFCPST>" + lNF_Icms[0].vlr_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                                    }


                                    sNfe.Append("<pCredSN>" + lNF_Icms[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                    sNfe.Append("<vCredICMSSN>" + lNF_Icms[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                    sNfe.Append("</ICMSSN900>");
                                    sNfe.Append("</ICMS>");
                                }
                                else if (lNF_Icms[0].cst == "99" || lNF_Icms[0].cst == "90")
                                {
                                    // The stored values "90" and "99" both produce ICMS90 and
                                    // carry the stored code.
                                    sNfe.Append("<ICMS>");
                                    sNfe.Append("<ICMS90>");
                                    sNfe.Append("<orig>" + lNF_Icms[0].orig + "</orig>");
                                    sNfe.Append("<CST>" + lNF_Icms[0].cst + "</CST>");
                                    sNfe.Append("<modBC>" + lNF_Icms[0].modBC + "</modBC>");
                                    sNfe.Append("<vBC>" + (lNF_Icms[0].vBC.ToString() != string.Empty ? lNF_Icms[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    sNfe.Append("<pICMS>" + lNF_Icms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    sNfe.Append("<vICMS>" + lNF_Icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");

                                    if (lNF_Icms[0].vFCPUFDest > 0)
                                    {
                                        sNfe.Append("<vBCFCP>" + lNF_Icms[0].vBCUFDest.ToString("0.00").Replace(",", ".") + "</vBCFCP>");
                                        sNfe.Append("<pFCP>" + lNF_Icms[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCP>");
                                        sNfe.Append("<vFCP>" + lNF_Icms[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCP>");
                                    }

                                    sNfe.Append("</ICMS90>");
                                    sNfe.Append("</ICMS>");
                                }
                            }


                            // IPI is added only for companies with industria "S" (any case) and
                            // only when the item has an IPI row. CSTs 00, 49, 50 and 99 give
                            // IPITrib with base, rate and value. Any other code gives IPINT with
                            // just the CST.
                            if (lEmpresa[0].industria.ToUpper() == "S")
                            {
                                ProjetoWeb.business.GNFE_NF_Ipi oNf_Ipi = new ProjetoWeb.business.GNFE_NF_Ipi();

                                oNf_Ipi.cod_empresa = oGNF_Header.cod_empresa;
                                oNf_Ipi.numr_nf = int.Parse(oGNF_Header.numr_nf.ToString());
                                oNf_Ipi.numr_serie = oGNF_Header.numr_serie;
                                oNf_Ipi.item = lNf_Lines[i].item;

                                List<ProjetoWeb.business.GNFE_NF_Ipi> lNF_Ipi = ProjetoWeb.controller.GNFE_NF_IpiFacade.Instance.ListGNFE_NF_Ipi(oNf_Ipi);

                                if (lNF_Ipi.Count > 0)
                                {
                                    if (lNF_Ipi[0].cst == "00" || lNF_Ipi[0].cst == "49" || lNF_Ipi[0].cst == "50" || lNF_Ipi[0].cst == "99")
                                    {
                                        sNfe.Append("<IPI>");
                                        sNfe.Append("<cEnq>" + lNF_Ipi[0].cenq + "</cEnq>");
                                        sNfe.Append("<IPITrib>");
                                        sNfe.Append("<CST>" + lNF_Ipi[0].cst + "</CST>");
                                        // Each value is converted to text and parsed back as
                                        // double under the current culture before it is formatted.
                                        sNfe.Append("<vBC>" + double.Parse(lNF_Ipi[0].base_ipi.ToString()).ToString("0.00").Replace(",", ".") + "</vBC>");
                                        sNfe.Append("<pIPI>" + double.Parse(lNF_Ipi[0].percentual_ipi.ToString()).ToString("0.00").Replace(",", ".") + "</pIPI>");
                                        sNfe.Append("<vIPI>" + double.Parse(lNF_Ipi[0].vlr_ipi.ToString()).ToString("0.00").Replace(",", ".") + "</vIPI>");
                                        sNfe.Append("</IPITrib>");
                                        sNfe.Append("</IPI>");

                                    }
                                    else
                                    {
                                        sNfe.Append("<IPI>");
                                        sNfe.Append("<cEnq>" + lNF_Ipi[0].cenq + "</cEnq>");
                                        sNfe.Append("<IPINT>");
                                        sNfe.Append("<CST>" + lNF_Ipi[0].cst + "</CST>");
                                        sNfe.Append("</IPINT>");
                                        sNfe.Append("</IPI>");
                                    }

                                }
                            }

                            // II is written for CFOPs whose first digit is "3" or "7", and all
                            // four values appear as stored, zero included.
                            if (lNf_Lines[i].cod_cfop.Substring(0, 1) == "3" || lNf_Lines[i].cod_cfop.Substring(0, 1) == "7")
                            {
                                sNfe.Append("<II>");
                                sNfe.Append("<vBC>" + lNf_Lines[i].vlr_bc_II.ToString("0.00").Replace(",", ".") + "</vBC>");
                                sNfe.Append("<vDespAdu>" + lNf_Lines[i].vlr_desp_aduan.ToString("0.00").Replace(",", ".") + "</vDespAdu>");
                                sNfe.Append("<vII>" + lNf_Lines[i].vlr_ii.ToString("0.00").Replace(",", ".") + "</vII>");
                                sNfe.Append("<vIOF>" + lNf_Lines[i].vlr_iof.ToString("0.00").Replace(",", ".") + "</vIOF>");
                                sNfe.Append("</II>");
                            }

                            ProjetoWeb.business.GNFE_NF_Pis oNf_Pis = new ProjetoWeb.business.GNFE_NF_Pis();

                            oNf_Pis.cod_empresa = oGNF_Header.cod_empresa;
                            oNf_Pis.numr_nf = int.Parse(oGNF_Header.numr_nf.ToString());
                            oNf_Pis.item = lNf_Lines[i].item;
                            oNf_Pis.numr_serie = oGNF_Header.numr_serie;

                            // Every item is expected to have a PIS row, and the first row decides
                            // the group.
                            List<ProjetoWeb.business.GNFE_NF_Pis> lNF_Pis = ProjetoWeb.controller.GNFE_NF_PisFacade.Instance.ListGNFE_NF_Pis(oNf_Pis);

                            sNfe.Append("<PIS>");
                            // PIS 01/02 write rates. 03 uses the line quantity with vAliqProd. The
                            // NT codes write only the CST. 99 writes fixed zeros. 71, 49 and 50
                            // write the stored values under PISOutr. Any other code leaves an
                            // empty <PIS></PIS>.
                            if (lNF_Pis[0].cst == "01" || lNF_Pis[0].cst == "02")
                            {
                                sNfe.Append("<PISAliq>");
                                sNfe.Append("<CST>" + lNF_Pis[0].cst + "</CST>");
                                sNfe.Append("<vBC>" + (lNF_Pis[0].base_pis.ToString() != string.Empty ? double.Parse(lNF_Pis[0].base_pis.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                sNfe.Append("<pPIS>" + double.Parse(lNF_Pis[0].percentual_pis.ToString()).ToString("0.00").Replace(",", ".") + "</pPIS>");
                                sNfe.Append("<vPIS>" + double.Parse(lNF_Pis[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                sNfe.Append("</PISAliq>");
                            }
                            else if (lNF_Pis[0].cst == "03")
                            {
                                sNfe.Append("<PISQtde>");
                                sNfe.Append("<CST>" + lNF_Pis[0].cst + "</CST>");
                                // qBCProd is the commercial quantity, not the taxable quantity
                                // computed for qTrib.
                                sNfe.Append("<qBCProd>" + (lNf_Lines[i].qtde.ToString("0.0000").Replace(",", ".")) + "</qBCProd>");
                                sNfe.Append("<vAliqProd>" + double.Parse(lNF_Pis[0].vAliqProd.ToString()).ToString("0.0000").Replace(",", ".") + "</vAliqProd>");
                                sNfe.Append("<vPIS>" + double.Parse(lNF_Pis[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                sNfe.Append("</PISQtde>");
                            }
                            else if (lNF_Pis[0].cst == "04" || lNF_Pis[0].cst == "06" || lNF_Pis[0].cst == "07" || lNF_Pis[0].cst == "08" || lNF_Pis[0].cst == "09")
                            {
                                sNfe.Append("<PISNT>");
                                sNfe.Append("<CST>" + lNF_Pis[0].cst + "</CST>");
                                sNfe.Append("</PISNT>");
                            }
                            else if (lNF_Pis[0].cst == "99")
                            {
                                // For CST 99 the stored base and values are ignored, and zeros are
                                // written in their place.
                                sNfe.Append("<PISOutr>");
                                sNfe.Append("<CST>99</CST>");
                                sNfe.Append("<vBC>0.00</vBC>");
                                sNfe.Append("<pPIS>0.00</pPIS>");
                                sNfe.Append("<vPIS>0.00</vPIS>");
                                sNfe.Append("</PISOutr>");
                            }
                            else if (lNF_Pis[0].cst == "71" || lNF_Pis[0].cst == "49" || lNF_Pis[0].cst == "50")
                            {
                                sNfe.Append("<PISOutr>");
                                sNfe.Append("<CST>" + lNF_Pis[0].cst + "</CST>");
                                sNfe.Append("<vBC>" + (lNF_Pis[0].base_pis.ToString() != string.Empty ? double.Parse(lNF_Pis[0].base_pis.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                sNfe.Append("<pPIS>" + double.Parse(lNF_Pis[0].percentual_pis.ToString()).ToString("0.00").Replace(",", ".") + "</pPIS>");
                                sNfe.Append("<vPIS>" + double.Parse(lNF_Pis[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                sNfe.Append("</PISOutr>");
                            }

                            sNfe.Append("</PIS>");

                            ProjetoWeb.business.GNFE_NF_Cofins oNf_Cofins = new ProjetoWeb.business.GNFE_NF_Cofins();

                            oNf_Cofins.cod_empresa = oGNF_Header.cod_empresa;
                            oNf_Cofins.numr_nf = int.Parse(oGNF_Header.numr_nf.ToString());
                            oNf_Cofins.item = lNf_Lines[i].item;
                            oNf_Cofins.numr_serie = oGNF_Header.numr_serie;

                            // COFINS is looked up with the same keys as PIS and is expected to
                            // have a row for every item.
                            List<ProjetoWeb.business.GNFE_NF_Cofins> lNF_Cofins = ProjetoWeb.controller.GNFE_NF_CofinsFacade.Instance.ListGNFE_NF_Cofins(oNf_Cofins);

                            sNfe.Append("<COFINS>");
                            // The COFINS codes map to groups exactly as for PIS. The exception is
                            // CST 99, which writes zero qBCProd and vAliqProd instead of a zero
                            // base and rate.
                            if (lNF_Cofins[0].cst == "01" || lNF_Cofins[0].cst == "02")
                            {
                                sNfe.Append("<COFINSAliq>");
                                sNfe.Append("<CST>" + lNF_Cofins[0].cst + "</CST>");
                                sNfe.Append("<vBC>" + (lNF_Cofins[0].base_cofins.ToString() != string.Empty ? lNF_Cofins[0].base_cofins.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                sNfe.Append("<pCOFINS>" + lNF_Cofins[0].percentual_cofins.ToString("0.00").Replace(",", ".") + "</pCOFINS>");
                                sNfe.Append("<vCOFINS>" + lNF_Cofins[0].vlr_cofins.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                sNfe.Append("</COFINSAliq>");
                            }
                            else if (lNF_Cofins[0].cst == "03")
                            {
                                sNfe.Append("<COFINSQtde>");
                                sNfe.Append("<CST>" + lNF_Cofins[0].cst + "</CST>");
                                sNfe.Append("<qBCProd>" + (lNf_Lines[i].qtde.ToString("0.0000").Replace(",", ".")) + "</qBCProd>");
                                sNfe.Append("<vAliqProd>" + double.Parse(lNF_Cofins[0].vAliqProd.ToString()).ToString("0.0000").Replace(",", ".") + "</vAliqProd>");
                                sNfe.Append("<vCOFINS>" + double.Parse(lNF_Cofins[0].vlr_cofins.ToString()).ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                sNfe.Append("</COFINSQtde>");
                            }
                            else if (lNF_Cofins[0].cst == "04" || lNF_Cofins[0].cst == "06" || lNF_Cofins[0].cst == "07" || lNF_Cofins[0].cst == "08" || lNF_Cofins[0].cst == "09")
                            {
                                sNfe.Append("<COFINSNT>");
                                sNfe.Append("<CST>" + lNF_Cofins[0].cst + "</CST>");
                                sNfe.Append("</COFINSNT>");
                            }
                            else if (lNF_Cofins[0].cst == "99")
                            {
                                sNfe.Append("<COFINSOutr>");
                                sNfe.Append("<CST>99</CST>");
                                sNfe.Append("<qBCProd>0.0000</qBCProd>");
                                sNfe.Append("<vAliqProd>0.0000</vAliqProd>");
                                sNfe.Append("<vCOFINS>0.00</vCOFINS>");
                                sNfe.Append("</COFINSOutr>");
                            }
                            else if (lNF_Cofins[0].cst == "71" || lNF_Cofins[0].cst == "49" || lNF_Cofins[0].cst == "50")
                            {
                                sNfe.Append("<COFINSOutr>");
                                sNfe.Append("<CST>" + lNF_Cofins[0].cst + "</CST>");
                                sNfe.Append("<vBC>" + (lNF_Cofins[0].base_cofins.ToString() != string.Empty ? lNF_Cofins[0].base_cofins.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                sNfe.Append("<pCOFINS>" + lNF_Cofins[0].percentual_cofins.ToString("0.00").Replace(",", ".") + "</pCOFINS>");
                                sNfe.Append("<vCOFINS>" + lNF_Cofins[0].vlr_cofins.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                sNfe.Append("</COFINSOutr>");
                            }

                            sNfe.Append("</COFINS>");

                            // bISSQN is reset for each header, so only an invoice
                            // with a service item gets an <ISSQNtot> group.
                            if (lNf_Lines[i].item_servico != null && lNf_Lines[i].item_servico.ToString().ToUpper() == "S")
                            {
                                // One service item is enough to set the flag for the whole
                                // invoice.
                                bISSQN = true;
                                // The ISSQN values of the line are written as stored, each
                                // formatted with two decimals.
                                sNfe.Append(@"<ISSQN>");
                                sNfe.Append(@"<vBC>" + lNf_Lines[i].vBaseISSQN.ToString("0.00").Replace(",", ".") + @"</vBC>");
                                sNfe.Append(@"<vAliq>" + lNf_Lines[i].vAliqISSQN.ToString("0.00").Replace(",", ".") + @"</vAliq>");
                                sNfe.Append(@"<vISSQN>" + lNf_Lines[i].vISSQN.ToString("0.00").Replace(",", ".") + @"</vISSQN>");
                                sNfe.Append(@"<cMunFG>" + lNf_Lines[i].cMunFG + @"</cMunFG>");
                                sNfe.Append(@"<cListServ>" + lNf_Lines[i].cListServ + @"</cListServ>");
                                sNfe.Append(@"<cSitTrib>" + lNf_Lines[i].cSitTributISSQN + @"</cSitTrib>");
                                sNfe.Append(@"</ISSQN>");
                            }

                            // ICMSUFDest needs a final-consumer sale to another UF with indIEDest
                            // "9", an ICMS row for the item and a CFOP starting with "6" or "2".
                            // The ICMSTot block below tests the CFOPs of all lines the same way.
                            if (oGNF_Header.consumidor_final.ToUpper().Equals("S") && oGNF_Header.uf_destinatario != oGNF_Header.uf_emitente && oGNF_Header.indIEDest == "9")
                            {
                                if (lNF_Icms.Count > 0 && (lNf_Lines[i].cod_cfop.Substring(0, 1).ToString() == "6" || lNf_Lines[i].cod_cfop.Substring(0, 1).ToString() == "2"))
                                {
                                    sNfe.Append("<ICMSUFDest>");
                                    sNfe.Append("<vBCUFDest>" + lNF_Icms[0].vBCUFDest.ToString("0.00").Replace(",", ".") + "</vBCUFDest>");
                                    sNfe.Append("<pFCPUFDest>" + lNF_Icms[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCPUFDest>");
                                    sNfe.Append("<pICMSUFDest>" + lNF_Icms[0].pICMSUFDest.ToString("0.00").Replace(",", ".") + "</pICMSUFDest>");
                                    sNfe.Append("<pICMSInter>" + lNF_Icms[0].pICMSInter.ToString("0.00").Replace(",", ".") + "</pICMSInter>");
                                    sNfe.Append("<pICMSInterPart>" + lNF_Icms[0].pICMSInterPart.ToString("0.00").Replace(",", ".") + "</pICMSInterPart>");
                                    sNfe.Append("<vFCPUFDest>" + lNF_Icms[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCPUFDest>");
                                    sNfe.Append("<vICMSUFDest>" + lNF_Icms[0].vICMSUFDest.ToString("0.00").Replace(",", ".") + "</vICMSUFDest>");
                                    sNfe.Append("<vICMSUFRemet>" + lNF_Icms[0].vICMSUFRemet.ToString("0.00").Replace(",", ".") + "</vICMSUFRemet>");
                                    sNfe.Append("</ICMSUFDest>");
                                }
                            }

                            // ========== IBSCBS (Reforma Tributária — nível de item) ==========
                            if (lNotaFiscalItem != null && lNotaFiscalItem.Count > 0)
                            {
                                // Only the first IBS/CBS row of the item is used.
                                // TemDadosReformaIBSCBS decides whether anything is written, and
                                // items it rejects add nothing to the totals either.
                                var itemIBSCBS = lNotaFiscalItem[0];
                                if (TemDadosReformaIBSCBS(itemIBSCBS))
                                {
                                    sNfe.Append("<IBSCBS>");
                                    // CST and cClassTrib are left out when blank. vBC and the rate
                                    // and value of each level are always written through F2.
                                    if (!string.IsNullOrWhiteSpace(itemIBSCBS.cst_ibscbs))
                                        sNfe.Append("<CST>" + itemIBSCBS.cst_ibscbs + "</CST>");
                                    if (!string.IsNullOrWhiteSpace(itemIBSCBS.cclasstrib_ibscbs))
                                        sNfe.Append("<cClassTrib>" + itemIBSCBS.cclasstrib_ibscbs + "</cClassTrib>");

                                    sNfe.Append("<gIBSCBS>");
                                    sNfe.Append("<vBC>" + F2(itemIBSCBS.base_ibscbs) + "</vBC>");

                                    // ---- UF ----
                                    sNfe.Append("<gIBSUF>");
                                    sNfe.Append("<pIBSUF>" + F2(itemIBSCBS.perc_ibs_uf) + "</pIBSUF>");
                                    // gDif appears when either the deferral percentage or the
                                    // deferral value is positive. pDif is optional inside it, but
                                    // vDif is always written. With a percentage of 0 and a value
                                    // of 5.00, the group holds only vDif.
                                    bool temGDifUF = (itemIBSCBS.perc_diferimento_uf.GetValueOrDefault(0) > 0) || (itemIBSCBS.vlr_diferimento_uf.GetValueOrDefault(0) > 0);
                                    if (temGDifUF)
                                    {
                                        sNfe.Append("<gDif>");
                                        if (itemIBSCBS.perc_diferimento_uf.GetValueOrDefault(0) > 0)
                                            sNfe.Append("<pDif>" + F2(itemIBSCBS.perc_diferimento_uf) + "</pDif>");
                                        sNfe.Append("<vDif>" + F2(itemIBSCBS.vlr_diferimento_uf) + "</vDif>");
                                        sNfe.Append("</gDif>");
                                    }
                                    // gDevTrib appears only for a positive returned amount.
                                    if (itemIBSCBS.vlr_devolvido_uf.GetValueOrDefault(0) > 0)
                                    {
                                        sNfe.Append("<gDevTrib>");
                                        sNfe.Append("<vDevTrib>" + F2(itemIBSCBS.vlr_devolvido_uf) + "</vDevTrib>");
                                        sNfe.Append("</gDevTrib>");
                                    }
                                    // gRed appears when the reduction rate or the effective rate
                                    // is positive, and each of its two elements is added only when
                                    // its own value is positive.
                                    bool temGRedUF = (itemIBSCBS.perc_reducao_uf.GetValueOrDefault(0) > 0) || (itemIBSCBS.perc_efetivo_uf.GetValueOrDefault(0) > 0);
                                    if (temGRedUF)
                                    {
                                        sNfe.Append("<gRed>");
                                        if (itemIBSCBS.perc_reducao_uf.GetValueOrDefault(0) > 0)
                                            sNfe.Append("<pRedAliq>" + F2(itemIBSCBS.perc_reducao_uf) + "</pRedAliq>");
                                        if (itemIBSCBS.perc_efetivo_uf.GetValueOrDefault(0) > 0)
                                            sNfe.Append("<pAliqEfet>" + F2(itemIBSCBS.perc_efetivo_uf) + "</pAliqEfet>");
                                        sNfe.Append("</gRed>");
                                    }
                                    sNfe.Append("<vIBSUF>" + F2(itemIBSCBS.vlr_ibs_uf) + "</vIBSUF>");
                                    sNfe.Append("</gIBSUF>");

                                    // ---- MUNICÍPIO ----
                                    sNfe.Append("<gIBSMun>");
                                    // The municipal group mirrors the UF group element by element,
                                    // reading the _munic fields.
                                    sNfe.Append("<pIBSMun>" + F2(itemIBSCBS.perc_ibs_munic) + "</pIBSMun>");
                                    bool temGDifMun = (itemIBSCBS.perc_diferimento_munic.GetValueOrDefault(0) > 0) || (itemIBSCBS.vlr_diferimento_munic.GetValueOrDefault(0) > 0);
                                    if (temGDifMun)
                                    {
                                        sNfe.Append("<gDif>");
                                        if (itemIBSCBS.perc_diferimento_munic.GetValueOrDefault(0) > 0)
                                            sNfe.Append("<pDif>" + F2(itemIBSCBS.perc_diferimento_munic) + "</pDif>");
                                        sNfe.Append("<vDif>" + F2(itemIBSCBS.vlr_diferimento_munic) + "</vDif>");
                                        sNfe.Append("</gDif>");
                                    }
                                    if (itemIBSCBS.vlr_devolvido_munic.GetValueOrDefault(0) > 0)
                                    {
                                        sNfe.Append("<gDevTrib>");
                                        sNfe.Append("<vDevTrib>" + F2(itemIBSCBS.vlr_devolvido_munic) + "</vDevTrib>");
                                        sNfe.Append("</gDevTrib>");
                                    }
                                    bool temGRedMun = (itemIBSCBS.perc_reducao_munic.GetValueOrDefault(0) > 0) || (itemIBSCBS.perc_efetivo_munic.GetValueOrDefault(0) > 0);
                                    if (temGRedMun)
                                    {
                                        sNfe.Append("<gRed>");
                                        if (itemIBSCBS.perc_reducao_munic.GetValueOrDefault(0) > 0)
                                            sNfe.Append("<pRedAliq>" + F2(itemIBSCBS.perc_reducao_munic) + "</pRedAliq>");
                                        if (itemIBSCBS.perc_efetivo_munic.GetValueOrDefault(0) > 0)
                                            sNfe.Append("<pAliqEfet>" + F2(itemIBSCBS.perc_efetivo_munic) + "</pAliqEfet>");
                                        sNfe.Append("</gRed>");
                                    }
                                    sNfe.Append("<vIBSMun>" + F2(itemIBSCBS.vlr_ibs_munic) + "</vIBSMun>");
                                    sNfe.Append("</gIBSMun>");

                                    // The item's vIBS is the UF value plus the municipal value,
                                    // each passed through D first. For example, 1.20 + 0.30 =
                                    // 1.50.
                                    decimal vIBS_item = D(itemIBSCBS.vlr_ibs_uf) + D(itemIBSCBS.vlr_ibs_munic);
                                    sNfe.Append("<vIBS>" + F2(vIBS_item) + "</vIBS>");

                                    // ---- CBS ----
                                    sNfe.Append("<gCBS>");
                                    // The CBS group follows the same gDif, gDevTrib and gRed
                                    // rules, reading the _cbs fields.
                                    sNfe.Append("<pCBS>" + F2(itemIBSCBS.perc_cbs) + "</pCBS>");
                                    bool temGDifCBS = (itemIBSCBS.perc_diferimento_cbs.GetValueOrDefault(0) > 0) || (itemIBSCBS.vlr_diferimento_cbs.GetValueOrDefault(0) > 0);
                                    if (temGDifCBS)
                                    {
                                        sNfe.Append("<gDif>");
                                        if (itemIBSCBS.perc_diferimento_cbs.GetValueOrDefault(0) > 0)
                                            sNfe.Append("<pDif>" + F2(itemIBSCBS.perc_diferimento_cbs) + "</pDif>");
                                        sNfe.Append("<vDif>" + F2(itemIBSCBS.vlr_diferimento_cbs) + "</vDif>");
                                        sNfe.Append("</gDif>");
                                    }
                                    if (itemIBSCBS.vlr_devolvido_cbs.GetValueOrDefault(0) > 0)
                                    {
                                        sNfe.Append("<gDevTrib>");
                                        sNfe.Append("<vDevTrib>" + F2(itemIBSCBS.vlr_devolvido_cbs) + "</vDevTrib>");
                                        sNfe.Append("</gDevTrib>");
                                    }
                                    bool temGRedCBS = (itemIBSCBS.perc_reducao_cbs.GetValueOrDefault(0) > 0) || (itemIBSCBS.perc_efetivo_cbs.GetValueOrDefault(0) > 0);
                                    if (temGRedCBS)
                                    {
                                        sNfe.Append("<gRed>");
                                        if (itemIBSCBS.perc_reducao_cbs.GetValueOrDefault(0) > 0)
                                            sNfe.Append("<pRedAliq>" + F2(itemIBSCBS.perc_reducao_cbs) + "</pRedAliq>");
                                        if (itemIBSCBS.perc_efetivo_cbs.GetValueOrDefault(0) > 0)
                                            sNfe.Append("<pAliqEfet>" + F2(itemIBSCBS.perc_efetivo_cbs) + "</pAliqEfet>");
                                        sNfe.Append("</gRed>");
                                    }
                                    sNfe.Append("<vCBS>" + F2(itemIBSCBS.vlr_cbs) + "</vCBS>");
                                    sNfe.Append("</gCBS>");

                                    sNfe.Append("</gIBSCBS>");
                                    sNfe.Append("</IBSCBS>");

                                    // ---------- acumulação para <IBSCBSTot> ----------
                                    dTotalValorTotaldosItensIBSCBS += D(itemIBSCBS.base_ibscbs);

                                    // Deferred, returned and tax values are summed separately for
                                    // UF, municipality and CBS. Each element of <IBSCBSTot> is
                                    // then the sum of the same element across the items written.
                                    dTotalValorDiferimentoTributoUFIBSCBS += D(itemIBSCBS.vlr_diferimento_uf);
                                    dTotalValorTributoDevolvidoUFIBSCBS += D(itemIBSCBS.vlr_devolvido_uf);
                                    dTotalValorTributoUFIBSCBS += D(itemIBSCBS.vlr_ibs_uf);

                                    dTotalValorDiferimentoTributosMunicipalIBSCBS += D(itemIBSCBS.vlr_diferimento_munic);
                                    dTotalValorTributosDevolvidosMunicipalIBSCBS += D(itemIBSCBS.vlr_devolvido_munic);
                                    dTotalValorTributosMunicipalIBSCBS += D(itemIBSCBS.vlr_ibs_munic);

                                    // Both IBS levels are added per item, so this sum always
                                    // equals the UF total plus the municipal total.
                                    dTotalValorTributosIBSIBSCBS += D(itemIBSCBS.vlr_ibs_uf) + D(itemIBSCBS.vlr_ibs_munic);

                                    dTotalValorDiferimentoTributoCBS += D(itemIBSCBS.vlr_diferimento_cbs);
                                    dTotalValorDevolvidoTributoCBS += D(itemIBSCBS.vlr_devolvido_cbs);
                                    // dTotalCBS accumulates the item CBS value (vlr_cbs). It is
                                    // written as <vCBS> in the CBS totals.
                                    dTotalCBS += D(itemIBSCBS.vlr_cbs); // somatório final de CBS
                                }
                            }

                            sNfe.Append("</imposto>");

                            // After </imposto>, the IPI row is fetched again for industrial
                            // companies and passed to ImpostoDevolvido. Whatever that call appends
                            // lands between </imposto> and infAdProd.
                            if (lEmpresa[0].industria.ToUpper() == "S")
                            {
                                ProjetoWeb.business.GNFE_NF_Ipi oNf_Ipi = new ProjetoWeb.business.GNFE_NF_Ipi();

                                oNf_Ipi.cod_empresa = oGNF_Header.cod_empresa;
                                oNf_Ipi.numr_nf = int.Parse(oGNF_Header.numr_nf.ToString());
                                oNf_Ipi.numr_serie = oGNF_Header.numr_serie;
                                oNf_Ipi.item = lNf_Lines[i].item;

                                List<ProjetoWeb.business.GNFE_NF_Ipi> lNF_Ipi = ProjetoWeb.controller.GNFE_NF_IpiFacade.Instance.ListGNFE_NF_Ipi(oNf_Ipi);

                                if (lNF_Ipi.Count > 0)
                                {
                                    ImpostoDevolvido(ref sNfe, lNF_Ipi[0]);
                                }
                            }

                            // infAdProd is the last element of each det and is written only when
                            // not empty.
                            if (lNf_Lines[i].infAdProd != string.Empty)
                            {
                                sNfe.Append("<infAdProd>" + TextoXml(lNf_Lines[i].infAdProd) + "</infAdProd>");
                            }

                            sNfe.Append("</det>");

                        }

                    // ICMSTot takes the header's stored totals, not sums of the item values
                    // written above.
                    sNfe.Append("<total>");
                    sNfe.Append("<ICMSTot>");
                    sNfe.Append("<vBC>" + (oGNF_Header.base_calc_icms.ToString() != string.Empty ? oGNF_Header.base_calc_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                    sNfe.Append("<vICMS>" + (oGNF_Header.vlr_icms.ToString() != string.Empty ? oGNF_Header.vlr_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vICMS>");

                    // vICMSDeson is "0.00" unless the header value is positive.
                    sNfe.Append("<vICMSDeson>" + (oGNF_Header.vICMSDeson > 0 ? oGNF_Header.vICMSDeson.ToString("0.00").Replace(",", ".") : "0.00") + "</vICMSDeson>");

                    // vFCPUFDest, vICMSUFDest and vICMSUFRemet appear only in the interstate
                    // final-consumer case with at least one line CFOP starting with "2" or "6",
                    // and vFCP then repeats vFCPUFDest. In every other case vFCP is vFCPUFDest
                    // when positive, otherwise "0.00".
                    if (oGNF_Header.consumidor_final.ToUpper().Equals("S") && oGNF_Header.uf_destinatario != oGNF_Header.uf_emitente && oGNF_Header.indIEDest == "9")
                    {
                        if (lNf_Lines.Where(p => p.cod_cfop.Substring(0, 1).ToString() == "2").Count() > 0
                            || lNf_Lines.Where(p => p.cod_cfop.Substring(0, 1).ToString() == "6").Count() > 0)
                        {
                            sNfe.Append("<vFCPUFDest>" + oGNF_Header.vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCPUFDest>");
                            sNfe.Append("<vICMSUFDest>" + oGNF_Header.vICMSUFDest.ToString("0.00").Replace(",", ".") + "</vICMSUFDest>");
                            sNfe.Append("<vICMSUFRemet>" + oGNF_Header.vICMSUFRemet.ToString("0.00").Replace(",", ".") + "</vICMSUFRemet>");
                            sNfe.Append("<vFCP>" + oGNF_Header.vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCP>");
                        }
                        else
                        {
                            sNfe.Append("<vFCP>" + (oGNF_Header.vFCPUFDest > 0 ? oGNF_Header.vFCPUFDest.ToString("0.00").Replace(",", ".") : "0.00") + "</vFCP>");
                        }
                    }
                    else
                    {
                        sNfe.Append("<vFCP>" + (oGNF_Header.vFCPUFDest > 0 ? oGNF_Header.vFCPUFDest.ToString("0.00").Replace(",", ".") : "0.00") + "</vFCP>");
                    }

                    // The ST, FCP-ST, retained FCP-ST, product, II and returned-IPI totals are
                    // written as stored, formatted with two decimals.
                    sNfe.Append("<vBCST>" + oGNF_Header.VBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                    sNfe.Append("<vST>" + oGNF_Header.VST.ToString("0.00").Replace(",", ".") + "</vST>");
                    sNfe.Append("<vFCPST>" + oGNF_Header.total_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                    sNfe.Append("<vFCPSTRet>" + oGNF_Header.total_fcp_ant_st.ToString("0.00").Replace(",", ".") + "</vFCPSTRet>");
                    sNfe.Append("<vProd>" + oGNF_Header.tot_produtos.ToString("0.00").Replace(",", ".") + "</vProd>");
                    sNfe.Append("<vFrete>" + (oGNF_Header.tot_frete.ToString() != string.Empty ? oGNF_Header.tot_frete.ToString("0.00").Replace(",", ".") : "0.00") + "</vFrete>");
                    sNfe.Append("<vSeg>" + (oGNF_Header.tot_seguro.ToString() != string.Empty ? oGNF_Header.tot_seguro.ToString("0.00").Replace(",", ".") : "0.00") + "</vSeg>");
                    sNfe.Append("<vDesc>" + (oGNF_Header.tot_desconto.ToString() != string.Empty ? oGNF_Header.tot_desconto.ToString("0.00").Replace(",", ".") : "0.00") + "</vDesc>");
                    sNfe.Append("<vII>" + oGNF_Header.VII.ToString("0.00").Replace(",", ".") + "</vII>");
                    sNfe.Append("<vIPI>" + (oGNF_Header.vlr_ipi.ToString() != string.Empty ? oGNF_Header.vlr_ipi.ToString("0.00").Replace(",", ".") : "0.00") + "</vIPI>");
                    sNfe.Append("<vIPIDevol>" + oGNF_Header.vlr_ipi_devolvido.ToString("0.00").Replace(",", ".") + "</vIPIDevol>");
                    sNfe.Append("<vPIS>" + (oGNF_Header.tot_pis.ToString() != string.Empty ? oGNF_Header.tot_pis.ToString("0.00").Replace(",", ".") : "0.00") + "</vPIS>");
                    sNfe.Append("<vCOFINS>" + (oGNF_Header.tot_cofins.ToString() != string.Empty ? oGNF_Header.tot_cofins.ToString("0.00").Replace(",", ".") : "0.00") + "</vCOFINS>");
                    sNfe.Append("<vOutro>" + (oGNF_Header.tot_outros.ToString() != string.Empty ? oGNF_Header.tot_outros.ToString("0.00").Replace(",", ".") : "0.00") + "</vOutro>");
                    sNfe.Append("<vNF>" + (oGNF_Header.tot_nf.ToString() != string.Empty ? oGNF_Header.tot_nf.ToString("0.00").Replace(",", ".") : "0.00") + "</vNF>");
                    // The total vTotTrib is written only for final consumers, tested the same way
                    // as the per-item vTotTrib.
                    if (oGNF_Header.consumidor_final.ToUpper().Equals("S"))
                    {
                        sNfe.Append("<vTotTrib>" + (oGNF_Header.tot_impostos.ToString() != string.Empty ? oGNF_Header.tot_impostos.ToString("0.00").Replace(",", ".") : "0.00") + "</vTotTrib>");
                    }

                    sNfe.Append("</ICMSTot>");

                    // The service totals come from header fields and appear whenever
                    // bISSQN is set.
                    if (bISSQN)
                    {
                        sNfe.Append("<ISSQNtot>");
                        sNfe.Append("<vServ>" + (oGNF_Header.tot_servicos.ToString("0.00").Replace(",", ".")) + "</vServ>");
                        sNfe.Append("<vBC>" + (oGNF_Header.bc_servicos.ToString("0.00").Replace(",", ".")) + "</vBC>");
                        sNfe.Append("<vISS>" + (oGNF_Header.tot_iss.ToString("0.00").Replace(",", ".")) + "</vISS>");
                        sNfe.Append("<vPIS>" + (oGNF_Header.tot_pis_ss.ToString("0.00").Replace(",", ".")) + "</vPIS>");
                        sNfe.Append("<vCOFINS>" + (oGNF_Header.tot_cofins_ss.ToString("0.00").Replace(",", ".")) + "</vCOFINS>");
                        sNfe.Append("</ISSQNtot>");
                    }

                    // The IBS total is the UF total plus the municipal total. For example, 10.00 +
                    // 2.50 is written as 12.50 in <vIBS>.
                    decimal dTotalValorTributoIBS = dTotalValorTributoUFIBSCBS + dTotalValorTributosMunicipalIBSCBS;

                    // The whole IBSCBSTot group is skipped unless some accumulator is positive. In
                    // that case <total> holds only ICMSTot and the optional ISSQNtot.
                    bool hasIBSCBS =
                        dTotalValorTotaldosItensIBSCBS > 0 ||
                        dTotalValorDiferimentoTributoUFIBSCBS > 0 ||
                        dTotalValorTributoDevolvidoUFIBSCBS > 0 ||
                        dTotalValorTributoUFIBSCBS > 0 ||
                        dTotalValorDiferimentoTributosMunicipalIBSCBS > 0 ||
                        dTotalValorTributosDevolvidosMunicipalIBSCBS > 0 ||
                        dTotalValorTributosMunicipalIBSCBS > 0 ||
                        dTotalValorTributosIBSIBSCBS > 0 ||
                        dTotalValorDiferimentoTributoCBS > 0 ||
                        dTotalValorDevolvidoTributoCBS > 0 ||
                        dTotalCBS > 0 ||
                        dTotalValorCreditosPresumidosIBSIBSCBS > 0 ||
                        dTotalValorCreditosPresumidosCondicaoSuspensivaIBSIBSCBS > 0 ||
                        dTotalValorCreditosPresumidosCBS > 0 ||
                        dTotalValorCreditosPresumidosCondicaoSuspensivaCBS > 0 ||
                        dTotalIBSMONO > 0 || dTotalCBSMONO > 0 ||
                        dTotalIBSMONORetencao > 0 || dTotalCBSMONORetencao > 0 ||
                        dTotalMONORetido > 0 || dTotalMONORetidoCBS > 0;

                    if (hasIBSCBS)
                    {
                        sNfe.Append("<IBSCBSTot>");

                        // Campo obrigatório do grupo: vBCIBSCBS
                        sNfe.Append("<vBCIBSCBS>" + F2(dTotalValorTotaldosItensIBSCBS) + "</vBCIBSCBS>");

                        // ===== gIBS (IBS UF + IBS Municipal) =====
                        bool hasGIBS =
                            dTotalValorTributoUFIBSCBS > 0 ||
                            dTotalValorTributosMunicipalIBSCBS > 0 ||
                            dTotalValorTributoIBS > 0 ||
                            dTotalValorDiferimentoTributoUFIBSCBS > 0 ||
                            dTotalValorTributoDevolvidoUFIBSCBS > 0 ||
                            dTotalValorDiferimentoTributosMunicipalIBSCBS > 0 ||
                            dTotalValorTributosDevolvidosMunicipalIBSCBS > 0 ||
                            (dTotalValorCreditosPresumidosIBSIBSCBS > 0 || dTotalValorCreditosPresumidosCondicaoSuspensivaIBSIBSCBS > 0);
                            
                        // Once gIBS is written, every element in it is written, zeros included. A
                        // UF value of 3.00 with nothing else gives vDif 0.00, vDevTrib 0.00 and
                        // vIBSUF 3.00 in gIBSUF.
                        if (hasGIBS)
                        {
                            sNfe.Append("<gIBS>");

                            // gIBSUF (TTotalGIBSUF)
                            sNfe.Append("<gIBSUF>");
                            sNfe.Append("<vDif>" + F2(dTotalValorDiferimentoTributoUFIBSCBS) + "</vDif>");
                            sNfe.Append("<vDevTrib>" + F2(dTotalValorTributoDevolvidoUFIBSCBS) + "</vDevTrib>");
                            sNfe.Append("<vIBSUF>" + F2(dTotalValorTributoUFIBSCBS) + "</vIBSUF>");
                            sNfe.Append("</gIBSUF>");

                            // gIBSMun (TTotalGIBSMun)
                            sNfe.Append("<gIBSMun>");
                            sNfe.Append("<vDif>" + F2(dTotalValorDiferimentoTributosMunicipalIBSCBS) + "</vDif>");
                            sNfe.Append("<vDevTrib>" + F2(dTotalValorTributosDevolvidosMunicipalIBSCBS) + "</vDevTrib>");
                            sNfe.Append("<vIBSMun>" + F2(dTotalValorTributosMunicipalIBSCBS) + "</vIBSMun>");
                            sNfe.Append("</gIBSMun>");

                            // vIBS (TTotGIBS obrigatório em TTotalGIBS)
                            sNfe.Append("<vIBS>" + F2(dTotalValorTributoIBS) + "</vIBS>");
                            sNfe.Append("<vCredPres>" + F2(dTotalValorCreditosPresumidosIBSIBSCBS) + "</vCredPres>");
                            sNfe.Append("<vCredPresCondSus>" + F2(dTotalValorCreditosPresumidosCondicaoSuspensivaIBSIBSCBS) + "</vCredPresCondSus>");


                            sNfe.Append("</gIBS>");
                        }

                        bool hasGCBS =
                            dTotalValorDiferimentoTributoCBS > 0 ||
                            dTotalValorDevolvidoTributoCBS > 0 ||
                            dTotalCBS > 0 ||
                            (dTotalValorCreditosPresumidosCBS > 0 || dTotalValorCreditosPresumidosCondicaoSuspensivaCBS > 0);
                        // gCBS is written in full, zeros included, when any CBS total is positive.
                        if (hasGCBS)
                        {
                            sNfe.Append("<gCBS>");
                            sNfe.Append("<vDif>" + F2(dTotalValorDiferimentoTributoCBS) + "</vDif>");
                            sNfe.Append("<vDevTrib>" + F2(dTotalValorDevolvidoTributoCBS) + "</vDevTrib>");
                            sNfe.Append("<vCBS>" + F2(dTotalCBS) + "</vCBS>");
                            sNfe.Append("<vCredPres>" + F2(dTotalValorCreditosPresumidosCBS) + "</vCredPres>");
                            sNfe.Append("<vCredPresCondSus>" + F2(dTotalValorCreditosPresumidosCondicaoSuspensivaCBS) + "</vCredPresCondSus>");
                            sNfe.Append("</gCBS>");
                        }

                        // ===== gMono (totais do MONO) =====
                        bool hasGMono =
                            dTotalIBSMONO > 0 || dTotalCBSMONO > 0 ||
                            dTotalIBSMONORetencao > 0 || dTotalCBSMONORetencao > 0 ||
                            dTotalMONORetido > 0 || dTotalMONORetidoCBS > 0;

                        // gMono is written in full, zeros included, only when one of the six mono
                        // totals is positive.
                        if (hasGMono)
                        {
                            sNfe.Append("<gMono>");
                            sNfe.Append("<vIBSMono>" + F2(dTotalIBSMONO) + "</vIBSMono>");
                            sNfe.Append("<vCBSMono>" + F2(dTotalCBSMONO) + "</vCBSMono>");
                            sNfe.Append("<vIBSMonoReten>" + F2(dTotalIBSMONORetencao) + "</vIBSMonoReten>");
                            sNfe.Append("<vCBSMonoReten>" + F2(dTotalCBSMONORetencao) + "</vCBSMonoReten>");
                            sNfe.Append("<vIBSMonoRet>" + F2(dTotalMONORetido) + "</vIBSMonoRet>");
                            sNfe.Append("<vCBSMonoRet>" + F2(dTotalMONORetidoCBS) + "</vCBSMonoRet>");
                            sNfe.Append("</gMono>");
                        }

                        sNfe.Append("</IBSCBSTot>");
                    }
                    // <total> closes after ICMSTot, the optional ISSQNtot and the optional
                    // IBSCBSTot, in that order.
                    sNfe.Append("</total>");


                    sNfe.Append("<transp>");
                    // modFrete is "9" when tp_frete prints as empty text. Otherwise its stored
                    // text is written.
                    sNfe.Append("<modFrete>" + (oGNF_Header.tp_frete.ToString() != string.Empty ? oGNF_Header.tp_frete.ToString() : "9") + "</modFrete>");

                    // transporta is chosen in this order. A carrier with both CNPJ and name comes
                    // first. Otherwise tp_frete "0" uses the emitter's data, "1" the recipient's,
                    // and "2" the carrier fields, preferring the CPF. Any other tp_frete without a
                    // complete carrier writes no transporta.
                    if (oGNF_Header.cnpj_transp != string.Empty && oGNF_Header.nome_transp != string.Empty)
                    {
                        sNfe.Append("<transporta>");
                        sNfe.Append("<CNPJ>" + oGNF_Header.cnpj_transp + "</CNPJ>");
                        sNfe.Append("<xNome>" + TextoXml(oGNF_Header.nome_transp) + "</xNome>");
                        sNfe.Append("<IE>" + (oGNF_Header.inscr_est_transp != string.Empty ? oGNF_Header.inscr_est_transp : "ISENTO") + "</IE>");
                        sNfe.Append("<xEnder>" + TextoXml(oGNF_Header.endereco_transp) + "</xEnder>");
                        sNfe.Append("<xMun>" + TextoXml(oGNF_Header.municipio_transp) + "</xMun>");
                        sNfe.Append("<UF>" + oGNF_Header.uf_transp + "</UF>");
                        sNfe.Append("</transporta>");
                    }
                    else if (oGNF_Header.tp_frete.ToString() == "0")
                    {
                        sNfe.Append("<transporta>");
                        sNfe.Append("<CNPJ>" + oGNF_Header.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                        sNfe.Append("<xNome>" + TextoXml(oGNF_Header.nome_razao_emitente) + "</xNome>");
                        sNfe.Append("<IE>" + (oGNF_Header.inscr_est_emitente != string.Empty ? oGNF_Header.inscr_est_emitente : "ISENTO") + "</IE>");
                        sNfe.Append("<xEnder>" + TextoXml(oGNF_Header.logradouro_emitente) + "</xEnder>");
                        sNfe.Append("<xMun>" + TextoXml(oGNF_Header.nome_cida_emitente) + "</xMun>");
                        sNfe.Append("<UF>" + oGNF_Header.uf_emitente + "</UF>");
                        sNfe.Append("</transporta>");
                    }
                    else if (oGNF_Header.tp_frete.ToString() == "1")
                    {
                        sNfe.Append("<transporta>");
                        // With the recipient as carrier, CNPJ comes before CPF. The UF is "EX" for
                        // a foreign recipient, as in <dest>.
                        if (oGNF_Header.cnpj_destinatario != null && !oGNF_Header.cnpj_destinatario.Equals(string.Empty))
                        {
                            sNfe.Append("<CNPJ>" + oGNF_Header.cnpj_destinatario + "</CNPJ>");
                        }
                        else
                        {
                            if (oGNF_Header.cpf_destinatario != null && !oGNF_Header.cpf_destinatario.Equals(string.Empty))
                            {
                                sNfe.Append("<CPF>" + oGNF_Header.cpf_destinatario + "</CPF>");
                            }
                        }

                        sNfe.Append("<xNome>" + TextoXml(oGNF_Header.nome_razao_destinatario) + "</xNome>");
                        sNfe.Append("<IE>" + (oGNF_Header.inscr_est_destinatario != string.Empty ? oGNF_Header.inscr_est_destinatario : "ISENTO") + "</IE>");
                        sNfe.Append("<xEnder>" + TextoXml(oGNF_Header.logradouro_destinatario) + "</xEnder>");
                        sNfe.Append("<xMun>" + TextoXml(oGNF_Header.nome_cida_destinatario) + "</xMun>");
                        if (oGNF_Header.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                        {
                            sNfe.Append("<UF>" + oGNF_Header.uf_destinatario + "</UF>");
                        }
                        else
                        {
                            sNfe.Append("<UF>EX</UF>");
                        }
                        sNfe.Append("</transporta>");
                    }
                    else if (oGNF_Header.tp_frete.ToString() == "2")
                    {
                        sNfe.Append("<transporta>");

                        // For tp_frete "2" a filled cpf_transp replaces the CNPJ.
                        if (!string.IsNullOrEmpty(oGNF_Header.cpf_transp))
                            sNfe.Append("<CPF>" + oGNF_Header.cpf_transp + "</CPF>");
                        else
                            sNfe.Append("<CNPJ>" + oGNF_Header.cnpj_transp + "</CNPJ>");

                        sNfe.Append("<xNome>" + TextoXml(oGNF_Header.nome_transp) + "</xNome>");
                        sNfe.Append("<IE>" + (oGNF_Header.inscr_est_transp != string.Empty ? oGNF_Header.inscr_est_transp : "ISENTO") + "</IE>");
                        sNfe.Append("<xEnder>" + TextoXml(oGNF_Header.endereco_transp) + "</xEnder>");
                        sNfe.Append("<UF>" + oGNF_Header.uf_transp + "</UF>");

                        sNfe.Append("</transporta>");
                    }

                    sNfe.Append("<vol>");

                    // Convert.ToInt32 rounds to even, so 2.5 gives nVol 2 and 3.5 gives 4.
                    double dQtdeTransp = oGNF_Header.qtde_transp;
                    // qVol is the quantity's default ToString with any comma changed to a dot, so
                    // 3 prints as "3" and 2.5 as "2.5".
                    sNfe.Append("<qVol>" + dQtdeTransp.ToString().Replace(",", ".") + "</qVol>");
                    sNfe.Append("<esp>" + TextoXml(oGNF_Header.especie_transp.ToString() != string.Empty ? oGNF_Header.especie_transp.ToString() : ".") + "</esp>");
                    sNfe.Append("<marca>" + TextoXml(oGNF_Header.marca_transp.ToString() != string.Empty ? oGNF_Header.marca_transp.ToString() : ".") + "</marca>");

                    int valDQtdeTransp = Convert.ToInt32(dQtdeTransp);

                    sNfe.Append("<nVol>" + valDQtdeTransp.ToString() + "</nVol>");
                    // Net and gross weights use three decimals.
                    sNfe.Append("<pesoL>" + (oGNF_Header.peso_liquido_transp.ToString() != string.Empty ? oGNF_Header.peso_liquido_transp.ToString("0.000").Replace(",", ".") : "0.000") + "</pesoL>");
                    sNfe.Append("<pesoB>" + (oGNF_Header.peso_bruto_transp.ToString() != string.Empty ? oGNF_Header.peso_bruto_transp.ToString("0.000").Replace(",", ".") : "0.000") + "</pesoB>");
                    sNfe.Append("</vol>");
                    sNfe.Append("</transp>");

                    // cobr is considered only for finNFE "1", and only if at least one installment
                    // has codigo_sefaz "15" or "99".
                    if (oGNF_Header.finNFE == "1")
                    {
                        ProjetoWeb.business.GNFE_NF_Duplicatas oGNF_NF_Duplicatas = new ProjetoWeb.business.GNFE_NF_Duplicatas();

                        oGNF_NF_Duplicatas.cod_empresa = oGNF_Header.cod_empresa;
                        oGNF_NF_Duplicatas.numr_nf = int.Parse(oGNF_Header.numr_nf.ToString());
                        oGNF_NF_Duplicatas.numr_serie = oGNF_Header.numr_serie;

                        List<ProjetoWeb.business.GNFE_NF_Duplicatas> lGNF_NF_Duplicatas = ProjetoWeb.controller.GNFE_NF_DuplicatasFacade.Instance.ListGNFE_NF_Lines(oGNF_NF_Duplicatas);

                        if (lGNF_NF_Duplicatas.Count > 0)
                        {
                            bool bTemDuplicatas = false;
                            foreach (ProjetoWeb.business.GNFE_NF_Duplicatas oGNF_NF_Duplicatas_Item in lGNF_NF_Duplicatas)
                            {
                                if (oGNF_NF_Duplicatas_Item.codigo_sefaz == "15" || oGNF_NF_Duplicatas_Item.codigo_sefaz == "99")
                                {
                                    bTemDuplicatas = true;
                                }
                            }

                            if (bTemDuplicatas)
                            {
                                sNfe.Append("<cobr>");
                                // vOrig and vLiq are the sum of vlr_dupl over every row returned,
                                // not only the "15" and "99" ones. Rows of 100.00 and 50.00 give
                                // 150.00 in both.
                                double dVlr_Dupl_Total = 0;
                                foreach (ProjetoWeb.business.GNFE_NF_Duplicatas oGNF_NF_Duplicatas_Item in lGNF_NF_Duplicatas)
                                {
                                    if (oGNF_NF_Duplicatas_Item.vlr_dupl.ToString() != string.Empty)
                                    {
                                        dVlr_Dupl_Total = dVlr_Dupl_Total + oGNF_NF_Duplicatas_Item.vlr_dupl;
                                    }
                                }

                                // nFat is the first row's numr_dupl up to its first '/', so
                                // "1234/1" becomes "1234".
                                string sNumr_Dupl = lGNF_NF_Duplicatas[0].numr_dupl;
                                if (sNumr_Dupl.Contains("/"))
                                {
                                    sNumr_Dupl = sNumr_Dupl.Split('/')[0];
                                }

                                sNfe.Append("<fat>");
                                sNfe.Append("<nFat>" + sNumr_Dupl + "</nFat>");
                                sNfe.Append("<vOrig>" + (double.Parse(dVlr_Dupl_Total.ToString()).ToString("0.00").Replace(",", ".")) + "</vOrig>");
                                // The invoice discount is always written as "0", so vLiq always
                                // equals vOrig.
                                sNfe.Append("<vDesc>0</vDesc>");
                                sNfe.Append("<vLiq>" + (double.Parse(dVlr_Dupl_Total.ToString()).ToString("0.00").Replace(",", ".")) + "</vLiq>");
                                sNfe.Append("</fat>");
                                foreach (ProjetoWeb.business.GNFE_NF_Duplicatas oGNF_NF_Duplicatas_Item in lGNF_NF_Duplicatas)
                                {
                                    if (oGNF_NF_Duplicatas_Item.codigo_sefaz == "15" || oGNF_NF_Duplicatas_Item.codigo_sefaz == "99")
                                    {
                                        sNfe.Append("<dup>");
                                        // Only rows with code "15" or "99" become dup entries.
                                        // nDup is the row's item padded to three digits, so 1
                                        // gives "001".
                                        sNfe.Append("<nDup>" + oGNF_NF_Duplicatas_Item.item.ToString("000") + "</nDup>");
                                        sNfe.Append("<dVenc>" + DateTime.Parse(oGNF_NF_Duplicatas_Item.dt_vencimento.ToString()).ToString("yyyy-MM-dd") + "</dVenc>");
                                        sNfe.Append("<vDup>" + (oGNF_NF_Duplicatas_Item.vlr_dupl.ToString() != string.Empty ? double.Parse(oGNF_NF_Duplicatas_Item.vlr_dupl.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vDup>");
                                        sNfe.Append("</dup>");
                                    }
                                }

                                sNfe.Append("</cobr>");
                            }
                        }
                    }

                    ProjetoWeb.business.GNFE_NF_Duplicatas oGNF_NF_Pag = new ProjetoWeb.business.GNFE_NF_Duplicatas();

                    oGNF_NF_Pag.cod_empresa = oGNF_Header.cod_empresa;
                    oGNF_NF_Pag.numr_nf = int.Parse(oGNF_Header.numr_nf.ToString());
                    oGNF_NF_Pag.numr_serie = oGNF_Header.numr_serie;

                    // The installment rows are queried again for the pag group, and every row gets
                    // a detPag regardless of its code.
                    List<ProjetoWeb.business.GNFE_NF_Duplicatas> lGNF_NF_Pag = ProjetoWeb.controller.GNFE_NF_DuplicatasFacade.Instance.ListGNFE_NF_Lines(oGNF_NF_Pag);

                    if (lGNF_NF_Pag.Count > 0)
                    {
                        sNfe.Append("<pag>");
                        foreach (ProjetoWeb.business.GNFE_NF_Duplicatas oGNF_NF_Duplicatas_Item in lGNF_NF_Pag)
                        {
                            sNfe.Append("<detPag>");

                            if (oGNF_NF_Duplicatas_Item.dt_vencimento != null)
                            {
                                // indPag is "1" when the due date falls after today's date and "0"
                                // when it is today or earlier. A null due date omits indPag.
                                sNfe.Append("<indPag>" + (((DateTime)oGNF_NF_Duplicatas_Item.dt_vencimento).Date > DateTime.Now.Date ? "1" : "0") + "</indPag>");
                            }
                            sNfe.Append("<tPag>" + oGNF_NF_Duplicatas_Item.codigo_sefaz + "</tPag>");
                            // xPag is added only for code "99". The card group is added only for
                            // "03" and "04", from the stored card fields.
                            if (oGNF_NF_Duplicatas_Item.codigo_sefaz.Equals("99"))
                            {
                                sNfe.Append("<xPag>" + TextoXml(oGNF_NF_Duplicatas_Item.descricao_pagto) + "</xPag>");
                            }


                            sNfe.Append("<vPag>" + (oGNF_NF_Duplicatas_Item.vlr_dupl.ToString() != string.Empty ? double.Parse(oGNF_NF_Duplicatas_Item.vlr_dupl.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vPag>");
                            if (oGNF_NF_Duplicatas_Item.codigo_sefaz.Equals("03") || oGNF_NF_Duplicatas_Item.codigo_sefaz.Equals("04"))
                            {
                                sNfe.Append("<card>");
                                sNfe.Append("<tpIntegra>" + oGNF_NF_Duplicatas_Item.tpintegra_card + "</tpIntegra>");
                                sNfe.Append("<CNPJ>" + oGNF_NF_Duplicatas_Item.cnpj_card + "</CNPJ>");
                                sNfe.Append("<tBand>" + oGNF_NF_Duplicatas_Item.tband_card + "</tBand>");
                                sNfe.Append("<cAut>" + oGNF_NF_Duplicatas_Item.autorizacao_card + "</cAut>");
                                sNfe.Append("</card>");
                            }
                            sNfe.Append("</detPag>");

                        }

                        sNfe.Append("</pag>");
                    }
                    else
                    {
                        // With no installment rows, a single detPag with tPag 90 and vPag 0.00 is
                        // written, so pag is always present.
                        sNfe.Append("<pag>");
                        sNfe.Append("<detPag>");
                        sNfe.Append("<tPag>90</tPag>");
                        sNfe.Append("<vPag>0.00</vPag>");
                        sNfe.Append("</detPag>");
                        sNfe.Append("</pag>");
                    }

                    if (oGNF_Header.indPres == "2" || oGNF_Header.indPres == "3" || oGNF_Header.indPres == "4" || oGNF_Header.indPres == "9")
                    {
                        if (!oGNF_Header.cnpj_intermediador.Equals("") && !oGNF_Header.nome_intermediador.Equals(""))
                        {
                            sNfe.Append("<infIntermed>");
                            sNfe.Append("<CNPJ>" + oGNF_Header.cnpj_intermediador + "</CNPJ>");
                            // idCadIntTran is filled from nome_intermediador, under the same test
                            // that set indIntermed to 1.
                            sNfe.Append("<idCadIntTran>" + TextoXml(oGNF_Header.nome_intermediador) + "</idCadIntTran>");
                            sNfe.Append("</infIntermed>");
                        }
                    }

                    // infAdic appears only when the complementary message has non-blank text. Each
                    // CRLF pair becomes a space.
                    if (oGNF_Header.msg_complementar.Trim() != string.Empty)
                    {
                        sNfe.Append("<infAdic>");
                        sNfe.Append("<infCpl>" + TextoXml(oGNF_Header.msg_complementar.ToString().Replace("\r\n", " ")) + "</infCpl>");
                        sNfe.Append("</infAdic>");
                    }

                    // This appends to the same builder through ref, after infAdic and before
                    // exporta.
                    InformacoesDoResponsavelTecnico(ref sNfe, oGNF_Header.uf_emitente);

                    // exporta needs both the shipping UF and the shipping place to be filled.
                    if (oGNF_Header.uf_embarque != null && oGNF_Header.uf_embarque != string.Empty && oGNF_Header.local_embarque != null && oGNF_Header.local_embarque != string.Empty)
                    {
                        sNfe.Append("<exporta>");
                        sNfe.Append("<UFSaidaPais>" + oGNF_Header.uf_embarque + "</UFSaidaPais>");
                        sNfe.Append("<xLocExporta>" + TextoXml(oGNF_Header.local_embarque) + "</xLocExporta>");
                        sNfe.Append("</exporta>");
                    }

                    // The client's purchase order is trimmed before escaping and goes into its own
                    // compra group.
                    if (oGNF_Header.pedido_compra_cli != null && oGNF_Header.pedido_compra_cli != string.Empty)
                    {
                        sNfe.Append("<compra>");
                        sNfe.Append("<xPed>" + TextoXml(oGNF_Header.pedido_compra_cli.Trim()) + "</xPed>");
                        sNfe.Append("</compra>");
                    }

                    sNfe.Append("</infNFe>");
                    sNfe.Append("</NFe>");


                    XmlDocument xNovo = new XmlDocument();
                    // LoadXml throws on text that is not well-formed XML. Nothing here catches it,
                    // so the exception leaves the method and later headers are not processed.
                    xNovo.LoadXml(sNfe.ToString());

                    if (bGerarEnvio)
                    {
                        // The sending folder is created if it is missing, before Save.
                        if (!System.IO.Directory.Exists(ConfiguracaoApp.vPastaXMLEnvio))
                        {
                            System.IO.Directory.CreateDirectory(ConfiguracaoApp.vPastaXMLEnvio);
                        }
                        // The file name is the 44-character key plus ExtXml.Nfe. iArquivosGerados
                        // is not incremented in this branch.
                        xNovo.Save(ConfiguracaoApp.vPastaXMLEnvio + "\\" + cChaveGerada + sDigito_Verificador + ExtXml.Nfe);
                        sArquivoGerado = ConfiguracaoApp.vPastaXMLEnvio + "\\" + cChaveGerada + sDigito_Verificador + ExtXml.Nfe;
                    }
                    else
                    {
                        try
                        {
                            // The caller's folder is created when missing; any failure from here
                            // to signing is caught below.
                            if (!System.IO.Directory.Exists(sCaminhoGravarXML))
                            {
                                System.IO.Directory.CreateDirectory(sCaminhoGravarXML);
                            }
                            // Exported files end in "-proc-NFe.xml", and the counter goes up only
                            // after Save returns.
                            xNovo.Save(sCaminhoGravarXML + "\\" + cChaveGerada + sDigito_Verificador + "-proc-NFe.xml");
                            iArquivosGerados = iArquivosGerados + 1;
                            sArquivoGerado = sCaminhoGravarXML + "\\" + cChaveGerada + sDigito_Verificador + "-proc-NFe.xml";

                            //nao mexer aqui
                            SchemaXML.CriarListaIDXML();

                            Auxiliar oAuxiliar = new Auxiliar();
                            string cMensagem = string.Empty;

                            // AssinarXML receives the saved file's path and the company CNPJ.
                            // cMensagem is passed by ref, but its value is not examined
                            // afterwards.
                            oAuxiliar.AssinarXML(sArquivoGerado, ref cMensagem, lEmpresa[0].cnpj_emp);
                        }
                        catch (Exception ex)
                        {
                            // The new exception keeps only the original message, with a prefix
                            // added. Like any exception here, it ends the loop over headers.
                            throw new Exception("Erro ao criar o arquivo: " + ex.Message);
                        }
                    }

                    }

                }
            }
        }


    }
}
