/*
 * Turns stored invoice records into NF-e XML files, one per header row matched by the company,
 * date range and number filters. A header that already holds receipt XML is written straight out
 * under its 44-character key, and the loop then moves on. Any other header with at least one line
 * is rebuilt as an <NFe> document by appending markup to a StringBuilder. The sources are the
 * header, its lines, the per-item ICMS, IPI, PIS and COFINS rows, coupon and instalment rows, and
 * the company settings. The built text is parsed, saved as temp.xml, signed in place, passed to
 * ReciboXMLNFE_2_0 for a receipt and then to CriarXmlDistribuicao_3_1, each step reading what the
 * previous one produced. The caller gets back a running file count and the last output path
 * through the two ref parameters.
 */
using System;
using System.Data;
using System.Xml;
using System.IO;
using System.Text;
using ProjetoWeb.business;
using ProjetoWeb.controller;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using ObdeVo;
using System.Xml.Serialization;

namespace ObdeVo
{
    public partial class GerarXMLEnvioNF
    {
        /// <summary>
        /// Null date or number arguments leave that filter unset, so only the company code is sure
        /// to narrow the header search. iArquivosGerados is not reset here: it grows by one for
        /// every receipt file or temp.xml saved, on top of whatever value the caller passed in.
        /// sArquivoGerado is overwritten per invoice, so on return it describes only the last
        /// invoice that reached a save. sSerieNF is read only when an invoice of purpose "2" looks
        /// up the invoice it refers to.
        /// </summary>
        public void GerarArquivosEnvioNFEIndividual_V3_1_ComRecibo(DateTime? dInicial, DateTime? dFinal, string sCaminhoGravarXML, 
                                                                 int iEmpresa, int? iNumr_NF, ref int iArquivosGerados, 
                                                                 ref string sArquivoGerado, string sSerieNF)
        {
            // Per-invoice flag set by any item marked as a service. It decides whether the
            // ISSQNtot block goes into the totals, and it is cleared again at the top of each loop
            // pass so one invoice's services do not leak into the next.
            bool temItemServico = false;
            // Filter object for the header search: the company code is always set, while the date
            // and number criteria are set only when the caller supplied them.
            GNFE_NF_Header cabecalho = new GNFE_NF_Header();
            cabecalho.cod_empresa = iEmpresa;

            // A null start or end date leaves the matching field untouched on the filter object;
            // the same holds for the invoice number below.
            if (dInicial != null)
            {
                cabecalho.data_emissao_ini = dInicial;
            }
            if (dFinal != null)
            {
                cabecalho.data_emissao_fim = dFinal;
            }
            if (iNumr_NF != null)
            {
                cabecalho.numr_nf = iNumr_NF;
            }

            /********* PARA GERAÇÃO DO XML COM A ASSINATURA - INÍCIO *********/
            string errorOut = "";

            // The company row is read once and shared by every invoice in the run. All later reads
            // go through listaEmpresa[0]: print layout, environment, the CRT fallback, item
            // decimals, the EAN and IPI switches, download authorisations and the signing CNPJ. An
            // empty company list throws at the first of these reads.
            Empresa empresa = new Empresa();
            empresa.cod_emp = iEmpresa;
            List<Empresa> listaEmpresa = EmpresaFacade.Instance.ListEmpresa(empresa);
            // Headers are read with the filter built above, and each one becomes at most one
            // output file.
            List<GNFE_NF_Header> lstHeaderEnvio = GNFE_NF_HeaderFacade.Instance.ListGNFE_NF_Header(cabecalho);

            // With no matching header nothing is written, and both ref arguments keep the values
            // the caller passed in.
            if (lstHeaderEnvio.Count > 0)
            {
                foreach (GNFE_NF_Header gnfe_nf_header in lstHeaderEnvio)
                {
                    temItemServico = false;
                    // A new converter per invoice, used only to compute the check digit of the
                    // key.
                    UnitxtTOxmlClass convert = new UnitxtTOxmlClass();
                    // The 43-character key joins these parts: two characters from cod_municio_uf,
                    // the emission date as yyMM, and 14 CNPJ characters after removing '.', '-'
                    // and '/'. Then come the literal 55 (the value written in <mod>), the series
                    // padded to 3 digits, the number padded to 9, the literal 1, and the number
                    // again padded to 8. Example: cod_municio_uf '35…', March 2015, CNPJ
                    // '12.345.678/0001-00', series 1 and number 123 give 35 1503 12345678000100 55
                    // 001 000000123 1 00000123. Short fields make Substring throw, and a
                    // non-numeric series or number makes int.Parse throw.
                    String Chave = gnfe_nf_header.cod_municio_uf.Substring(0, 2) + gnfe_nf_header.data_emissao.ToString("yyMM") + gnfe_nf_header.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "").Substring(0, 14) + "55" + int.Parse(gnfe_nf_header.numr_serie.ToString()).ToString("000") + int.Parse(gnfe_nf_header.numr_nf.ToString()).ToString("000000000") + "1" + int.Parse(gnfe_nf_header.numr_nf.ToString()).ToString("00000000");
                    // GerarDigito returns the check digit for the 43-character key. Chave +
                    // dDigito is the 44-character key reused for the receipt file name, the infNFe
                    // Id, cDV, and the receipt and distribution calls.
                    String dDigito = (convert.GerarDigito(Chave)).ToString();

                    // A stored receipt means the invoice was already processed. Its XML is written
                    // out as it is, and no invoice document is built for this header.
                    if (gnfe_nf_header.conteudo_xml_recibo != string.Empty)
                    {

                        XmlDocument xml = new XmlDocument();
                        // Resolution of external resources is switched off before loading, so any
                        // DTD or external entity named in the stored text is not fetched.
                        xml.XmlResolver = null;
                        // Before parsing, every '&' becomes '&amp;' so that bare ampersands in the
                        // stored text do not stop LoadXml, and an XML declaration written directly
                        // in front of <protNFe is dropped. Both replacements are exact text
                        // matches: a declaration with other spacing or attributes stays in place.
                        xml.LoadXml(gnfe_nf_header.conteudo_xml_recibo.Replace("&", "&amp;").Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?><protNFe", "<protNFe"));
                        try
                        {
                            // The output folder is created on demand, so a first run into a new
                            // path does not fail at the save.
                            if (!Directory.Exists(sCaminhoGravarXML))
                            {
                                Directory.CreateDirectory(sCaminhoGravarXML);
                            }
                            // Receipt files are named from the 44-character key plus the
                            // ExtXmlRet.ProcNFe suffix, joined to the folder with a backslash. Two
                            // runs for the same key write to the same file name.
                            sArquivoGerado = sCaminhoGravarXML + "\\" + Chave + dDigito + ExtXmlRet.ProcNFe;

                            // The writer emits UTF-8 with Formatting.None, so no indentation is
                            // added to the saved text. The using block closes the file before the
                            // count is raised.
                            using (XmlTextWriter writer = new XmlTextWriter(sArquivoGerado, System.Text.Encoding.UTF8))
                            {
                                writer.Formatting = Formatting.None;
                                xml.Save(writer);
                            }
                            // Counting and continuing sit inside the try, so a failed save skips
                            // both and lands in the catch instead.
                            iArquivosGerados++;
                            continue;
                        }
                        catch (Exception exc)
                        {
                            // Any failure while writing a receipt file stops the whole run: the
                            // message is prefixed and rethrown, and the remaining headers are not
                            // processed. Only the original message text is carried into the new
                            // exception.
                            throw new Exception("Erro ao gerar o arquivo! Detalhe: " + exc.Message);
                        }
                    }


                    // The invoice is assembled as raw markup in the NF-e namespace. Every element
                    // below depends on opening and closing tags being appended in matching pairs,
                    // because nothing checks the structure until LoadXml runs near the end.
                    StringBuilder elementos = new StringBuilder();
                    elementos.Append("<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\">");

                    // The Id attribute is "NFe" followed by the 44-digit key.
                    elementos.Append("<infNFe versao=\"3.10\" Id=\"NFe" + Chave + dDigito + "\" >");

                    // The ide group holds identification data and then every NFref written below,
                    // and it has to be complete before </ide> closes it.
                    elementos.Append("<ide>");
                    // Same two characters as the start of the key, so cUF and the key agree.
                    elementos.Append("<cUF>" + gnfe_nf_header.cod_municio_uf.Substring(0, 2) + "</cUF>");
                    // cNF repeats the invoice number padded to 8 digits, matching the 8 digits
                    // just before the check digit in the key; number 123 gives 00000123.
                    elementos.Append("<cNF>" + gnfe_nf_header.numr_nf.ToString().PadLeft(8, '0') + "</cNF>");
                    // Only lowercase 'ç' and 'ã' are replaced before escaping; other accented
                    // letters in the operation nature are kept as they are.
                    elementos.Append("<natOp>" + TextoXml(gnfe_nf_header.natureza_operacao.Replace("ç", "c").Replace("ã", "a")) + "</natOp>");
                    elementos.Append("<indPag>" + gnfe_nf_header.indPag + "</indPag>");
                    elementos.Append("<mod>55</mod>");
                    elementos.Append("<serie>" + gnfe_nf_header.numr_serie + "</serie>");
                    elementos.Append("<nNF>" + gnfe_nf_header.numr_nf + "</nNF>");
                    // The zzz specifier adds the local UTC offset, so an emission at 14:05 on 10
                    // March 2015 on a machine at UTC-3 is written 2015-03-10T14:05:00-03:00.
                    elementos.Append("<dhEmi>" + gnfe_nf_header.data_emissao.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</dhEmi>");
                    try
                    {
                        // DateTime.MinValue marks a header without an exit date, and then dhSaiEnt
                        // is left out. The surrounding catch also leaves it out if anything fails
                        // while the value is read or formatted.
                        if (gnfe_nf_header.data_saida != DateTime.MinValue)
                        {
                            elementos.Append("<dhSaiEnt>" + gnfe_nf_header.data_saida.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</dhSaiEnt>");
                        }
                    }
                    catch
                    {
                    }
                    elementos.Append("<tpNF>" + gnfe_nf_header.tp_nf + "</tpNF>");
                    elementos.Append("<idDest>" + gnfe_nf_header.idDest + "</idDest>");
                    // cMunFG takes the header's IBGE city code, while cUF above comes from the
                    // first two characters of cod_municio_uf.
                    elementos.Append("<cMunFG>" + gnfe_nf_header.cod_cidade_ibge.ToString() + "</cMunFG>");
                    // listaEmpresa[0] assumes the company lookup returned at least one row. An empty
                    // list throws here. Layout "R" maps to print type 1 and anything else to 2.
                    elementos.Append("<tpImp>" + (listaEmpresa[0].layout_danfe.Equals("R") ? "1" : "2") + "</tpImp>");
                    // Emission type is written as 1 for every invoice, and cDV repeats the check
                    // digit that already ends the Id attribute.
                    elementos.Append("<tpEmis>1</tpEmis>");
                    elementos.Append("<cDV>" + dDigito + "</cDV>");
                    // The environment value comes from the company row, not from the invoice, so
                    // every invoice in one run shares it.
                    elementos.Append("<tpAmb>" + listaEmpresa[0].tipo_ambiente_nfe.ToString() + "</tpAmb>");
                    elementos.Append("<finNFe>" + gnfe_nf_header.finNFE + "</finNFe>");
                    // Consumer-final flag: 'S' in either case gives 1, anything else gives 0. The
                    // same test later decides whether vTotTrib and the interstate destination
                    // groups are written.
                    elementos.Append("<indFinal>" + (gnfe_nf_header.consumidor_final.ToUpper().Equals("S") ? "1" : "0") + "</indFinal>");
                    elementos.Append("<indPres>" + gnfe_nf_header.indPres + "</indPres>");
                    // procEmi and verProc are fixed values for every invoice.
                    elementos.Append("<procEmi>0</procEmi>");
                    elementos.Append("<verProc>NFE MODULOS</verProc>");

                    // Purpose 1 reads the coupon rows stored for the same company, number and
                    // series.
                    if (gnfe_nf_header.finNFE.Equals("1"))
                    {
                        GNFE_NF_Cupom cup = new GNFE_NF_Cupom();
                        cup.cod_empresa = gnfe_nf_header.cod_empresa;
                        cup.numr_nf = int.Parse(gnfe_nf_header.numr_nf.ToString());
                        cup.numr_serie = gnfe_nf_header.numr_serie;

                        // Each coupon row becomes its own NFref/refECF block with model, ECF
                        // number and COO. With no rows, no coupon reference is written.
                        List<GNFE_NF_Cupom> lstCupom = GNFE_NF_CupomFacade.Instance.ListGNFE_NF_Cupom(cup);
                        if (lstCupom.Count > 0)
                        {
                            foreach (GNFE_NF_Cupom pitem in lstCupom)
                            {
                                elementos.Append("<NFref>");
                                elementos.Append("<refECF>");
                                elementos.Append("<mod>" + pitem.mod_doc_fiscal + "</mod>");
                                elementos.Append("<nECF>" + pitem.numr_ecf + "</nECF>");
                                elementos.Append("<nCOO>" + pitem.numr_coo + "</nCOO>");
                                elementos.Append("</refECF>");
                                elementos.Append("</NFref>");
                            }
                        }
                    }

                    // For finNFE "2" the referenced invoice is found by its number, the company
                    // and the sSerieNF argument, not the series of the current invoice. Only the
                    // first match is used; when none is found, no NFref is written.
                    if (gnfe_nf_header.finNFE.Equals("2"))
                    {
                        GNFE_NF_Header gnfe_header = new GNFE_NF_Header();
                        gnfe_header.numr_nf = gnfe_nf_header.nf_referenciada;
                        gnfe_header.numr_serie = sSerieNF;
                        gnfe_header.cod_empresa = gnfe_nf_header.cod_empresa;
                        List<GNFE_NF_Header> gnfe_nf_header_ref = GNFE_NF_HeaderFacade.Instance.ListGNFE_NF_Header(gnfe_header);

                        if (gnfe_nf_header_ref.Count > 0)
                        {
                            elementos.Append("<NFref>");
                            // Only the stored access key of the first matching header is copied,
                            // with no check of its contents.
                            elementos.Append("<refNFe>" + gnfe_nf_header_ref[0].chave_acesso + "</refNFe>");
                            elementos.Append("</NFref>");
                        }
                    }
                    else if (gnfe_nf_header.finNFE.Equals("4"))
                    {
                        // Purpose 4 takes its references from a comma-separated key list on the
                        // header: 'K1,K2' writes two NFref blocks. Parts are not trimmed, and an
                        // empty list still gives one empty refNFe because Split returns a single
                        // empty element.
                        string chavesNFRef = gnfe_nf_header.chave_acesso_nf_ref;
                        foreach (string chaveRef in chavesNFRef.Split(','))
                        {
                            elementos.Append("<NFref>");
                            elementos.Append("<refNFe>" + chaveRef + "</refNFe>");
                            elementos.Append("</NFref>");
                        }
                    }

                    // The line list is read here only to collect export references for the ide
                    // group. It is read again further down for the item blocks, because ide must
                    // be closed before any item is written.
                    GNFE_NF_Lines _gnfe_nf_lines_1 = new GNFE_NF_Lines();
                    _gnfe_nf_lines_1.cod_empresa = gnfe_nf_header.cod_empresa;
                    _gnfe_nf_lines_1.numr_nf = int.Parse(gnfe_nf_header.numr_nf.ToString());
                    _gnfe_nf_lines_1.numr_serie = gnfe_nf_header.numr_serie;
                    List<GNFE_NF_Lines> _lstItensGerarXML_1 = GNFE_NF_LinesFacade.Instance.ListGNFE_NF_Lines(_gnfe_nf_lines_1);
                    List<string> chaveNfReferenciadaPorPedido = new List<string>();

                    if (_lstItensGerarXML_1.Count > 0)
                    {
                        // An item adds a reference when its CFOP starts with 7 and its trimmed
                        // export key is neither empty nor '0'. chaveNfReferenciadaPorPedido holds
                        // the keys already written, so three items sharing key K give a single
                        // NFref. These blocks come after any references written by the purpose
                        // checks above.
                        for (int i = 0; i < _lstItensGerarXML_1.Count; i++) //Para o caso de PEDIDO DE COMPRA                       
                        {
                            if (_lstItensGerarXML_1[i].cod_cfop.StartsWith("7") &&
                               !string.IsNullOrEmpty(_lstItensGerarXML_1[i].exportacao_chave_acesso.Trim()) &&
                                  _lstItensGerarXML_1[i].exportacao_chave_acesso != "0" &&
                                 !chaveNfReferenciadaPorPedido.Contains(_lstItensGerarXML_1[i].exportacao_chave_acesso.Trim()))
                            {
                                elementos.Append("<NFref>");
                                elementos.Append("<refNFe>" + _lstItensGerarXML_1[i].exportacao_chave_acesso.Trim() + "</refNFe>");
                                elementos.Append("</NFref>");

                                chaveNfReferenciadaPorPedido.Add(_lstItensGerarXML_1[i].exportacao_chave_acesso.Trim());
                            }
                        }
                    }
                       
                    // Closing ide here puts every NFref above, whether from the invoice purpose or
                    // from export lines, into the same group.
                    elementos.Append("</ide>");
                    elementos.Append("<emit>");
                    // The CNPJ loses its '.', '-' and '/' but, unlike in the key, is not cut to 14
                    // characters: '12.345.678/0001-00' becomes 12345678000100.
                    elementos.Append("<CNPJ>" + gnfe_nf_header.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                    // TextoXml wraps each free-text value, while codes and numbers are appended
                    // without it; a code containing '<' or '&' would break the later parse.
                    elementos.Append("<xNome>" + TextoXml(gnfe_nf_header.nome_razao_emitente) + "</xNome>");
                    elementos.Append("<xFant>" + TextoXml(gnfe_nf_header.nome_fantasia_emitente) + "</xFant>");
                    elementos.Append("<enderEmit>");
                    elementos.Append("<xLgr>" + TextoXml(gnfe_nf_header.logradouro_emitente) + "</xLgr>");
                    elementos.Append("<nro>" + TextoXml(gnfe_nf_header.numero_emitente) + "</nro>");
                    elementos.Append("<xBairro>" + TextoXml(gnfe_nf_header.bairro_emitente) + "</xBairro>");
                    elementos.Append("<cMun>" + gnfe_nf_header.ibge_municipio_emitente + "</cMun>");
                    elementos.Append("<xMun>" + TextoXml(gnfe_nf_header.nome_cida_emitente) + "</xMun>");
                    elementos.Append("<UF>" + gnfe_nf_header.uf_emitente + "</UF>");
                    elementos.Append("<CEP>" + gnfe_nf_header.cep_emitente + "</CEP>");
                    // The issuer's country code and country name are fixed values.
                    elementos.Append("<cPais>1058</cPais>");
                    elementos.Append("<xPais>BRASIL</xPais>");
                    // An empty phone number is written as a single dot rather than left empty.
                    elementos.Append("<fone>" + (gnfe_nf_header.telefone_emitente.ToString() == string.Empty ? "." : gnfe_nf_header.telefone_emitente) + "</fone>");
                    elementos.Append("</enderEmit>");
                    // An empty state registration is written as ISENTO.
                    elementos.Append("<IE>" + (gnfe_nf_header.inscr_est_emitente == string.Empty ? "ISENTO" : gnfe_nf_header.inscr_est_emitente) + "</IE>");


                    // IEST is added only when the header holds a value for it.
                    if (gnfe_nf_header.iesubtribut != string.Empty)
                    {
                        elementos.Append("<IEST>" + gnfe_nf_header.iesubtribut + "</IEST>");
                    }

                    //Verifica se existe campo CRT GNFE_NF_HEADER
                    if (gnfe_nf_header.crt != null && gnfe_nf_header.crt != string.Empty)
                    {
                        // A CRT stored on the header is written as it is. Without one, the company
                        // decides: simples 'S' with simples_exced_fat not 'S' gives 1,
                        // simples_exced_fat 'S' gives 2, and anything else gives 3. Example:
                        // simples 'S' and simples_exced_fat 'S' gives 2, because the first test
                        // fails and the second matches.
                        elementos.Append("<CRT>" + gnfe_nf_header.crt + "</CRT>");
                    }
                    else
                    { elementos.Append("<CRT>" + ((listaEmpresa[0].simples == "S") && (listaEmpresa[0].simples_exced_fat != "S") ? "1" : (listaEmpresa[0].simples_exced_fat == "S" ? "2" : "3")) + "</CRT>"); }
                    elementos.Append("</emit>");
                    elementos.Append("<dest>");

                    // The recipient is identified by CNPJ first, then CPF, then by idEstrangeiro
                    // (filled from the state-registration field) when the city is 'EXTERIOR' in
                    // any case. A domestic recipient with neither document gets no identification
                    // tag.
                    if (gnfe_nf_header.cnpj_destinatario != null && !gnfe_nf_header.cnpj_destinatario.Equals(string.Empty))
                        elementos.Append("<CNPJ>" + gnfe_nf_header.cnpj_destinatario + "</CNPJ>");
                    else if (gnfe_nf_header.cpf_destinatario != null && !gnfe_nf_header.cpf_destinatario.Equals(string.Empty))
                        elementos.Append("<CPF>" + gnfe_nf_header.cpf_destinatario + "</CPF>");
                    else if (gnfe_nf_header.nome_cida_destinatario.ToUpper() == "EXTERIOR")
                        elementos.Append("<idEstrangeiro>" + gnfe_nf_header.inscr_est_destinatario + "</idEstrangeiro>");
                    
                    // Only uppercase 'Ú' is replaced in the recipient name before escaping.
                    elementos.Append("<xNome>" + TextoXml(gnfe_nf_header.nome_razao_destinatario.ToString().Replace("Ú", "U")) + "</xNome>");
                    elementos.Append("<enderDest>");
                    elementos.Append("<xLgr>" + TextoXml(gnfe_nf_header.logradouro_destinatario) + "</xLgr>");
                    elementos.Append("<nro>" + TextoXml(gnfe_nf_header.numero_destinatario) + "</nro>");

                    // For a recipient in the city 'EXTERIOR' (any case), district and UF are
                    // written as EX instead of the stored values. The same test chose
                    // idEstrangeiro above and later picks the UF when the recipient acts as
                    // carrier.
                    if (gnfe_nf_header.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                    {
                        elementos.Append("<xBairro>" + TextoXml(gnfe_nf_header.bairro_destinatario) + "</xBairro>");
                    }
                    else
                    {
                        elementos.Append("<xBairro>EX</xBairro>");
                    }
                    elementos.Append("<cMun>" + gnfe_nf_header.ibge_municipio_destinatario + "</cMun>");
                    elementos.Append("<xMun>" + TextoXml(gnfe_nf_header.nome_cida_destinatario) + "</xMun>");

                    if (gnfe_nf_header.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                    {
                        elementos.Append("<UF>" + gnfe_nf_header.uf_destinatario + "</UF>");
                    }
                    else
                    {
                        elementos.Append("<UF>EX</UF>");
                    }

                    elementos.Append("<CEP>" + gnfe_nf_header.cep_destinatario + "</CEP>");
                    // The recipient's country code is read from the header's cod_pais_emitenmte
                    // field, while the country name comes from nome_pais_destinatario.
                    elementos.Append("<cPais>" + gnfe_nf_header.cod_pais_emitenmte + "</cPais>");
                    elementos.Append("<xPais>" + TextoXml(gnfe_nf_header.nome_pais_destinatario) + "</xPais>");
                    // As for the issuer, an empty phone number is written as a single dot.
                    elementos.Append("<fone>" + (gnfe_nf_header.telefone_destinatario.ToString() == string.Empty ? "." : gnfe_nf_header.telefone_destinatario) + "</fone>");
                    elementos.Append("</enderDest>");
                    elementos.Append("<indIEDest>" + gnfe_nf_header.indIEDest + "</indIEDest>");

                    // The recipient IE is written only for a domestic recipient whose indIEDest is
                    // 1 or 9 and whose stored IE is not empty; in every other case the tag is left
                    // out.
                    if (gnfe_nf_header.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                    {
                        if (gnfe_nf_header.indIEDest == "1" || gnfe_nf_header.indIEDest == "9")
                        {
                            if (gnfe_nf_header.inscr_est_destinatario.ToString() != string.Empty)
                            {
                                elementos.Append("<IE>" + (gnfe_nf_header.inscr_est_destinatario.ToString() == string.Empty ? "ISENTO" : gnfe_nf_header.inscr_est_destinatario.ToString()) + "</IE>");
                            }
                        }
                    }
                    // ISUF appears only when the header carries a non-empty registration.
                    if (gnfe_nf_header.inscricao_suframa != null && gnfe_nf_header.inscricao_suframa != string.Empty)
                    {
                        elementos.Append("<ISUF>" + gnfe_nf_header.inscricao_suframa + "</ISUF>");
                    }
                    elementos.Append("</dest>");

                    // The company's download list is comma-separated, and all its entries go into
                    // one autXML group.
                    if (!string.IsNullOrEmpty(listaEmpresa[0].cpf_cnpj_download_xml))
                    {
                        elementos.Append("<autXML>");
                        foreach (string cpf_cnpj in listaEmpresa[0].cpf_cnpj_download_xml.Split(','))
                        {
                            // An 11-character entry is written as CPF and any other length as
                            // CNPJ: '12345678901,12345678000100' gives one CPF and one CNPJ.
                            // Entries are not trimmed, so a space changes the length.
                            if (cpf_cnpj.Length == 11)
                            {
                                elementos.Append("<CPF>" + cpf_cnpj + "</CPF>");
                            }
                            else
                            {
                                elementos.Append("<CNPJ>" + cpf_cnpj + "</CNPJ>");
                            }
                        }
                        elementos.Append("</autXML>");
                    }

                    // Same line query as before the ide group, read again so the item loop has its
                    // own list.
                    GNFE_NF_Lines _gnfe_nf_lines = new GNFE_NF_Lines();
                    _gnfe_nf_lines.cod_empresa = gnfe_nf_header.cod_empresa;
                    _gnfe_nf_lines.numr_nf = int.Parse(gnfe_nf_header.numr_nf.ToString());
                    _gnfe_nf_lines.numr_serie = gnfe_nf_header.numr_serie;
                    List<GNFE_NF_Lines> _lstItensGerarXML = GNFE_NF_LinesFacade.Instance.ListGNFE_NF_Lines(_gnfe_nf_lines);   

                    // Everything from the items to the save, signing and distribution sits inside
                    // this test. A header with no lines therefore produces no file and leaves the
                    // count unchanged.
                    if (_lstItensGerarXML.Count > 0)
                    {
                        for (int i = 0; i < _lstItensGerarXML.Count; i++)
                        {
                            // Items are numbered from 1 in list order, not from the stored item
                            // field that the tax lookups use.
                            elementos.Append("<det nItem=\"" + (i + 1).ToString() + "\">");
                            elementos.Append("<prod>");

                            // cProd falls back to the description when the product code is empty,
                            // cut to its first 60 characters; a 75-character description keeps
                            // only characters 1 to 60.
                            elementos.Append("<cProd>" + TextoXml(_lstItensGerarXML[i].cod_produto != string.Empty ? _lstItensGerarXML[i].cod_produto : (_lstItensGerarXML[i].dsc_produto.Length <= 60 ? _lstItensGerarXML[i].dsc_produto : _lstItensGerarXML[i].dsc_produto.Substring(0, 60))) + "</cProd>");

                            // The EAN is written only when the company enables it and the item has
                            // a value. Otherwise an empty <cEAN/> is written, so the tag is
                            // present on every item.
                            if (listaEmpresa[0].envia_cean_xml == "S")
                            {
                                if (_lstItensGerarXML[i].cean != string.Empty && _lstItensGerarXML[i].cean != null)
                                {
                                    elementos.Append("<cEAN>" + _lstItensGerarXML[i].cean + "</cEAN>");
                                }
                                else
                                {
                                    elementos.Append("<cEAN/>");
                                }
                            }
                            else
                            {                                
                                elementos.Append("<cEAN/>");
                            }

                            // The description is trimmed and each hyphen becomes a space, so
                            // 'PARAFUSO - 10MM' is written as 'PARAFUSO   10MM'.
                            elementos.Append("<xProd>" + TextoXml(_lstItensGerarXML[i].dsc_produto.ToString().Trim().Replace("-", " ")) + "</xProd>");

                            // An empty NCM is written as 99.
                            elementos.Append("<NCM>" + (_lstItensGerarXML[i].cod_ncm != string.Empty ? _lstItensGerarXML[i].cod_ncm : "99") + "</NCM>");

                            // The ICMS row is filtered by company, number, item and series.
                            // lst_icms is then reused for the CEST test, the ICMS group and the
                            // interstate destination group, and only its first row is read.
                            GNFE_NF_Icms gnfe_icms = new GNFE_NF_Icms();
                            gnfe_icms.cod_empresa = gnfe_nf_header.cod_empresa;
                            gnfe_icms.numr_nf = int.Parse(gnfe_nf_header.numr_nf.ToString());
                            gnfe_icms.item = _lstItensGerarXML[i].item;
                            gnfe_icms.numr_serie = gnfe_nf_header.numr_serie;

                            // The ICMS row is looked up per item; an item without one writes no
                            // CEST and no ICMS group.
                            List<GNFE_NF_Icms> lst_icms = GNFE_NF_IcmsFacade.Instance.ListGNFE_NF_Icms(gnfe_icms);

                            // && binds tighter than ||, so the vICMSST > 0 condition applies only
                            // to the '900' test. CST 10, 60 or 500 write CEST whatever their
                            // amounts, CST 900 needs vICMSST above zero, and CSTs outside the list
                            // such as 00 or 40 write none.
                            if (lst_icms.Count > 0 && (lst_icms[0].cst == "10" || lst_icms[0].cst == "30" || lst_icms[0].cst == "60" || lst_icms[0].cst == "70" ||
                               lst_icms[0].cst == "90" || lst_icms[0].cst == "201" || lst_icms[0].cst == "202" || lst_icms[0].cst == "203" ||
                               lst_icms[0].cst == "500" || lst_icms[0].cst == "900" && lst_icms[0].vICMSST > 0))
                            {
                                elementos.Append("<CEST>" + lst_icms[0].cest + "</CEST>");
                            }

                            elementos.Append("<CFOP>" + _lstItensGerarXML[i].cod_cfop + "</CFOP>");
                            // An empty unit is written as COM; uTrib below uses the same rule.
                            elementos.Append("<uCom>" + (_lstItensGerarXML[i].cod_unidade_medida != string.Empty ? _lstItensGerarXML[i].cod_unidade_medida : "COM") + "</uCom>");
                            // Quantities use four decimals, and a comma becomes a dot. With a
                            // comma-decimal culture, 2.5 formats as '2,5000' and is written
                            // 2.5000. Every amount below uses the same Replace pattern, and the
                            // formats carry no group separator that the Replace could touch.
                            elementos.Append("<qCom>" + (_lstItensGerarXML[i].qtde).ToString("0.0000").Replace(",", ".") + "</qCom>");
                            // Se a empresa utiliza o campo casas_decimais podemos utilizar ele para definir a quantidade de decimais a ser apresentada no vUnCom
                            // caso não esteja preenchido, o padrão de 4 casas decimais será mantido.
                            if (listaEmpresa[0].casas_decimais > 2) // Neste caso somente 3 casas para cima o restante é mantido sem formatar.
                                // Exemplos: casas_decimais = 3; 1 decimal = 0.000; casas_decimais = 4; 1 decimal = 0.0000
                                elementos.Append("<vUnCom>" + (_lstItensGerarXML[i].vlr_unitario).ToString("0." + new string('0', listaEmpresa[0].casas_decimais)).Replace(",", ".") + "</vUnCom>");
                            else
                                elementos.Append("<vUnCom>" + (_lstItensGerarXML[i].vlr_unitario).ToString("0.0000").Replace(",", ".") + "</vUnCom>");
                            // The item total is written with two decimals from the stored value;
                            // it is not recomputed from quantity and unit price.
                            elementos.Append("<vProd>" + (_lstItensGerarXML[i].total_produto).ToString("0.00").Replace(",", ".") + "</vProd>");

                            // The taxable EAN is always written empty, even when cEAN carries a
                            // value.
                            elementos.Append("<cEANTrib/>");
                            elementos.Append("<uTrib>" + (_lstItensGerarXML[i].cod_unidade_medida != string.Empty ? _lstItensGerarXML[i].cod_unidade_medida : "COM") + "</uTrib>");
                            elementos.Append("<qTrib>" + (_lstItensGerarXML[i].qtde).ToString("0.0000").Replace(",", ".") + "</qTrib>");
                            // vUnTrib follows the same decimals rule as vUnCom: casas_decimais 6
                            // builds the format '0.000000', so 1.5 becomes 1.500000, while values
                            // of 0, 1 or 2 keep four decimals.
                            if (listaEmpresa[0].casas_decimais > 2)
                                elementos.Append("<vUnTrib>" + (_lstItensGerarXML[i].vlr_unitario).ToString("0." + new string('0', listaEmpresa[0].casas_decimais)).Replace(",", ".") + "</vUnTrib>");
                            else
                                elementos.Append("<vUnTrib>" + (_lstItensGerarXML[i].vlr_unitario).ToString("0.0000").Replace(",", ".") + "</vUnTrib>");

                            // Freight, insurance, discount and other charges are written only when
                            // greater than zero; a zero or negative amount leaves the tag out.
                            if (_lstItensGerarXML[i].vFrete > 0)
                            {
                                elementos.Append("<vFrete>" + (_lstItensGerarXML[i].vFrete).ToString("0.00").Replace(",", ".") + "</vFrete>");
                            }

                            if (_lstItensGerarXML[i].vSeguro > 0)
                            {
                                elementos.Append("<vSeg>" + (_lstItensGerarXML[i].vSeguro).ToString("0.00").Replace(",", ".") + "</vSeg>");
                            }

                            if (_lstItensGerarXML[i].desconto > 0)
                            {
                                elementos.Append("<vDesc>" + (_lstItensGerarXML[i].desconto).ToString("0.00").Replace(",", ".") + "</vDesc>");
                            }

                            if (_lstItensGerarXML[i].vDespAcessorias > 0)
                            {
                                elementos.Append("<vOutro>" + (_lstItensGerarXML[i].vDespAcessorias).ToString("0.00").Replace(",", ".") + "</vOutro>");
                            }

                            // indTot comes from the CFOP table: nao_soma_em_produtos 'S' in either
                            // case gives 0, any other value gives 1. A CFOP missing from the
                            // table, or any exception during the lookup, also gives 1.
                            try
                            {
                                CFOP _CFOP = new CFOP();
                                _CFOP.cod_cfop = _lstItensGerarXML[i].cod_cfop;
                                List<CFOP> _lst_CFOP = CFOPFacade.Instance.ListCFOP(_CFOP);
                                if (_lst_CFOP.Count > 0)
                                {
                                    // Only the first CFOP row returned is consulted.
                                    elementos.Append("<indTot>" + (_lst_CFOP[0].nao_soma_em_produtos.ToUpper().Equals("S") ? "0" : "1" ) + "</indTot>");
                                }
                                else
                                {
                                    elementos.Append("<indTot>1</indTot>");
                                }
                            }
                            catch
                            {
                                elementos.Append("<indTot>1</indTot>");
                            }
                            //Importação
                            if (_lstItensGerarXML[i].nr_di != null && _lstItensGerarXML[i].nr_di != string.Empty
                                && _lstItensGerarXML[i].nr_di != "0")
                            {
                                // The import declaration block is written when nr_di is set and is
                                // not '0'. A single adi group follows for each item.
                                elementos.Append("<DI>");
                                elementos.Append("<nDI>" + _lstItensGerarXML[i].nr_di + "</nDI>");
                                // The DI date goes through ToString and DateTime.Parse under the
                                // current culture before being reformatted as yyyy-MM-dd.
                                elementos.Append("<dDI>" + DateTime.Parse(_lstItensGerarXML[i].data_di.ToString()).ToString("yyyy-MM-dd") + "</dDI>");
                                elementos.Append("<xLocDesemb>" + TextoXml(_lstItensGerarXML[i].xLocDesemb) + "</xLocDesemb>");
                                elementos.Append("<UFDesemb>" + _lstItensGerarXML[i].UFDesemb + "</UFDesemb>");
                                elementos.Append("<dDesemb>" + _lstItensGerarXML[i].dDesemb.ToString("yyyy-MM-dd") + "</dDesemb>");
                                elementos.Append("<tpViaTransp>" + _lstItensGerarXML[i].tpViaTransp + "</tpViaTransp>");
                                // AFRMM, intermediation, acquirer and exporter fields are written
                                // as stored, even when they are empty or zero.
                                elementos.Append("<vAFRMM>" + (_lstItensGerarXML[i].vAFRMM).ToString("0.00").Replace(",", ".") + "</vAFRMM>");
                                elementos.Append("<tpIntermedio>" + _lstItensGerarXML[i].tpIntermedio + "</tpIntermedio>");
                                elementos.Append("<CNPJ>" + _lstItensGerarXML[i].cnpj_adquirente + "</CNPJ>");
                                elementos.Append("<UFTerceiro>" + _lstItensGerarXML[i].uf_adquirente + "</UFTerceiro>");
                                elementos.Append("<cExportador>" + _lstItensGerarXML[i].cExportador + "</cExportador>");
                                elementos.Append("<adi>");
                                elementos.Append("<nAdicao>" + _lstItensGerarXML[i].nAdicao + "</nAdicao>");
                                elementos.Append("<nSeqAdic>" + _lstItensGerarXML[i].nSeqAdic + "</nSeqAdic>");
                                elementos.Append("<cFabricante>" + _lstItensGerarXML[i].cFabricante + "</cFabricante>");
                                elementos.Append("</adi>");
                                elementos.Append("</DI>");
                            }
                            // The fuel group is written when the item carries an ANP product code;
                            // UFCons is always the issuer's state.
                            if (_lstItensGerarXML[i].cod_prod_anp != string.Empty)
                            {
                                elementos.Append("<comb>");
                                elementos.Append("<cProdANP>" + _lstItensGerarXML[i].cod_prod_anp + "</cProdANP>");
                                elementos.Append("<UFCons>" + gnfe_nf_header.uf_emitente + "</UFCons>");
                                elementos.Append("</comb>");
                            }


                            //23/10/2018 entrada de mercadorias de industrialização pela empresa que serão devolvidas
                            //depois da industrialização com informação de pedido do cliente

                            if (_lstItensGerarXML[i].xPed != string.Empty)
                            {
                                // The customer order reference and its item number are written
                                // together whenever xPed is not empty.
                                elementos.Append("<xPed>" + TextoXml(_lstItensGerarXML[i].xPed) + "</xPed>");
                                elementos.Append("<nItemPed>" + _lstItensGerarXML[i].nItemPed + "</nItemPed>");
                            }

                            //fim xped

                            elementos.Append("</prod>");
                            //imposto
                            elementos.Append("<imposto>");

                            // Item-level vTotTrib appears only for a final consumer, mirroring the
                            // invoice-level total written later.
                            if (gnfe_nf_header.consumidor_final.ToUpper().Equals("S"))
                            {
                                elementos.Append("<vTotTrib>" + (_lstItensGerarXML[i].vlr_tot_impostos.ToString() == string.Empty ? "0.00" : (_lstItensGerarXML[i].vlr_tot_impostos).ToString("0.00").Replace(",", ".")) + "</vTotTrib>");
                            }

                            // The group is chosen by the exact text of the ICMS CST. A row whose
                            // CST matches none of the branches, or a missing row, writes no ICMS
                            // group for the item; for example CST '41' reaches ICMS40, while '41 '
                            // with a trailing space matches nothing.
                            if (lst_icms.Count > 0)
                            {
                                if (lst_icms[0].cst == "00")
                                {
                                    elementos.Append("<ICMS>");
                                    elementos.Append("<ICMS00>");
                                    elementos.Append("<orig>" + lst_icms[0].orig + "</orig>");
                                    elementos.Append("<CST>" + lst_icms[0].cst.ToString() + "</CST>");
                                    // CST 00 always writes modBC 3 and takes its base from
                                    // base_icms, while the other groups write the stored modBC.
                                    elementos.Append("<modBC>3</modBC>");
                                    elementos.Append("<vBC>" + (lst_icms[0].base_icms.ToString() == string.Empty ? "0.00" : (lst_icms[0].base_icms).ToString("0.00").Replace(",", ".")) + "</vBC>");
                                    elementos.Append("<pICMS>" + (lst_icms[0].percentual_icms.ToString() == string.Empty ? "0.00" : (lst_icms[0].percentual_icms).ToString("0.00").Replace(",", ".")) + "</pICMS>");
                                    elementos.Append("<vICMS>" + (lst_icms[0].vlr_icms).ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    elementos.Append("</ICMS00>");
                                    elementos.Append("</ICMS>");
                                }
                                else if (lst_icms[0].cst == "10")
                                {
                                    // CST 10 writes the item's own ICMS and the substitution
                                    // values modBCST, pMVAST, vBCST, pICMSST and vICMSST, all
                                    // unconditionally.
                                    elementos.Append("<ICMS>");
                                    elementos.Append("<ICMS10>");
                                    elementos.Append("<orig>" + lst_icms[0].orig + "</orig>");
                                    elementos.Append("<CST>" + lst_icms[0].cst.ToString() + "</CST>");
                                    elementos.Append("<modBC>" + lst_icms[0].modBC + "</modBC>");
                                    elementos.Append("<vBC>" + (lst_icms[0].base_icms.ToString() == string.Empty ? "0.00" : (lst_icms[0].base_icms).ToString("0.00").Replace(",", ".")) + "</vBC>");
                                    elementos.Append("<pICMS>" + (lst_icms[0].percentual_icms).ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    elementos.Append("<vICMS>" + (lst_icms[0].vlr_icms).ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    elementos.Append("<modBCST>" + lst_icms[0].modBCST.ToString() + "</modBCST>");
                                    elementos.Append("<pMVAST>" + (lst_icms[0].pMVAST).ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    elementos.Append("<vBCST>" + (lst_icms[0].vBCST.ToString() == string.Empty ? "0.00" : (lst_icms[0].vBCST).ToString("0.00").Replace(",", ".")) + "</vBCST>");
                                    elementos.Append("<pICMSST>" + (lst_icms[0].pICMSST).ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    elementos.Append("<vICMSST>" + (lst_icms[0].vICMSST).ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    elementos.Append("</ICMS10>");
                                    elementos.Append("</ICMS>");
                                }
                                else if (lst_icms[0].cst == "20")
                                {
                                    // CST 20 takes its base from vBC rather than base_icms. The
                                    // desonerated amount and its reason are added only when
                                    // vICMSDeson is above zero.
                                    elementos.Append("<ICMS>");
                                    elementos.Append("<ICMS20>");
                                    elementos.Append("<orig>" + lst_icms[0].orig + "</orig>");
                                    elementos.Append("<CST>" + lst_icms[0].cst.ToString() + "</CST>");
                                    elementos.Append("<modBC>" + lst_icms[0].modBC + "</modBC>");
                                    elementos.Append("<pRedBC>" + (lst_icms[0].pRedBC).ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    elementos.Append("<vBC>" + (lst_icms[0].vBC.ToString() == string.Empty ? "0.00" : (lst_icms[0].vBC).ToString("0.00").Replace(",", ".")) + "</vBC>");
                                    elementos.Append("<pICMS>" + (lst_icms[0].percentual_icms).ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    elementos.Append("<vICMS>" + (lst_icms[0].vlr_icms).ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    if (lst_icms[0].vICMSDeson > 0)
                                    {
                                        elementos.Append("<vICMSDeson>" + (lst_icms[0].vICMSDeson).ToString("0.00").Replace(",", ".") + "</vICMSDeson>");
                                        elementos.Append("<motDesICMS>" + lst_icms[0].motDesICMS + "</motDesICMS>");
                                    }
                                    elementos.Append("</ICMS20>");
                                    elementos.Append("</ICMS>");
                                }
                                else if (lst_icms[0].cst == "30")
                                {
                                    // CST 30 carries only substitution values, with no own-ICMS
                                    // base or amount, plus desoneration when it is above zero.
                                    elementos.Append("<ICMS>");
                                    elementos.Append("<ICMS30>");
                                    elementos.Append("<orig>" + lst_icms[0].orig + "</orig>");
                                    elementos.Append("<CST>" + lst_icms[0].cst.ToString() + "</CST>");
                                    elementos.Append("<modBCST>" + lst_icms[0].modBCST.ToString() + "</modBCST>");
                                    elementos.Append("<pMVAST>" + (lst_icms[0].pMVAST).ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    elementos.Append("<pRedBCST>" + (lst_icms[0].pRedBCST).ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    elementos.Append("<vBCST>" + (lst_icms[0].vBCST.ToString() == string.Empty ? "0.00" : (lst_icms[0].vBCST).ToString("0.00").Replace(",", ".")) + "</vBCST>");
                                    elementos.Append("<pICMSST>" + (lst_icms[0].pICMSST).ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    elementos.Append("<vICMSST>" + (lst_icms[0].vICMSST).ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    if (lst_icms[0].vICMSDeson > 0)
                                    {
                                        elementos.Append("<vICMSDeson>" + (lst_icms[0].vICMSDeson).ToString("0.00").Replace(",", ".") + "</vICMSDeson>");
                                        elementos.Append("<motDesICMS>" + lst_icms[0].motDesICMS + "</motDesICMS>");
                                    }
                                    elementos.Append("</ICMS30>");
                                    elementos.Append("</ICMS>");
                                }
                                else if (lst_icms[0].cst == "40" || lst_icms[0].cst == "41" || lst_icms[0].cst == "50")
                                {
                                    // CSTs 40, 41 and 50 share ICMS40. Desoneration is written
                                    // only for 40 and 41 with an amount above zero; 50 writes
                                    // origin and CST alone.
                                    elementos.Append("<ICMS>");
                                    elementos.Append("<ICMS40>");
                                    elementos.Append("<orig>" + lst_icms[0].orig + "</orig>");
                                    elementos.Append("<CST>" + lst_icms[0].cst.ToString() + "</CST>");
                                    if (lst_icms[0].cst != "50")
                                    {
                                        if (lst_icms[0].vICMSDeson > 0)
                                        {
                                            elementos.Append("<vICMSDeson>" + (lst_icms[0].vICMSDeson).ToString("0.00").Replace(",", ".") + "</vICMSDeson>");
                                            elementos.Append("<motDesICMS>" + lst_icms[0].motDesICMS + "</motDesICMS>");
                                        }
                                    }
                                    elementos.Append("</ICMS40>");
                                    elementos.Append("</ICMS>");
                                }
                                else if (lst_icms[0].cst == "51")
                                {
                                    // CST 51 writes the deferral figures: the operation ICMS, the
                                    // deferred percentage and amount, and the remaining vICMS.
                                    elementos.Append("<ICMS>");
                                    elementos.Append("<ICMS51>");
                                    elementos.Append("<orig>" + lst_icms[0].orig + "</orig>");
                                    elementos.Append("<CST>" + lst_icms[0].cst.ToString() + "</CST>");
                                    elementos.Append("<modBC>" + lst_icms[0].modBC.ToString() + "</modBC>");
                                    elementos.Append("<pRedBC>" + (lst_icms[0].pRedBC).ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    elementos.Append("<vBC>" + (lst_icms[0].vBC.ToString() == string.Empty ? "0.00" : (lst_icms[0].vBC).ToString("0.00").Replace(",", ".")) + "</vBC>");
                                    elementos.Append("<pICMS>" + (lst_icms[0].percentual_icms).ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    elementos.Append("<vICMSOp>" + (lst_icms[0].vICMSOp).ToString("0.00").Replace(",", ".") + "</vICMSOp>");
                                    elementos.Append("<pDif>" + (lst_icms[0].pDif).ToString("0.00").Replace(",", ".") + "</pDif>");
                                    elementos.Append("<vICMSDif>" + (lst_icms[0].vICMSDif).ToString("0.00").Replace(",", ".") + "</vICMSDif>");
                                    elementos.Append("<vICMS>" + (lst_icms[0].vlr_icms).ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    elementos.Append("</ICMS51>");
                                    elementos.Append("</ICMS>");
                                }
                                else if (lst_icms[0].cst == "60")
                                {
                                    // CST 60 fills vBCSTRet and vICMSSTRet from the vBCST and
                                    // vICMSST fields, each only when above zero.
                                    elementos.Append("<ICMS>");
                                    elementos.Append("<ICMS60>");
                                    elementos.Append("<orig>" + lst_icms[0].orig + "</orig>");
                                    elementos.Append("<CST>" + lst_icms[0].cst.ToString() + "</CST>");
                                    if (lst_icms[0].vBCST > 0)
                                    {
                                        elementos.Append("<vBCSTRet>" + (lst_icms[0].vBCST).ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                    }
                                    if (lst_icms[0].vICMSST > 0)
                                    {// NFE 4.00
                                        elementos.Append("<vICMSSTRet>" + (lst_icms[0].vICMSST).ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                    }
                                    elementos.Append("</ICMS60>");
                                    elementos.Append("</ICMS>");
                                }
                                else if (lst_icms[0].cst == "70")
                                {
                                    // CST 70 writes every reduction and substitution value
                                    // unconditionally, zeros included.
                                    elementos.Append("<ICMS>");
                                    elementos.Append("<ICMS70>");
                                    elementos.Append("<orig>" + lst_icms[0].orig + "</orig>");
                                    elementos.Append("<CST>" + lst_icms[0].cst.ToString() + "</CST>");
                                    elementos.Append("<modBC>" + lst_icms[0].modBC.ToString() + "</modBC>");
                                    elementos.Append("<pRedBC>" + (lst_icms[0].pRedBC).ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    elementos.Append("<vBC>" + (lst_icms[0].vBC.ToString() == string.Empty ? "0.00" : (lst_icms[0].vBC).ToString("0.00").Replace(",", ".")) + "</vBC>");
                                    elementos.Append("<pICMS>" + (lst_icms[0].percentual_icms).ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    elementos.Append("<vICMS>" + (lst_icms[0].vlr_icms).ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    elementos.Append("<modBCST>" + lst_icms[0].modBCST.ToString() + "</modBCST>");
                                    elementos.Append("<pMVAST>" + (lst_icms[0].pMVAST).ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    elementos.Append("<pRedBCST>" + (lst_icms[0].pRedBCST).ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    elementos.Append("<vBCST>" + (lst_icms[0].vBCST).ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    elementos.Append("<pICMSST>" + (lst_icms[0].pICMSST).ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    elementos.Append("<vICMSST>" + (lst_icms[0].vICMSST).ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    elementos.Append("</ICMS70>");
                                    elementos.Append("</ICMS>");
                                }
                                else if (lst_icms[0].cst == "Part")
                                {
                                    // This branch is reached only when the stored CST is the
                                    // literal text 'Part', and that same text is written into
                                    // <CST>.
                                    elementos.Append("<ICMS>");
                                    elementos.Append("<ICMSPart>");
                                    elementos.Append("<orig>" + lst_icms[0].orig + "</orig>");
                                    elementos.Append("<CST>" + lst_icms[0].cst.ToString() + "</CST>");
                                    elementos.Append("<modBC>" + lst_icms[0].modBC.ToString() + "</modBC>");
                                    elementos.Append("<vBC>" + (lst_icms[0].vBC.ToString() == string.Empty ? "0.00" : (lst_icms[0].vBC).ToString("0.00").Replace(",", ".")) + "</vBC>");
                                    elementos.Append("<pRedBC>" + (lst_icms[0].pRedBC).ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    elementos.Append("<pICMS>" + (lst_icms[0].percentual_icms).ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    elementos.Append("<vICMS>" + (lst_icms[0].vlr_icms).ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    elementos.Append("<modBCST>" + lst_icms[0].modBCST.ToString() + "</modBCST>");
                                    elementos.Append("<pMVAST>" + (lst_icms[0].pMVAST).ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    elementos.Append("<pRedBCST>" + (lst_icms[0].pRedBCST).ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    elementos.Append("<vBCST>" + (lst_icms[0].vBCST).ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    elementos.Append("<pICMSST>" + (lst_icms[0].pICMSST).ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    elementos.Append("<vICMSST>" + (lst_icms[0].vICMSST).ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    elementos.Append("<pBCOp>" + (lst_icms[0].pBCOp).ToString("0.00").Replace(",", ".") + "</pBCOp>");
                                    elementos.Append("<UFST>" + (lst_icms[0].UFST).ToString() + "</UFST>");
                                    elementos.Append("</ICMSPart>");
                                    elementos.Append("</ICMS>");
                                }
                                else if (lst_icms[0].cst == "ST")
                                {
                                    // Reached when the stored CST is the literal text 'ST'. The
                                    // retained and destination values come from their own fields,
                                    // not from vBCST or vICMSST.
                                    elementos.Append("<ICMS>");
                                    elementos.Append("<ICMSST>");
                                    elementos.Append("<orig>" + lst_icms[0].orig + "</orig>");
                                    elementos.Append("<CST>" + lst_icms[0].cst.ToString() + "</CST>");
                                    elementos.Append("<vBCSTRet>" + (lst_icms[0].vBCSTRet).ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                    elementos.Append("<vICMSSTRet>" + (lst_icms[0].vICMSSTRet).ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                    elementos.Append("<vBCSTDest>" + (lst_icms[0].vBCSTDest).ToString("0.00").Replace(",", ".") + "</vBCSTDest>");
                                    elementos.Append("<vICMSSTDest>" + (lst_icms[0].vICMSSTDest).ToString("0.00").Replace(",", ".") + "</vICMSSTDest>");
                                    elementos.Append("</ICMSST>");
                                    elementos.Append("</ICMS>");
                                }
                                else if (lst_icms[0].cst == "101")
                                {
                                    // Codes from 101 onwards are written in <CSOSN> instead of
                                    // <CST>. 101 adds only the credit percentage and amount.
                                    elementos.Append("<ICMS>");
                                    elementos.Append("<ICMSSN101>");
                                    elementos.Append("<orig>" + lst_icms[0].orig + "</orig>");
                                    elementos.Append("<CSOSN>" + lst_icms[0].cst + "</CSOSN>");
                                    elementos.Append("<pCredSN>" + (lst_icms[0].pCredSN).ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                    elementos.Append("<vCredICMSSN>" + (lst_icms[0].vCredICMSSN).ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                    elementos.Append("</ICMSSN101>");
                                    elementos.Append("</ICMS>");
                                }
                                else if (lst_icms[0].cst == "102" || lst_icms[0].cst == "103" || lst_icms[0].cst == "300" || lst_icms[0].cst == "400")
                                {
                                    // CSOSN 102, 103, 300 and 400 share ICMSSN102 and carry only
                                    // origin and code.
                                    elementos.Append("<ICMS>");
                                    elementos.Append("<ICMSSN102>");
                                    elementos.Append("<orig>" + lst_icms[0].orig + "</orig>");
                                    elementos.Append("<CSOSN>" + lst_icms[0].cst + "</CSOSN>");
                                    elementos.Append("</ICMSSN102>");
                                    elementos.Append("</ICMS>");
                                }
                                else if (lst_icms[0].cst == "201")
                                {
                                    // CSOSN 201 writes pMVAST and pRedBCST only when above zero,
                                    // and the substitution and credit fields always.
                                    elementos.Append("<ICMS>");
                                    elementos.Append("<ICMSSN201>");
                                    elementos.Append("<orig>" + lst_icms[0].orig + "</orig>");
                                    elementos.Append("<CSOSN>" + lst_icms[0].cst + "</CSOSN>");
                                    elementos.Append("<modBCST>" + lst_icms[0].modBCST + "</modBCST>");
                                    if (lst_icms[0].pMVAST > 0)
                                    {
                                        elementos.Append("<pMVAST>" + (lst_icms[0].pMVAST).ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    }
                                    if (lst_icms[0].pRedBCST > 0)
                                    {
                                        elementos.Append("<pRedBCST>" + (lst_icms[0].pRedBCST).ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    }
                                    elementos.Append("<vBCST>" + (lst_icms[0].vBCST).ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    elementos.Append("<pICMSST>" + (lst_icms[0].pICMSST).ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    elementos.Append("<vICMSST>" + (lst_icms[0].vICMSST).ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    elementos.Append("<pCredSN>" + (lst_icms[0].pCredSN).ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                    elementos.Append("<vCredICMSSN>" + (lst_icms[0].vCredICMSSN).ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                    elementos.Append("</ICMSSN201>");
                                    elementos.Append("</ICMS>");
                                }
                                else if (lst_icms[0].cst == "202" || lst_icms[0].cst == "203")
                                {
                                    // CSOSN 202 and 203 share ICMSSN202: the same substitution
                                    // fields as 201 but without the credit values.
                                    elementos.Append("<ICMS>");
                                    elementos.Append("<ICMSSN202>");
                                    elementos.Append("<orig>" + lst_icms[0].orig + "</orig>");
                                    elementos.Append("<CSOSN>" + lst_icms[0].cst + "</CSOSN>");
                                    elementos.Append("<modBCST>" + lst_icms[0].modBCST + "</modBCST>");
                                    if (lst_icms[0].pMVAST > 0)
                                    {
                                        elementos.Append("<pMVAST>" + (lst_icms[0].pMVAST).ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    }
                                    if (lst_icms[0].pRedBCST > 0)
                                    {
                                        elementos.Append("<pRedBCST>" + (lst_icms[0].pRedBCST).ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    }
                                    elementos.Append("<vBCST>" + (lst_icms[0].vBCST).ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    elementos.Append("<pICMSST>" + (lst_icms[0].pICMSST).ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    elementos.Append("<vICMSST>" + (lst_icms[0].vICMSST).ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    elementos.Append("</ICMSSN202>");
                                    elementos.Append("</ICMS>");
                                }
                                else if (lst_icms[0].cst == "500")
                                {
                                    // CSOSN 500 writes the retained base and amount from vBCSTRet
                                    // and vICMSSTRet, including zeros.
                                    elementos.Append("<ICMS>");
                                    elementos.Append("<ICMSSN500>");
                                    elementos.Append("<orig>" + lst_icms[0].orig + "</orig>");
                                    elementos.Append("<CSOSN>" + lst_icms[0].cst + "</CSOSN>");
                                    elementos.Append("<vBCSTRet>" + (lst_icms[0].vBCSTRet).ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                    elementos.Append("<vICMSSTRet>" + (lst_icms[0].vICMSSTRet).ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                    elementos.Append("</ICMSSN500>");
                                    elementos.Append("</ICMS>");
                                }
                                else if (lst_icms[0].cst == "900")
                                {
                                    // CSOSN 900 writes its own ICMS and substitution values;
                                    // pRedBC, pMVAST and pRedBCST appear only when above zero.
                                    elementos.Append("<ICMS>");
                                    elementos.Append("<ICMSSN900>");
                                    elementos.Append("<orig>" + lst_icms[0].orig + "</orig>");
                                    elementos.Append("<CSOSN>" + lst_icms[0].cst + "</CSOSN>");
                                    elementos.Append("<modBC>" + lst_icms[0].modBC.ToString() + "</modBC>");
                                    elementos.Append("<vBC>" + (lst_icms[0].vBC).ToString("0.00").Replace(",", ".") + "</vBC>");
                                    if(lst_icms[0].pRedBC > 0)
                                    {
                                        elementos.Append("<pRedBC>" + (lst_icms[0].pRedBC).ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    }
                                    elementos.Append("<pICMS>" + (lst_icms[0].percentual_icms).ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    elementos.Append("<vICMS>" + (lst_icms[0].vlr_icms).ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    elementos.Append("<modBCST>" + lst_icms[0].modBCST.ToString() + "</modBCST>");
                                    if (lst_icms[0].pMVAST > 0)
                                    {
                                        elementos.Append("<pMVAST>" + (lst_icms[0].pMVAST).ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    }
                                    if (lst_icms[0].pRedBCST > 0)
                                    {
                                        elementos.Append("<pRedBCST>" + (lst_icms[0].pRedBCST).ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    }
                                    elementos.Append("<vBCST>" + (lst_icms[0].vBCST).ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    elementos.Append("<pICMSST>" + (lst_icms[0].pICMSST).ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    elementos.Append("<vICMSST>" + (lst_icms[0].vICMSST).ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    elementos.Append("<pCredSN>" + (lst_icms[0].pCredSN).ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                    elementos.Append("<vCredICMSSN>" + (lst_icms[0].vCredICMSSN).ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                    elementos.Append("</ICMSSN900>");
                                    elementos.Append("</ICMS>");
                                }
                                else if (lst_icms[0].cst == "99" || lst_icms[0].cst == "90")
                                {
                                    // CSTs 90 and 99 both become ICMS90 with base, rate and amount
                                    // only, and the stored code is written as it is.
                                    elementos.Append("<ICMS>");
                                    elementos.Append("<ICMS90>");
                                    elementos.Append("<orig>" + lst_icms[0].orig + "</orig>");
                                    elementos.Append("<CST>" + lst_icms[0].cst + "</CST>");
                                    elementos.Append("<modBC>" + lst_icms[0].modBC + "</modBC>");
                                    elementos.Append("<vBC>" + (lst_icms[0].vBC.ToString() == string.Empty ? "0.00" : (lst_icms[0].vBC).ToString("0.00").Replace(",", ".")) + "</vBC>");
                                    elementos.Append("<pICMS>" + (lst_icms[0].percentual_icms).ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    elementos.Append("<vICMS>" + (lst_icms[0].vlr_icms).ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    elementos.Append("</ICMS90>");
                                    elementos.Append("</ICMS>");
                                }
                            }

                            // The IPI group is considered only when the company is flagged as
                            // industry ('S' in either case). Without an IPI row for the item, no
                            // IPI group is written.
                            if (listaEmpresa[0].industria.ToUpper() == "S")
                            {
                                GNFE_NF_Ipi gnfe_ipi = new GNFE_NF_Ipi();
                                gnfe_ipi.cod_empresa = gnfe_nf_header.cod_empresa;
                                gnfe_ipi.numr_nf = int.Parse(gnfe_nf_header.numr_nf.ToString());
                                gnfe_ipi.numr_serie = gnfe_nf_header.numr_serie;
                                gnfe_ipi.item = _lstItensGerarXML[i].item;
                                List<GNFE_NF_Ipi> lst_ipi = GNFE_NF_IpiFacade.Instance.ListGNFE_NF_Ipi(gnfe_ipi);
                                if (lst_ipi.Count > 0)
                                {
                                    // CSTs 00, 49, 50 and 99 write IPITrib with base, rate and
                                    // amount. Any other code writes IPINT with the CST alone. Both
                                    // carry cEnq from the row.
                                    if (lst_ipi[0].cst == "00" || lst_ipi[0].cst == "49" || lst_ipi[0].cst == "50" || lst_ipi[0].cst == "99")
                                    {
                                        elementos.Append("<IPI>");
                                        elementos.Append("<cEnq>" + lst_ipi[0].cenq + "</cEnq>");
                                        elementos.Append("<IPITrib>");
                                        elementos.Append("<CST>" + lst_ipi[0].cst + "</CST>");
                                        // IPI values pass through ToString and double.Parse before
                                        // formatting, so they must read back as numbers under the
                                        // current culture.
                                        elementos.Append("<vBC>" + (double.Parse(lst_ipi[0].base_ipi.ToString())).ToString("0.00").Replace(",", ".") + "</vBC>");
                                        elementos.Append("<pIPI>" + (double.Parse(lst_ipi[0].percentual_ipi.ToString())).ToString("0.00").Replace(",", ".") + "</pIPI>");
                                        elementos.Append("<vIPI>" + (double.Parse(lst_ipi[0].vlr_ipi.ToString())).ToString("0.00").Replace(",", ".") + "</vIPI>");
                                        elementos.Append("</IPITrib>");
                                        elementos.Append("</IPI>");
                                    }
                                    else
                                    {
                                        elementos.Append("<IPI>");
                                        elementos.Append("<cEnq>" + lst_ipi[0].cenq + "</cEnq>");
                                        elementos.Append("<IPINT>");
                                        elementos.Append("<CST>" + lst_ipi[0].cst + "</CST>");
                                        elementos.Append("</IPINT>");
                                        elementos.Append("</IPI>");
                                    }
                                }
                            }

                            // The import tax group is written for every item whose CFOP starts
                            // with 3 or 7, with base, customs expenses, II and IOF as stored.
                            if (_lstItensGerarXML[i].cod_cfop.Substring(0, 1) == "3" ||
                                _lstItensGerarXML[i].cod_cfop.Substring(0, 1) == "7")
                            {
                                // Este grupo soment deve ser preenchido caso as notas sejam de importação
                                elementos.Append("<II>");
                                elementos.Append("<vBC>" + (_lstItensGerarXML[i].vlr_bc_II).ToString("0.00").Replace(",", ".") + "</vBC>");
                                elementos.Append("<vDespAdu>" + (_lstItensGerarXML[i].vlr_desp_aduan).ToString("0.00").Replace(",", ".") + "</vDespAdu>");
                                elementos.Append("<vII>" + (_lstItensGerarXML[i].vlr_ii).ToString("0.00").Replace(",", ".") + "</vII>");
                                elementos.Append("<vIOF>" + (_lstItensGerarXML[i].vlr_iof).ToString("0.00").Replace(",", ".") + "</vIOF>");
                                elementos.Append("</II>");
                            }

                            // The PIS row is filtered by company, number, item and series.
                            GNFE_NF_Pis gnfe_pis = new GNFE_NF_Pis();
                            gnfe_pis.cod_empresa = gnfe_nf_header.cod_empresa;
                            gnfe_pis.numr_nf = int.Parse(gnfe_nf_header.numr_nf.ToString());
                            gnfe_pis.item = _lstItensGerarXML[i].item;
                            gnfe_pis.numr_serie = gnfe_nf_header.numr_serie;

                            List<GNFE_NF_Pis> lst_pis = GNFE_NF_PisFacade.Instance.ListGNFE_NF_Pis(gnfe_pis);

                            elementos.Append("<PIS>");
                            // The first PIS row is read without a count check, so an item with no
                            // PIS row throws here. A CST not handled below leaves an empty
                            // <PIS></PIS>.
                            if (lst_pis[0].cst == "01" || lst_pis[0].cst == "02")
                            {
                                elementos.Append("<PISAliq>");
                                elementos.Append("<CST>" + lst_pis[0].cst + "</CST>");
                                elementos.Append("<vBC>" + (lst_pis[0].base_pis.ToString() == string.Empty ? "0.00" : (double.Parse(lst_pis[0].base_pis.ToString())).ToString("0.00").Replace(",", ".")) + "</vBC>");
                                elementos.Append("<pPIS>" + (double.Parse(lst_pis[0].percentual_pis.ToString())).ToString("0.00").Replace(",", ".") + "</pPIS>");
                                elementos.Append("<vPIS>" + (double.Parse(lst_pis[0].vlr_pis.ToString())).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                elementos.Append("</PISAliq>");
                            }
                            else if (lst_pis[0].cst == "03")
                            {
                                // CST 03 uses the item quantity with four decimals as the base and
                                // vAliqProd as the per-unit rate.
                                elementos.Append("<PISQtde>");
                                elementos.Append("<CST>" + lst_pis[0].cst + "</CST>");
                                elementos.Append("<qBCProd>" + (_lstItensGerarXML[i].qtde).ToString("0.0000").Replace(",", ".") + "</qBCProd>");
                                elementos.Append("<vAliqProd>" + (double.Parse((lst_pis[0].vAliqProd).ToString()).ToString("0.0000").Replace(",", ".")) + "</vAliqProd>");
                                elementos.Append("<vPIS>" + (double.Parse(lst_pis[0].vlr_pis.ToString())).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                elementos.Append("</PISQtde>");
                            }
                            else if (lst_pis[0].cst == "04" || lst_pis[0].cst == "06" || lst_pis[0].cst == "07" || lst_pis[0].cst == "08" || lst_pis[0].cst == "09")
                            {
                                elementos.Append("<PISNT>");
                                elementos.Append("<CST>" + lst_pis[0].cst + "</CST>");
                                elementos.Append("</PISNT>");
                            }
                            else if (lst_pis[0].cst == "99")
                            {
                                // CST 99 always writes zero base, rate and amount, whatever the
                                // stored row holds.
                                elementos.Append("<PISOutr>");
                                elementos.Append("<CST>99</CST>");
                                elementos.Append("<vBC>0.00</vBC>");
                                elementos.Append("<pPIS>0.00</pPIS>");
                                elementos.Append("<vPIS>0.00</vPIS>");
                                elementos.Append("</PISOutr>");
                            }
                            else if (lst_pis[0].cst == "71" || lst_pis[0].cst == "49" || lst_pis[0].cst == "50")
                            {
                                // CSTs 71, 49 and 50 write the stored base, rate and amount inside
                                // PISOutr.
                                elementos.Append("<PISOutr>");
                                elementos.Append("<CST>" + lst_pis[0].cst + "</CST>");
                                elementos.Append("<vBC>" + (lst_pis[0].base_pis.ToString() == string.Empty ? "0.00" : (double.Parse(lst_pis[0].base_pis.ToString())).ToString("0.00").Replace(",", ".")) + "</vBC>");
                                elementos.Append("<pPIS>" + (double.Parse(lst_pis[0].percentual_pis.ToString())).ToString("0.00").Replace(",", ".") + "</pPIS>");
                                elementos.Append("<vPIS>" + (double.Parse(lst_pis[0].vlr_pis.ToString())).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                elementos.Append("</PISOutr>");
                            }
                            elementos.Append("</PIS>");

                            // COFINS follows the PIS pattern: filtered by the same keys, with the
                            // first row read directly.
                            GNFE_NF_Cofins gnfe_cofins = new GNFE_NF_Cofins();
                            gnfe_cofins.cod_empresa = gnfe_nf_header.cod_empresa;
                            gnfe_cofins.numr_nf = int.Parse(gnfe_nf_header.numr_nf.ToString());
                            gnfe_cofins.item = _lstItensGerarXML[i].item;
                            gnfe_cofins.numr_serie = gnfe_nf_header.numr_serie;

                            List<GNFE_NF_Cofins> lst_cofins = GNFE_NF_CofinsFacade.Instance.ListGNFE_NF_Cofins(gnfe_cofins);
                            elementos.Append("<COFINS>");
                            // As with PIS, a missing row throws and an unhandled CST leaves an
                            // empty <COFINS></COFINS>.
                            if (lst_cofins[0].cst == "01" || lst_cofins[0].cst == "02")
                            {
                                elementos.Append("<COFINSAliq>");
                                elementos.Append("<CST>" + lst_cofins[0].cst + "</CST>");
                                elementos.Append("<vBC>" + (lst_cofins[0].base_cofins.ToString() == string.Empty ? "0.00" : (lst_cofins[0].base_cofins).ToString("0.00").Replace(",", ".")) + "</vBC>");
                                elementos.Append("<pCOFINS>" + (lst_cofins[0].percentual_cofins).ToString("0.00").Replace(",", ".") + "</pCOFINS>");
                                elementos.Append("<vCOFINS>" + (lst_cofins[0].vlr_cofins).ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                elementos.Append("</COFINSAliq>");
                            }
                            else if (lst_cofins[0].cst == "03")
                            {
                                elementos.Append("<COFINSQtde>");
                                elementos.Append("<CST>" + lst_cofins[0].cst + "</CST>");
                                elementos.Append("<qBCProd>" + (_lstItensGerarXML[i].qtde).ToString("0.0000").Replace(",", ".") + "</qBCProd>");
                                elementos.Append("<vAliqProd>" + (double.Parse((lst_cofins[0].vAliqProd).ToString()).ToString("0.0000").Replace(",", ".")) + "</vAliqProd>");
                                elementos.Append("<vCOFINS>" + (double.Parse((lst_cofins[0].vlr_cofins).ToString()).ToString("0.00").Replace(",", ".")) + "</vCOFINS>");
                                elementos.Append("</COFINSQtde>");
                            }
                            else if (lst_cofins[0].cst == "04" || lst_cofins[0].cst == "06" || lst_cofins[0].cst == "07" || lst_cofins[0].cst == "08" || lst_cofins[0].cst == "09")
                            {
                                elementos.Append("<COFINSNT>");
                                elementos.Append("<CST>" + lst_cofins[0].cst + "</CST>");
                                elementos.Append("</COFINSNT>");
                            }
                            else if (lst_cofins[0].cst == "99")
                            {
                                // Unlike PIS CST 99, COFINS CST 99 writes the quantity-based
                                // fields qBCProd and vAliqProd as zeros rather than a value base
                                // and rate.
                                elementos.Append("<COFINSOutr>");
                                elementos.Append("<CST>99</CST>");
                                elementos.Append("<qBCProd>0.0000</qBCProd>");
                                elementos.Append("<vAliqProd>0.0000</vAliqProd>");
                                elementos.Append("<vCOFINS>0.00</vCOFINS>");
                                elementos.Append("</COFINSOutr>");
                            }
                            else if (lst_cofins[0].cst == "71" || lst_cofins[0].cst == "49" || lst_cofins[0].cst == "50")
                            {
                                elementos.Append("<COFINSOutr>");
                                elementos.Append("<CST>" + lst_cofins[0].cst + "</CST>");
                                elementos.Append("<vBC>" + (lst_cofins[0].base_cofins.ToString() == string.Empty ? "0.00" : (lst_cofins[0].base_cofins).ToString("0.00").Replace(",", ".")) + "</vBC>");
                                elementos.Append("<pCOFINS>" + (lst_cofins[0].percentual_cofins).ToString("0.00").Replace(",", ".") + "</pCOFINS>");
                                elementos.Append("<vCOFINS>" + (lst_cofins[0].vlr_cofins).ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                elementos.Append("</COFINSOutr>");
                            }
                            elementos.Append("</COFINS>");

                            // Any service item sets temItemServico, which is reset for each
                            // invoice.
                            if (_lstItensGerarXML[i].item_servico != null && _lstItensGerarXML[i].item_servico.ToString().ToUpper() == "S")
                            {
                                // Any service item flips the flag for the whole invoice and writes
                                // its own ISSQN group from the line's values.
                                temItemServico = true;
                                elementos.Append("<ISSQN>");
                                elementos.Append("<vBC>" + (_lstItensGerarXML[i].vBaseISSQN).ToString("0.00").Replace(",", ".") + "</vBC>");
                                elementos.Append("<vAliq>" + (_lstItensGerarXML[i].vAliqISSQN).ToString("0.00").Replace(",", ".") + "</vAliq>");
                                elementos.Append("<vISSQN>" + (_lstItensGerarXML[i].vISSQN).ToString("0.00").Replace(",", ".") + "</vISSQN>");
                                elementos.Append("<cMunFG>" + _lstItensGerarXML[i].cMunFG + "</cMunFG>");
                                elementos.Append("<cListServ>" + _lstItensGerarXML[i].cListServ + "</cListServ>");
                                elementos.Append("<cSitTrib>" + _lstItensGerarXML[i].cSitTributISSQN + "</cSitTrib>");
                                elementos.Append("</ISSQN>");
                            }

                            // The interstate destination group needs all of these: a final
                            // consumer, different recipient and issuer states, indIEDest 9, an
                            // ICMS row, and a CFOP starting with 6 or 2. For example, a
                            // final-consumer sale from SP to RJ with CFOP 6102 qualifies, but CFOP
                            // 5102 does not.
                            if (gnfe_nf_header.consumidor_final.ToUpper().Equals("S") && gnfe_nf_header.uf_destinatario != gnfe_nf_header.uf_emitente && gnfe_nf_header.indIEDest == "9")
                            {
                                if (lst_icms.Count > 0 && (_lstItensGerarXML[i].cod_cfop.Substring(0, 1).ToString() == "6" || _lstItensGerarXML[i].cod_cfop.Substring(0, 1).ToString() == "2"))
                                {
                                    elementos.Append("<ICMSUFDest>");
                                    elementos.Append("<vBCUFDest>" + (lst_icms[0].vBCUFDest).ToString("0.00").Replace(",", ".") + "</vBCUFDest>");
                                    elementos.Append("<pFCPUFDest>" + (lst_icms[0].pFCPUFDest).ToString("0.00").Replace(",", ".") + "</pFCPUFDest>");
                                    elementos.Append("<pICMSUFDest>" + (lst_icms[0].pICMSUFDest).ToString("0.00").Replace(",", ".") + "</pICMSUFDest>");
                                    elementos.Append("<pICMSInter>" + (lst_icms[0].pICMSInter).ToString("0.00").Replace(",", ".") + "</pICMSInter>");
                                    elementos.Append("<pICMSInterPart>" + (lst_icms[0].pICMSInterPart).ToString("0.00").Replace(",", ".") + "</pICMSInterPart>");
                                    elementos.Append("<vFCPUFDest>" + (lst_icms[0].vFCPUFDest).ToString("0.00").Replace(",", ".") + "</vFCPUFDest>");
                                    elementos.Append("<vICMSUFDest>" + (lst_icms[0].vICMSUFDest).ToString("0.00").Replace(",", ".") + "</vICMSUFDest>");
                                    elementos.Append("<vICMSUFRemet>" + (lst_icms[0].vICMSUFRemet).ToString("0.00").Replace(",", ".") + "</vICMSUFRemet>");
                                    elementos.Append("</ICMSUFDest>");
                                }
                            }

                            elementos.Append("</imposto>");

                            if (_lstItensGerarXML[i].infAdProd != string.Empty)
                            {
                                elementos.Append("<infAdProd>" + TextoXml(_lstItensGerarXML[i].infAdProd) + "</infAdProd>");
                            }
                            elementos.Append("</det>");
                        }
                        // Invoice totals come from header fields and are not summed from the items
                        // written above.
                        elementos.Append("<total>");
                        elementos.Append("<ICMSTot>");
                        elementos.Append("<vBC>" + (gnfe_nf_header.base_calc_icms.ToString() == string.Empty ? "0.00" : (gnfe_nf_header.base_calc_icms).ToString("0.00").Replace(",", ".")) + "</vBC>");
                        elementos.Append("<vICMS>" + (gnfe_nf_header.vlr_icms.ToString() == string.Empty ? "0.00" : (gnfe_nf_header.vlr_icms).ToString("0.00").Replace(",", ".")) + "</vICMS>");
                        // A zero or negative desonerated total is written as 0.00.
                        elementos.Append("<vICMSDeson>" + ((gnfe_nf_header.vICMSDeson > 0) ? (gnfe_nf_header.vICMSDeson).ToString("0.00").Replace(",", ".") : "0.00") + "</vICMSDeson>");

                        if (gnfe_nf_header.consumidor_final.ToUpper().Equals("S") && gnfe_nf_header.uf_destinatario != gnfe_nf_header.uf_emitente && gnfe_nf_header.indIEDest == "9")
                        {
                            // At invoice level the destination totals need only one line with a
                            // CFOP starting with 6 or 2; unlike the item group, no ICMS row is
                            // required.
                            if (_lstItensGerarXML.Where(p => p.cod_cfop.Substring(0, 1).ToString() == "6").Count() > 0 || _lstItensGerarXML.Where(p => p.cod_cfop.Substring(0, 1).ToString() == "2").Count() > 0)
                            {
                                elementos.Append("<vFCPUFDest>" + (gnfe_nf_header.vFCPUFDest).ToString("0.00").Replace(",", ".") + "</vFCPUFDest>");
                                elementos.Append("<vICMSUFDest>" + (gnfe_nf_header.vICMSUFDest).ToString("0.00").Replace(",", ".") + "</vICMSUFDest>");
                                elementos.Append("<vICMSUFRemet>" + (gnfe_nf_header.vICMSUFRemet).ToString("0.00").Replace(",", ".") + "</vICMSUFRemet>");
                            }
                        }
                        // Substitution base, substitution amount, product total and import tax are
                        // written with two decimals and no fallback.
                        elementos.Append("<vBCST>" + (gnfe_nf_header.VBCST).ToString("0.00").Replace(",", ".") + "</vBCST>");
                        elementos.Append("<vST>" + (gnfe_nf_header.VST).ToString("0.00").Replace(",", ".") + "</vST>");
                        elementos.Append("<vProd>" + (gnfe_nf_header.tot_produtos).ToString("0.00").Replace(",", ".") + "</vProd>");
                        elementos.Append("<vFrete>" + (gnfe_nf_header.tot_frete.ToString() == string.Empty ? "0.00" : (gnfe_nf_header.tot_frete).ToString("0.00").Replace(",", ".")) + "</vFrete>");
                        elementos.Append("<vSeg>" + (gnfe_nf_header.tot_seguro.ToString() == string.Empty ? "0.00" : (gnfe_nf_header.tot_seguro).ToString("0.00").Replace(",", ".")) + "</vSeg>");
                        elementos.Append("<vDesc>" + (gnfe_nf_header.tot_desconto.ToString() == string.Empty ? "0.00" : (gnfe_nf_header.tot_desconto).ToString("0.00").Replace(",", ".")) + "</vDesc>");
                        elementos.Append("<vII>" + (gnfe_nf_header.VII).ToString("0.00").Replace(",", ".") + "</vII>");
                        elementos.Append("<vIPI>" + (gnfe_nf_header.vlr_ipi.ToString() == string.Empty ? "0.00" : (gnfe_nf_header.vlr_ipi).ToString("0.00").Replace(",", ".")) + "</vIPI>");
                        elementos.Append("<vPIS>" + (gnfe_nf_header.tot_pis.ToString() == string.Empty ? "0.00" : (gnfe_nf_header.tot_pis).ToString("0.00").Replace(",", ".")) + "</vPIS>");
                        elementos.Append("<vCOFINS>" + (gnfe_nf_header.tot_cofins.ToString() == string.Empty ? "0.00" : (gnfe_nf_header.tot_cofins).ToString("0.00").Replace(",", ".")) + "</vCOFINS>");
                        elementos.Append("<vOutro>" + (gnfe_nf_header.tot_outros.ToString() == string.Empty ? "0.00" : (gnfe_nf_header.tot_outros).ToString("0.00").Replace(",", ".")) + "</vOutro>");
                        // vNF is the stored header total, written as it is and not checked against
                        // the sum of the other totals.
                        elementos.Append("<vNF>" + (gnfe_nf_header.tot_nf.ToString() == string.Empty ? "0.00" : (gnfe_nf_header.tot_nf).ToString("0.00").Replace(",", ".")) + "</vNF>");

                        if (gnfe_nf_header.consumidor_final.ToUpper().Equals("S"))
                        {
                            // As at item level, the tax total is written only for a final
                            // consumer.
                            elementos.Append("<vTotTrib>" + (gnfe_nf_header.tot_impostos.ToString() == string.Empty ? "0.00" : (gnfe_nf_header.tot_impostos).ToString("0.00").Replace(",", ".")) + "</vTotTrib>");
                        }
                        elementos.Append("</ICMSTot>");
                        // The ISSQN totals depend on temItemServico, so they follow whether this
                        // invoice has any service item.
                        if (temItemServico == true)
                        {
                            // The service totals come from the header's service fields and are
                            // written only when some item set the service flag.
                            elementos.Append("<ISSQNtot>");
                            elementos.Append("<vServ>" + (gnfe_nf_header.tot_servicos).ToString("0.00").Replace(",", ".") + "</vServ>");
                            elementos.Append("<vBC>" + (gnfe_nf_header.bc_servicos).ToString("0.00").Replace(",", ".") + "</vBC>");
                            elementos.Append("<vISS>" + (gnfe_nf_header.tot_iss).ToString("0.00").Replace(",", ".") + "</vISS>");
                            elementos.Append("<vPIS>" + (gnfe_nf_header.tot_pis_ss).ToString("0.00").Replace(",", ".") + "</vPIS>");
                            elementos.Append("<vCOFINS>" + (gnfe_nf_header.tot_cofins_ss).ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                            elementos.Append("</ISSQNtot>");
                        }

                        elementos.Append("</total>");
                        elementos.Append("<transp>");
                        // An empty freight mode is written as 9.
                        elementos.Append("<modFrete>" + (gnfe_nf_header.tp_frete.ToString() == string.Empty ? "9" : gnfe_nf_header.tp_frete.ToString()) + "</modFrete>");

                        // Carrier data follows this order: a header with both carrier CNPJ and
                        // name writes those; otherwise freight mode 0 names the issuer, 1 names
                        // the recipient, and 2 uses the carrier fields again. Any other mode
                        // writes no transporta group.
                        if (gnfe_nf_header.cnpj_transp != string.Empty && gnfe_nf_header.nome_transp != string.Empty)
                        {
                            elementos.Append("<transporta>");
                            elementos.Append("<CNPJ>" + gnfe_nf_header.cnpj_transp + "</CNPJ>");
                            elementos.Append("<xNome>" + TextoXml(gnfe_nf_header.nome_transp) + "</xNome>");
                            elementos.Append("<IE>" + (gnfe_nf_header.inscr_est_transp == string.Empty ? "ISENTO" : gnfe_nf_header.inscr_est_transp) + "</IE>");
                            elementos.Append("<xEnder>" + TextoXml(gnfe_nf_header.endereco_transp) + "</xEnder>");
                            elementos.Append("<xMun>" + TextoXml(gnfe_nf_header.municipio_transp) + "</xMun>");
                            elementos.Append("<UF>" + gnfe_nf_header.uf_transp + "</UF>");
                            elementos.Append("</transporta>");
                        }
                        else if (gnfe_nf_header.tp_frete.ToString() == "0")
                        {
                            // With freight mode 0 and no complete carrier, the issuer's own data
                            // is written as carrier.
                            elementos.Append("<transporta>");
                            // The issuer CNPJ loses its mask characters, as in the emit block.
                            elementos.Append("<CNPJ>" + gnfe_nf_header.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                            elementos.Append("<xNome>" + TextoXml(gnfe_nf_header.nome_razao_emitente) + "</xNome>");
                            elementos.Append("<IE>" + (gnfe_nf_header.inscr_est_emitente == string.Empty ? "ISENTO" : gnfe_nf_header.inscr_est_emitente) + "</IE>");
                            elementos.Append("<xEnder>" + TextoXml(gnfe_nf_header.logradouro_emitente) + "</xEnder>");
                            elementos.Append("<xMun>" + TextoXml(gnfe_nf_header.nome_cida_emitente) + "</xMun>");
                            elementos.Append("<UF>" + gnfe_nf_header.uf_emitente + "</UF>");
                            elementos.Append("</transporta>");
                        }
                        else if (gnfe_nf_header.tp_frete.ToString() == "1")
                        {
                            elementos.Append("<transporta>");

                            // With freight mode 1, the recipient is the carrier: CNPJ is preferred
                            // over CPF, and with neither no document tag is written.
                            if (gnfe_nf_header.cnpj_destinatario != null && !gnfe_nf_header.cnpj_destinatario.Equals(string.Empty))
                                elementos.Append("<CNPJ>" + gnfe_nf_header.cnpj_destinatario + "</CNPJ>");
                            else if (gnfe_nf_header.cpf_destinatario != null && !gnfe_nf_header.cpf_destinatario.Equals(string.Empty))
                                elementos.Append("<CPF>" + gnfe_nf_header.cpf_destinatario + "</CPF>");

                            elementos.Append("<xNome>" + TextoXml(gnfe_nf_header.nome_razao_destinatario) + "</xNome>");
                            // An empty recipient state registration becomes ISENTO here, which
                            // differs from the dest group, where the tag is simply omitted.
                            elementos.Append("<IE>" + (gnfe_nf_header.inscr_est_destinatario == string.Empty ? "ISENTO" : gnfe_nf_header.inscr_est_destinatario) + "</IE>");
                            elementos.Append("<xEnder>" + TextoXml(gnfe_nf_header.logradouro_destinatario) + "</xEnder>");
                            elementos.Append("<xMun>" + TextoXml(gnfe_nf_header.nome_cida_destinatario) + "</xMun>");

                            if (gnfe_nf_header.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                            {
                                elementos.Append("<UF>" + gnfe_nf_header.uf_destinatario + "</UF>");
                            }
                            else
                            {
                                elementos.Append("<UF>EX</UF>");
                            }

                            elementos.Append("</transporta>");
                        }
                        else if (gnfe_nf_header.tp_frete.ToString() == "2")
                        {
                            elementos.Append("<transporta>");

                            // With freight mode 2, a carrier CPF is preferred and the carrier CNPJ
                            // is the fallback; no city is written in this branch.
                            if (!string.IsNullOrEmpty(gnfe_nf_header.cpf_transp))
                                elementos.Append("<CPF>" + gnfe_nf_header.cpf_transp + "</CPF>");
                            else
                                elementos.Append("<CNPJ>" + gnfe_nf_header.cnpj_transp + "</CNPJ>");

                            elementos.Append("<xNome>" + TextoXml(gnfe_nf_header.nome_transp) + "</xNome>");
                            elementos.Append("<IE>" + (gnfe_nf_header.inscr_est_transp == string.Empty ? "ISENTO" : gnfe_nf_header.inscr_est_transp) + "</IE>");
                            elementos.Append("<xEnder>" + TextoXml(gnfe_nf_header.endereco_transp) + "</xEnder>");
                            elementos.Append("<UF>" + gnfe_nf_header.uf_transp + "</UF>");
                            elementos.Append("</transporta>");
                        }

                        // A single vol group is written, with qVol and nVol both taken from
                        // qtde_transp. An empty species or brand is written as a dot.
                        elementos.Append("<vol>");
                        elementos.Append("<qVol>" + gnfe_nf_header.qtde_transp + "</qVol>");
                        elementos.Append("<esp>" + TextoXml(gnfe_nf_header.especie_transp.ToString() == string.Empty ? "." : gnfe_nf_header.especie_transp.ToString()) + "</esp>");
                        elementos.Append("<marca>" + TextoXml(gnfe_nf_header.marca_transp.ToString() == string.Empty ? "." : gnfe_nf_header.marca_transp.ToString()) + "</marca>");
                        elementos.Append("<nVol>" + gnfe_nf_header.qtde_transp + "</nVol>");
                        // Weights use three decimals: 12.5 kg is written 12.500.
                        elementos.Append("<pesoL>" + gnfe_nf_header.peso_liquido_transp.ToString("0.000").Replace(",", ".") + "</pesoL>");
                        elementos.Append("<pesoB>" + gnfe_nf_header.peso_bruto_transp.ToString("0.000").Replace(",", ".") + "</pesoB>");
                        elementos.Append("</vol>");
                        elementos.Append("</transp>");

                        // Instalments are read and written only for purpose 1 invoices, and none
                        // at all when no rows are found.
                        if (gnfe_nf_header.finNFE == "1")
                        {
                            GNFE_NF_Duplicatas gnfe_nf_duplicatas = new GNFE_NF_Duplicatas();
                            gnfe_nf_duplicatas.cod_empresa = gnfe_nf_header.cod_empresa;
                            gnfe_nf_duplicatas.numr_nf = int.Parse(gnfe_nf_header.numr_nf.ToString());
                            gnfe_nf_duplicatas.numr_serie = gnfe_nf_header.numr_serie;
                            List<GNFE_NF_Duplicatas> lstNfeDuplicatasGerarXML = GNFE_NF_DuplicatasFacade.Instance.ListGNFE_NF_Lines(gnfe_nf_duplicatas);

                            if (lstNfeDuplicatasGerarXML.Count > 0)
                            {
                                elementos.Append("<cobr>");

                                foreach (GNFE_NF_Duplicatas duplic in lstNfeDuplicatasGerarXML)
                                {
                                    elementos.Append("<dup>");
                                    // The instalment number joins the stored number and item with
                                    // a slash, so number 4500 item 2 becomes 4500/2.
                                    elementos.Append("<nDup>" + duplic.numr_dupl + "/" + duplic.item + "</nDup>");
                                    // The due date passes through ToString and DateTime.Parse
                                    // under the current culture before becoming yyyy-MM-dd.
                                    elementos.Append("<dVenc>" + DateTime.Parse(duplic.dt_vencimento.ToString()).ToString("yyyy-MM-dd") + "</dVenc>");
                                    elementos.Append("<vDup>" + (duplic.vlr_dupl.ToString() == string.Empty ? "0.00" : ((double.Parse(duplic.vlr_dupl.ToString())).ToString("0.00").Replace(",", "."))) + "</vDup>");
                                    elementos.Append("</dup>");
                                }

                                elementos.Append("</cobr>");
                            }
                        }

                        // The complementary message is written when it is not blank after
                        // trimming. Only CRLF pairs become spaces; a lone '\n' stays in the text.
                        if (gnfe_nf_header.msg_complementar.Trim() != string.Empty)
                        {
                            elementos.Append("<infAdic>");
                            elementos.Append("<infCpl>" + TextoXml(gnfe_nf_header.msg_complementar.ToString().Replace("\r\n", " ")) + "</infCpl>");
                            elementos.Append("</infAdic>");
                        }

                        // The export group needs both the boarding state and the boarding place;
                        // either one alone writes nothing.
                        if (gnfe_nf_header.uf_embarque != null && gnfe_nf_header.uf_embarque != string.Empty && gnfe_nf_header.local_embarque != null && gnfe_nf_header.local_embarque != string.Empty)
                        {
                            elementos.Append("<exporta>");
                            elementos.Append("<UFSaidaPais>" + gnfe_nf_header.uf_embarque + "</UFSaidaPais>");
                            elementos.Append("<xLocExporta>" + TextoXml(gnfe_nf_header.local_embarque) + "</xLocExporta>");
                            elementos.Append("</exporta>");
                        }

                        ///// Caso exista opção incluir o pedido de compra na NF referenciada.
                        if (gnfe_nf_header.pedido_compra_cli != null && gnfe_nf_header.pedido_compra_cli != string.Empty)
                        {
                            // The customer purchase order is trimmed and escaped before it is
                            // written.
                            elementos.Append("<compra>");
                            elementos.Append("<xPed>" + TextoXml(gnfe_nf_header.pedido_compra_cli.Trim()) + "</xPed>");
                            elementos.Append("</compra>");
                        }

                        // After these two closing tags the markup should form one well-formed
                        // document.
                        elementos.Append("</infNFe>");
                        elementos.Append("</NFe>");

                        // LoadXml throws on any malformed markup, such as an unescaped '<' in a
                        // value appended without TextoXml. That call runs before the try below, so
                        // the raw exception reaches the caller without the 'Erro ao criar' prefix.
                        XmlDocument newXML = new XmlDocument();
                        newXML.XmlResolver = null;
                        // Free-text values were escaped one by one above.
                        newXML.LoadXml(elementos.ToString());
                        try
                        {
                            if (!Directory.Exists(sCaminhoGravarXML))
                            {
                                Directory.CreateDirectory(sCaminhoGravarXML);
                            }
                            // Every invoice is saved as temp.xml in the output folder and
                            // overwrites the previous one; the count rises at this save, before
                            // signing or distribution succeed.
                            newXML.Save(sCaminhoGravarXML + "\\temp.xml");
                            iArquivosGerados++;
                            // sArquivoGerado briefly points at the temporary file, which the
                            // signing and receipt steps read.
                            sArquivoGerado = sCaminhoGravarXML + "\\temp.xml";

                            /********* PARA GERAÇÃO DO XML COM A ASSINATURA - INÍCIO *********/
                            SchemaXML.CriarListaIDXML();
                            // Signing follows the save, because it works on the file on disk
                            // rather than on newXML.
                            Auxiliar auxiliar = new Auxiliar();
                            // errorOut is cleared for each invoice so that AssinarXML writes a
                            // failure's message in it fresh. The file is signed in place with the
                            // company's CNPJ.
                            errorOut = "";
                            auxiliar.AssinarXML(sArquivoGerado, ref errorOut, listaEmpresa[0].cnpj_emp);

                            //Retorna recibo das notas de saída após autorizadas
                            string recibo = ReciboXMLNFE_2_0(sArquivoGerado, Chave + dDigito);

                            //***********************************************
                            //Gera XML de distribuição
                            //***********************************************

                            sArquivoGerado = CriarXmlDistribuicao_3_1(RetornarStringXML(sArquivoGerado), recibo, sCaminhoGravarXML, Chave + dDigito);

                            // By now sArquivoGerado holds the value returned by
                            // CriarXmlDistribuicao_3_1, built from the signed temp.xml text, the
                            // receipt and the 44-character key. The temporary file is then no
                            // longer needed.
                            try
                            {
                                // A failed delete is ignored, so temp.xml can remain in the folder
                                // until the next invoice overwrites it.
                                File.Delete(sCaminhoGravarXML + "\\temp.xml");
                            }
                            catch
                            {
                            }

                        }
                        catch (Exception ex)
                        {
                            // Any failure in saving, signing, receipt or distribution stops the
                            // run with a prefixed message, and the remaining headers are not
                            // processed.
                            throw new Exception("Erro ao criar o arquivo: " + ex.Message);
                        }
                    }
                }
            }
        }
    }
}
