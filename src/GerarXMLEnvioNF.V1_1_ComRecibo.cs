/*
 * For every invoice header that matches the optional date and number filters of one company, the
 * method builds an NF-e document as a string, adding each product line with its ICMS, IPI,
 * import-tax, PIS and COFINS groups read per item, then totals, transport, installments and extra
 * information. The text is parsed into an XmlDocument and saved as temp.xml in the output folder.
 * Then comes a fixed chain: sign that file, build a receipt from it and the access key, produce
 * the distribution file, and delete temp.xml. Every note reuses the same temp path, so notes are
 * handled strictly one after another. The count and the last resulting path go back through the
 * two ref parameters.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Security.Cryptography;
using ProjetoWeb.business;
using ProjetoWeb.controller;


namespace ObdeVo 
{
    public partial class GerarXMLEnvioNF
    {
        /// <summary>
        /// Entry point for one company. dInicial, dFinal and iNumr_NF narrow the header query only
        /// when they have a value. iArquivosGerados is incremented once per note whose temp file is
        /// saved and is never reset here, so the caller's starting value is kept and added to.
        /// sArquivoGerado ends as the path returned by the distribution step for the last note
        /// processed. If the header query returns nothing, neither ref parameter is touched.
        /// </summary>
        public void GerarArquivosEnvioNFEIndividual_V1_1_ComRecibo(DateTime? dInicial, 
                                                                   DateTime? dFinal, 
                                                                   string sCaminhoGravarXML, 
                                                                   int iEmpresa, 
                                                                   int? iNumr_NF,
                                                                   ref int iArquivosGerados,
                                                                   ref string sArquivoGerado)
        {
            // The header object serves as a query filter. Properties left unset are presumably
            // ignored by ListGNFE_NF_Header, so with every optional argument null the query is
            // limited by company alone.
            GNFE_NF_Header oHeader = new GNFE_NF_Header();
            if (dInicial.HasValue)
            {
                oHeader.data_emissao_ini = dInicial;
            }
            if (dFinal.HasValue)
            {
                oHeader.data_emissao_fim = dFinal;
            }
            // The company code is the one filter that is set unconditionally. The same value also
            // selects the company record below.
            oHeader.cod_empresa = iEmpresa;
            if (iNumr_NF.HasValue)
            {
                oHeader.numr_nf = iNumr_NF;
            }

            // The company row is looked up once, before the loop. Every later read of oEmpresa[0]
            // depends on this list having at least one element. With an empty list the first
            // indexer access throws ArgumentOutOfRangeException inside the header loop.
            Empresa oEmp = new Empresa();
            oEmp.cod_emp = iEmpresa;
            List<Empresa> oEmpresa = EmpresaFacade.Instance.ListEmpresa(oEmp);

            // One entry of this list produces one complete XML document and one pass through the
            // save, sign, receipt and distribution chain.
            List<GNFE_NF_Header> oResultado = GNFE_NF_HeaderFacade.Instance.ListGNFE_NF_Header(oHeader);

            foreach (GNFE_NF_Header oItem in oResultado)
            {
                // A fresh helper per note. Only its GerarDigito method is used, to compute the
                // digit appended to the access key.
                UnitxtTOxmlClass objClass = new UnitxtTOxmlClass();

                // Builds the access key without its digit: 2 characters of cod_municio_uf, the
                // emission year and month as yyMM, the first 14 digits of the issuer CNPJ with
                // '.', '-' and '/' removed, the model "55", the series padded to 3 digits and the
                // note number padded to 9 digits twice. For example, series 1 and note 123 add
                // "001000000123000000123". The parts come to 43 characters. A CNPJ with fewer than
                // 14 digits, or a municipality code shorter than 2 characters, makes Substring
                // throw.
                String strChaveAcesso = oItem.cod_municio_uf.Substring(0, 2) + oItem.data_emissao.ToString("yyMM") + oItem.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "").Substring(0, 14) + "55" +
                int.Parse(oItem.numr_serie.ToString()).ToString("000") + int.Parse(oItem.numr_nf.ToString()).ToString("000000000") +
                int.Parse(oItem.numr_nf.ToString()).ToString("000000000");

                // The digit is computed over the 43-character key. It is written both as the last
                // part of the infNFe Id and as cDV, so the two always agree.
                int iDigito = objClass.GerarDigito(strChaveAcesso);
                string sDigito = iDigito.ToString();

                // The whole document is assembled by string concatenation. Any value that can hold
                // '&', '<' or '>' has to pass through TextoXml first, or the LoadXml call further
                // down will fail on the text.
                StringBuilder oSbBuffer = new StringBuilder(string.Empty);
                oSbBuffer.Append("<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                // The Id is "NFe" followed by the key and its digit. The same key-plus-digit
                // string is passed later to the receipt and distribution steps.
                oSbBuffer.Append("<infNFe versao=\"1.10\" Id=\"NFe" + strChaveAcesso + sDigito + "\" >");
                oSbBuffer.Append("<ide>");
                // Reuses the first two characters of cod_municio_uf, the same ones that open the
                // access key.
                oSbBuffer.Append("<cUF>" + oItem.cod_municio_uf.Substring(0, 2) + "</cUF>");
                // cNF repeats the note number padded to 9 digits, the same nine digits used twice
                // inside the key. For example, 123 becomes "000000123".
                oSbBuffer.Append("<cNF>" + oItem.numr_nf.ToString().PadLeft(9, '0') + "</cNF>");
                // Only the lowercase 'ç' and 'ã' are replaced before escaping. Uppercase or other
                // accented letters pass through unchanged.
                oSbBuffer.Append("<natOp>" + TextoXml(oItem.natureza_operacao.Replace("ç", "c").Replace("ã", "a")) + "</natOp>");
                oSbBuffer.Append("<indPag>" + oItem.indPag + "</indPag>");
                oSbBuffer.Append("<mod>55</mod>");
                // Series, number and several codes below are concatenated raw, without TextoXml,
                // so they must already be plain digits or codes.
                oSbBuffer.Append("<serie>" + oItem.numr_serie + "</serie>");
                oSbBuffer.Append("<nNF>" + oItem.numr_nf.ToString() + "</nNF>");
                // Emission and exit dates use the yyyy-MM-dd form. Unlike the numeric fields, no
                // separator replacement is needed.
                oSbBuffer.Append("<dEmi>" + oItem.data_emissao.ToString("yyyy-MM-dd") + "</dEmi>");
                oSbBuffer.Append("<dSaiEnt>" + oItem.data_saida.ToString("yyyy-MM-dd") + "</dSaiEnt>");
                oSbBuffer.Append("<tpNF>" + oItem.tp_nf + "</tpNF>");
                oSbBuffer.Append("<cMunFG>" + oItem.cod_cidade_ibge.ToString() + "</cMunFG>");
                // The print type comes from the company record: layout_danfe equal to "R" gives 1,
                // and any other value gives 2. Equals is case-sensitive, so "r" also gives 2.
                oSbBuffer.Append("<tpImp>" + (oEmpresa[0].layout_danfe.Equals("R") ? "1" : "2") + "</tpImp>");
                oSbBuffer.Append("<tpEmis>1</tpEmis>");
                oSbBuffer.Append("<cDV>" + sDigito + "</cDV>");
                // The environment value is copied as stored on the company record, with no mapping
                // or validation.
                oSbBuffer.Append("<tpAmb>" + oEmpresa[0].tipo_ambiente_nfe.ToString() + "</tpAmb>");
                oSbBuffer.Append("<finNFe>" + oItem.finNFE + "</finNFe>");
                oSbBuffer.Append("<procEmi>0</procEmi>");
                oSbBuffer.Append("<verProc>NFE MODULOS</verProc>");
                oSbBuffer.Append("</ide>");

                //Emitente
                oSbBuffer.Append("<emit>");
                // The issuer CNPJ is stripped of punctuation here, the same way as in the access
                // key. For example, "12.345.678/0001-90" becomes "12345678000190".
                oSbBuffer.Append("<CNPJ>" + oItem.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                oSbBuffer.Append("<xNome>" + TextoXml(oItem.nome_razao_emitente) + "</xNome>");
                oSbBuffer.Append("<xFant>" + TextoXml(oItem.nome_fantasia_emitente) + "</xFant>");
                oSbBuffer.Append("<enderEmit>");
                oSbBuffer.Append("<xLgr>" + TextoXml(oItem.logradouro_emitente) + "</xLgr>");
                oSbBuffer.Append("<nro>" + TextoXml(oItem.numero_emitente) + "</nro>");
                oSbBuffer.Append("<xBairro>" + TextoXml(oItem.bairro_emitente) + "</xBairro>");
                oSbBuffer.Append("<cMun>" + TextoXml(oItem.ibge_municipio_emitente) + "</cMun>");
                oSbBuffer.Append("<xMun>" + TextoXml(oItem.nome_cida_emitente) + "</xMun>");
                oSbBuffer.Append("<UF>" + TextoXml(oItem.uf_emitente) + "</UF>");
                oSbBuffer.Append("<CEP>" + TextoXml(oItem.cep_emitente) + "</CEP>");
                oSbBuffer.Append("<cPais>1058</cPais>");
                oSbBuffer.Append("<xPais>BRASIL</xPais>");
                // An empty issuer phone is replaced by the literal "11". The null check is not
                // needed because ToString is called directly, so a null phone would throw rather
                // than fall back.
                oSbBuffer.Append("<fone>" + TextoXml(oItem.telefone_emitente.ToString() != string.Empty ? oItem.telefone_emitente : "11") + "</fone>");
                oSbBuffer.Append("</enderEmit>");
                // An empty state registration is written as "ISENTO". The comparison is against
                // string.Empty only.
                oSbBuffer.Append("<IE>" + TextoXml(oItem.inscr_est_emitente != string.Empty ? oItem.inscr_est_emitente : "ISENTO") + "</IE>");
                oSbBuffer.Append("</emit>");

                //Destinatario
                oSbBuffer.Append("<dest>");
                // The recipient document is chosen in order: a non-empty CNPJ first, then a
                // non-empty CPF. Both are written as stored, without the punctuation stripping
                // applied to the issuer.
                if (oItem.cnpj_destinatario != null && !oItem.cnpj_destinatario.Equals(string.Empty))
                {
                    oSbBuffer.Append("<CNPJ>" + TextoXml(oItem.cnpj_destinatario) + "</CNPJ>");
                }
                else if (oItem.cpf_destinatario != null && !oItem.cpf_destinatario.Equals(string.Empty))
                {
                    oSbBuffer.Append("<CPF>" + TextoXml(oItem.cpf_destinatario) + "</CPF>");
                }
                else
                {
                    // With no CNPJ and no CPF, an empty CNPJ element is written only for a city
                    // named "EXTERIOR", compared case-insensitively through ToUpper. Any other
                    // city gets no document element at all.
                    if (oItem.nome_cida_destinatario.ToUpper() == "EXTERIOR")
                    {
                        oSbBuffer.Append("<CNPJ></CNPJ>");
                    }
                }
                // Only the uppercase "Ú" is replaced in the recipient name. The rest of the text
                // is escaped as it is.
                oSbBuffer.Append("<xNome>" + TextoXml(oItem.nome_razao_destinatario.ToString().Replace("Ú", "U")) + "</xNome>");
                oSbBuffer.Append("<enderDest>");
                oSbBuffer.Append("<xLgr>" + TextoXml(oItem.logradouro_destinatario) + "</xLgr>");
                oSbBuffer.Append("<nro>" + TextoXml(oItem.numero_destinatario) + "</nro>");
                oSbBuffer.Append("<xBairro>" + TextoXml(oItem.bairro_destinatario) + "</xBairro>");
                oSbBuffer.Append("<cMun>" + TextoXml(oItem.ibge_municipio_destinatario) + "</cMun>");
                oSbBuffer.Append("<xMun>" + TextoXml(oItem.nome_cida_destinatario) + "</xMun>");
                // The same "EXTERIOR" test picks the state. Foreign recipients get the fixed code
                // "EX", and domestic ones get uf_destinatario.
                if (oItem.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                {
                    oSbBuffer.Append("<UF>" + TextoXml(oItem.uf_destinatario) + "</UF>");
                }
                else
                {
                    oSbBuffer.Append("<UF>EX</UF>");
                }
                oSbBuffer.Append("<CEP>" + TextoXml(oItem.cep_destinatario) + "</CEP>");
                // The country code is left-padded with zeros to 4 characters, so "105" becomes
                // "0105". Longer values are kept whole.
                oSbBuffer.Append("<cPais>" + TextoXml(oItem.cod_pais_emitenmte.PadLeft(4, '0')) + "</cPais>");
                oSbBuffer.Append("<xPais>" + TextoXml(oItem.nome_pais_destinatario) + "</xPais>");
                oSbBuffer.Append("<fone>" + TextoXml(oItem.telefone_destinatario.ToString() != string.Empty ? oItem.telefone_destinatario : "11") + "</fone>");
                oSbBuffer.Append("</enderDest>");
                // The recipient state registration falls back to "ISENTO" when its string form is
                // empty.
                oSbBuffer.Append("<IE>" + TextoXml(oItem.inscr_est_destinatario.ToString() != string.Empty ? oItem.inscr_est_destinatario.ToString() : "ISENTO") + "</IE>");
                oSbBuffer.Append("</dest>");

                // Product lines are looked up by company, note number and series, the same three
                // keys reused for duplicates. The per-item tax queries add the item field to them.
                GNFE_NF_Lines oGNFE_NF_Lines = new GNFE_NF_Lines();
                oGNFE_NF_Lines.cod_empresa = oItem.cod_empresa;
                oGNFE_NF_Lines.numr_nf = int.Parse(oItem.numr_nf.ToString());
                oGNFE_NF_Lines.numr_serie = oItem.numr_serie;
                List<GNFE_NF_Lines> oListGNFE_NF_Lines = GNFE_NF_LinesFacade.Instance.ListGNFE_NF_Lines(oGNFE_NF_Lines);

                // A note without lines gets no det elements. Totals, transport and the rest are
                // still written.
                if (oListGNFE_NF_Lines.Count > 0)
                {
                    for (int xx = 0; xx < oListGNFE_NF_Lines.Count; xx++)
                    {
                        // nItem is the 1-based position in the returned list (xx + 1), not the
                        // stored item field. The order of the list therefore decides the
                        // numbering.
                        oSbBuffer.Append("<det nItem=\"" + (xx+1).ToString() + "\">");
                        oSbBuffer.Append("<prod>");
                        // When cod_produto is empty, the product code falls back to the
                        // description, cut to its first 60 characters. A 75-character description
                        // keeps characters 0 to 59, and one of 60 or fewer is used whole.
                        oSbBuffer.Append("<cProd>" + TextoXml(oListGNFE_NF_Lines[xx].cod_produto != string.Empty ? oListGNFE_NF_Lines[xx].cod_produto : oListGNFE_NF_Lines[xx].dsc_produto.Length > 60 ? oListGNFE_NF_Lines[xx].dsc_produto.Substring(0, 60) : oListGNFE_NF_Lines[xx].dsc_produto) + "</cProd>");
                        // A non-empty EAN is written with its value. Otherwise a self-closing
                        // empty element keeps the tag present.
                        if (oListGNFE_NF_Lines[xx].cean != string.Empty && oListGNFE_NF_Lines[xx].cean != null)
                        {
                            oSbBuffer.Append("<cEAN>" + TextoXml(oListGNFE_NF_Lines[xx].cean) + "</cEAN>");
                        }
                        else
                        {
                            oSbBuffer.Append("<cEAN/>");
                        }
                        // The description is trimmed and every hyphen becomes a space before
                        // escaping. For example, "PARAFUSO-M6 " becomes "PARAFUSO M6".
                        oSbBuffer.Append("<xProd>" + TextoXml(oListGNFE_NF_Lines[xx].dsc_produto.ToString().Trim().Replace("-"," ")) + "</xProd>");
                        // The NCM element is emitted only when finNFE is exactly "1". An empty NCM
                        // then falls back to "99". For other purposes the element is left out
                        // entirely.
                        if (oItem.finNFE == "1")
                        {
                            oSbBuffer.Append("<NCM>" + TextoXml(oListGNFE_NF_Lines[xx].cod_ncm != string.Empty ? oListGNFE_NF_Lines[xx].cod_ncm : "99") + "</NCM>");
                        }
                        oSbBuffer.Append("<CFOP>" + TextoXml(oListGNFE_NF_Lines[xx].cod_cfop) + "</CFOP>");
                        oSbBuffer.Append("<uCom>" + TextoXml(oListGNFE_NF_Lines[xx].cod_unidade_medida) + "</uCom>");
                        // Quantities and unit prices use four decimals and the product total uses
                        // two. The comma is then swapped for a dot, so a decimal-comma culture
                        // still yields "2.5000" for 2.5. The "0.0000" pattern adds no group
                        // separators, so the replacement only affects the decimal mark.
                        oSbBuffer.Append("<qCom>" + oListGNFE_NF_Lines[xx].qtde.ToString("0.0000").Replace(",", ".") + "</qCom>");
                        oSbBuffer.Append("<vUnCom>" + oListGNFE_NF_Lines[xx].vlr_unitario.ToString("0.0000").Replace(",", ".") + "</vUnCom>");
                        oSbBuffer.Append("<vProd>" + oListGNFE_NF_Lines[xx].total_produto.ToString("0.00").Replace(",", ".") + "</vProd>");
                        // The tax EAN is always written empty, and the tax unit, quantity and unit
                        // price below repeat the commercial ones.
                        oSbBuffer.Append("<cEANTrib/>");
                        oSbBuffer.Append("<uTrib>" + TextoXml(oListGNFE_NF_Lines[xx].cod_unidade_medida) + "</uTrib>");
                        oSbBuffer.Append("<qTrib>" + oListGNFE_NF_Lines[xx].qtde.ToString("0.0000").Replace(",", ".") + "</qTrib>");
                        oSbBuffer.Append("<vUnTrib>" + oListGNFE_NF_Lines[xx].vlr_unitario.ToString("0.0000").Replace(",", ".") + "</vUnTrib>");
                        oSbBuffer.Append("</prod>");

                        oSbBuffer.Append("<imposto>");

                        // ICMS data is fetched per item with the note keys plus the line's item
                        // field.
                        GNFE_NF_Icms oIcms = new GNFE_NF_Icms();
                        oIcms.cod_empresa = oItem.cod_empresa;
                        oIcms.numr_nf = int.Parse(oItem.numr_nf.ToString());
                        oIcms.item = oListGNFE_NF_Lines[xx].item;
                        oIcms.numr_serie = oItem.numr_serie;
                        List<GNFE_NF_Icms> oIc = GNFE_NF_IcmsFacade.Instance.ListGNFE_NF_Icms(oIcms);
                        // Only the first returned row is used. An item with no ICMS row gets no
                        // ICMS group and no error.
                        if (oIc.Count > 0)
                        {
                            // The CST string picks the group. A value that matches none of the
                            // branches below writes nothing, so the item carries no ICMS element.
                            // The comparisons are exact and case-sensitive.
                            if (oIc[0].cst == "00")
                            {
                                oSbBuffer.Append("<ICMS>");
                                oSbBuffer.Append("<ICMS00>");
                                oSbBuffer.Append("<orig>" + oIc[0].orig + "</orig>");
                                oSbBuffer.Append("<CST>" + oIc[0].cst.ToString() + "</CST>");
                                // For CST 00, modBC is written as the constant 3 and not taken
                                // from the stored row, unlike the other branches.
                                oSbBuffer.Append("<modBC>3</modBC>");
                                // The "0.00" fallback applies only when the value's default
                                // ToString is empty. Otherwise it is formatted with two decimals
                                // and a dot.
                                oSbBuffer.Append("<vBC>" + (oIc[0].base_icms.ToString() != string.Empty ? oIc[0].base_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                oSbBuffer.Append("<pICMS>" + (oIc[0].percentual_icms.ToString() != string.Empty ? oIc[0].percentual_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</pICMS>");
                                oSbBuffer.Append("<vICMS>" + oIc[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                oSbBuffer.Append("</ICMS00>");
                                oSbBuffer.Append("</ICMS>");
                            }
                            else if (oIc[0].cst == "10")
                            {
                                // CST 10 writes both the own-ICMS values and the substitution
                                // values, in this fixed element order.
                                oSbBuffer.Append("<ICMS>");
                                oSbBuffer.Append("<ICMS10>");
                                oSbBuffer.Append("<orig>" + oIc[0].orig + "</orig>");
                                oSbBuffer.Append("<CST>" + oIc[0].cst.ToString() + "</CST>");
                                oSbBuffer.Append("<modBC>" + oIc[0].modBC + "</modBC>");
                                oSbBuffer.Append("<vBC>" + (oIc[0].base_icms.ToString() != string.Empty ? oIc[0].base_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                oSbBuffer.Append("<pICMS>" + oIc[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                oSbBuffer.Append("<vICMS>" + oIc[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                oSbBuffer.Append("<modBCST>" + oIc[0].modBCST.ToString() + "</modBCST>");
                                oSbBuffer.Append("<pMVAST>" + oIc[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                oSbBuffer.Append("<pRedBCST>" + oIc[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                oSbBuffer.Append("<vBCST>" + (oIc[0].vBCST.ToString() != string.Empty ? oIc[0].vBCST.ToString("0.00").Replace(",", ".") : "0.00") + "</vBCST>");
                                oSbBuffer.Append("<pICMSST>" + oIc[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                oSbBuffer.Append("<vICMSST>" + oIc[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                oSbBuffer.Append("</ICMS10>");
                                oSbBuffer.Append("</ICMS>");
                            }
                            else if (oIc[0].cst == "20")
                            {
                                // CST 20 takes its base from vBC and not from base_icms as CST 00
                                // and 10 do. The reduction percentage comes before it.
                                oSbBuffer.Append("<ICMS>");
                                oSbBuffer.Append("<ICMS20>");
                                oSbBuffer.Append("<orig>" + oIc[0].orig + "</orig>");
                                oSbBuffer.Append("<CST>" + oIc[0].cst.ToString() + "</CST>");
                                oSbBuffer.Append("<modBC>" + oIc[0].modBC + "</modBC>");
                                oSbBuffer.Append("<pRedBC>" + oIc[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                oSbBuffer.Append("<vBC>" + (oIc[0].vBC.ToString() != string.Empty ? oIc[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                oSbBuffer.Append("<pICMS>" + oIc[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                oSbBuffer.Append("<vICMS>" + oIc[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                oSbBuffer.Append("</ICMS20>");
                                oSbBuffer.Append("</ICMS>");
                            }
                            else if (oIc[0].cst == "30")
                            {
                                // CST 30 carries only the substitution fields, with no own base or
                                // value.
                                oSbBuffer.Append("<ICMS>");
                                oSbBuffer.Append("<ICMS30>");
                                oSbBuffer.Append("<orig>" + oIc[0].orig + "</orig>");
                                oSbBuffer.Append("<CST>" + oIc[0].cst.ToString() + "</CST>");
                                oSbBuffer.Append("<modBCST>" + oIc[0].modBCST.ToString() + "</modBCST>");
                                oSbBuffer.Append("<pMVAST>" + oIc[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                oSbBuffer.Append("<pRedBCST>" + oIc[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                oSbBuffer.Append("<vBCST>" + (oIc[0].vBCST.ToString() != string.Empty ? oIc[0].vBCST.ToString("0.00").Replace(",", ".") : "0.00") + "</vBCST>");
                                oSbBuffer.Append("<pICMSST>" + oIc[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                oSbBuffer.Append("<vICMSST>" + oIc[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                oSbBuffer.Append("</ICMS30>");
                                oSbBuffer.Append("</ICMS>");
                            }
                            else if (oIc[0].cst == "40" || oIc[0].cst == "41" || oIc[0].cst == "50")
                            {
                                // CST 40, 41 and 50 share the ICMS40 group, which holds only
                                // origin and CST. The actual CST value is kept in the element.
                                oSbBuffer.Append("<ICMS>");
                                oSbBuffer.Append("<ICMS40>");
                                oSbBuffer.Append("<orig>" + oIc[0].orig + "</orig>");
                                oSbBuffer.Append("<CST>" + oIc[0].cst.ToString() + "</CST>");
                                oSbBuffer.Append("</ICMS40>");
                                oSbBuffer.Append("</ICMS>");
                            }
                            else if (oIc[0].cst == "51")
                            {
                                // CST 51 uses the same field set as CST 20 under its own group
                                // name.
                                oSbBuffer.Append("<ICMS>");
                                oSbBuffer.Append("<ICMS51>");
                                oSbBuffer.Append("<orig>" + oIc[0].orig + "</orig>");
                                oSbBuffer.Append("<CST>" + oIc[0].cst.ToString() + "</CST>");
                                oSbBuffer.Append("<modBC>" + oIc[0].modBC.ToString() + "</modBC>");
                                oSbBuffer.Append("<pRedBC>" + oIc[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                oSbBuffer.Append("<vBC>" + (oIc[0].vBC.ToString() != string.Empty ? oIc[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                oSbBuffer.Append("<pICMS>" + oIc[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                oSbBuffer.Append("<vICMS>" + oIc[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                oSbBuffer.Append("</ICMS51>");
                                oSbBuffer.Append("</ICMS>");
                            }
                            else if (oIc[0].cst == "60")
                            {
                                // CST 60 writes the substitution base and value straight from the
                                // row, with no empty-string fallback.
                                oSbBuffer.Append("<ICMS>");
                                oSbBuffer.Append("<ICMS60>");
                                oSbBuffer.Append("<orig>" + oIc[0].orig + "</orig>");
                                oSbBuffer.Append("<CST>" + oIc[0].cst.ToString() + "</CST>");
                                oSbBuffer.Append("<vBCST>" + oIc[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                oSbBuffer.Append("<vICMSST>" + oIc[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                oSbBuffer.Append("</ICMS60>");
                                oSbBuffer.Append("</ICMS>");
                            }
                            else if (oIc[0].cst == "70")
                            {
                                // CST 70 combines the CST 20 fields with the full set of
                                // substitution fields.
                                oSbBuffer.Append("<ICMS>");
                                oSbBuffer.Append("<ICMS70>");
                                oSbBuffer.Append("<orig>" + oIc[0].orig + "</orig>");
                                oSbBuffer.Append("<CST>" + oIc[0].cst.ToString() + "</CST>");
                                oSbBuffer.Append("<modBC>" + oIc[0].modBC.ToString() + "</modBC>");
                                oSbBuffer.Append("<pRedBC>" + oIc[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                oSbBuffer.Append("<vBC>" + (oIc[0].vBC.ToString() != string.Empty ? oIc[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                oSbBuffer.Append("<pICMS>" + oIc[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                oSbBuffer.Append("<vICMS>" + oIc[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                oSbBuffer.Append("<modBCST>" + oIc[0].modBCST.ToString() + "</modBCST>");
                                oSbBuffer.Append("<pMVAST>" + oIc[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                oSbBuffer.Append("<pRedBCST>" + oIc[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                oSbBuffer.Append("<vBCST>" + oIc[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                oSbBuffer.Append("<pICMSST>" + oIc[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                oSbBuffer.Append("<vICMSST>" + oIc[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                oSbBuffer.Append("</ICMS70>");
                                oSbBuffer.Append("</ICMS>");
                            }
                            else if (oIc[0].cst == "Part")
                            {
                                // This branch matches the literal stored value "Part". That text
                                // is also what ends up in the CST element.
                                oSbBuffer.Append("<ICMS>");
                                oSbBuffer.Append("<ICMSPart>");
                                oSbBuffer.Append("<orig>" + oIc[0].orig + "</orig>");
                                oSbBuffer.Append("<CST>" + oIc[0].cst.ToString() + "</CST>");
                                oSbBuffer.Append("<modBC>" + oIc[0].modBC.ToString() + "</modBC>");
                                oSbBuffer.Append("<vBC>" + (oIc[0].vBC.ToString() != string.Empty ? oIc[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                oSbBuffer.Append("<pRedBC>" + oIc[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                oSbBuffer.Append("<pICMS>" + oIc[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                oSbBuffer.Append("<vICMS>" + oIc[0].vlr_icms.ToString("0.00").Replace(",",".") + "</vICMS>");
                                oSbBuffer.Append("<modBCST>" + oIc[0].modBCST.ToString() + "</modBCST>");
                                oSbBuffer.Append("<pMVAST>" + oIc[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                oSbBuffer.Append("<pRedBCST>" + oIc[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                oSbBuffer.Append("<vBCST>" + oIc[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                oSbBuffer.Append("<pICMSST>" + oIc[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                oSbBuffer.Append("<vICMSST>" + oIc[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                oSbBuffer.Append("<pBCOp>" + oIc[0].pBCOp.ToString("0.00").Replace(",", ".") + "</pBCOp>");
                                // UFST is written with ToString and is not escaped.
                                oSbBuffer.Append("<UFST>" + oIc[0].UFST.ToString() + "</UFST>");
                                oSbBuffer.Append("</ICMSPart>");
                                oSbBuffer.Append("</ICMS>");
                            }
                            else if (oIc[0].cst == "ST")
                            {
                                // This branch matches the literal "ST" and writes retained and
                                // destination substitution amounts.
                                oSbBuffer.Append("<ICMS>");
                                oSbBuffer.Append("<ICMSST>");
                                oSbBuffer.Append("<orig>" + oIc[0].orig + "</orig>");
                                oSbBuffer.Append("<CST>" + oIc[0].cst.ToString() + "</CST>");
                                oSbBuffer.Append("<vBCSTRet>" + oIc[0].vBCSTRet.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                oSbBuffer.Append("<vICMSSTRet>" + oIc[0].vICMSSTRet.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                oSbBuffer.Append("<vBCSTDest>" + oIc[0].vBCSTDest.ToString("0.00").Replace(",", ".") + "</vBCSTDest>");
                                oSbBuffer.Append("<vICMSSTDest>" + oIc[0].vICMSSTDest.ToString("0.00").Replace(",", ".") + "</vICMSSTDest>");
                                oSbBuffer.Append("</ICMSST>");
                                oSbBuffer.Append("</ICMS>");
                            }
                            else if (oIc[0].cst == "SN101")
                            {
                                // The SN branches match "SN…" values in the cst field but write
                                // the separate CSOSN field. The two columns have to be kept
                                // consistent by the data.
                                oSbBuffer.Append("<ICMS>");
                                oSbBuffer.Append("<ICMSSN101>");
                                oSbBuffer.Append("<orig>" + oIc[0].orig + "</orig>");
                                oSbBuffer.Append("<CSOSN>" + oIc[0].CSOSN + "</CSOSN>");
                                oSbBuffer.Append("<pCredSN>" + oIc[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                oSbBuffer.Append("<vCredICMSSN>" + oIc[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                oSbBuffer.Append("</ICMSSN101>");
                                oSbBuffer.Append("</ICMS>");
                            }
                            else if (oIc[0].cst == "SN102")
                            {
                                // SN102 writes only origin and CSOSN.
                                oSbBuffer.Append("<ICMS>");
                                oSbBuffer.Append("<ICMSSN102>");
                                oSbBuffer.Append("<orig>" + oIc[0].orig + "</orig>");
                                oSbBuffer.Append("<CSOSN>" + oIc[0].CSOSN + "</CSOSN>");
                                oSbBuffer.Append("</ICMSSN102>");
                                oSbBuffer.Append("</ICMS>");
                            }
                            else if (oIc[0].cst == "SN201")
                            {
                                // SN201 writes substitution fields plus the credit percentage and
                                // value.
                                oSbBuffer.Append("<ICMS>");
                                oSbBuffer.Append("<ICMSSN201>");
                                oSbBuffer.Append("<orig>" + oIc[0].orig + "</orig>");
                                oSbBuffer.Append("<CSOSN>" + oIc[0].CSOSN + "</CSOSN>");
                                oSbBuffer.Append("<modBCST>" + oIc[0].modBCST + "</modBCST>");
                                oSbBuffer.Append("<pMVAST>" + oIc[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                oSbBuffer.Append("<pRedBCST>" + oIc[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                oSbBuffer.Append("<vBCST>" + oIc[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                oSbBuffer.Append("<pICMSST>" + oIc[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                oSbBuffer.Append("<vICMSST>" + oIc[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                oSbBuffer.Append("<pCredSN>" + oIc[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                oSbBuffer.Append("<vCredICMSSN>" + oIc[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                oSbBuffer.Append("</ICMSSN201>");
                                oSbBuffer.Append("</ICMS>");
                            }
                            else if (oIc[0].cst == "SN202")
                            {
                                // SN202 has the same substitution fields as SN201 but no credit
                                // fields.
                                oSbBuffer.Append("<ICMS>");
                                oSbBuffer.Append("<ICMSSN202>");
                                oSbBuffer.Append("<orig>" + oIc[0].orig + "</orig>");
                                oSbBuffer.Append("<CSOSN>" + oIc[0].CSOSN + "</CSOSN>");
                                oSbBuffer.Append("<modBCST>" + oIc[0].modBCST + "</modBCST>");
                                oSbBuffer.Append("<pMVAST>" + oIc[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                oSbBuffer.Append("<pRedBCST>" + oIc[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                oSbBuffer.Append("<vBCST>" + oIc[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                oSbBuffer.Append("<pICMSST>" + oIc[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                oSbBuffer.Append("<vICMSST>" + oIc[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                oSbBuffer.Append("</ICMSSN202>");
                                oSbBuffer.Append("</ICMS>");
                            }
                            else if (oIc[0].cst == "SN500")
                            {
                                // SN500 writes only the retained substitution amounts.
                                oSbBuffer.Append("<ICMS>");
                                oSbBuffer.Append("<ICMSSN500>");
                                oSbBuffer.Append("<orig>" + oIc[0].orig + "</orig>");
                                oSbBuffer.Append("<CSOSN>" + oIc[0].CSOSN + "</CSOSN>");
                                oSbBuffer.Append("<vBCSTRet>" + oIc[0].vBCSTRet.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                oSbBuffer.Append("<vICMSSTRet>" + oIc[0].vICMSSTRet.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                oSbBuffer.Append("</ICMSSN500>");
                                oSbBuffer.Append("</ICMS>");
                            }
                            else if (oIc[0].cst == "SN900")
                            {
                                // SN900 writes the complete set of own-tax, substitution and
                                // credit fields.
                                oSbBuffer.Append("<ICMS>");
                                oSbBuffer.Append("<ICMSSN900>");
                                oSbBuffer.Append("<orig>" + oIc[0].orig + "</orig>");
                                oSbBuffer.Append("<CSOSN>" + oIc[0].CSOSN + "</CSOSN>");
                                oSbBuffer.Append("<modBC>" + oIc[0].modBC.ToString() + "</modBC>");
                                oSbBuffer.Append("<vBC>" + (oIc[0].vBC.ToString() != string.Empty ? oIc[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                oSbBuffer.Append("<pRedBC>" + oIc[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                oSbBuffer.Append("<pICMS>" + oIc[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                oSbBuffer.Append("<vICMS>" + oIc[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                oSbBuffer.Append("<modBCST>" + oIc[0].modBCST.ToString() + "</modBCST>");
                                oSbBuffer.Append("<pMVAST>" + oIc[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                oSbBuffer.Append("<pRedBCST>" + oIc[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                oSbBuffer.Append("<vBCST>" + oIc[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                oSbBuffer.Append("<pICMSST>" + oIc[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                oSbBuffer.Append("<vICMSST>" + oIc[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                oSbBuffer.Append("<pCredSN>" + oIc[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                oSbBuffer.Append("<vCredICMSSN>" + oIc[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                oSbBuffer.Append("</ICMSSN900>");
                                oSbBuffer.Append("</ICMS>");
                            }
                            else if (oIc[0].cst == "99" || oIc[0].cst == "90")
                            {
                                // CST 99 and 90 both go to the ICMS90 group, and the stored CST is
                                // kept in the element.
                                oSbBuffer.Append("<ICMS>");
                                oSbBuffer.Append("<ICMS90>");
                                oSbBuffer.Append("<orig>" + oIc[0].orig + "</orig>");
                                oSbBuffer.Append("<CST>" + oIc[0].cst + "</CST>");
                                oSbBuffer.Append("<modBC>" + oIc[0].modBC + "</modBC>");
                                oSbBuffer.Append("<vBC>" + (oIc[0].vBC.ToString() != string.Empty ? oIc[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                oSbBuffer.Append("<pRedBC>" + oIc[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                oSbBuffer.Append("<pICMS>" + oIc[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                oSbBuffer.Append("<vICMS>" + oIc[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                oSbBuffer.Append("<modBCST>" + oIc[0].modBCST.ToString() + "</modBCST>");
                                oSbBuffer.Append("<pMVAST>" + oIc[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                oSbBuffer.Append("<pRedBCST>" + oIc[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                oSbBuffer.Append("<vBCST>" + oIc[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                oSbBuffer.Append("<pICMSST>" + oIc[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                oSbBuffer.Append("<vICMSST>" + oIc[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                oSbBuffer.Append("</ICMS90>");
                                oSbBuffer.Append("</ICMS>");
                            }
                        }

                        //IPI
                        if (oEmpresa[0].industria.ToUpper() == "S")
                        {
                            // IPI is looked up only when the company's industria flag is "S", in
                            // either case. For any other flag, items get no IPI group even if IPI
                            // rows exist.
                            GNFE_NF_Ipi oIp = new GNFE_NF_Ipi();
                            oIp.cod_empresa = oItem.cod_empresa;
                            oIp.numr_nf = int.Parse(oItem.numr_nf.ToString());
                            oIp.numr_serie = oItem.numr_serie;
                            oIp.item = oListGNFE_NF_Lines[xx].item;
                            List<GNFE_NF_Ipi> oIpi = GNFE_NF_IpiFacade.Instance.ListGNFE_NF_Ipi(oIp);
                            if (oIpi.Count > 0)
                            {
                                // CST 00, 49, 50 and 99 produce the taxed group. Any other CST,
                                // including empty, produces the non-taxed group.
                                if (oIpi[0].cst == "00" || oIpi[0].cst == "49" || oIpi[0].cst == "50" || oIpi[0].cst == "99") // CST 00, 49, 50, 99 - Tributável
                                {
                                    oSbBuffer.Append("<IPI>");
                                    // The enquadramento code is the constant 999 in both IPI
                                    // variants.
                                    oSbBuffer.Append("<cEnq>999</cEnq>");
                                    oSbBuffer.Append("<IPITrib>");
                                    oSbBuffer.Append("<CST>" + oIpi[0].cst + "</CST>");
                                    // The IPI base is the line's product total, not a base from
                                    // the IPI row.
                                    oSbBuffer.Append("<vBC>" + oListGNFE_NF_Lines[xx].total_produto.ToString("0.00").Replace(",", ".") + "</vBC>");
                                    // Rate and value go through their string form and double.Parse
                                    // before formatting, so their text must parse under the
                                    // current culture.
                                    oSbBuffer.Append("<pIPI>" + double.Parse(oIpi[0].percentual_ipi.ToString()).ToString("0.00").Replace(",", ".") + "</pIPI>");
                                    oSbBuffer.Append("<vIPI>" + double.Parse(oIpi[0].vlr_ipi.ToString()).ToString("0.00").Replace(",", ".") + "</vIPI>");
                                    oSbBuffer.Append("</IPITrib>");
                                    oSbBuffer.Append("</IPI>");
                                }
                                else // Não Tributável
                                {
                                    // The non-taxed group carries only the CST.
                                    oSbBuffer.Append("<IPI>");
                                    oSbBuffer.Append("<cEnq>999</cEnq>");
                                    oSbBuffer.Append("<IPINT>");
                                    oSbBuffer.Append("<CST>" + oIpi[0].cst + "</CST>");
                                    oSbBuffer.Append("</IPINT>");
                                    oSbBuffer.Append("</IPI>");
                                }
                            }
                        }

                        //VlrII
                        if (oListGNFE_NF_Lines[xx].vlr_ii > 0)
                        {
                            // The import-tax group appears only when vlr_ii is above zero. Zero or
                            // negative values leave it out, even if the other import fields are
                            // set.
                            oSbBuffer.Append("<II>");
                            oSbBuffer.Append("<vBC>" + oListGNFE_NF_Lines[xx].vlr_bc_II.ToString("0.00").Replace(",", ".") + "</vBC>");
                            oSbBuffer.Append("<vDespAdu>" + oListGNFE_NF_Lines[xx].vlr_desp_aduan.ToString("0.00").Replace(",", ".") + "</vDespAdu>");
                            oSbBuffer.Append("<vII>" + oListGNFE_NF_Lines[xx].vlr_ii.ToString("0.00").Replace(",", ".") + "</vII>");
                            oSbBuffer.Append("<vIOF>" + oListGNFE_NF_Lines[xx].vlr_iof.ToString("0.00").Replace(",", ".") + "</vIOF>");
                            oSbBuffer.Append("</II>");
                        }

                        //Pis
                        GNFE_NF_Pis oPs = new GNFE_NF_Pis();
                        // PIS is fetched per item with the same keys as ICMS.
                        oPs.cod_empresa = oItem.cod_empresa;
                        oPs.numr_nf = int.Parse(oItem.numr_nf.ToString());
                        oPs.item = oListGNFE_NF_Lines[xx].item;
                        oPs.numr_serie = oItem.numr_serie;
                        // oPis[0] is read without a count check, so every line needs at least one
                        // PIS row. An empty list throws ArgumentOutOfRangeException, which ends
                        // the whole run, since building happens outside the try.
                        List<GNFE_NF_Pis> oPis = GNFE_NF_PisFacade.Instance.ListGNFE_NF_Pis(oPs);
                        // The PIS wrapper is opened before the CST is checked. A CST outside the
                        // three branches leaves an empty PIS element.
                        oSbBuffer.Append("<PIS>");

                        //PISAliq
                        if (oPis[0].cst == "01" || oPis[0].cst == "02" || oPis[0].cst == "50")
                        {
                            // CST 01, 02 and 50 write base, rate and value with two decimals.
                            oSbBuffer.Append("<PISAliq>");
                            oSbBuffer.Append("<CST>" + oPis[0].cst + "</CST>");
                            // The base falls back to "0.00" only when its string form is empty,
                            // and is otherwise reparsed as a double.
                            oSbBuffer.Append("<vBC>" + (oPis[0].base_pis.ToString() != string.Empty ? double.Parse(oPis[0].base_pis.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                            oSbBuffer.Append("<pPIS>" + double.Parse(oPis[0].percentual_pis.ToString()).ToString("0.00").Replace(",", ".") + "</pPIS>");
                            oSbBuffer.Append("<vPIS>" + double.Parse(oPis[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                            oSbBuffer.Append("</PISAliq>");
                        }
                        else if (oPis[0].cst == "04" || oPis[0].cst == "06" || oPis[0].cst == "07" || oPis[0].cst == "08" || oPis[0].cst == "09")
                        {
                            // CST 04 and 06 through 09 write only the CST.
                            oSbBuffer.Append("<PISNT>");
                            oSbBuffer.Append("<CST>" + oPis[0].cst + "</CST>");
                            oSbBuffer.Append("</PISNT>");
                        }
                        else if (oPis[0].cst == "99")
                        {
                            // For CST 99 every amount is the constant zero, whatever the row
                            // holds.
                            oSbBuffer.Append("<PISOutr>");
                            oSbBuffer.Append("<CST>99</CST>");
                            oSbBuffer.Append("<qBCProd>0.0000</qBCProd>");
                            oSbBuffer.Append("<vAliqProd>0.0000</vAliqProd>");
                            oSbBuffer.Append("<vPIS>0.00</vPIS>");
                            oSbBuffer.Append("</PISOutr>");
                        }
                        oSbBuffer.Append("</PIS>");

                        //COFINS
                        GNFE_NF_Cofins oCo = new GNFE_NF_Cofins();
                        // COFINS follows the same keys and branch layout as PIS.
                        oCo.cod_empresa = oItem.cod_empresa;
                        oCo.numr_nf = int.Parse(oItem.numr_nf.ToString());
                        oCo.item = oListGNFE_NF_Lines[xx].item;
                        oCo.numr_serie = oItem.numr_serie;
                        // Like PIS, oCof[0] is read without a count check, so a line with no
                        // COFINS row throws here.
                        List<GNFE_NF_Cofins> oCof = GNFE_NF_CofinsFacade.Instance.ListGNFE_NF_Cofins(oCo);
                        oSbBuffer.Append("<COFINS>");

                        //COFINSAliq
                        if (oCof[0].cst == "01" || oCof[0].cst == "02" || oCof[0].cst == "50")
                        {
                            // Unlike PIS, these amounts are formatted directly, without going
                            // through double.Parse.
                            oSbBuffer.Append("<COFINSAliq>");
                            oSbBuffer.Append("<CST>" + oCof[0].cst + "</CST>");
                            oSbBuffer.Append("<vBC>" + (oCof[0].base_cofins.ToString() != string.Empty ? oCof[0].base_cofins.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                            oSbBuffer.Append("<pCOFINS>" + oCof[0].percentual_cofins.ToString("0.00").Replace(",", ".") + "</pCOFINS>");
                            oSbBuffer.Append("<vCOFINS>" + oCof[0].vlr_cofins.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                            oSbBuffer.Append("</COFINSAliq>");
                        }
                        else if (oCof[0].cst == "04" || oCof[0].cst == "06" || oCof[0].cst == "07" || oCof[0].cst == "08" || oCof[0].cst == "09")
                        {
                            // The non-taxed CSTs match the PIS list exactly.
                            oSbBuffer.Append("<COFINSNT>");
                            oSbBuffer.Append("<CST>" + oCof[0].cst + "</CST>");
                            oSbBuffer.Append("</COFINSNT>");
                        }
                        else if (oCof[0].cst == "99")
                        {
                            // For CST 99 all amounts are again fixed at zero.
                            oSbBuffer.Append("<COFINSOutr>");
                            oSbBuffer.Append("<CST>99</CST>");
                            oSbBuffer.Append("<qBCProd>0.0000</qBCProd>");
                            oSbBuffer.Append("<vAliqProd>0.0000</vAliqProd>");
                            oSbBuffer.Append("<vCOFINS>0.00</vCOFINS>");
                            oSbBuffer.Append("</COFINSOutr>");
                        }
                        // A COFINS CST outside the listed values leaves the wrapper empty.
                        oSbBuffer.Append("</COFINS>");
                        oSbBuffer.Append("</imposto>");
                        oSbBuffer.Append("</det>");
                    }
                }

                // Totals come from the header fields, not from sums of the lines written above. If
                // the stored totals differ from the items, the document carries both sets as they
                // are.
                oSbBuffer.Append("<total>");
                oSbBuffer.Append("<ICMSTot>");
                oSbBuffer.Append("<vBC>" + (oItem.base_calc_icms.ToString() != string.Empty ? oItem.base_calc_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                oSbBuffer.Append("<vICMS>" + (oItem.vlr_icms.ToString() != string.Empty ? oItem.vlr_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vICMS>");
                // VBCST, VST and VII are formatted directly, without the empty-string fallback
                // used for the other totals.
                oSbBuffer.Append("<vBCST>" + oItem.VBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                oSbBuffer.Append("<vST>" + oItem.VST.ToString("0.00").Replace(",", ".") + "</vST>");
                oSbBuffer.Append("<vProd>" + oItem.tot_produtos.ToString("0.00").Replace(",", ".") + "</vProd>");
                oSbBuffer.Append("<vFrete>" + (oItem.tot_frete.ToString() != string.Empty ? oItem.tot_frete.ToString("0.00").Replace(",", ".") : "0.00") + "</vFrete>");
                oSbBuffer.Append("<vSeg>" + (oItem.tot_seguro.ToString() != string.Empty ? oItem.tot_seguro.ToString("0.00").Replace(",", ".") : "0.00") + "</vSeg>");
                oSbBuffer.Append("<vDesc>" + (oItem.tot_desconto.ToString() != string.Empty ? oItem.tot_desconto.ToString("0.00").Replace(",", ".") : "0.00") + "</vDesc>");
                oSbBuffer.Append("<vII>" + oItem.VII.ToString("0.00").Replace(",", ".") + "</vII>");
                oSbBuffer.Append("<vIPI>" + (oItem.vlr_ipi.ToString() != string.Empty ? oItem.vlr_ipi.ToString("0.00").Replace(",", ".") : "0.00") + "</vIPI>");
                oSbBuffer.Append("<vPIS>" + (oItem.tot_pis.ToString() != string.Empty ? oItem.tot_pis.ToString("0.00").Replace(",", ".") : "0.00") + "</vPIS>");
                oSbBuffer.Append("<vCOFINS>" + (oItem.tot_cofins.ToString() != string.Empty ? oItem.tot_cofins.ToString("0.00").Replace(",", ".") : "0.00") + "</vCOFINS>");
                oSbBuffer.Append("<vOutro>" + (oItem.tot_outros.ToString() != string.Empty ? oItem.tot_outros.ToString("0.00").Replace(",", ".") : "0.00") + "</vOutro>");
                oSbBuffer.Append("<vNF>" + (oItem.tot_nf.ToString() != string.Empty ? oItem.tot_nf.ToString("0.00").Replace(",", ".") : "0.00") + "</vNF>");

                oSbBuffer.Append("</ICMSTot>");
                oSbBuffer.Append("</total>");
                //Fim Tipo de Valores
                oSbBuffer.Append("<transp>");
                // The freight mode falls back to "9" when its string form is empty.
                oSbBuffer.Append("<modFrete>" + (oItem.tp_frete.ToString() != string.Empty ? oItem.tp_frete.ToString() : "9") + "</modFrete>");
                // Freight mode "0" lists the issuer as carrier and "1" lists the recipient. Any
                // other mode writes no carrier element.
                if (oItem.tp_frete.ToString() == "0")
                {
                    oSbBuffer.Append("<transporta>");
                    // The carrier CNPJ is stripped of its punctuation as the issuer CNPJ in emit.
                    oSbBuffer.Append("<CNPJ>" + oItem.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                    // The issuer name, state registration, street, city and state are copied from
                    // the same header fields used in emit.
                    oSbBuffer.Append("<xNome>" + TextoXml(oItem.nome_razao_emitente) + "</xNome>");
                    oSbBuffer.Append("<IE>" + TextoXml(oItem.inscr_est_emitente != string.Empty ? oItem.inscr_est_emitente : "ISENTO") + "</IE>");
                    oSbBuffer.Append("<xEnder>" + TextoXml(oItem.logradouro_emitente) + "</xEnder>");
                    oSbBuffer.Append("<xMun>" + TextoXml(oItem.nome_cida_emitente) + "</xMun>");
                    oSbBuffer.Append("<UF>" + TextoXml(oItem.uf_emitente) + "</UF>");
                    oSbBuffer.Append("</transporta>");
                }
                else if (oItem.tp_frete.ToString() == "1")
                {
                    // The recipient-as-carrier block picks CNPJ or CPF in the same order as dest.
                    // With neither, it has no document element, and there is no EXTERIOR case for
                    // the document here.
                    oSbBuffer.Append("<transporta>");
                    if (oItem.cnpj_destinatario != null && !oItem.cnpj_destinatario.Equals(string.Empty))
                    {
                        oSbBuffer.Append("<CNPJ>" + TextoXml(oItem.cnpj_destinatario) + "</CNPJ>");
                    }
                    else if (oItem.cpf_destinatario != null && !oItem.cpf_destinatario.Equals(string.Empty))
                    {
                        oSbBuffer.Append("<CPF>" + TextoXml(oItem.cpf_destinatario) + "</CPF>");
                    }
                    oSbBuffer.Append("<xNome>" + TextoXml(oItem.nome_razao_destinatario) + "</xNome>");
                    oSbBuffer.Append("<IE>" + TextoXml(oItem.inscr_est_destinatario != string.Empty ? oItem.inscr_est_destinatario : "ISENTO") + "</IE>");
                    oSbBuffer.Append("<xEnder>" + TextoXml(oItem.logradouro_destinatario) + "</xEnder>");
                    oSbBuffer.Append("<xMun>" + TextoXml(oItem.nome_cida_destinatario) + "</xMun>");
                    // The state again becomes "EX" for a city named EXTERIOR.
                    if (oItem.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                    {
                        oSbBuffer.Append("<UF>" + TextoXml(oItem.uf_destinatario) + "</UF>");
                    }
                    else
                    {
                        oSbBuffer.Append("<UF>EX</UF>");
                    }
                    oSbBuffer.Append("</transporta>");
                }

                // The volume block is written for every note, whatever the freight mode.
                oSbBuffer.Append("<vol>");
                oSbBuffer.Append("<qVol>" + TextoXml(oItem.qtde_transp) + "</qVol>");
                // Empty species or brand values are written as the text "0".
                oSbBuffer.Append("<esp>" + TextoXml(oItem.especie_transp.ToString() != string.Empty ? oItem.especie_transp.ToString() : "0") + "</esp>");
                oSbBuffer.Append("<marca>" + TextoXml(oItem.marca_transp.ToString() != string.Empty ? oItem.marca_transp.ToString() : "0") + "</marca>");
                // Prefixing "0" lets an empty quantity parse to 0, while "12" becomes "012" and
                // parses to 12. A non-numeric quantity makes int.Parse throw.
                oSbBuffer.Append("<nVol>" + int.Parse("0" + oItem.qtde_transp).ToString() + "</nVol>");
                // Weights use three decimals, with the comma swapped for a dot.
                oSbBuffer.Append("<pesoL>" + oItem.peso_liquido_transp.ToString("0.000").Replace(",", ".") + "</pesoL>");
                oSbBuffer.Append("<pesoB>" + oItem.peso_bruto_transp.ToString("0.000").Replace(",", ".") + "</pesoB>");
                oSbBuffer.Append("</vol>");
                oSbBuffer.Append("</transp>");

                // Installments are looked up with the same three note keys as the lines.
                GNFE_NF_Duplicatas oDu = new GNFE_NF_Duplicatas();
                oDu.cod_empresa = oItem.cod_empresa;
                oDu.numr_nf = int.Parse(oItem.numr_nf.ToString());
                oDu.numr_serie = oItem.numr_serie;
                List<GNFE_NF_Duplicatas> oDuplicata = GNFE_NF_DuplicatasFacade.Instance.ListGNFE_NF_Lines(oDu);
                if (oDuplicata.Count > 0)
                {
                    // The cobr element is written only when at least one installment exists. Each
                    // row becomes one dup in list order.
                    oSbBuffer.Append("<cobr>");
                    foreach (GNFE_NF_Duplicatas oItemDup in oDuplicata)
                    {
                        oSbBuffer.Append("<dup>");
                                oSbBuffer.Append("<nDup>" + TextoXml(oItemDup.numr_dupl) + "</nDup>");
                                // The due date is turned into text and parsed back with
                                // DateTime.Parse, so both steps use the current culture.
                                oSbBuffer.Append("<dVenc>" + DateTime.Parse(oItemDup.dt_vencimento.ToString()).ToString("yyyy-MM-dd") + "</dVenc>");
                                // The amount is reparsed as a double and written with two
                                // decimals. An empty string form gives "0.00".
                                oSbBuffer.Append("<vDup>" + (oItemDup.vlr_dupl.ToString() != string.Empty ? double.Parse(oItemDup.vlr_dupl.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vDup>");
                        oSbBuffer.Append("</dup>");
                    }
                    oSbBuffer.Append("</cobr>");
                }
                oSbBuffer.Append("<infAdic>");
                // An empty message becomes "0". Otherwise each CRLF pair becomes a space, while
                // lone CR or LF characters stay.
                oSbBuffer.Append("<infCpl>" + TextoXml(oItem.msg_complementar != string.Empty ? oItem.msg_complementar.ToString().Replace("\r\n"," ") : "0")  + "</infCpl>");
                oSbBuffer.Append("</infAdic>");
                oSbBuffer.Append("</infNFe>");
                oSbBuffer.Append("</NFe>");

                // Parsing the text catches malformed markup, for example an unescaped '&', with an
                // XmlException. This happens before the try below, so the exception is not wrapped
                // and it stops the run.
                XmlDocument oXml = new XmlDocument();
                oXml.LoadXml(oSbBuffer.ToString());

                // Any exception from saving, signing, the receipt or the distribution step is
                // rethrown with its message, which ends the run.
                try
                {
                    // The output folder is created on demand, so a missing path does not fail the
                    // save.
                    if (!Directory.Exists(sCaminhoGravarXML))
                    {
                        Directory.CreateDirectory(sCaminhoGravarXML);
                    }
                    
                    // Every note is saved under the same name, temp.xml, and overwrites the
                    // previous one. The later steps must finish with this file before the next
                    // note is saved.
                    oXml.Save(sCaminhoGravarXML + @"\temp.xml");
                    
                    // The counter goes up as soon as the temp file is written, before signing. A
                    // later failure in this note still leaves it counted.
                    iArquivosGerados += 1;

                    // The temp path is stored first so that the signing and receipt calls can read
                    // it. It is replaced below by the distribution result.
                    sArquivoGerado = sCaminhoGravarXML + @"\temp.xml";

                    // This runs before each signing, once per note.
                    SchemaXML.CriarListaIDXML();

                    Auxiliar oAuxiliar = new Auxiliar();
                    string strAssinatura = string.Empty;
                    // Signing gets the temp file path and the company CNPJ from the record read
                    // before the loop.
                    oAuxiliar.AssinarXML(sArquivoGerado, ref strAssinatura, oEmpresa[0].cnpj_emp);

                    //Criaçao arquivo de recibo
                    String sRecibo = ReciboXMLNFE(sArquivoGerado, strChaveAcesso + sDigito);

                    //Criação de XML de Distribuição
                    sArquivoGerado = CriarXmlDistribuicao(RetornarStringXML(sArquivoGerado), sRecibo, sCaminhoGravarXML, strChaveAcesso + sDigito);
                    
                    //Deletando o arquivo temporario
                    try
                    {
                        // A failed delete is swallowed so that it does not abort the note. The
                        // next save overwrites the file anyway.
                        System.IO.File.Delete(sCaminhoGravarXML + @"\temp.xml");
                    }
                    catch { }                    
                }
                catch (Exception ex)
                {
                    // Only the message is kept, behind a fixed prefix. The original exception type
                    // and stack are not attached. Throwing here ends the loop, so later notes are
                    // not processed, while earlier notes stay counted.
                    throw new Exception("Erro ao criar o arquivo: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Escapes a value for use as element text. Convert.ToString turns null into an empty
        /// string, and SecurityElement.Escape replaces &amp;, &lt;, &gt;, " and ' with entities.
        /// For example, "A&amp;B" becomes "A&amp;amp;B".
        /// </summary>
        private static string TextoXml(object valor)
        {
            return System.Security.SecurityElement.Escape(Convert.ToString(valor));
        }
    }
}
