/*
 * Builds one electronic invoice (NF-e) XML document for each invoice header that matches the
 * company, the optional number and series, and, in send mode, the unsent flag, then writes each
 * one to disk. For each header it composes the access key and its check digit, then appends ide,
 * emit, dest, optional autXML, one det per line with its product and tax groups, totals,
 * transport, billing and additional groups into a StringBuilder. Items, ICMS, IPI, PIS, COFINS,
 * coupons, duplicates, referenced invoices and CFOP settings are read row by row through facade
 * singletons, keyed by company, invoice number, series and item. The finished string is loaded
 * into an XmlDocument, which is the object saved. In send mode the file goes to the configured
 * send folder; otherwise it goes to the caller's folder, is counted and is then signed in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using ProjetoWeb.business;
using ProjetoWeb.controller;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;

namespace ObdeVo
{
    public partial class GerarXMLEnvioNF
    {
        /// <summary>
        /// Generates and saves the XML for every matching header, one file per invoice. bGerarEnvio
        /// selects both the header filter and the output branch. iArquivosGerados is incremented
        /// only by files written in the non-send branch, and sArquivoGerado is overwritten per
        /// invoice, so after the call it holds the path of the last file written. If no header
        /// matches, neither ref argument is touched. The first company returned by the company
        /// lookup is indexed without a count check throughout, so that company record has to exist.
        /// </summary>
        public void GerarArquivosEnvioNFEIndividual_V3_1(bool bGerarEnvio, DateTime? dInicial, DateTime? dFinal, String sCaminhoGravarXML, int iEmpresa, int? iNumr_NF, ref int iArquivosGerados, ref String sArquivoGerado, String sSerieNF)
        {
            bool bISSQN = false;
            // The header query object doubles as the filter: in send mode only headers whose
            // flag_enviado is "N" are requested, otherwise the flag is left null. The company code
            // is always set.
            GNFE_NF_Header passaParamHeader = new GNFE_NF_Header();
            passaParamHeader.flag_enviado = (bGerarEnvio ? "N" : null);
            passaParamHeader.cod_empresa = iEmpresa;
            // A null invoice number leaves numr_nf unset on the filter, so the query is not
            // narrowed by number.
            if (iNumr_NF != null)
                passaParamHeader.numr_nf = iNumr_NF;
            // Only the empty string skips the series filter; a null sSerieNF passes this test and
            // is assigned as null. The same sSerieNF is reused later when looking up the invoice
            // referenced by a complementary note.
            if (sSerieNF != string.Empty)
                passaParamHeader.numr_serie = sSerieNF;
            Empresa empr = new Empresa();
            empr.cod_emp = iEmpresa;
            // The company row is read once and shared by every invoice in the loop: it supplies
            // tpImp, tpAmb, the CRT fallback, the cEAN policy, the number of unit-price decimals,
            // the industria switch for IPI, the autXML list and the CNPJ used for signing.
            List<Empresa> senderEmpresa = EmpresaFacade.Instance.ListEmpresa(empr);
            List<GNFE_NF_Header> senderl = GNFE_NF_HeaderFacade.Instance.ListGNFE_NF_Header(passaParamHeader);
            // With no matching headers the method ends without writing anything.
            if (senderl.Count > 0)
            {
                foreach (GNFE_NF_Header ent in senderl)
                {
                    // The flag is reset at the start of every invoice because any service item
                    // sets it, and it later decides whether the ISSQNtot group is written for that
                    // invoice only.
                    bISSQN = false;
                    UnitxtTOxmlClass fGeraChaveNFe = new UnitxtTOxmlClass();
                    // The 43-character key body is the first two characters of cod_municio_uf, the
                    // emission date as yyMM, the first 14 characters of the emitter CNPJ after
                    // dots, hyphens and slashes are removed, the literal 55 (the same value
                    // written to mod), the series as 3 digits, the number as 9 digits, a literal 1
                    // and the number again as 8 digits. Example: series 1 and number 123 give
                    // "001", "000000123", "1", "00000123". Series and number must parse as
                    // integers or int.Parse throws.
                    String strChave = ent.cod_municio_uf.Substring(0, 2) + ent.data_emissao.ToString("yyMM") + ent.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "").Substring(0, 14) + "55" + int.Parse(ent.numr_serie.ToString()).ToString("000") + int.Parse(ent.numr_nf.ToString()).ToString("000000000") + "1" + int.Parse(ent.numr_nf.ToString()).ToString("00000000");
                    // The check digit is computed by GerarDigito over the 43 characters built
                    // above. The same strDv is appended to the Id attribute, written as cDV and
                    // used in the output file name, so all three stay consistent.
                    int iDv = fGeraChaveNFe.GerarDigito(strChave);
                    string strDv = iDv.ToString();
                    StringBuilder sbXML = new StringBuilder();
                    sbXML.Append("<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                    // The Id attribute is the prefix NFe followed by the key body and its check
                    // digit, so a well-formed key gives 47 characters in total.
                    sbXML.Append("<infNFe versao=\"3.10\" Id=\"NFe" + strChave + strDv + "\" >");
                    sbXML.Append("<ide>");
                    sbXML.Append("<cUF>" + ent.cod_municio_uf.Substring(0, 2) + "</cUF>");
                    // cNF is the invoice number left-padded with zeros to 8 characters, which
                    // matches the last 8 digits of the key body while the number has at most 8
                    // digits. Example: 123 becomes "00000123".
                    sbXML.Append("<cNF>" + ent.numr_nf.ToString().PadLeft(8, '0') + "</cNF>");
                    // Only the lowercase ç and ã are replaced before the text is handed to
                    // TextoXml; other accented characters are passed on unchanged.
                    sbXML.Append("<natOp>" + TextoXml(ent.natureza_operacao.Replace("ç", "c").Replace("ã", "a")) + "</natOp>");
                    sbXML.Append("<indPag>" + ent.indPag + "</indPag>");
                    sbXML.Append("<mod>55</mod>");
                    sbXML.Append("<serie>" + ent.numr_serie + "</serie>");
                    sbXML.Append("<nNF>" + ent.numr_nf + "</nNF>");
                    // In this custom format the T is copied literally and zzz renders the offset
                    // of the emission DateTime with a sign and colon, for example -03:00, so the
                    // value carries its own time zone.
                    sbXML.Append("<dhEmi>" + ent.data_emissao.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</dhEmi>");
                    // The exit date is optional: DateTime.MinValue means not set and the element
                    // is left out. Any exception raised while reading or formatting the value is
                    // swallowed, which also just drops dhSaiEnt.
                    try
                    {
                        if (ent.data_saida != DateTime.MinValue)
                            sbXML.Append("<dhSaiEnt>" + ent.data_saida.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</dhSaiEnt>");
                    }
                    catch
                    { }
                    sbXML.Append("<tpNF>" + ent.tp_nf + "</tpNF>");
                    sbXML.Append("<idDest>" + ent.idDest + "</idDest>");
                    sbXML.Append("<cMunFG>" + ent.cod_cidade_ibge.ToString() + "</cMunFG>");
                    // The company's layout_danfe decides the print type: "R" gives 1 and any other
                    // value gives 2.
                    sbXML.Append("<tpImp>" + ((senderEmpresa[0].layout_danfe.Equals("R")) ? "1" : "2") + "</tpImp>");
                    sbXML.Append("<tpEmis>1</tpEmis>");
                    sbXML.Append("<cDV>" + strDv + "</cDV>");
                    // The environment code is taken from the company record, not from the header,
                    // so all invoices of one call share it.
                    sbXML.Append("<tpAmb>" + senderEmpresa[0].tipo_ambiente_nfe.ToString() + "</tpAmb>");
                    sbXML.Append("<finNFe>" + ent.finNFE + "</finNFe>");
                    // "S" in either case marks the buyer as final consumer (1). Everything else
                    // is 0. The same flag later controls vTotTrib and the interstate ICMSUFDest
                    // group.
                    sbXML.Append("<indFinal>" + ((ent.consumidor_final.ToUpper().Equals("S")) ? "1" : "0") + "</indFinal>");
                    // indPres, like indPag, idDest and finNFe above, is written exactly as stored
                    // on the header with no validation or default.
                    sbXML.Append("<indPres>" + ent.indPres + "</indPres>");
                    sbXML.Append("<procEmi>0</procEmi>");
                    sbXML.Append("<verProc>NFE MODULOS</verProc>");
                    // Criando indReferenciadas NTFE para o CUPOM
                    if (ent.finNFE.Equals("1"))
                    {
                        // For finNFE "1" every coupon row stored for this company, number and
                        // series becomes its own NFref/refECF entry, in the order the facade
                        // returns them; no rows means no coupon references.
                        GNFE_NF_Cupom entcupom = new GNFE_NF_Cupom();
                        entcupom.cod_empresa = ent.cod_empresa;
                        entcupom.numr_nf = int.Parse(ent.numr_nf.ToString());
                        entcupom.numr_serie = ent.numr_serie;
                        List<GNFE_NF_Cupom> senderGNFE_NF_Cupom = GNFE_NF_CupomFacade.Instance.ListGNFE_NF_Cupom(entcupom);
                        if (senderGNFE_NF_Cupom.Count > 0)
                        {
                            foreach (GNFE_NF_Cupom enti in senderGNFE_NF_Cupom)
                            {
                                sbXML.Append("<NFref>");
                                sbXML.Append("<refECF>");
                                sbXML.Append("<mod>" + enti.mod_doc_fiscal + "</mod>");
                                sbXML.Append("<nECF>" + enti.numr_ecf + "</nECF>");
                                sbXML.Append("<nCOO>" + enti.numr_coo + "</nCOO>");
                                sbXML.Append("</refECF>");
                                sbXML.Append("</NFref>");
                            }
                        }
                    }
                    // Fim Cupom
                    // Nota complementar referenciando a nota de origem
                    if (ent.finNFE.Equals("2"))
                    {
                        // A complementary note (finNFE "2") references one earlier invoice: the
                        // header with number nf_referenciada, series sSerieNF from the caller and
                        // the same company is looked up, and only the first match's chave_acesso
                        // is written. If none is found no NFref is added.
                        GNFE_NF_Header entNfReferenciada = new GNFE_NF_Header();
                        entNfReferenciada.numr_nf = ent.nf_referenciada;
                        entNfReferenciada.numr_serie = sSerieNF;
                        entNfReferenciada.cod_empresa = ent.cod_empresa;
                        List<GNFE_NF_Header> senderNfReferenciada = GNFE_NF_HeaderFacade.Instance.ListGNFE_NF_Header(entNfReferenciada);
                        if (senderNfReferenciada.Count > 0)
                        {
                            sbXML.Append("<NFref>");
                            sbXML.Append("<refNFe>" + senderNfReferenciada[0].chave_acesso + "</refNFe>");
                            sbXML.Append("</NFref>");
                        }
                    }
                    //********************************* DEVOLUÇAO
                    else if (ent.finNFE.Equals("4"))
                    {
                        // For finNFE "4" the chave_acesso_nf_ref field holds keys separated by
                        // commas and each piece becomes one refNFe without trimming. Example:
                        // "K1,K2" gives two NFref groups. An empty field still gives one NFref
                        // with an empty refNFe, because Split returns a single empty piece.
                        string[] ArraynfRefererida = ent.chave_acesso_nf_ref.Split(',');
                        foreach (String strNfRefe in ArraynfRefererida)
                        {
                            sbXML.Append("<NFref>");
                            sbXML.Append("<refNFe>" + strNfRefe + "</refNFe>");
                            sbXML.Append("</NFref>");
                        }
                    }
                    // These lines are read here only to collect the export references that must
                    // sit inside ide; the same query is run again later to build the det groups.
                    GNFE_NF_Lines entUnicaNota = new GNFE_NF_Lines();
                    entUnicaNota.cod_empresa = ent.cod_empresa;
                    entUnicaNota.numr_nf = int.Parse(ent.numr_nf.ToString());
                    entUnicaNota.numr_serie = ent.numr_serie;
                    // Collects the access keys already written so that each export reference
                    // appears once even when several lines share it.
                    List<String> lstExportacaoEntrada = new List<String>();
                    List<GNFE_NF_Lines> senderUnicaNota = GNFE_NF_LinesFacade.Instance.ListGNFE_NF_Lines(entUnicaNota);
                    if (senderUnicaNota.Count > 0)
                    {
                        // A line adds an NFref when its CFOP starts with 7 and its trimmed
                        // exportacao_chave_acesso is neither empty nor "0" and has not been seen
                        // yet. Example: three such lines with keys A, A and B give two NFref
                        // groups, A then B.
                        for (int i = 0; i < senderUnicaNota.Count; i++)
                        {
                            // Verifica se é alguma nota é de entrada do Processo de exportação
                            if (senderUnicaNota[i].cod_cfop.StartsWith("7") && (!string.IsNullOrEmpty(senderUnicaNota[i].exportacao_chave_acesso.Trim()) && senderUnicaNota[i].exportacao_chave_acesso.Trim() != "0" && !lstExportacaoEntrada.Contains(senderUnicaNota[i].exportacao_chave_acesso.Trim())))
                            {
                                sbXML.Append("<NFref>");
                                sbXML.Append("<refNFe>" + senderUnicaNota[i].exportacao_chave_acesso.Trim() + "</refNFe>");
                                sbXML.Append("</NFref>");
                                lstExportacaoEntrada.Add(senderUnicaNota[i].exportacao_chave_acesso.Trim());
                            }
                        }
                    }
                    // ide is closed only after all NFref sources (coupon, complementary, return
                    // and export references) have been appended, because every NFref has to stay
                    // inside ide.
                    sbXML.Append("</ide>");
                    sbXML.Append("<emit>");
                    // The CNPJ is written with dots, hyphens and slashes removed, so a value
                    // shaped NN.NNN.NNN/NNNN-NN becomes 14 digits; unlike the key, it is not cut
                    // to 14 characters.
                    sbXML.Append("<CNPJ>" + ent.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                    sbXML.Append("<xNome>" + TextoXml(ent.nome_razao_emitente) + "</xNome>");
                    sbXML.Append("<xFant>" + TextoXml(ent.nome_fantasia_emitente) + "</xFant>");
                    sbXML.Append("<enderEmit>");
                    sbXML.Append("<xLgr>" + TextoXml(ent.logradouro_emitente) + "</xLgr>");
                    sbXML.Append("<nro>" + TextoXml(ent.numero_emitente) + "</nro>");
                    sbXML.Append("<xBairro>" + TextoXml(ent.bairro_emitente) + "</xBairro>");
                    sbXML.Append("<cMun>" + ent.ibge_municipio_emitente + "</cMun>");
                    sbXML.Append("<xMun>" + TextoXml(ent.nome_cida_emitente) + "</xMun>");
                    sbXML.Append("<UF>" + ent.uf_emitente + "</UF>");
                    sbXML.Append("<CEP>" + ent.cep_emitente + "</CEP>");
                    // Country code and name of the emitter are fixed literals, so the emitter
                    // address is always treated as domestic.
                    sbXML.Append("<cPais>1058</cPais>");
                    sbXML.Append("<xPais>BRASIL</xPais>");
                    // An empty phone is replaced by a single dot so the fone element is never
                    // empty.
                    sbXML.Append("<fone>" + ((ent.telefone_emitente.ToString() != string.Empty) ? ent.telefone_emitente : ".") + "</fone>");
                    sbXML.Append("</enderEmit>");
                    // An empty state registration is written as ISENTO; IEST below is added only
                    // when iesubtribut is not empty.
                    sbXML.Append("<IE>" + ((ent.inscr_est_emitente != string.Empty) ? ent.inscr_est_emitente : "ISENTO") + "</IE>");
                    if (ent.iesubtribut != string.Empty)
                        sbXML.Append("<IEST>" + ent.iesubtribut + "</IEST>");
                    // A CRT stored on the header wins. Otherwise it is derived from the company:
                    // simples "S" without simples_exced_fat "S" gives 1, simples_exced_fat "S"
                    // gives 2 whatever simples is, and everything else gives 3. Example: simples
                    // "S" and exced "S" skip the first test and yield 2.
                    if (ent.crt != null && ent.crt != string.Empty)
                        sbXML.Append("<CRT>" + ent.crt + "</CRT>");
                    else
                        sbXML.Append("<CRT>" + ((senderEmpresa[0].simples == "S") && (senderEmpresa[0].simples_exced_fat != "S") ? "1" : ((senderEmpresa[0].simples_exced_fat == "S" ? "2" : "3"))) + "</CRT>");
                    sbXML.Append("</emit>");
                    sbXML.Append("<dest>");
                    // Recipient identification is chosen in order: CNPJ if filled, else CPF, else,
                    // for a city named EXTERIOR in any case, idEstrangeiro carrying
                    // inscr_est_destinatario. If none applies, no identifier element is written.
                    if (ent.cnpj_destinatario != null && !ent.cnpj_destinatario.Equals(string.Empty))
                        sbXML.Append("<CNPJ>" + ent.cnpj_destinatario + "</CNPJ>");
                    else if (ent.cpf_destinatario != null && !ent.cpf_destinatario.Equals(string.Empty))
                        sbXML.Append("<CPF>" + ent.cpf_destinatario + "</CPF>");
                    else if (ent.nome_cida_destinatario.ToUpper() == "EXTERIOR")// exterior
                        sbXML.Append("<idEstrangeiro>" + ent.inscr_est_destinatario + "</idEstrangeiro>");
                    // Only the uppercase Ú is replaced by U in the recipient name before TextoXml
                    // is applied.
                    sbXML.Append("<xNome>" + TextoXml(ent.nome_razao_destinatario.ToString().Replace("Ú", "U")) + "</xNome>");
                    sbXML.Append("<enderDest>");
                    sbXML.Append("<xLgr>" + TextoXml(ent.logradouro_destinatario) + "</xLgr>");
                    sbXML.Append("<nro>" + TextoXml(ent.numero_destinatario) + "</nro>");
                    // For a foreign recipient, recognised by the city name EXTERIOR compared after
                    // ToUpper, the neighbourhood and UF are both forced to EX; the same test is
                    // repeated for UF and for the recipient IE.
                    if (ent.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                        sbXML.Append("<xBairro>" + TextoXml(ent.bairro_destinatario) + "</xBairro>");
                    else
                        sbXML.Append("<xBairro>EX</xBairro>");
                    sbXML.Append("<cMun>" + ent.ibge_municipio_destinatario + "</cMun>");
                    sbXML.Append("<xMun>" + TextoXml(ent.nome_cida_destinatario) + "</xMun>");
                    if (ent.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                        sbXML.Append("<UF>" + ent.uf_destinatario + "</UF>");
                    else
                        sbXML.Append("<UF>EX</UF>");
                    sbXML.Append("<CEP>" + ent.cep_destinatario + "</CEP>");
                    // The recipient country code is taken from the header field
                    // cod_pais_emitenmte, while the country name comes from
                    // nome_pais_destinatario.
                    sbXML.Append("<cPais>" + ent.cod_pais_emitenmte + "</cPais>");
                    sbXML.Append("<xPais>" + TextoXml(ent.nome_pais_destinatario) + "</xPais>");
                    sbXML.Append("<fone>" + ((ent.telefone_destinatario.ToString() != string.Empty) ? ent.telefone_destinatario : ".") + "</fone>");
                    sbXML.Append("</enderDest>");
                    // indIEDest is copied as stored and also drives two later rules: the recipient
                    // IE here and the interstate ICMSUFDest groups, which need the value 9.
                    sbXML.Append("<indIEDest>" + ent.indIEDest + "</indIEDest>");
                    if (ent.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                    {
                        // The recipient IE element is written only for a domestic recipient whose
                        // indIEDest is 1 or 9 and whose state registration is not empty; in every
                        // other case the element is omitted.
                        if (ent.indIEDest == "1" || ent.indIEDest == "9")
                        {
                            if (ent.inscr_est_destinatario.ToString() != string.Empty)
                                sbXML.Append("<IE>" + ((ent.inscr_est_destinatario.ToString() != string.Empty) ? ent.inscr_est_destinatario.ToString() : "ISENTO") + "</IE>");
                        }
                    }
                    // ISUF is added only when the header carries a non-empty inscricao_suframa.
                    if (ent.inscricao_suframa != null && ent.inscricao_suframa != string.Empty)
                        sbXML.Append("<ISUF>" + ent.inscricao_suframa + "</ISUF>");
                    sbXML.Append("</dest>");

                    // The company's cpf_cnpj_download_xml is a comma-separated list; all of its
                    // entries are written inside a single autXML element.
                    if (!string.IsNullOrEmpty(senderEmpresa[0].cpf_cnpj_download_xml))
                    {
                        sbXML.Append("<autXML>");
                        foreach (string sDownload in senderEmpresa[0].cpf_cnpj_download_xml.Split(','))
                        {
                            // Each entry is classified only by length: exactly 11 characters
                            // become CPF and any other length becomes CNPJ. Example: "12345678901"
                            // is a CPF, while a 14-digit value or an entry with spaces is a CNPJ.
                            if (sDownload.Length == 11)
                                sbXML.Append("<CPF>" + sDownload + "</CPF>");
                            else
                                sbXML.Append("<CNPJ>" + sDownload + "</CNPJ>");
                        }
                        sbXML.Append("</autXML>");
                    }
                    // The lines are queried again with the same company, number and series.
                    // Everything from the det groups through the totals, transport, billing and
                    // the file write is inside this block, so an invoice with no lines produces no
                    // file at all.
                    GNFE_NF_Lines entUnicaNotaProdutos = new GNFE_NF_Lines();
                    entUnicaNotaProdutos.cod_empresa = ent.cod_empresa;
                    entUnicaNotaProdutos.numr_nf = int.Parse(ent.numr_nf.ToString());
                    entUnicaNotaProdutos.numr_serie = ent.numr_serie;
                    List<GNFE_NF_Lines> senderUnicaNotaProdutos = GNFE_NF_LinesFacade.Instance.ListGNFE_NF_Lines(entUnicaNotaProdutos);
                    if (senderUnicaNotaProdutos.Count > 0)
                    {
                        for (int i = 0; i < senderUnicaNotaProdutos.Count; i++)
                        {
                            // nItem is the 1-based position in the returned list, not the stored
                            // item field. Example: the third row gets nItem 3 even if its item
                            // value differs. The tax lookups below use the stored item field.
                            sbXML.Append("<det nItem=\"" + (i + 1).ToString() + "\">");
                            sbXML.Append("<prod>");
                            // cProd falls back to the product description when cod_produto is
                            // empty, cut to its first 60 characters. Example: an 80-character
                            // description keeps only characters 1 to 60.
                            sbXML.Append("<cProd>" + TextoXml((senderUnicaNotaProdutos[i].cod_produto != string.Empty) ? senderUnicaNotaProdutos[i].cod_produto : ((senderUnicaNotaProdutos[i].dsc_produto.Length <= 60) ? senderUnicaNotaProdutos[i].dsc_produto : (senderUnicaNotaProdutos[i].dsc_produto.Substring(0, 60)))) + "</cProd>");
                            // The barcode is sent only when the company's envia_cean_xml is "S"
                            // and the line has a non-empty cean; every other case writes an empty
                            // cEAN element. cEANTrib is always written empty.
                            if (senderEmpresa[0].envia_cean_xml == "S")
                            {
                                if (senderUnicaNotaProdutos[i].cean != string.Empty && senderUnicaNotaProdutos[i].cean != null)
                                    sbXML.Append("<cEAN>" + senderUnicaNotaProdutos[i].cean + "</cEAN>");
                                else
                                    sbXML.Append("<cEAN/>");
                            }
                            else
                            {
                                sbXML.Append("<cEAN/>");
                            }
                            sbXML.Append("<xProd>" + TextoXml(senderUnicaNotaProdutos[i].dsc_produto.ToString().Trim().Replace("-", " ")) + "</xProd>");
                            // An empty NCM is replaced by the literal 99.
                            sbXML.Append("<NCM>" + ((senderUnicaNotaProdutos[i].cod_ncm != string.Empty) ? senderUnicaNotaProdutos[i].cod_ncm : "99") + "</NCM>");
                            // Pegando informações de ICMS para exportação do CEST para ser colocado no produto
                            GNFE_NF_Icms entIcmsProd = new GNFE_NF_Icms();
                            entIcmsProd.cod_empresa = ent.cod_empresa;
                            entIcmsProd.numr_nf = int.Parse(ent.numr_nf.ToString());
                            entIcmsProd.item = senderUnicaNotaProdutos[i].item;
                            entIcmsProd.numr_serie = ent.numr_serie;
                            // The item's ICMS rows are read here because CEST must appear inside
                            // prod, before the tax groups. An item with no ICMS row gets no CEST
                            // and no ICMS group. Only the first row is used.
                            List<GNFE_NF_Icms> senderIcmsCst = GNFE_NF_IcmsFacade.Instance.ListGNFE_NF_Icms(entIcmsProd);
                            // Because && binds tighter than ||, the vICMSST > 0 test applies only
                            // to CST 900; CSTs 10, 30, 60, 70, 90, 201, 202, 203 and 500 write
                            // CEST whatever their ST value.
                            if (senderIcmsCst.Count > 0 && (senderIcmsCst[0].cst == "10" || senderIcmsCst[0].cst == "30" || senderIcmsCst[0].cst == "60" || senderIcmsCst[0].cst=="70" || senderIcmsCst[0].cst == "90" || senderIcmsCst[0].cst == "201" || senderIcmsCst[0].cst == "202" || senderIcmsCst[0].cst == "203" || senderIcmsCst[0].cst == "500" || senderIcmsCst[0].cst=="900" && senderIcmsCst[0].vICMSST>0))
                                sbXML.Append("<CEST>" + senderIcmsCst[0].cest + "</CEST>");
                            sbXML.Append("<CFOP>" + senderUnicaNotaProdutos[i].cod_cfop + "</CFOP>");
                            // An empty unit code falls back to COM, and the same unit and quantity
                            // are written for the taxable pair uTrib and qTrib, so commercial and
                            // taxable units always match.
                            sbXML.Append("<uCom>" + ((senderUnicaNotaProdutos[i].cod_unidade_medida != string.Empty) ? senderUnicaNotaProdutos[i].cod_unidade_medida : "COM") + "</uCom>");
                            // The numeric format uses the current culture and the comma is then
                            // swapped for a dot, so on a comma-decimal culture 2.5 becomes
                            // "2,5000" and then "2.5000". The custom format has no grouping
                            // separator, so only the decimal comma is affected.
                            sbXML.Append("<qCom>" + senderUnicaNotaProdutos[i].qtde.ToString("0.0000").Replace(",", ".") + "</qCom>");
                            // Unit prices get as many decimals as the company's casas_decimais
                            // when that is above 2, and 4 otherwise. Example: casas_decimais 6
                            // formats 12.5 with "0.000000" as "12.500000"; values 0, 1 or 2 all
                            // give "12.5000".
                            if (senderEmpresa[0].casas_decimais > 2)
                            {
                                sbXML.Append("<vUnCom>" + senderUnicaNotaProdutos[i].vlr_unitario.ToString("0." + new string('0', senderEmpresa[0].casas_decimais)).Replace(",", ".") + "</vUnCom>");
                            }
                            else
                            {
                                sbXML.Append("<vUnCom>" + senderUnicaNotaProdutos[i].vlr_unitario.ToString("0.0000").Replace(",", ".") + "</vUnCom>");
                            }
                            // vProd is the stored line total at two decimals; it is not recomputed
                            // from quantity and unit price.
                            sbXML.Append("<vProd>" + senderUnicaNotaProdutos[i].total_produto.ToString("0.00").Replace(",", ".") + "</vProd>");
                            sbXML.Append("<cEANTrib/>");
                            sbXML.Append("<uTrib>" + ((senderUnicaNotaProdutos[i].cod_unidade_medida != string.Empty) ? senderUnicaNotaProdutos[i].cod_unidade_medida : "COM") + "</uTrib>");
                            sbXML.Append("<qTrib>" + senderUnicaNotaProdutos[i].qtde.ToString("0.0000").Replace(",", ".") + "</qTrib>");
                            if (senderEmpresa[0].casas_decimais > 2)
                            {
                                sbXML.Append("<vUnTrib>" + senderUnicaNotaProdutos[i].vlr_unitario.ToString("0." + new string('0', senderEmpresa[0].casas_decimais)).Replace(",", ".") + "</vUnTrib>");
                            }
                            else
                            {
                                sbXML.Append("<vUnTrib>" + senderUnicaNotaProdutos[i].vlr_unitario.ToString("0.0000").Replace(",", ".") + "</vUnTrib>");
                            }
                            // Freight, insurance, discount and other expenses are written per item
                            // only when greater than zero; zero or negative values omit the
                            // element.
                            if (senderUnicaNotaProdutos[i].vFrete > 0)
                                sbXML.Append("<vFrete>" + senderUnicaNotaProdutos[i].vFrete.ToString("0.00").Replace(",", ".") + "</vFrete>");
                            if (senderUnicaNotaProdutos[i].vSeguro > 0)
                                sbXML.Append("<vSeg>" + senderUnicaNotaProdutos[i].vSeguro.ToString("0.00").Replace(",", ".") + "</vSeg>");
                            if (senderUnicaNotaProdutos[i].desconto > 0)
                                sbXML.Append("<vDesc>" + senderUnicaNotaProdutos[i].desconto.ToString("0.00").Replace(",", ".") + "</vDesc>");
                            if (senderUnicaNotaProdutos[i].vDespAcessorias > 0)
                                sbXML.Append("<vOutro>" + senderUnicaNotaProdutos[i].vDespAcessorias.ToString("0.00").Replace(",", ".") + "</vOutro>");
                            // indTot comes from the CFOP table: nao_soma_em_produtos "S" in any
                            // case gives 0 and any other value gives 1. A missing CFOP row or any
                            // exception during the lookup also gives 1.
                            try
                            {
                                CFOP entCfop = new CFOP();
                                entCfop.cod_cfop = senderUnicaNotaProdutos[i].cod_cfop;
                                List<CFOP> senderCfop = CFOPFacade.Instance.ListCFOP(entCfop);
                                if (senderCfop.Count > 0)
                                {
                                    sbXML.Append("<indTot>" + ((senderCfop[0].nao_soma_em_produtos.ToUpper().Equals("S")) ? "0" : "1") + "</indTot>");
                                }
                                else
                                {
                                    sbXML.Append("<indTot>1</indTot>");
                                }
                            }
                            catch
                            {
                                sbXML.Append("<indTot>1</indTot>");
                            }

                            // Verificar se o item tem NUMERO DI da importação
                            if (senderUnicaNotaProdutos[i].nr_di != null && senderUnicaNotaProdutos[i].nr_di != string.Empty && senderUnicaNotaProdutos[i].nr_di != "0")
                            {
                                // The import declaration group is written only when nr_di is set
                                // and not "0"; it always holds exactly one adi entry built from
                                // the same line.
                                sbXML.Append("<DI>");
                                sbXML.Append("<nDI>" + senderUnicaNotaProdutos[i].nr_di + "</nDI>");
                                // data_di is converted to text and parsed back with DateTime.Parse
                                // under the current culture before being formatted as yyyy-MM-dd.
                                sbXML.Append("<dDI>" + DateTime.Parse(senderUnicaNotaProdutos[i].data_di.ToString()).ToString("yyyy-MM-dd") + "</dDI>");
                                // Obrigatório 
                                sbXML.Append("<xLocDesemb>" + TextoXml(senderUnicaNotaProdutos[i].xLocDesemb) + "</xLocDesemb>");
                                sbXML.Append("<UFDesemb>" + senderUnicaNotaProdutos[i].UFDesemb + "</UFDesemb>");
                                sbXML.Append("<dDesemb>" + senderUnicaNotaProdutos[i].dDesemb.ToString("yyyy-MM-dd") + "</dDesemb>");
                                sbXML.Append("<tpViaTransp>" + senderUnicaNotaProdutos[i].tpViaTransp + "</tpViaTransp>");
                                sbXML.Append("<vAFRMM>" + senderUnicaNotaProdutos[i].vAFRMM.ToString("0.00").Replace(",", ".") + "</vAFRMM>");
                                sbXML.Append("<tpIntermedio>" + senderUnicaNotaProdutos[i].tpIntermedio + "</tpIntermedio>");
                                // The acquirer CNPJ and UF are written whenever a DI exists, even
                                // if empty.
                                sbXML.Append("<CNPJ>" + senderUnicaNotaProdutos[i].cnpj_adquirente + "</CNPJ>");
                                sbXML.Append("<UFTerceiro>" + senderUnicaNotaProdutos[i].uf_adquirente + "</UFTerceiro>");
                                sbXML.Append("<cExportador>" + senderUnicaNotaProdutos[i].cExportador + "</cExportador>");
                                sbXML.Append("<adi>");
                                sbXML.Append("<nAdicao>" + senderUnicaNotaProdutos[i].nAdicao + "</nAdicao>");
                                sbXML.Append("<nSeqAdic>" + senderUnicaNotaProdutos[i].nSeqAdic.ToString() + "</nSeqAdic>");
                                sbXML.Append("<cFabricante>" + senderUnicaNotaProdutos[i].cFabricante + "</cFabricante>");
                                sbXML.Append("</adi>");
                                sbXML.Append("</DI>");
                            }
                            // Código ANP 
                            if (senderUnicaNotaProdutos[i].cod_prod_anp != string.Empty)
                            {
                                // The fuel group is written when cod_prod_anp is not empty; the
                                // consumption UF is always the emitter's UF.
                                sbXML.Append("<comb>");
                                sbXML.Append("<cProdANP>" + senderUnicaNotaProdutos[i].cod_prod_anp + "</cProdANP>");
                                sbXML.Append("<UFCons>" + ent.uf_emitente + "</UFCons>");
                                sbXML.Append("</comb>");
                            }
                            // inserindo nr de pedido de venda para amarração da nota emitida
                            if (senderUnicaNotaProdutos[i].xPed != string.Empty)
                            {
                                // The customer order reference and its item number are written
                                // together whenever xPed is not empty.
                                sbXML.Append("<xPed>" + TextoXml(senderUnicaNotaProdutos[i].xPed) + "</xPed>");
                                sbXML.Append("<nItemPed>" + senderUnicaNotaProdutos[i].nItemPed.ToString() + "</nItemPed>");
                            }
                            // Verificando se exite algumas das notas é de exportação da série 7
                            Double dQtdExportacao = senderUnicaNotaProdutos[i].exportacao_quantidade; if (senderUnicaNotaProdutos[i].cod_cfop.Substring(0, 1) == "7" && ((!string.IsNullOrEmpty(senderUnicaNotaProdutos[i].exportacao_drawback.Trim()) && senderUnicaNotaProdutos[i].exportacao_drawback.Trim() != "0") || (!string.IsNullOrEmpty(senderUnicaNotaProdutos[i].exportacao_registro.Trim()) && senderUnicaNotaProdutos[i].exportacao_registro.Trim() != "0") || (!string.IsNullOrEmpty(senderUnicaNotaProdutos[i].exportacao_chave_acesso.Trim()) && senderUnicaNotaProdutos[i].exportacao_chave_acesso.Trim() != "0") || dQtdExportacao > 0))
                            {
                                // detExport is written for a line whose CFOP starts with 7 and
                                // which has at least one of: a drawback number, a registration, an
                                // export key (each not empty and not "0") or a quantity above
                                // zero.
                                sbXML.Append("<detExport>");
                                // nDraw sits directly in detExport; the other three values go into
                                // exportInd below. Example: a line with only a drawback number
                                // gets detExport with nDraw and no exportInd.
                                if (!string.IsNullOrEmpty(senderUnicaNotaProdutos[i].exportacao_drawback.Trim()) && senderUnicaNotaProdutos[i].exportacao_drawback.Trim() != "0")
                                    sbXML.Append("<nDraw>" + senderUnicaNotaProdutos[i].exportacao_drawback + "</nDraw>");
                                if ((!string.IsNullOrEmpty(senderUnicaNotaProdutos[i].exportacao_registro.Trim()) && senderUnicaNotaProdutos[i].exportacao_registro.Trim() != "0") || (!string.IsNullOrEmpty(senderUnicaNotaProdutos[i].exportacao_chave_acesso.Trim()) && senderUnicaNotaProdutos[i].exportacao_chave_acesso.Trim() != "0") || dQtdExportacao > 0)
                                {
                                    // exportInd is opened only if at least one of registration,
                                    // key or quantity is present, using the same tests as the
                                    // outer condition, so it is never written empty.
                                    sbXML.Append("<exportInd>");
                                    if (!string.IsNullOrEmpty(senderUnicaNotaProdutos[i].exportacao_registro.Trim()) && senderUnicaNotaProdutos[i].exportacao_registro.Trim() != "0")
                                        sbXML.Append("<nRE>" + senderUnicaNotaProdutos[i].exportacao_registro + "</nRE>");
                                    if (!string.IsNullOrEmpty(senderUnicaNotaProdutos[i].exportacao_chave_acesso.Trim()) && senderUnicaNotaProdutos[i].exportacao_chave_acesso.Trim() != "0")
                                        sbXML.Append("<chNFe>" + senderUnicaNotaProdutos[i].exportacao_chave_acesso.Trim() + "</chNFe>");
                                    if (dQtdExportacao > 0)
                                        sbXML.Append("<qExport>" + dQtdExportacao.ToString("0.0000").Replace(",", ".") + "</qExport>");
                                    sbXML.Append("</exportInd>");
                                }
                                sbXML.Append("</detExport>");
                            }
                            // prod must close before imposto opens; the CEST read above is why the
                            // item's ICMS rows were fetched inside prod.
                            sbXML.Append("</prod>");
                            sbXML.Append("<imposto>");
                            if (ent.consumidor_final.ToUpper().Equals("S"))
                            {
                                // The approximate tax total per item is written only for
                                // final-consumer invoices, mirroring the indFinal test on the
                                // header.
                                sbXML.Append("<vTotTrib>" + ((senderUnicaNotaProdutos[i].vlr_tot_impostos.ToString() != string.Empty) ? senderUnicaNotaProdutos[i].vlr_tot_impostos.ToString("0.00").Replace(",", ".") : "0.00") + "</vTotTrib>");
                            }
                            // The ICMS group is picked from the cst of the first ICMS row. Codes
                            // up to two digits plus "Part" and "ST" produce CST groups,
                            // three-digit codes produce CSOSN groups, and a code matching no
                            // branch writes no ICMS element at all.
                            if (senderIcmsCst.Count > 0)
                            {
                                // CST 00 writes modBC as the fixed literal 3 and takes its base
                                // from base_icms, whereas the other CST groups read modBC and vBC
                                // from the row.
                                if (senderIcmsCst[0].cst == "00")
                                {
                                    sbXML.Append("<ICMS>");
                                    sbXML.Append("<ICMS00>");
                                    sbXML.Append("<orig>" + senderIcmsCst[0].orig + "</orig>");
                                    sbXML.Append("<CST>" + senderIcmsCst[0].cst.ToString() + "</CST>");
                                    sbXML.Append("<modBC>3</modBC>");
                                    sbXML.Append("<vBC>" + ((senderIcmsCst[0].base_icms.ToString() != string.Empty) ? senderIcmsCst[0].base_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    sbXML.Append("<pICMS>" + ((senderIcmsCst[0].percentual_icms.ToString() != string.Empty) ? senderIcmsCst[0].percentual_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</pICMS>");
                                    sbXML.Append("<vICMS>" + senderIcmsCst[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    sbXML.Append("</ICMS00>");
                                    sbXML.Append("</ICMS>");
                                }
                                else if (senderIcmsCst[0].cst == "10")
                                {
                                    // CST 10 combines the own-ICMS fields with the ST fields;
                                    // every value is written, including zeros.
                                    sbXML.Append("<ICMS>");
                                    sbXML.Append("<ICMS10>");
                                    sbXML.Append("<orig>" + senderIcmsCst[0].orig + "</orig>");
                                    sbXML.Append("<CST>" + senderIcmsCst[0].cst.ToString() + "</CST>");
                                    sbXML.Append("<modBC>" + senderIcmsCst[0].modBC + "</modBC>");
                                    sbXML.Append("<vBC>" + ((senderIcmsCst[0].base_icms.ToString() != string.Empty) ? senderIcmsCst[0].base_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    sbXML.Append("<pICMS>" + senderIcmsCst[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    sbXML.Append("<vICMS>" + senderIcmsCst[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    sbXML.Append("<modBCST>" + senderIcmsCst[0].modBCST.ToString() + "</modBCST>");
                                    sbXML.Append("<pMVAST>" + senderIcmsCst[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    sbXML.Append("<vBCST>" + ((senderIcmsCst[0].vBCST.ToString() != string.Empty) ? senderIcmsCst[0].vBCST.ToString("0.00").Replace(",", ".") : "0.00") + "</vBCST>");
                                    sbXML.Append("<pICMSST>" + senderIcmsCst[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    sbXML.Append("<vICMSST>" + senderIcmsCst[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    sbXML.Append("</ICMS10>");
                                    sbXML.Append("</ICMS>");
                                }
                                else if (senderIcmsCst[0].cst == "20")
                                {
                                    // CST 20 adds the base reduction; desoneration value and
                                    // reason are written as a pair only when vICMSDeson is above
                                    // zero.
                                    sbXML.Append("<ICMS>");
                                    sbXML.Append("<ICMS20>");
                                    sbXML.Append("<orig>" + senderIcmsCst[0].orig + "</orig>");
                                    sbXML.Append("<CST>" + senderIcmsCst[0].cst.ToString() + "</CST>");
                                    sbXML.Append("<modBC>" + senderIcmsCst[0].modBC + "</modBC>");
                                    sbXML.Append("<pRedBC>" + senderIcmsCst[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    sbXML.Append("<vBC>" + ((senderIcmsCst[0].vBC.ToString() != string.Empty) ? senderIcmsCst[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    sbXML.Append("<pICMS>" + senderIcmsCst[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    sbXML.Append("<vICMS>" + senderIcmsCst[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    if (senderIcmsCst[0].vICMSDeson > 0)
                                    {
                                        sbXML.Append("<vICMSDeson>" + senderIcmsCst[0].vICMSDeson.ToString("0.00").Replace(",", ".") + "</vICMSDeson>");
                                        sbXML.Append("<motDesICMS>" + senderIcmsCst[0].motDesICMS + "</motDesICMS>");
                                    }
                                    sbXML.Append("</ICMS20>");
                                    sbXML.Append("</ICMS>");
                                }
                                else if (senderIcmsCst[0].cst == "30")
                                {
                                    // CST 30 has no own-ICMS fields, only ST fields, with the same
                                    // optional desoneration pair as CST 20.
                                    sbXML.Append("<ICMS>");
                                    sbXML.Append("<ICMS30>");
                                    sbXML.Append("<orig>" + senderIcmsCst[0].orig + "</orig>");
                                    sbXML.Append("<CST>" + senderIcmsCst[0].cst.ToString() + "</CST>");
                                    sbXML.Append("<modBCST>" + senderIcmsCst[0].modBCST.ToString() + "</modBCST>");
                                    sbXML.Append("<pMVAST>" + senderIcmsCst[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    sbXML.Append("<pRedBCST>" + senderIcmsCst[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    sbXML.Append("<vBCST>" + ((senderIcmsCst[0].vBCST.ToString() != string.Empty) ? senderIcmsCst[0].vBCST.ToString("0.00").Replace(",", ".") : "0.00") + "</vBCST>");
                                    sbXML.Append("<pICMSST>" + senderIcmsCst[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    sbXML.Append("<vICMSST>" + senderIcmsCst[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    if (senderIcmsCst[0].vICMSDeson > 0)
                                    {
                                        sbXML.Append("<vICMSDeson>" + senderIcmsCst[0].vICMSDeson.ToString("0.00").Replace(",", ".") + "</vICMSDeson>");
                                        sbXML.Append("<motDesICMS>" + senderIcmsCst[0].motDesICMS + "</motDesICMS>");
                                    }
                                    sbXML.Append("</ICMS30>");
                                    sbXML.Append("</ICMS>");
                                }
                                else if (senderIcmsCst[0].cst == "40" || senderIcmsCst[0].cst == "41" || senderIcmsCst[0].cst == "50")
                                {
                                    // CSTs 40, 41 and 50 share the ICMS40 group, with the actual
                                    // code written in CST.
                                    sbXML.Append("<ICMS>");
                                    sbXML.Append("<ICMS40>");
                                    sbXML.Append("<orig>" + senderIcmsCst[0].orig + "</orig>");
                                    sbXML.Append("<CST>" + senderIcmsCst[0].cst.ToString() + "</CST>");
                                    // The desoneration pair is considered only for 40 and 41, and
                                    // only when vICMSDeson is above zero; CST 50 never gets it.
                                    if (senderIcmsCst[0].cst != "50")
                                        if (senderIcmsCst[0].vICMSDeson > 0)
                                        {
                                            sbXML.Append("<vICMSDeson>" + senderIcmsCst[0].vICMSDeson.ToString("0.00").Replace(",", ".") + "</vICMSDeson>");
                                            sbXML.Append("<motDesICMS>" + senderIcmsCst[0].motDesICMS + "</motDesICMS>");
                                        }
                                    sbXML.Append("</ICMS40>");
                                    sbXML.Append("</ICMS>");
                                }
                                else if (senderIcmsCst[0].cst == "51")
                                {
                                    // CST 51 writes the deferral fields vICMSOp, pDif and vICMSDif
                                    // before vICMS, all taken directly from the row.
                                    sbXML.Append("<ICMS>");
                                    sbXML.Append("<ICMS51>");
                                    sbXML.Append("<orig>" + senderIcmsCst[0].orig + "</orig>");
                                    sbXML.Append("<CST>" + senderIcmsCst[0].cst.ToString() + "</CST>");
                                    sbXML.Append("<modBC>" + senderIcmsCst[0].modBC.ToString() + "</modBC>");
                                    sbXML.Append("<pRedBC>" + senderIcmsCst[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    sbXML.Append("<vBC>" + ((senderIcmsCst[0].vBC.ToString() != string.Empty) ? senderIcmsCst[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    sbXML.Append("<pICMS>" + senderIcmsCst[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    sbXML.Append("<vICMSOp>" + senderIcmsCst[0].vICMSOp.ToString("0.00").Replace(",", ".") + "</vICMSOp>");
                                    sbXML.Append("<pDif>" + senderIcmsCst[0].pDif.ToString("0.00").Replace(",", ".") + "</pDif>");
                                    sbXML.Append("<vICMSDif>" + senderIcmsCst[0].vICMSDif.ToString("0.00").Replace(",", ".") + "</vICMSDif>");
                                    sbXML.Append("<vICMS>" + senderIcmsCst[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    sbXML.Append("</ICMS51>");
                                    sbXML.Append("</ICMS>");
                                }
                                else if (senderIcmsCst[0].cst == "60")
                                {
                                    // CST 60 reuses the row's vBCST and vICMSST as the retained
                                    // values, each written only when above zero.
                                    sbXML.Append("<ICMS>");
                                    sbXML.Append("<ICMS60>");
                                    sbXML.Append("<orig>" + senderIcmsCst[0].orig + "</orig>");
                                    sbXML.Append("<CST>" + senderIcmsCst[0].cst.ToString() + "</CST>");
                                    if (senderIcmsCst[0].vBCST > 0)
                                        sbXML.Append("<vBCSTRet>" + senderIcmsCst[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                    if (senderIcmsCst[0].vICMSST > 0)
                                        sbXML.Append("<vICMSSTRet>" + senderIcmsCst[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                    sbXML.Append("</ICMS60>");
                                    sbXML.Append("</ICMS>");
                                }
                                else if (senderIcmsCst[0].cst == "70")
                                {
                                    // CST 70 writes both the own-ICMS base reduction and the ST
                                    // fields, all values including zeros.
                                    sbXML.Append("<ICMS>");
                                    sbXML.Append("<ICMS70>");
                                    sbXML.Append("<orig>" + senderIcmsCst[0].orig + "</orig>");
                                    sbXML.Append("<CST>" + senderIcmsCst[0].cst.ToString() + "</CST>");
                                    sbXML.Append("<modBC>" + senderIcmsCst[0].modBC.ToString() + "</modBC>");
                                    sbXML.Append("<pRedBC>" + senderIcmsCst[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    sbXML.Append("<vBC>" + ((senderIcmsCst[0].vBC.ToString() != string.Empty) ? senderIcmsCst[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    sbXML.Append("<pICMS>" + senderIcmsCst[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    sbXML.Append("<vICMS>" + senderIcmsCst[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    sbXML.Append("<modBCST>" + senderIcmsCst[0].modBCST.ToString() + "</modBCST>");
                                    sbXML.Append("<pMVAST>" + senderIcmsCst[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    sbXML.Append("<pRedBCST>" + senderIcmsCst[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    sbXML.Append("<vBCST>" + senderIcmsCst[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    sbXML.Append("<pICMSST>" + senderIcmsCst[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    sbXML.Append("<vICMSST>" + senderIcmsCst[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    sbXML.Append("</ICMS70>");
                                    sbXML.Append("</ICMS>");
                                }
                                else if (senderIcmsCst[0].cst == "Part")
                                {
                                    // The ICMSPart branch is chosen by the literal cst "Part", and
                                    // that same string is written into the CST element.
                                    sbXML.Append("<ICMS>");
                                    sbXML.Append("<ICMSPart>");
                                    sbXML.Append("<orig>" + senderIcmsCst[0].orig + "</orig>");
                                    sbXML.Append("<CST>" + senderIcmsCst[0].cst.ToString() + "</CST>");
                                    sbXML.Append("<modBC>" + senderIcmsCst[0].modBC.ToString() + "</modBC>");
                                    sbXML.Append("<vBC>" + ((senderIcmsCst[0].vBC.ToString() != string.Empty) ? senderIcmsCst[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    sbXML.Append("<pRedBC>" + senderIcmsCst[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    sbXML.Append("<pICMS>" + senderIcmsCst[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    sbXML.Append("<vICMS>" + senderIcmsCst[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    sbXML.Append("<modBCST>" + senderIcmsCst[0].modBCST.ToString() + "</modBCST>");
                                    sbXML.Append("<pMVAST>" + senderIcmsCst[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    sbXML.Append("<pRedBCST>" + senderIcmsCst[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    sbXML.Append("<vBCST>" + senderIcmsCst[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    sbXML.Append("<pICMSST>" + senderIcmsCst[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    sbXML.Append("<vICMSST>" + senderIcmsCst[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    sbXML.Append("<pBCOp>" + senderIcmsCst[0].pBCOp.ToString("0.00").Replace(",", ".") + "</pBCOp>");
                                    sbXML.Append("<UFST>" + senderIcmsCst[0].UFST.ToString() + "</UFST>");
                                    sbXML.Append("</ICMSPart>");
                                    sbXML.Append("</ICMS>");
                                }
                                else if (senderIcmsCst[0].cst == "ST")
                                {
                                    // The ICMSST branch is chosen by the literal cst "ST" and
                                    // writes the retained and destination ST values from dedicated
                                    // row fields.
                                    sbXML.Append("<ICMS>");
                                    sbXML.Append("<ICMSST>");
                                    sbXML.Append("<orig>" + senderIcmsCst[0].orig + "</orig>");
                                    sbXML.Append("<CST>" + senderIcmsCst[0].cst.ToString() + "</CST>");
                                    sbXML.Append("<vBCSTRet>" + senderIcmsCst[0].vBCSTRet.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                    sbXML.Append("<vICMSSTRet>" + senderIcmsCst[0].vICMSSTRet.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                    sbXML.Append("<vBCSTDest>" + senderIcmsCst[0].vBCSTDest.ToString("0.00").Replace(",", ".") + "</vBCSTDest>");
                                    sbXML.Append("<vICMSSTDest>" + senderIcmsCst[0].vICMSSTDest.ToString("0.00").Replace(",", ".") + "</vICMSSTDest>");
                                    sbXML.Append("</ICMSST>");
                                    sbXML.Append("</ICMS>");
                                }
                                else if (senderIcmsCst[0].cst == "101")
                                {
                                    // Codes 101 and above are written as CSOSN rather than CST.
                                    // 101 carries only the credit percentage and value.
                                    sbXML.Append("<ICMS>");
                                    sbXML.Append("<ICMSSN101>");
                                    sbXML.Append("<orig>" + senderIcmsCst[0].orig + "</orig>");
                                    sbXML.Append("<CSOSN>" + senderIcmsCst[0].cst + "</CSOSN>");
                                    sbXML.Append("<pCredSN>" + senderIcmsCst[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                    sbXML.Append("<vCredICMSSN>" + senderIcmsCst[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                    sbXML.Append("</ICMSSN101>");
                                    sbXML.Append("</ICMS>");
                                }
                                else if (senderIcmsCst[0].cst == "102" || senderIcmsCst[0].cst == "103" || senderIcmsCst[0].cst == "300" || senderIcmsCst[0].cst == "400")
                                {
                                    // CSOSNs 102, 103, 300 and 400 share ICMSSN102 and carry only
                                    // origin and code.
                                    sbXML.Append("<ICMS>");
                                    sbXML.Append("<ICMSSN102>");
                                    sbXML.Append("<orig>" + senderIcmsCst[0].orig + "</orig>");
                                    sbXML.Append("<CSOSN>" + senderIcmsCst[0].cst + "</CSOSN>");
                                    sbXML.Append("</ICMSSN102>");
                                    sbXML.Append("</ICMS>");
                                }
                                else if (senderIcmsCst[0].cst == "201")
                                {
                                    // CSOSN 201 writes ST fields plus the credit pair; pMVAST and
                                    // pRedBCST appear only when above zero.
                                    sbXML.Append("<ICMS>");
                                    sbXML.Append("<ICMSSN201>");
                                    sbXML.Append("<orig>" + senderIcmsCst[0].orig + "</orig>");
                                    sbXML.Append("<CSOSN>" + senderIcmsCst[0].cst + "</CSOSN>");
                                    sbXML.Append("<modBCST>" + senderIcmsCst[0].modBCST + "</modBCST>");
                                    if (senderIcmsCst[0].pMVAST > 0)
                                        sbXML.Append("<pMVAST>" + senderIcmsCst[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    if (senderIcmsCst[0].pRedBCST > 0)
                                        sbXML.Append("<pRedBCST>" + senderIcmsCst[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    sbXML.Append("<vBCST>" + senderIcmsCst[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    sbXML.Append("<pICMSST>" + senderIcmsCst[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    sbXML.Append("<vICMSST>" + senderIcmsCst[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    sbXML.Append("<pCredSN>" + senderIcmsCst[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                    sbXML.Append("<vCredICMSSN>" + senderIcmsCst[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                    sbXML.Append("</ICMSSN201>");
                                    sbXML.Append("</ICMS>");
                                }
                                else if (senderIcmsCst[0].cst == "202" || senderIcmsCst[0].cst == "203")
                                {
                                    // CSOSNs 202 and 203 share ICMSSN202: the same ST fields as
                                    // 201 with the same optional MVA and reduction, but without
                                    // the credit pair.
                                    sbXML.Append("<ICMS>");
                                    sbXML.Append("<ICMSSN202>");
                                    sbXML.Append("<orig>" + senderIcmsCst[0].orig + "</orig>");
                                    sbXML.Append("<CSOSN>" + senderIcmsCst[0].cst + "</CSOSN>");
                                    sbXML.Append("<modBCST>" + senderIcmsCst[0].modBCST + "</modBCST>");
                                    if (senderIcmsCst[0].pMVAST > 0)
                                        sbXML.Append("<pMVAST>" + senderIcmsCst[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    if (senderIcmsCst[0].pRedBCST > 0)
                                        sbXML.Append("<pRedBCST>" + senderIcmsCst[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    sbXML.Append("<vBCST>" + senderIcmsCst[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    sbXML.Append("<pICMSST>" + senderIcmsCst[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    sbXML.Append("<vICMSST>" + senderIcmsCst[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    sbXML.Append("</ICMSSN202>");
                                    sbXML.Append("</ICMS>");
                                }
                                else if (senderIcmsCst[0].cst == "500")
                                {
                                    // CSOSN 500 writes the retained ST base and value from the
                                    // dedicated Ret fields, not from vBCST and vICMSST.
                                    sbXML.Append("<ICMS>");
                                    sbXML.Append("<ICMSSN500>");
                                    sbXML.Append("<orig>" + senderIcmsCst[0].orig + "</orig>");
                                    sbXML.Append("<CSOSN>" + senderIcmsCst[0].cst + "</CSOSN>");
                                    sbXML.Append("<vBCSTRet>" + senderIcmsCst[0].vBCSTRet.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                    sbXML.Append("<vICMSSTRet>" + senderIcmsCst[0].vICMSSTRet.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                    sbXML.Append("</ICMSSN500>");
                                    sbXML.Append("</ICMS>");
                                }
                                else if (senderIcmsCst[0].cst == "900")
                                {
                                    // CSOSN 900 writes the own and ST fields plus the credit pair;
                                    // pRedBC, pMVAST and pRedBCST appear only when above zero.
                                    sbXML.Append("<ICMS>");
                                    sbXML.Append("<ICMSSN900>");
                                    sbXML.Append("<orig>" + senderIcmsCst[0].orig + "</orig>");
                                    sbXML.Append("<CSOSN>" + senderIcmsCst[0].cst + "</CSOSN>");
                                    sbXML.Append("<modBC>" + senderIcmsCst[0].modBC.ToString() + "</modBC>");
                                    sbXML.Append("<vBC>" + senderIcmsCst[0].vBC.ToString("0.00").Replace(",", ".") + "</vBC>");
                                    if (senderIcmsCst[0].pRedBC > 0)
                                        sbXML.Append("<pRedBC>" + senderIcmsCst[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    sbXML.Append("<pICMS>" + senderIcmsCst[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    sbXML.Append("<vICMS>" + senderIcmsCst[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    sbXML.Append("<modBCST>" + senderIcmsCst[0].modBCST.ToString() + "</modBCST>");
                                    if (senderIcmsCst[0].pMVAST > 0)
                                        sbXML.Append("<pMVAST>" + senderIcmsCst[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    if (senderIcmsCst[0].pRedBCST > 0)
                                        sbXML.Append("<pRedBCST>" + senderIcmsCst[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    sbXML.Append("<vBCST>" + senderIcmsCst[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    sbXML.Append("<pICMSST>" + senderIcmsCst[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    sbXML.Append("<vICMSST>" + senderIcmsCst[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    sbXML.Append("<pCredSN>" + senderIcmsCst[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                    sbXML.Append("<vCredICMSSN>" + senderIcmsCst[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                    sbXML.Append("</ICMSSN900>");
                                    sbXML.Append("</ICMS>");
                                }
                                else if (senderIcmsCst[0].cst == "99" || senderIcmsCst[0].cst == "90")
                                {
                                    // CSTs 90 and 99 both produce ICMS90 with only base, rate and
                                    // value; the code is written as stored, so 99 appears inside
                                    // ICMS90.
                                    sbXML.Append("<ICMS>");
                                    sbXML.Append("<ICMS90>");
                                    sbXML.Append("<orig>" + senderIcmsCst[0].orig + "</orig>");
                                    sbXML.Append("<CST>" + senderIcmsCst[0].cst + "</CST>");
                                    sbXML.Append("<modBC>" + senderIcmsCst[0].modBC + "</modBC>");
                                    sbXML.Append("<vBC>" + ((senderIcmsCst[0].vBC.ToString() != string.Empty) ? senderIcmsCst[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    sbXML.Append("<pICMS>" + senderIcmsCst[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    sbXML.Append("<vICMS>" + senderIcmsCst[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    sbXML.Append("</ICMS90>");
                                    sbXML.Append("</ICMS>");
                                }
                            }
                            // IPI is considered only when the company's industria is "S" in any
                            // case; otherwise no IPI group is written for any item.
                            if (senderEmpresa[0].industria.ToUpper() == "S")
                            {
                                GNFE_NF_Ipi entIpiProd = new GNFE_NF_Ipi();
                                entIpiProd.cod_empresa = ent.cod_empresa;
                                entIpiProd.numr_nf = int.Parse(ent.numr_nf.ToString());
                                entIpiProd.numr_serie = ent.numr_serie;
                                entIpiProd.item = senderUnicaNotaProdutos[i].item;
                                List<GNFE_NF_Ipi> senderIpiCst = GNFE_NF_IpiFacade.Instance.ListGNFE_NF_Ipi(entIpiProd);
                                if (senderIpiCst.Count > 0)
                                {
                                    // IPI CSTs 00, 49, 50 and 99 get the taxed group with base,
                                    // rate and value; every other code, when a row exists, gets
                                    // IPINT with only the code. No row means no IPI group.
                                    if (senderIpiCst[0].cst == "00" || senderIpiCst[0].cst == "49" || senderIpiCst[0].cst == "50" || senderIpiCst[0].cst == "99")
                                    {
                                        sbXML.Append("<IPI>");
                                        sbXML.Append("<cEnq>" + senderIpiCst[0].cenq + "</cEnq>");
                                        sbXML.Append("<IPITrib>");
                                        sbXML.Append("<CST>" + senderIpiCst[0].cst + "</CST>");
                                        // Each IPI value is turned into text and parsed back as a
                                        // double under the current culture before formatting.
                                        sbXML.Append("<vBC>" + double.Parse(senderIpiCst[0].base_ipi.ToString()).ToString("0.00").Replace(",", ".") + "</vBC>");
                                        sbXML.Append("<pIPI>" + double.Parse(senderIpiCst[0].percentual_ipi.ToString()).ToString("0.00").Replace(",", ".") + "</pIPI>");
                                        sbXML.Append("<vIPI>" + double.Parse(senderIpiCst[0].vlr_ipi.ToString()).ToString("0.00").Replace(",", ".") + "</vIPI>");
                                        sbXML.Append("</IPITrib>");
                                        sbXML.Append("</IPI>");
                                    }
                                    else
                                    {
                                        sbXML.Append("<IPI>");
                                        sbXML.Append("<cEnq>" + senderIpiCst[0].cenq + "</cEnq>");
                                        sbXML.Append("<IPINT>");
                                        sbXML.Append("<CST>" + senderIpiCst[0].cst + "</CST>");
                                        sbXML.Append("</IPINT>");
                                        sbXML.Append("</IPI>");
                                    }
                                }
                            }
                            // Montando II caso item seja nota de entrada de importação
                            if (senderUnicaNotaProdutos[i].cod_cfop.Substring(0, 1) == "3" || senderUnicaNotaProdutos[i].cod_cfop.Substring(0, 1) == "7")
                            {
                                // The import tax group is written for lines whose CFOP starts with
                                // 3 or 7, using the line's own base, customs expenses, II and IOF
                                // values.
                                sbXML.Append("<II>");
                                sbXML.Append("<vBC>" + senderUnicaNotaProdutos[i].vlr_bc_II.ToString("0.00").Replace(",", ".") + "</vBC>");
                                sbXML.Append("<vDespAdu>" + senderUnicaNotaProdutos[i].vlr_desp_aduan.ToString("0.00").Replace(",", ".") + "</vDespAdu>");
                                sbXML.Append("<vII>" + senderUnicaNotaProdutos[i].vlr_ii.ToString("0.00").Replace(",", ".") + "</vII>");
                                sbXML.Append("<vIOF>" + senderUnicaNotaProdutos[i].vlr_iof.ToString("0.00").Replace(",", ".") + "</vIOF>");
                                sbXML.Append("</II>");
                            }
                            // Pis
                            GNFE_NF_Pis entPisProd = new GNFE_NF_Pis();
                            entPisProd.cod_empresa = ent.cod_empresa;
                            entPisProd.numr_nf = int.Parse(ent.numr_nf.ToString());
                            entPisProd.item = senderUnicaNotaProdutos[i].item;
                            entPisProd.numr_serie = ent.numr_serie;
                            // The first PIS row is read without a count check, so every item must
                            // have a PIS row or the [0] index throws and the invoice fails.
                            List<GNFE_NF_Pis> senderPisCst = GNFE_NF_PisFacade.Instance.ListGNFE_NF_Pis(entPisProd);
                            sbXML.Append("<PIS>");
                            // PIS CSTs 01 and 02 use the rate-based group; base, rate and value
                            // are round-tripped through text and double.Parse.
                            if (senderPisCst[0].cst == "01" || senderPisCst[0].cst == "02")
                            {
                                sbXML.Append("<PISAliq>");
                                sbXML.Append("<CST>" + senderPisCst[0].cst + "</CST>");
                                sbXML.Append("<vBC>" + ((senderPisCst[0].base_pis.ToString() != string.Empty) ? double.Parse(senderPisCst[0].base_pis.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                sbXML.Append("<pPIS>" + double.Parse(senderPisCst[0].percentual_pis.ToString()).ToString("0.00").Replace(",", ".") + "</pPIS>");
                                sbXML.Append("<vPIS>" + double.Parse(senderPisCst[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                sbXML.Append("</PISAliq>");
                            }
                            else if (senderPisCst[0].cst == "03")
                            {
                                sbXML.Append("<PISQtde>");
                                sbXML.Append("<CST>" + senderPisCst[0].cst + "</CST>");
                                // The quantity-based base is the line's own quantity, with the
                                // per-unit rate at four decimals.
                                sbXML.Append("<qBCProd>" + senderUnicaNotaProdutos[i].qtde.ToString("0.0000").Replace(",", ".") + "</qBCProd>");
                                sbXML.Append("<vAliqProd>" + double.Parse(senderPisCst[0].vAliqProd.ToString()).ToString("0.0000").Replace(",", ".") + "</vAliqProd>");
                                sbXML.Append("<vPIS>" + double.Parse(senderPisCst[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                sbXML.Append("</PISQtde>");
                            }
                            else if (senderPisCst[0].cst == "04" || senderPisCst[0].cst == "06" || senderPisCst[0].cst == "07" || senderPisCst[0].cst == "08" || senderPisCst[0].cst == "09")
                            {
                                // CSTs 04 and 06 to 09 write only the code in PISNT; note that 05
                                // is not in this list.
                                sbXML.Append("<PISNT>");
                                sbXML.Append("<CST>" + senderPisCst[0].cst + "</CST>");
                                sbXML.Append("</PISNT>");
                            }
                            else if (senderPisCst[0].cst == "99")
                            {
                                // PIS CST 99 is written with fixed zero base, rate and value,
                                // ignoring whatever the row holds.
                                sbXML.Append("<PISOutr>");
                                sbXML.Append("<CST>99</CST>");
                                sbXML.Append("<vBC>0.00</vBC>");
                                sbXML.Append("<pPIS>0.00</pPIS>");
                                sbXML.Append("<vPIS>0.00</vPIS>");
                                sbXML.Append("</PISOutr>");
                            }
                            else if (senderPisCst[0].cst == "71" || senderPisCst[0].cst == "49" || senderPisCst[0].cst == "50")
                            {
                                // CSTs 71, 49 and 50 use PISOutr with the row's base, rate and
                                // value. Any CST matched by none of the branches leaves PIS with
                                // no child element.
                                sbXML.Append("<PISOutr>");
                                sbXML.Append("<CST>" + senderPisCst[0].cst + "</CST>");
                                sbXML.Append("<vBC>" + ((senderPisCst[0].base_pis.ToString() != string.Empty) ? double.Parse(senderPisCst[0].base_pis.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                sbXML.Append("<pPIS>" + double.Parse(senderPisCst[0].percentual_pis.ToString()).ToString("0.00").Replace(",", ".") + "</pPIS>");
                                sbXML.Append("<vPIS>" + double.Parse(senderPisCst[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                sbXML.Append("</PISOutr>");
                            }
                            sbXML.Append("</PIS>");
                            // Cofins
                            GNFE_NF_Cofins entCofinsProd = new GNFE_NF_Cofins();
                            entCofinsProd.cod_empresa = ent.cod_empresa;
                            entCofinsProd.numr_nf = int.Parse(ent.numr_nf.ToString());
                            entCofinsProd.item = senderUnicaNotaProdutos[i].item;
                            entCofinsProd.numr_serie = ent.numr_serie;
                            // As with PIS, the first COFINS row is indexed without a count check,
                            // so every item needs one.
                            List<GNFE_NF_Cofins> senderCofinsCst = GNFE_NF_CofinsFacade.Instance.ListGNFE_NF_Cofins(entCofinsProd);
                            sbXML.Append("<COFINS>");
                            // COFINS mirrors the PIS branches, except that base, rate and value
                            // here are formatted directly instead of being parsed back from text.
                            if (senderCofinsCst[0].cst == "01" || senderCofinsCst[0].cst == "02")
                            {
                                sbXML.Append("<COFINSAliq>");
                                sbXML.Append("<CST>" + senderCofinsCst[0].cst + "</CST>");
                                sbXML.Append("<vBC>" + ((senderCofinsCst[0].base_cofins.ToString() != string.Empty) ? senderCofinsCst[0].base_cofins.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                sbXML.Append("<pCOFINS>" + senderCofinsCst[0].percentual_cofins.ToString("0.00").Replace(",", ".") + "</pCOFINS>");
                                sbXML.Append("<vCOFINS>" + senderCofinsCst[0].vlr_cofins.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                sbXML.Append("</COFINSAliq>");
                            }
                            else if (senderCofinsCst[0].cst == "03")
                            {
                                sbXML.Append("<COFINSQtde>");
                                sbXML.Append("<CST>" + senderCofinsCst[0].cst + "</CST>");
                                sbXML.Append("<qBCProd>" + senderUnicaNotaProdutos[i].qtde.ToString("0.0000").Replace(",", ".") + "</qBCProd>");
                                sbXML.Append("<vAliqProd>" + double.Parse(senderCofinsCst[0].vAliqProd.ToString()).ToString("0.0000").Replace(",", ".") + "</vAliqProd>");
                                sbXML.Append("<vCOFINS>" + double.Parse(senderCofinsCst[0].vlr_cofins.ToString()).ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                sbXML.Append("</COFINSQtde>");
                            }
                            else if (senderCofinsCst[0].cst == "04" || senderCofinsCst[0].cst == "06" || senderCofinsCst[0].cst == "07" || senderCofinsCst[0].cst == "08" || senderCofinsCst[0].cst == "09")
                            {
                                sbXML.Append("<COFINSNT>");
                                sbXML.Append("<CST>" + senderCofinsCst[0].cst + "</CST>");
                                sbXML.Append("</COFINSNT>");
                            }
                            else if (senderCofinsCst[0].cst == "99")
                            {
                                // COFINS CST 99 is written with fixed zeros in the quantity form
                                // (qBCProd and vAliqProd), whereas PIS 99 uses the base and rate
                                // form.
                                sbXML.Append("<COFINSOutr>");
                                sbXML.Append("<CST>99</CST>");
                                sbXML.Append("<qBCProd>0.0000</qBCProd>");
                                sbXML.Append("<vAliqProd>0.0000</vAliqProd>");
                                sbXML.Append("<vCOFINS>0.00</vCOFINS>");
                                sbXML.Append("</COFINSOutr>");
                            }
                            else if (senderCofinsCst[0].cst == "71" || senderCofinsCst[0].cst == "49" || senderCofinsCst[0].cst == "50")
                            {
                                // CSTs 71, 49 and 50 use COFINSOutr with the row's values; an
                                // unmatched CST leaves COFINS empty, as with PIS.
                                sbXML.Append("<COFINSOutr>");
                                sbXML.Append("<CST>" + senderCofinsCst[0].cst + "</CST>");
                                sbXML.Append("<vBC>" + ((senderCofinsCst[0].base_cofins.ToString() != string.Empty) ? senderCofinsCst[0].base_cofins.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                sbXML.Append("<pCOFINS>" + senderCofinsCst[0].percentual_cofins.ToString("0.00").Replace(",", ".") + "</pCOFINS>");
                                sbXML.Append("<vCOFINS>" + senderCofinsCst[0].vlr_cofins.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                sbXML.Append("</COFINSOutr>");
                            }
                            sbXML.Append("</COFINS>");
                            // A service item (item_servico "S" in any case) adds ISSQN from the
                            // line's own fields and sets bISSQN, which later adds ISSQNtot for the
                            // whole invoice.
                            if (senderUnicaNotaProdutos[i].item_servico != null && senderUnicaNotaProdutos[i].item_servico.ToString().ToUpper() == "S")
                            {
                                bISSQN = true;
                                sbXML.Append("<ISSQN>");
                                sbXML.Append("<vBC>" + senderUnicaNotaProdutos[i].vBaseISSQN.ToString("0.00").Replace(",", ".") + "</vBC>");
                                sbXML.Append("<vAliq>" + senderUnicaNotaProdutos[i].vAliqISSQN.ToString("0.00").Replace(",", ".") + "</vAliq>");
                                sbXML.Append("<vISSQN>" + senderUnicaNotaProdutos[i].vISSQN.ToString("0.00").Replace(",", ".") + "</vISSQN>");
                                sbXML.Append("<cMunFG>" + senderUnicaNotaProdutos[i].cMunFG + "</cMunFG>");
                                sbXML.Append("<cListServ>" + senderUnicaNotaProdutos[i].cListServ + "</cListServ>");
                                sbXML.Append("<cSitTrib>" + senderUnicaNotaProdutos[i].cSitTributISSQN + "</cSitTrib>");
                                sbXML.Append("</ISSQN>");
                            }
                            // The interstate destination group needs all of: a final consumer,
                            // different recipient and emitter UFs and indIEDest 9. Per item it
                            // also needs an ICMS row and a CFOP starting with 6 or 2; values come
                            // from the first ICMS row.
                            if (ent.consumidor_final.ToUpper().Equals("S") && ent.uf_destinatario != ent.uf_emitente && ent.indIEDest == "9")
                            {
                                if (senderIcmsCst.Count > 0 && (senderUnicaNotaProdutos[i].cod_cfop.Substring(0, 1).ToString() == "6" || senderUnicaNotaProdutos[i].cod_cfop.Substring(0, 1).ToString() == "2"))
                                {
                                    sbXML.Append("<ICMSUFDest>");
                                    sbXML.Append("<vBCUFDest>" + senderIcmsCst[0].vBCUFDest.ToString("0.00").Replace(",", ".") + "</vBCUFDest>");
                                    sbXML.Append("<pFCPUFDest>" + senderIcmsCst[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCPUFDest>");
                                    sbXML.Append("<pICMSUFDest>" + senderIcmsCst[0].pICMSUFDest.ToString("0.00").Replace(",", ".") + "</pICMSUFDest>");
                                    sbXML.Append("<pICMSInter>" + senderIcmsCst[0].pICMSInter.ToString("0.00").Replace(",", ".") + "</pICMSInter>");
                                    sbXML.Append("<pICMSInterPart>" + senderIcmsCst[0].pICMSInterPart.ToString("0.00").Replace(",", ".") + "</pICMSInterPart>");
                                    sbXML.Append("<vFCPUFDest>" + senderIcmsCst[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCPUFDest>");
                                    sbXML.Append("<vICMSUFDest>" + senderIcmsCst[0].vICMSUFDest.ToString("0.00").Replace(",", ".") + "</vICMSUFDest>");
                                    sbXML.Append("<vICMSUFRemet>" + senderIcmsCst[0].vICMSUFRemet.ToString("0.00").Replace(",", ".") + "</vICMSUFRemet>");
                                    sbXML.Append("</ICMSUFDest>");
                                }
                            }
                            sbXML.Append("</imposto>");
                            // Additional product information is written after imposto and before
                            // det closes, whenever infAdProd is not empty.
                            if (senderUnicaNotaProdutos[i].infAdProd != string.Empty)
                                sbXML.Append("<infAdProd>" + TextoXml(senderUnicaNotaProdutos[i].infAdProd) + "</infAdProd>");
                            sbXML.Append("</det>");
                        }
                        // Invoice totals are taken from the header fields, not summed from the
                        // lines written above, so they must already agree with the item values.
                        sbXML.Append("<total>");
                        sbXML.Append("<ICMSTot>");
                        sbXML.Append("<vBC>" + ((ent.base_calc_icms.ToString() != string.Empty) ? ent.base_calc_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                        sbXML.Append("<vICMS>" + ((ent.vlr_icms.ToString() != string.Empty) ? ent.vlr_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vICMS>");
                        sbXML.Append("<vICMSDeson>" + ((ent.vICMSDeson > 0) ? ent.vICMSDeson.ToString("0.00").Replace(",", ".") : "0.00") + "</vICMSDeson>");
                        // The three interstate totals use the same header conditions as the
                        // per-item group, but only need any line whose CFOP starts with 6 or 2;
                        // they do not check for ICMS rows.
                        if (ent.consumidor_final.ToUpper().Equals("S") && ent.uf_destinatario != ent.uf_emitente && ent.indIEDest == "9")
                        {
                            if (senderUnicaNotaProdutos.Where(c => c.cod_cfop.Substring(0, 1).ToString() == "6").Count() > 0 || senderUnicaNotaProdutos.Where(c => c.cod_cfop.Substring(0, 1).ToString() == "2").Count() > 0)
                            {
                                sbXML.Append("<vFCPUFDest>" + ent.vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCPUFDest>");
                                sbXML.Append("<vICMSUFDest>" + ent.vICMSUFDest.ToString("0.00").Replace(",", ".") + "</vICMSUFDest>");
                                sbXML.Append("<vICMSUFRemet>" + ent.vICMSUFRemet.ToString("0.00").Replace(",", ".") + "</vICMSUFRemet>");
                            }
                        }

                        // ST base, ST value, products and II totals are formatted without any
                        // fallback; the other totals go through the same two-decimal formatting.
                        sbXML.Append("<vBCST>" + ent.VBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                        sbXML.Append("<vST>" + ent.VST.ToString("0.00").Replace(",", ".") + "</vST>");
                        sbXML.Append("<vProd>" + ent.tot_produtos.ToString("0.00").Replace(",", ".") + "</vProd>");
                        sbXML.Append("<vFrete>" + ((ent.tot_frete.ToString() != string.Empty) ? ent.tot_frete.ToString("0.00").Replace(",", ".") : "0.00") + "</vFrete>");
                        sbXML.Append("<vSeg>" + ((ent.tot_seguro.ToString() != string.Empty) ? ent.tot_seguro.ToString("0.00").Replace(",", ".") : "0.00") + "</vSeg>");
                        sbXML.Append("<vDesc>" + ((ent.tot_desconto.ToString() != string.Empty) ? ent.tot_desconto.ToString("0.00").Replace(",", ".") : "0.00") + "</vDesc>");
                        sbXML.Append("<vII>" + ent.VII.ToString("0.00").Replace(",", ".") + "</vII>");
                        sbXML.Append("<vIPI>" + ((ent.vlr_ipi.ToString() != string.Empty) ? ent.vlr_ipi.ToString("0.00").Replace(",", ".") : "0.00") + "</vIPI>");
                        sbXML.Append("<vPIS>" + ((ent.tot_pis.ToString() != string.Empty) ? ent.tot_pis.ToString("0.00").Replace(",", ".") : "0.00") + "</vPIS>");
                        sbXML.Append("<vCOFINS>" + ((ent.tot_cofins.ToString() != string.Empty) ? ent.tot_cofins.ToString("0.00").Replace(",", ".") : "0.00") + "</vCOFINS>");
                        sbXML.Append("<vOutro>" + ((ent.tot_outros.ToString() != string.Empty) ? ent.tot_outros.ToString("0.00").Replace(",", ".") : "0.00") + "</vOutro>");
                        sbXML.Append("<vNF>" + ((ent.tot_nf.ToString() != string.Empty) ? ent.tot_nf.ToString("0.00").Replace(",", ".") : "0.00") + "</vNF>");
                        // The invoice-level vTotTrib follows the same final-consumer rule as the
                        // per-item value and is taken from tot_impostos.
                        if (ent.consumidor_final.ToUpper().Equals("S"))
                        {
                            sbXML.Append("<vTotTrib>" + ((ent.tot_impostos.ToString() != string.Empty) ? ent.tot_impostos.ToString("0.00").Replace(",", ".") : "0.00") + "</vTotTrib>");
                        }
                        sbXML.Append("</ICMSTot>");
                        // ISSQNtot is added only when at least one line of this invoice was a
                        // service item; its values come from the header's service totals.
                        if (bISSQN == true)
                        {
                            sbXML.Append("<ISSQNtot>");
                            sbXML.Append("<vServ>" + ent.tot_servicos.ToString("0.00").Replace(",", ".") + "</vServ>");
                            sbXML.Append("<vBC>" + ent.bc_servicos.ToString("0.00").Replace(",", ".") + "</vBC>");
                            sbXML.Append("<vISS>" + ent.tot_iss.ToString("0.00").Replace(",", ".") + "</vISS>");
                            sbXML.Append("<vPIS>" + ent.tot_pis_ss.ToString("0.00").Replace(",", ".") + "</vPIS>");
                            sbXML.Append("<vCOFINS>" + ent.tot_cofins_ss.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                            sbXML.Append("</ISSQNtot>");
                        }
                        sbXML.Append("</total>");
                        sbXML.Append("<transp>");
                        // An empty freight mode is written as 9; otherwise the stored value is
                        // used as is.
                        sbXML.Append("<modFrete>" + ((ent.tp_frete.ToString() != string.Empty) ? ent.tp_frete.ToString() : "9") + "</modFrete>");
                        // A carrier with both CNPJ and name filled is always written, whatever the
                        // freight mode. Only without it is the transporta group derived from
                        // tp_frete, and codes other than 0, 1 and 2 get no transporta.
                        if (ent.cnpj_transp != string.Empty && ent.nome_transp != string.Empty)
                        {
                            sbXML.Append("<transporta>");
                            sbXML.Append("<CNPJ>" + ent.cnpj_transp + "</CNPJ>");
                            sbXML.Append("<xNome>" + TextoXml(ent.nome_transp) + "</xNome>");
                            sbXML.Append("<IE>" + ((ent.inscr_est_transp != string.Empty) ? ent.inscr_est_transp : "ISENTO") + "</IE>");
                            sbXML.Append("<xEnder>" + TextoXml(ent.endereco_transp) + "</xEnder>");
                            sbXML.Append("<xMun>" + TextoXml(ent.municipio_transp) + "</xMun>");
                            sbXML.Append("<UF>" + ent.uf_transp + "</UF>");
                            sbXML.Append("</transporta>");
                        }
                        // FRETE POR CONTA DO EMITENTE
                        else if (ent.tp_frete.ToString() == "0")
                        {
                            // Freight mode 0 repeats the emitter's data as carrier, with the CNPJ
                            // stripped of punctuation as in emit.
                            sbXML.Append("<transporta>");
                            sbXML.Append("<CNPJ>" + ent.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                            sbXML.Append("<xNome>" + TextoXml(ent.nome_razao_emitente) + "</xNome>");
                            sbXML.Append("<IE>" + ((ent.inscr_est_emitente != string.Empty) ? ent.inscr_est_emitente : "ISENTO") + "</IE>");
                            sbXML.Append("<xEnder>" + TextoXml(ent.logradouro_emitente) + "</xEnder>");
                            sbXML.Append("<xMun>" + TextoXml(ent.nome_cida_emitente) + "</xMun>");
                            sbXML.Append("<UF>" + ent.uf_emitente + "</UF>");
                            sbXML.Append("</transporta>");
                        }
                        // FRETE POR CONTA DO DESTINATÁRIO
                        else if (ent.tp_frete.ToString() == "1")
                        {
                            // Freight mode 1 repeats the recipient as carrier, choosing CNPJ over
                            // CPF and writing EX as UF for a foreign recipient. If both are empty,
                            // no identifier is written.
                            sbXML.Append("<transporta>");
                            if (ent.cnpj_destinatario != null && !ent.cnpj_destinatario.Equals(string.Empty))
                                sbXML.Append("<CNPJ>" + ent.cnpj_destinatario + "</CNPJ>");
                            else if (ent.cpf_destinatario != null && !ent.cpf_destinatario.Equals(string.Empty))
                                sbXML.Append("<CPF>" + ent.cpf_destinatario + "</CPF>");
                            sbXML.Append("<xNome>" + TextoXml(ent.nome_razao_destinatario) + "</xNome>");
                            sbXML.Append("<IE>" + ((ent.inscr_est_destinatario != string.Empty) ? ent.inscr_est_destinatario : "ISENTO") + "</IE>");
                            sbXML.Append("<xEnder>" + TextoXml(ent.logradouro_destinatario) + "</xEnder>");
                            sbXML.Append("<xMun>" + TextoXml(ent.nome_cida_destinatario) + "</xMun>");
                            if (ent.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                                sbXML.Append("<UF>" + ent.uf_destinatario + "</UF>");
                            else
                                sbXML.Append("<UF>EX</UF>");
                            sbXML.Append("</transporta>");
                        }
                        // TRANSPORTE DE TERCEIROS
                        else if (ent.tp_frete.ToString() == "2")
                        {
                            // Freight mode 2 uses the carrier fields, choosing CPF when cpf_transp
                            // is filled and CNPJ otherwise; this branch writes no xMun.
                            sbXML.Append("<transporta>");
                            if (!string.IsNullOrEmpty(ent.cpf_transp))
                                sbXML.Append("<CPF>" + ent.cpf_transp + "</CPF>");
                            else
                                sbXML.Append("<CNPJ>" + ent.cnpj_transp + "</CNPJ>");
                            sbXML.Append("<xNome>" + TextoXml(ent.nome_transp) + "</xNome>");
                            sbXML.Append("<IE>" + ((ent.inscr_est_transp != string.Empty) ? ent.inscr_est_transp : "ISENTO") + "</IE>");
                            sbXML.Append("<xEnder>" + TextoXml(ent.endereco_transp) + "</xEnder>");
                            sbXML.Append("<UF>" + ent.uf_transp + "</UF>");
                            sbXML.Append("</transporta>");
                        }
                        // Exactly one vol group is always written; empty species and brand fall
                        // back to a single dot.
                        sbXML.Append("<vol>");
                        sbXML.Append("<qVol>" + ent.qtde_transp.ToString() + "</qVol>");
                        sbXML.Append("<esp>" + ((ent.especie_transp.ToString() != string.Empty) ? TextoXml(ent.especie_transp) : ".") + "</esp>");
                        sbXML.Append("<marca>" + ((ent.marca_transp.ToString() != string.Empty) ? TextoXml(ent.marca_transp) : ".") + "</marca>");
                        // nVol is the volume quantity passed through Convert.ToInt32, while qVol
                        // uses the value's own text.
                        sbXML.Append("<nVol>" + Convert.ToInt32(ent.qtde_transp).ToString() + "</nVol>");
                        // Weights use three decimals with the same comma-to-dot swap as the money
                        // values.
                        sbXML.Append("<pesoL>" + ent.peso_liquido_transp.ToString("0.000").Replace(",", ".") + "</pesoL>");
                        sbXML.Append("<pesoB>" + ent.peso_bruto_transp.ToString("0.000").Replace(",", ".") + "</pesoB>");
                        sbXML.Append("</vol>");
                        sbXML.Append("</transp>");
                        // cobr
                        if (ent.finNFE == "1")
                        {
                            // Billing is built only for finNFE "1"; each duplicate row becomes one
                            // dup, and no rows means no cobr group.
                            GNFE_NF_Duplicatas entUnicaNotaDuplicatas = new GNFE_NF_Duplicatas();
                            entUnicaNotaDuplicatas.cod_empresa = ent.cod_empresa;
                            entUnicaNotaDuplicatas.numr_nf = int.Parse(ent.numr_nf.ToString());
                            entUnicaNotaDuplicatas.numr_serie = ent.numr_serie;
                            List<GNFE_NF_Duplicatas> senderDuplicatas = GNFE_NF_DuplicatasFacade.Instance.ListGNFE_NF_Lines(entUnicaNotaDuplicatas);
                            if (senderDuplicatas.Count > 0)
                            {
                                sbXML.Append("<cobr>");
                                foreach (GNFE_NF_Duplicatas enti in senderDuplicatas)
                                {
                                    sbXML.Append("<dup>");
                                    // The duplicate number joins numr_dupl and the item with a
                                    // slash. Example: numr_dupl 1500 and item 2 give "1500/2".
                                    sbXML.Append("<nDup>" + enti.numr_dupl + "/" + enti.item.ToString() + "</nDup>");
                                    // The due date goes through text and DateTime.Parse under the
                                    // current culture before being formatted as yyyy-MM-dd.
                                    sbXML.Append("<dVenc>" + DateTime.Parse(enti.dt_vencimento.ToString()).ToString("yyyy-MM-dd") + "</dVenc>");
                                    sbXML.Append("<vDup>" + ((enti.vlr_dupl.ToString() != string.Empty) ? double.Parse(enti.vlr_dupl.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vDup>");
                                    sbXML.Append("</dup>");
                                }
                                sbXML.Append("</cobr>");
                            }
                        }
                        // msg_complementar is trimmed for the test, so a value holding only
                        // whitespace is skipped. Only CRLF pairs become spaces; a lone line feed
                        // stays in the text.
                        if (ent.msg_complementar.Trim() != string.Empty)
                        {
                            sbXML.Append("<infAdic>");
                            sbXML.Append("<infCpl>" + TextoXml(ent.msg_complementar.ToString().Replace("\r\n", " ")) + "</infCpl>");
                            sbXML.Append("</infAdic>");
                        }
                        // The export group needs both the shipping UF and the shipping place; if
                        // either one is empty the group is left out.
                        if (ent.uf_embarque != null && ent.uf_embarque != string.Empty && ent.local_embarque != null && ent.local_embarque != string.Empty)
                        {
                            sbXML.Append("<exporta>");
                            sbXML.Append("<UFSaidaPais>" + ent.uf_embarque + "</UFSaidaPais>");
                            sbXML.Append("<xLocExporta>" + TextoXml(ent.local_embarque) + "</xLocExporta>");
                            sbXML.Append("</exporta>");
                        }
                        // The customer purchase order is trimmed and written in compra only when
                        // it is not empty.
                        if (ent.pedido_compra_cli != null && ent.pedido_compra_cli != string.Empty)
                        {
                            sbXML.Append("<compra>");
                            sbXML.Append("<xPed>" + TextoXml(ent.pedido_compra_cli.Trim()) + "</xPed>");
                            sbXML.Append("</compra>");
                        }
                        // infNFe and NFe close here, so every optional group above has to be
                        // appended before these two lines.
                        sbXML.Append("</infNFe>");
                        sbXML.Append("</NFe>");
                        // The file is written from this parsed document, not from the raw string.
                        XmlDocument xmlV = new XmlDocument();
                        // The free-text fields were escaped as they were written. LoadXml
                        // throws on any malformed text, which stops this invoice and every invoice
                        // after it in the loop.
                        xmlV.LoadXml(sbXML.ToString());
                        // Send mode saves to the folder set in ConfiguracaoApp.vPastaXMLEnvio,
                        // creating it when missing. This branch neither increments
                        // iArquivosGerados nor signs the file.
                        if (bGerarEnvio)
                        {
                            if (!System.IO.Directory.Exists(ConfiguracaoApp.vPastaXMLEnvio))
                            {
                                Directory.CreateDirectory(ConfiguracaoApp.vPastaXMLEnvio);
                            }
                            // The file name is the 44-character key (body plus check digit)
                            // followed by ExtXml.Nfe, so regenerating the same invoice overwrites
                            // its earlier file.
                            xmlV.Save(ConfiguracaoApp.vPastaXMLEnvio + "\\" + strChave + strDv + ExtXml.Nfe);
                            sArquivoGerado = ConfiguracaoApp.vPastaXMLEnvio + "\\" + strChave + strDv + ExtXml.Nfe;
                        }
                        else
                        {
                            // Every step of the non-send branch is inside one try block, so a
                            // failure in folder creation, saving or signing is rethrown as a
                            // single exception carrying the prefixed message.
                            try
                            {
                                if (!System.IO.Directory.Exists(sCaminhoGravarXML))
                                {
                                    Directory.CreateDirectory(sCaminhoGravarXML);
                                }
                                // Outside send mode the name is the key plus the fixed suffix
                                // -proc-NFe.xml in the caller's folder, created when missing.
                                xmlV.Save(sCaminhoGravarXML + "\\" + strChave + strDv + "-proc-NFe.xml");
                                // The counter is incremented right after the save and before
                                // signing, so a signing failure still leaves this file counted.
                                iArquivosGerados++;
                                sArquivoGerado = sCaminhoGravarXML + "\\" + strChave + strDv + "-proc-NFe.xml";
                                // SchemaXML.CriarListaIDXML is called once per invoice, before
                                // each signature.
                                SchemaXML.CriarListaIDXML();
                                Auxiliar assinaturaNfe = new Auxiliar();
                                string sMsgErro = string.Empty;
                                // AssinarXML is given the saved file's path and the company CNPJ,
                                // so the save has to happen first. Any error message it returns is
                                // left in the local sMsgErro.
                                assinaturaNfe.AssinarXML(sArquivoGerado, ref sMsgErro, senderEmpresa[0].cnpj_emp);
                            }
                            catch (Exception exc)
                            {
                                // Only the original message is kept in the new exception. Throwing
                                // here ends the loop, so invoices after this one are not
                                // generated.
                                throw new Exception("Erro ao criar o arquivo: " + exc.Message);
                            }
                        }
                    }
                }
            }
        }
    }
}
