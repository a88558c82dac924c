/*
 * Builds NF-e 4.00 XML files for a company's invoice headers, optionally narrowed to one invoice
 * number and series. A header that already holds stored receipt content is reparsed and saved
 * under its access key and check digit. Any other header that has lines gets its document
 * assembled as raw text from header, company, line, tax, reference and duplicate records read
 * through the facade singletons. That text is parsed, saved as temp.xml, signed and passed with
 * the key to ReciboXMLNFE_4_0, and the result goes with the file's text to
 * CriarXmlDistribuicao_4_0. The two ref parameters report how many files were produced and the
 * path of the last one.
 */
namespace ObdeVo
{
    using ProjetoWeb.business;
    using ProjetoWeb.controller;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;

    public partial class GerarXMLEnvioNF
    {
        /// <summary>
        /// Walks every header returned for the company, narrowed by iNumr_NF and sSerieNF when they
        /// are given, and writes one file for each header that either has stored receipt content or
        /// has at least one line. iArquivosGerados is incremented once per written file, so the
        /// caller passes in the starting count. sArquivoGerado is overwritten for every file, so on
        /// return it holds the path of the last one. sSerieNF is also reused as the series when
        /// looking up the referenced invoice for finNFe 2. Results come back only through the ref
        /// parameters and the files; failures surface as exceptions.
        /// </summary>
        public void GerarArquivosEnvioNFEIndividual_V4_0_ComRecibo(DateTime? dInicial, DateTime? dFinal, string sCaminhoGravarXML, int iEmpresa, int? iNumr_NF, ref int iArquivosGerados, ref string sArquivoGerado, string sSerieNF)
        {
            int i;
            // Set while a line whose item_servico is S is written, and reset at the top of every
            // header, so service lines of one invoice never add an ISSQNtot group to the next
            // invoice.
            bool preenche_issqn = false;
            // filtroHeader is a query template: only the company, plus the number and series when
            // given, are filled in, and the facade returns every header matching them.
            GNFE_NF_Header filtroHeader = new GNFE_NF_Header();
            Empresa empresa = new Empresa {
                cod_emp = iEmpresa
            };
            // The company record is read once, before the loop. Its first entry later drives
            // tpImp, tpAmb, the CRT fallback, autXML, decimal places, cEAN, IPI and the signing
            // CNPJ for each generated invoice. The lookup must return at least one record whenever
            // a document is built, because index 0 is read directly.
            List<Empresa> listEmpresa = EmpresaFacade.Instance.ListEmpresa(empresa);
            filtroHeader.cod_empresa = iEmpresa;
            if (iNumr_NF.HasValue)
            {
                filtroHeader.numr_nf = iNumr_NF;
            }
            // A non-empty series narrows the header lookup; with an empty series, every series of
            // that company (and number, if given) is returned, and each becomes its own file.
            if (sSerieNF != string.Empty)
            {
                filtroHeader.numr_serie = sSerieNF;
            }
            // Each header returned here is one invoice. Its own fields fill ide, emit, dest, the
            // totals and transport, while lines, taxes, coupons, duplicates and references are
            // fetched for it further down, keyed by its company, number and series.
            List<GNFE_NF_Header> listagnfe_nf_header = GNFE_NF_HeaderFacade.Instance.ListGNFE_NF_Header(filtroHeader);
            if (listagnfe_nf_header.Count > 0)
            {
                foreach (GNFE_NF_Header item in listagnfe_nf_header)
                {
                    preenche_issqn = false;
                    // A new helper is created per header and supplies the numeric code and the
                    // check digit for that invoice's key.
                    UnitxtTOxmlClass unitxt = new UnitxtTOxmlClass();
                    // cNF is the value GerarCodigoNumerico returns for the invoice number, padded
                    // to at least eight digits. The same string is placed both inside the key and
                    // in the cNF tag, so the two always agree.
                    string cCodigoNumerico = unitxt.GerarCodigoNumerico(item.numr_nf.Value).ToString("00000000");
                    // Key layout: the UF code (first two characters of cod_municio_uf), emission
                    // year and month as yyMM, the emitter CNPJ with dots, dashes and slashes
                    // removed and cut to 14 characters, 55, the series padded to 3 digits, the
                    // number padded to 9, the digit 1, then cNF. For series 1 and number 1234 the
                    // middle reads 001000001234. With values that fit their padding the key is 43
                    // characters. cod_municio_uf needs at least two characters and the stripped
                    // CNPJ at least 14, or Substring throws.
                    string cChaveGerada = item.cod_municio_uf.Substring(0, 2) + item.data_emissao.ToString("yyMM") + item.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "").Substring(0, 14) + "55" + int.Parse(item.numr_serie.ToString()).ToString("000") + int.Parse(item.numr_nf.ToString()).ToString("000000000") + "1" + cCodigoNumerico;
                    // The check digit comes from GerarDigito over the key. Key plus digit names
                    // the processed file, forms the infNFe Id after the NFe prefix, and goes to
                    // the protocol and distribution calls, while the digit alone fills cDV.
                    string sDigito = unitxt.GerarDigito(cChaveGerada).ToString();
                    // Two paths. A header whose conteudo_xml_recibo is non-empty already carries
                    // receipt content and is only written to disk as a processed file. A header
                    // with empty content has its whole document built, signed and passed on in the
                    // else branch.
                    if (item.conteudo_xml_recibo != string.Empty)
                    {
                        // With XmlResolver set to null, loading does not fetch any external DTD or
                        // entity, so the stored text is parsed on its own.
                        XmlDocument Document = new XmlDocument { XmlResolver = null };
                        // Every & in the stored text becomes &amp; before parsing. The literal
                        // UTF-8 declaration standing directly in front of protNFe is also removed,
                        // because LoadXml rejects an XML declaration anywhere but at the very
                        // start of the text. LoadXml sits outside the try below, so a parse error
                        // propagates unwrapped.
                        Document.LoadXml(item.conteudo_xml_recibo.Replace("&", "&amp;").Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?><protNFe", "<protNFe"));
                        try
                        {
                            // The output folder is created on demand; CreateDirectory also creates
                            // any missing parent folders.
                            if (!Directory.Exists(sCaminhoGravarXML))
                            {
                                Directory.CreateDirectory(sCaminhoGravarXML);
                            }
                            // The file name is the folder, a backslash, the key, the check digit
                            // and the ExtXmlRet.ProcNFe suffix. The writer below creates or
                            // overwrites that file, so running again for the same invoice replaces
                            // the earlier output.
                            sArquivoGerado = sCaminhoGravarXML + @"\" + cChaveGerada + sDigito + ExtXmlRet.ProcNFe;
                            // Encoding.UTF8 makes this writer emit a byte order mark. The using
                            // block closes the file before it is reopened below; reading and
                            // rewriting need that handle released first.
                            using (XmlTextWriter xw = new XmlTextWriter(sArquivoGerado, Encoding.UTF8))
                            {
                                // Formatting.None writes the document without added indentation or
                                // line breaks.
                                xw.Formatting = Formatting.None;
                                Document.Save(xw);
                            }

                            try
                            {
                                // The saved file is read back whole, every lowercase utf-8 becomes
                                // UTF-8, and the text is written again to the same path. The
                                // reader must be closed before the delete and the new writer.
                                // StreamWriter(path) writes UTF-8 without a byte order mark, so
                                // the rewritten file also loses the mark the first writer added.
                                StreamReader reader = File.OpenText(sArquivoGerado);
                                string conteudoArquivo = reader.ReadToEnd().Replace("utf-8", "UTF-8");
                                reader.Close();
                                FileInfo info = new FileInfo(sArquivoGerado);
                                info.Delete();
                                StreamWriter writer = new StreamWriter(sArquivoGerado);
                                writer.Write(conteudoArquivo);
                                writer.Close();
                            }
                            catch (IOException ioEx)
                            {
                                throw ioEx;
                            }
                            // Counted only after both the save and the rewrite have succeeded.
                            iArquivosGerados++;
                        }
                        catch (Exception ex)
                        {
                            // Any failure while saving or rewriting ends the run with a new
                            // exception that keeps only the original message after a fixed prefix;
                            // headers after this one are not processed.
                            throw new Exception("Erro ao gerar o arquivo! Detalhe: " + ex.Message);
                        }
                    }
                    else
                    {
                        // Generated path: the whole NFe document is appended as raw text in the
                        // order the schema expects, so moving an Append changes element order in
                        // the output. Free-text values go through TextoXml, while codes, numbers
                        // and identifiers are appended exactly as stored.
                        StringBuilder builder = new StringBuilder();
                        builder.Append("<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                        // The Id is NFe followed by the key and check digit, the same string later
                        // passed to the protocol and distribution steps.
                        builder.Append("<infNFe versao=\"4.00\" Id=\"NFe" + cChaveGerada + sDigito + "\" >");
                        builder.Append("<ide>");
                        // cUF repeats the first two characters that also open the key.
                        builder.Append("<cUF>" + item.cod_municio_uf.Substring(0, 2) + "</cUF>");
                        builder.Append("<cNF>" + cCodigoNumerico + "</cNF>");
                        // Only lowercase ç and ã are replaced before TextoXml; other accented
                        // letters pass through unchanged.
                        builder.Append("<natOp>" + TextoXml(item.natureza_operacao.Replace("ç", "c").Replace("ã", "a")) + "</natOp>");
                        builder.Append("<mod>55</mod>");
                        // The series is written as stored, while the key pads it: series 1 appears
                        // as 1 here and as 001 in the key.
                        builder.Append("<serie>" + item.numr_serie + "</serie>");
                        // The number is written unpadded, so 1234 appears here as 1234 but as
                        // 000001234 inside the key.
                        builder.Append("<nNF>" + item.numr_nf.ToString() + "</nNF>");
                        // The pattern writes the date, the time and the zzz offset with its colon,
                        // for example an offset of -03:00. dhSaiEnt below uses the same pattern.
                        builder.Append("<dhEmi>" + item.data_emissao.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</dhEmi>");
                        try
                        {
                            // dhSaiEnt appears only when data_saida holds something other than
                            // DateTime.MinValue. Any exception in this step is swallowed and the
                            // tag is simply left out.
                            if (item.data_saida != DateTime.MinValue)
                            {
                                builder.Append("<dhSaiEnt>" + item.data_saida.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</dhSaiEnt>");
                            }
                        }
                        catch
                        {
                        }
                        // tpNF, idDest, finNFe, indPres and indIEDest are copied from header
                        // fields as text, with no checks at this point.
                        builder.Append("<tpNF>" + item.tp_nf + "</tpNF>");
                        builder.Append("<idDest>" + item.idDest + "</idDest>");
                        // cMunFG is the header's IBGE city code, written as its default text.
                        builder.Append("<cMunFG>" + item.cod_cidade_ibge.ToString() + "</cMunFG>");
                        // empresa is reassigned here from the single company record on every
                        // generated invoice, replacing the filter object built at the start.
                        empresa = listEmpresa[0];
                        // tpImp is 1 when the company's layout_danfe equals R and 2 for every
                        // other value.
                        builder.Append("<tpImp>" + (empresa.layout_danfe.Equals("R") ? "1" : "2") + "</tpImp>");
                        // tpEmis is fixed at 1, matching the 1 placed inside the key.
                        builder.Append("<tpEmis>1</tpEmis>");
                        builder.Append("<cDV>" + sDigito + "</cDV>");
                        // tpAmb comes from the company record, so every invoice of one run carries
                        // the same environment value.
                        builder.Append("<tpAmb>" + empresa.tipo_ambiente_nfe.ToString() + "</tpAmb>");
                        builder.Append("<finNFe>" + item.finNFE + "</finNFe>");
                        // indFinal is 1 only when consumidor_final equals S, compared
                        // case-sensitively, and 0 otherwise.
                        builder.Append("<indFinal>" + (!item.consumidor_final.Equals("S") ? "0" : "1") + "</indFinal>");
                        builder.Append("<indPres>" + item.indPres + "</indPres>");
                        // indIntermed is written only for indPres 2, 3, 4 or 9. It is 1 when both
                        // the intermediary CNPJ and name are non-empty, else 0. The same test
                        // decides the infIntermed group near the end, so the flag and the group
                        // agree.
                        if ((((item.indPres == "2") || (item.indPres == "3")) || (item.indPres == "4")) || (item.indPres == "9"))
                        {
                            if (!item.cnpj_intermediador.Equals("") && !item.nome_intermediador.Equals(""))
                            {
                                builder.Append("<indIntermed>1</indIntermed>");
                            }
                            else
                            {
                                builder.Append("<indIntermed>0</indIntermed>");
                            }
                        }
                        // procEmi and verProc are fixed values for every generated invoice.
                        builder.Append("<procEmi>0</procEmi>");
                        builder.Append("<verProc>NFE MODULOS</verProc>");
                        // For finNFe 1, each coupon record of this invoice (same company, number
                        // and series) becomes its own NFref with refECF. With no coupon records,
                        // no NFref is written from this source.
                        if (item.finNFE.Equals("1"))
                        {
                            GNFE_NF_Cupom filtroCupom = new GNFE_NF_Cupom();
                            filtroCupom.cod_empresa = item.cod_empresa;
                            filtroCupom.numr_nf = int.Parse(item.numr_nf.ToString());
                            filtroCupom.numr_serie = item.numr_serie;
                            List<GNFE_NF_Cupom> listagnfe_nf_cupom = GNFE_NF_CupomFacade.Instance.ListGNFE_NF_Cupom(filtroCupom);
                            if (listagnfe_nf_cupom.Count > 0)
                            {
                                foreach (GNFE_NF_Cupom referencia in listagnfe_nf_cupom)
                                {
                                    builder.Append("<NFref>");
                                    builder.Append("<refECF>");
                                    builder.Append("<mod>" + referencia.mod_doc_fiscal + "</mod>");
                                    builder.Append("<nECF>" + referencia.numr_ecf + "</nECF>");
                                    builder.Append("<nCOO>" + referencia.numr_coo + "</nCOO>");
                                    builder.Append("</refECF>");
                                    builder.Append("</NFref>");
                                }
                            }
                        }
                        // For finNFe 2, the referenced invoice is looked up by nf_referenciada
                        // together with the series passed to this method, not the header's own
                        // series. Its access key goes into refNFe only when the invoice is found
                        // and its key is present.
                        if (item.finNFE.Equals("2"))
                        {
                            GNFE_NF_Header filtroNotaReferenciada = new GNFE_NF_Header {
                                numr_nf = item.nf_referenciada,
                                numr_serie = sSerieNF,
                                cod_empresa = item.cod_empresa
                            };
                            List<GNFE_NF_Header> notaReferenciada = GNFE_NF_HeaderFacade.Instance.ListGNFE_NF_Header(filtroNotaReferenciada);
                            if ((notaReferenciada.Count > 0) && !string.IsNullOrEmpty(notaReferenciada[0].chave_acesso))
                            {
                                builder.Append("<NFref>");
                                builder.Append("<refNFe>" + notaReferenciada[0].chave_acesso + "</refNFe>");
                                builder.Append("</NFref>");
                            }
                        }
                        else if (item.finNFE.Equals("4"))
                        {
                            // For finNFe 4, chave_acesso_nf_ref is a comma-separated list. Each
                            // non-empty piece becomes its own NFref, so a value like K1,,K2 yields
                            // two references and an empty field yields none. Pieces are not
                            // trimmed, so spaces around a comma stay in the key.
                            string chave_acesso_nf_ref = item.chave_acesso_nf_ref;
                            char[] separator = new char[] { ',' };
                            foreach (string chave in chave_acesso_nf_ref.Split(separator))
                            {
                                if (!string.IsNullOrEmpty(chave))
                                {
                                    builder.Append("<NFref>");
                                    builder.Append("<refNFe>" + chave + "</refNFe>");
                                    builder.Append("</NFref>");
                                }
                            }
                        }
                        // The filter matches this invoice's lines by the header's company, number
                        // and series.
                        GNFE_NF_Lines filtroLines = new GNFE_NF_Lines {
                            cod_empresa = item.cod_empresa,
                            numr_nf = int.Parse(item.numr_nf.ToString()),
                            numr_serie = item.numr_serie
                        };
                        // chavesProcessadas holds the export keys already referenced, so each key is written
                        // once even when several lines carry it.
                        List<string> chavesProcessadas = new List<string>();
                        // Lines are fetched here only to add references from their export keys.
                        // The same query runs again below for the item details.
                        List<GNFE_NF_Lines> listagnfe_nf_lines_ref = GNFE_NF_LinesFacade.Instance.ListGNFE_NF_Lines(filtroLines);
                        if (listagnfe_nf_lines_ref.Count > 0)
                        {
                            int d = 0;
                            while (d < listagnfe_nf_lines_ref.Count)
                            {
                                // A line contributes an NFref only when its CFOP starts with 7 and
                                // its trimmed exportacao_chave_acesso is non-empty, not 0 and not
                                // yet recorded. For example, three lines carrying keys A, A and 0
                                // produce exactly one NFref for A. These come after any coupon or
                                // finNFe references.
                                if ((listagnfe_nf_lines_ref[d].cod_cfop.StartsWith("7") && !string.IsNullOrEmpty(listagnfe_nf_lines_ref[d].exportacao_chave_acesso.Trim())) && ((listagnfe_nf_lines_ref[d].exportacao_chave_acesso.Trim() != "0") && !chavesProcessadas.Contains(listagnfe_nf_lines_ref[d].exportacao_chave_acesso.Trim())))
                                {
                                    builder.Append("<NFref>");
                                    builder.Append("<refNFe>" + listagnfe_nf_lines_ref[d].exportacao_chave_acesso.Trim() + "</refNFe>");
                                    builder.Append("</NFref>");
                                    chavesProcessadas.Add(listagnfe_nf_lines_ref[d].exportacao_chave_acesso.Trim());
                                }
                                d++;
                            }
                        }
                        // Every NFref has to be inside ide after verProc, which is why ide closes
                        // only after all three reference sources have been written.
                        builder.Append("</ide>");
                        builder.Append("<emit>");
                        // The emitter CNPJ is stripped of dots, dashes and slashes, the same
                        // cleaning used for the key, but without the 14-character cut.
                        builder.Append("<CNPJ>" + item.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                        builder.Append("<xNome>" + TextoXml(item.nome_razao_emitente) + "</xNome>");
                        builder.Append("<xFant>" + TextoXml(item.nome_fantasia_emitente) + "</xFant>");
                        builder.Append("<enderEmit>");
                        builder.Append("<xLgr>" + TextoXml(item.logradouro_emitente) + "</xLgr>");
                        builder.Append("<nro>" + TextoXml(item.numero_emitente) + "</nro>");
                        builder.Append("<xBairro>" + TextoXml(item.bairro_emitente) + "</xBairro>");
                        builder.Append("<cMun>" + item.ibge_municipio_emitente + "</cMun>");
                        builder.Append("<xMun>" + TextoXml(item.nome_cida_emitente) + "</xMun>");
                        builder.Append("<UF>" + item.uf_emitente + "</UF>");
                        builder.Append("<CEP>" + item.cep_emitente + "</CEP>");
                        builder.Append("<cPais>1058</cPais>");
                        builder.Append("<xPais>BRASIL</xPais>");
                        // When the phone text is empty, a single dot is written instead of an
                        // empty fone. The recipient phone uses the same fallback.
                        builder.Append("<fone>" + ((item.telefone_emitente.ToString() != string.Empty) ? item.telefone_emitente : ".") + "</fone>");
                        builder.Append("</enderEmit>");
                        // An empty state registration is written as ISENTO. IEST is added only
                        // when iesubtribut is non-empty.
                        builder.Append("<IE>" + ((item.inscr_est_emitente != string.Empty) ? item.inscr_est_emitente : "ISENTO") + "</IE>");
                        if (item.iesubtribut != string.Empty)
                        {
                            builder.Append("<IEST>" + item.iesubtribut + "</IEST>");
                        }
                        // CRT comes from the header when it has a non-empty value. Otherwise it is
                        // derived from the company flags: simples S with simples_exced_fat not S
                        // gives 1, simples_exced_fat S gives 2 whatever simples holds, and every
                        // other combination gives 3.
                        if ((item.crt != null) && (item.crt != string.Empty))
                        {
                            builder.Append("<CRT>" + item.crt + "</CRT>");
                        }
                        else
                        {
                            builder.Append("<CRT>" + ((empresa.simples == "S") && (empresa.simples_exced_fat != "S") ? "1" : ((empresa.simples_exced_fat == "S") ? "2" : "3")) + "</CRT>");
                        }
                        builder.Append("</emit>");
                        builder.Append("<dest>");
                        // Recipient identifier priority is CNPJ, then CPF, then idEstrangeiro for
                        // a city named EXTERIOR in any case. idEstrangeiro is filled from the
                        // recipient's state registration field. A recipient with none of these
                        // gets no identifier tag at all.
                        if ((item.cnpj_destinatario != null) && !item.cnpj_destinatario.Equals(string.Empty))
                        {
                            builder.Append("<CNPJ>" + item.cnpj_destinatario + "</CNPJ>");
                        }
                        else if ((item.cpf_destinatario != null) && !item.cpf_destinatario.Equals(string.Empty))
                        {
                            builder.Append("<CPF>" + item.cpf_destinatario + "</CPF>");
                        }
                        else if (item.nome_cida_destinatario.ToUpper() == "EXTERIOR")
                        {
                            builder.Append("<idEstrangeiro>" + item.inscr_est_destinatario + "</idEstrangeiro>");
                        }
                        // Only the capital Ú is replaced in the recipient name before escaping.
                        builder.Append("<xNome>" + TextoXml(item.nome_razao_destinatario.ToString().Replace("Ú", "U")) + "</xNome>");
                        builder.Append("<enderDest>");
                        builder.Append("<xLgr>" + TextoXml(item.logradouro_destinatario) + "</xLgr>");
                        builder.Append("<nro>" + TextoXml(item.numero_destinatario) + "</nro>");
                        // Recipients whose city is EXTERIOR get the literal EX for xBairro and UF,
                        // while cMun, CEP and cPais still come from the header fields.
                        if (item.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                        {
                            builder.Append("<xBairro>" + TextoXml(item.bairro_destinatario) + "</xBairro>");
                        }
                        else
                        {
                            builder.Append("<xBairro>EX</xBairro>");
                        }
                        builder.Append("<cMun>" + item.ibge_municipio_destinatario + "</cMun>");
                        builder.Append("<xMun>" + TextoXml(item.nome_cida_destinatario) + "</xMun>");
                        if (item.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                        {
                            builder.Append("<UF>" + item.uf_destinatario + "</UF>");
                        }
                        else
                        {
                            builder.Append("<UF>EX</UF>");
                        }
                        builder.Append("<CEP>" + item.cep_destinatario + "</CEP>");
                        // cPais uses the header field cod_pais_emitenmte as named, while xPais
                        // takes the recipient's country name.
                        builder.Append("<cPais>" + item.cod_pais_emitenmte + "</cPais>");
                        builder.Append("<xPais>" + TextoXml(item.nome_pais_destinatario) + "</xPais>");
                        builder.Append("<fone>" + ((item.telefone_destinatario.ToString() != string.Empty) ? item.telefone_destinatario : ".") + "</fone>");
                        builder.Append("</enderDest>");
                        builder.Append("<indIEDest>" + item.indIEDest + "</indIEDest>");
                        // The recipient IE is written only outside EXTERIOR, when indIEDest is 1
                        // or 9 and the registration is non-empty. With indIEDest 2, for example,
                        // IE is never written here even when a registration exists.
                        if ((item.nome_cida_destinatario.ToUpper() != "EXTERIOR") && (((item.indIEDest == "1") || (item.indIEDest == "9")) && (item.inscr_est_destinatario.ToString() != string.Empty)))
                        {
                            builder.Append("<IE>" + ((item.inscr_est_destinatario.ToString() != string.Empty) ? item.inscr_est_destinatario.ToString() : "ISENTO") + "</IE>");
                        }
                        // ISUF is written only when the SUFRAMA registration is non-null and
                        // non-empty.
                        if ((item.inscricao_suframa != null) && (item.inscricao_suframa != string.Empty))
                        {
                            builder.Append("<ISUF>" + item.inscricao_suframa + "</ISUF>");
                        }
                        builder.Append("</dest>");
                        // Both helpers append to the same builder passed by ref, so whatever they
                        // add lands between dest and autXML, in this call order.
                        this.IdentificacaoLocalRetirada_Grupo_F(ref builder, item);
                        this.IdentificacaoLocalEntrega_Grupo_G(ref builder, item);
                        // cpf_cnpj_download_xml is a comma-separated list. An entry of exactly 11
                        // characters is written as CPF and any other length as CNPJ, all inside
                        // one autXML group. Length is counted as stored, so a CPF written with
                        // dots and a dash has 14 characters and goes out as CNPJ.
                        if (!string.IsNullOrEmpty(empresa.cpf_cnpj_download_xml))
                        {
                            builder.Append("<autXML>");
                            char[] separator = new char[] { ',' };
                            foreach (string cnpjcpf in empresa.cpf_cnpj_download_xml.Split(separator))
                            {
                                if (cnpjcpf.Length == 11)
                                {
                                    builder.Append("<CPF>" + cnpjcpf + "</CPF>");
                                    continue;
                                }
                                builder.Append("<CNPJ>" + cnpjcpf + "</CNPJ>");
                            }
                            builder.Append("</autXML>");
                        }
                        // Invoice-level IBS/CBS totals. They are summed per line from the first
                        // reform record of each line, only when TemDadosReformaIBSCBS accepts it,
                        // and are used after the loop to decide on and fill IBSCBSTot.
                        decimal dTotalBaseIBSCBS = 0M;
                        decimal dTotalDiferimentoUF = 0M;
                        decimal dTotalDevolvidoUF = 0M;
                        decimal dTotalIBSUF = 0M;
                        decimal dTotalDiferimentoMunic = 0M;
                        decimal dTotalDevolvidoMunic = 0M;
                        decimal dTotalIBSMunic = 0M;
                        decimal dTotalIBS = 0M;
                        decimal dTotalDiferimentoCBS = 0M;
                        decimal dTotalDevolvidoCBS = 0M;
                        decimal dTotalCBS = 0M;
                        GNFE_NF_Lines filtroLinesItens = new GNFE_NF_Lines {
                            cod_empresa = item.cod_empresa,
                            numr_nf = int.Parse(item.numr_nf.ToString()),
                            numr_serie = item.numr_serie
                        };
                        // Second fetch of the same line records, this time to write one det group
                        // per line in list order.
                        List<GNFE_NF_Lines> listagnfe_nf_lines = GNFE_NF_LinesFacade.Instance.ListGNFE_NF_Lines(filtroLinesItens);
                        // Everything from here to the file save, including total, transp, cobr,
                        // pag, signing and the protocol steps, sits inside this check. A header
                        // with no lines therefore writes no file, is not counted and leaves
                        // sArquivoGerado unchanged.
                        if (listagnfe_nf_lines.Count > 0)
                        {
                            for (i = 0; i < listagnfe_nf_lines.Count; i++)
                            {
                                // nItem is 1-based: list index 0 becomes nItem 1, index 1 becomes
                                // nItem 2.
                                builder.Append("<det nItem=\"" + (i + 1) + "\">");
                                builder.Append("<prod>");
                                // cProd falls back to the description when the product code is
                                // empty, cut to its first 60 characters when longer. A
                                // 75-character description therefore yields its first 60
                                // characters.
                                builder.Append("<cProd>" + TextoXml(((listagnfe_nf_lines[i].cod_produto != string.Empty) ? listagnfe_nf_lines[i].cod_produto : ((listagnfe_nf_lines[i].dsc_produto.Length > 60) ? listagnfe_nf_lines[i].dsc_produto.Substring(0, 60) : listagnfe_nf_lines[i].dsc_produto))) + "</cProd>");
                                // A real cEAN is written only when the company sends barcodes
                                // (envia_cean_xml S) and the line has one; every other case writes
                                // SEM GTIN. cEANTrib below follows the same rule.
                                if (empresa.envia_cean_xml == "S")
                                {
                                    if ((listagnfe_nf_lines[i].cean != string.Empty) && (listagnfe_nf_lines[i].cean != null))
                                    {
                                        builder.Append("<cEAN>" + listagnfe_nf_lines[i].cean + "</cEAN>");
                                    }
                                    else
                                    {
                                        builder.Append("<cEAN>SEM GTIN</cEAN>");
                                    }
                                }
                                else
                                {
                                    builder.Append("<cEAN>SEM GTIN</cEAN>");
                                }
                                // xProd is trimmed and hyphens become spaces, so A-B is written as
                                // A B.
                                builder.Append("<xProd>" + TextoXml(listagnfe_nf_lines[i].dsc_produto.ToString().Trim().Replace("-", " ")) + "</xProd>");
                                // An empty NCM is written as 99.
                                builder.Append("<NCM>" + ((listagnfe_nf_lines[i].cod_ncm != string.Empty) ? listagnfe_nf_lines[i].cod_ncm : "99") + "</NCM>");
                                GNFE_NF_Icms filtroICMS = new GNFE_NF_Icms {
                                    cod_empresa = item.cod_empresa,
                                    numr_nf = int.Parse(item.numr_nf.ToString()),
                                    item = listagnfe_nf_lines[i].item,
                                    numr_serie = item.numr_serie
                                };
                                // The ICMS record is read before the prod group is closed because
                                // CEST depends on its CST. Code below takes the first record
                                // (listagnfe_nf_icms[0]) when there is one.
                                List<GNFE_NF_Icms> listagnfe_nf_icms = GNFE_NF_IcmsFacade.Instance.ListGNFE_NF_Icms(filtroICMS);
                                // CEST is written when the first ICMS record's CST is 10, 30, 60,
                                // 70, 90, 201, 202, 203 or 500, or is 900 with vICMSST above zero,
                                // and that record's CEST is non-empty. CST 900 with vICMSST of 0
                                // gets no CEST.
                                if ((listagnfe_nf_icms.Count > 0) && (((((listagnfe_nf_icms[0].cst == "10") || (listagnfe_nf_icms[0].cst == "30")) || ((listagnfe_nf_icms[0].cst == "60") || (listagnfe_nf_icms[0].cst == "70"))) || (((listagnfe_nf_icms[0].cst == "90") || (listagnfe_nf_icms[0].cst == "201")) || ((listagnfe_nf_icms[0].cst == "202") || (listagnfe_nf_icms[0].cst == "203")))) || ((listagnfe_nf_icms[0].cst == "500") || ((listagnfe_nf_icms[0].cst == "900") && (listagnfe_nf_icms[0].vICMSST > 0.0)))))
                                {
                                    if (!string.IsNullOrEmpty(listagnfe_nf_icms[0].cest))
                                    {
                                        builder.Append("<CEST>" + listagnfe_nf_icms[0].cest + "</CEST>");
                                    }
                                }
                                // indEscala, CNPJFab and cBenef are each optional and appear only
                                // with a non-empty value, in this fixed order before CFOP.
                                if (!string.IsNullOrEmpty(listagnfe_nf_lines[i].escala_relevante))
                                {
                                    builder.Append("<indEscala>" + listagnfe_nf_lines[i].escala_relevante + "</indEscala>");
                                }
                                if (!string.IsNullOrEmpty(listagnfe_nf_lines[i].cnpj_fabricante))
                                {
                                    builder.Append("<CNPJFab>" + listagnfe_nf_lines[i].cnpj_fabricante + "</CNPJFab>");
                                }
                                if (!string.IsNullOrEmpty(listagnfe_nf_lines[i].codigo_beneficio_fiscal))
                                {
                                    builder.Append("<cBenef>" + listagnfe_nf_lines[i].codigo_beneficio_fiscal + "</cBenef>");
                                }
                                builder.Append("<CFOP>" + listagnfe_nf_lines[i].cod_cfop + "</CFOP>");
                                // An empty commercial unit is written as COM; uTrib uses the same
                                // fallback.
                                builder.Append("<uCom>" + ((listagnfe_nf_lines[i].cod_unidade_medida != string.Empty) ? listagnfe_nf_lines[i].cod_unidade_medida : "COM") + "</uCom>");
                                // Numbers are formatted with the current culture and any comma is
                                // turned into a dot, so 2.5 becomes 2.5000 whether the culture
                                // writes 2,5000 or 2.5000. Most amounts in the document use this
                                // pattern.
                                builder.Append("<qCom>" + listagnfe_nf_lines[i].qtde.ToString("0.0000").Replace(",", ".") + "</qCom>");
                                // The unit price uses casas_decimais places when that is above 2,
                                // and 4 places otherwise. With casas_decimais 6 the format is
                                // 0.000000, so 1.2345678 becomes 1.234568. With 2 it still becomes
                                // 1.2346.
                                if (empresa.casas_decimais > 2)
                                {
                                    builder.Append("<vUnCom>" + listagnfe_nf_lines[i].vlr_unitario.ToString("0." + new string('0', empresa.casas_decimais)).Replace(",", ".") + "</vUnCom>");
                                }
                                else
                                {
                                    builder.Append("<vUnCom>" + listagnfe_nf_lines[i].vlr_unitario.ToString("0.0000").Replace(",", ".") + "</vUnCom>");
                                }
                                builder.Append("<vProd>" + listagnfe_nf_lines[i].total_produto.ToString("0.00").Replace(",", ".") + "</vProd>");
                                if (empresa.envia_cean_xml == "S")
                                {
                                    if ((listagnfe_nf_lines[i].cean != string.Empty) && (listagnfe_nf_lines[i].cean != null))
                                    {
                                        builder.Append("<cEANTrib>" + listagnfe_nf_lines[i].cean + "</cEANTrib>");
                                    }
                                    else
                                    {
                                        builder.Append("<cEANTrib>SEM GTIN</cEANTrib>");
                                    }
                                }
                                else
                                {
                                    builder.Append("<cEANTrib>SEM GTIN</cEANTrib>");
                                }
                                // vUnTrib starts as the commercial unit price and changes only
                                // when a conversion factor applies below.
                                double vUnTrib = listagnfe_nf_lines[i].vlr_unitario;
                                // Without a taxable unit, uTrib and qTrib mirror the commercial
                                // unit and quantity.
                                if (string.IsNullOrEmpty(listagnfe_nf_lines[i].cod_unidade_tributaria))
                                {
                                    builder.Append("<uTrib>" + ((listagnfe_nf_lines[i].cod_unidade_medida != string.Empty) ? listagnfe_nf_lines[i].cod_unidade_medida : "COM") + "</uTrib>");
                                    builder.Append("<qTrib>" + listagnfe_nf_lines[i].qtde.ToString("0.0000").Replace(",", ".") + "</qTrib>");
                                }
                                else
                                {
                                    builder.Append("<uTrib>" + ((listagnfe_nf_lines[i].cod_unidade_tributaria != string.Empty) ? listagnfe_nf_lines[i].cod_unidade_tributaria : "COM") + "</uTrib>");
                                    // With a taxable unit and a conversion factor, qTrib is factor
                                    // times quantity and vUnTrib is the product total divided by
                                    // qTrib. For example, quantity 10, factor 12 and total 600
                                    // give qTrib 120.0000 and vUnTrib 5.0000. Without a factor,
                                    // the commercial quantity and unit price are kept.
                                    if (listagnfe_nf_lines[i].fator_conversao_unidade.HasValue)
                                    {
                                        double qTrib = (double)(listagnfe_nf_lines[i].fator_conversao_unidade * listagnfe_nf_lines[i].qtde);
                                        builder.Append("<qTrib>" + qTrib.ToString("0.0000").Replace(",", ".") + "</qTrib>");
                                        vUnTrib = listagnfe_nf_lines[i].total_produto / qTrib;
                                    }
                                    else
                                    {
                                        builder.Append("<qTrib>" + listagnfe_nf_lines[i].qtde.ToString("0.0000").Replace(",", ".") + "</qTrib>");
                                    }
                                }
                                // vUnTrib follows the same decimal-places rule as vUnCom.
                                if (empresa.casas_decimais > 2)
                                {
                                    builder.Append("<vUnTrib>" + vUnTrib.ToString("0." + new string('0', empresa.casas_decimais)).Replace(",", ".") + "</vUnTrib>");
                                }
                                else
                                {
                                    builder.Append("<vUnTrib>" + vUnTrib.ToString("0.0000").Replace(",", ".") + "</vUnTrib>");
                                }
                                // Freight, insurance, discount and other charges are optional per
                                // line and appear only when above zero.
                                if (listagnfe_nf_lines[i].vFrete > 0.0)
                                {
                                    builder.Append("<vFrete>" + listagnfe_nf_lines[i].vFrete.ToString("0.00").Replace(",", ".") + "</vFrete>");
                                }
                                if (listagnfe_nf_lines[i].vSeguro > 0.0)
                                {
                                    builder.Append("<vSeg>" + listagnfe_nf_lines[i].vSeguro.ToString("0.00").Replace(",", ".") + "</vSeg>");
                                }
                                if (listagnfe_nf_lines[i].desconto > 0.0)
                                {
                                    builder.Append("<vDesc>" + listagnfe_nf_lines[i].desconto.ToString("0.00").Replace(",", ".") + "</vDesc>");
                                }
                                if (listagnfe_nf_lines[i].vDespAcessorias > 0.0)
                                {
                                    builder.Append("<vOutro>" + listagnfe_nf_lines[i].vDespAcessorias.ToString("0.00").Replace(",", ".") + "</vOutro>");
                                }
                                // indTot is 0 only when the CFOP record has nao_soma_em_produtos S
                                // in any case. No record, or any exception during the lookup,
                                // gives 1.
                                try
                                {
                                    CFOP filtroCFOP = new CFOP {
                                        cod_cfop = listagnfe_nf_lines[i].cod_cfop
                                    };
                                    List<CFOP> listaCFOP = CFOPFacade.Instance.ListCFOP(filtroCFOP);
                                    if (listaCFOP.Count > 0)
                                    {
                                        builder.Append("<indTot>" + ((!listaCFOP[0].nao_soma_em_produtos.ToUpper().Equals("S")) ? "1" : "0") + "</indTot>");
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
                                // The line's reform record for IBS/CBS is fetched here, matched by
                                // number, series, company and line item. It is used only at the
                                // end of imposto.
                                NotaFiscalItem filtroNotaFiscalItem = new NotaFiscalItem {
                                    nf = int.Parse(item.numr_nf.ToString()),
                                    serie_nf = item.numr_serie,
                                    fk_cod_emp = item.cod_empresa,
                                    item = listagnfe_nf_lines[i].item,
                                    completo = "S"
                                };
                                List<NotaFiscalItem> listaNotaFiscalItem = NotaFiscalItemFacade.Instance.ListNotaFiscalItemReformaIBSCBS(filtroNotaFiscalItem);
                                // A DI group is written when nr_di is non-null, non-empty and not
                                // 0. It holds exactly one adi built from the same line's fields,
                                // and its dates are formatted yyyy-MM-dd.
                                if ((listagnfe_nf_lines[i].nr_di != null) && ((listagnfe_nf_lines[i].nr_di != string.Empty) && (listagnfe_nf_lines[i].nr_di != "0")))
                                {
                                    builder.Append("<DI>");
                                    builder.Append("<nDI>" + listagnfe_nf_lines[i].nr_di + "</nDI>");
                                    // data_di goes through ToString and DateTime.Parse, so it is
                                    // read back with the current culture's date rules.
                                    builder.Append("<dDI>" + DateTime.Parse(listagnfe_nf_lines[i].data_di.ToString()).ToString("yyyy-MM-dd") + "</dDI>");
                                    builder.Append("<xLocDesemb>" + TextoXml(listagnfe_nf_lines[i].xLocDesemb) + "</xLocDesemb>");
                                    builder.Append("<UFDesemb>" + listagnfe_nf_lines[i].UFDesemb + "</UFDesemb>");
                                    builder.Append("<dDesemb>" + listagnfe_nf_lines[i].dDesemb.ToString("yyyy-MM-dd") + "</dDesemb>");
                                    builder.Append("<tpViaTransp>" + listagnfe_nf_lines[i].tpViaTransp + "</tpViaTransp>");
                                    builder.Append("<vAFRMM>" + listagnfe_nf_lines[i].vAFRMM.ToString("0.00").Replace(",", ".") + "</vAFRMM>");
                                    builder.Append("<tpIntermedio>" + listagnfe_nf_lines[i].tpIntermedio + "</tpIntermedio>");
                                    builder.Append("<CNPJ>" + listagnfe_nf_lines[i].cnpj_adquirente + "</CNPJ>");
                                    builder.Append("<UFTerceiro>" + listagnfe_nf_lines[i].uf_adquirente + "</UFTerceiro>");
                                    builder.Append("<cExportador>" + listagnfe_nf_lines[i].cExportador + "</cExportador>");
                                    builder.Append("<adi>");
                                    builder.Append("<nAdicao>" + listagnfe_nf_lines[i].nAdicao + "</nAdicao>");
                                    builder.Append("<nSeqAdic>" + listagnfe_nf_lines[i].nSeqAdic.ToString() + "</nSeqAdic>");
                                    builder.Append("<cFabricante>" + listagnfe_nf_lines[i].cFabricante + "</cFabricante>");
                                    builder.Append("</adi>");
                                    builder.Append("</DI>");
                                }
                                // detExport is written for a CFOP starting with 7 or equal to
                                // 3503; Substring(0, 1) needs a non-empty CFOP. The group stays
                                // empty when there is neither a drawback number nor a positive
                                // quantity.
                                if ((listagnfe_nf_lines[i].cod_cfop.Substring(0, 1) == "7") || (listagnfe_nf_lines[i].cod_cfop == "3503"))
                                {
                                    double exportacao_q = listagnfe_nf_lines[i].exportacao_quantidade;
                                    builder.Append("<detExport>");
                                    // nDraw is written only for a drawback value that is non-empty
                                    // and not 0 after trimming.
                                    if (!string.IsNullOrEmpty(listagnfe_nf_lines[i].exportacao_drawback) && (listagnfe_nf_lines[i].exportacao_drawback.Trim() != "0"))
                                    {
                                        builder.Append("<nDraw>" + listagnfe_nf_lines[i].exportacao_drawback + "</nDraw>");
                                    }
                                    // exportInd is added only for a positive export quantity, so
                                    // qExport is always present inside it.
                                    if (exportacao_q > 0.0)
                                    {
                                        if (!string.IsNullOrEmpty(listagnfe_nf_lines[i].exportacao_registro) || ((!string.IsNullOrEmpty(listagnfe_nf_lines[i].exportacao_chave_acesso.Trim()) && (listagnfe_nf_lines[i].exportacao_chave_acesso.Trim() != "0")) || (exportacao_q > 0.0)))
                                        {
                                            builder.Append("<exportInd>");
                                            // A registration of 0 writes an empty nRE element, and
                                            // a blank one writes no nRE at all.
                                            if (!string.IsNullOrEmpty(listagnfe_nf_lines[i].exportacao_registro.Trim()))
                                            {
                                                if (listagnfe_nf_lines[i].exportacao_registro.Trim() == "0")
                                                {
                                                    builder.Append("<nRE></nRE>");
                                                }
                                                else
                                                {
                                                    builder.Append("<nRE>" + listagnfe_nf_lines[i].exportacao_registro + "</nRE>");
                                                }
                                            }
                                            // chNFe carries the trimmed export key. For a CFOP
                                            // starting with 7, the same key also produced an NFref
                                            // in ide.
                                            if (!string.IsNullOrEmpty(listagnfe_nf_lines[i].exportacao_chave_acesso.Trim()) && (listagnfe_nf_lines[i].exportacao_chave_acesso != "0"))
                                            {
                                                builder.Append("<chNFe>" + listagnfe_nf_lines[i].exportacao_chave_acesso.Trim() + "</chNFe>");
                                            }
                                            if (exportacao_q > 0.0)
                                            {
                                                builder.Append("<qExport>" + exportacao_q.ToString("0.0000").Replace(",", ".") + "</qExport>");
                                            }
                                            builder.Append("</exportInd>");
                                        }
                                    }
                                    builder.Append("</detExport>");
                                }
                                // xPed and nItemPed go together whenever the line's xPed is
                                // non-empty.
                                if (listagnfe_nf_lines[i].xPed != string.Empty)
                                {
                                    builder.Append("<xPed>" + TextoXml(listagnfe_nf_lines[i].xPed) + "</xPed>");
                                    builder.Append("<nItemPed>" + listagnfe_nf_lines[i].nItemPed.ToString() + "</nItemPed>");
                                }
                                // comb is written when cod_prod_anp is non-empty. descANP needs a
                                // non-empty name, the percentages and vPart appear only above
                                // zero, and UFCons always takes the emitter's UF.
                                if (listagnfe_nf_lines[i].cod_prod_anp != string.Empty)
                                {
                                    builder.Append("<comb>");
                                    builder.Append("<cProdANP>" + listagnfe_nf_lines[i].cod_prod_anp + "</cProdANP>");
                                    if (!string.IsNullOrEmpty(listagnfe_nf_lines[i].nome_prod_anp))
                                    {
                                        builder.Append("<descANP>" + TextoXml(listagnfe_nf_lines[i].nome_prod_anp) + "</descANP>");
                                    }
                                    if (listagnfe_nf_lines[i].perc_glp > 0.0)
                                    {
                                        builder.Append("<pGLP>" + listagnfe_nf_lines[i].perc_glp.ToString("0.00").Replace(",", ".") + "</pGLP>");
                                    }
                                    if (listagnfe_nf_lines[i].perc_gnn > 0.0)
                                    {
                                        builder.Append("<pGNn>" + listagnfe_nf_lines[i].perc_gnn.ToString("0.00").Replace(",", ".") + "</pGNn>");
                                    }
                                    if (listagnfe_nf_lines[i].perc_gni > 0.0)
                                    {
                                        builder.Append("<pGNi>" + listagnfe_nf_lines[i].perc_gni.ToString("0.00").Replace(",", ".") + "</pGNi>");
                                    }
                                    if (listagnfe_nf_lines[i].vlr_partida > 0.0)
                                    {
                                        builder.Append("<vPart>" + listagnfe_nf_lines[i].vlr_partida.ToString("0.00").Replace(",", ".") + "</vPart>");
                                    }
                                    builder.Append("<UFCons>" + item.uf_emitente + "</UFCons>");
                                    builder.Append("</comb>");
                                }
                                // prod closes here, after the ICMS record was read for CEST. The
                                // tax groups that follow use that same record and go inside
                                // imposto.
                                builder.Append("</prod>");
                                builder.Append("<imposto>");
                                // Per-line vTotTrib appears only for a final consumer, with
                                // consumidor_final S in any case.
                                if (item.consumidor_final.ToUpper().Equals("S"))
                                {
                                    builder.Append("<vTotTrib>" + ((listagnfe_nf_lines[i].vlr_tot_impostos.ToString() != string.Empty) ? listagnfe_nf_lines[i].vlr_tot_impostos.ToString("0.00").Replace(",", ".") : "0.00") + "</vTotTrib>");
                                }
                                // The ICMS group is chosen by the first record's cst text using
                                // exact string matches, so a code stored with padding or other
                                // spelling matches no branch. Without an ICMS record, or with a
                                // cst no branch lists, the line gets no ICMS group.
                                if (listagnfe_nf_icms.Count > 0)
                                {
                                    // ICMS00 has modBC fixed at 3 and takes its base from
                                    // base_icms. CST 10 also uses base_icms, while the later
                                    // branches use vBC.
                                    if (listagnfe_nf_icms[0].cst == "00")
                                    {
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMS00>");
                                        builder.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                        builder.Append("<CST>" + listagnfe_nf_icms[0].cst.ToString() + "</CST>");
                                        builder.Append("<modBC>3</modBC>");
                                        builder.Append("<vBC>" + ((listagnfe_nf_icms[0].base_icms.ToString() != string.Empty) ? listagnfe_nf_icms[0].base_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                        builder.Append("<pICMS>" + ((listagnfe_nf_icms[0].percentual_icms.ToString() != string.Empty) ? listagnfe_nf_icms[0].percentual_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</pICMS>");
                                        builder.Append("<vICMS>" + listagnfe_nf_icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        // FCP goes inside ICMS00 when vFCPUFDest is above zero,
                                        // except for a final-consumer sale to another UF with
                                        // indIEDest 9. In that case it is left out here, and
                                        // ICMSUFDest may carry the values instead.
                                        if (listagnfe_nf_icms[0].vFCPUFDest > 0.0)
                                        {
                                            if (!item.consumidor_final.ToUpper().Equals("S") || (!(item.uf_destinatario != item.uf_emitente) || !(item.indIEDest == "9")))
                                            {
                                                builder.Append("<pFCP>" + listagnfe_nf_icms[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCP>");
                                                builder.Append("<vFCP>" + listagnfe_nf_icms[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCP>");
                                            }
                                        }
                                        builder.Append("</ICMS00>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if (listagnfe_nf_icms[0].cst == "10")
                                    {
                                        // ICMS10 carries own ICMS plus ST. FCP, built from
                                        // vBCUFDest, pFCPUFDest and vFCPUFDest, is added when
                                        // vFCPUFDest is above zero, with no final-consumer
                                        // exception as in ICMS00. The FCP ST trio is added when
                                        // vlr_fcp_st is above zero.
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMS10>");
                                        builder.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                        builder.Append("<CST>" + listagnfe_nf_icms[0].cst.ToString() + "</CST>");
                                        builder.Append("<modBC>" + listagnfe_nf_icms[0].modBC + "</modBC>");
                                        builder.Append("<vBC>" + ((listagnfe_nf_icms[0].base_icms.ToString() != string.Empty) ? listagnfe_nf_icms[0].base_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                        builder.Append("<pICMS>" + listagnfe_nf_icms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                        builder.Append("<vICMS>" + listagnfe_nf_icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        if (listagnfe_nf_icms[0].vFCPUFDest > 0.0)
                                        {
                                            builder.Append("<vBCFCP>" + listagnfe_nf_icms[0].vBCUFDest.ToString("0.00").Replace(",", ".") + "</vBCFCP>");
                                            builder.Append("<pFCP>" + listagnfe_nf_icms[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCP>");
                                            builder.Append("<vFCP>" + listagnfe_nf_icms[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCP>");
                                        }
                                        builder.Append("<modBCST>" + listagnfe_nf_icms[0].modBCST.ToString() + "</modBCST>");
                                        builder.Append("<pMVAST>" + listagnfe_nf_icms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                        builder.Append("<vBCST>" + ((listagnfe_nf_icms[0].vBCST.ToString() != string.Empty) ? listagnfe_nf_icms[0].vBCST.ToString("0.00").Replace(",", ".") : "0.00") + "</vBCST>");
                                        builder.Append("<pICMSST>" + listagnfe_nf_icms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                        builder.Append("<vICMSST>" + listagnfe_nf_icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                        if (listagnfe_nf_icms[0].vlr_fcp_st > 0.0)
                                        {
                                            builder.Append("<vBCFCPST>" + listagnfe_nf_icms[0].base_fcp_st.ToString("0.00").Replace(",", ".") + "</vBCFCPST>");
                                            builder.Append("<pFCPST>" + listagnfe_nf_icms[0].perc_fcp_st.ToString("0.00").Replace(",", ".") + "</pFCPST>");
                                            builder.Append("<vFCPST>" + listagnfe_nf_icms[0].vlr_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                                        }
                                        builder.Append("</ICMS10>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if (listagnfe_nf_icms[0].cst == "20")
                                    {
                                        // ICMS20 has a reduced base from vBC and pRedBC. FCP
                                        // follows the ICMS10 rule, and vICMSDeson with motDesICMS
                                        // appear only when vICMSDeson is above zero.
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMS20>");
                                        builder.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                        builder.Append("<CST>" + listagnfe_nf_icms[0].cst.ToString() + "</CST>");
                                        builder.Append("<modBC>" + listagnfe_nf_icms[0].modBC + "</modBC>");
                                        builder.Append("<pRedBC>" + listagnfe_nf_icms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                        builder.Append("<vBC>" + ((listagnfe_nf_icms[0].vBC.ToString() != string.Empty) ? listagnfe_nf_icms[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                        builder.Append("<pICMS>" + listagnfe_nf_icms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                        builder.Append("<vICMS>" + listagnfe_nf_icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        if (listagnfe_nf_icms[0].vFCPUFDest > 0.0)
                                        {
                                            builder.Append("<vBCFCP>" + listagnfe_nf_icms[0].vBCUFDest.ToString("0.00").Replace(",", ".") + "</vBCFCP>");
                                            builder.Append("<pFCP>" + listagnfe_nf_icms[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCP>");
                                            builder.Append("<vFCP>" + listagnfe_nf_icms[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCP>");
                                        }
                                        if (listagnfe_nf_icms[0].vICMSDeson > 0.0)
                                        {
                                            builder.Append("<vICMSDeson>" + listagnfe_nf_icms[0].vICMSDeson.ToString("0.00").Replace(",", ".") + "</vICMSDeson>");
                                            builder.Append("<motDesICMS>" + listagnfe_nf_icms[0].motDesICMS + "</motDesICMS>");
                                        }
                                        builder.Append("</ICMS20>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if (listagnfe_nf_icms[0].cst == "30")
                                    {
                                        // ICMS30 is ST only, with optional FCP ST and
                                        // vICMSDeson/motDesICMS under the same above-zero rules.
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMS30>");
                                        builder.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                        builder.Append("<CST>" + listagnfe_nf_icms[0].cst.ToString() + "</CST>");
                                        builder.Append("<modBCST>" + listagnfe_nf_icms[0].modBCST.ToString() + "</modBCST>");
                                        builder.Append("<pMVAST>" + listagnfe_nf_icms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                        builder.Append("<pRedBCST>" + listagnfe_nf_icms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                        builder.Append("<vBCST>" + ((listagnfe_nf_icms[0].vBCST.ToString() != string.Empty) ? listagnfe_nf_icms[0].vBCST.ToString("0.00").Replace(",", ".") : "0.00") + "</vBCST>");
                                        builder.Append("<pICMSST>" + listagnfe_nf_icms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                        builder.Append("<vICMSST>" + listagnfe_nf_icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                        if (listagnfe_nf_icms[0].vlr_fcp_st > 0.0)
                                        {
                                            builder.Append("<vBCFCPST>" + listagnfe_nf_icms[0].base_fcp_st.ToString("0.00").Replace(",", ".") + "</vBCFCPST>");
                                            builder.Append("<pFCPST>" + listagnfe_nf_icms[0].perc_fcp_st.ToString("0.00").Replace(",", ".") + "</pFCPST>");
                                            builder.Append("<vFCPST>" + listagnfe_nf_icms[0].vlr_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                                        }
                                        if (listagnfe_nf_icms[0].vICMSDeson > 0.0)
                                        {
                                            builder.Append("<vICMSDeson>" + listagnfe_nf_icms[0].vICMSDeson.ToString("0.00").Replace(",", ".") + "</vICMSDeson>");
                                            builder.Append("<motDesICMS>" + listagnfe_nf_icms[0].motDesICMS + "</motDesICMS>");
                                        }
                                        builder.Append("</ICMS30>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if ((listagnfe_nf_icms[0].cst == "40") || ((listagnfe_nf_icms[0].cst == "41") || (listagnfe_nf_icms[0].cst == "50")))
                                    {
                                        // CSTs 40, 41 and 50 share ICMS40. vICMSDeson and
                                        // motDesICMS are added for 40 and 41 when above zero, and
                                        // never for 50.
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMS40>");
                                        builder.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                        builder.Append("<CST>" + listagnfe_nf_icms[0].cst.ToString() + "</CST>");
                                        if ((listagnfe_nf_icms[0].cst != "50") && (listagnfe_nf_icms[0].vICMSDeson > 0.0))
                                        {
                                            builder.Append("<vICMSDeson>" + listagnfe_nf_icms[0].vICMSDeson.ToString("0.00").Replace(",", ".") + "</vICMSDeson>");
                                            builder.Append("<motDesICMS>" + listagnfe_nf_icms[0].motDesICMS + "</motDesICMS>");
                                        }
                                        builder.Append("</ICMS40>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if (listagnfe_nf_icms[0].cst == "51")
                                    {
                                        // ICMS51 writes the operation value, deferral percentage
                                        // and deferred value before vICMS, then FCP under the
                                        // vFCPUFDest rule.
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMS51>");
                                        builder.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                        builder.Append("<CST>" + listagnfe_nf_icms[0].cst.ToString() + "</CST>");
                                        builder.Append("<modBC>" + listagnfe_nf_icms[0].modBC.ToString() + "</modBC>");
                                        builder.Append("<pRedBC>" + listagnfe_nf_icms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                        builder.Append("<vBC>" + ((listagnfe_nf_icms[0].vBC.ToString() != string.Empty) ? listagnfe_nf_icms[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                        builder.Append("<pICMS>" + listagnfe_nf_icms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                        builder.Append("<vICMSOp>" + listagnfe_nf_icms[0].vICMSOp.ToString("0.00").Replace(",", ".") + "</vICMSOp>");
                                        builder.Append("<pDif>" + listagnfe_nf_icms[0].pDif.ToString("0.00").Replace(",", ".") + "</pDif>");
                                        builder.Append("<vICMSDif>" + listagnfe_nf_icms[0].vICMSDif.ToString("0.00").Replace(",", ".") + "</vICMSDif>");
                                        builder.Append("<vICMS>" + listagnfe_nf_icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        if (listagnfe_nf_icms[0].vFCPUFDest > 0.0)
                                        {
                                            builder.Append("<vBCFCP>" + listagnfe_nf_icms[0].vBCUFDest.ToString("0.00").Replace(",", ".") + "</vBCFCP>");
                                            builder.Append("<pFCP>" + listagnfe_nf_icms[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCP>");
                                            builder.Append("<vFCP>" + listagnfe_nf_icms[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCP>");
                                        }
                                        builder.Append("</ICMS51>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if (listagnfe_nf_icms[0].cst == "60")
                                    {
                                        // ICMS60 reports retained ST values. Its FCP trio uses the
                                        // *_fcp_ant_st fields and appears when vlr_fcp_ant_st is
                                        // above zero.
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMS60>");
                                        builder.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                        builder.Append("<CST>" + listagnfe_nf_icms[0].cst.ToString() + "</CST>");
                                        builder.Append("<vBCSTRet>" + listagnfe_nf_icms[0].vBCSTRet.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                        builder.Append("<pST>" + listagnfe_nf_icms[0].pST.ToString("0.00").Replace(",", ".") + "</pST>");
                                        builder.Append("<vICMSSubstituto>" + listagnfe_nf_icms[0].vICMSSubstituto.ToString("0.00").Replace(",", ".") + "</vICMSSubstituto>");
                                        builder.Append("<vICMSSTRet>" + listagnfe_nf_icms[0].vICMSSTRet.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                        if (listagnfe_nf_icms[0].vlr_fcp_ant_st > 0.0)
                                        {
                                            builder.Append("<vBCFCPSTRet>" + listagnfe_nf_icms[0].base_fcp_ant_st.ToString("0.00").Replace(",", ".") + "</vBCFCPSTRet>");
                                            builder.Append("<pFCPSTRet>" + listagnfe_nf_icms[0].perc_fcp_ant_st.ToString("0.00").Replace(",", ".") + "</pFCPSTRet>");
                                            builder.Append("<vFCPSTRet>" + listagnfe_nf_icms[0].vlr_fcp_ant_st.ToString("0.00").Replace(",", ".") + "</vFCPSTRet>");
                                        }
                                        builder.Append("</ICMS60>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if (listagnfe_nf_icms[0].cst == "70")
                                    {
                                        // ICMS70 combines reduced own ICMS with ST. Both FCP
                                        // blocks follow the same above-zero rules as ICMS10.
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMS70>");
                                        builder.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                        builder.Append("<CST>" + listagnfe_nf_icms[0].cst.ToString() + "</CST>");
                                        builder.Append("<modBC>" + listagnfe_nf_icms[0].modBC.ToString() + "</modBC>");
                                        builder.Append("<pRedBC>" + listagnfe_nf_icms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                        builder.Append("<vBC>" + ((listagnfe_nf_icms[0].vBC.ToString() != string.Empty) ? listagnfe_nf_icms[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                        builder.Append("<pICMS>" + listagnfe_nf_icms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                        builder.Append("<vICMS>" + listagnfe_nf_icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        if (listagnfe_nf_icms[0].vFCPUFDest > 0.0)
                                        {
                                            builder.Append("<vBCFCP>" + listagnfe_nf_icms[0].vBCUFDest.ToString("0.00").Replace(",", ".") + "</vBCFCP>");
                                            builder.Append("<pFCP>" + listagnfe_nf_icms[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCP>");
                                            builder.Append("<vFCP>" + listagnfe_nf_icms[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCP>");
                                        }
                                        builder.Append("<modBCST>" + listagnfe_nf_icms[0].modBCST.ToString() + "</modBCST>");
                                        builder.Append("<pMVAST>" + listagnfe_nf_icms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                        builder.Append("<pRedBCST>" + listagnfe_nf_icms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                        builder.Append("<vBCST>" + listagnfe_nf_icms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                        builder.Append("<pICMSST>" + listagnfe_nf_icms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                        builder.Append("<vICMSST>" + listagnfe_nf_icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                        if (listagnfe_nf_icms[0].vlr_fcp_st > 0.0)
                                        {
                                            builder.Append("<vBCFCPST>" + listagnfe_nf_icms[0].base_fcp_st.ToString("0.00").Replace(",", ".") + "</vBCFCPST>");
                                            builder.Append("<pFCPST>" + listagnfe_nf_icms[0].perc_fcp_st.ToString("0.00").Replace(",", ".") + "</pFCPST>");
                                            builder.Append("<vFCPST>" + listagnfe_nf_icms[0].vlr_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                                        }
                                        builder.Append("</ICMS70>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if (listagnfe_nf_icms[0].cst == "Part")
                                    {
                                        // The literal cst Part selects ICMSPart. Its FCP ST trio
                                        // is written only for an emitter in PR with vlr_fcp_st
                                        // above zero, and pBCOp and UFST close the group.
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMSPart>");
                                        builder.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                        builder.Append("<CST>" + listagnfe_nf_icms[0].cst.ToString() + "</CST>");
                                        builder.Append("<modBC>" + listagnfe_nf_icms[0].modBC.ToString() + "</modBC>");
                                        builder.Append("<vBC>" + ((listagnfe_nf_icms[0].vBC.ToString() != string.Empty) ? listagnfe_nf_icms[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                        builder.Append("<pRedBC>" + listagnfe_nf_icms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                        builder.Append("<pICMS>" + listagnfe_nf_icms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                        builder.Append("<vICMS>" + listagnfe_nf_icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        builder.Append("<modBCST>" + listagnfe_nf_icms[0].modBCST.ToString() + "</modBCST>");
                                        builder.Append("<pMVAST>" + listagnfe_nf_icms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                        builder.Append("<pRedBCST>" + listagnfe_nf_icms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                        builder.Append("<vBCST>" + listagnfe_nf_icms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                        builder.Append("<pICMSST>" + listagnfe_nf_icms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                        builder.Append("<vICMSST>" + listagnfe_nf_icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                        if ((item.uf_emitente == "PR") && (listagnfe_nf_icms[0].vlr_fcp_st > 0.0))
                                        {
                                            builder.Append("<vBCFCPST>" + listagnfe_nf_icms[0].base_fcp_st.ToString("0.00").Replace(",", ".") + "</vBCFCPST>");
                                            builder.Append("<pFCPST>" + listagnfe_nf_icms[0].perc_fcp_st.ToString("0.00").Replace(",", ".") + "</pFCPST>");
                                            builder.Append("<vFCPST>" + listagnfe_nf_icms[0].vlr_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                                        }
                                        builder.Append("<pBCOp>" + listagnfe_nf_icms[0].pBCOp.ToString("0.00").Replace(",", ".") + "</pBCOp>");
                                        builder.Append("<UFST>" + listagnfe_nf_icms[0].UFST.ToString() + "</UFST>");
                                        builder.Append("</ICMSPart>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if (listagnfe_nf_icms[0].cst == "ST")
                                    {
                                        // The literal cst ST selects ICMSST, which lists the
                                        // retained and destination ST bases and values.
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMSST>");
                                        builder.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                        builder.Append("<CST>" + listagnfe_nf_icms[0].cst.ToString() + "</CST>");
                                        builder.Append("<vBCSTRet>" + listagnfe_nf_icms[0].vBCSTRet.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                        builder.Append("<vICMSSTRet>" + listagnfe_nf_icms[0].vICMSSTRet.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                        builder.Append("<vBCSTDest>" + listagnfe_nf_icms[0].vBCSTDest.ToString("0.00").Replace(",", ".") + "</vBCSTDest>");
                                        builder.Append("<vICMSSTDest>" + listagnfe_nf_icms[0].vICMSSTDest.ToString("0.00").Replace(",", ".") + "</vICMSSTDest>");
                                        builder.Append("</ICMSST>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if (listagnfe_nf_icms[0].cst == "101")
                                    {
                                        // From this branch on, the record's cst is written in a
                                        // CSOSN tag. 101 carries the credit percentage and value.
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMSSN101>");
                                        builder.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                        builder.Append("<CSOSN>" + listagnfe_nf_icms[0].cst + "</CSOSN>");
                                        builder.Append("<pCredSN>" + listagnfe_nf_icms[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                        builder.Append("<vCredICMSSN>" + listagnfe_nf_icms[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                        builder.Append("</ICMSSN101>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if (((listagnfe_nf_icms[0].cst == "102") || (listagnfe_nf_icms[0].cst == "103")) || ((listagnfe_nf_icms[0].cst == "300") || (listagnfe_nf_icms[0].cst == "400")))
                                    {
                                        // 102, 103, 300 and 400 share ICMSSN102, which holds only
                                        // orig and CSOSN.
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMSSN102>");
                                        builder.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                        builder.Append("<CSOSN>" + listagnfe_nf_icms[0].cst + "</CSOSN>");
                                        builder.Append("</ICMSSN102>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if (listagnfe_nf_icms[0].cst == "201")
                                    {
                                        // ICMSSN201 includes pMVAST and pRedBCST only when above
                                        // zero, then the ST values, optional FCP ST, and the
                                        // credit fields.
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMSSN201>");
                                        builder.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                        builder.Append("<CSOSN>" + listagnfe_nf_icms[0].cst + "</CSOSN>");
                                        builder.Append("<modBCST>" + listagnfe_nf_icms[0].modBCST + "</modBCST>");
                                        if (listagnfe_nf_icms[0].pMVAST > 0.0)
                                        {
                                            builder.Append("<pMVAST>" + listagnfe_nf_icms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                        }
                                        if (listagnfe_nf_icms[0].pRedBCST > 0.0)
                                        {
                                            builder.Append("<pRedBCST>" + listagnfe_nf_icms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                        }
                                        builder.Append("<vBCST>" + listagnfe_nf_icms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                        builder.Append("<pICMSST>" + listagnfe_nf_icms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                        builder.Append("<vICMSST>" + listagnfe_nf_icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                        if (listagnfe_nf_icms[0].vlr_fcp_st > 0.0)
                                        {
                                            builder.Append("<vBCFCPST>" + listagnfe_nf_icms[0].base_fcp_st.ToString("0.00").Replace(",", ".") + "</vBCFCPST>");
                                            builder.Append("<pFCPST>" + listagnfe_nf_icms[0].perc_fcp_st.ToString("0.00").Replace(",", ".") + "</pFCPST>");
                                            builder.Append("<vFCPST>" + listagnfe_nf_icms[0].vlr_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                                        }
                                        builder.Append("<pCredSN>" + listagnfe_nf_icms[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                        builder.Append("<vCredICMSSN>" + listagnfe_nf_icms[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                        builder.Append("</ICMSSN201>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if ((listagnfe_nf_icms[0].cst == "202") || (listagnfe_nf_icms[0].cst == "203"))
                                    {
                                        // 202 and 203 share ICMSSN202, built like 201 but without
                                        // the credit fields.
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMSSN202>");
                                        builder.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                        builder.Append("<CSOSN>" + listagnfe_nf_icms[0].cst + "</CSOSN>");
                                        builder.Append("<modBCST>" + listagnfe_nf_icms[0].modBCST + "</modBCST>");
                                        if (listagnfe_nf_icms[0].pMVAST > 0.0)
                                        {
                                            builder.Append("<pMVAST>" + listagnfe_nf_icms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                        }
                                        if (listagnfe_nf_icms[0].pRedBCST > 0.0)
                                        {
                                            builder.Append("<pRedBCST>" + listagnfe_nf_icms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                        }
                                        builder.Append("<vBCST>" + listagnfe_nf_icms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                        builder.Append("<pICMSST>" + listagnfe_nf_icms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                        builder.Append("<vICMSST>" + listagnfe_nf_icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                        if (listagnfe_nf_icms[0].vlr_fcp_st > 0.0)
                                        {
                                            builder.Append("<vBCFCPST>" + listagnfe_nf_icms[0].base_fcp_st.ToString("0.00").Replace(",", ".") + "</vBCFCPST>");
                                            builder.Append("<pFCPST>" + listagnfe_nf_icms[0].perc_fcp_st.ToString("0.00").Replace(",", ".") + "</pFCPST>");
                                            builder.Append("<vFCPST>" + listagnfe_nf_icms[0].vlr_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                                        }
                                        builder.Append("</ICMSSN202>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if (listagnfe_nf_icms[0].cst == "500")
                                    {
                                        // ICMSSN500 mirrors ICMS60, with the same retained ST
                                        // values and the same *_fcp_ant_st rule.
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMSSN500>");
                                        builder.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                        builder.Append("<CSOSN>" + listagnfe_nf_icms[0].cst + "</CSOSN>");
                                        builder.Append("<vBCSTRet>" + listagnfe_nf_icms[0].vBCSTRet.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                        builder.Append("<pST>" + listagnfe_nf_icms[0].pST.ToString("0.00").Replace(",", ".") + "</pST>");
                                        builder.Append("<vICMSSubstituto>" + listagnfe_nf_icms[0].vICMSSubstituto.ToString("0.00").Replace(",", ".") + "</vICMSSubstituto>");
                                        builder.Append("<vICMSSTRet>" + listagnfe_nf_icms[0].vICMSSTRet.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                        if (listagnfe_nf_icms[0].vlr_fcp_ant_st > 0.0)
                                        {
                                            builder.Append("<vBCFCPSTRet>" + listagnfe_nf_icms[0].base_fcp_ant_st.ToString("0.00").Replace(",", ".") + "</vBCFCPSTRet>");
                                            builder.Append("<pFCPSTRet>" + listagnfe_nf_icms[0].perc_fcp_ant_st.ToString("0.00").Replace(",", ".") + "</pFCPSTRet>");
                                            builder.Append("<vFCPSTRet>" + listagnfe_nf_icms[0].vlr_fcp_ant_st.ToString("0.00").Replace(",", ".") + "</vFCPSTRet>");
                                        }
                                        builder.Append("</ICMSSN500>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if (listagnfe_nf_icms[0].cst == "900")
                                    {
                                        // ICMSSN900 writes own ICMS and ST. pRedBC, pMVAST and
                                        // pRedBCST appear only above zero, and the credit fields
                                        // close the group.
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMSSN900>");
                                        builder.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                        builder.Append("<CSOSN>" + listagnfe_nf_icms[0].cst + "</CSOSN>");
                                        builder.Append("<modBC>" + listagnfe_nf_icms[0].modBC.ToString() + "</modBC>");
                                        builder.Append("<vBC>" + listagnfe_nf_icms[0].vBC.ToString("0.00").Replace(",", ".") + "</vBC>");
                                        if (listagnfe_nf_icms[0].pRedBC > 0.0)
                                        {
                                            builder.Append("<pRedBC>" + listagnfe_nf_icms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                        }
                                        builder.Append("<pICMS>" + listagnfe_nf_icms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                        builder.Append("<vICMS>" + listagnfe_nf_icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        builder.Append("<modBCST>" + listagnfe_nf_icms[0].modBCST.ToString() + "</modBCST>");
                                        if (listagnfe_nf_icms[0].pMVAST > 0.0)
                                        {
                                            builder.Append("<pMVAST>" + listagnfe_nf_icms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                        }
                                        if (listagnfe_nf_icms[0].pRedBCST > 0.0)
                                        {
                                            builder.Append("<pRedBCST>" + listagnfe_nf_icms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                        }
                                        builder.Append("<vBCST>" + listagnfe_nf_icms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                        builder.Append("<pICMSST>" + listagnfe_nf_icms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                        builder.Append("<vICMSST>" + listagnfe_nf_icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                        if (listagnfe_nf_icms[0].vlr_fcp_st > 0.0)
                                        {
                                            builder.Append("<vBCFCPST>" + listagnfe_nf_icms[0].base_fcp_st.ToString("0.00").Replace(",", ".") + "</vBCFCPST>");
                                            builder.Append("<pFCPST>" + listagnfe_nf_icms[0].perc_fcp_st.ToString("0.00").Replace(",", ".") + "</pFCPST>");
                                            builder.Append("<vFCPST>" + listagnfe_nf_icms[0].vlr_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                                        }
                                        builder.Append("<pCredSN>" + listagnfe_nf_icms[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                        builder.Append("<vCredICMSSN>" + listagnfe_nf_icms[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                        builder.Append("</ICMSSN900>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if ((listagnfe_nf_icms[0].cst == "99") || (listagnfe_nf_icms[0].cst == "90"))
                                    {
                                        // CST 90 and 99 share ICMS90, with the cst written as
                                        // stored. FCP follows the vFCPUFDest rule.
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMS90>");
                                        builder.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                        builder.Append("<CST>" + listagnfe_nf_icms[0].cst + "</CST>");
                                        builder.Append("<modBC>" + listagnfe_nf_icms[0].modBC + "</modBC>");
                                        builder.Append("<vBC>" + ((listagnfe_nf_icms[0].vBC.ToString() != string.Empty) ? listagnfe_nf_icms[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                        builder.Append("<pICMS>" + listagnfe_nf_icms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                        builder.Append("<vICMS>" + listagnfe_nf_icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        if (listagnfe_nf_icms[0].vFCPUFDest > 0.0)
                                        {
                                            builder.Append("<vBCFCP>" + listagnfe_nf_icms[0].vBCUFDest.ToString("0.00").Replace(",", ".") + "</vBCFCP>");
                                            builder.Append("<pFCP>" + listagnfe_nf_icms[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCP>");
                                            builder.Append("<vFCP>" + listagnfe_nf_icms[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCP>");
                                        }
                                        builder.Append("</ICMS90>");
                                        builder.Append("</ICMS>");
                                    }
                                }
                                // IPI is written only for an industrial company (industria S in
                                // any case) that has an IPI record for the line. CSTs 00, 49, 50
                                // and 99 go to IPITrib with base, rate and value, and every other
                                // CST goes to IPINT with the CST alone.
                                if (empresa.industria.ToUpper() == "S")
                                {
                                    GNFE_NF_Ipi filtroIPI = new GNFE_NF_Ipi {
                                        cod_empresa = item.cod_empresa,
                                        numr_nf = int.Parse(item.numr_nf.ToString()),
                                        numr_serie = item.numr_serie,
                                        item = listagnfe_nf_lines[i].item
                                    };
                                    List<GNFE_NF_Ipi> listagnfe_nf_ipi = GNFE_NF_IpiFacade.Instance.ListGNFE_NF_Ipi(filtroIPI);
                                    if (listagnfe_nf_ipi.Count > 0)
                                    {
                                        if (((listagnfe_nf_ipi[0].cst == "00") || (listagnfe_nf_ipi[0].cst == "49")) || ((listagnfe_nf_ipi[0].cst == "50") || (listagnfe_nf_ipi[0].cst == "99")))
                                        {
                                            builder.Append("<IPI>");
                                            builder.Append("<cEnq>" + listagnfe_nf_ipi[0].cenq + "</cEnq>");
                                            builder.Append("<IPITrib>");
                                            builder.Append("<CST>" + listagnfe_nf_ipi[0].cst + "</CST>");
                                            // For IPITrib, base_ipi, percentual_ipi and vlr_ipi
                                            // are read through .Value, so all three must hold a
                                            // value for these CSTs.
                                            builder.Append("<vBC>" + listagnfe_nf_ipi[0].base_ipi.Value.ToString("0.00").Replace(",", ".") + "</vBC>");
                                            builder.Append("<pIPI>" + listagnfe_nf_ipi[0].percentual_ipi.Value.ToString("0.00").Replace(",", ".") + "</pIPI>");
                                            builder.Append("<vIPI>" + listagnfe_nf_ipi[0].vlr_ipi.Value.ToString("0.00").Replace(",", ".") + "</vIPI>");
                                            builder.Append("</IPITrib>");
                                            builder.Append("</IPI>");
                                        }
                                        else
                                        {
                                            builder.Append("<IPI>");
                                            builder.Append("<cEnq>" + listagnfe_nf_ipi[0].cenq + "</cEnq>");
                                            builder.Append("<IPINT>");
                                            builder.Append("<CST>" + listagnfe_nf_ipi[0].cst + "</CST>");
                                            builder.Append("</IPINT>");
                                            builder.Append("</IPI>");
                                        }
                                    }
                                }
                                // II is written for CFOPs starting with 3 or 7, from the line's
                                // own base, customs, II and IOF values.
                                if ((listagnfe_nf_lines[i].cod_cfop.Substring(0, 1) == "3") || (listagnfe_nf_lines[i].cod_cfop.Substring(0, 1) == "7"))
                                {
                                    builder.Append("<II>");
                                    builder.Append("<vBC>" + listagnfe_nf_lines[i].vlr_bc_II.ToString("0.00").Replace(",", ".") + "</vBC>");
                                    builder.Append("<vDespAdu>" + listagnfe_nf_lines[i].vlr_desp_aduan.ToString("0.00").Replace(",", ".") + "</vDespAdu>");
                                    builder.Append("<vII>" + listagnfe_nf_lines[i].vlr_ii.ToString("0.00").Replace(",", ".") + "</vII>");
                                    builder.Append("<vIOF>" + listagnfe_nf_lines[i].vlr_iof.ToString("0.00").Replace(",", ".") + "</vIOF>");
                                    builder.Append("</II>");
                                }
                                // PIS is read from the first record of the line and its group is
                                // chosen by CST. Index 0 is read directly, so every line needs a
                                // PIS record.
                                GNFE_NF_Pis filtroPIS = new GNFE_NF_Pis {
                                    cod_empresa = item.cod_empresa,
                                    numr_nf = int.Parse(item.numr_nf.ToString()),
                                    item = listagnfe_nf_lines[i].item,
                                    numr_serie = item.numr_serie
                                };
                                List<GNFE_NF_Pis> listagnfe_nf_pis = GNFE_NF_PisFacade.Instance.ListGNFE_NF_Pis(filtroPIS);
                                builder.Append("<PIS>");
                                // CST 01 and 02 use PISAliq. The values pass through ToString and
                                // double.Parse, so they are reparsed with the current culture
                                // before formatting.
                                if ((listagnfe_nf_pis[0].cst == "01") || (listagnfe_nf_pis[0].cst == "02"))
                                {
                                    builder.Append("<PISAliq>");
                                    builder.Append("<CST>" + listagnfe_nf_pis[0].cst + "</CST>");
                                    builder.Append("<vBC>" + ((listagnfe_nf_pis[0].base_pis.ToString() != string.Empty) ? double.Parse(listagnfe_nf_pis[0].base_pis.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    builder.Append("<pPIS>" + double.Parse(listagnfe_nf_pis[0].percentual_pis.ToString()).ToString("0.00").Replace(",", ".") + "</pPIS>");
                                    builder.Append("<vPIS>" + double.Parse(listagnfe_nf_pis[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                    builder.Append("</PISAliq>");
                                }
                                else if (listagnfe_nf_pis[0].cst == "03")
                                {
                                    // CST 03 uses PISQtde. qBCProd is the line's commercial
                                    // quantity, and vAliqProd gets four decimals.
                                    builder.Append("<PISQtde>");
                                    builder.Append("<CST>" + listagnfe_nf_pis[0].cst + "</CST>");
                                    builder.Append("<qBCProd>" + listagnfe_nf_lines[i].qtde.ToString("0.0000").Replace(",", ".") + "</qBCProd>");
                                    builder.Append("<vAliqProd>" + double.Parse(listagnfe_nf_pis[0].vAliqProd.ToString()).ToString("0.0000").Replace(",", ".") + "</vAliqProd>");
                                    builder.Append("<vPIS>" + double.Parse(listagnfe_nf_pis[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                    builder.Append("</PISQtde>");
                                }
                                else if ((((listagnfe_nf_pis[0].cst == "04") || (listagnfe_nf_pis[0].cst == "06")) || ((listagnfe_nf_pis[0].cst == "07") || (listagnfe_nf_pis[0].cst == "08"))) || (listagnfe_nf_pis[0].cst == "09"))
                                {
                                    // CSTs 04, 06, 07, 08 and 09 use PISNT with the CST alone.
                                    builder.Append("<PISNT>");
                                    builder.Append("<CST>" + listagnfe_nf_pis[0].cst + "</CST>");
                                    builder.Append("</PISNT>");
                                }
                                else if (listagnfe_nf_pis[0].cst == "99")
                                {
                                    // CST 99 writes PISOutr with fixed zero base, rate and value,
                                    // whatever the record holds.
                                    builder.Append("<PISOutr>");
                                    builder.Append("<CST>99</CST>");
                                    builder.Append("<vBC>0.00</vBC>");
                                    builder.Append("<pPIS>0.00</pPIS>");
                                    builder.Append("<vPIS>0.00</vPIS>");
                                    builder.Append("</PISOutr>");
                                }
                                else if (((listagnfe_nf_pis[0].cst == "71") || (listagnfe_nf_pis[0].cst == "49")) || (listagnfe_nf_pis[0].cst == "50"))
                                {
                                    // CSTs 71, 49 and 50 write PISOutr with the record's base,
                                    // rate and value.
                                    builder.Append("<PISOutr>");
                                    builder.Append("<CST>" + listagnfe_nf_pis[0].cst + "</CST>");
                                    builder.Append("<vBC>" + ((listagnfe_nf_pis[0].base_pis.ToString() != string.Empty) ? double.Parse(listagnfe_nf_pis[0].base_pis.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    builder.Append("<pPIS>" + double.Parse(listagnfe_nf_pis[0].percentual_pis.ToString()).ToString("0.00").Replace(",", ".") + "</pPIS>");
                                    builder.Append("<vPIS>" + double.Parse(listagnfe_nf_pis[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                    builder.Append("</PISOutr>");
                                }
                                builder.Append("</PIS>");
                                // COFINS repeats the PIS choice over the same CST sets, from the
                                // first COFINS record of the line. Index 0 is again read directly.
                                GNFE_NF_Cofins filtroCOFINS = new GNFE_NF_Cofins {
                                    cod_empresa = item.cod_empresa,
                                    numr_nf = int.Parse(item.numr_nf.ToString()),
                                    item = listagnfe_nf_lines[i].item,
                                    numr_serie = item.numr_serie
                                };
                                List<GNFE_NF_Cofins> listagnfe_nf_cofins = GNFE_NF_CofinsFacade.Instance.ListGNFE_NF_Cofins(filtroCOFINS);
                                builder.Append("<COFINS>");
                                if ((listagnfe_nf_cofins[0].cst == "01") || (listagnfe_nf_cofins[0].cst == "02"))
                                {
                                    builder.Append("<COFINSAliq>");
                                    builder.Append("<CST>" + listagnfe_nf_cofins[0].cst + "</CST>");
                                    builder.Append("<vBC>" + ((listagnfe_nf_cofins[0].base_cofins.ToString() != string.Empty) ? listagnfe_nf_cofins[0].base_cofins.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    builder.Append("<pCOFINS>" + listagnfe_nf_cofins[0].percentual_cofins.ToString("0.00").Replace(",", ".") + "</pCOFINS>");
                                    builder.Append("<vCOFINS>" + listagnfe_nf_cofins[0].vlr_cofins.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                    builder.Append("</COFINSAliq>");
                                }
                                else if (listagnfe_nf_cofins[0].cst == "03")
                                {
                                    builder.Append("<COFINSQtde>");
                                    builder.Append("<CST>" + listagnfe_nf_cofins[0].cst + "</CST>");
                                    builder.Append("<qBCProd>" + listagnfe_nf_lines[i].qtde.ToString("0.0000").Replace(",", ".") + "</qBCProd>");
                                    builder.Append("<vAliqProd>" + double.Parse(listagnfe_nf_cofins[0].vAliqProd.ToString()).ToString("0.0000").Replace(",", ".") + "</vAliqProd>");
                                    builder.Append("<vCOFINS>" + double.Parse(listagnfe_nf_cofins[0].vlr_cofins.ToString()).ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                    builder.Append("</COFINSQtde>");
                                }
                                else if ((((listagnfe_nf_cofins[0].cst == "04") || (listagnfe_nf_cofins[0].cst == "06")) || ((listagnfe_nf_cofins[0].cst == "07") || (listagnfe_nf_cofins[0].cst == "08"))) || (listagnfe_nf_cofins[0].cst == "09"))
                                {
                                    builder.Append("<COFINSNT>");
                                    builder.Append("<CST>" + listagnfe_nf_cofins[0].cst + "</CST>");
                                    builder.Append("</COFINSNT>");
                                }
                                else if (listagnfe_nf_cofins[0].cst == "99")
                                {
                                    // Unlike PIS, CST 99 writes COFINSOutr in quantity form, with
                                    // qBCProd, vAliqProd and vCOFINS all zero.
                                    builder.Append("<COFINSOutr>");
                                    builder.Append("<CST>99</CST>");
                                    builder.Append("<qBCProd>0.0000</qBCProd>");
                                    builder.Append("<vAliqProd>0.0000</vAliqProd>");
                                    builder.Append("<vCOFINS>0.00</vCOFINS>");
                                    builder.Append("</COFINSOutr>");
                                }
                                else if (((listagnfe_nf_cofins[0].cst == "71") || (listagnfe_nf_cofins[0].cst == "49")) || (listagnfe_nf_cofins[0].cst == "50"))
                                {
                                    builder.Append("<COFINSOutr>");
                                    builder.Append("<CST>" + listagnfe_nf_cofins[0].cst + "</CST>");
                                    builder.Append("<vBC>" + ((listagnfe_nf_cofins[0].base_cofins.ToString() != string.Empty) ? listagnfe_nf_cofins[0].base_cofins.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    builder.Append("<pCOFINS>" + listagnfe_nf_cofins[0].percentual_cofins.ToString("0.00").Replace(",", ".") + "</pCOFINS>");
                                    builder.Append("<vCOFINS>" + listagnfe_nf_cofins[0].vlr_cofins.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                    builder.Append("</COFINSOutr>");
                                }
                                builder.Append("</COFINS>");
                                // Any service line sets preenche_issqn, which later adds the ISSQNtot group
                                // to the totals.
                                if ((listagnfe_nf_lines[i].item_servico != null) && (listagnfe_nf_lines[i].item_servico.ToString().ToUpper() == "S"))
                                {
                                    preenche_issqn = true;
                                    // ISSQN values come from the line itself; cMunFG here is the
                                    // line's field, not the header's.
                                    builder.Append("<ISSQN>");
                                    builder.Append("<vBC>" + listagnfe_nf_lines[i].vBaseISSQN.ToString("0.00").Replace(",", ".") + "</vBC>");
                                    builder.Append("<vAliq>" + listagnfe_nf_lines[i].vAliqISSQN.ToString("0.00").Replace(",", ".") + "</vAliq>");
                                    builder.Append("<vISSQN>" + listagnfe_nf_lines[i].vISSQN.ToString("0.00").Replace(",", ".") + "</vISSQN>");
                                    builder.Append("<cMunFG>" + listagnfe_nf_lines[i].cMunFG + "</cMunFG>");
                                    builder.Append("<cListServ>" + listagnfe_nf_lines[i].cListServ + "</cListServ>");
                                    builder.Append("<cSitTrib>" + listagnfe_nf_lines[i].cSitTributISSQN + "</cSitTrib>");
                                    builder.Append("</ISSQN>");
                                }
                                // The ICMSUFDest (DIFAL) group is written only for a final
                                // consumer in another UF with indIEDest 9 and an interstate CFOP
                                // (starting with 6 or 2), from the line's ICMS record when it has
                                // one. The totals check the same condition.
                                if ((item.consumidor_final.ToUpper().Equals("S") && (item.uf_destinatario != item.uf_emitente)) && (item.indIEDest == "9"))
                                {
                                    if ((listagnfe_nf_icms.Count > 0) && ((listagnfe_nf_lines[i].cod_cfop.Substring(0, 1).ToString() == "6") || (listagnfe_nf_lines[i].cod_cfop.Substring(0, 1).ToString() == "2")))
                                    {
                                        builder.Append("<ICMSUFDest>");
                                        builder.Append("<vBCUFDest>" + listagnfe_nf_icms[0].vBCUFDest.ToString("0.00").Replace(",", ".") + "</vBCUFDest>");
                                        builder.Append("<pFCPUFDest>" + listagnfe_nf_icms[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCPUFDest>");
                                        builder.Append("<pICMSUFDest>" + listagnfe_nf_icms[0].pICMSUFDest.ToString("0.00").Replace(",", ".") + "</pICMSUFDest>");
                                        builder.Append("<pICMSInter>" + listagnfe_nf_icms[0].pICMSInter.ToString("0.00").Replace(",", ".") + "</pICMSInter>");
                                        builder.Append("<pICMSInterPart>" + listagnfe_nf_icms[0].pICMSInterPart.ToString("0.00").Replace(",", ".") + "</pICMSInterPart>");
                                        builder.Append("<vFCPUFDest>" + listagnfe_nf_icms[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCPUFDest>");
                                        builder.Append("<vICMSUFDest>" + listagnfe_nf_icms[0].vICMSUFDest.ToString("0.00").Replace(",", ".") + "</vICMSUFDest>");
                                        builder.Append("<vICMSUFRemet>" + listagnfe_nf_icms[0].vICMSUFRemet.ToString("0.00").Replace(",", ".") + "</vICMSUFRemet>");
                                        builder.Append("</ICMSUFDest>");
                                    }
                                }
                                // Only the first reform record of the line is used. The IBSCBS
                                // group and its contribution to the totals are both added only
                                // when TemDadosReformaIBSCBS accepts that record.
                                if (listaNotaFiscalItem.Count > 0)
                                {
                                    NotaFiscalItem itemIBSCBS = listaNotaFiscalItem[0];
                                    if (this.TemDadosReformaIBSCBS(itemIBSCBS))
                                    {
                                        builder.Append("<IBSCBS>");
                                        // CST and cClassTrib are written only when non-blank.
                                        if (!string.IsNullOrWhiteSpace(itemIBSCBS.cst_ibscbs))
                                        {
                                            builder.Append("<CST>" + itemIBSCBS.cst_ibscbs + "</CST>");
                                        }
                                        if (!string.IsNullOrWhiteSpace(itemIBSCBS.cclasstrib_ibscbs))
                                        {
                                            builder.Append("<cClassTrib>" + itemIBSCBS.cclasstrib_ibscbs + "</cClassTrib>");
                                        }
                                        // gIBSCBS opens when the base, the IBS or CBS totals, or
                                        // any UF, municipal or CBS rate or value is above zero, or
                                        // when ind_doacao_ibscbs is 1. A deferral or reduction
                                        // alone does not open it. vlr_total_cbs can open the group
                                        // but is never written; vCBS comes from vlr_cbs. With only
                                        // the donation flag set, the group opens with none of its
                                        // optional children.
                                        if (((((itemIBSCBS.base_ibscbs != null) && (itemIBSCBS.base_ibscbs.Value > 0.0)) || ((itemIBSCBS.vlr_total_ibs != null) && (itemIBSCBS.vlr_total_ibs.Value > 0.0))) || (((itemIBSCBS.vlr_total_cbs != null) && (itemIBSCBS.vlr_total_cbs.Value > 0.0)) || ((itemIBSCBS.perc_ibs_uf != null) && (itemIBSCBS.perc_ibs_uf.Value > 0.0)))) || ((((itemIBSCBS.vlr_ibs_uf != null) && (itemIBSCBS.vlr_ibs_uf.Value > 0.0)) || ((itemIBSCBS.perc_ibs_munic != null) && (itemIBSCBS.perc_ibs_munic.Value > 0.0))) || (((itemIBSCBS.vlr_ibs_munic != null) && (itemIBSCBS.vlr_ibs_munic.Value > 0.0)) || ((itemIBSCBS.perc_cbs != null) && (itemIBSCBS.perc_cbs.Value > 0.0)))) || (((itemIBSCBS.vlr_cbs != null) && (itemIBSCBS.vlr_cbs.Value > 0.0)) || string.Equals(itemIBSCBS.ind_doacao_ibscbs, "1")))
                                        {
                                            builder.Append("<gIBSCBS>");
                                            // vBC appears only when base_ibscbs is above zero;
                                            // GetValueOrDefault turns a missing value into 0.
                                            if (itemIBSCBS.base_ibscbs.GetValueOrDefault() > 0.0)
                                            {
                                                builder.Append("<vBC>" + this.F2(itemIBSCBS.base_ibscbs) + "</vBC>");
                                            }
                                            // gIBSUF opens when any UF rate, value, deferral,
                                            // returned amount, reduction or effective rate is
                                            // above zero. Inside it, each child appears only when
                                            // its own values are above zero.
                                            if (((((itemIBSCBS.perc_ibs_uf != null) && (itemIBSCBS.perc_ibs_uf.Value > 0.0)) || ((itemIBSCBS.vlr_ibs_uf != null) && (itemIBSCBS.vlr_ibs_uf.Value > 0.0))) || (((itemIBSCBS.perc_diferimento_uf != null) && (itemIBSCBS.perc_diferimento_uf.Value > 0.0)) || ((itemIBSCBS.vlr_diferimento_uf != null) && (itemIBSCBS.vlr_diferimento_uf.Value > 0.0)))) || ((((itemIBSCBS.vlr_devolvido_uf != null) && (itemIBSCBS.vlr_devolvido_uf.Value > 0.0)) || ((itemIBSCBS.perc_reducao_uf != null) && (itemIBSCBS.perc_reducao_uf.Value > 0.0))) || ((itemIBSCBS.perc_efetivo_uf != null) && (itemIBSCBS.perc_efetivo_uf.Value > 0.0))))
                                            {
                                                builder.Append("<gIBSUF>");
                                                if (itemIBSCBS.perc_ibs_uf.GetValueOrDefault() > 0.0)
                                                {
                                                    builder.Append("<pIBSUF>" + this.F2(itemIBSCBS.perc_ibs_uf) + "</pIBSUF>");
                                                }
                                                // gDif opens when either the deferral percentage or
                                                // the deferral value is positive, and writes
                                                // whichever of the two is positive.
                                                if (((itemIBSCBS.perc_diferimento_uf != null) && (itemIBSCBS.perc_diferimento_uf.Value > 0.0)) || ((itemIBSCBS.vlr_diferimento_uf != null) && (itemIBSCBS.vlr_diferimento_uf.Value > 0.0)))
                                                {
                                                    builder.Append("<gDif>");
                                                    if (itemIBSCBS.perc_diferimento_uf.GetValueOrDefault() > 0.0)
                                                    {
                                                        builder.Append("<pDif>" + this.F2(itemIBSCBS.perc_diferimento_uf) + "</pDif>");
                                                    }
                                                    if (itemIBSCBS.vlr_diferimento_uf.GetValueOrDefault() > 0.0)
                                                    {
                                                        builder.Append("<vDif>" + this.F2(itemIBSCBS.vlr_diferimento_uf) + "</vDif>");
                                                    }
                                                    builder.Append("</gDif>");
                                                }
                                                // gDevTrib wraps the returned amount when it is
                                                // above zero.
                                                if (itemIBSCBS.vlr_devolvido_uf.GetValueOrDefault() > 0.0)
                                                {
                                                    builder.Append("<gDevTrib>");
                                                    builder.Append("<vDevTrib>" + this.F2(itemIBSCBS.vlr_devolvido_uf) + "</vDevTrib>");
                                                    builder.Append("</gDevTrib>");
                                                }
                                                // gRed opens unless both the reduction and the
                                                // effective rate are zero or less. Reduction 0 with
                                                // a positive effective rate, for example, opens it
                                                // with only pAliqEfet.
                                                if (!((itemIBSCBS.perc_reducao_uf.GetValueOrDefault() <= 0.0) && (itemIBSCBS.perc_efetivo_uf.GetValueOrDefault() <= 0.0)))
                                                {
                                                    builder.Append("<gRed>");
                                                    if (itemIBSCBS.perc_reducao_uf.GetValueOrDefault() > 0.0)
                                                    {
                                                        builder.Append("<pRedAliq>" + this.F2(itemIBSCBS.perc_reducao_uf) + "</pRedAliq>");
                                                    }
                                                    if (itemIBSCBS.perc_efetivo_uf.GetValueOrDefault() > 0.0)
                                                    {
                                                        builder.Append("<pAliqEfet>" + this.F2(itemIBSCBS.perc_efetivo_uf) + "</pAliqEfet>");
                                                    }
                                                    builder.Append("</gRed>");
                                                }
                                                if (itemIBSCBS.vlr_ibs_uf.GetValueOrDefault() > 0.0)
                                                {
                                                    builder.Append("<vIBSUF>" + this.F2(itemIBSCBS.vlr_ibs_uf) + "</vIBSUF>");
                                                }
                                                builder.Append("</gIBSUF>");
                                            }
                                            // gIBSMun applies the same rules as gIBSUF to the
                                            // municipal fields.
                                            if (((((itemIBSCBS.perc_ibs_munic != null) && (itemIBSCBS.perc_ibs_munic.Value > 0.0)) || ((itemIBSCBS.vlr_ibs_munic != null) && (itemIBSCBS.vlr_ibs_munic.Value > 0.0))) || (((itemIBSCBS.perc_diferimento_munic != null) && (itemIBSCBS.perc_diferimento_munic.Value > 0.0)) || ((itemIBSCBS.vlr_diferimento_munic != null) && (itemIBSCBS.vlr_diferimento_munic.Value > 0.0)))) || ((((itemIBSCBS.vlr_devolvido_munic != null) && (itemIBSCBS.vlr_devolvido_munic.Value > 0.0)) || ((itemIBSCBS.perc_reducao_munic != null) && (itemIBSCBS.perc_reducao_munic.Value > 0.0))) || ((itemIBSCBS.perc_efetivo_munic != null) && (itemIBSCBS.perc_efetivo_munic.Value > 0.0))))
                                            {
                                                builder.Append("<gIBSMun>");
                                                if (itemIBSCBS.perc_ibs_munic.GetValueOrDefault() > 0.0)
                                                {
                                                    builder.Append("<pIBSMun>" + this.F2(itemIBSCBS.perc_ibs_munic) + "</pIBSMun>");
                                                }
                                                if (((itemIBSCBS.perc_diferimento_munic != null) && (itemIBSCBS.perc_diferimento_munic.Value > 0.0)) || ((itemIBSCBS.vlr_diferimento_munic != null) && (itemIBSCBS.vlr_diferimento_munic.Value > 0.0)))
                                                {
                                                    builder.Append("<gDif>");
                                                    if (itemIBSCBS.perc_diferimento_munic.GetValueOrDefault() > 0.0)
                                                    {
                                                        builder.Append("<pDif>" + this.F2(itemIBSCBS.perc_diferimento_munic) + "</pDif>");
                                                    }
                                                    if (itemIBSCBS.vlr_diferimento_munic.GetValueOrDefault() > 0.0)
                                                    {
                                                        builder.Append("<vDif>" + this.F2(itemIBSCBS.vlr_diferimento_munic) + "</vDif>");
                                                    }
                                                    builder.Append("</gDif>");
                                                }
                                                if (itemIBSCBS.vlr_devolvido_munic.GetValueOrDefault() > 0.0)
                                                {
                                                    builder.Append("<gDevTrib>");
                                                    builder.Append("<vDevTrib>" + this.F2(itemIBSCBS.vlr_devolvido_munic) + "</vDevTrib>");
                                                    builder.Append("</gDevTrib>");
                                                }
                                                if (!((itemIBSCBS.perc_reducao_munic.GetValueOrDefault() <= 0.0) && (itemIBSCBS.perc_efetivo_munic.GetValueOrDefault() <= 0.0)))
                                                {
                                                    builder.Append("<gRed>");
                                                    if (itemIBSCBS.perc_reducao_munic.GetValueOrDefault() > 0.0)
                                                    {
                                                        builder.Append("<pRedAliq>" + this.F2(itemIBSCBS.perc_reducao_munic) + "</pRedAliq>");
                                                    }
                                                    if (itemIBSCBS.perc_efetivo_munic.GetValueOrDefault() > 0.0)
                                                    {
                                                        builder.Append("<pAliqEfet>" + this.F2(itemIBSCBS.perc_efetivo_munic) + "</pAliqEfet>");
                                                    }
                                                    builder.Append("</gRed>");
                                                }
                                                if (itemIBSCBS.vlr_ibs_munic.GetValueOrDefault() > 0.0)
                                                {
                                                    builder.Append("<vIBSMun>" + this.F2(itemIBSCBS.vlr_ibs_munic) + "</vIBSMun>");
                                                }
                                                builder.Append("</gIBSMun>");
                                            }
                                            // vIBS uses vlr_total_ibs, or the UF value plus the
                                            // municipal value when the total is zero or missing. A
                                            // missing total with UF 3.00 and municipal 1.50 gives
                                            // vIBS 4.50, and a result of zero writes no vIBS. The
                                            // totals below use the same fallback.
                                            double vIBSItem = itemIBSCBS.vlr_total_ibs.GetValueOrDefault();
                                            if (vIBSItem <= 0.0)
                                            {
                                                vIBSItem = itemIBSCBS.vlr_ibs_uf.GetValueOrDefault() + itemIBSCBS.vlr_ibs_munic.GetValueOrDefault();
                                            }
                                            if (vIBSItem > 0.0)
                                            {
                                                builder.Append("<vIBS>" + vIBSItem.ToString("0.00").Replace(",", ".") + "</vIBS>");
                                            }
                                            // gCBS follows the same pattern with the CBS fields.
                                            if (((((itemIBSCBS.perc_cbs != null) && (itemIBSCBS.perc_cbs.Value > 0.0)) || ((itemIBSCBS.vlr_cbs != null) && (itemIBSCBS.vlr_cbs.Value > 0.0))) || (((itemIBSCBS.perc_diferimento_cbs != null) && (itemIBSCBS.perc_diferimento_cbs.Value > 0.0)) || ((itemIBSCBS.vlr_diferimento_cbs != null) && (itemIBSCBS.vlr_diferimento_cbs.Value > 0.0)))) || (((itemIBSCBS.vlr_devolvido_cbs != null) && (itemIBSCBS.vlr_devolvido_cbs.Value > 0.0)) || ((itemIBSCBS.perc_reducao_cbs != null) && (itemIBSCBS.perc_reducao_cbs.Value > 0.0))) || ((itemIBSCBS.perc_efetivo_cbs != null) && (itemIBSCBS.perc_efetivo_cbs.Value > 0.0)))
                                            {
                                                builder.Append("<gCBS>");
                                                if (itemIBSCBS.perc_cbs.GetValueOrDefault() > 0.0)
                                                {
                                                    builder.Append("<pCBS>" + this.F2(itemIBSCBS.perc_cbs) + "</pCBS>");
                                                }
                                                if (((itemIBSCBS.perc_diferimento_cbs != null) && (itemIBSCBS.perc_diferimento_cbs.Value > 0.0)) || ((itemIBSCBS.vlr_diferimento_cbs != null) && (itemIBSCBS.vlr_diferimento_cbs.Value > 0.0)))
                                                {
                                                    builder.Append("<gDif>");
                                                    if (itemIBSCBS.perc_diferimento_cbs.GetValueOrDefault() > 0.0)
                                                    {
                                                        builder.Append("<pDif>" + this.F2(itemIBSCBS.perc_diferimento_cbs) + "</pDif>");
                                                    }
                                                    if (itemIBSCBS.vlr_diferimento_cbs.GetValueOrDefault() > 0.0)
                                                    {
                                                        builder.Append("<vDif>" + this.F2(itemIBSCBS.vlr_diferimento_cbs) + "</vDif>");
                                                    }
                                                    builder.Append("</gDif>");
                                                }
                                                if (itemIBSCBS.vlr_devolvido_cbs.GetValueOrDefault() > 0.0)
                                                {
                                                    builder.Append("<gDevTrib>");
                                                    builder.Append("<vDevTrib>" + this.F2(itemIBSCBS.vlr_devolvido_cbs) + "</vDevTrib>");
                                                    builder.Append("</gDevTrib>");
                                                }
                                                if (!((itemIBSCBS.perc_reducao_cbs.GetValueOrDefault() <= 0.0) && (itemIBSCBS.perc_efetivo_cbs.GetValueOrDefault() <= 0.0)))
                                                {
                                                    builder.Append("<gRed>");
                                                    if (itemIBSCBS.perc_reducao_cbs.GetValueOrDefault() > 0.0)
                                                    {
                                                        builder.Append("<pRedAliq>" + this.F2(itemIBSCBS.perc_reducao_cbs) + "</pRedAliq>");
                                                    }
                                                    if (itemIBSCBS.perc_efetivo_cbs.GetValueOrDefault() > 0.0)
                                                    {
                                                        builder.Append("<pAliqEfet>" + this.F2(itemIBSCBS.perc_efetivo_cbs) + "</pAliqEfet>");
                                                    }
                                                    builder.Append("</gRed>");
                                                }
                                                if (itemIBSCBS.vlr_cbs.GetValueOrDefault() > 0.0)
                                                {
                                                    builder.Append("<vCBS>" + this.F2(itemIBSCBS.vlr_cbs) + "</vCBS>");
                                                }
                                                builder.Append("</gCBS>");
                                            }
                                            builder.Append("</gIBSCBS>");
                                        }
                                        builder.Append("</IBSCBS>");
                                        // Sums are added once per accepted record, whether or not
                                        // gIBSCBS opened. Rates are not accumulated, and the CBS
                                        // total uses vlr_cbs only.
                                        dTotalBaseIBSCBS += this.D(itemIBSCBS.base_ibscbs);
                                        dTotalDiferimentoUF += this.D(itemIBSCBS.vlr_diferimento_uf);
                                        dTotalDevolvidoUF += this.D(itemIBSCBS.vlr_devolvido_uf);
                                        dTotalIBSUF += this.D(itemIBSCBS.vlr_ibs_uf);
                                        dTotalDiferimentoMunic += this.D(itemIBSCBS.vlr_diferimento_munic);
                                        dTotalDevolvidoMunic += this.D(itemIBSCBS.vlr_devolvido_munic);
                                        dTotalIBSMunic += this.D(itemIBSCBS.vlr_ibs_munic);
                                        // This is the same fallback as vIBS: the UF plus municipal
                                        // values stand in when the line's total is zero or
                                        // missing.
                                        decimal dIBSItem = this.D(itemIBSCBS.vlr_total_ibs);
                                        if (dIBSItem <= 0M)
                                        {
                                            dIBSItem = this.D(itemIBSCBS.vlr_ibs_uf) + this.D(itemIBSCBS.vlr_ibs_munic);
                                        }
                                        dTotalIBS += dIBSItem;
                                        dTotalDiferimentoCBS += this.D(itemIBSCBS.vlr_diferimento_cbs);
                                        dTotalDevolvidoCBS += this.D(itemIBSCBS.vlr_devolvido_cbs);
                                        dTotalCBS += this.D(itemIBSCBS.vlr_cbs);
                                    }
                                }
                                // imposto closes before the returned-tax helper runs, so whatever
                                // ImpostoDevolvido appends sits between imposto and infAdProd.
                                builder.Append("</imposto>");
                                // A second IPI lookup is made for the same line, and
                                // ImpostoDevolvido receives its first record when there is one.
                                if (empresa.industria.ToUpper() == "S")
                                {
                                    GNFE_NF_Ipi filtroIPIDevol = new GNFE_NF_Ipi {
                                        cod_empresa = item.cod_empresa,
                                        numr_nf = int.Parse(item.numr_nf.ToString()),
                                        numr_serie = item.numr_serie,
                                        item = listagnfe_nf_lines[i].item
                                    };
                                    List<GNFE_NF_Ipi> listagnfe_nf_ipid = GNFE_NF_IpiFacade.Instance.ListGNFE_NF_Ipi(filtroIPIDevol);
                                    if (listagnfe_nf_ipid.Count > 0)
                                    {
                                        this.ImpostoDevolvido(ref builder, listagnfe_nf_ipid[0]);
                                    }
                                }
                                // infAdProd is written only for non-empty text, as the last child
                                // before det closes.
                                if (listagnfe_nf_lines[i].infAdProd != string.Empty)
                                {
                                    builder.Append("<infAdProd>" + TextoXml(listagnfe_nf_lines[i].infAdProd) + "</infAdProd>");
                                }
                                builder.Append("</det>");
                            }
                            // The totals come from header fields, not from sums of the lines,
                            // except IBSCBSTot, which uses the decimals gathered in the loop.
                            builder.Append("<total>");
                            builder.Append("<ICMSTot>");
                            builder.Append("<vBC>" + ((item.base_calc_icms.ToString() != string.Empty) ? item.base_calc_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                            builder.Append("<vICMS>" + ((item.vlr_icms.ToString() != string.Empty) ? item.vlr_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vICMS>");
                            // vICMSDeson is 0.00 unless the header value is above zero.
                            builder.Append("<vICMSDeson>" + ((item.vICMSDeson > 0.0) ? item.vICMSDeson.ToString("0.00").Replace(",", ".") : "0.00") + "</vICMSDeson>");
                            // The extra DIFAL totals also require at least one line whose CFOP
                            // starts with 2 or 6; in that case vFCP repeats vFCPUFDest. Otherwise
                            // vFCP alone carries vFCPUFDest when it is above zero, or 0.00.
                            if ((item.consumidor_final.ToUpper().Equals("S") && (item.uf_destinatario != item.uf_emitente) && (item.indIEDest == "9"))
                                && ((from p in listagnfe_nf_lines
                                    where p.cod_cfop.Substring(0, 1).ToString() == "2"
                                    select p).Count<GNFE_NF_Lines>() > 0 || (from p in listagnfe_nf_lines
                                    where p.cod_cfop.Substring(0, 1).ToString() == "6"
                                    select p).Count<GNFE_NF_Lines>() > 0))
                            {
                                builder.Append("<vFCPUFDest>" + item.vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCPUFDest>");
                                builder.Append("<vICMSUFDest>" + item.vICMSUFDest.ToString("0.00").Replace(",", ".") + "</vICMSUFDest>");
                                builder.Append("<vICMSUFRemet>" + item.vICMSUFRemet.ToString("0.00").Replace(",", ".") + "</vICMSUFRemet>");
                                builder.Append("<vFCP>" + item.vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCP>");
                            }
                            else
                            {
                                builder.Append("<vFCP>" + ((item.vFCPUFDest > 0.0) ? item.vFCPUFDest.ToString("0.00").Replace(",", ".") : "0.00") + "</vFCP>");
                            }
                            builder.Append("<vBCST>" + item.VBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                            builder.Append("<vST>" + item.VST.ToString("0.00").Replace(",", ".") + "</vST>");
                            builder.Append("<vFCPST>" + item.total_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                            builder.Append("<vFCPSTRet>" + item.total_fcp_ant_st.ToString("0.00").Replace(",", ".") + "</vFCPSTRet>");
                            builder.Append("<vProd>" + item.tot_produtos.ToString("0.00").Replace(",", ".") + "</vProd>");
                            builder.Append("<vFrete>" + ((item.tot_frete.ToString() != string.Empty) ? item.tot_frete.ToString("0.00").Replace(",", ".") : "0.00") + "</vFrete>");
                            builder.Append("<vSeg>" + ((item.tot_seguro.ToString() != string.Empty) ? item.tot_seguro.ToString("0.00").Replace(",", ".") : "0.00") + "</vSeg>");
                            builder.Append("<vDesc>" + ((item.tot_desconto.ToString() != string.Empty) ? item.tot_desconto.ToString("0.00").Replace(",", ".") : "0.00") + "</vDesc>");
                            builder.Append("<vII>" + item.VII.ToString("0.00").Replace(",", ".") + "</vII>");
                            builder.Append("<vIPI>" + ((item.vlr_ipi.ToString() != string.Empty) ? item.vlr_ipi.ToString("0.00").Replace(",", ".") : "0.00") + "</vIPI>");
                            builder.Append("<vIPIDevol>" + item.vlr_ipi_devolvido.ToString("0.00").Replace(",", ".") + "</vIPIDevol>");
                            builder.Append("<vPIS>" + ((item.tot_pis.ToString() != string.Empty) ? item.tot_pis.ToString("0.00").Replace(",", ".") : "0.00") + "</vPIS>");
                            builder.Append("<vCOFINS>" + ((item.tot_cofins.ToString() != string.Empty) ? item.tot_cofins.ToString("0.00").Replace(",", ".") : "0.00") + "</vCOFINS>");
                            builder.Append("<vOutro>" + ((item.tot_outros.ToString() != string.Empty) ? item.tot_outros.ToString("0.00").Replace(",", ".") : "0.00") + "</vOutro>");
                            builder.Append("<vNF>" + ((item.tot_nf.ToString() != string.Empty) ? item.tot_nf.ToString("0.00").Replace(",", ".") : "0.00") + "</vNF>");
                            // Invoice-level vTotTrib uses the same final-consumer test as the
                            // per-line tag.
                            if (item.consumidor_final.ToUpper().Equals("S"))
                            {
                                builder.Append("<vTotTrib>" + ((item.tot_impostos.ToString() != string.Empty) ? item.tot_impostos.ToString("0.00").Replace(",", ".") : "0.00") + "</vTotTrib>");
                            }
                            builder.Append("</ICMSTot>");
                            // ISSQNtot appears when at least one line of this invoice was marked
                            // as a service, and takes its values from the header.
                            if (preenche_issqn)
                            {
                                builder.Append("<ISSQNtot>");
                                builder.Append("<vServ>" + item.tot_servicos.ToString("0.00").Replace(",", ".") + "</vServ>");
                                builder.Append("<vBC>" + item.bc_servicos.ToString("0.00").Replace(",", ".") + "</vBC>");
                                builder.Append("<vISS>" + item.tot_iss.ToString("0.00").Replace(",", ".") + "</vISS>");
                                builder.Append("<vPIS>" + item.tot_pis_ss.ToString("0.00").Replace(",", ".") + "</vPIS>");
                                builder.Append("<vCOFINS>" + item.tot_cofins_ss.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                builder.Append("</ISSQNtot>");
                            }
                            // IBSCBSTot is written only when some accumulated total is above zero.
                            // Within it, gIBS, its UF and municipal parts, and gCBS each open only
                            // when one of their own totals is positive, and each value tag appears
                            // only above zero.
                            bool hasIBSCBS = (((dTotalBaseIBSCBS > 0M) || (dTotalDiferimentoUF > 0M)) || ((dTotalDevolvidoUF > 0M) || (dTotalIBSUF > 0M))) || (((dTotalDiferimentoMunic > 0M) || (dTotalDevolvidoMunic > 0M)) || ((dTotalIBSMunic > 0M) || (dTotalIBS > 0M))) || (((dTotalDiferimentoCBS > 0M) || (dTotalDevolvidoCBS > 0M)) || (dTotalCBS > 0M));
                            if (hasIBSCBS)
                            {
                                builder.Append("<IBSCBSTot>");
                                if (dTotalBaseIBSCBS > 0M)
                                {
                                    builder.Append("<vBCIBSCBS>" + this.F2(dTotalBaseIBSCBS) + "</vBCIBSCBS>");
                                }
                                bool hasGIBS = (((dTotalDiferimentoUF > 0M) || (dTotalDevolvidoUF > 0M)) || ((dTotalIBSUF > 0M) || (dTotalDiferimentoMunic > 0M))) || (((dTotalDevolvidoMunic > 0M) || (dTotalIBSMunic > 0M)) || (dTotalIBS > 0M));
                                if (hasGIBS)
                                {
                                    builder.Append("<gIBS>");
                                    bool hasGIBSUF = (dTotalDiferimentoUF > 0M) || (dTotalDevolvidoUF > 0M) || (dTotalIBSUF > 0M);
                                    if (hasGIBSUF)
                                    {
                                        builder.Append("<gIBSUF>");
                                        if (dTotalDiferimentoUF > 0M)
                                        {
                                            builder.Append("<vDif>" + this.F2(dTotalDiferimentoUF) + "</vDif>");
                                        }
                                        if (dTotalDevolvidoUF > 0M)
                                        {
                                            builder.Append("<vDevTrib>" + this.F2(dTotalDevolvidoUF) + "</vDevTrib>");
                                        }
                                        if (dTotalIBSUF > 0M)
                                        {
                                            builder.Append("<vIBSUF>" + this.F2(dTotalIBSUF) + "</vIBSUF>");
                                        }
                                        builder.Append("</gIBSUF>");
                                    }
                                    bool hasGIBSMun = (dTotalDiferimentoMunic > 0M) || (dTotalDevolvidoMunic > 0M) || (dTotalIBSMunic > 0M);
                                    if (hasGIBSMun)
                                    {
                                        builder.Append("<gIBSMun>");
                                        if (dTotalDiferimentoMunic > 0M)
                                        {
                                            builder.Append("<vDif>" + this.F2(dTotalDiferimentoMunic) + "</vDif>");
                                        }
                                        if (dTotalDevolvidoMunic > 0M)
                                        {
                                            builder.Append("<vDevTrib>" + this.F2(dTotalDevolvidoMunic) + "</vDevTrib>");
                                        }
                                        if (dTotalIBSMunic > 0M)
                                        {
                                            builder.Append("<vIBSMun>" + this.F2(dTotalIBSMunic) + "</vIBSMun>");
                                        }
                                        builder.Append("</gIBSMun>");
                                    }
                                    if (dTotalIBS > 0M)
                                    {
                                        builder.Append("<vIBS>" + this.F2(dTotalIBS) + "</vIBS>");
                                    }
                                    builder.Append("</gIBS>");
                                }
                                bool hasGCBS = (dTotalDiferimentoCBS > 0M) || (dTotalDevolvidoCBS > 0M) || (dTotalCBS > 0M);
                                if (hasGCBS)
                                {
                                    builder.Append("<gCBS>");
                                    if (dTotalDiferimentoCBS > 0M)
                                    {
                                        builder.Append("<vDif>" + this.F2(dTotalDiferimentoCBS) + "</vDif>");
                                    }
                                    if (dTotalDevolvidoCBS > 0M)
                                    {
                                        builder.Append("<vDevTrib>" + this.F2(dTotalDevolvidoCBS) + "</vDevTrib>");
                                    }
                                    if (dTotalCBS > 0M)
                                    {
                                        builder.Append("<vCBS>" + this.F2(dTotalCBS) + "</vCBS>");
                                    }
                                    builder.Append("</gCBS>");
                                }
                                builder.Append("</IBSCBSTot>");
                            }
                            builder.Append("</total>");
                            builder.Append("<transp>");
                            // modFrete falls back to 9 when the text of tp_frete is empty.
                            builder.Append("<modFrete>" + ((item.tp_frete.ToString() != string.Empty) ? item.tp_frete.ToString() : "9") + "</modFrete>");
                            // The transporta source is chosen in order. A header carrier with both
                            // CNPJ and name wins; otherwise modFrete 0 uses the emitter, 1 the
                            // recipient and 2 the carrier's CPF or CNPJ. Any other modFrete
                            // without carrier data writes no transporta.
                            if ((item.cnpj_transp != string.Empty) && (item.nome_transp != string.Empty))
                            {
                                builder.Append("<transporta>");
                                builder.Append("<CNPJ>" + item.cnpj_transp + "</CNPJ>");
                                builder.Append("<xNome>" + TextoXml(item.nome_transp) + "</xNome>");
                                builder.Append("<IE>" + ((item.inscr_est_transp != string.Empty) ? item.inscr_est_transp : "ISENTO") + "</IE>");
                                builder.Append("<xEnder>" + TextoXml(item.endereco_transp) + "</xEnder>");
                                builder.Append("<xMun>" + TextoXml(item.municipio_transp) + "</xMun>");
                                builder.Append("<UF>" + item.uf_transp + "</UF>");
                                builder.Append("</transporta>");
                            }
                            else if (item.tp_frete.ToString() == "0")
                            {
                                builder.Append("<transporta>");
                                builder.Append("<CNPJ>" + item.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                                builder.Append("<xNome>" + TextoXml(item.nome_razao_emitente) + "</xNome>");
                                builder.Append("<IE>" + ((item.inscr_est_emitente != string.Empty) ? item.inscr_est_emitente : "ISENTO") + "</IE>");
                                builder.Append("<xEnder>" + TextoXml(item.logradouro_emitente) + "</xEnder>");
                                builder.Append("<xMun>" + TextoXml(item.nome_cida_emitente) + "</xMun>");
                                builder.Append("<UF>" + item.uf_emitente + "</UF>");
                                builder.Append("</transporta>");
                            }
                            else if (item.tp_frete.ToString() == "1")
                            {
                                // For modFrete 1 the recipient is the carrier, using the same
                                // CNPJ-then-CPF order and the same EXTERIOR UF rule as in dest.
                                builder.Append("<transporta>");
                                if ((item.cnpj_destinatario != null) && !item.cnpj_destinatario.Equals(string.Empty))
                                {
                                    builder.Append("<CNPJ>" + item.cnpj_destinatario + "</CNPJ>");
                                }
                                else if ((item.cpf_destinatario != null) && !item.cpf_destinatario.Equals(string.Empty))
                                {
                                    builder.Append("<CPF>" + item.cpf_destinatario + "</CPF>");
                                }
                                builder.Append("<xNome>" + TextoXml(item.nome_razao_destinatario) + "</xNome>");
                                builder.Append("<IE>" + ((item.inscr_est_destinatario != string.Empty) ? item.inscr_est_destinatario : "ISENTO") + "</IE>");
                                builder.Append("<xEnder>" + TextoXml(item.logradouro_destinatario) + "</xEnder>");
                                builder.Append("<xMun>" + TextoXml(item.nome_cida_destinatario) + "</xMun>");
                                if (item.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                                {
                                    builder.Append("<UF>" + item.uf_destinatario + "</UF>");
                                }
                                else
                                {
                                    builder.Append("<UF>EX</UF>");
                                }
                                builder.Append("</transporta>");
                            }
                            else if (item.tp_frete.ToString() == "2")
                            {
                                // For modFrete 2 a carrier CPF is preferred over the CNPJ, and no
                                // xMun is written.
                                builder.Append("<transporta>");
                                if (!string.IsNullOrEmpty(item.cpf_transp))
                                {
                                    builder.Append("<CPF>" + item.cpf_transp + "</CPF>");
                                }
                                else
                                {
                                    builder.Append("<CNPJ>" + item.cnpj_transp + "</CNPJ>");
                                }
                                builder.Append("<xNome>" + TextoXml(item.nome_transp) + "</xNome>");
                                builder.Append("<IE>" + ((item.inscr_est_transp != string.Empty) ? item.inscr_est_transp : "ISENTO") + "</IE>");
                                builder.Append("<xEnder>" + TextoXml(item.endereco_transp) + "</xEnder>");
                                builder.Append("<UF>" + item.uf_transp + "</UF>");
                                builder.Append("</transporta>");
                            }
                            // A single vol group is always written, and an empty species or brand
                            // becomes a dot.
                            builder.Append("<vol>");
                            builder.Append("<qVol>" + item.qtde_transp.ToString() + "</qVol>");
                            builder.Append("<esp>" + TextoXml(((item.especie_transp.ToString() != string.Empty) ? item.especie_transp.ToString() : ".")) + "</esp>");
                            builder.Append("<marca>" + TextoXml(((item.marca_transp.ToString() != string.Empty) ? item.marca_transp.ToString() : ".")) + "</marca>");
                            // i is free again once the item loop ends. nVol is the transported
                            // quantity truncated to an integer.
                            i = Convert.ToInt32(item.qtde_transp);
                            builder.Append("<nVol>" + i.ToString() + "</nVol>");
                            // Net and gross weights are written with three decimals.
                            builder.Append("<pesoL>" + item.peso_liquido_transp.ToString("0.000").Replace(",", ".") + "</pesoL>");
                            builder.Append("<pesoB>" + item.peso_bruto_transp.ToString("0.000").Replace(",", ".") + "</pesoB>");
                            builder.Append("</vol>");
                            builder.Append("</transp>");
                            // cobr is built only for finNFe 1, and only when at least one
                            // duplicate has codigo_sefaz 15 or 99.
                            if (item.finNFE == "1")
                            {
                                GNFE_NF_Duplicatas filtroGduplic = new GNFE_NF_Duplicatas {
                                    cod_empresa = item.cod_empresa,
                                    numr_nf = int.Parse(item.numr_nf.ToString()),
                                    numr_serie = item.numr_serie
                                };
                                // The same duplicate query runs again unchanged for pag below,
                                // which covers every finNFe.
                                List<GNFE_NF_Duplicatas> listagnfe_nf_duplic = GNFE_NF_DuplicatasFacade.Instance.ListGNFE_NF_Lines(filtroGduplic);
                                if (listagnfe_nf_duplic.Count > 0)
                                {
                                    bool tem_cobranca = false;
                                    foreach (GNFE_NF_Duplicatas dup in listagnfe_nf_duplic)
                                    {
                                        if ((dup.codigo_sefaz == "15") || (dup.codigo_sefaz == "99"))
                                        {
                                            tem_cobranca = true;
                                        }
                                    }
                                    if (tem_cobranca)
                                    {
                                        builder.Append("<cobr>");
                                        // vOrig and vLiq add up every duplicate, including those
                                        // whose code is neither 15 nor 99, while only codes 15 and
                                        // 99 become dup entries. Duplicates of 100.00 with code 15
                                        // and 50.00 with code 01 give vOrig 150.00 and one dup of
                                        // 100.00.
                                        double vl_total_fatura = 0.0;
                                        foreach (GNFE_NF_Duplicatas dup in listagnfe_nf_duplic)
                                        {
                                            if (dup.vlr_dupl.ToString() != string.Empty)
                                            {
                                                vl_total_fatura += dup.vlr_dupl;
                                            }
                                        }
                                        // nFat is the first duplicate's number up to the first
                                        // slash, so 123/1 becomes 123.
                                        string fatura = listagnfe_nf_duplic[0].numr_dupl;
                                        if (fatura.Contains("/"))
                                        {
                                            char[] separator = new char[] { '/' };
                                            fatura = fatura.Split(separator)[0];
                                        }
                                        builder.Append("<fat>");
                                        builder.Append("<nFat>" + fatura + "</nFat>");
                                        builder.Append("<vOrig>" + double.Parse(vl_total_fatura.ToString()).ToString("0.00").Replace(",", ".") + "</vOrig>");
                                        // vDesc is fixed at 0, so vLiq always equals vOrig.
                                        builder.Append("<vDesc>0</vDesc>");
                                        builder.Append("<vLiq>" + double.Parse(vl_total_fatura.ToString()).ToString("0.00").Replace(",", ".") + "</vLiq>");
                                        builder.Append("</fat>");
                                        foreach (GNFE_NF_Duplicatas dup in listagnfe_nf_duplic)
                                        {
                                            if ((dup.codigo_sefaz == "15") || (dup.codigo_sefaz == "99"))
                                            {
                                                builder.Append("<dup>");
                                                // nDup is the duplicate's item padded to three
                                                // digits, so item 1 becomes 001.
                                                builder.Append("<nDup>" + dup.item.ToString("000") + "</nDup>");
                                                builder.Append("<dVenc>" + DateTime.Parse(dup.dt_vencimento.ToString()).ToString("yyyy-MM-dd") + "</dVenc>");
                                                builder.Append("<vDup>" + ((dup.vlr_dupl.ToString() != string.Empty) ? double.Parse(dup.vlr_dupl.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vDup>");
                                                builder.Append("</dup>");
                                            }
                                        }
                                        builder.Append("</cobr>");
                                    }
                                }
                            }
                            // pag comes from the same duplicate records, with one detPag per
                            // duplicate regardless of code.
                            GNFE_NF_Duplicatas filtroGformapgto = new GNFE_NF_Duplicatas {
                                cod_empresa = item.cod_empresa,
                                numr_nf = int.Parse(item.numr_nf.ToString()),
                                numr_serie = item.numr_serie
                            };
                            List<GNFE_NF_Duplicatas> listagnfeformapgto = GNFE_NF_DuplicatasFacade.Instance.ListGNFE_NF_Lines(filtroGformapgto);
                            if (listagnfeformapgto.Count > 0)
                            {
                                builder.Append("<pag>");
                                foreach (GNFE_NF_Duplicatas dup in listagnfeformapgto)
                                {
                                    builder.Append("<detPag>");
                                    if (dup.dt_vencimento != null)
                                    {
                                        // indPag is 1 when the due date is after today's date and
                                        // 0 when it is today or earlier; without a due date no
                                        // indPag is written. The value therefore depends on the
                                        // day the file is generated.
                                        builder.Append("<indPag>" + ((dup.dt_vencimento.Value.Date > DateTime.Now.Date) ? "1" : "0") + "</indPag>");
                                    }
                                    builder.Append("<tPag>" + dup.codigo_sefaz + "</tPag>");
                                    // xPag, the escaped payment description, is added only for
                                    // code 99.
                                    if (dup.codigo_sefaz.Equals("99"))
                                    {
                                        builder.Append("<xPag>" + TextoXml(dup.descricao_pagto) + "</xPag>");
                                    }
                                    builder.Append("<vPag>" + ((dup.vlr_dupl.ToString() != string.Empty) ? double.Parse(dup.vlr_dupl.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vPag>");
                                    // Codes 03 and 04 add a card group built from the duplicate's
                                    // card fields.
                                    if (dup.codigo_sefaz.Equals("03") || dup.codigo_sefaz.Equals("04"))
                                    {
                                        builder.Append("<card>");
                                        builder.Append("<tpIntegra>" + dup.tpintegra_card + "</tpIntegra>");
                                        builder.Append("<CNPJ>" + dup.cnpj_card + "</CNPJ>");
                                        builder.Append("<tBand>" + dup.tband_card + "</tBand>");
                                        builder.Append("<cAut>" + dup.autorizacao_card + "</cAut>");
                                        builder.Append("</card>");
                                    }
                                    builder.Append("</detPag>");
                                }
                                builder.Append("</pag>");
                            }
                            else
                            {
                                // With no duplicates, a single detPag with tPag 90 and vPag 0.00
                                // is written.
                                builder.Append("<pag>");
                                builder.Append("<detPag>");
                                builder.Append("<tPag>90</tPag>");
                                builder.Append("<vPag>0.00</vPag>");
                                builder.Append("</detPag>");
                                builder.Append("</pag>");
                            }
                            // infIntermed uses the same indPres and non-empty intermediary test as
                            // indIntermed in ide.
                            if((item.indPres == "2") || (item.indPres == "3") || (item.indPres == "4") || (item.indPres == "9")){
                                if (!item.cnpj_intermediador.Equals("") && !item.nome_intermediador.Equals("")){
                                    builder.Append("<infIntermed>");
                                    builder.Append("<CNPJ>" + item.cnpj_intermediador + "</CNPJ>");
                                    builder.Append("<idCadIntTran>" + TextoXml(item.nome_intermediador) + "</idCadIntTran>");
                                    builder.Append("</infIntermed>");
                                }
                            }

                            // infAdic appears when the trimmed message is non-empty. Each CRLF
                            // pair becomes a space, while a lone line feed stays.
                            if (item.msg_complementar.Trim() != string.Empty)
                            {
                                builder.Append("<infAdic>");
                                builder.Append("<infCpl>" + TextoXml(item.msg_complementar.ToString().Replace("\r\n", " ")) + "</infCpl>");
                                builder.Append("</infAdic>");
                            }
                            // The helper appends its group to the same builder using the emitter's
                            // UF, so it lands after infAdic and before exporta.
                            this.InformacoesDoResponsavelTecnico(ref builder, item.uf_emitente);

                            // exporta needs both the shipping UF and the shipping place. compra
                            // below needs the customer order number, written trimmed.
                            if (item.uf_embarque != null && item.uf_embarque != string.Empty && item.local_embarque != null && item.local_embarque != string.Empty){
                                builder.Append("<exporta>");
                                builder.Append("<UFSaidaPais>" + item.uf_embarque + "</UFSaidaPais>");
                                builder.Append("<xLocExporta>" + TextoXml(item.local_embarque) + "</xLocExporta>");
                                builder.Append("</exporta>");
                            }
                            if(item.pedido_compra_cli != null && item.pedido_compra_cli != string.Empty)
                            {
                                builder.Append("<compra>");
                                builder.Append("<xPed>" + TextoXml(item.pedido_compra_cli.Trim()) + "</xPed>");
                                builder.Append("</compra>");
                            }
                            builder.Append("</infNFe>");
                            builder.Append("</NFe>");
                            XmlDocument Doc = new XmlDocument { XmlResolver = null };
                            // The assembled text is parsed before anything is saved. LoadXml is
                            // outside the try, so malformed text propagates unwrapped and no file
                            // is written for this invoice.
                            Doc.LoadXml(builder.ToString());
                            try
                            {
                                if (!Directory.Exists(sCaminhoGravarXML))
                                {
                                    Directory.CreateDirectory(sCaminhoGravarXML);
                                }
                                // The unsigned document goes to a fixed temp.xml in the output
                                // folder. Each generated invoice reuses that name, and the file is
                                // deleted after the distribution step.
                                Doc.Save(sCaminhoGravarXML + @"\temp.xml");
                                // The invoice is counted as soon as temp.xml is saved, before
                                // signing and the protocol steps.
                                iArquivosGerados++;
                                sArquivoGerado = sCaminhoGravarXML + @"\temp.xml";
                                // CriarListaIDXML runs before each signing.
                                SchemaXML.CriarListaIDXML();
                                Auxiliar auxiliar = new Auxiliar();
                                string error = string.Empty;
                                // The temp file is signed in place, by path, with the company
                                // CNPJ.
                                auxiliar.AssinarXML(sArquivoGerado, ref error, empresa.cnpj_emp);
                                // ReciboXMLNFE_4_0 receives the signed file and the key with its
                                // check digit. Its string result is handed, with the file's text
                                // from RetornarStringXML, to CriarXmlDistribuicao_4_0, whose
                                // return value replaces sArquivoGerado.
                                string sProtocolo = this.ReciboXMLNFE_4_0(sArquivoGerado, cChaveGerada + sDigito);
                                sArquivoGerado = this.CriarXmlDistribuicao_4_0(this.RetornarStringXML(sArquivoGerado), sProtocolo, sCaminhoGravarXML, cChaveGerada + sDigito);
                                // Deleting temp.xml is best effort: a failure is ignored, and the
                                // next invoice overwrites the file.
                                try
                                {
                                    File.Delete(sCaminhoGravarXML + @"\temp.xml");
                                }
                                catch
                                {
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure while saving, signing or in the protocol steps ends
                                // the run with a new exception that keeps only the original
                                // message after a fixed prefix.
                                throw new Exception("Erro ao criar o arquivo: " + ex.Message);
                            }
                        }
                    }
                }
            }
        }
    }
}
