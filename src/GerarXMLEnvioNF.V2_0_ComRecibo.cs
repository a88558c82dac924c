/*
 * Writes one XML file per invoice header found for a company into a given folder, with the headers
 * narrowed by an optional emission date range and invoice number. Each header yields a 43-digit
 * key plus a check digit. A header that already stores receipt XML has that text parsed and saved
 * under the key. Any other header gets a layout 2.00 invoice document assembled as text from the
 * header, its lines and the per-item tax rows fetched through the facades. That document is saved
 * to a temporary file, signed, paired with a receipt and turned into a distribution file by other
 * methods of this class. The ref counters accumulate across headers, and an exception while
 * writing or distributing a file ends the whole run.
 */
namespace ObdeVo
{
    using ProjetoWeb.business;
    using ProjetoWeb.controller;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Xml;

    public partial class GerarXMLEnvioNF
    {
        /// <summary>
        /// dInicial, dFinal and iNumr_NF narrow the header query only when they have a value, and
        /// iEmpresa selects both the headers and the company settings. sSerieNF is used only to
        /// look up the invoice referenced by a header with finNFe 2, never to select the headers
        /// themselves. iArquivosGerados is added to, not reset, so the caller's starting value
        /// carries through. sArquivoGerado ends up holding the path produced for the last processed
        /// header.
        /// </summary>
        public void GerarArquivosEnvioNFEIndividual_V2_0_ComRecibo(DateTime? dInicial, DateTime? dFinal, string sCaminhoGravarXML, int iEmpresa, int? iNumr_NF, ref int iArquivosGerados, ref string sArquivoGerado, string sSerieNF)
        {
            bool hasServiceItem = false;
            // The filter carries the company and only those optional bounds that were supplied;
            // fields not assigned keep the defaults of a new GNFE_NF_Header.
            GNFE_NF_Header headerFilter = new GNFE_NF_Header();
            headerFilter.cod_empresa = iEmpresa;
            if (dInicial.HasValue)
            {
                headerFilter.data_emissao_ini = dInicial;
            }
            if (dFinal.HasValue)
            {
                headerFilter.data_emissao_fim = dFinal;
            }
            if (iNumr_NF.HasValue)
            {
                headerFilter.numr_nf = iNumr_NF;
            }
            Empresa empresa = new Empresa();
            empresa.cod_emp = iEmpresa;
            // The company list is fetched once per call. Its first entry supplies tpImp, tpAmb,
            // the CRT fallback, the cEAN switch, the price decimals, the industria flag and the
            // signing CNPJ. The stored-receipt path never reads it.
            List<Empresa> lEmpresas = EmpresaFacade.Instance.ListEmpresa(empresa);
            // Headers are processed in list order. An empty list means no file is written and both
            // ref values stay as the caller passed them.
            List<GNFE_NF_Header> headers = GNFE_NF_HeaderFacade.Instance.ListGNFE_NF_Header(headerFilter);
            if (headers.Count > 0)
            {
                foreach (GNFE_NF_Header header in headers)
                {
                    hasServiceItem = false;
                    // A new converter is made for each header and is used here only to compute the
                    // check digit.
                    UnitxtTOxmlClass converter = new UnitxtTOxmlClass();
                    // The 43-digit key is built from these parts in order: two digits from the
                    // municipality code, the emission date as yyMM, the issuer CNPJ stripped of
                    // dots, dash and slash and cut to 14, the fixed 55, the series padded to 3,
                    // the number padded to 9, the fixed 1, and the number again padded to 8. With
                    // series 1, number 123 and CNPJ 11.222.333/0001-44, the part after the date
                    // reads 11222333000144 55 001 000000123 1 00000123 (spaces added here). This
                    // line throws for a non-integer series, a CNPJ shorter than 14 digits after
                    // stripping, or a municipality code under two characters.
                    string chave = header.cod_municio_uf.Substring(0, 2) + header.data_emissao.ToString("yyMM") + header.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "").Substring(0, 14) + "55" + int.Parse(header.numr_serie.ToString()).ToString("000") + int.Parse(header.numr_nf.ToString()).ToString("000000000") + "1" + int.Parse(header.numr_nf.ToString()).ToString("00000000");
                    // The value returned by GerarDigito is appended to the key wherever the key
                    // appears: in the file names, the infNFe Id and the cDV element.
                    string digito = converter.GerarDigito(chave).ToString();
                    // A stored receipt short-circuits the build. Only an exactly empty string
                    // falls through to assembling the invoice, and the continue at the end of this
                    // branch moves on to the next header.
                    if (header.conteudo_xml_recibo != string.Empty)
                    {
                        XmlDocument reciboDocument = new XmlDocument();
                        // Every ampersand is turned into &amp; before parsing, so bare ampersands
                        // in the stored text parse. The declaration is removed only when it
                        // appears in exactly this spelling directly before protNFe. Parsing runs
                        // outside the try, so an XmlException reaches the caller unwrapped.
                        reciboDocument.LoadXml(header.conteudo_xml_recibo.Replace("&", "&amp;").Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?><protNFe", "<protNFe"));
                        try
                        {
                            // The folder is created on demand, together with any missing parent
                            // folders, before the first file is written into it.
                            if (!Directory.Exists(sCaminhoGravarXML))
                            {
                                Directory.CreateDirectory(sCaminhoGravarXML);
                            }
                            // The file name is the folder, a backslash, the key plus digit and the
                            // ExtXmlRet.ProcNFe suffix. The path is joined by hand with a
                            // backslash rather than with Path.Combine.
                            sArquivoGerado = sCaminhoGravarXML + @"\" + chave + digito + ExtXmlRet.ProcNFe;
                            using (XmlTextWriter writer = new XmlTextWriter(sArquivoGerado, Encoding.UTF8))
                            {
                                // The parsed receipt is written without added indentation or line
                                // breaks. The using block closes the file before the counter
                                // moves.
                                writer.Formatting = Formatting.None;
                                reciboDocument.Save(writer);
                            }
                            // The counter moves only after the writer has closed without error,
                            // because a failed write throws before reaching this line.
                            iArquivosGerados++;
                        }
                        catch (Exception exception)
                        {
                            // Only the message of the original exception is kept. It is not
                            // attached as InnerException, so its type and stack trace are lost to
                            // the caller.
                            throw new Exception("Erro ao gerar o arquivo! Detalhe: " + exception.Message);
                        }
                        continue;
                    }
                    // The XML is assembled as raw text. Free-text values pass through TextoXml,
                    // which escapes the markup characters they may hold.
                    StringBuilder builder = new StringBuilder();
                    // Element order below is exactly the append order, so moving an Append changes
                    // the document that is later parsed, signed and distributed.
                    builder.Append("<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                    // The Id attribute is the literal NFe followed by the 44-character key with
                    // its digit. The space before the closing bracket is accepted by the parser.
                    builder.Append("<infNFe versao=\"2.00\" Id=\"NFe" + chave + digito + "\" >");
                    builder.Append("<ide>");
                    builder.Append("<cUF>" + header.cod_municio_uf.Substring(0, 2) + "</cUF>");
                    // cNF repeats the invoice number padded to eight digits, the same value as the
                    // last eight digits of the key. The two formats must change together.
                    builder.Append("<cNF>" + header.numr_nf.ToString().PadLeft(8, '0') + "</cNF>");
                    // Only lowercase ç and ã are replaced before escaping. Other accented letters,
                    // and the uppercase forms of these two, pass through unchanged.
                    builder.Append("<natOp>" + TextoXml(header.natureza_operacao.Replace("ç", "c").Replace("ã", "a")) + "</natOp>");
                    builder.Append("<indPag>" + header.indPag + "</indPag>");
                    builder.Append("<mod>55</mod>");
                    builder.Append("<serie>" + header.numr_serie + "</serie>");
                    builder.Append("<nNF>" + header.numr_nf.ToString() + "</nNF>");
                    // Dates use the custom pattern yyyy-MM-dd. The dash is a literal in .NET
                    // custom formats, so the output does not depend on the culture's date
                    // separator.
                    builder.Append("<dEmi>" + header.data_emissao.ToString("yyyy-MM-dd") + "</dEmi>");
                    try
                    {
                        // DateTime.MinValue marks a header without an exit date, and dSaiEnt is
                        // then left out. An exception while reading or formatting the date is
                        // swallowed and has the same result.
                        if (header.data_saida != DateTime.MinValue)
                        {
                            builder.Append("<dSaiEnt>" + header.data_saida.ToString("yyyy-MM-dd") + "</dSaiEnt>");
                        }
                    }
                    catch
                    {
                    }
                    builder.Append("<tpNF>" + header.tp_nf + "</tpNF>");
                    builder.Append("<cMunFG>" + header.cod_cidade_ibge.ToString() + "</cMunFG>");
                    // finNFe "2" looks up the referenced invoice using the series passed in, not
                    // this header's series. When nothing is found, NFref is left out.
                    if (header.finNFE.Equals("2"))
                    {
                        GNFE_NF_Header referencedFilter = new GNFE_NF_Header {
                            numr_nf = header.nf_referenciada,
                            numr_serie = sSerieNF,
                            cod_empresa = header.cod_empresa
                        };
                        List<GNFE_NF_Header> referencedHeaders = GNFE_NF_HeaderFacade.Instance.ListGNFE_NF_Header(referencedFilter);
                        // Only the first match is used. When the lookup returns nothing, the
                        // document simply goes on without a reference group.
                        if (referencedHeaders.Count > 0)
                        {
                            builder.Append("<NFref>");
                            builder.Append("<refNF>");
                            // cUF comes from the current header, while AAMM and CNPJ come from the
                            // referenced one. mod and serie are written as the fixed 01 and 1
                            // whatever the referenced series is, and nNF repeats nf_referenciada.
                            builder.Append("<cUF>" + header.cod_municio_uf.Substring(0, 2) + "</cUF>");
                            builder.Append("<AAMM>" + referencedHeaders[0].data_emissao.ToString("yyMM") + "</AAMM>");
                            builder.Append("<CNPJ>" + referencedHeaders[0].cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                            builder.Append("<mod>01</mod>");
                            builder.Append("<serie>1</serie>");
                            builder.Append("<nNF>" + header.nf_referenciada.ToString() + "</nNF>");
                            builder.Append("</refNF>");
                            builder.Append("</NFref>");
                        }
                    }
                    // A company whose layout_danfe equals R exactly gets tpImp 1. Every other
                    // value, lowercase r included, gets 2.
                    builder.Append("<tpImp>" + (!lEmpresas[0].layout_danfe.Equals("R") ? "2" : "1") + "</tpImp>");
                    builder.Append("<tpEmis>1</tpEmis>");
                    builder.Append("<cDV>" + digito + "</cDV>");
                    // tpAmb is the company's tipo_ambiente_nfe as stored. The same field later
                    // decides whether the recipient's state registration is filled in.
                    builder.Append("<tpAmb>" + lEmpresas[0].tipo_ambiente_nfe.ToString() + "</tpAmb>");
                    builder.Append("<finNFe>" + header.finNFE + "</finNFe>");
                    builder.Append("<procEmi>0</procEmi>");
                    builder.Append("<verProc>NFE MODULOS</verProc>");
                    builder.Append("</ide>");
                    builder.Append("<emit>");
                    // The issuer CNPJ is stripped of punctuation here without the 14-character cut
                    // used when building the key.
                    builder.Append("<CNPJ>" + header.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                    builder.Append("<xNome>" + TextoXml(header.nome_razao_emitente) + "</xNome>");
                    builder.Append("<xFant>" + TextoXml(header.nome_fantasia_emitente) + "</xFant>");
                    builder.Append("<enderEmit>");
                    builder.Append("<xLgr>" + TextoXml(header.logradouro_emitente) + "</xLgr>");
                    builder.Append("<nro>" + TextoXml(header.numero_emitente) + "</nro>");
                    builder.Append("<xBairro>" + TextoXml(header.bairro_emitente) + "</xBairro>");
                    builder.Append("<cMun>" + header.ibge_municipio_emitente + "</cMun>");
                    builder.Append("<xMun>" + TextoXml(header.nome_cida_emitente) + "</xMun>");
                    builder.Append("<UF>" + header.uf_emitente + "</UF>");
                    builder.Append("<CEP>" + header.cep_emitente + "</CEP>");
                    builder.Append("<cPais>1058</cPais>");
                    builder.Append("<xPais>BRASIL</xPais>");
                    // An empty phone becomes a single dot. The same placeholder is used for the
                    // recipient's phone and for an empty volume type or brand.
                    builder.Append("<fone>" + (header.telefone_emitente.ToString() != string.Empty ? header.telefone_emitente : ".") + "</fone>");
                    builder.Append("</enderEmit>");
                    // An empty state registration is written as ISENTO, here and in each
                    // transporter branch below.
                    builder.Append("<IE>" + (header.inscr_est_emitente != string.Empty ? header.inscr_est_emitente : "ISENTO") + "</IE>");
                    if (header.iesubtribut != string.Empty)
                    {
                        // IEST is written only when iesubtribut is not empty; otherwise the
                        // element is absent.
                        builder.Append("<IEST>" + header.iesubtribut + "</IEST>");
                    }
                    // A stored CRT wins. Otherwise it comes from the company flags: simples S with
                    // simples_exced_fat not S gives 1, simples_exced_fat S gives 2 whatever
                    // simples holds, and anything else gives 3. For example, S and S fail the
                    // first test and yield 2, while N and N yield 3.
                    if ((header.crt != null) && (header.crt != string.Empty))
                    {
                        builder.Append("<CRT>" + header.crt + "</CRT>");
                    }
                    else
                    {
                        builder.Append("<CRT>" + (((lEmpresas[0].simples == "S") && (lEmpresas[0].simples_exced_fat != "S")) ? "1" : ((lEmpresas[0].simples_exced_fat == "S") ? "2" : "3")) + "</CRT>");
                    }
                    builder.Append("</emit>");
                    builder.Append("<dest>");
                    // A recipient CNPJ takes precedence over a CPF. Both are written as stored,
                    // without the punctuation stripping applied to the issuer's CNPJ.
                    if ((header.cnpj_destinatario != null) && !header.cnpj_destinatario.Equals(string.Empty))
                    {
                        builder.Append("<CNPJ>" + header.cnpj_destinatario + "</CNPJ>");
                    }
                    else if ((header.cpf_destinatario != null) && !header.cpf_destinatario.Equals(string.Empty))
                    {
                        builder.Append("<CPF>" + header.cpf_destinatario + "</CPF>");
                    }
                    else if (header.nome_cida_destinatario.ToUpper() == "EXTERIOR")
                    {
                        // A foreign recipient with neither CNPJ nor CPF gets an empty CNPJ
                        // element. A domestic recipient in that situation gets no identifier
                        // element at all.
                        builder.Append("<CNPJ></CNPJ>");
                    }
                    // Uppercase Ú becomes U before escaping; no other accent in the recipient name
                    // is touched.
                    builder.Append("<xNome>" + TextoXml(header.nome_razao_destinatario.ToString().Replace("Ú", "U")) + "</xNome>");
                    builder.Append("<enderDest>");
                    builder.Append("<xLgr>" + TextoXml(header.logradouro_destinatario) + "</xLgr>");
                    builder.Append("<nro>" + TextoXml(header.numero_destinatario) + "</nro>");
                    // The city name is upper-cased before it is compared with EXTERIOR, so any
                    // casing matches. The same test picks the placeholder EX for the district and
                    // the state, here and in the transporter block.
                    if (header.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                    {
                        builder.Append("<xBairro>" + TextoXml(header.bairro_destinatario) + "</xBairro>");
                    }
                    else
                    {
                        builder.Append("<xBairro>EX</xBairro>");
                    }
                    builder.Append("<cMun>" + header.ibge_municipio_destinatario + "</cMun>");
                    builder.Append("<xMun>" + TextoXml(header.nome_cida_destinatario) + "</xMun>");
                    if (header.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                    {
                        builder.Append("<UF>" + header.uf_destinatario + "</UF>");
                    }
                    else
                    {
                        builder.Append("<UF>EX</UF>");
                    }
                    builder.Append("<CEP>" + header.cep_destinatario + "</CEP>");
                    // The recipient's country code is read from the header field
                    // cod_pais_emitenmte, while the country name comes from
                    // nome_pais_destinatario.
                    builder.Append("<cPais>" + header.cod_pais_emitenmte + "</cPais>");
                    builder.Append("<xPais>" + TextoXml(header.nome_pais_destinatario) + "</xPais>");
                    builder.Append("<fone>" + (header.telefone_destinatario.ToString() != string.Empty ? header.telefone_destinatario : ".") + "</fone>");
                    builder.Append("</enderDest>");
                    // The recipient's state registration is written only when tipo_ambiente_nfe is
                    // exactly 1, with ISENTO for an empty one. For any other value the IE element
                    // is present but empty.
                    if (lEmpresas[0].tipo_ambiente_nfe == "1")
                    {
                        builder.Append("<IE>" + (header.inscr_est_destinatario.ToString() != string.Empty ? header.inscr_est_destinatario.ToString() : "ISENTO") + "</IE>");
                    }
                    else
                    {
                        builder.Append("<IE></IE>");
                    }
                    // ISUF is written only for a non-null, non-empty inscricao_suframa.
                    if ((header.inscricao_suframa != null) && (header.inscricao_suframa != string.Empty))
                    {
                        builder.Append("<ISUF>" + header.inscricao_suframa + "</ISUF>");
                    }
                    builder.Append("</dest>");
                    // Lines are fetched by company, number and series of the current header. The
                    // number goes through its string form and int.Parse, so it must hold an
                    // integer.
                    GNFE_NF_Lines linesFilter = new GNFE_NF_Lines {
                        cod_empresa = header.cod_empresa,
                        numr_nf = int.Parse(header.numr_nf.ToString()),
                        numr_serie = header.numr_serie.ToString()
                    };
                    List<GNFE_NF_Lines> lines = GNFE_NF_LinesFacade.Instance.ListGNFE_NF_Lines(linesFilter);
                    // When a header has no lines, nothing past this point runs for it. The partly
                    // built text is dropped, no file is written, and neither ref value changes for
                    // that header.
                    if (lines.Count > 0)
                    {
                        for (int i = 0; i < lines.Count; i++)
                        {
                            // nItem counts from 1 in list order, while the tax lookups below use
                            // the line's own item field, so the two values need not match.
                            builder.Append("<det nItem=\"" + (i + 1).ToString() + "\">");
                            builder.Append("<prod>");
                            // cProd falls back to the description when the product code is empty,
                            // cut to its first 60 characters. A 75-character description therefore
                            // yields a 60-character code.
                            builder.Append("<cProd>" + TextoXml((lines[i].cod_produto != string.Empty) ? lines[i].cod_produto : ((lines[i].dsc_produto.Length > 60) ? lines[i].dsc_produto.Substring(0, 60) : lines[i].dsc_produto)) + "</cProd>");
                            // A real cEAN is sent only when the company's envia_cean_xml is S and
                            // the line has a non-empty cean. Every other case writes the empty
                            // element.
                            if (lEmpresas[0].envia_cean_xml == "S")
                            {
                                if (lines[i].cean != null && lines[i].cean != string.Empty)
                                {
                                    builder.Append("<cEAN>" + lines[i].cean + "</cEAN>");
                                }
                                else
                                {
                                    builder.Append("<cEAN/>");
                                }
                            }
                            else
                            {
                                builder.Append("<cEAN/>");
                            }
                            // The description is trimmed and its hyphens are turned into spaces
                            // before escaping.
                            builder.Append("<xProd>" + TextoXml(lines[i].dsc_produto.ToString().Trim().Replace("-", " ")) + "</xProd>");
                            // An empty NCM is sent as 99. Below, an empty unit of measure is sent
                            // as COM in both uCom and uTrib.
                            builder.Append("<NCM>" + ((lines[i].cod_ncm != string.Empty) ? lines[i].cod_ncm : "99") + "</NCM>");
                            builder.Append("<CFOP>" + lines[i].cod_cfop + "</CFOP>");
                            builder.Append("<uCom>" + ((lines[i].cod_unidade_medida != string.Empty) ? lines[i].cod_unidade_medida : "COM") + "</uCom>");
                            // Under a comma-decimal culture, a quantity of 2.5 formats as 2,5000
                            // and the Replace turns it into 2.5000. The pattern has no group
                            // separator, so the comma replaced can only be the decimal mark.
                            builder.Append("<qCom>" + lines[i].qtde.ToString("0.0000").Replace(",", ".") + "</qCom>");
                            // A company setting above 2 decimals formats the unit price with that
                            // many digits; 2 or fewer fall back to four digits. With
                            // casas_decimais 6, a price of 1.5 becomes 1.500000; with 2 it becomes
                            // 1.5000.
                            if (lEmpresas[0].casas_decimais > 2)
                            {
                                builder.Append("<vUnCom>" + lines[i].vlr_unitario.ToString("0." + new string('0', lEmpresas[0].casas_decimais)).Replace(",", ".") + "</vUnCom>");
                            }
                            else
                            {
                                builder.Append("<vUnCom>" + lines[i].vlr_unitario.ToString("0.0000").Replace(",", ".") + "</vUnCom>");
                            }
                            builder.Append("<vProd>" + lines[i].total_produto.ToString("0.00").Replace(",", ".") + "</vProd>");
                            // cEANTrib is written empty for every line, regardless of the
                            // envia_cean_xml setting that governs cEAN.
                            builder.Append("<cEANTrib/>");
                            builder.Append("<uTrib>" + ((lines[i].cod_unidade_medida != string.Empty) ? lines[i].cod_unidade_medida : "COM") + "</uTrib>");
                            builder.Append("<qTrib>" + lines[i].qtde.ToString("0.0000").Replace(",", ".") + "</qTrib>");
                            // vUnTrib repeats the vUnCom rule, so the two unit prices carry the
                            // same digits; uTrib and qTrib likewise mirror uCom and qCom.
                            if (lEmpresas[0].casas_decimais > 2)
                            {
                                builder.Append("<vUnTrib>" + lines[i].vlr_unitario.ToString("0." + new string('0', lEmpresas[0].casas_decimais)).Replace(",", ".") + "</vUnTrib>");
                            }
                            else
                            {
                                builder.Append("<vUnTrib>" + lines[i].vlr_unitario.ToString("0.0000").Replace(",", ".") + "</vUnTrib>");
                            }
                            // Freight, insurance, discount and other charges appear on a line only
                            // when greater than zero. Zero or negative amounts produce no element.
                            if (lines[i].vFrete > 0.0)
                            {
                                builder.Append("<vFrete>" + lines[i].vFrete.ToString("0.00").Replace(",", ".") + "</vFrete>");
                            }
                            if (lines[i].vSeguro > 0.0)
                            {
                                builder.Append("<vSeg>" + lines[i].vSeguro.ToString("0.00").Replace(",", ".") + "</vSeg>");
                            }
                            if (lines[i].desconto > 0.0)
                            {
                                builder.Append("<vDesc>" + lines[i].desconto.ToString("0.00").Replace(",", ".") + "</vDesc>");
                            }
                            if (lines[i].vDespAcessorias > 0.0)
                            {
                                builder.Append("<vOutro>" + lines[i].vDespAcessorias.ToString("0.00").Replace(",", ".") + "</vOutro>");
                            }
                            // indTot is 0 when the CFOP record's nao_soma_em_produtos is S in any
                            // case, and 1 otherwise. A CFOP that is not found, or any exception
                            // during the lookup, also gives 1.
                            try
                            {
                                CFOP cfop = new CFOP {
                                    cod_cfop = lines[i].cod_cfop
                                };
                                List<CFOP> cfops = CFOPFacade.Instance.ListCFOP(cfop);
                                if (cfops.Count > 0)
                                {
                                    builder.Append("<indTot>" + (cfops[0].nao_soma_em_produtos.ToUpper().Equals("S") ? "0" : "1") + "</indTot>");
                                }
                                else
                                {
                                    builder.Append("<indTot>1</indTot>");
                                }
                            }
                            catch
                            {
                                builder.Append("<indTot>1</indTot>");
                            }
                            // An import declaration is written when nr_di is non-empty and not the
                            // literal 0. Its date goes through ToString and DateTime.Parse, so it
                            // round-trips through the current culture. Each line carries exactly
                            // one adi entry.
                            if (((lines[i].nr_di != null) && (lines[i].nr_di != string.Empty)) && (lines[i].nr_di != "0"))
                            {
                                builder.Append("<DI>");
                                builder.Append("<nDI>" + lines[i].nr_di + "</nDI>");
                                builder.Append("<dDI>" + DateTime.Parse(lines[i].data_di.ToString()).ToString("yyyy-MM-dd") + "</dDI>");
                                builder.Append("<xLocDesemb>" + TextoXml(lines[i].xLocDesemb) + "</xLocDesemb>");
                                builder.Append("<UFDesemb>" + lines[i].UFDesemb + "</UFDesemb>");
                                builder.Append("<dDesemb>" + lines[i].dDesemb.ToString("yyyy-MM-dd") + "</dDesemb>");
                                builder.Append("<cExportador>" + lines[i].cExportador + "</cExportador>");
                                builder.Append("<adi>");
                                builder.Append("<nAdicao>" + lines[i].nAdicao + "</nAdicao>");
                                builder.Append("<nSeqAdic>" + lines[i].nSeqAdic.ToString() + "</nSeqAdic>");
                                builder.Append("<cFabricante>" + lines[i].cFabricante + "</cFabricante>");
                                builder.Append("</adi>");
                                builder.Append("</DI>");
                            }
                            // A fuel group is added when cod_prod_anp is not empty. Its
                            // consumption state is the issuer's UF, not the recipient's.
                            if (lines[i].cod_prod_anp != string.Empty)
                            {
                                builder.Append("<comb>");
                                builder.Append("<cProdANP>" + lines[i].cod_prod_anp + "</cProdANP>");
                                builder.Append("<UFCons>" + header.uf_emitente + "</UFCons>");
                                builder.Append("</comb>");
                            }
                            // The purchase order reference and its item number are written
                            // together, only when xPed is not empty.
                            if (lines[i].xPed != string.Empty)
                            {
                                builder.Append("<xPed>" + TextoXml(lines[i].xPed) + "</xPed>");
                                builder.Append("<nItemPed>" + lines[i].nItemPed.ToString() + "</nItemPed>");
                            }
                            builder.Append("</prod>");
                            builder.Append("<imposto>");
                            // The per-line tax total is sent only for final-consumer invoices. The
                            // same consumidor_final test guards vTotTrib in the totals, so the two
                            // must stay in step.
                            if (header.consumidor_final.ToUpper().Equals("S"))
                            {
                                builder.Append("<vTotTrib>" + ((lines[i].vlr_tot_impostos.ToString() != string.Empty) ? lines[i].vlr_tot_impostos.ToString("0.00").Replace(",", ".") : "0.00") + "</vTotTrib>");
                            }
                            // ICMS rows are matched by company, invoice number, series and the
                            // line's item. Only the first row is read, and with no row the line
                            // gets no ICMS element.
                            GNFE_NF_Icms icms = new GNFE_NF_Icms {
                                cod_empresa = header.cod_empresa,
                                numr_nf = int.Parse(header.numr_nf.ToString()),
                                item = lines[i].item,
                                numr_serie = header.numr_serie
                            };
                            List<GNFE_NF_Icms> icmsList = GNFE_NF_IcmsFacade.Instance.ListGNFE_NF_Icms(icms);
                            if (icmsList.Count > 0)
                            {
                                // The group is picked by exact string comparison of cst, including
                                // the word codes Part and ST. A code matching no branch writes no
                                // ICMS element. Group 00 always sends modBC 3, while the other
                                // groups send the stored modBC.
                                if (icmsList[0].cst == "00")
                                {
                                    builder.Append("<ICMS>");
                                    builder.Append("<ICMS00>");
                                    builder.Append("<orig>" + icmsList[0].orig + "</orig>");
                                    builder.Append("<CST>" + icmsList[0].cst.ToString() + "</CST>");
                                    builder.Append("<modBC>3</modBC>");
                                    // Groups 00 and 10 read base_icms for vBC. Groups 20, 51, 70,
                                    // Part, 900 and 90/99 read the separate vBC field, so the base
                                    // must be stored in the field the chosen group reads.
                                    builder.Append("<vBC>" + ((icmsList[0].base_icms.ToString() != string.Empty) ? icmsList[0].base_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    builder.Append("<pICMS>" + ((icmsList[0].percentual_icms.ToString() != string.Empty) ? icmsList[0].percentual_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</pICMS>");
                                    builder.Append("<vICMS>" + icmsList[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    builder.Append("</ICMS00>");
                                    builder.Append("</ICMS>");
                                }
                                else if (icmsList[0].cst == "10")
                                {
                                    builder.Append("<ICMS>");
                                    builder.Append("<ICMS10>");
                                    builder.Append("<orig>" + icmsList[0].orig + "</orig>");
                                    builder.Append("<CST>" + icmsList[0].cst.ToString() + "</CST>");
                                    builder.Append("<modBC>" + icmsList[0].modBC + "</modBC>");
                                    builder.Append("<vBC>" + ((icmsList[0].base_icms.ToString() != string.Empty) ? icmsList[0].base_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    builder.Append("<pICMS>" + icmsList[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    builder.Append("<vICMS>" + icmsList[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    // Group 10 writes every substitution field, pMVAST included,
                                    // without checking for zero, unlike the 201, 202/203 and 900
                                    // groups.
                                    builder.Append("<modBCST>" + icmsList[0].modBCST.ToString() + "</modBCST>");
                                    builder.Append("<pMVAST>" + icmsList[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    builder.Append("<vBCST>" + ((icmsList[0].vBCST.ToString() != string.Empty) ? icmsList[0].vBCST.ToString("0.00").Replace(",", ".") : "0.00") + "</vBCST>");
                                    builder.Append("<pICMSST>" + icmsList[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    builder.Append("<vICMSST>" + icmsList[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    builder.Append("</ICMS10>");
                                    builder.Append("</ICMS>");
                                }
                                else if (icmsList[0].cst == "20")
                                {
                                    builder.Append("<ICMS>");
                                    builder.Append("<ICMS20>");
                                    builder.Append("<orig>" + icmsList[0].orig + "</orig>");
                                    builder.Append("<CST>" + icmsList[0].cst.ToString() + "</CST>");
                                    builder.Append("<modBC>" + icmsList[0].modBC + "</modBC>");
                                    // Group 20 writes pRedBC before vBC, while group Part writes
                                    // vBC before pRedBC; each follows its own append order.
                                    builder.Append("<pRedBC>" + icmsList[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    builder.Append("<vBC>" + ((icmsList[0].vBC.ToString() != string.Empty) ? icmsList[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    builder.Append("<pICMS>" + icmsList[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    builder.Append("<vICMS>" + icmsList[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    builder.Append("</ICMS20>");
                                    builder.Append("</ICMS>");
                                }
                                else if (icmsList[0].cst == "30")
                                {
                                    builder.Append("<ICMS>");
                                    builder.Append("<ICMS30>");
                                    builder.Append("<orig>" + icmsList[0].orig + "</orig>");
                                    builder.Append("<CST>" + icmsList[0].cst.ToString() + "</CST>");
                                    builder.Append("<modBCST>" + icmsList[0].modBCST.ToString() + "</modBCST>");
                                    builder.Append("<pMVAST>" + icmsList[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    builder.Append("<pRedBCST>" + icmsList[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    builder.Append("<vBCST>" + ((icmsList[0].vBCST.ToString() != string.Empty) ? icmsList[0].vBCST.ToString("0.00").Replace(",", ".") : "0.00") + "</vBCST>");
                                    builder.Append("<pICMSST>" + icmsList[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    builder.Append("<vICMSST>" + icmsList[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    builder.Append("</ICMS30>");
                                    builder.Append("</ICMS>");
                                }
                                else if ((icmsList[0].cst == "40") || (icmsList[0].cst == "41"))
                                {
                                    builder.Append("<ICMS>");
                                    builder.Append("<ICMS40>");
                                    builder.Append("<orig>" + icmsList[0].orig + "</orig>");
                                    builder.Append("<CST>" + icmsList[0].cst.ToString() + "</CST>");
                                    builder.Append("</ICMS40>");
                                    builder.Append("</ICMS>");
                                }
                                else if (icmsList[0].cst == "50")
                                {
                                    builder.Append("<ICMS>");
                                    // CST 50 is written inside an ICMS40 group, the same shape
                                    // used for 40 and 41.
                                    builder.Append("<ICMS40>");
                                    builder.Append("<orig>" + icmsList[0].orig + "</orig>");
                                    builder.Append("<CST>" + icmsList[0].cst.ToString() + "</CST>");
                                    builder.Append("</ICMS40>");
                                    builder.Append("</ICMS>");
                                }
                                else if (icmsList[0].cst == "51")
                                {
                                    builder.Append("<ICMS>");
                                    builder.Append("<ICMS51>");
                                    builder.Append("<orig>" + icmsList[0].orig + "</orig>");
                                    builder.Append("<CST>" + icmsList[0].cst.ToString() + "</CST>");
                                    builder.Append("<modBC>" + icmsList[0].modBC.ToString() + "</modBC>");
                                    builder.Append("<pRedBC>" + icmsList[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    builder.Append("<vBC>" + ((icmsList[0].vBC.ToString() != string.Empty) ? icmsList[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    builder.Append("<pICMS>" + icmsList[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    builder.Append("<vICMS>" + icmsList[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    builder.Append("</ICMS51>");
                                    builder.Append("</ICMS>");
                                }
                                else if (icmsList[0].cst == "60")
                                {
                                    builder.Append("<ICMS>");
                                    builder.Append("<ICMS60>");
                                    builder.Append("<orig>" + icmsList[0].orig + "</orig>");
                                    builder.Append("<CST>" + icmsList[0].cst.ToString() + "</CST>");
                                    // Group 60 writes the retained base and amount only when
                                    // positive. It reads them from vBCST and vICMSST, not from the
                                    // vBCSTRet and vICMSSTRet fields that groups ST and 500 use.
                                    if (icmsList[0].vBCST > 0.0)
                                    {
                                        builder.Append("<vBCSTRet>" + icmsList[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                    }
                                    if (icmsList[0].vICMSST > 0.0)
                                    {
                                        builder.Append("<vICMSSTRet>" + icmsList[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                    }
                                    builder.Append("</ICMS60>");
                                    builder.Append("</ICMS>");
                                }
                                else if (icmsList[0].cst == "70")
                                {
                                    builder.Append("<ICMS>");
                                    builder.Append("<ICMS70>");
                                    builder.Append("<orig>" + icmsList[0].orig + "</orig>");
                                    builder.Append("<CST>" + icmsList[0].cst.ToString() + "</CST>");
                                    builder.Append("<modBC>" + icmsList[0].modBC.ToString() + "</modBC>");
                                    builder.Append("<pRedBC>" + icmsList[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    builder.Append("<vBC>" + ((icmsList[0].vBC.ToString() != string.Empty) ? icmsList[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    builder.Append("<pICMS>" + icmsList[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    builder.Append("<vICMS>" + icmsList[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    builder.Append("<modBCST>" + icmsList[0].modBCST.ToString() + "</modBCST>");
                                    builder.Append("<pMVAST>" + icmsList[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    builder.Append("<pRedBCST>" + icmsList[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    builder.Append("<vBCST>" + icmsList[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    builder.Append("<pICMSST>" + icmsList[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    builder.Append("<vICMSST>" + icmsList[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    builder.Append("</ICMS70>");
                                    builder.Append("</ICMS>");
                                }
                                else if (icmsList[0].cst == "Part")
                                {
                                    // Group Part writes all of its fields, pBCOp and UFST
                                    // included, unconditionally.
                                    builder.Append("<ICMS>");
                                    builder.Append("<ICMSPart>");
                                    builder.Append("<orig>" + icmsList[0].orig + "</orig>");
                                    builder.Append("<CST>" + icmsList[0].cst.ToString() + "</CST>");
                                    builder.Append("<modBC>" + icmsList[0].modBC.ToString() + "</modBC>");
                                    builder.Append("<vBC>" + ((icmsList[0].vBC.ToString() != string.Empty) ? icmsList[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    builder.Append("<pRedBC>" + icmsList[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    builder.Append("<pICMS>" + icmsList[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    builder.Append("<vICMS>" + icmsList[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    builder.Append("<modBCST>" + icmsList[0].modBCST.ToString() + "</modBCST>");
                                    builder.Append("<pMVAST>" + icmsList[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    builder.Append("<pRedBCST>" + icmsList[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    builder.Append("<vBCST>" + icmsList[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    builder.Append("<pICMSST>" + icmsList[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    builder.Append("<vICMSST>" + icmsList[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    builder.Append("<pBCOp>" + icmsList[0].pBCOp.ToString("0.00").Replace(",", ".") + "</pBCOp>");
                                    builder.Append("<UFST>" + icmsList[0].UFST.ToString() + "</UFST>");
                                    builder.Append("</ICMSPart>");
                                    builder.Append("</ICMS>");
                                }
                                else if (icmsList[0].cst == "ST")
                                {
                                    builder.Append("<ICMS>");
                                    builder.Append("<ICMSST>");
                                    builder.Append("<orig>" + icmsList[0].orig + "</orig>");
                                    builder.Append("<CST>" + icmsList[0].cst.ToString() + "</CST>");
                                    builder.Append("<vBCSTRet>" + icmsList[0].vBCSTRet.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                    builder.Append("<vICMSSTRet>" + icmsList[0].vICMSSTRet.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                    builder.Append("<vBCSTDest>" + icmsList[0].vBCSTDest.ToString("0.00").Replace(",", ".") + "</vBCSTDest>");
                                    builder.Append("<vICMSSTDest>" + icmsList[0].vICMSSTDest.ToString("0.00").Replace(",", ".") + "</vICMSSTDest>");
                                    builder.Append("</ICMSST>");
                                    builder.Append("</ICMS>");
                                }
                                else if (icmsList[0].cst == "101")
                                {
                                    builder.Append("<ICMS>");
                                    builder.Append("<ICMSSN101>");
                                    builder.Append("<orig>" + icmsList[0].orig + "</orig>");
                                    // The three-digit codes reuse the cst field, but its value is
                                    // written into a CSOSN element instead of CST.
                                    builder.Append("<CSOSN>" + icmsList[0].cst + "</CSOSN>");
                                    builder.Append("<pCredSN>" + icmsList[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                    builder.Append("<vCredICMSSN>" + icmsList[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                    builder.Append("</ICMSSN101>");
                                    builder.Append("</ICMS>");
                                }
                                else if (((icmsList[0].cst == "102") || (icmsList[0].cst == "103")) || ((icmsList[0].cst == "300") || (icmsList[0].cst == "400")))
                                {
                                    // Codes 102, 103, 300 and 400 share the minimal ICMSSN102
                                    // group, which holds only the origin and the code.
                                    builder.Append("<ICMS>");
                                    builder.Append("<ICMSSN102>");
                                    builder.Append("<orig>" + icmsList[0].orig + "</orig>");
                                    builder.Append("<CSOSN>" + icmsList[0].cst + "</CSOSN>");
                                    builder.Append("</ICMSSN102>");
                                    builder.Append("</ICMS>");
                                }
                                else if (icmsList[0].cst == "201")
                                {
                                    builder.Append("<ICMS>");
                                    builder.Append("<ICMSSN201>");
                                    builder.Append("<orig>" + icmsList[0].orig + "</orig>");
                                    builder.Append("<CSOSN>" + icmsList[0].cst + "</CSOSN>");
                                    builder.Append("<modBCST>" + icmsList[0].modBCST + "</modBCST>");
                                    // In groups 201, 202/203 and 900, pMVAST and pRedBCST are left
                                    // out when zero. vBCST, pICMSST and vICMSST are written in
                                    // every case.
                                    if (icmsList[0].pMVAST > 0.0)
                                    {
                                        builder.Append("<pMVAST>" + icmsList[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    }
                                    if (icmsList[0].pRedBCST > 0.0)
                                    {
                                        builder.Append("<pRedBCST>" + icmsList[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    }
                                    builder.Append("<vBCST>" + icmsList[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    builder.Append("<pICMSST>" + icmsList[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    builder.Append("<vICMSST>" + icmsList[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    builder.Append("<pCredSN>" + icmsList[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                    builder.Append("<vCredICMSSN>" + icmsList[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                    builder.Append("</ICMSSN201>");
                                    builder.Append("</ICMS>");
                                }
                                else if ((icmsList[0].cst == "202") || (icmsList[0].cst == "203"))
                                {
                                    builder.Append("<ICMS>");
                                    builder.Append("<ICMSSN202>");
                                    builder.Append("<orig>" + icmsList[0].orig + "</orig>");
                                    builder.Append("<CSOSN>" + icmsList[0].cst + "</CSOSN>");
                                    builder.Append("<modBCST>" + icmsList[0].modBCST + "</modBCST>");
                                    if (icmsList[0].pMVAST > 0.0)
                                    {
                                        builder.Append("<pMVAST>" + icmsList[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    }
                                    if (icmsList[0].pRedBCST > 0.0)
                                    {
                                        builder.Append("<pRedBCST>" + icmsList[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    }
                                    builder.Append("<vBCST>" + icmsList[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    builder.Append("<pICMSST>" + icmsList[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    builder.Append("<vICMSST>" + icmsList[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    builder.Append("</ICMSSN202>");
                                    builder.Append("</ICMS>");
                                }
                                else if (icmsList[0].cst == "500")
                                {
                                    builder.Append("<ICMS>");
                                    builder.Append("<ICMSSN500>");
                                    builder.Append("<orig>" + icmsList[0].orig + "</orig>");
                                    builder.Append("<CSOSN>" + icmsList[0].cst + "</CSOSN>");
                                    builder.Append("<vBCSTRet>" + icmsList[0].vBCSTRet.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                    builder.Append("<vICMSSTRet>" + icmsList[0].vICMSSTRet.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                    builder.Append("</ICMSSN500>");
                                    builder.Append("</ICMS>");
                                }
                                else if (icmsList[0].cst == "900")
                                {
                                    builder.Append("<ICMS>");
                                    builder.Append("<ICMSSN900>");
                                    builder.Append("<orig>" + icmsList[0].orig + "</orig>");
                                    builder.Append("<CSOSN>" + icmsList[0].cst + "</CSOSN>");
                                    builder.Append("<modBC>" + icmsList[0].modBC.ToString() + "</modBC>");
                                    builder.Append("<vBC>" + icmsList[0].vBC.ToString("0.00").Replace(",", ".") + "</vBC>");
                                    // Group 900 also drops pRedBC when it is zero, while vBC,
                                    // pICMS and vICMS are written as they stand.
                                    if (icmsList[0].pRedBC > 0.0)
                                    {
                                        builder.Append("<pRedBC>" + icmsList[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    }
                                    builder.Append("<pICMS>" + icmsList[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    builder.Append("<vICMS>" + icmsList[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    builder.Append("<modBCST>" + icmsList[0].modBCST.ToString() + "</modBCST>");
                                    if (icmsList[0].pMVAST > 0.0)
                                    {
                                        builder.Append("<pMVAST>" + icmsList[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    }
                                    if (icmsList[0].pRedBCST > 0.0)
                                    {
                                        builder.Append("<pRedBCST>" + icmsList[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    }
                                    builder.Append("<vBCST>" + icmsList[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    builder.Append("<pICMSST>" + icmsList[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    builder.Append("<vICMSST>" + icmsList[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    builder.Append("<pCredSN>" + icmsList[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                    builder.Append("<vCredICMSSN>" + icmsList[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                    builder.Append("</ICMSSN900>");
                                    builder.Append("</ICMS>");
                                }
                                else if ((icmsList[0].cst == "99") || (icmsList[0].cst == "90"))
                                {
                                    // Codes 99 and 90 both produce an ICMS90 group carrying the
                                    // stored code.
                                    builder.Append("<ICMS>");
                                    builder.Append("<ICMS90>");
                                    builder.Append("<orig>" + icmsList[0].orig + "</orig>");
                                    builder.Append("<CST>" + icmsList[0].cst + "</CST>");
                                    builder.Append("<modBC>" + icmsList[0].modBC + "</modBC>");
                                    builder.Append("<vBC>" + ((icmsList[0].vBC.ToString() != string.Empty) ? icmsList[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    builder.Append("<pICMS>" + icmsList[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    builder.Append("<vICMS>" + icmsList[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    builder.Append("</ICMS90>");
                                    builder.Append("</ICMS>");
                                }
                            }
                            // IPI is handled only for companies whose industria flag is S in any
                            // case. When the item has no IPI row, nothing is written.
                            if (lEmpresas[0].industria.ToUpper() == "S")
                            {
                                GNFE_NF_Ipi ipi = new GNFE_NF_Ipi {
                                    cod_empresa = header.cod_empresa,
                                    numr_nf = int.Parse(header.numr_nf.ToString()),
                                    numr_serie = header.numr_serie,
                                    item = lines[i].item
                                };
                                List<GNFE_NF_Ipi> ipiList = GNFE_NF_IpiFacade.Instance.ListGNFE_NF_Ipi(ipi);
                                if (ipiList.Count > 0)
                                {
                                    // Codes 00, 49, 50 and 99 get IPITrib, with vBC taken from the
                                    // line's total_produto rather than a stored base. Every other
                                    // code gets IPINT holding only the code. cEnq is the fixed 999
                                    // in both.
                                    if (((ipiList[0].cst == "00") || (ipiList[0].cst == "49")) || ((ipiList[0].cst == "50") || (ipiList[0].cst == "99")))
                                    {
                                        builder.Append("<IPI>");
                                        builder.Append("<cEnq>999</cEnq>");
                                        builder.Append("<IPITrib>");
                                        builder.Append("<CST>" + ipiList[0].cst + "</CST>");
                                        builder.Append("<vBC>" + lines[i].total_produto.ToString("0.00").Replace(",", ".") + "</vBC>");
                                        // Rate and amount are turned into text and parsed back
                                        // with double.Parse, both in the current culture, before
                                        // being formatted with two decimals.
                                        builder.Append("<pIPI>" + double.Parse(ipiList[0].percentual_ipi.ToString()).ToString("0.00").Replace(",", ".") + "</pIPI>");
                                        builder.Append("<vIPI>" + double.Parse(ipiList[0].vlr_ipi.ToString()).ToString("0.00").Replace(",", ".") + "</vIPI>");
                                        builder.Append("</IPITrib>");
                                        builder.Append("</IPI>");
                                    }
                                    else
                                    {
                                        builder.Append("<IPI>");
                                        builder.Append("<cEnq>999</cEnq>");
                                        builder.Append("<IPINT>");
                                        builder.Append("<CST>" + ipiList[0].cst + "</CST>");
                                        builder.Append("</IPINT>");
                                        builder.Append("</IPI>");
                                    }
                                }
                            }
                            // The import tax group is added when the line's CFOP starts with 3 or
                            // 7. An empty cod_cfop makes Substring throw.
                            if ((lines[i].cod_cfop.Substring(0, 1) == "3") || (lines[i].cod_cfop.Substring(0, 1) == "7"))
                            {
                                builder.Append("<II>");
                                builder.Append("<vBC>" + lines[i].vlr_bc_II.ToString("0.00").Replace(",", ".") + "</vBC>");
                                builder.Append("<vDespAdu>" + lines[i].vlr_desp_aduan.ToString("0.00").Replace(",", ".") + "</vDespAdu>");
                                builder.Append("<vII>" + lines[i].vlr_ii.ToString("0.00").Replace(",", ".") + "</vII>");
                                builder.Append("<vIOF>" + lines[i].vlr_iof.ToString("0.00").Replace(",", ".") + "</vIOF>");
                                builder.Append("</II>");
                            }
                            GNFE_NF_Pis pis = new GNFE_NF_Pis {
                                cod_empresa = header.cod_empresa,
                                numr_nf = int.Parse(header.numr_nf.ToString()),
                                item = lines[i].item,
                                numr_serie = header.numr_serie
                            };
                            // pisList[0] throws if the item has no PIS row.
                            List<GNFE_NF_Pis> pisList = GNFE_NF_PisFacade.Instance.ListGNFE_NF_Pis(pis);
                            builder.Append("<PIS>");
                            // Codes 01 and 02 go to PISAliq, 03 to PISQtde, 04, 06, 07, 08 and 09
                            // to PISNT, and 50 and 99 to PISOutr. Any other code, 05 included,
                            // leaves the PIS element empty.
                            if ((pisList[0].cst == "01") || (pisList[0].cst == "02"))
                            {
                                builder.Append("<PISAliq>");
                                builder.Append("<CST>" + pisList[0].cst + "</CST>");
                                builder.Append("<vBC>" + ((pisList[0].base_pis.ToString() != string.Empty) ? double.Parse(pisList[0].base_pis.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                builder.Append("<pPIS>" + double.Parse(pisList[0].percentual_pis.ToString()).ToString("0.00").Replace(",", ".") + "</pPIS>");
                                builder.Append("<vPIS>" + double.Parse(pisList[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                builder.Append("</PISAliq>");
                            }
                            else if (pisList[0].cst == "03")
                            {
                                builder.Append("<PISQtde>");
                                builder.Append("<CST>" + pisList[0].cst + "</CST>");
                                // The quantity base is the line's own qtde with four decimals, not
                                // a field of the PIS row. COFINSQtde below does the same.
                                builder.Append("<qBCProd>" + lines[i].qtde.ToString("0.0000").Replace(",", ".") + "</qBCProd>");
                                builder.Append("<vAliqProd>" + double.Parse(pisList[0].vAliqProd.ToString()).ToString("0.0000").Replace(",", ".") + "</vAliqProd>");
                                builder.Append("<vPIS>" + double.Parse(pisList[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                builder.Append("</PISQtde>");
                            }
                            else if ((((pisList[0].cst == "04") || (pisList[0].cst == "06")) || ((pisList[0].cst == "07") || (pisList[0].cst == "08"))) || (pisList[0].cst == "09"))
                            {
                                builder.Append("<PISNT>");
                                builder.Append("<CST>" + pisList[0].cst + "</CST>");
                                builder.Append("</PISNT>");
                            }
                            else if ((pisList[0].cst == "99") || (pisList[0].cst == "50"))
                            {
                                builder.Append("<PISOutr>");
                                builder.Append("<CST>" + pisList[0].cst + "</CST>");
                                // The leading 0 lets an empty text parse as 0. A value whose text
                                // is 12,5 becomes 012,5 and, under a comma-decimal culture, is
                                // written as 12.50.
                                builder.Append("<vBC>" + double.Parse("0" + pisList[0].base_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vBC>");
                                builder.Append("<pPIS>" + double.Parse("0" + pisList[0].percentual_pis.ToString()).ToString("0.00").Replace(",", ".") + "</pPIS>");
                                builder.Append("<vPIS>" + double.Parse("0" + pisList[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                builder.Append("</PISOutr>");
                            }
                            builder.Append("</PIS>");
                            GNFE_NF_Cofins cofins = new GNFE_NF_Cofins {
                                cod_empresa = header.cod_empresa,
                                numr_nf = int.Parse(header.numr_nf.ToString()),
                                item = lines[i].item,
                                numr_serie = header.numr_serie
                            };
                            // As with PIS, the first row is indexed without a count check, so an
                            // item without a COFINS row raises an ArgumentOutOfRangeException
                            // here.
                            List<GNFE_NF_Cofins> cofinsList = GNFE_NF_CofinsFacade.Instance.ListGNFE_NF_Cofins(cofins);
                            builder.Append("<COFINS>");
                            // COFINS uses the same code groups as PIS, and an unmatched code
                            // likewise leaves an empty COFINS element.
                            if ((cofinsList[0].cst == "01") || (cofinsList[0].cst == "02"))
                            {
                                builder.Append("<COFINSAliq>");
                                builder.Append("<CST>" + cofinsList[0].cst + "</CST>");
                                builder.Append("<vBC>" + ((cofinsList[0].base_cofins.ToString() != string.Empty) ? cofinsList[0].base_cofins.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                builder.Append("<pCOFINS>" + cofinsList[0].percentual_cofins.ToString("0.00").Replace(",", ".") + "</pCOFINS>");
                                builder.Append("<vCOFINS>" + cofinsList[0].vlr_cofins.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                builder.Append("</COFINSAliq>");
                            }
                            else if (cofinsList[0].cst == "03")
                            {
                                builder.Append("<COFINSQtde>");
                                builder.Append("<CST>" + cofinsList[0].cst + "</CST>");
                                builder.Append("<qBCProd>" + lines[i].qtde.ToString("0.0000").Replace(",", ".") + "</qBCProd>");
                                builder.Append("<vAliqProd>" + double.Parse(cofinsList[0].vAliqProd.ToString()).ToString("0.0000").Replace(",", ".") + "</vAliqProd>");
                                builder.Append("<vCOFINS>" + double.Parse(cofinsList[0].vlr_cofins.ToString()).ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                builder.Append("</COFINSQtde>");
                            }
                            else if ((((cofinsList[0].cst == "04") || (cofinsList[0].cst == "06")) || ((cofinsList[0].cst == "07") || (cofinsList[0].cst == "08"))) || (cofinsList[0].cst == "09"))
                            {
                                builder.Append("<COFINSNT>");
                                builder.Append("<CST>" + cofinsList[0].cst + "</CST>");
                                builder.Append("</COFINSNT>");
                            }
                            else if ((cofinsList[0].cst == "99") || (cofinsList[0].cst == "50"))
                            {
                                builder.Append("<COFINSOutr>");
                                builder.Append("<CST>" + cofinsList[0].cst + "</CST>");
                                builder.Append("<vBC>" + ((cofinsList[0].base_cofins.ToString() != string.Empty) ? cofinsList[0].base_cofins.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                builder.Append("<pCOFINS>" + cofinsList[0].percentual_cofins.ToString("0.00").Replace(",", ".") + "</pCOFINS>");
                                builder.Append("<vCOFINS>" + cofinsList[0].vlr_cofins.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                builder.Append("</COFINSOutr>");
                            }
                            builder.Append("</COFINS>");
                            // Any service line sets the flag that adds ISSQNtot to the totals. The
                            // flag is reset for each header, so it does not carry over to later
                            // invoices.
                            if ((lines[i].item_servico != null) && (lines[i].item_servico.ToString().ToUpper() == "S"))
                            {
                                hasServiceItem = true;
                                // The service tax values come from the line itself. The ISSQNtot
                                // block reads separate header fields, and the two are not
                                // reconciled here.
                                builder.Append("<ISSQN>");
                                builder.Append("<vBC>" + lines[i].vBaseISSQN.ToString("0.00").Replace(",", ".") + "</vBC>");
                                builder.Append("<vAliq>" + lines[i].vAliqISSQN.ToString("0.00").Replace(",", ".") + "</vAliq>");
                                builder.Append("<vISSQN>" + lines[i].vISSQN.ToString("0.00").Replace(",", ".") + "</vISSQN>");
                                builder.Append("<cMunFG>" + lines[i].cMunFG + "</cMunFG>");
                                builder.Append("<cListServ>" + lines[i].cListServ + "</cListServ>");
                                builder.Append("<cSitTrib>" + lines[i].cSitTributISSQN + "</cSitTrib>");
                                builder.Append("</ISSQN>");
                            }
                            builder.Append("</imposto>");
                            // Additional product text is escaped and added only when infAdProd is
                            // not empty.
                            if (lines[i].infAdProd != string.Empty)
                            {
                                builder.Append("<infAdProd>" + TextoXml(lines[i].infAdProd) + "</infAdProd>");
                            }
                            builder.Append("</det>");
                        }
                        // Totals are read from the header as stored, never summed from the lines
                        // written above. Line and header values must therefore already agree in
                        // the data.
                        builder.Append("<total>");
                        builder.Append("<ICMSTot>");
                        builder.Append("<vBC>" + ((header.base_calc_icms.ToString() != string.Empty) ? header.base_calc_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                        builder.Append("<vICMS>" + ((header.vlr_icms.ToString() != string.Empty) ? header.vlr_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vICMS>");
                        builder.Append("<vBCST>" + header.VBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                        builder.Append("<vST>" + header.VST.ToString("0.00").Replace(",", ".") + "</vST>");
                        builder.Append("<vProd>" + header.tot_produtos.ToString("0.00").Replace(",", ".") + "</vProd>");
                        builder.Append("<vFrete>" + ((header.tot_frete.ToString() != string.Empty) ? header.tot_frete.ToString("0.00").Replace(",", ".") : "0.00") + "</vFrete>");
                        builder.Append("<vSeg>" + ((header.tot_seguro.ToString() != string.Empty) ? header.tot_seguro.ToString("0.00").Replace(",", ".") : "0.00") + "</vSeg>");
                        builder.Append("<vDesc>" + ((header.tot_desconto.ToString() != string.Empty) ? header.tot_desconto.ToString("0.00").Replace(",", ".") : "0.00") + "</vDesc>");
                        builder.Append("<vII>" + header.VII.ToString("0.00").Replace(",", ".") + "</vII>");
                        builder.Append("<vIPI>" + ((header.vlr_ipi.ToString() != string.Empty) ? header.vlr_ipi.ToString("0.00").Replace(",", ".") : "0.00") + "</vIPI>");
                        builder.Append("<vPIS>" + ((header.tot_pis.ToString() != string.Empty) ? header.tot_pis.ToString("0.00").Replace(",", ".") : "0.00") + "</vPIS>");
                        builder.Append("<vCOFINS>" + ((header.tot_cofins.ToString() != string.Empty) ? header.tot_cofins.ToString("0.00").Replace(",", ".") : "0.00") + "</vCOFINS>");
                        builder.Append("<vOutro>" + ((header.tot_outros.ToString() != string.Empty) ? header.tot_outros.ToString("0.00").Replace(",", ".") : "0.00") + "</vOutro>");
                        builder.Append("<vNF>" + ((header.tot_nf.ToString() != string.Empty) ? header.tot_nf.ToString("0.00").Replace(",", ".") : "0.00") + "</vNF>");
                        // The overall tax total follows the same final-consumer test as the
                        // per-line vTotTrib.
                        if (header.consumidor_final.ToUpper().Equals("S"))
                        {
                            builder.Append("<vTotTrib>" + ((header.tot_impostos.ToString() != string.Empty) ? header.tot_impostos.ToString("0.00").Replace(",", ".") : "0.00") + "</vTotTrib>");
                        }
                        builder.Append("</ICMSTot>");
                        // ISSQNtot appears only when at least one line of this invoice was a
                        // service line. Its amounts come from the header's service totals.
                        if (hasServiceItem)
                        {
                            builder.Append("<ISSQNtot>");
                            builder.Append("<vServ>" + header.tot_servicos.ToString("0.00").Replace(",", ".") + "</vServ>");
                            builder.Append("<vBC>" + header.bc_servicos.ToString("0.00").Replace(",", ".") + "</vBC>");
                            builder.Append("<vISS>" + header.tot_iss.ToString("0.00").Replace(",", ".") + "</vISS>");
                            builder.Append("<vPIS>" + header.tot_pis_ss.ToString("0.00").Replace(",", ".") + "</vPIS>");
                            builder.Append("<vCOFINS>" + header.tot_cofins_ss.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                            builder.Append("</ISSQNtot>");
                        }
                        builder.Append("</total>");
                        builder.Append("<transp>");
                        // modFrete is tp_frete as text, falling back to 9 when empty. The same
                        // text selects the transporter branch below.
                        builder.Append("<modFrete>" + ((header.tp_frete.ToString() != string.Empty) ? header.tp_frete.ToString() : "9") + "</modFrete>");
                        // Carrier data is used when both its CNPJ and its name are filled.
                        // Otherwise tp_frete 0 names the issuer as transporter, 1 the recipient
                        // and 2 the carrier fields again, and any other value writes no
                        // transporta. For example, tp_frete 1 with an empty carrier CNPJ writes
                        // the recipient's CNPJ or CPF and name.
                        if ((header.cnpj_transp != string.Empty) && (header.nome_transp != string.Empty))
                        {
                            builder.Append("<transporta>");
                            builder.Append("<CNPJ>" + header.cnpj_transp + "</CNPJ>");
                            builder.Append("<xNome>" + TextoXml(header.nome_transp) + "</xNome>");
                            builder.Append("<IE>" + (header.inscr_est_transp != string.Empty ? header.inscr_est_transp : "ISENTO") + "</IE>");
                            builder.Append("<xEnder>" + TextoXml(header.endereco_transp) + "</xEnder>");
                            builder.Append("<UF>" + header.uf_transp + "</UF>");
                            builder.Append("</transporta>");
                        }
                        else if (header.tp_frete.ToString() == "0")
                        {
                            builder.Append("<transporta>");
                            builder.Append("<CNPJ>" + header.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                            builder.Append("<xNome>" + TextoXml(header.nome_razao_emitente) + "</xNome>");
                            builder.Append("<IE>" + (header.inscr_est_emitente != string.Empty ? header.inscr_est_emitente : "ISENTO") + "</IE>");
                            builder.Append("<xEnder>" + TextoXml(header.logradouro_emitente) + "</xEnder>");
                            // Only the issuer and recipient branches add xMun. The carrier
                            // branches send name, address and UF without a city.
                            builder.Append("<xMun>" + TextoXml(header.nome_cida_emitente) + "</xMun>");
                            builder.Append("<UF>" + header.uf_emitente + "</UF>");
                            builder.Append("</transporta>");
                        }
                        else if (header.tp_frete.ToString() == "1")
                        {
                            builder.Append("<transporta>");
                            if ((header.cnpj_destinatario != null) && !header.cnpj_destinatario.Equals(string.Empty))
                            {
                                builder.Append("<CNPJ>" + header.cnpj_destinatario + "</CNPJ>");
                            }
                            else if ((header.cpf_destinatario != null) && !header.cpf_destinatario.Equals(string.Empty))
                            {
                                builder.Append("<CPF>" + header.cpf_destinatario + "</CPF>");
                            }
                            builder.Append("<xNome>" + TextoXml(header.nome_razao_destinatario) + "</xNome>");
                            builder.Append("<IE>" + (header.inscr_est_destinatario != string.Empty ? header.inscr_est_destinatario : "ISENTO") + "</IE>");
                            builder.Append("<xEnder>" + TextoXml(header.logradouro_destinatario) + "</xEnder>");
                            builder.Append("<xMun>" + TextoXml(header.nome_cida_destinatario) + "</xMun>");
                            if (header.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                            {
                                builder.Append("<UF>" + header.uf_destinatario + "</UF>");
                            }
                            else
                            {
                                builder.Append("<UF>EX</UF>");
                            }
                            builder.Append("</transporta>");
                        }
                        else if (header.tp_frete.ToString() == "2")
                        {
                            builder.Append("<transporta>");
                            // Branch 2 is reached only when the carrier's CNPJ or name is empty,
                            // so at least one of those two elements is written empty.
                            builder.Append("<CNPJ>" + header.cnpj_transp + "</CNPJ>");
                            builder.Append("<xNome>" + TextoXml(header.nome_transp) + "</xNome>");
                            builder.Append("<IE>" + (header.inscr_est_transp != string.Empty ? header.inscr_est_transp : "ISENTO") + "</IE>");
                            builder.Append("<xEnder>" + TextoXml(header.endereco_transp) + "</xEnder>");
                            builder.Append("<UF>" + header.uf_transp + "</UF>");
                            builder.Append("</transporta>");
                        }
                        // One volume entry is written for every invoice built here. qVol and nVol
                        // both carry qtde_transp, and the weights use three decimals with the
                        // comma replaced.
                        builder.Append("<vol>");
                        builder.Append("<qVol>" + header.qtde_transp.ToString() + "</qVol>");
                        builder.Append("<esp>" + TextoXml((header.especie_transp.ToString() != string.Empty) ? header.especie_transp.ToString() : ".") + "</esp>");
                        builder.Append("<marca>" + TextoXml((header.marca_transp.ToString() != string.Empty) ? header.marca_transp.ToString() : ".") + "</marca>");
                        builder.Append("<nVol>" + header.qtde_transp.ToString() + "</nVol>");
                        builder.Append("<pesoL>" + header.peso_liquido_transp.ToString("0.000").Replace(",", ".") + "</pesoL>");
                        builder.Append("<pesoB>" + header.peso_bruto_transp.ToString("0.000").Replace(",", ".") + "</pesoB>");
                        builder.Append("</vol>");
                        builder.Append("</transp>");
                        // Installments are listed only for finNFe 1, fetched through a facade
                        // method named ListGNFE_NF_Lines. An empty result writes no cobr element.
                        if (header.finNFE == "1")
                        {
                            GNFE_NF_Duplicatas duplicatas = new GNFE_NF_Duplicatas {
                                cod_empresa = header.cod_empresa,
                                numr_nf = int.Parse(header.numr_nf.ToString()),
                                numr_serie = header.numr_serie
                            };
                            List<GNFE_NF_Duplicatas> duplicatasList = GNFE_NF_DuplicatasFacade.Instance.ListGNFE_NF_Lines(duplicatas);
                            if (duplicatasList.Count > 0)
                            {
                                builder.Append("<cobr>");
                                foreach (GNFE_NF_Duplicatas duplicata in duplicatasList)
                                {
                                    builder.Append("<dup>");
                                    builder.Append("<nDup>" + duplicata.numr_dupl + "</nDup>");
                                    // The due date is turned into text and parsed back with
                                    // DateTime.Parse, so it round-trips through the current
                                    // culture before being written as yyyy-MM-dd.
                                    builder.Append("<dVenc>" + DateTime.Parse(duplicata.dt_vencimento.ToString()).ToString("yyyy-MM-dd") + "</dVenc>");
                                    // vDup is parsed from the value's text in the current culture
                                    // and written with two decimals and a dot.
                                    builder.Append("<vDup>" + ((duplicata.vlr_dupl.ToString() != string.Empty) ? double.Parse(duplicata.vlr_dupl.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vDup>");
                                    builder.Append("</dup>");
                                }
                                builder.Append("</cobr>");
                            }
                        }
                        // A message made only of whitespace adds no infAdic. Only CR LF pairs
                        // become spaces, so a lone newline stays in the text.
                        if (header.msg_complementar.Trim() != string.Empty)
                        {
                            builder.Append("<infAdic>");
                            builder.Append("<infCpl>" + TextoXml(header.msg_complementar.ToString().Replace("\r\n", " ")) + "</infCpl>");
                            builder.Append("</infAdic>");
                        }
                        // The export group needs both the state and the place of shipment; each is
                        // trimmed, and the place is also escaped.
                        if (((header.uf_embarque != null) && (header.uf_embarque != string.Empty)) && ((header.local_embarque != null) && (header.local_embarque != string.Empty)))
                        {
                            builder.Append("<exporta>");
                            builder.Append("<UFEmbarq>" + header.uf_embarque.Trim() + "</UFEmbarq>");
                            builder.Append("<xLocEmbarq>" + TextoXml(header.local_embarque.Trim()) + "</xLocEmbarq>");
                            builder.Append("</exporta>");
                        }
                        // The customer's purchase order is trimmed and escaped, and added only
                        // when present.
                        if ((header.pedido_compra_cli != null) && (header.pedido_compra_cli != string.Empty))
                        {
                            builder.Append("<compra>");
                            builder.Append("<xPed>" + TextoXml(header.pedido_compra_cli.Trim()) + "</xPed>");
                            builder.Append("</compra>");
                        }
                        builder.Append("</infNFe>");
                        builder.Append("</NFe>");
                        XmlDocument nfeDocument = new XmlDocument();
                        // Parsing the assembled text checks that it is well-formed before anything
                        // is written. It runs outside the try, so an XmlException reaches the
                        // caller unwrapped.
                        nfeDocument.LoadXml(builder.ToString());
                        try
                        {
                            if (!Directory.Exists(sCaminhoGravarXML))
                            {
                                Directory.CreateDirectory(sCaminhoGravarXML);
                            }
                            // Each invoice is first saved under the fixed name temp.xml in the
                            // target folder, overwriting any earlier one. The count rises as soon
                            // as this save succeeds, before signing. Because it is a ref
                            // parameter, the caller keeps that increase even if a later step
                            // throws.
                            nfeDocument.Save(sCaminhoGravarXML + @"\temp.xml");
                            iArquivosGerados++;
                            sArquivoGerado = sCaminhoGravarXML + @"\temp.xml";
                            // CriarListaIDXML is called again for every header, right before
                            // signing.
                            SchemaXML.CriarListaIDXML();
                            Auxiliar auxiliar = new Auxiliar();
                            string errorOut = string.Empty;
                            // The signing call receives the temporary file's path and the
                            // company's CNPJ. The next steps read the same path, so they see the
                            // file as this call leaves it.
                            auxiliar.AssinarXML(sArquivoGerado, ref errorOut, lEmpresas[0].cnpj_emp);
                            // The receipt is obtained from the signed file's path and the
                            // 44-character key with its digit.
                            string recibo = this.ReciboXMLNFE_2_0(sArquivoGerado, chave + digito);
                            // The signed document's text, the receipt, the folder and the key go
                            // into the distribution step. The path it returns replaces the
                            // temporary path in sArquivoGerado.
                            sArquivoGerado = this.CriarXmlDistribuicao_2_0(this.RetornarStringXML(sArquivoGerado), recibo, sCaminhoGravarXML, chave + digito);
                            try
                            {
                                // A failure to delete the temporary file is ignored, so a leftover
                                // temp.xml does not stop the run. The next header overwrites it
                                // anyway.
                                File.Delete(sCaminhoGravarXML + @"\temp.xml");
                            }
                            catch
                            {
                            }
                        }
                        catch (Exception exception)
                        {
                            // As in the stored-receipt branch, only the message of the original
                            // exception survives into the new one.
                            throw new Exception("Erro ao criar o arquivo: " + exception.Message);
                        }
                    }
                }
            }
        }
    }
}
