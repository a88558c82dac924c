/*
 * Builds one NF-e layout 2.00 XML document for each invoice header matching a filter and writes it
 * to disk. Company settings, header fields and per-item rows from the line, ICMS, IPI, PIS, COFINS
 * and instalment facades are appended as text into one StringBuilder in a fixed order. The text is
 * parsed with XmlDocument and saved under a name built from the 43-character access key plus its
 * check digit. With bGerarEnvio set, only unsent headers are taken and saved to the configured
 * send folder. Otherwise each file goes to sCaminhoGravarXML, is counted and is signed. A header
 * whose line query returns no rows produces no file.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ProjetoWeb.business;
using ProjetoWeb.controller;
using System.IO;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;

namespace ObdeVo
{
    public partial class GerarXMLEnvioNF
    {
        /// <summary>        
        /// Formatar o xml da nota fiscal para envio.
        /// </summary>
        public void GerarArquivosEnvioNFEIndividual_V2_0(bool bGerarEnvio, DateTime? dInicial, DateTime? dFinal, string sCaminhoGravarXML, int iEmpresa, int? iNumr_NF, ref int iArquivosGerados, ref string sArquivoGerado, string sSerieNF)
        {
            // Cleared again at the start of every header and set by any item flagged as a service.
            // It is the only thing deciding whether the ISSQNtot group is written under total, so
            // it must be reset per note or one service note would leak the group into the next
            // ones.
            bool bTemISSQN = false;
            // Shared facade instance used for the header query below. The referenced-invoice
            // lookup obtains the same Instance again under another local name.
            GNFE_NF_HeaderFacade nf = GNFE_NF_HeaderFacade.Instance;

            // Only the fields assigned below are put on this filter object; the others keep
            // whatever a new GNFE_NF_Header holds.
            GNFE_NF_Header filtro = new GNFE_NF_Header();

            // The same flag also picks the output branch at the end. True saves into
            // ConfiguracaoApp.vPastaXMLEnvio without counting or signing. False saves into
            // sCaminhoGravarXML, increments iArquivosGerados and signs the file.
            if (bGerarEnvio)
                filtro.flag_enviado = "N";

            filtro.cod_empresa = iEmpresa;

            // A null number leaves numr_nf unassigned on the filter, so the query can return
            // several headers for the company.
            if (iNumr_NF.HasValue)
            {
                filtro.numr_nf = iNumr_NF;
            }

            if (sSerieNF != string.Empty)
                filtro.numr_serie = sSerieNF;

            // The company row supplies tpImp, tpAmb, CRT fallback, cEAN policy, decimal places,
            // the IPI switch and the signing CNPJ. Every use reads empresaLis[0], so the query
            // must return at least one row. Otherwise the first indexing throws
            // ArgumentOutOfRangeException as soon as a header is processed.
            Empresa empresa = new Empresa();
            empresa.cod_emp = iEmpresa;

            List<Empresa> empresaLis = EmpresaFacade.Instance.ListEmpresa(empresa);
            // Headers are processed in the order the facade returns them.
            List<GNFE_NF_Header> lis = nf.ListGNFE_NF_Header(filtro);
            // With no matching header the method returns without touching iArquivosGerados or
            // sArquivoGerado.
            if (lis.Count > 0)
            {
                // Each header produces a separate document. sArquivoGerado is overwritten by every
                // saved file, so after several headers it holds only the last path.
                foreach (GNFE_NF_Header nota_header in lis)
                {
                    bTemISSQN = false;
                    // A fresh UnitxtTOxmlClass per header; here it is used only for GerarDigito on
                    // the key string.
                    UnitxtTOxmlClass tellaVia = new UnitxtTOxmlClass();

                    // Key layout, by length: 2 chars of cod_municio_uf, 4 of emission yyMM, 14 of
                    // the stripped emitter CNPJ, "55", a 3-digit series, a 9-digit number, "1",
                    // then the number again in 8 digits. Total 2+4+14+2+3+9+1+8 = 43 characters.
                    // Example: series "1" and number 123 give "001", "000000123", "1" and
                    // "00000123". The municipality code needs at least 2 characters and the CNPJ
                    // at least 14 digits after removing dots, dashes and slashes, or Substring
                    // throws. Numbers above 8 digits lengthen the last part and the key.
                    string conteudo = nota_header.cod_municio_uf.Substring(0, 2) + 
                                     nota_header.data_emissao.ToString("yyMM") + 
                                     nota_header.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "").Substring(0, 14) + 
                                     "55" + int.Parse(nota_header.numr_serie.ToString()).ToString("000") +  
                                     int.Parse(nota_header.numr_nf.ToString()).ToString("000000000") + 
                                     "1" + 
                                     int.Parse(nota_header.numr_nf.ToString()).ToString("00000000");

                    // The check digit is computed over the 43-character string and appended to it
                    // in the Id attribute, in cDV and in both output file names, so all of them
                    // stay consistent.
                    int digito = tellaVia.GerarDigito(conteudo);

                    string sDigito = digito.ToString();
                    
                    // The whole document is kept as text until the end. Nothing is validated until
                    // LoadXml parses it, so an unbalanced tag or unescaped character only surfaces
                    // there.
                    StringBuilder txtXML = new StringBuilder();

                    // Default namespace on the root; every child element appended afterwards
                    // inherits it because none declares its own prefix.
                    txtXML.Append("<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                    // Id is "NFe" followed by the 44 characters (43-character key plus digit).
                    txtXML.Append("<infNFe versao=\"2.00\" Id=\"NFe" + conteudo + sDigito + "\" >");


                    #region dados_nota
                    // Element order inside ide is exactly the append order below; moving an Append
                    // moves the element in the output.
                    txtXML.Append("<ide>");
                    // Same two characters that open the access key, so cUF and the key prefix
                    // cannot disagree.
                    txtXML.Append("<cUF>" + nota_header.cod_municio_uf.Substring(0, 2) + "</cUF>");
                    // PadLeft(8,'0') yields the same text as the key's "00000000" format for
                    // non-negative numbers up to 8 digits. Example: 123 becomes "00000123" in both
                    // places.
                    txtXML.Append("<cNF>" + nota_header.numr_nf.ToString().PadLeft(8, '0') + "</cNF>");
                    // Only lowercase "ç" and "ã" are replaced before TextoXml; other accented
                    // letters pass through unchanged.
                    txtXML.Append("<natOp>" + TextoXml(nota_header.natureza_operacao.Replace("ç", "c").Replace("ã", "a")) + "</natOp>");
                    txtXML.Append("<indPag>" + nota_header.indPag + "</indPag>");

                    txtXML.Append("<mod>55</mod>");
                    // Written as stored, without the 3-digit padding used in the key. Example:
                    // series "1" appears here as "1" but in the key as "001".
                    txtXML.Append("<serie>" + nota_header.numr_serie + "</serie>");
                    txtXML.Append("<nNF>" + nota_header.numr_nf.ToString() + "</nNF>");
                    // Formatted with the current culture's calendar in "yyyy-MM-dd".
                    txtXML.Append("<dEmi>" + nota_header.data_emissao.ToString("yyyy-MM-dd") + "</dEmi>");

                    // The tag is written only when data_saida differs from DateTime.MinValue. Any
                    // exception while reading or formatting it is swallowed and dSaiEnt is simply
                    // omitted.
                    try
                    {
                        if (nota_header.data_saida != DateTime.MinValue)
                        {
                            txtXML.Append("<dSaiEnt>" + nota_header.data_saida.ToString("yyyy-MM-dd") + "</dSaiEnt>");
                        }
                    }
                    catch
                    {
                        //Se nao encontrar a data de saida nao coloca.
                    }
                    txtXML.Append("<tpNF>" + nota_header.tp_nf + "</tpNF>");

                    // cMunFG comes from cod_cidade_ibge as stored, with no padding or validation.
                    txtXML.Append("<cMunFG>" + nota_header.cod_cidade_ibge.ToString() + "</cMunFG>");

                    // For finality "2", the referenced invoice is looked up by its number, by the
                    // series passed in as a parameter and by the company. When the lookup finds
                    // no row, NFref is left out.
                    if (nota_header.finNFE.Equals("2"))
                    {
                        // Same singleton as the header facade; a separate local is used only for
                        // this lookup.
                        GNFE_NF_HeaderFacade nfNota = GNFE_NF_HeaderFacade.Instance;
                        GNFE_NF_Header notaFiscal = new GNFE_NF_Header();
                        // nf_referenciada is both the lookup key and, below, the nNF of the
                        // reference, so the two always carry the same number.
                        notaFiscal.numr_nf = nota_header.nf_referenciada;
                        // The lookup uses the sSerieNF argument, not the series of the current
                        // header. An empty argument filters no series.
                        notaFiscal.numr_serie = sSerieNF;
                        // The company filter comes from the current header rather than the method
                        // argument, which holds the same value because the main query also
                        // filtered on iEmpresa.
                        notaFiscal.cod_empresa = nota_header.cod_empresa;
                        List<GNFE_NF_Header> listaNF = nfNota.ListGNFE_NF_Header(notaFiscal);

                        // When several rows match, only the first one returned by the facade
                        // supplies the date and CNPJ.
                        if (listaNF.Count > 0)
                        {
                            // cUF comes from the current note; AAMM and CNPJ come from the
                            // referenced row. mod "01" and serie "1" are fixed text, whatever the
                            // referenced row's series is.
                            txtXML.Append("<NFref>");
                            txtXML.Append("<refNF>");
                            txtXML.Append("<cUF>" + nota_header.cod_municio_uf.Substring(0, 2) + "</cUF>");
                            txtXML.Append("<AAMM>" + listaNF[0].data_emissao.ToString("yyMM") + "</AAMM>");
                            // Here the CNPJ is only stripped of punctuation, not cut to 14
                            // characters as in the key.
                            txtXML.Append("<CNPJ>" + listaNF[0].cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                            txtXML.Append("<mod>01</mod>");
                            txtXML.Append("<serie>1</serie>");
                            txtXML.Append("<nNF>" + nota_header.nf_referenciada.ToString() + "</nNF>");
                            txtXML.Append("</refNF>");
                            txtXML.Append("</NFref>");
                        }
                    }

                    // Only the exact uppercase value "R" gives tpImp 1; any other value, including
                    // "r", gives 2. A null layout_danfe throws on Equals.
                    if (empresaLis[0].layout_danfe.Equals("R"))
                        txtXML.Append("<tpImp>" + "1" + "</tpImp>");
                    else
                        txtXML.Append("<tpImp>" + "2" + "</tpImp>");

                    // Emission type is fixed to 1 for every note.
                    txtXML.Append("<tpEmis>1</tpEmis>");
                    // This is the same digit that ends the Id attribute. If the key parts above
                    // change, this tag follows automatically because both use sDigito.
                    txtXML.Append("<cDV>" + sDigito + "</cDV>");
                    // The same company field also decides, in dest, whether the recipient IE is
                    // filled or written empty.
                    txtXML.Append("<tpAmb>" + empresaLis[0].tipo_ambiente_nfe.ToString() + "</tpAmb>");
                    // finNFe also drives two optional blocks: value "2" adds NFref above and value
                    // "1" adds the cobr instalments later.
                    txtXML.Append("<finNFe>" + nota_header.finNFE + "</finNFe>");
                    // procEmi and verProc are fixed texts for every document.
                    txtXML.Append("<procEmi>0</procEmi>");
                    txtXML.Append("<verProc>NFE MODULOS</verProc>");
                    txtXML.Append("</ide>");
                    #endregion dados_nota

                    #region dados_emitente
                    // Emitter data comes entirely from the header row, not from the company row.
                    txtXML.Append("<emit>");
                    // The CNPJ is stripped of dots, dashes and slashes but, unlike the key, not
                    // truncated.
                    txtXML.Append("<CNPJ>" + nota_header.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                    // Free-text names go through TextoXml; codes such as cMun, UF and CEP below
                    // are appended raw.
                    txtXML.Append("<xNome>" + TextoXml(nota_header.nome_razao_emitente) + "</xNome>");
                    txtXML.Append("<xFant>" + TextoXml(nota_header.nome_fantasia_emitente) + "</xFant>");

                    txtXML.Append("<enderEmit>");
                    txtXML.Append("<xLgr>" + TextoXml(nota_header.logradouro_emitente) + "</xLgr>");
                    txtXML.Append("<nro>" + TextoXml(nota_header.numero_emitente) + "</nro>");
                    txtXML.Append("<xBairro>" + TextoXml(nota_header.bairro_emitente) + "</xBairro>");
                    txtXML.Append("<cMun>" + nota_header.ibge_municipio_emitente + "</cMun>");
                    txtXML.Append("<xMun>" + TextoXml(nota_header.nome_cida_emitente) + "</xMun>");
                    txtXML.Append("<UF>" + nota_header.uf_emitente + "</UF>");
                    txtXML.Append("<CEP>" + nota_header.cep_emitente + "</CEP>");
                    // Emitter country is fixed, while the recipient country comes from header
                    // fields.
                    txtXML.Append("<cPais>1058</cPais>");
                    txtXML.Append("<xPais>BRASIL</xPais>");

                    // An empty phone is written as "." so the element is never empty.
                    txtXML.Append("<fone>" + ((nota_header.telefone_emitente.ToString() == String.Empty) ? "." : nota_header.telefone_emitente) + "</fone>");
                    txtXML.Append("</enderEmit>");

                    // An empty state registration is written as "ISENTO".
                    txtXML.Append("<IE>" + ((nota_header.inscr_est_emitente == String.Empty) ? "ISENTO" : nota_header.inscr_est_emitente) + "</IE>");

                    // IEST is written only when iesubtribut is not the empty string.
                    if (nota_header.iesubtribut != string.Empty) 
                        txtXML.Append("<IEST>" + nota_header.iesubtribut + "</IEST>");

                    // An explicit crt on the header wins. Otherwise the company decides: simples
                    // "S" with simples_exced_fat not "S" gives 1; simples_exced_fat "S" gives 2
                    // whatever simples holds; anything else gives 3. Example: simples "S" and
                    // exceeded "S" fails the first test and gives 2; simples "N" and exceeded "N"
                    // gives 3.
                    if (nota_header.crt != null && nota_header.crt != string.Empty)
                        txtXML.Append("<CRT>" + nota_header.crt + "</CRT>");
                    else
                        txtXML.Append("<CRT>" + (((empresaLis[0].simples == "S") && (empresaLis[0].simples_exced_fat != "S")) ? "1" : ((empresaLis[0].simples_exced_fat == "S") ? "2" : "3")) + "</CRT>");

                    txtXML.Append("</emit>");
                    #endregion

                    #region dados_destinatario
                    // Identification precedence: CNPJ if filled, else CPF if filled, else an empty
                    // CNPJ element only when the city is "EXTERIOR"; with none of these no
                    // identifier element is written.
                    txtXML.Append("<dest>");

                    if ((nota_header.cnpj_destinatario != null) && !(nota_header.cnpj_destinatario.Equals(string.Empty)))
                        txtXML.Append("<CNPJ>" + nota_header.cnpj_destinatario + "</CNPJ>");
                    else if ((nota_header.cpf_destinatario != null) && !(nota_header.cpf_destinatario.Equals(string.Empty)))
                        txtXML.Append("<CPF>" + nota_header.cpf_destinatario + "</CPF>");
                    else if (nota_header.nome_cida_destinatario.ToUpper() == "EXTERIOR")
                        txtXML.Append("<CNPJ></CNPJ>");

                    // "Ú" is replaced by "U" before escaping; no other letter is replaced here.
                    txtXML.Append("<xNome>" + TextoXml(nota_header.nome_razao_destinatario.ToString().Replace("Ú", "U")) + "</xNome>");

                    txtXML.Append("<enderDest>");
                    txtXML.Append("<xLgr>" + TextoXml(nota_header.logradouro_destinatario) + "</xLgr>");
                    txtXML.Append("<nro>" + TextoXml(nota_header.numero_destinatario) + "</nro>");

                    // The "EXTERIOR" test upper-cases the city, so any casing matches. It also
                    // replaces xBairro and UF with "EX" here and the carrier UF when the recipient
                    // is the carrier. A null city name throws NullReferenceException.
                    if (nota_header.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                        txtXML.Append("<xBairro>" + TextoXml(nota_header.bairro_destinatario) + "</xBairro>");
                    else
                        txtXML.Append("<xBairro>EX</xBairro>");

                    // cMun is appended as stored for both domestic and "EXTERIOR" recipients.
                    txtXML.Append("<cMun>" + nota_header.ibge_municipio_destinatario + "</cMun>");
                    txtXML.Append("<xMun>" + TextoXml(nota_header.nome_cida_destinatario) + "</xMun>");

                    if (nota_header.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                        txtXML.Append("<UF>" + nota_header.uf_destinatario + "</UF>");
                    else
                        txtXML.Append("<UF>EX</UF>");

                    txtXML.Append("<CEP>" + nota_header.cep_destinatario + "</CEP>");

                    // cPais is taken from cod_pais_emitenmte while xPais comes from
                    // nome_pais_destinatario.
                    txtXML.Append("<cPais>" + nota_header.cod_pais_emitenmte + "</cPais>");
                    txtXML.Append("<xPais>" + TextoXml(nota_header.nome_pais_destinatario) + "</xPais>");

                    // As for the emitter, an empty phone becomes ".".
                    txtXML.Append("<fone>" + ((nota_header.telefone_destinatario.ToString() == String.Empty) ? "." : nota_header.telefone_destinatario) + "</fone>");
                    txtXML.Append("</enderDest>");
                    
                    // With tipo_ambiente_nfe "1" the recipient IE is its value or "ISENTO"; with
                    // any other value an empty IE element is written.
                    if (empresaLis[0].tipo_ambiente_nfe == "1")
                        txtXML.Append("<IE>" + (nota_header.inscr_est_destinatario.ToString() == String.Empty ? "ISENTO" : nota_header.inscr_est_destinatario.ToString()) + "</IE>");
                    else
                        txtXML.Append("<IE></IE>");

                    // ISUF is written only when the SUFRAMA registration is non-null and
                    // non-empty.
                    if (nota_header.inscricao_suframa != null && nota_header.inscricao_suframa != string.Empty)
                        txtXML.Append("<ISUF>" + nota_header.inscricao_suframa + "</ISUF>");

                    txtXML.Append("</dest>");
                    #endregion

                    #region dados_produtos
                    // Lines are fetched by company, number and series of the current header; the
                    // same three-part key, plus the item number, is used for every tax lookup
                    // below.
                    GNFE_NF_Lines itens_notas = new GNFE_NF_Lines();
                    itens_notas.cod_empresa = nota_header.cod_empresa;
                    // numr_nf is converted through its string form, so its text must parse as an
                    // int or FormatException is thrown.
                    itens_notas.numr_nf = int.Parse(nota_header.numr_nf.ToString());
                    itens_notas.numr_serie = nota_header.numr_serie;

                    List<GNFE_NF_Lines> lisItens = GNFE_NF_LinesFacade.Instance.ListGNFE_NF_Lines(itens_notas);

                    // Everything that follows, including totals, transport, saving, counting and
                    // signing, sits inside this test. A header without lines produces no file, and
                    // sArquivoGerado and iArquivosGerados are left as they were.
                    if (lisItens.Count > 0)
                    {
                        // nItem is the 1-based position in the facade result, not the stored item
                        // field; the tax lookups use the stored lisItens[intLoop].item.
                        for (int intLoop = 0; intLoop < lisItens.Count; intLoop++)
                        {
                            txtXML.Append("<det nItem=\"" + (intLoop + 1).ToString() + "\">");
                            txtXML.Append("<prod>");
                            // With an empty cod_produto the description is used instead, cut to 60
                            // characters. Example: a 75-character description keeps its first 60;
                            // a 40-character one is used whole.
                            txtXML.Append("<cProd>" + TextoXml((lisItens[intLoop].cod_produto != String.Empty) ? lisItens[intLoop].cod_produto : ((lisItens[intLoop].dsc_produto.Length <= 60) ? lisItens[intLoop].dsc_produto : lisItens[intLoop].dsc_produto.Substring(0, 60))) + "</cProd>");

                            // A real EAN is written only when the company has envia_cean_xml "S"
                            // and the item's cean is non-empty and non-null; a null cean fails the
                            // second test and falls to the empty element, so it does not throw.
                            if (empresaLis[0].envia_cean_xml == "S")
                            {
                                if ((lisItens[intLoop].cean != String.Empty) && (lisItens[intLoop].cean != null))
                                    txtXML.Append("<cEAN>" + lisItens[intLoop].cean + "</cEAN>");
                                else
                                    txtXML.Append("<cEAN/>");
                            }
                            else
                                txtXML.Append("<cEAN/>");

                            // The description is trimmed and every hyphen becomes a space before
                            // escaping.
                            txtXML.Append("<xProd>" + TextoXml(lisItens[intLoop].dsc_produto.ToString().Trim().Replace("-", " ")) + "</xProd>");

                            // An empty NCM is replaced by "99".
                            txtXML.Append("<NCM>" + ((lisItens[intLoop].cod_ncm != String.Empty) ? lisItens[intLoop].cod_ncm : "99") + "</NCM>");

                            // The CFOP is reused for the indTot lookup and its first character
                            // decides whether the import tax group is written.
                            txtXML.Append("<CFOP>" + lisItens[intLoop].cod_cfop + "</CFOP>");

                            // An empty unit becomes "COM"; uTrib below applies the same rule, so
                            // both units always match.
                            txtXML.Append("<uCom>" + ((lisItens[intLoop].cod_unidade_medida != String.Empty) ? lisItens[intLoop].cod_unidade_medida : "COM") + "</uCom>");

                            // Decimal values are formatted in the current culture and any comma is
                            // then turned into a dot; the formats have no grouping, so the only
                            // comma is the decimal one. Example: 2.5 becomes "2,5000" under a
                            // comma culture and "2.5000" after Replace.
                            txtXML.Append("<qCom>" + lisItens[intLoop].qtde.ToString("0.0000").Replace(",", ".") + "</qCom>");

                            // Above 2 decimal places, the format is "0." followed by that many
                            // zeros; 2 or fewer fall back to 4 places. Example: casas_decimais 6
                            // turns 2.5 into "2.500000"; casas_decimais 2 gives "2.5000".
                            if (empresaLis[0].casas_decimais > 2)
                                txtXML.Append("<vUnCom>" + lisItens[intLoop].vlr_unitario.ToString("0." + new string('0', empresaLis[0].casas_decimais)).Replace(",", ".") + "</vUnCom>");
                            else
                                txtXML.Append("<vUnCom>" + lisItens[intLoop].vlr_unitario.ToString("0.0000").Replace(",", ".") + "</vUnCom>");

                            // vProd uses the stored line total with 2 decimals; it is not
                            // recomputed from quantity and unit price.
                            txtXML.Append("<vProd>" + lisItens[intLoop].total_produto.ToString("0.00").Replace(",", ".") + "</vProd>");
                            // cEANTrib is written empty for every item, whatever the company's
                            // cEAN setting.
                            txtXML.Append("<cEANTrib/>");

                            txtXML.Append("<uTrib>" + ((lisItens[intLoop].cod_unidade_medida != String.Empty) ? lisItens[intLoop].cod_unidade_medida : "COM") + "</uTrib>");

                            // Taxable quantity and unit price repeat the commercial ones with the
                            // same formatting rules.
                            txtXML.Append("<qTrib>" + lisItens[intLoop].qtde.ToString("0.0000").Replace(",", ".") + "</qTrib>");

                            if (empresaLis[0].casas_decimais > 2)
                                txtXML.Append("<vUnTrib>" + lisItens[intLoop].vlr_unitario.ToString("0." + new string('0', empresaLis[0].casas_decimais)).Replace(",", ".") + "</vUnTrib>");
                            else
                                txtXML.Append("<vUnTrib>" + lisItens[intLoop].vlr_unitario.ToString("0.0000").Replace(",", ".") + "</vUnTrib>");

                            // Freight, insurance, discount and other expenses are each written
                            // only when strictly greater than zero; zero or negative values leave
                            // the element out.
                            if (lisItens[intLoop].vFrete > 0)
                                txtXML.Append("<vFrete>" + lisItens[intLoop].vFrete.ToString("0.00").Replace(",", ".") + "</vFrete>");

                            if (lisItens[intLoop].vSeguro > 0)
                                txtXML.Append("<vSeg>" + lisItens[intLoop].vSeguro.ToString("0.00").Replace(",", ".") + "</vSeg>");

                            if (lisItens[intLoop].desconto > 0)
                                txtXML.Append("<vDesc>" + lisItens[intLoop].desconto.ToString("0.00").Replace(",", ".") + "</vDesc>");

                            if (lisItens[intLoop].vDespAcessorias > 0)
                                txtXML.Append("<vOutro>" + lisItens[intLoop].vDespAcessorias.ToString("0.00").Replace(",", ".") + "</vOutro>");

                            // indTot is decided by the item's CFOP row: nao_soma_em_produtos "S"
                            // (any casing) gives 0, otherwise 1.
                            try
                            {
                                CFOP cfop_item = new CFOP();
                                cfop_item.cod_cfop = lisItens[intLoop].cod_cfop;

                                List<CFOP> lisCFOP = CFOPFacade.Instance.ListCFOP(cfop_item);

                                if (lisCFOP.Count > 0)
                                {
                                    // A null flag throws inside the try and ends in the catch,
                                    // which also writes 1.
                                    txtXML.Append("<indTot>" + ((lisCFOP[0].nao_soma_em_produtos.ToUpper().Equals("S")) ? ("0") : ("1")) + "</indTot>");
                                }
                                else
                                {
                                    // A CFOP with no row in the lookup defaults to 1.
                                    txtXML.Append("<indTot>1</indTot>");
                                }
                            }
                            catch
                            {
                                // Any exception during the CFOP lookup or the flag test results in
                                // 1, so indTot is written for every item.
                                txtXML.Append("<indTot>1</indTot>");
                            }

                            // An import declaration is written only when nr_di is non-null,
                            // non-empty and not "0".
                            if (lisItens[intLoop].nr_di != null && lisItens[intLoop].nr_di != string.Empty && lisItens[intLoop].nr_di != "0")
                            {
                                txtXML.Append("<DI>");
                                txtXML.Append("<nDI>" + lisItens[intLoop].nr_di + "</nDI>");
                                // The DI date is converted to text and parsed back with
                                // DateTime.Parse before formatting, so it must be parseable in the
                                // current culture; dDesemb is formatted directly.
                                txtXML.Append("<dDI>" + DateTime.Parse(lisItens[intLoop].data_di.ToString()).ToString("yyyy-MM-dd") + "</dDI>");
                                txtXML.Append("<xLocDesemb>" + TextoXml(lisItens[intLoop].xLocDesemb) + "</xLocDesemb>");
                                txtXML.Append("<UFDesemb>" + lisItens[intLoop].UFDesemb + "</UFDesemb>");
                                txtXML.Append("<dDesemb>" + lisItens[intLoop].dDesemb.ToString("yyyy-MM-dd") + "</dDesemb>");
                                txtXML.Append("<cExportador>" + lisItens[intLoop].cExportador + "</cExportador>");
                                // Exactly one adi is written per DI, taken from the item's own
                                // nAdicao, nSeqAdic and cFabricante.
                                txtXML.Append("<adi>");
                                txtXML.Append("<nAdicao>" + lisItens[intLoop].nAdicao + "</nAdicao>");
                                txtXML.Append("<nSeqAdic>" + lisItens[intLoop].nSeqAdic.ToString() + "</nSeqAdic>");
                                txtXML.Append("<cFabricante>" + lisItens[intLoop].cFabricante + "</cFabricante>");
                                txtXML.Append("</adi>");
                                txtXML.Append("</DI>");
                            }


                            // The fuel group is added when cod_prod_anp is not the empty string;
                            // UFCons is always the emitter's UF.
                            if (lisItens[intLoop].cod_prod_anp != string.Empty)
                            {
                                txtXML.Append("<comb>");
                                txtXML.Append("<cProdANP>" + lisItens[intLoop].cod_prod_anp + "</cProdANP>");
                                txtXML.Append("<UFCons>" + nota_header.uf_emitente + "</UFCons>");
                                txtXML.Append("</comb>");
                            }
                            // Order reference and order item number are written together and only
                            // when xPed is not empty.
                            if (lisItens[intLoop].xPed != string.Empty)
                            {
                                txtXML.Append("<xPed>" + TextoXml(lisItens[intLoop].xPed) + "</xPed>");
                                txtXML.Append("<nItemPed>" + lisItens[intLoop].nItemPed.ToString() + "</nItemPed>");
                            }
                            txtXML.Append("</prod>");

                            #region dadosImpostos
                            // Inside imposto the groups follow this order: vTotTrib, ICMS, IPI,
                            // II, PIS, COFINS, ISSQN.
                            txtXML.Append("<imposto>");
                            ///OBS: Esta tag será obrigatória a partir da TAG D pelo governo: VERCAP:1.0 (novembro 2013).
                            //Neste momento ela será fixa em opcional no lay-out da NF-e até o contribuinte trabalhar em produção e decidir se informa os Tributos Total Incidente.
                            if (nota_header.consumidor_final.ToUpper().Equals("S"))
                               txtXML.Append("<vTotTrib>" + ((lisItens[intLoop].vlr_tot_impostos.ToString() == string.Empty) ? "0.00" : lisItens[intLoop].vlr_tot_impostos.ToString("0.00").Replace(",", ".")) + "</vTotTrib>");
                         

                            // ICMS is fetched per item with the note's company, number and series
                            // plus the stored item number.
                            GNFE_NF_Icms objIcms = new GNFE_NF_Icms();
                            objIcms.cod_empresa = nota_header.cod_empresa;
                            objIcms.numr_nf = int.Parse(nota_header.numr_nf.ToString());
                            objIcms.item = lisItens[intLoop].item;
                            objIcms.numr_serie = nota_header.numr_serie;

                            List<GNFE_NF_Icms> lisIcms = GNFE_NF_IcmsFacade.Instance.ListGNFE_NF_Icms(objIcms);

                            // Without an ICMS row no ICMS element is written for the item. When
                            // several rows exist only the first is read.
                            if (lisIcms.Count > 0)
                            {
                                // The stored cst text selects the group by exact match; a value
                                // not listed in any branch writes no ICMS element at all. Groups
                                // 00 and 10 take the base from base_icms, while 20, 51, 70, Part
                                // and 90/99 take it from vBC.
                                if (lisIcms[0].cst == "00")
                                {
                                    txtXML.Append("<ICMS>");
                                    txtXML.Append("<ICMS00>");
                                    txtXML.Append("<orig>" + lisIcms[0].orig + "</orig>");
                                    txtXML.Append("<CST>" + lisIcms[0].cst.ToString() + "</CST>");
                                    // modBC is fixed to 3 only in group 00; the other groups
                                    // append the stored modBC.
                                    txtXML.Append("<modBC>3</modBC>");
                                    txtXML.Append("<vBC>" + ((lisIcms[0].base_icms.ToString() == string.Empty) ? "0.00" : lisIcms[0].base_icms.ToString("0.00").Replace(",", ".")) + "</vBC>");
                                    txtXML.Append("<pICMS>" + ((lisIcms[0].percentual_icms.ToString() == string.Empty) ? "0.00" : lisIcms[0].percentual_icms.ToString("0.00").Replace(",", ".")) + "</pICMS>");
                                    txtXML.Append("<vICMS>" + lisIcms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    txtXML.Append("</ICMS00>");
                                    txtXML.Append("</ICMS>");
                                }
                                else if (lisIcms[0].cst == "10")
                                {
                                    txtXML.Append("<ICMS>");
                                    txtXML.Append("<ICMS10>");
                                    txtXML.Append("<orig>" + lisIcms[0].orig + "</orig>");
                                    txtXML.Append("<CST>" + lisIcms[0].cst.ToString() + "</CST>");
                                    txtXML.Append("<modBC>" + lisIcms[0].modBC + "</modBC>");
                                    txtXML.Append("<vBC>" + ((lisIcms[0].base_icms.ToString() == string.Empty) ? "0.00" : lisIcms[0].base_icms.ToString("0.00").Replace(",", ".")) + "</vBC>");
                                    txtXML.Append("<pICMS>" + lisIcms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    txtXML.Append("<vICMS>" + lisIcms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    txtXML.Append("<modBCST>" + lisIcms[0].modBCST.ToString() + "</modBCST>");
                                    txtXML.Append("<pMVAST>" + lisIcms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    txtXML.Append("<vBCST>" + ((lisIcms[0].vBCST.ToString() == string.Empty) ? "0.00" : lisIcms[0].vBCST.ToString("0.00").Replace(",", ".")) + "</vBCST>");
                                    txtXML.Append("<pICMSST>" + lisIcms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    txtXML.Append("<vICMSST>" + lisIcms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    txtXML.Append("</ICMS10>");
                                    txtXML.Append("</ICMS>");
                                }
                                else if (lisIcms[0].cst == "20")
                                {
                                    txtXML.Append("<ICMS>");
                                    txtXML.Append("<ICMS20>");
                                    txtXML.Append("<orig>" + lisIcms[0].orig + "</orig>");
                                    txtXML.Append("<CST>" + lisIcms[0].cst.ToString() + "</CST>");
                                    txtXML.Append("<modBC>" + lisIcms[0].modBC + "</modBC>");
                                    txtXML.Append("<pRedBC>" + lisIcms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    txtXML.Append("<vBC>" + ((lisIcms[0].vBC.ToString() == string.Empty) ? "0.00" : lisIcms[0].vBC.ToString("0.00").Replace(",", ".")) + "</vBC>");
                                    txtXML.Append("<pICMS>" + lisIcms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    txtXML.Append("<vICMS>" + lisIcms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    txtXML.Append("</ICMS20>");
                                    txtXML.Append("</ICMS>");
                                }
                                else if (lisIcms[0].cst == "30")
                                {
                                    txtXML.Append("<ICMS>");
                                    txtXML.Append("<ICMS30>");
                                    txtXML.Append("<orig>" + lisIcms[0].orig + "</orig>");
                                    txtXML.Append("<CST>" + lisIcms[0].cst.ToString() + "</CST>");
                                    txtXML.Append("<modBCST>" + lisIcms[0].modBCST.ToString() + "</modBCST>");
                                    txtXML.Append("<pMVAST>" + lisIcms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    txtXML.Append("<pRedBCST>" + lisIcms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    txtXML.Append("<vBCST>" + ((lisIcms[0].vBCST.ToString() == string.Empty) ? "0.00" : lisIcms[0].vBCST.ToString("0.00").Replace(",", ".")) + "</vBCST>");
                                    txtXML.Append("<pICMSST>" + lisIcms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    txtXML.Append("<vICMSST>" + lisIcms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    txtXML.Append("</ICMS30>");
                                    txtXML.Append("</ICMS>");
                                }
                                else if (lisIcms[0].cst == "40" || lisIcms[0].cst == "41" || lisIcms[0].cst == "50")
                                {
                                    txtXML.Append("<ICMS>");
                                    txtXML.Append("<ICMS40>");
                                    txtXML.Append("<orig>" + lisIcms[0].orig + "</orig>");
                                    txtXML.Append("<CST>" + lisIcms[0].cst.ToString() + "</CST>");
                                    txtXML.Append("</ICMS40>");
                                    txtXML.Append("</ICMS>");
                                }
                                else if (lisIcms[0].cst == "51")
                                {
                                    txtXML.Append("<ICMS>");
                                    txtXML.Append("<ICMS51>");
                                    txtXML.Append("<orig>" + lisIcms[0].orig + "</orig>");
                                    txtXML.Append("<CST>" + lisIcms[0].cst.ToString() + "</CST>");
                                    txtXML.Append("<modBC>" + lisIcms[0].modBC.ToString() + "</modBC>");
                                    txtXML.Append("<pRedBC>" + lisIcms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    txtXML.Append("<vBC>" + ((lisIcms[0].vBC.ToString() == string.Empty) ? "0.00" : lisIcms[0].vBC.ToString("0.00").Replace(",", ".")) + "</vBC>");
                                    txtXML.Append("<pICMS>" + lisIcms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    txtXML.Append("<vICMS>" + lisIcms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    txtXML.Append("</ICMS51>");
                                    txtXML.Append("</ICMS>");
                                }
                                else if (lisIcms[0].cst == "60")
                                {
                                    txtXML.Append("<ICMS>");
                                    txtXML.Append("<ICMS60>");
                                    txtXML.Append("<orig>" + lisIcms[0].orig + "</orig>");
                                    txtXML.Append("<CST>" + lisIcms[0].cst.ToString() + "</CST>");

                                    if (lisIcms[0].vBCST > 0)
                                        txtXML.Append("<vBCSTRet>" + lisIcms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");

                                    if (lisIcms[0].vICMSST > 0)
                                        txtXML.Append("<vICMSSTRet>" + lisIcms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");

                                    txtXML.Append("</ICMS60>");
                                    txtXML.Append("</ICMS>");
                                }
                                else if (lisIcms[0].cst == "70")
                                {
                                    txtXML.Append("<ICMS>");
                                    txtXML.Append("<ICMS70>");
                                    txtXML.Append("<orig>" + lisIcms[0].orig + "</orig>");
                                    txtXML.Append("<CST>" + lisIcms[0].cst.ToString() + "</CST>");
                                    txtXML.Append("<modBC>" + lisIcms[0].modBC.ToString() + "</modBC>");
                                    txtXML.Append("<pRedBC>" + lisIcms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    txtXML.Append("<vBC>" + ((lisIcms[0].vBC.ToString() == string.Empty) ? "0.00" : lisIcms[0].vBC.ToString("0.00").Replace(",", ".")) + "</vBC>");
                                    txtXML.Append("<pICMS>" + lisIcms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    txtXML.Append("<vICMS>" + lisIcms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    txtXML.Append("<modBCST>" + lisIcms[0].modBCST.ToString() + "</modBCST>");
                                    txtXML.Append("<pMVAST>" + lisIcms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    txtXML.Append("<pRedBCST>" + lisIcms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    txtXML.Append("<vBCST>" + lisIcms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    txtXML.Append("<pICMSST>" + lisIcms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    txtXML.Append("<vICMSST>" + lisIcms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    txtXML.Append("</ICMS70>");
                                    txtXML.Append("</ICMS>");
                                }
                                else if (lisIcms[0].cst == "Part")
                                {
                                    txtXML.Append("<ICMS>");
                                    txtXML.Append("<ICMSPart>");
                                    txtXML.Append("<orig>" + lisIcms[0].orig + "</orig>");
                                    txtXML.Append("<CST>" + lisIcms[0].cst.ToString() + "</CST>");
                                    txtXML.Append("<modBC>" + lisIcms[0].modBC.ToString() + "</modBC>");
                                    txtXML.Append("<vBC>" + ((lisIcms[0].vBC.ToString() == string.Empty) ? "0.00" : lisIcms[0].vBC.ToString("0.00").Replace(",", ".")) + "</vBC>");
                                    txtXML.Append("<pRedBC>" + lisIcms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    txtXML.Append("<pICMS>" + lisIcms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    txtXML.Append("<vICMS>" + lisIcms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    txtXML.Append("<modBCST>" + lisIcms[0].modBCST.ToString() + "</modBCST>");
                                    txtXML.Append("<pMVAST>" + lisIcms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    txtXML.Append("<pRedBCST>" + lisIcms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    txtXML.Append("<vBCST>" + lisIcms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    txtXML.Append("<pICMSST>" + lisIcms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    txtXML.Append("<vICMSST>" + lisIcms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    txtXML.Append("<pBCOp>" + lisIcms[0].pBCOp.ToString("0.00").Replace(",", ".") + "</pBCOp>");
                                    txtXML.Append("<UFST>" + lisIcms[0].UFST.ToString() + "</UFST>");
                                    txtXML.Append("</ICMSPart>");
                                    txtXML.Append("</ICMS>");
                                }
                                else if (lisIcms[0].cst == "ST")
                                {
                                    txtXML.Append("<ICMS>");
                                    txtXML.Append("<ICMSST>");
                                    txtXML.Append("<orig>" + lisIcms[0].orig + "</orig>");
                                    txtXML.Append("<CST>" + lisIcms[0].cst.ToString() + "</CST>");
                                    txtXML.Append("<vBCSTRet>" + lisIcms[0].vBCSTRet.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                    txtXML.Append("<vICMSSTRet>" + lisIcms[0].vICMSSTRet.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                    txtXML.Append("<vBCSTDest>" + lisIcms[0].vBCSTDest.ToString("0.00").Replace(",", ".") + "</vBCSTDest>");
                                    txtXML.Append("<vICMSSTDest>" + lisIcms[0].vICMSSTDest.ToString("0.00").Replace(",", ".") + "</vICMSSTDest>");
                                    txtXML.Append("</ICMSST>");
                                    txtXML.Append("</ICMS>");
                                }
                                else if (lisIcms[0].cst == "101")
                                {
                                    txtXML.Append("<ICMS>");
                                    txtXML.Append("<ICMSSN101>");
                                    txtXML.Append("<orig>" + lisIcms[0].orig + "</orig>");
                                    txtXML.Append("<CSOSN>" + lisIcms[0].cst + "</CSOSN>");
                                    txtXML.Append("<pCredSN>" + lisIcms[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                    txtXML.Append("<vCredICMSSN>" + lisIcms[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                    txtXML.Append("</ICMSSN101>");
                                    txtXML.Append("</ICMS>");
                                }
                                else if (lisIcms[0].cst == "102" || lisIcms[0].cst == "103" || lisIcms[0].cst == "300" || lisIcms[0].cst == "400")
                                {
                                    txtXML.Append("<ICMS>");
                                    txtXML.Append("<ICMSSN102>");
                                    txtXML.Append("<orig>" + lisIcms[0].orig + "</orig>");
                                    txtXML.Append("<CSOSN>" + lisIcms[0].cst + "</CSOSN>");
                                    txtXML.Append("</ICMSSN102>");
                                    txtXML.Append("</ICMS>");
                                }
                                else if (lisIcms[0].cst == "201")
                                {
                                    txtXML.Append("<ICMS>");
                                    txtXML.Append("<ICMSSN201>");
                                    txtXML.Append("<orig>" + lisIcms[0].orig + "</orig>");
                                    txtXML.Append("<CSOSN>" + lisIcms[0].cst + "</CSOSN>");
                                    txtXML.Append("<modBCST>" + lisIcms[0].modBCST + "</modBCST>");

                                    if (lisIcms[0].pMVAST > 0)
                                        txtXML.Append("<pMVAST>" + lisIcms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");

                                    if (lisIcms[0].pRedBCST > 0)
                                        txtXML.Append("<pRedBCST>" + lisIcms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");

                                    txtXML.Append("<vBCST>" + lisIcms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    txtXML.Append("<pICMSST>" + lisIcms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    txtXML.Append("<vICMSST>" + lisIcms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    txtXML.Append("<pCredSN>" + lisIcms[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                    txtXML.Append("<vCredICMSSN>" + lisIcms[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                    txtXML.Append("</ICMSSN201>");
                                    txtXML.Append("</ICMS>");
                                }
                                else if (lisIcms[0].cst == "202" || lisIcms[0].cst == "203")
                                {
                                    txtXML.Append("<ICMS>");
                                    txtXML.Append("<ICMSSN202>");
                                    txtXML.Append("<orig>" + lisIcms[0].orig + "</orig>");
                                    txtXML.Append("<CSOSN>" + lisIcms[0].cst + "</CSOSN>");
                                    txtXML.Append("<modBCST>" + lisIcms[0].modBCST + "</modBCST>");

                                    if (lisIcms[0].pMVAST > 0)
                                        txtXML.Append("<pMVAST>" + lisIcms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");

                                    if (lisIcms[0].pRedBCST > 0)
                                        txtXML.Append("<pRedBCST>" + lisIcms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");

                                    txtXML.Append("<vBCST>" + lisIcms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    txtXML.Append("<pICMSST>" + lisIcms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    txtXML.Append("<vICMSST>" + lisIcms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    txtXML.Append("</ICMSSN202>");
                                    txtXML.Append("</ICMS>");
                                }
                                else if (lisIcms[0].cst == "500")
                                {
                                    txtXML.Append("<ICMS>");
                                    txtXML.Append("<ICMSSN500>");
                                    txtXML.Append("<orig>" + lisIcms[0].orig + "</orig>");
                                    txtXML.Append("<CSOSN>" + lisIcms[0].cst + "</CSOSN>");
                                    txtXML.Append("<vBCSTRet>" + lisIcms[0].vBCSTRet.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                    txtXML.Append("<vICMSSTRet>" + lisIcms[0].vICMSSTRet.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                    txtXML.Append("</ICMSSN500>");
                                    txtXML.Append("</ICMS>");
                                }
                                else if (lisIcms[0].cst == "900")
                                {
                                    txtXML.Append("<ICMS>");
                                    txtXML.Append("<ICMSSN900>");
                                    txtXML.Append("<orig>" + lisIcms[0].orig + "</orig>");
                                    txtXML.Append("<CSOSN>" + lisIcms[0].cst + "</CSOSN>");
                                    txtXML.Append("<modBC>" + lisIcms[0].modBC.ToString() + "</modBC>");
                                    txtXML.Append("<vBC>" + lisIcms[0].vBC.ToString("0.00").Replace(",", ".") + "</vBC>");
                                    
                                    if (lisIcms[0].pRedBC > 0)
                                        txtXML.Append("<pRedBC>" + lisIcms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");

                                    txtXML.Append("<pICMS>" + lisIcms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    txtXML.Append("<vICMS>" + lisIcms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    txtXML.Append("<modBCST>" + lisIcms[0].modBCST.ToString() + "</modBCST>");

                                    if (lisIcms[0].pMVAST > 0)
                                        txtXML.Append("<pMVAST>" + lisIcms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");

                                    if (lisIcms[0].pRedBCST > 0)
                                        txtXML.Append("<pRedBCST>" + lisIcms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");

                                    txtXML.Append("<vBCST>" + lisIcms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    txtXML.Append("<pICMSST>" + lisIcms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    txtXML.Append("<vICMSST>" + lisIcms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    txtXML.Append("<pCredSN>" + lisIcms[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                    txtXML.Append("<vCredICMSSN>" + lisIcms[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                    txtXML.Append("</ICMSSN900>");
                                    txtXML.Append("</ICMS>");
                                }
                                else if (lisIcms[0].cst == "99" || lisIcms[0].cst == "90")
                                {
                                    txtXML.Append("<ICMS>");
                                    txtXML.Append("<ICMS90>");
                                    txtXML.Append("<orig>" + lisIcms[0].orig + "</orig>");
                                    txtXML.Append("<CST>" + lisIcms[0].cst + "</CST>");
                                    txtXML.Append("<modBC>" + lisIcms[0].modBC + "</modBC>");
                                    txtXML.Append("<vBC>" + ((lisIcms[0].vBC.ToString() == string.Empty) ? "0.00" : lisIcms[0].vBC.ToString("0.00").Replace(",", ".")) + "</vBC>");
                                    txtXML.Append("<pICMS>" + lisIcms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    txtXML.Append("<vICMS>" + lisIcms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    txtXML.Append("</ICMS90>");
                                    txtXML.Append("</ICMS>");
                                }
                            }

                            // IPI is considered only for companies whose industria upper-cases to
                            // "S".
                            if (empresaLis[0].industria.ToUpper() == "S")
                            {
                                GNFE_NF_Ipi objIpi = new GNFE_NF_Ipi();
                                objIpi.cod_empresa = nota_header.cod_empresa;
                                objIpi.numr_nf = int.Parse(nota_header.numr_nf.ToString());
                                objIpi.numr_serie = nota_header.numr_serie;
                                objIpi.item = lisItens[intLoop].item;

                                List<GNFE_NF_Ipi> lisIpi = GNFE_NF_IpiFacade.Instance.ListGNFE_NF_Ipi(objIpi);

                                // With no IPI row the IPI element is left out for that item; only
                                // the first row is read.
                                if (lisIpi.Count > 0)
                                {
                                    // Codes 00, 49, 50 and 99 write IPITrib with values; any other
                                    // stored code writes IPINT with the CST alone. cEnq is fixed
                                    // to 999 in both, and vBC is the item's total_produto rather
                                    // than an IPI field.
                                    if (lisIpi[0].cst == "00" || lisIpi[0].cst == "49" || lisIpi[0].cst == "50" || lisIpi[0].cst == "99")
                                    {
                                        txtXML.Append("<IPI>");
                                        txtXML.Append("<cEnq>999</cEnq>");
                                        txtXML.Append("<IPITrib>");
                                        txtXML.Append("<CST>" + lisIpi[0].cst + "</CST>");
                                        txtXML.Append("<vBC>" + lisItens[intLoop].total_produto.ToString("0.00").Replace(",", ".") + "</vBC>");
                                        // Rate and value go through ToString and double.Parse, so
                                        // the text must parse in the current culture before being
                                        // formatted with 2 decimals.
                                        txtXML.Append("<pIPI>" + double.Parse(lisIpi[0].percentual_ipi.ToString()).ToString("0.00").Replace(",", ".") + "</pIPI>");
                                        txtXML.Append("<vIPI>" + double.Parse(lisIpi[0].vlr_ipi.ToString()).ToString("0.00").Replace(",", ".") + "</vIPI>");
                                        txtXML.Append("</IPITrib>");
                                        txtXML.Append("</IPI>");
                                    }
                                    else
                                    {
                                        txtXML.Append("<IPI>");
                                        txtXML.Append("<cEnq>999</cEnq>");
                                        txtXML.Append("<IPINT>");
                                        txtXML.Append("<CST>" + lisIpi[0].cst + "</CST>");
                                        txtXML.Append("</IPINT>");
                                        txtXML.Append("</IPI>");
                                    }
                                }
                            }

                            // A CFOP starting with "3" or "7" writes the import tax group from the
                            // item's own fields. An empty cod_cfop makes Substring throw.
                            if (lisItens[intLoop].cod_cfop.Substring(0, 1) == "3" || lisItens[intLoop].cod_cfop.Substring(0, 1) == "7")
                            {
                                //Importacao
                                txtXML.Append("<II>");
                                txtXML.Append("<vBC>" + lisItens[intLoop].vlr_bc_II.ToString("0.00").Replace(",", ".") + "</vBC>");
                                txtXML.Append("<vDespAdu>" + lisItens[intLoop].vlr_desp_aduan.ToString("0.00").Replace(",", ".") + "</vDespAdu>");
                                txtXML.Append("<vII>" + lisItens[intLoop].vlr_ii.ToString("0.00").Replace(",", ".") + "</vII>");
                                txtXML.Append("<vIOF>" + lisItens[intLoop].vlr_iof.ToString("0.00").Replace(",", ".") + "</vIOF>");
                                txtXML.Append("</II>");
                            }

                            // PIS uses the same company, number, series and item key as ICMS.
                            GNFE_NF_Pis objPis = new GNFE_NF_Pis();
                            objPis.cod_empresa = nota_header.cod_empresa;
                            objPis.numr_nf = int.Parse(nota_header.numr_nf.ToString());
                            objPis.item = lisItens[intLoop].item;
                            objPis.numr_serie = nota_header.numr_serie;

                            List<GNFE_NF_Pis> lisPis = GNFE_NF_PisFacade.Instance.ListGNFE_NF_Pis(objPis);

                            // PIS is opened for every item and lisPis[0] is read without a count
                            // check, so every item needs a PIS row or ArgumentOutOfRangeException
                            // is thrown. A code not matched by any branch leaves an empty PIS
                            // element.
                            txtXML.Append("<PIS>");

                            if (lisPis[0].cst == "01" || lisPis[0].cst == "02")
                            {
                                txtXML.Append("<PISAliq>");
                                txtXML.Append("<CST>" + lisPis[0].cst + "</CST>");
                                txtXML.Append("<vBC>" + ((lisPis[0].base_pis.ToString() == string.Empty) ? "0.00" : double.Parse(lisPis[0].base_pis.ToString()).ToString("0.00").Replace(",", ".")) + "</vBC>");
                                txtXML.Append("<pPIS>" + double.Parse(lisPis[0].percentual_pis.ToString()).ToString("0.00").Replace(",", ".") + "</pPIS>");
                                txtXML.Append("<vPIS>" + double.Parse(lisPis[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                txtXML.Append("</PISAliq>");
                            }
                            else if (lisPis[0].cst == "03")
                            {
                                // Quantity-based PIS uses the item quantity as qBCProd and writes
                                // the unit rate with 4 decimals.
                                txtXML.Append("<PISQtde>");
                                txtXML.Append("<CST>" + lisPis[0].cst + "</CST>");
                                txtXML.Append("<qBCProd>" + lisItens[intLoop].qtde.ToString("0.0000").Replace(",", ".") + "</qBCProd>");
                                txtXML.Append("<vAliqProd>" + double.Parse(lisPis[0].vAliqProd.ToString()).ToString("0.0000").Replace(",", ".") + "</vAliqProd>");
                                txtXML.Append("<vPIS>" + double.Parse(lisPis[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                txtXML.Append("</PISQtde>");
                            }
                            else if (lisPis[0].cst == "04" || lisPis[0].cst == "06" || lisPis[0].cst == "07" || lisPis[0].cst == "08" || lisPis[0].cst == "09")
                            {
                                txtXML.Append("<PISNT>");
                                txtXML.Append("<CST>" + lisPis[0].cst + "</CST>");
                                txtXML.Append("</PISNT>");
                            }
                            else if (lisPis[0].cst == "99" || lisPis[0].cst == "50")
                            {
                                txtXML.Append("<PISOutr>");
                                txtXML.Append("<CST>" + lisPis[0].cst + "</CST>");
                                txtXML.Append("<vBC>" + double.Parse("0" + lisPis[0].base_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vBC>");
                                txtXML.Append("<pPIS>" + double.Parse("0" + lisPis[0].percentual_pis.ToString()).ToString("0.00").Replace(",", ".") + "</pPIS>");
                                txtXML.Append("<vPIS>" + double.Parse("0" + lisPis[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                txtXML.Append("</PISOutr>");
                            }
                            txtXML.Append("</PIS>");

                            // COFINS uses the same lookup key as PIS.
                            GNFE_NF_Cofins objCo = new GNFE_NF_Cofins();
                            objCo.cod_empresa = nota_header.cod_empresa;
                            objCo.numr_nf = int.Parse(nota_header.numr_nf.ToString());
                            objCo.item = lisItens[intLoop].item;
                            objCo.numr_serie = nota_header.numr_serie;

                            List<GNFE_NF_Cofins> lisCo = GNFE_NF_CofinsFacade.Instance.ListGNFE_NF_Cofins(objCo);

                            // As with PIS, lisCo[0] is read unconditionally and an unmatched code
                            // leaves an empty COFINS element.
                            txtXML.Append("<COFINS>");

                            if (lisCo[0].cst == "01" || lisCo[0].cst == "02")
                            {
                                txtXML.Append("<COFINSAliq>");
                                txtXML.Append("<CST>" + lisCo[0].cst + "</CST>");
                                // Unlike the PIS branch, the COFINS values here are formatted
                                // directly without the double.Parse round trip.
                                txtXML.Append("<vBC>" + ((lisCo[0].base_cofins.ToString() == string.Empty) ? "0.00" : lisCo[0].base_cofins.ToString("0.00").Replace(",", ".")) + "</vBC>");
                                txtXML.Append("<pCOFINS>" + lisCo[0].percentual_cofins.ToString("0.00").Replace(",", ".") + "</pCOFINS>");
                                txtXML.Append("<vCOFINS>" + lisCo[0].vlr_cofins.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                txtXML.Append("</COFINSAliq>");
                            }
                            else if (lisCo[0].cst == "03")
                            {
                                txtXML.Append("<COFINSQtde>");
                                txtXML.Append("<CST>" + lisCo[0].cst + "</CST>");
                                // Quantity-based COFINS mirrors the PIS logic: item quantity as
                                // the base, 4-decimal unit rate.
                                txtXML.Append("<qBCProd>" + lisItens[intLoop].qtde.ToString("0.0000").Replace(",", ".") + "</qBCProd>");
                                txtXML.Append("<vAliqProd>" + double.Parse(lisCo[0].vAliqProd.ToString()).ToString("0.0000").Replace(",", ".") + "</vAliqProd>");
                                txtXML.Append("<vCOFINS>" + double.Parse(lisCo[0].vlr_cofins.ToString()).ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                txtXML.Append("</COFINSQtde>");
                            }
                            else if (lisCo[0].cst == "04" || lisCo[0].cst == "06" || lisCo[0].cst == "07" || lisCo[0].cst == "08" || lisCo[0].cst == "09")
                            {
                                txtXML.Append("<COFINSNT>");
                                txtXML.Append("<CST>" + lisCo[0].cst + "</CST>");
                                txtXML.Append("</COFINSNT>");
                            }
                            else if (lisCo[0].cst == "99" || lisCo[0].cst == "50")
                            {
                                // COFINSOutr formats its fields directly, without the "0" prefix
                                // used for PISOutr.
                                txtXML.Append("<COFINSOutr>");
                                txtXML.Append("<CST>" + lisCo[0].cst + "</CST>");
                                txtXML.Append("<vBC>" + lisCo[0].base_cofins.ToString("0.00").Replace(",", ".") + "</vBC>");
                                txtXML.Append("<pCOFINS>" + lisCo[0].percentual_cofins.ToString("0.00").Replace(",", ".") + "</pCOFINS>");
                                txtXML.Append("<vCOFINS>" + lisCo[0].vlr_cofins.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                txtXML.Append("</COFINSOutr>");
                            }

                            txtXML.Append("</COFINS>");

                            // An item counts as a service when item_servico upper-cases to "S"; a
                            // null value is skipped. A single such item is enough for the note to
                            // get ISSQNtot.
                            if ((lisItens[intLoop].item_servico != null) && (lisItens[intLoop].item_servico.ToUpper() == "S"))
                            {
                                bTemISSQN = true;
                                //Quando o item for do tipo prestacao de servico ou locacao devera ser utilizada a tag ISSQN.
                                txtXML.Append("<ISSQN>");
                                txtXML.Append("<vBC>" + lisItens[intLoop].vBaseISSQN.ToString("0.00").Replace(",", ".") + "</vBC>");
                                txtXML.Append("<vAliq>" + lisItens[intLoop].vAliqISSQN.ToString("0.00").Replace(",", ".") + "</vAliq>");
                                txtXML.Append("<vISSQN>" + lisItens[intLoop].vISSQN.ToString("0.00").Replace(",", ".") + "</vISSQN>");
                                // The ISSQN municipality comes from the item itself, independent
                                // of the note's cMunFG.
                                txtXML.Append("<cMunFG>" + lisItens[intLoop].cMunFG + "</cMunFG>");
                                txtXML.Append("<cListServ>" + lisItens[intLoop].cListServ + "</cListServ>");
                                txtXML.Append("<cSitTrib>" + lisItens[intLoop].cSitTributISSQN + "</cSitTrib>");
                                txtXML.Append("</ISSQN>");
                            }

                            txtXML.Append("</imposto>");

                            #endregion

                            // infAdProd is written only when the item text is not the empty
                            // string.
                            if (lisItens[intLoop].infAdProd != string.Empty)
                                txtXML.Append("<infAdProd>" + TextoXml(lisItens[intLoop].infAdProd) + "</infAdProd>");

                            txtXML.Append("</det>");
                        }

                        // Every total comes from stored header fields; nothing is summed from the
                        // items written above, so the header values decide what is declared.
                        txtXML.Append("<total>");
                        txtXML.Append("<ICMSTot>");
                        txtXML.Append("<vBC>" + ((nota_header.base_calc_icms.ToString() == string.Empty) ? "0.00" : nota_header.base_calc_icms.ToString("0.00").Replace(",", ".")) + "</vBC>");
                        txtXML.Append("<vICMS>" + ((nota_header.vlr_icms.ToString() == string.Empty) ? "0.00" : nota_header.vlr_icms.ToString("0.00").Replace(",", ".")) + "</vICMS>");
                        // VBCST, VST and VII are formatted without the empty-text fallback used
                        // for the neighbouring totals.
                        txtXML.Append("<vBCST>" + nota_header.VBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                        txtXML.Append("<vST>" + nota_header.VST.ToString("0.00").Replace(",", ".") + "</vST>");
                        txtXML.Append("<vProd>" + nota_header.tot_produtos.ToString("0.00").Replace(",", ".") + "</vProd>");
                        txtXML.Append("<vFrete>" + ((nota_header.tot_frete.ToString() == string.Empty) ? "0.00" : nota_header.tot_frete.ToString("0.00").Replace(",", ".")) + "</vFrete>");
                        txtXML.Append("<vSeg>" + ((nota_header.tot_seguro.ToString() == string.Empty) ? "0.00" : nota_header.tot_seguro.ToString("0.00").Replace(",", ".")) + "</vSeg>");
                        txtXML.Append("<vDesc>" + ((nota_header.tot_desconto.ToString() == string.Empty) ? "0.00" : nota_header.tot_desconto.ToString("0.00").Replace(",", ".")) + "</vDesc>");
                        txtXML.Append("<vII>" + nota_header.VII.ToString("0.00").Replace(",", ".") + "</vII>");
                        txtXML.Append("<vIPI>" + ((nota_header.vlr_ipi.ToString() == string.Empty) ? "0.00" : nota_header.vlr_ipi.ToString("0.00").Replace(",", ".")) + "</vIPI>");
                        txtXML.Append("<vPIS>" + ((nota_header.tot_pis.ToString() == string.Empty) ? "0.00" : nota_header.tot_pis.ToString("0.00").Replace(",", ".")) + "</vPIS>");
                        txtXML.Append("<vCOFINS>" + ((nota_header.tot_cofins.ToString() == string.Empty) ? "0.00" : nota_header.tot_cofins.ToString("0.00").Replace(",", ".")) + "</vCOFINS>");
                        txtXML.Append("<vOutro>" + ((nota_header.tot_outros.ToString() == string.Empty) ? "0.00" : nota_header.tot_outros.ToString("0.00").Replace(",", ".")) + "</vOutro>");
                        txtXML.Append("<vNF>" + ((nota_header.tot_nf.ToString() == string.Empty) ? "0.00" : nota_header.tot_nf.ToString("0.00").Replace(",", ".")) + "</vNF>");
                        
                        // The total vTotTrib follows the same consumidor_final "S" rule as the
                        // per-item value.
                        if (nota_header.consumidor_final.ToUpper().Equals("S"))
                            txtXML.Append("<vTotTrib>" + ((nota_header.tot_impostos.ToString() == string.Empty) ? "0.00" : nota_header.tot_impostos.ToString("0.00").Replace(",", ".")) + "</vTotTrib>");

                        txtXML.Append("</ICMSTot>");

                        #region totalizadores ISSQN
                        // ISSQNtot is written when at least one item set bTemISSQN during the
                        // loop; its values also come from header fields.
                        if (bTemISSQN)
                        {
                            txtXML.Append("<ISSQNtot>");
                            txtXML.Append("<vServ>" + nota_header.tot_servicos.ToString("0.00").Replace(",", ".") + "</vServ>");
                            txtXML.Append("<vBC>" + nota_header.bc_servicos.ToString("0.00").Replace(",", ".") + "</vBC>");
                            txtXML.Append("<vISS>" + nota_header.tot_iss.ToString("0.00").Replace(",", ".") + "</vISS>");
                            txtXML.Append("<vPIS>" + nota_header.tot_pis_ss.ToString("0.00").Replace(",", ".") + "</vPIS>");
                            txtXML.Append("<vCOFINS>" + nota_header.tot_cofins_ss.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                            txtXML.Append("</ISSQNtot>");
                        }
                        #endregion

                        txtXML.Append("</total>");

                        // modFrete falls back to "9" when tp_frete has empty text; the carrier
                        // group that follows depends on both the carrier fields and tp_frete.
                        txtXML.Append("<transp>");
                        txtXML.Append("<modFrete>" + ((nota_header.tp_frete.ToString() == string.Empty) ? "9" : nota_header.tp_frete.ToString()) + "</modFrete>");

                        //Transportadora.
                        if ((nota_header.cnpj_transp != string.Empty) && (nota_header.nome_transp != string.Empty))
                        {
                            // Reached when both the carrier CNPJ and name are non-empty, whatever
                            // tp_frete holds; the freight-mode branches below apply only when one
                            // of them is empty.
                            txtXML.Append("<transporta>");
                            txtXML.Append("<CNPJ>" + nota_header.cnpj_transp + "</CNPJ>");
                            txtXML.Append("<xNome>" + TextoXml(nota_header.nome_transp) + "</xNome>");
                            txtXML.Append("<IE>" + ((nota_header.inscr_est_transp == string.Empty) ? "ISENTO" : nota_header.inscr_est_transp) + "</IE>");
                            txtXML.Append("<xEnder>" + TextoXml(nota_header.endereco_transp) + "</xEnder>");
                            txtXML.Append("<UF>" + nota_header.uf_transp + "</UF>");
                            txtXML.Append("</transporta>");
                        }
                        else if (nota_header.tp_frete.ToString() == "0")//Remetente
                        {
                            // Mode "0" without carrier data writes the emitter as carrier, with
                            // its stripped CNPJ, its IE or "ISENTO", street, city and UF.
                            txtXML.Append("<transporta>");
                            txtXML.Append("<CNPJ>" + nota_header.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                            txtXML.Append("<xNome>" + TextoXml(nota_header.nome_razao_emitente) + "</xNome>");
                            txtXML.Append("<IE>" + ((nota_header.inscr_est_emitente == string.Empty) ? "ISENTO" : nota_header.inscr_est_emitente) + "</IE>");
                            txtXML.Append("<xEnder>" + TextoXml(nota_header.logradouro_emitente) + "</xEnder>");
                            txtXML.Append("<xMun>" + TextoXml(nota_header.nome_cida_emitente) + "</xMun>");
                            txtXML.Append("<UF>" + nota_header.uf_emitente + "</UF>");
                            txtXML.Append("</transporta>");
                        }
                        else if (nota_header.tp_frete.ToString() == "1")//Destinatario
                        {
                            // Mode "1" writes the recipient as carrier with the same CNPJ-then-CPF
                            // precedence as dest, but without the empty CNPJ used for "EXTERIOR";
                            // UF becomes "EX" for that city.
                            txtXML.Append("<transporta>");

                            if ((nota_header.cnpj_destinatario != null) && !(nota_header.cnpj_destinatario.Equals(string.Empty)))
                                txtXML.Append("<CNPJ>" + nota_header.cnpj_destinatario + "</CNPJ>");
                            else if ((nota_header.cpf_destinatario != null) && !(nota_header.cpf_destinatario.Equals(string.Empty)))
                                txtXML.Append("<CPF>" + nota_header.cpf_destinatario + "</CPF>");

                            txtXML.Append("<xNome>" + TextoXml(nota_header.nome_razao_destinatario) + "</xNome>");
                            txtXML.Append("<IE>" + ((nota_header.inscr_est_destinatario == string.Empty) ? "ISENTO" : nota_header.inscr_est_destinatario) + "</IE>");
                            txtXML.Append("<xEnder>" + TextoXml(nota_header.logradouro_destinatario) + "</xEnder>");
                            txtXML.Append("<xMun>" + TextoXml(nota_header.nome_cida_destinatario) + "</xMun>");

                            if (nota_header.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                                txtXML.Append("<UF>" + nota_header.uf_destinatario + "</UF>");
                            else
                                txtXML.Append("<UF>EX</UF>");

                            txtXML.Append("</transporta>");
                        }
                        else if (nota_header.tp_frete.ToString() == "2")//Terceiros
                        {
                            // Mode "2" still writes the carrier fields even though one of CNPJ or
                            // name is empty here. Any other mode writes no transporta element.
                            txtXML.Append("<transporta>");
                            txtXML.Append("<CNPJ>" + nota_header.cnpj_transp + "</CNPJ>");
                            txtXML.Append("<xNome>" + TextoXml(nota_header.nome_transp) + "</xNome>");
                            txtXML.Append("<IE>" + ((nota_header.inscr_est_transp == string.Empty) ? "ISENTO" : nota_header.inscr_est_transp) + "</IE>");
                            txtXML.Append("<xEnder>" + TextoXml(nota_header.endereco_transp) + "</xEnder>");
                            txtXML.Append("<UF>" + nota_header.uf_transp + "</UF>");
                            txtXML.Append("</transporta>");
                        }

                        // qVol and nVol both come from qtde_transp; empty species and brand become
                        // ".".
                        txtXML.Append("<vol>");
                        txtXML.Append("<qVol>" + nota_header.qtde_transp.ToString() + "</qVol>");
                        txtXML.Append("<esp>" + TextoXml((nota_header.especie_transp.ToString() == String.Empty) ? "." : nota_header.especie_transp.ToString()) + "</esp>");
                        txtXML.Append("<marca>" + TextoXml((nota_header.marca_transp.ToString() == String.Empty) ? "." : nota_header.marca_transp.ToString()) + "</marca>");
                        txtXML.Append("<nVol>" + nota_header.qtde_transp.ToString() + "</nVol>");
                        // Net and gross weights use 3 decimals with the comma-to-dot replacement.
                        txtXML.Append("<pesoL>" + nota_header.peso_liquido_transp.ToString("0.000").Replace(",", ".") + "</pesoL>");
                        txtXML.Append("<pesoB>" + nota_header.peso_bruto_transp.ToString("0.000").Replace(",", ".") + "</pesoB>");
                        txtXML.Append("</vol>");

                        txtXML.Append("</transp>");
                        #endregion dados_produtos

                        #region dados duplicatas
                        // Instalments are written only for notes whose finNFE is "1".
                        if (nota_header.finNFE == "1")
                        {
                            GNFE_NF_Duplicatas nota_dupl = new GNFE_NF_Duplicatas();
                            nota_dupl.cod_empresa = nota_header.cod_empresa;
                            nota_dupl.numr_nf = int.Parse(nota_header.numr_nf.ToString());
                            nota_dupl.numr_serie = nota_header.numr_serie;

                            // Instalments are fetched by company, number and series through the
                            // duplicatas facade's ListGNFE_NF_Lines; no cobr element is written
                            // when it returns nothing.
                            List<GNFE_NF_Duplicatas> listaDuplicadas = GNFE_NF_DuplicatasFacade.Instance.ListGNFE_NF_Lines(nota_dupl);

                            if (listaDuplicadas.Count > 0)
                            {
                                txtXML.Append("<cobr>");

                                // One dup per returned row, in the facade's order.
                                foreach (GNFE_NF_Duplicatas nota_dupl_x in listaDuplicadas)
                                {
                                    txtXML.Append("<dup>");
                                    txtXML.Append("<nDup>" + nota_dupl_x.numr_dupl + "</nDup>");
                                    // The due date is converted to text and parsed back, so it
                                    // must be parseable in the current culture.
                                    txtXML.Append("<dVenc>" + DateTime.Parse(nota_dupl_x.dt_vencimento.ToString()).ToString("yyyy-MM-dd") + "</dVenc>");
                                    // The value goes through double.Parse of its own text before
                                    // 2-decimal formatting.
                                    txtXML.Append("<vDup>" + ((nota_dupl_x.vlr_dupl.ToString() == string.Empty) ? "0.00" :  double.Parse(nota_dupl_x.vlr_dupl.ToString()).ToString("0.00").Replace(",",".")) + "</vDup>");
                                    
                                    txtXML.Append("</dup>");
                                }

                                txtXML.Append("</cobr>");
                            }
                        }

                        #endregion dados duplicatas

                        #region dados_detalhes
                        // Additional information is written only when the trimmed message is not
                        // empty; each CRLF pair becomes a space, while a lone line feed is kept. A
                        // null message throws on Trim.
                        if (nota_header.msg_complementar.Trim() != string.Empty)
                        {
                            txtXML.Append("<infAdic>");
                            txtXML.Append("<infCpl>" + TextoXml(nota_header.msg_complementar.ToString().Replace("\r\n", " ")) + "</infCpl>");
                            txtXML.Append("</infAdic>");
                        }

                        // The export group needs both the boarding UF and the boarding place to be
                        // non-null and non-empty; both are trimmed.
                        if (((nota_header.uf_embarque != null) && (nota_header.uf_embarque != string.Empty)) && ((nota_header.local_embarque != null) && (nota_header.local_embarque != string.Empty)))
                        {
                            txtXML.Append("<exporta>");
                            txtXML.Append("<UFEmbarq>" + nota_header.uf_embarque.Trim() + "</UFEmbarq>");
                            txtXML.Append("<xLocEmbarq>" + TextoXml(nota_header.local_embarque.Trim()) + "</xLocEmbarq>");
                            txtXML.Append("</exporta>");
                        }

                        // The purchase group is written when the customer order number is filled;
                        // it is trimmed before escaping.
                        if ((nota_header.pedido_compra_cli != null) && (nota_header.pedido_compra_cli != string.Empty))
                        {
                            txtXML.Append("<compra>");
                            txtXML.Append("<xPed>" + TextoXml(nota_header.pedido_compra_cli.Trim()) + "</xPed>");
                            txtXML.Append("</compra>");
                        }
                        #endregion dados_detalhes

                        // Closing tags end the text started with the NFe root; every group above
                        // must already be closed for LoadXml to accept it.
                        txtXML.Append("</infNFe>");
                        txtXML.Append("</NFe>");
                        
                        //*******************NESTA PARTE CRIAR O ARQUIVO XML *************
                        
                        XmlDocument XmlDoc = new XmlDocument();

                        // Free-text fields were escaped with TextoXml as they were appended.
                        string conteudoArquivo = txtXML.ToString();
                        // LoadXml throws XmlException on malformed text. In the send branch that
                        // exception leaves the method unwrapped; in the other branch there is no
                        // try around it either, so it is not wrapped.
                        XmlDoc.LoadXml(conteudoArquivo);

                        // The two branches differ in folder, file suffix, counting, signing and
                        // error wrapping.
                        if (bGerarEnvio)
                        {
                            //Caso a pasta nao exista, cria ela.
                            if (!Directory.Exists(ConfiguracaoApp.vPastaXMLEnvio))
                                Directory.CreateDirectory(ConfiguracaoApp.vPastaXMLEnvio);
                            
                            // Saved as the key plus digit plus ExtXml.Nfe in the configured
                            // folder. This branch neither increments iArquivosGerados nor signs,
                            // and any IO error propagates unchanged.
                            XmlDoc.Save(ConfiguracaoApp.vPastaXMLEnvio + "\\" + conteudo + sDigito + ExtXml.Nfe);
                            
                            //Guarda o caminho do arquivo
                            sArquivoGerado = ConfiguracaoApp.vPastaXMLEnvio + "\\" + conteudo + sDigito + ExtXml.Nfe;
                        }
                        else
                        {
                            // Every failure in this branch, from folder creation to signing, is
                            // rethrown as a new Exception carrying the original message.
                            try
                            {
                                //Caso a pasta nao exista, cria ela.
                                if (!Directory.Exists(sCaminhoGravarXML))
                                    Directory.CreateDirectory(sCaminhoGravarXML);

                                // The file name is the key plus digit followed by "-proc-NFe.xml".
                                XmlDoc.Save(sCaminhoGravarXML + "\\" + conteudo + sDigito + "-proc-NFe.xml");
                                // The counter is increased right after the save and before
                                // signing, so a signing failure still leaves the file counted and
                                // sArquivoGerado set, and then the wrapped exception is thrown.
                                iArquivosGerados++;

                                //Guarda o caminho do arquivo
                                sArquivoGerado = sCaminhoGravarXML + "\\" + conteudo + sDigito + "-proc-NFe.xml";

                                //Assina a NFe
                                SchemaXML.CriarListaIDXML();
                                // AssinarXML receives the path of the file just saved, so the save
                                // has to come first; the error text is passed by ref.
                                Auxiliar aux = new Auxiliar();
                                string MsgErro = String.Empty;
                                // The signing CNPJ comes from the company row (cnpj_emp), not from
                                // the header's emitter CNPJ.
                                aux.AssinarXML(sArquivoGerado, ref MsgErro, empresaLis[0].cnpj_emp);
                            }
                            catch (Exception Ex)
                            {
                                // The new exception keeps only the original message, prefixed with
                                // "Erro ao criar o arquivo: ".
                                throw new Exception("Erro ao criar o arquivo: " + Ex.Message);
                            }
                        }
                    }
                }
            }
        }
    }
}
