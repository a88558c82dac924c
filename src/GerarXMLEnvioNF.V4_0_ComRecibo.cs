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
        /// Writes one NF-e file per stored invoice header that matches the company, and optionally
        /// the number and series. A header that already holds a stored protocol is written straight
        /// to a procNFe file. Any other header is built into NFe 4.00 XML, signed, and merged with
        /// its receipt into a distribution file. sArquivoGerado ends up holding the path of the
        /// last file written, and iArquivosGerados is incremented once per invoice.
        /// </summary>
        public void GerarArquivosEnvioNFEIndividual_V4_0_ComRecibo(DateTime? dInicial, DateTime? dFinal, string sCaminhoGravarXML, int iEmpresa, int? iNumr_NF, ref int iArquivosGerados, ref string sArquivoGerado, string sSerieNF)
        {
            int num16;
            bool flag3 = false;
            GNFE_NF_Header header1 = new GNFE_NF_Header();
            Empresa empresa = new Empresa {
                cod_emp = new int?(iEmpresa)
            };
            // Company settings come from the first record returned. They drive tpImp, tpAmb, CRT
            // when the header has none, cEAN, the decimals of unit values, IPI output, autXML and
            // the signing call.
            List<Empresa> listEmpresa = EmpresaFacade.Instance.ListEmpresa(empresa);
            header1.cod_empresa = iEmpresa;
            if (iNumr_NF.HasValue)
            {
                header1.numr_nf = iNumr_NF;
            }
            // The series filter is applied only when a series is given. With an empty series,
            // every series of that number and company is processed.
            if (sSerieNF != string.Empty)
            {
                header1.numr_serie = sSerieNF;
            }
            List<GNFE_NF_Header> list = GNFE_NF_HeaderFacade.Instance.ListGNFE_NF_Header(header1);
            if (list.Count > 0)
            {
                foreach (GNFE_NF_Header header2 in list)
                {
                    flag3 = false;
                    UnitxtTOxmlClass class2 = new UnitxtTOxmlClass();
                    // cNF is the 8-digit numeric code placed in the access key and in the ide
                    // group. For example, a generated code of 4521 is written as "00004521".
                    string str = class2.GerarCodigoNumerico(header2.numr_nf.Value).ToString("00000000");
                    // This builds the 43-digit access key without its check digit: 2 digits of UF,
                    // 4 of yyMM, 14 of CNPJ with punctuation removed, "55" for the model, 3 of
                    // series, 9 of number, "1" for the emission type, and the 8-digit cNF. For
                    // example, series "1" becomes "001" and number 123 becomes "000000123". The
                    // series and number must parse as integers, and the CNPJ must have at least 14
                    // digits once its punctuation is removed.
                    string s = header2.cod_municio_uf.Substring(0, 2) + header2.data_emissao.ToString("yyMM") + header2.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "").Substring(0, 14) + "55" + int.Parse(header2.numr_serie.ToString()).ToString("000") + int.Parse(header2.numr_nf.ToString()).ToString("000000000") + "1" + str;
                    // The check digit is computed over the 43 characters above. Key plus digit
                    // gives the 44-character value used in the Id, in cDV and in the file names.
                    string str3 = class2.GerarDigito(s).ToString();
                    // A non-empty stored protocol means the invoice was already authorized, so the
                    // stored XML is written as-is and nothing is rebuilt.
                    if (header2.conteudo_xml_recibo != string.Empty)
                    {
                        XmlDocument document = new XmlDocument { XmlResolver = null };
                        // Ampersands are escaped before parsing so that raw "&" in stored text
                        // does not break LoadXml. The inner XML declaration that precedes protNFe
                        // is removed, because a declaration is not allowed in the middle of a
                        // document.
                        document.LoadXml(header2.conteudo_xml_recibo.Replace("&", "&amp;").Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?><protNFe", "<protNFe"));
                        try
                        {
                            if (!Directory.Exists(sCaminhoGravarXML))
                            {
                                Directory.CreateDirectory(sCaminhoGravarXML);
                            }
                            // The file name is the 44-character key followed by the procNFe
                            // extension.
                            sArquivoGerado = sCaminhoGravarXML + @"\" + s + str3 + ExtXmlRet.ProcNFe;
                            using (XmlTextWriter w = new XmlTextWriter(sArquivoGerado, Encoding.UTF8))
                            {
                                w.Formatting = Formatting.None;
                                document.Save(w);
                            }

                            // The file is read back and rewritten with the declaration in upper
                            // case ("UTF-8"). StreamWriter(path) writes UTF-8 without a byte order
                            // mark. Note that every occurrence of "utf-8" in the text is replaced,
                            // not only the one in the declaration.
                            try
                            {
                                string str4 = string.Empty;
                                StreamReader reader = null;
                                reader = File.OpenText(sArquivoGerado);
                                str4 = reader.ReadToEnd().Replace("utf-8", "UTF-8");
                                reader.Close();
                                FileInfo info = new FileInfo(sArquivoGerado);
                                info.Delete();
                                StreamWriter writer = new StreamWriter(sArquivoGerado);
                                writer.Write(str4);
                                writer.Close();
                            }
                            catch (IOException exception)
                            {
                                throw exception;
                            }
                            iArquivosGerados++;
                        }
                        catch (Exception exception2)
                        {
                            // Any failure here, including the IOException rethrown above, is
                            // reported as a plain Exception carrying only the inner message.
                            throw new Exception("Erro ao gerar o arquivo! Detalhe: " + exception2.Message);
                        }
                    }
                    else
                    {
                        // The XML is assembled as raw text in the order required by the NFe 4.00
                        // layout. Moving an append changes element order, and the schema rejects
                        // out-of-order elements.
                        StringBuilder builder = new StringBuilder();
                        builder.Append("<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                        // The Id is "NFe" followed by the 44-character key. The signature refers
                        // to this Id, so it must match the key used for the file names.
                        builder.Append("<infNFe versao=\"4.00\" Id=\"NFe" + s + str3 + "\" >");
                        builder.Append("<ide>");
                        builder.Append("<cUF>" + header2.cod_municio_uf.Substring(0, 2) + "</cUF>");
                        builder.Append("<cNF>" + str + "</cNF>");
                        // Only "ç" and "ã" are replaced in natOp. Other accented characters pass
                        // through unchanged.
                        builder.Append("<natOp>" + TextoXml(header2.natureza_operacao.Replace("ç", "c").Replace("ã", "a")) + "</natOp>");
                        builder.Append("<mod>55</mod>");
                        builder.Append("<serie>" + header2.numr_serie + "</serie>");
                        builder.Append("<nNF>" + header2.numr_nf.ToString() + "</nNF>");
                        // The "zzz" format adds the local UTC offset, for example
                        // "2024-03-05T10:15:00-03:00".
                        builder.Append("<dhEmi>" + header2.data_emissao.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</dhEmi>");
                        try
                        {
                            // DateTime.MinValue stands for "no exit date", in which case dhSaiEnt
                            // is omitted.
                            if (header2.data_saida != DateTime.MinValue)
                            {
                                builder.Append("<dhSaiEnt>" + header2.data_saida.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</dhSaiEnt>");
                            }
                        }
                        catch
                        {
                        }
                        builder.Append("<tpNF>" + header2.tp_nf + "</tpNF>");
                        builder.Append("<idDest>" + header2.idDest + "</idDest>");
                        builder.Append("<cMunFG>" + header2.cod_cidade_ibge.ToString() + "</cMunFG>");
                        empresa = listEmpresa[0];
                        // Company layout "R" maps to tpImp 1. Any other value maps to 2.
                        builder.Append("<tpImp>" + (empresa.layout_danfe.Equals("R") ? "1" : "2") + "</tpImp>");
                        builder.Append("<tpEmis>1</tpEmis>");
                        builder.Append("<cDV>" + str3 + "</cDV>");
                        builder.Append("<tpAmb>" + empresa.tipo_ambiente_nfe.ToString() + "</tpAmb>");
                        builder.Append("<finNFe>" + header2.finNFE + "</finNFe>");
                        // consumidor_final "S" gives indFinal 1. Anything else gives 0.
                        builder.Append("<indFinal>" + (!header2.consumidor_final.Equals("S") ? "0" : "1") + "</indFinal>");
                        builder.Append("<indPres>" + header2.indPres + "</indPres>");
                        // indIntermed is written only for these presence codes. It is 1 only when
                        // both the intermediary CNPJ and name are filled. The same rule at the end
                        // of the document decides whether infIntermed is written.
                        if ((((header2.indPres == "2") || (header2.indPres == "3")) || (header2.indPres == "4")) || (header2.indPres == "9"))
                        {
                            if (!header2.cnpj_intermediador.Equals("") && !header2.nome_intermediador.Equals(""))
                            {
                                builder.Append("<indIntermed>1</indIntermed>");
                            }
                            else
                            {
                                builder.Append("<indIntermed>0</indIntermed>");
                            }
                        }
                        builder.Append("<procEmi>0</procEmi>");
                        builder.Append("<verProc>NFE MODULOS</verProc>");
                        // For finNFe 1, every linked fiscal-receipt record becomes its own
                        // NFref/refECF entry.
                        if (header2.finNFE.Equals("1"))
                        {
                            GNFE_NF_Cupom cupom = new GNFE_NF_Cupom();
                            cupom.cod_empresa = header2.cod_empresa;
                            cupom.numr_nf = int.Parse(header2.numr_nf.ToString());
                            cupom.numr_serie = header2.numr_serie;
                            List<GNFE_NF_Cupom> list2 = GNFE_NF_CupomFacade.Instance.ListGNFE_NF_Cupom(cupom);
                            if (list2.Count > 0)
                            {
                                foreach (GNFE_NF_Cupom cupom2 in list2)
                                {
                                    builder.Append("<NFref>");
                                    builder.Append("<refECF>");
                                    builder.Append("<mod>" + cupom2.mod_doc_fiscal + "</mod>");
                                    builder.Append("<nECF>" + cupom2.numr_ecf + "</nECF>");
                                    builder.Append("<nCOO>" + cupom2.numr_coo + "</nCOO>");
                                    builder.Append("</refECF>");
                                    builder.Append("</NFref>");
                                }
                            }
                        }
                        // For finNFe 2, the referenced invoice is looked up by nf_referenciada
                        // together with the series passed to this method, not the header's own
                        // series. Its access key goes into refNFe only when the invoice is found
                        // and its key is present.
                        if (header2.finNFE.Equals("2"))
                        {
                            GNFE_NF_Header header3 = new GNFE_NF_Header {
                                numr_nf = header2.nf_referenciada,
                                numr_serie = sSerieNF,
                                cod_empresa = header2.cod_empresa
                            };
                            List<GNFE_NF_Header> list3 = GNFE_NF_HeaderFacade.Instance.ListGNFE_NF_Header(header3);
                            if ((list3.Count > 0) && !string.IsNullOrEmpty(list3[0].chave_acesso))
                            {
                                builder.Append("<NFref>");
                                builder.Append("<refNFe>" + list3[0].chave_acesso + "</refNFe>");
                                builder.Append("</NFref>");
                            }
                        }
                        else if (header2.finNFE.Equals("4"))
                        {
                            string chave_acesso_nf_ref = header2.chave_acesso_nf_ref;
                            char[] separator = new char[] { ',' };
                            foreach (string str5 in chave_acesso_nf_ref.Split(separator))
                            {
                                if (!string.IsNullOrEmpty(str5))
                                {
                                    builder.Append("<NFref>");
                                    builder.Append("<refNFe>" + str5 + "</refNFe>");
                                    builder.Append("</NFref>");
                                }
                            }
                        }
                        GNFE_NF_Lines lines1 = new GNFE_NF_Lines {
                            cod_empresa = header2.cod_empresa,
                            numr_nf = int.Parse(header2.numr_nf.ToString()),
                            numr_serie = header2.numr_serie
                        };
                        // list4 holds the export keys already referenced, so each key is written
                        // once even when several lines carry it.
                        List<string> list4 = new List<string>();
                        List<GNFE_NF_Lines> list5 = GNFE_NF_LinesFacade.Instance.ListGNFE_NF_Lines(lines1);
                        if (list5.Count > 0)
                        {
                            int num = 0;
                            while (num < list5.Count)
                            {
                                // Only lines whose CFOP starts with "7" and whose trimmed export
                                // key is neither empty nor "0" add a reference.
                                if ((list5[num].cod_cfop.StartsWith("7") && !string.IsNullOrEmpty(list5[num].exportacao_chave_acesso.Trim())) && ((list5[num].exportacao_chave_acesso.Trim() != "0") && !list4.Contains(list5[num].exportacao_chave_acesso.Trim())))
                                {
                                    builder.Append("<NFref>");
                                    builder.Append("<refNFe>" + list5[num].exportacao_chave_acesso.Trim() + "</refNFe>");
                                    builder.Append("</NFref>");
                                    list4.Add(list5[num].exportacao_chave_acesso.Trim());
                                }
                                num++;
                            }
                        }
                        builder.Append("</ide>");
                        builder.Append("<emit>");
                        // Punctuation is removed from the CNPJ here as well, matching the 14
                        // digits used in the key.
                        builder.Append("<CNPJ>" + header2.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                        builder.Append("<xNome>" + TextoXml(header2.nome_razao_emitente) + "</xNome>");
                        builder.Append("<xFant>" + TextoXml(header2.nome_fantasia_emitente) + "</xFant>");
                        builder.Append("<enderEmit>");
                        builder.Append("<xLgr>" + TextoXml(header2.logradouro_emitente) + "</xLgr>");
                        builder.Append("<nro>" + TextoXml(header2.numero_emitente) + "</nro>");
                        builder.Append("<xBairro>" + TextoXml(header2.bairro_emitente) + "</xBairro>");
                        builder.Append("<cMun>" + header2.ibge_municipio_emitente + "</cMun>");
                        builder.Append("<xMun>" + TextoXml(header2.nome_cida_emitente) + "</xMun>");
                        builder.Append("<UF>" + header2.uf_emitente + "</UF>");
                        builder.Append("<CEP>" + header2.cep_emitente + "</CEP>");
                        builder.Append("<cPais>1058</cPais>");
                        builder.Append("<xPais>BRASIL</xPais>");
                        // An empty phone number is written as "." rather than left out.
                        builder.Append("<fone>" + ((header2.telefone_emitente.ToString() != string.Empty) ? header2.telefone_emitente : ".") + "</fone>");
                        builder.Append("</enderEmit>");
                        // An empty state registration is written as "ISENTO".
                        builder.Append("<IE>" + ((header2.inscr_est_emitente != string.Empty) ? header2.inscr_est_emitente : "ISENTO") + "</IE>");
                        if (header2.iesubtribut != string.Empty)
                        {
                            builder.Append("<IEST>" + header2.iesubtribut + "</IEST>");
                        }
                        // A CRT stored on the header takes precedence. Otherwise it is derived
                        // from the company: Simples without excess revenue gives 1, excess revenue
                        // gives 2, and anything else gives 3.
                        if ((header2.crt != null) && (header2.crt != string.Empty))
                        {
                            builder.Append("<CRT>" + header2.crt + "</CRT>");
                        }
                        else
                        {
                            builder.Append("<CRT>" + ((empresa.simples == "S") && (empresa.simples_exced_fat != "S") ? "1" : ((empresa.simples_exced_fat == "S") ? "2" : "3")) + "</CRT>");
                        }
                        builder.Append("</emit>");
                        builder.Append("<dest>");
                        // Recipient identity precedence is CNPJ, then CPF, then idEstrangeiro for
                        // a city named "EXTERIOR". When none applies, no identifier is written.
                        if ((header2.cnpj_destinatario != null) && !header2.cnpj_destinatario.Equals(string.Empty))
                        {
                            builder.Append("<CNPJ>" + header2.cnpj_destinatario + "</CNPJ>");
                        }
                        else if ((header2.cpf_destinatario != null) && !header2.cpf_destinatario.Equals(string.Empty))
                        {
                            builder.Append("<CPF>" + header2.cpf_destinatario + "</CPF>");
                        }
                        else if (header2.nome_cida_destinatario.ToUpper() == "EXTERIOR")
                        {
                            builder.Append("<idEstrangeiro>" + header2.inscr_est_destinatario + "</idEstrangeiro>");
                        }
                        // Only "Ú" is replaced in the recipient name.
                        builder.Append("<xNome>" + TextoXml(header2.nome_razao_destinatario.ToString().Replace("Ú", "U")) + "</xNome>");
                        builder.Append("<enderDest>");
                        builder.Append("<xLgr>" + TextoXml(header2.logradouro_destinatario) + "</xLgr>");
                        builder.Append("<nro>" + TextoXml(header2.numero_destinatario) + "</nro>");
                        // A foreign recipient gets the fixed "EX" for both district and UF.
                        if (header2.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                        {
                            builder.Append("<xBairro>" + TextoXml(header2.bairro_destinatario) + "</xBairro>");
                        }
                        else
                        {
                            builder.Append("<xBairro>EX</xBairro>");
                        }
                        builder.Append("<cMun>" + header2.ibge_municipio_destinatario + "</cMun>");
                        builder.Append("<xMun>" + TextoXml(header2.nome_cida_destinatario) + "</xMun>");
                        if (header2.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                        {
                            builder.Append("<UF>" + header2.uf_destinatario + "</UF>");
                        }
                        else
                        {
                            builder.Append("<UF>EX</UF>");
                        }
                        builder.Append("<CEP>" + header2.cep_destinatario + "</CEP>");
                        builder.Append("<cPais>" + header2.cod_pais_emitenmte + "</cPais>");
                        builder.Append("<xPais>" + TextoXml(header2.nome_pais_destinatario) + "</xPais>");
                        builder.Append("<fone>" + ((header2.telefone_destinatario.ToString() != string.Empty) ? header2.telefone_destinatario : ".") + "</fone>");
                        builder.Append("</enderDest>");
                        builder.Append("<indIEDest>" + header2.indIEDest + "</indIEDest>");
                        // The recipient IE is written only for domestic recipients with indIEDest
                        // 1 or 9 and a non-empty registration. Because of that condition, the
                        // "ISENTO" fallback inside it is never reached.
                        if ((header2.nome_cida_destinatario.ToUpper() != "EXTERIOR") && (((header2.indIEDest == "1") || (header2.indIEDest == "9")) && (header2.inscr_est_destinatario.ToString() != string.Empty)))
                        {
                            builder.Append("<IE>" + ((header2.inscr_est_destinatario.ToString() != string.Empty) ? header2.inscr_est_destinatario.ToString() : "ISENTO") + "</IE>");
                        }
                        if ((header2.inscricao_suframa != null) && (header2.inscricao_suframa != string.Empty))
                        {
                            builder.Append("<ISUF>" + header2.inscricao_suframa + "</ISUF>");
                        }
                        builder.Append("</dest>");
                        this.IdentificacaoLocalRetirada_Grupo_F(ref builder, header2);
                        this.IdentificacaoLocalEntrega_Grupo_G(ref builder, header2);
                        // cpf_cnpj_download_xml is a comma-separated list. Entries of 11
                        // characters are written as CPF and all others as CNPJ. All entries go
                        // inside a single autXML element.
                        if (!string.IsNullOrEmpty(empresa.cpf_cnpj_download_xml))
                        {
                            builder.Append("<autXML>");
                            char[] chArray2 = new char[] { ',' };
                            foreach (string str6 in empresa.cpf_cnpj_download_xml.Split(chArray2))
                            {
                                if (str6.Length == 11)
                                {
                                    builder.Append("<CPF>" + str6 + "</CPF>");
                                    continue;
                                }
                                builder.Append("<CNPJ>" + str6 + "</CNPJ>");
                            }
                            builder.Append("</autXML>");
                        }
                        // These running totals for the IBS/CBS summary are kept as decimal. In
                        // order they hold: the base, UF deferral, UF refund, UF IBS, municipal
                        // deferral, municipal refund, municipal IBS, total IBS, CBS deferral, CBS
                        // refund, and CBS.
                        decimal num2 = 0M;
                        decimal num3 = 0M;
                        decimal num4 = 0M;
                        decimal num5 = 0M;
                        decimal num6 = 0M;
                        decimal num7 = 0M;
                        decimal num8 = 0M;
                        decimal num9 = 0M;
                        decimal num10 = 0M;
                        decimal num11 = 0M;
                        decimal num12 = 0M;
                        GNFE_NF_Lines lines2 = new GNFE_NF_Lines {
                            cod_empresa = header2.cod_empresa,
                            numr_nf = int.Parse(header2.numr_nf.ToString()),
                            numr_serie = header2.numr_serie
                        };
                        List<GNFE_NF_Lines> list6 = GNFE_NF_LinesFacade.Instance.ListGNFE_NF_Lines(lines2);
                        if (list6.Count > 0)
                        {
                            // nItem is 1-based and follows the order in which the lines are
                            // returned, not the stored item number.
                            for (num16 = 0; num16 < list6.Count; num16++)
                            {
                                builder.Append("<det nItem=\"" + (num16 + 1) + "\">");
                                builder.Append("<prod>");
                                // Without a product code, cProd falls back to the description cut
                                // to 60 characters.
                                builder.Append("<cProd>" + TextoXml(((list6[num16].cod_produto != string.Empty) ? list6[num16].cod_produto : ((list6[num16].dsc_produto.Length > 60) ? list6[num16].dsc_produto.Substring(0, 60) : list6[num16].dsc_produto))) + "</cProd>");
                                // A GTIN is written only when the company enables it and the line
                                // has one. Otherwise the literal "SEM GTIN" is sent, and the same
                                // rule applies to cEANTrib.
                                if (empresa.envia_cean_xml == "S")
                                {
                                    if ((list6[num16].cean != string.Empty) && (list6[num16].cean != null))
                                    {
                                        builder.Append("<cEAN>" + list6[num16].cean + "</cEAN>");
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
                                builder.Append("<xProd>" + TextoXml(list6[num16].dsc_produto.ToString().Trim().Replace("-", " ")) + "</xProd>");
                                // An empty NCM is written as "99".
                                builder.Append("<NCM>" + ((list6[num16].cod_ncm != string.Empty) ? list6[num16].cod_ncm : "99") + "</NCM>");
                                GNFE_NF_Icms icms1 = new GNFE_NF_Icms {
                                    cod_empresa = header2.cod_empresa,
                                    numr_nf = int.Parse(header2.numr_nf.ToString()),
                                    item = list6[num16].item,
                                    numr_serie = header2.numr_serie
                                };
                                // The ICMS record is read before the prod group is closed because
                                // CEST depends on its CST. Code below takes the first record
                                // (list7[0]) when there is one.
                                List<GNFE_NF_Icms> list7 = GNFE_NF_IcmsFacade.Instance.ListGNFE_NF_Icms(icms1);
                                // CEST is written only for these ST-related codes. For code 900 it
                                // also requires vICMSST greater than zero.
                                if ((list7.Count > 0) && (((((list7[0].cst == "10") || (list7[0].cst == "30")) || ((list7[0].cst == "60") || (list7[0].cst == "70"))) || (((list7[0].cst == "90") || (list7[0].cst == "201")) || ((list7[0].cst == "202") || (list7[0].cst == "203")))) || ((list7[0].cst == "500") || ((list7[0].cst == "900") && (list7[0].vICMSST > 0.0)))))
                                {
                                    if (!string.IsNullOrEmpty(list7[0].cest))
                                    {
                                        builder.Append("<CEST>" + list7[0].cest + "</CEST>");
                                    }
                                }
                                if (!string.IsNullOrEmpty(list6[num16].escala_relevante))
                                {
                                    builder.Append("<indEscala>" + list6[num16].escala_relevante + "</indEscala>");
                                }
                                if (!string.IsNullOrEmpty(list6[num16].cnpj_fabricante))
                                {
                                    builder.Append("<CNPJFab>" + list6[num16].cnpj_fabricante + "</CNPJFab>");
                                }
                                if (!string.IsNullOrEmpty(list6[num16].codigo_beneficio_fiscal))
                                {
                                    builder.Append("<cBenef>" + list6[num16].codigo_beneficio_fiscal + "</cBenef>");
                                }
                                builder.Append("<CFOP>" + list6[num16].cod_cfop + "</CFOP>");
                                builder.Append("<uCom>" + ((list6[num16].cod_unidade_medida != string.Empty) ? list6[num16].cod_unidade_medida : "COM") + "</uCom>");
                                // All numbers are formatted with the current culture and then have
                                // "," replaced by ".", so the output always uses a dot as the
                                // decimal separator.
                                builder.Append("<qCom>" + list6[num16].qtde.ToString("0.0000").Replace(",", ".") + "</qCom>");
                                // With more than 2 company decimals, vUnCom uses exactly that many
                                // places; for example, 6 gives format "0.000000". Otherwise 4
                                // places are used.
                                if (empresa.casas_decimais > 2)
                                {
                                    builder.Append("<vUnCom>" + list6[num16].vlr_unitario.ToString("0." + new string('0', empresa.casas_decimais)).Replace(",", ".") + "</vUnCom>");
                                }
                                else
                                {
                                    builder.Append("<vUnCom>" + list6[num16].vlr_unitario.ToString("0.0000").Replace(",", ".") + "</vUnCom>");
                                }
                                builder.Append("<vProd>" + list6[num16].total_produto.ToString("0.00").Replace(",", ".") + "</vProd>");
                                if (empresa.envia_cean_xml == "S")
                                {
                                    if ((list6[num16].cean != string.Empty) && (list6[num16].cean != null))
                                    {
                                        builder.Append("<cEANTrib>" + list6[num16].cean + "</cEANTrib>");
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
                                // By default vUnTrib equals the commercial unit value. It is
                                // recalculated below only when a conversion factor exists.
                                double num28 = list6[num16].vlr_unitario;
                                if (string.IsNullOrEmpty(list6[num16].cod_unidade_tributaria))
                                {
                                    builder.Append("<uTrib>" + ((list6[num16].cod_unidade_medida != string.Empty) ? list6[num16].cod_unidade_medida : "COM") + "</uTrib>");
                                    builder.Append("<qTrib>" + list6[num16].qtde.ToString("0.0000").Replace(",", ".") + "</qTrib>");
                                }
                                else
                                {
                                    builder.Append("<uTrib>" + ((list6[num16].cod_unidade_tributaria != string.Empty) ? list6[num16].cod_unidade_tributaria : "COM") + "</uTrib>");
                                    if (list6[num16].fator_conversao_unidade.HasValue)
                                    {
                                        double? fator_conversao_unidade = list6[num16].fator_conversao_unidade;
                                        double qtde = list6[num16].qtde;
                                        double? nullable3 = new double?(fator_conversao_unidade.GetValueOrDefault() * qtde);
                                        fator_conversao_unidade = nullable3;
                                        double num36 = fator_conversao_unidade.Value;
                                        builder.Append("<qTrib>" + num36.ToString("0.0000").Replace(",", ".") + "</qTrib>");
                                        num28 = list6[num16].total_produto / num36;
                                    }
                                    else
                                    {
                                        builder.Append("<qTrib>" + list6[num16].qtde.ToString("0.0000").Replace(",", ".") + "</qTrib>");
                                    }
                                }
                                if (empresa.casas_decimais > 2)
                                {
                                    builder.Append("<vUnTrib>" + num28.ToString("0." + new string('0', empresa.casas_decimais)).Replace(",", ".") + "</vUnTrib>");
                                }
                                else
                                {
                                    builder.Append("<vUnTrib>" + num28.ToString("0.0000").Replace(",", ".") + "</vUnTrib>");
                                }
                                // Freight, insurance, discount and other charges are written only
                                // when greater than zero.
                                if (list6[num16].vFrete > 0.0)
                                {
                                    builder.Append("<vFrete>" + list6[num16].vFrete.ToString("0.00").Replace(",", ".") + "</vFrete>");
                                }
                                if (list6[num16].vSeguro > 0.0)
                                {
                                    builder.Append("<vSeg>" + list6[num16].vSeguro.ToString("0.00").Replace(",", ".") + "</vSeg>");
                                }
                                if (list6[num16].desconto > 0.0)
                                {
                                    builder.Append("<vDesc>" + list6[num16].desconto.ToString("0.00").Replace(",", ".") + "</vDesc>");
                                }
                                if (list6[num16].vDespAcessorias > 0.0)
                                {
                                    builder.Append("<vOutro>" + list6[num16].vDespAcessorias.ToString("0.00").Replace(",", ".") + "</vOutro>");
                                }
                                // indTot is 0 only when the CFOP is flagged not to be added to
                                // products. A missing CFOP record or a lookup exception falls back
                                // to 1.
                                try
                                {
                                    CFOP cfop = new CFOP {
                                        cod_cfop = list6[num16].cod_cfop
                                    };
                                    List<CFOP> list8 = CFOPFacade.Instance.ListCFOP(cfop);
                                    if (list8.Count > 0)
                                    {
                                        builder.Append("<indTot>" + ((!list8[0].nao_soma_em_produtos.ToUpper().Equals("S")) ? "1" : "0") + "</indTot>");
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
                                NotaFiscalItem item1 = new NotaFiscalItem {
                                    nf = new int?(int.Parse(header2.numr_nf.ToString())),
                                    serie_nf = header2.numr_serie,
                                    fk_cod_emp = header2.cod_empresa,
                                    item = new int?(list6[num16].item),
                                    completo = "S"
                                };
                                // The IBS/CBS item data is read here but used only when the
                                // imposto group is built.
                                List<NotaFiscalItem> list9 = NotaFiscalItemFacade.Instance.ListNotaFiscalItemReformaIBSCBS(item1);
                                // The DI group is written when nr_di is neither null, empty nor
                                // "0". All of its fields are emitted unconditionally, so each one
                                // must be filled.
                                if ((list6[num16].nr_di != null) && ((list6[num16].nr_di != string.Empty) && (list6[num16].nr_di != "0")))
                                {
                                    builder.Append("<DI>");
                                    builder.Append("<nDI>" + list6[num16].nr_di + "</nDI>");
                                    builder.Append("<dDI>" + DateTime.Parse(list6[num16].data_di.ToString()).ToString("yyyy-MM-dd") + "</dDI>");
                                    builder.Append("<xLocDesemb>" + TextoXml(list6[num16].xLocDesemb) + "</xLocDesemb>");
                                    builder.Append("<UFDesemb>" + list6[num16].UFDesemb + "</UFDesemb>");
                                    builder.Append("<dDesemb>" + list6[num16].dDesemb.ToString("yyyy-MM-dd") + "</dDesemb>");
                                    builder.Append("<tpViaTransp>" + list6[num16].tpViaTransp + "</tpViaTransp>");
                                    builder.Append("<vAFRMM>" + list6[num16].vAFRMM.ToString("0.00").Replace(",", ".") + "</vAFRMM>");
                                    builder.Append("<tpIntermedio>" + list6[num16].tpIntermedio + "</tpIntermedio>");
                                    builder.Append("<CNPJ>" + list6[num16].cnpj_adquirente + "</CNPJ>");
                                    builder.Append("<UFTerceiro>" + list6[num16].uf_adquirente + "</UFTerceiro>");
                                    builder.Append("<cExportador>" + list6[num16].cExportador + "</cExportador>");
                                    builder.Append("<adi>");
                                    builder.Append("<nAdicao>" + list6[num16].nAdicao + "</nAdicao>");
                                    builder.Append("<nSeqAdic>" + list6[num16].nSeqAdic.ToString() + "</nSeqAdic>");
                                    builder.Append("<cFabricante>" + list6[num16].cFabricante + "</cFabricante>");
                                    builder.Append("</adi>");
                                    builder.Append("</DI>");
                                }
                                // detExport is written for CFOPs starting with "7" and for 3503.
                                if ((list6[num16].cod_cfop.Substring(0, 1) == "7") || (list6[num16].cod_cfop == "3503"))
                                {
                                    double num33 = list6[num16].exportacao_quantidade;
                                    builder.Append("<detExport>");
                                    if (!string.IsNullOrEmpty(list6[num16].exportacao_drawback) && (list6[num16].exportacao_drawback.Trim() != "0"))
                                    {
                                        builder.Append("<nDraw>" + list6[num16].exportacao_drawback + "</nDraw>");
                                    }
                                    // exportInd is written only when the export quantity is
                                    // positive.
                                    if (num33 > 0.0)
                                    {
                                        if (!string.IsNullOrEmpty(list6[num16].exportacao_registro) || ((!string.IsNullOrEmpty(list6[num16].exportacao_chave_acesso.Trim()) && (list6[num16].exportacao_chave_acesso.Trim() != "0")) || (num33 > 0.0)))
                                        {
                                            builder.Append("<exportInd>");
                                            if (!string.IsNullOrEmpty(list6[num16].exportacao_registro.Trim()))
                                            {
                                                // A registration number of "0" is written as an
                                                // empty nRE element.
                                                if (list6[num16].exportacao_registro.Trim() == "0")
                                                {
                                                    builder.Append("<nRE></nRE>");
                                                }
                                                else
                                                {
                                                    builder.Append("<nRE>" + list6[num16].exportacao_registro + "</nRE>");
                                                }
                                            }
                                            if (!string.IsNullOrEmpty(list6[num16].exportacao_chave_acesso.Trim()) && (list6[num16].exportacao_chave_acesso != "0"))
                                            {
                                                builder.Append("<chNFe>" + list6[num16].exportacao_chave_acesso.Trim() + "</chNFe>");
                                            }
                                            if (num33 > 0.0)
                                            {
                                                builder.Append("<qExport>" + num33.ToString("0.0000").Replace(",", ".") + "</qExport>");
                                            }
                                            builder.Append("</exportInd>");
                                        }
                                    }
                                    builder.Append("</detExport>");
                                }
                                if (list6[num16].xPed != string.Empty)
                                {
                                    builder.Append("<xPed>" + TextoXml(list6[num16].xPed) + "</xPed>");
                                    builder.Append("<nItemPed>" + list6[num16].nItemPed.ToString() + "</nItemPed>");
                                }
                                if (list6[num16].cod_prod_anp != string.Empty)
                                {
                                    builder.Append("<comb>");
                                    builder.Append("<cProdANP>" + list6[num16].cod_prod_anp + "</cProdANP>");
                                    if (!string.IsNullOrEmpty(list6[num16].nome_prod_anp))
                                    {
                                        builder.Append("<descANP>" + TextoXml(list6[num16].nome_prod_anp) + "</descANP>");
                                    }
                                    if (list6[num16].perc_glp > 0.0)
                                    {
                                        builder.Append("<pGLP>" + list6[num16].perc_glp.ToString("0.00").Replace(",", ".") + "</pGLP>");
                                    }
                                    if (list6[num16].perc_gnn > 0.0)
                                    {
                                        builder.Append("<pGNn>" + list6[num16].perc_gnn.ToString("0.00").Replace(",", ".") + "</pGNn>");
                                    }
                                    if (list6[num16].perc_gni > 0.0)
                                    {
                                        builder.Append("<pGNi>" + list6[num16].perc_gni.ToString("0.00").Replace(",", ".") + "</pGNi>");
                                    }
                                    if (list6[num16].vlr_partida > 0.0)
                                    {
                                        builder.Append("<vPart>" + list6[num16].vlr_partida.ToString("0.00").Replace(",", ".") + "</vPart>");
                                    }
                                    builder.Append("<UFCons>" + header2.uf_emitente + "</UFCons>");
                                    builder.Append("</comb>");
                                }
                                builder.Append("</prod>");
                                builder.Append("<imposto>");
                                // vTotTrib per item is sent only for final-consumer invoices. The
                                // same applies to the total further down.
                                if (header2.consumidor_final.ToUpper().Equals("S"))
                                {
                                    builder.Append("<vTotTrib>" + ((list6[num16].vlr_tot_impostos.ToString() != string.Empty) ? list6[num16].vlr_tot_impostos.ToString("0.00").Replace(",", ".") : "0.00") + "</vTotTrib>");
                                }
                                // Exactly one ICMS subgroup is chosen by the CST/CSOSN text. An
                                // unlisted code writes no ICMS group at all.
                                if (list7.Count > 0)
                                {
                                    if (list7[0].cst == "00")
                                    {
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMS00>");
                                        builder.Append("<orig>" + list7[0].orig + "</orig>");
                                        builder.Append("<CST>" + list7[0].cst.ToString() + "</CST>");
                                        // ICMS00 always uses modBC 3, whatever is stored.
                                        builder.Append("<modBC>3</modBC>");
                                        builder.Append("<vBC>" + ((list7[0].base_icms.ToString() != string.Empty) ? list7[0].base_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                        builder.Append("<pICMS>" + ((list7[0].percentual_icms.ToString() != string.Empty) ? list7[0].percentual_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</pICMS>");
                                        builder.Append("<vICMS>" + list7[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        if (list7[0].vFCPUFDest > 0.0)
                                        {
                                            // FCP inside ICMS00 is skipped in the interstate
                                            // final-consumer case (non-contributor recipient in
                                            // another UF). There it goes into ICMSUFDest instead.
                                            if (!header2.consumidor_final.ToUpper().Equals("S") || (!(header2.uf_destinatario != header2.uf_emitente) || !(header2.indIEDest == "9")))
                                            {
                                                builder.Append("<pFCP>" + list7[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCP>");
                                                builder.Append("<vFCP>" + list7[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCP>");
                                            }
                                        }
                                        builder.Append("</ICMS00>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if (list7[0].cst == "10")
                                    {
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMS10>");
                                        builder.Append("<orig>" + list7[0].orig + "</orig>");
                                        builder.Append("<CST>" + list7[0].cst.ToString() + "</CST>");
                                        builder.Append("<modBC>" + list7[0].modBC + "</modBC>");
                                        builder.Append("<vBC>" + ((list7[0].base_icms.ToString() != string.Empty) ? list7[0].base_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                        builder.Append("<pICMS>" + list7[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                        builder.Append("<vICMS>" + list7[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        if (list7[0].vFCPUFDest > 0.0)
                                        {
                                            builder.Append("<vBCFCP>" + list7[0].vBCUFDest.ToString("0.00").Replace(",", ".") + "</vBCFCP>");
                                            builder.Append("<pFCP>" + list7[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCP>");
                                            builder.Append("<vFCP>" + list7[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCP>");
                                        }
                                        builder.Append("<modBCST>" + list7[0].modBCST.ToString() + "</modBCST>");
                                        builder.Append("<pMVAST>" + list7[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                        builder.Append("<vBCST>" + ((list7[0].vBCST.ToString() != string.Empty) ? list7[0].vBCST.ToString("0.00").Replace(",", ".") : "0.00") + "</vBCST>");
                                        builder.Append("<pICMSST>" + list7[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                        builder.Append("<vICMSST>" + list7[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                        if (list7[0].vlr_fcp_st > 0.0)
                                        {
                                            builder.Append("<vBCFCPST>" + list7[0].base_fcp_st.ToString("0.00").Replace(",", ".") + "</vBCFCPST>");
                                            builder.Append("<pFCPST>" + list7[0].perc_fcp_st.ToString("0.00").Replace(",", ".") + "</pFCPST>");
                                            builder.Append("<vFCPST>" + list7[0].vlr_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                                        }
                                        builder.Append("</ICMS10>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if (list7[0].cst == "20")
                                    {
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMS20>");
                                        builder.Append("<orig>" + list7[0].orig + "</orig>");
                                        builder.Append("<CST>" + list7[0].cst.ToString() + "</CST>");
                                        builder.Append("<modBC>" + list7[0].modBC + "</modBC>");
                                        builder.Append("<pRedBC>" + list7[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                        builder.Append("<vBC>" + ((list7[0].vBC.ToString() != string.Empty) ? list7[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                        builder.Append("<pICMS>" + list7[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                        builder.Append("<vICMS>" + list7[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        if (list7[0].vFCPUFDest > 0.0)
                                        {
                                            builder.Append("<vBCFCP>" + list7[0].vBCUFDest.ToString("0.00").Replace(",", ".") + "</vBCFCP>");
                                            builder.Append("<pFCP>" + list7[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCP>");
                                            builder.Append("<vFCP>" + list7[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCP>");
                                        }
                                        if (list7[0].vICMSDeson > 0.0)
                                        {
                                            builder.Append("<vICMSDeson>" + list7[0].vICMSDeson.ToString("0.00").Replace(",", ".") + "</vICMSDeson>");
                                            builder.Append("<motDesICMS>" + list7[0].motDesICMS + "</motDesICMS>");
                                        }
                                        builder.Append("</ICMS20>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if (list7[0].cst == "30")
                                    {
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMS30>");
                                        builder.Append("<orig>" + list7[0].orig + "</orig>");
                                        builder.Append("<CST>" + list7[0].cst.ToString() + "</CST>");
                                        builder.Append("<modBCST>" + list7[0].modBCST.ToString() + "</modBCST>");
                                        builder.Append("<pMVAST>" + list7[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                        builder.Append("<pRedBCST>" + list7[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                        builder.Append("<vBCST>" + ((list7[0].vBCST.ToString() != string.Empty) ? list7[0].vBCST.ToString("0.00").Replace(",", ".") : "0.00") + "</vBCST>");
                                        builder.Append("<pICMSST>" + list7[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                        builder.Append("<vICMSST>" + list7[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                        if (list7[0].vlr_fcp_st > 0.0)
                                        {
                                            builder.Append("<vBCFCPST>" + list7[0].base_fcp_st.ToString("0.00").Replace(",", ".") + "</vBCFCPST>");
                                            builder.Append("<pFCPST>" + list7[0].perc_fcp_st.ToString("0.00").Replace(",", ".") + "</pFCPST>");
                                            builder.Append("<vFCPST>" + list7[0].vlr_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                                        }
                                        if (list7[0].vICMSDeson > 0.0)
                                        {
                                            builder.Append("<vICMSDeson>" + list7[0].vICMSDeson.ToString("0.00").Replace(",", ".") + "</vICMSDeson>");
                                            builder.Append("<motDesICMS>" + list7[0].motDesICMS + "</motDesICMS>");
                                        }
                                        builder.Append("</ICMS30>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if ((list7[0].cst == "40") || ((list7[0].cst == "41") || (list7[0].cst == "50")))
                                    {
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMS40>");
                                        builder.Append("<orig>" + list7[0].orig + "</orig>");
                                        builder.Append("<CST>" + list7[0].cst.ToString() + "</CST>");
                                        // CST 50 never carries the exonerated ICMS fields. Codes
                                        // 40 and 41 carry them only when vICMSDeson is greater
                                        // than zero.
                                        if ((list7[0].cst != "50") && (list7[0].vICMSDeson > 0.0))
                                        {
                                            builder.Append("<vICMSDeson>" + list7[0].vICMSDeson.ToString("0.00").Replace(",", ".") + "</vICMSDeson>");
                                            builder.Append("<motDesICMS>" + list7[0].motDesICMS + "</motDesICMS>");
                                        }
                                        builder.Append("</ICMS40>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if (list7[0].cst == "51")
                                    {
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMS51>");
                                        builder.Append("<orig>" + list7[0].orig + "</orig>");
                                        builder.Append("<CST>" + list7[0].cst.ToString() + "</CST>");
                                        builder.Append("<modBC>" + list7[0].modBC.ToString() + "</modBC>");
                                        builder.Append("<pRedBC>" + list7[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                        builder.Append("<vBC>" + ((list7[0].vBC.ToString() != string.Empty) ? list7[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                        builder.Append("<pICMS>" + list7[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                        builder.Append("<vICMSOp>" + list7[0].vICMSOp.ToString("0.00").Replace(",", ".") + "</vICMSOp>");
                                        builder.Append("<pDif>" + list7[0].pDif.ToString("0.00").Replace(",", ".") + "</pDif>");
                                        builder.Append("<vICMSDif>" + list7[0].vICMSDif.ToString("0.00").Replace(",", ".") + "</vICMSDif>");
                                        builder.Append("<vICMS>" + list7[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        if (list7[0].vFCPUFDest > 0.0)
                                        {
                                            builder.Append("<vBCFCP>" + list7[0].vBCUFDest.ToString("0.00").Replace(",", ".") + "</vBCFCP>");
                                            builder.Append("<pFCP>" + list7[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCP>");
                                            builder.Append("<vFCP>" + list7[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCP>");
                                        }
                                        builder.Append("</ICMS51>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if (list7[0].cst == "60")
                                    {
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMS60>");
                                        builder.Append("<orig>" + list7[0].orig + "</orig>");
                                        builder.Append("<CST>" + list7[0].cst.ToString() + "</CST>");
                                        builder.Append("<vBCSTRet>" + list7[0].vBCSTRet.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                        builder.Append("<pST>" + list7[0].pST.ToString("0.00").Replace(",", ".") + "</pST>");
                                        builder.Append("<vICMSSubstituto>" + list7[0].vICMSSubstituto.ToString("0.00").Replace(",", ".") + "</vICMSSubstituto>");
                                        builder.Append("<vICMSSTRet>" + list7[0].vICMSSTRet.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                        if (list7[0].vlr_fcp_ant_st > 0.0)
                                        {
                                            builder.Append("<vBCFCPSTRet>" + list7[0].base_fcp_ant_st.ToString("0.00").Replace(",", ".") + "</vBCFCPSTRet>");
                                            builder.Append("<pFCPSTRet>" + list7[0].perc_fcp_ant_st.ToString("0.00").Replace(",", ".") + "</pFCPSTRet>");
                                            builder.Append("<vFCPSTRet>" + list7[0].vlr_fcp_ant_st.ToString("0.00").Replace(",", ".") + "</vFCPSTRet>");
                                        }
                                        builder.Append("</ICMS60>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if (list7[0].cst == "70")
                                    {
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMS70>");
                                        builder.Append("<orig>" + list7[0].orig + "</orig>");
                                        builder.Append("<CST>" + list7[0].cst.ToString() + "</CST>");
                                        builder.Append("<modBC>" + list7[0].modBC.ToString() + "</modBC>");
                                        builder.Append("<pRedBC>" + list7[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                        builder.Append("<vBC>" + ((list7[0].vBC.ToString() != string.Empty) ? list7[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                        builder.Append("<pICMS>" + list7[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                        builder.Append("<vICMS>" + list7[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        if (list7[0].vFCPUFDest > 0.0)
                                        {
                                            builder.Append("<vBCFCP>" + list7[0].vBCUFDest.ToString("0.00").Replace(",", ".") + "</vBCFCP>");
                                            builder.Append("<pFCP>" + list7[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCP>");
                                            builder.Append("<vFCP>" + list7[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCP>");
                                        }
                                        builder.Append("<modBCST>" + list7[0].modBCST.ToString() + "</modBCST>");
                                        builder.Append("<pMVAST>" + list7[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                        builder.Append("<pRedBCST>" + list7[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                        builder.Append("<vBCST>" + list7[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                        builder.Append("<pICMSST>" + list7[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                        builder.Append("<vICMSST>" + list7[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                        if (list7[0].vlr_fcp_st > 0.0)
                                        {
                                            builder.Append("<vBCFCPST>" + list7[0].base_fcp_st.ToString("0.00").Replace(",", ".") + "</vBCFCPST>");
                                            builder.Append("<pFCPST>" + list7[0].perc_fcp_st.ToString("0.00").Replace(",", ".") + "</pFCPST>");
                                            builder.Append("<vFCPST>" + list7[0].vlr_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                                        }
                                        builder.Append("</ICMS70>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if (list7[0].cst == "Part")
                                    {
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMSPart>");
                                        builder.Append("<orig>" + list7[0].orig + "</orig>");
                                        builder.Append("<CST>" + list7[0].cst.ToString() + "</CST>");
                                        builder.Append("<modBC>" + list7[0].modBC.ToString() + "</modBC>");
                                        builder.Append("<vBC>" + ((list7[0].vBC.ToString() != string.Empty) ? list7[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                        builder.Append("<pRedBC>" + list7[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                        builder.Append("<pICMS>" + list7[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                        builder.Append("<vICMS>" + list7[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        builder.Append("<modBCST>" + list7[0].modBCST.ToString() + "</modBCST>");
                                        builder.Append("<pMVAST>" + list7[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                        builder.Append("<pRedBCST>" + list7[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                        builder.Append("<vBCST>" + list7[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                        builder.Append("<pICMSST>" + list7[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                        builder.Append("<vICMSST>" + list7[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                        // FCP-ST inside ICMSPart is written only for issuers in
                                        // PR.
                                        if ((header2.uf_emitente == "PR") && (list7[0].vlr_fcp_st > 0.0))
                                        {
                                            builder.Append("<vBCFCPST>" + list7[0].base_fcp_st.ToString("0.00").Replace(",", ".") + "</vBCFCPST>");
                                            builder.Append("<pFCPST>" + list7[0].perc_fcp_st.ToString("0.00").Replace(",", ".") + "</pFCPST>");
                                            builder.Append("<vFCPST>" + list7[0].vlr_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                                        }
                                        builder.Append("<pBCOp>" + list7[0].pBCOp.ToString("0.00").Replace(",", ".") + "</pBCOp>");
                                        builder.Append("<UFST>" + list7[0].UFST.ToString() + "</UFST>");
                                        builder.Append("</ICMSPart>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if (list7[0].cst == "ST")
                                    {
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMSST>");
                                        builder.Append("<orig>" + list7[0].orig + "</orig>");
                                        builder.Append("<CST>" + list7[0].cst.ToString() + "</CST>");
                                        builder.Append("<vBCSTRet>" + list7[0].vBCSTRet.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                        builder.Append("<vICMSSTRet>" + list7[0].vICMSSTRet.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                        builder.Append("<vBCSTDest>" + list7[0].vBCSTDest.ToString("0.00").Replace(",", ".") + "</vBCSTDest>");
                                        builder.Append("<vICMSSTDest>" + list7[0].vICMSSTDest.ToString("0.00").Replace(",", ".") + "</vICMSSTDest>");
                                        builder.Append("</ICMSST>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if (list7[0].cst == "101")
                                    {
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMSSN101>");
                                        builder.Append("<orig>" + list7[0].orig + "</orig>");
                                        // Simples Nacional codes go in CSOSN. The value is taken
                                        // from the same cst field.
                                        builder.Append("<CSOSN>" + list7[0].cst + "</CSOSN>");
                                        builder.Append("<pCredSN>" + list7[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                        builder.Append("<vCredICMSSN>" + list7[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                        builder.Append("</ICMSSN101>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if (((list7[0].cst == "102") || (list7[0].cst == "103")) || ((list7[0].cst == "300") || (list7[0].cst == "400")))
                                    {
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMSSN102>");
                                        builder.Append("<orig>" + list7[0].orig + "</orig>");
                                        builder.Append("<CSOSN>" + list7[0].cst + "</CSOSN>");
                                        builder.Append("</ICMSSN102>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if (list7[0].cst == "201")
                                    {
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMSSN201>");
                                        builder.Append("<orig>" + list7[0].orig + "</orig>");
                                        builder.Append("<CSOSN>" + list7[0].cst + "</CSOSN>");
                                        builder.Append("<modBCST>" + list7[0].modBCST + "</modBCST>");
                                        if (list7[0].pMVAST > 0.0)
                                        {
                                            builder.Append("<pMVAST>" + list7[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                        }
                                        if (list7[0].pRedBCST > 0.0)
                                        {
                                            builder.Append("<pRedBCST>" + list7[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                        }
                                        builder.Append("<vBCST>" + list7[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                        builder.Append("<pICMSST>" + list7[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                        builder.Append("<vICMSST>" + list7[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                        if (list7[0].vlr_fcp_st > 0.0)
                                        {
                                            builder.Append("<vBCFCPST>" + list7[0].base_fcp_st.ToString("0.00").Replace(",", ".") + "</vBCFCPST>");
                                            builder.Append("<pFCPST>" + list7[0].perc_fcp_st.ToString("0.00").Replace(",", ".") + "</pFCPST>");
                                            builder.Append("<vFCPST>" + list7[0].vlr_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                                        }
                                        builder.Append("<pCredSN>" + list7[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                        builder.Append("<vCredICMSSN>" + list7[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                        builder.Append("</ICMSSN201>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if ((list7[0].cst == "202") || (list7[0].cst == "203"))
                                    {
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMSSN202>");
                                        builder.Append("<orig>" + list7[0].orig + "</orig>");
                                        builder.Append("<CSOSN>" + list7[0].cst + "</CSOSN>");
                                        builder.Append("<modBCST>" + list7[0].modBCST + "</modBCST>");
                                        if (list7[0].pMVAST > 0.0)
                                        {
                                            builder.Append("<pMVAST>" + list7[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                        }
                                        if (list7[0].pRedBCST > 0.0)
                                        {
                                            builder.Append("<pRedBCST>" + list7[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                        }
                                        builder.Append("<vBCST>" + list7[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                        builder.Append("<pICMSST>" + list7[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                        builder.Append("<vICMSST>" + list7[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                        if (list7[0].vlr_fcp_st > 0.0)
                                        {
                                            builder.Append("<vBCFCPST>" + list7[0].base_fcp_st.ToString("0.00").Replace(",", ".") + "</vBCFCPST>");
                                            builder.Append("<pFCPST>" + list7[0].perc_fcp_st.ToString("0.00").Replace(",", ".") + "</pFCPST>");
                                            builder.Append("<vFCPST>" + list7[0].vlr_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                                        }
                                        builder.Append("</ICMSSN202>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if (list7[0].cst == "500")
                                    {
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMSSN500>");
                                        builder.Append("<orig>" + list7[0].orig + "</orig>");
                                        builder.Append("<CSOSN>" + list7[0].cst + "</CSOSN>");
                                        builder.Append("<vBCSTRet>" + list7[0].vBCSTRet.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                        builder.Append("<pST>" + list7[0].pST.ToString("0.00").Replace(",", ".") + "</pST>");
                                        builder.Append("<vICMSSubstituto>" + list7[0].vICMSSubstituto.ToString("0.00").Replace(",", ".") + "</vICMSSubstituto>");
                                        builder.Append("<vICMSSTRet>" + list7[0].vICMSSTRet.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                        if (list7[0].vlr_fcp_ant_st > 0.0)
                                        {
                                            builder.Append("<vBCFCPSTRet>" + list7[0].base_fcp_ant_st.ToString("0.00").Replace(",", ".") + "</vBCFCPSTRet>");
                                            builder.Append("<pFCPSTRet>" + list7[0].perc_fcp_ant_st.ToString("0.00").Replace(",", ".") + "</pFCPSTRet>");
                                            builder.Append("<vFCPSTRet>" + list7[0].vlr_fcp_ant_st.ToString("0.00").Replace(",", ".") + "</vFCPSTRet>");
                                        }
                                        builder.Append("</ICMSSN500>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if (list7[0].cst == "900")
                                    {
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMSSN900>");
                                        builder.Append("<orig>" + list7[0].orig + "</orig>");
                                        builder.Append("<CSOSN>" + list7[0].cst + "</CSOSN>");
                                        builder.Append("<modBC>" + list7[0].modBC.ToString() + "</modBC>");
                                        builder.Append("<vBC>" + list7[0].vBC.ToString("0.00").Replace(",", ".") + "</vBC>");
                                        if (list7[0].pRedBC > 0.0)
                                        {
                                            builder.Append("<pRedBC>" + list7[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                        }
                                        builder.Append("<pICMS>" + list7[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                        builder.Append("<vICMS>" + list7[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        builder.Append("<modBCST>" + list7[0].modBCST.ToString() + "</modBCST>");
                                        if (list7[0].pMVAST > 0.0)
                                        {
                                            builder.Append("<pMVAST>" + list7[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                        }
                                        if (list7[0].pRedBCST > 0.0)
                                        {
                                            builder.Append("<pRedBCST>" + list7[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                        }
                                        builder.Append("<vBCST>" + list7[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                        builder.Append("<pICMSST>" + list7[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                        builder.Append("<vICMSST>" + list7[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                        if (list7[0].vlr_fcp_st > 0.0)
                                        {
                                            builder.Append("<vBCFCPST>" + list7[0].base_fcp_st.ToString("0.00").Replace(",", ".") + "</vBCFCPST>");
                                            builder.Append("<pFCPST>" + list7[0].perc_fcp_st.ToString("0.00").Replace(",", ".") + "</pFCPST>");
                                            builder.Append("<vFCPST>" + list7[0].vlr_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                                        }
                                        builder.Append("<pCredSN>" + list7[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                        builder.Append("<vCredICMSSN>" + list7[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                        builder.Append("</ICMSSN900>");
                                        builder.Append("</ICMS>");
                                    }
                                    else if ((list7[0].cst == "99") || (list7[0].cst == "90"))
                                    {
                                        builder.Append("<ICMS>");
                                        builder.Append("<ICMS90>");
                                        builder.Append("<orig>" + list7[0].orig + "</orig>");
                                        builder.Append("<CST>" + list7[0].cst + "</CST>");
                                        builder.Append("<modBC>" + list7[0].modBC + "</modBC>");
                                        builder.Append("<vBC>" + ((list7[0].vBC.ToString() != string.Empty) ? list7[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                        builder.Append("<pICMS>" + list7[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                        builder.Append("<vICMS>" + list7[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        if (list7[0].vFCPUFDest > 0.0)
                                        {
                                            builder.Append("<vBCFCP>" + list7[0].vBCUFDest.ToString("0.00").Replace(",", ".") + "</vBCFCP>");
                                            builder.Append("<pFCP>" + list7[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCP>");
                                            builder.Append("<vFCP>" + list7[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCP>");
                                        }
                                        builder.Append("</ICMS90>");
                                        builder.Append("</ICMS>");
                                    }
                                }
                                // IPI is written only for companies flagged as industry. Codes 00,
                                // 49, 50 and 99 use IPITrib, and every other code uses IPINT. The
                                // base, rate and value must all have values.
                                if (empresa.industria.ToUpper() == "S")
                                {
                                    GNFE_NF_Ipi ipi1 = new GNFE_NF_Ipi {
                                        cod_empresa = header2.cod_empresa,
                                        numr_nf = int.Parse(header2.numr_nf.ToString()),
                                        numr_serie = header2.numr_serie,
                                        item = list6[num16].item
                                    };
                                    List<GNFE_NF_Ipi> list10 = GNFE_NF_IpiFacade.Instance.ListGNFE_NF_Ipi(ipi1);
                                    if (list10.Count > 0)
                                    {
                                        if (((list10[0].cst == "00") || (list10[0].cst == "49")) || ((list10[0].cst == "50") || (list10[0].cst == "99")))
                                        {
                                            builder.Append("<IPI>");
                                            builder.Append("<cEnq>" + list10[0].cenq + "</cEnq>");
                                            builder.Append("<IPITrib>");
                                            builder.Append("<CST>" + list10[0].cst + "</CST>");
                                            builder.Append("<vBC>" + list10[0].base_ipi.Value.ToString("0.00").Replace(",", ".") + "</vBC>");
                                            builder.Append("<pIPI>" + list10[0].percentual_ipi.Value.ToString("0.00").Replace(",", ".") + "</pIPI>");
                                            builder.Append("<vIPI>" + list10[0].vlr_ipi.Value.ToString("0.00").Replace(",", ".") + "</vIPI>");
                                            builder.Append("</IPITrib>");
                                            builder.Append("</IPI>");
                                        }
                                        else
                                        {
                                            builder.Append("<IPI>");
                                            builder.Append("<cEnq>" + list10[0].cenq + "</cEnq>");
                                            builder.Append("<IPINT>");
                                            builder.Append("<CST>" + list10[0].cst + "</CST>");
                                            builder.Append("</IPINT>");
                                            builder.Append("</IPI>");
                                        }
                                    }
                                }
                                // The import tax group is written for CFOPs starting with "3" or
                                // "7".
                                if ((list6[num16].cod_cfop.Substring(0, 1) == "3") || (list6[num16].cod_cfop.Substring(0, 1) == "7"))
                                {
                                    builder.Append("<II>");
                                    builder.Append("<vBC>" + list6[num16].vlr_bc_II.ToString("0.00").Replace(",", ".") + "</vBC>");
                                    builder.Append("<vDespAdu>" + list6[num16].vlr_desp_aduan.ToString("0.00").Replace(",", ".") + "</vDespAdu>");
                                    builder.Append("<vII>" + list6[num16].vlr_ii.ToString("0.00").Replace(",", ".") + "</vII>");
                                    builder.Append("<vIOF>" + list6[num16].vlr_iof.ToString("0.00").Replace(",", ".") + "</vIOF>");
                                    builder.Append("</II>");
                                }
                                GNFE_NF_Pis pis1 = new GNFE_NF_Pis {
                                    cod_empresa = header2.cod_empresa,
                                    numr_nf = int.Parse(header2.numr_nf.ToString()),
                                    item = list6[num16].item,
                                    numr_serie = header2.numr_serie
                                };
                                // The PIS record is read with [0], so a line with no PIS record
                                // throws. Unlisted CSTs leave an empty PIS element.
                                List<GNFE_NF_Pis> list11 = GNFE_NF_PisFacade.Instance.ListGNFE_NF_Pis(pis1);
                                builder.Append("<PIS>");
                                if ((list11[0].cst == "01") || (list11[0].cst == "02"))
                                {
                                    builder.Append("<PISAliq>");
                                    builder.Append("<CST>" + list11[0].cst + "</CST>");
                                    // The ToString/double.Parse round trip formats through the
                                    // current culture, so it relies on the same culture for both
                                    // writing and parsing.
                                    builder.Append("<vBC>" + ((list11[0].base_pis.ToString() != string.Empty) ? double.Parse(list11[0].base_pis.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    builder.Append("<pPIS>" + double.Parse(list11[0].percentual_pis.ToString()).ToString("0.00").Replace(",", ".") + "</pPIS>");
                                    builder.Append("<vPIS>" + double.Parse(list11[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                    builder.Append("</PISAliq>");
                                }
                                else if (list11[0].cst == "03")
                                {
                                    builder.Append("<PISQtde>");
                                    builder.Append("<CST>" + list11[0].cst + "</CST>");
                                    builder.Append("<qBCProd>" + list6[num16].qtde.ToString("0.0000").Replace(",", ".") + "</qBCProd>");
                                    string str7 = list11[0].vAliqProd.ToString();
                                    builder.Append("<vAliqProd>" + double.Parse(str7).ToString("0.0000").Replace(",", ".") + "</vAliqProd>");
                                    str7 = list11[0].vlr_pis.ToString();
                                    builder.Append("<vPIS>" + double.Parse(str7).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                    builder.Append("</PISQtde>");
                                }
                                else if ((((list11[0].cst == "04") || (list11[0].cst == "06")) || ((list11[0].cst == "07") || (list11[0].cst == "08"))) || (list11[0].cst == "09"))
                                {
                                    builder.Append("<PISNT>");
                                    builder.Append("<CST>" + list11[0].cst + "</CST>");
                                    builder.Append("</PISNT>");
                                }
                                else if (list11[0].cst == "99")
                                {
                                    // PIS CST 99 is always sent with a zero base, rate and value,
                                    // whatever is stored.
                                    builder.Append("<PISOutr>");
                                    builder.Append("<CST>99</CST>");
                                    builder.Append("<vBC>0.00</vBC>");
                                    builder.Append("<pPIS>0.00</pPIS>");
                                    builder.Append("<vPIS>0.00</vPIS>");
                                    builder.Append("</PISOutr>");
                                }
                                else if (((list11[0].cst == "71") || (list11[0].cst == "49")) || (list11[0].cst == "50"))
                                {
                                    builder.Append("<PISOutr>");
                                    builder.Append("<CST>" + list11[0].cst + "</CST>");
                                    builder.Append("<vBC>" + ((list11[0].base_pis.ToString() != string.Empty) ? double.Parse(list11[0].base_pis.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    builder.Append("<pPIS>" + double.Parse(list11[0].percentual_pis.ToString()).ToString("0.00").Replace(",", ".") + "</pPIS>");
                                    builder.Append("<vPIS>" + double.Parse(list11[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                    builder.Append("</PISOutr>");
                                }
                                builder.Append("</PIS>");
                                GNFE_NF_Cofins cofins1 = new GNFE_NF_Cofins {
                                    cod_empresa = header2.cod_empresa,
                                    numr_nf = int.Parse(header2.numr_nf.ToString()),
                                    item = list6[num16].item,
                                    numr_serie = header2.numr_serie
                                };
                                List<GNFE_NF_Cofins> list12 = GNFE_NF_CofinsFacade.Instance.ListGNFE_NF_Cofins(cofins1);
                                builder.Append("<COFINS>");
                                if ((list12[0].cst == "01") || (list12[0].cst == "02"))
                                {
                                    builder.Append("<COFINSAliq>");
                                    builder.Append("<CST>" + list12[0].cst + "</CST>");
                                    builder.Append("<vBC>" + ((list12[0].base_cofins.ToString() != string.Empty) ? list12[0].base_cofins.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    builder.Append("<pCOFINS>" + list12[0].percentual_cofins.ToString("0.00").Replace(",", ".") + "</pCOFINS>");
                                    builder.Append("<vCOFINS>" + list12[0].vlr_cofins.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                    builder.Append("</COFINSAliq>");
                                }
                                else if (list12[0].cst == "03")
                                {
                                    builder.Append("<COFINSQtde>");
                                    builder.Append("<CST>" + list12[0].cst + "</CST>");
                                    builder.Append("<qBCProd>" + list6[num16].qtde.ToString("0.0000").Replace(",", ".") + "</qBCProd>");
                                    string str2 = list12[0].vAliqProd.ToString();
                                    builder.Append("<vAliqProd>" + double.Parse(str2).ToString("0.0000").Replace(",", ".") + "</vAliqProd>");
                                    str2 = list12[0].vlr_cofins.ToString();
                                    builder.Append("<vCOFINS>" + double.Parse(str2).ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                    builder.Append("</COFINSQtde>");
                                }
                                else if ((((list12[0].cst == "04") || (list12[0].cst == "06")) || ((list12[0].cst == "07") || (list12[0].cst == "08"))) || (list12[0].cst == "09"))
                                {
                                    builder.Append("<COFINSNT>");
                                    builder.Append("<CST>" + list12[0].cst + "</CST>");
                                    builder.Append("</COFINSNT>");
                                }
                                else if (list12[0].cst == "99")
                                {
                                    // COFINS CST 99 is sent in the quantity form with zeros,
                                    // whatever is stored.
                                    builder.Append("<COFINSOutr>");
                                    builder.Append("<CST>99</CST>");
                                    builder.Append("<qBCProd>0.0000</qBCProd>");
                                    builder.Append("<vAliqProd>0.0000</vAliqProd>");
                                    builder.Append("<vCOFINS>0.00</vCOFINS>");
                                    builder.Append("</COFINSOutr>");
                                }
                                else if (((list12[0].cst == "71") || (list12[0].cst == "49")) || (list12[0].cst == "50"))
                                {
                                    builder.Append("<COFINSOutr>");
                                    builder.Append("<CST>" + list12[0].cst + "</CST>");
                                    builder.Append("<vBC>" + ((list12[0].base_cofins.ToString() != string.Empty) ? list12[0].base_cofins.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    builder.Append("<pCOFINS>" + list12[0].percentual_cofins.ToString("0.00").Replace(",", ".") + "</pCOFINS>");
                                    builder.Append("<vCOFINS>" + list12[0].vlr_cofins.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                    builder.Append("</COFINSOutr>");
                                }
                                builder.Append("</COFINS>");
                                // Any service line sets flag3, which later adds the ISSQNtot group
                                // to the totals.
                                if ((list6[num16].item_servico != null) && (list6[num16].item_servico.ToString().ToUpper() == "S"))
                                {
                                    flag3 = true;
                                    builder.Append("<ISSQN>");
                                    builder.Append("<vBC>" + list6[num16].vBaseISSQN.ToString("0.00").Replace(",", ".") + "</vBC>");
                                    builder.Append("<vAliq>" + list6[num16].vAliqISSQN.ToString("0.00").Replace(",", ".") + "</vAliq>");
                                    builder.Append("<vISSQN>" + list6[num16].vISSQN.ToString("0.00").Replace(",", ".") + "</vISSQN>");
                                    builder.Append("<cMunFG>" + list6[num16].cMunFG + "</cMunFG>");
                                    builder.Append("<cListServ>" + list6[num16].cListServ + "</cListServ>");
                                    builder.Append("<cSitTrib>" + list6[num16].cSitTributISSQN + "</cSitTrib>");
                                    builder.Append("</ISSQN>");
                                }
                                // The ICMSUFDest (DIFAL) group is written only for a final
                                // consumer in another UF with indIEDest 9 and an interstate CFOP
                                // (starting with 6 or 2), from the line's ICMS record when it has
                                // one. The totals check the same condition.
                                if ((header2.consumidor_final.ToUpper().Equals("S") && (header2.uf_destinatario != header2.uf_emitente)) && (header2.indIEDest == "9"))
                                {
                                    if ((list7.Count > 0) && ((list6[num16].cod_cfop.Substring(0, 1).ToString() == "6") || (list6[num16].cod_cfop.Substring(0, 1).ToString() == "2")))
                                    {
                                        builder.Append("<ICMSUFDest>");
                                        builder.Append("<vBCUFDest>" + list7[0].vBCUFDest.ToString("0.00").Replace(",", ".") + "</vBCUFDest>");
                                        builder.Append("<pFCPUFDest>" + list7[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCPUFDest>");
                                        builder.Append("<pICMSUFDest>" + list7[0].pICMSUFDest.ToString("0.00").Replace(",", ".") + "</pICMSUFDest>");
                                        builder.Append("<pICMSInter>" + list7[0].pICMSInter.ToString("0.00").Replace(",", ".") + "</pICMSInter>");
                                        builder.Append("<pICMSInterPart>" + list7[0].pICMSInterPart.ToString("0.00").Replace(",", ".") + "</pICMSInterPart>");
                                        builder.Append("<vFCPUFDest>" + list7[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCPUFDest>");
                                        builder.Append("<vICMSUFDest>" + list7[0].vICMSUFDest.ToString("0.00").Replace(",", ".") + "</vICMSUFDest>");
                                        builder.Append("<vICMSUFRemet>" + list7[0].vICMSUFRemet.ToString("0.00").Replace(",", ".") + "</vICMSUFRemet>");
                                        builder.Append("</ICMSUFDest>");
                                    }
                                }
                                if (list9.Count > 0)
                                {
                                    NotaFiscalItem item2 = list9[0];
                                    // The IBSCBS group and the accumulation into the totals happen
                                    // only when the item has IBS/CBS data. Items without it add
                                    // nothing.
                                    if (this.TemDadosReformaIBSCBS(item2))
                                    {
                                        builder.Append("<IBSCBS>");
                                        if (!string.IsNullOrWhiteSpace(item2.cst_ibscbs))
                                        {
                                            builder.Append("<CST>" + item2.cst_ibscbs + "</CST>");
                                        }
                                        if (!string.IsNullOrWhiteSpace(item2.cclasstrib_ibscbs))
                                        {
                                            builder.Append("<cClassTrib>" + item2.cclasstrib_ibscbs + "</cClassTrib>");
                                        }
                                        // gIBSCBS is opened only when at least one IBS/CBS amount
                                        // or rate is positive, or the donation flag is "1".
                                        // Otherwise IBSCBS holds only CST and cClassTrib.
                                        if (((((item2.base_ibscbs != null) && (item2.base_ibscbs.Value > 0.0)) || ((item2.vlr_total_ibs != null) && (item2.vlr_total_ibs.Value > 0.0))) || (((item2.vlr_total_cbs != null) && (item2.vlr_total_cbs.Value > 0.0)) || ((item2.perc_ibs_uf != null) && (item2.perc_ibs_uf.Value > 0.0)))) || ((((item2.vlr_ibs_uf != null) && (item2.vlr_ibs_uf.Value > 0.0)) || ((item2.perc_ibs_munic != null) && (item2.perc_ibs_munic.Value > 0.0))) || (((item2.vlr_ibs_munic != null) && (item2.vlr_ibs_munic.Value > 0.0)) || ((item2.perc_cbs != null) && (item2.perc_cbs.Value > 0.0)))) || (((item2.vlr_cbs != null) && (item2.vlr_cbs.Value > 0.0)) || string.Equals(item2.ind_doacao_ibscbs, "1")))
                                        {
                                            builder.Append("<gIBSCBS>");
                                            if (item2.base_ibscbs.GetValueOrDefault() > 0.0)
                                            {
                                                builder.Append("<vBC>" + this.F2(item2.base_ibscbs) + "</vBC>");
                                            }
                                            // gIBSUF is written when any UF rate, value, deferral,
                                            // refund, reduction or effective rate is positive.
                                            // Each child element appears only when its own value
                                            // is positive.
                                            if (((((item2.perc_ibs_uf != null) && (item2.perc_ibs_uf.Value > 0.0)) || ((item2.vlr_ibs_uf != null) && (item2.vlr_ibs_uf.Value > 0.0))) || (((item2.perc_diferimento_uf != null) && (item2.perc_diferimento_uf.Value > 0.0)) || ((item2.vlr_diferimento_uf != null) && (item2.vlr_diferimento_uf.Value > 0.0)))) || ((((item2.vlr_devolvido_uf != null) && (item2.vlr_devolvido_uf.Value > 0.0)) || ((item2.perc_reducao_uf != null) && (item2.perc_reducao_uf.Value > 0.0))) || ((item2.perc_efetivo_uf != null) && (item2.perc_efetivo_uf.Value > 0.0))))
                                            {
                                                builder.Append("<gIBSUF>");
                                                if (item2.perc_ibs_uf.GetValueOrDefault() > 0.0)
                                                {
                                                    builder.Append("<pIBSUF>" + this.F2(item2.perc_ibs_uf) + "</pIBSUF>");
                                                }
                                                if (((item2.perc_diferimento_uf != null) && (item2.perc_diferimento_uf.Value > 0.0)) || ((item2.vlr_diferimento_uf != null) && (item2.vlr_diferimento_uf.Value > 0.0)))
                                                {
                                                    builder.Append("<gDif>");
                                                    if (item2.perc_diferimento_uf.GetValueOrDefault() > 0.0)
                                                    {
                                                        builder.Append("<pDif>" + this.F2(item2.perc_diferimento_uf) + "</pDif>");
                                                    }
                                                    if (item2.vlr_diferimento_uf.GetValueOrDefault() > 0.0)
                                                    {
                                                        builder.Append("<vDif>" + this.F2(item2.vlr_diferimento_uf) + "</vDif>");
                                                    }
                                                    builder.Append("</gDif>");
                                                }
                                                if (item2.vlr_devolvido_uf.GetValueOrDefault() > 0.0)
                                                {
                                                    builder.Append("<gDevTrib>");
                                                    builder.Append("<vDevTrib>" + this.F2(item2.vlr_devolvido_uf) + "</vDevTrib>");
                                                    builder.Append("</gDevTrib>");
                                                }
                                                // gRed is written when either the reduction rate or
                                                // the effective rate is positive.
                                                if (!((item2.perc_reducao_uf.GetValueOrDefault() <= 0.0) && (item2.perc_efetivo_uf.GetValueOrDefault() <= 0.0)))
                                                {
                                                    builder.Append("<gRed>");
                                                    if (item2.perc_reducao_uf.GetValueOrDefault() > 0.0)
                                                    {
                                                        builder.Append("<pRedAliq>" + this.F2(item2.perc_reducao_uf) + "</pRedAliq>");
                                                    }
                                                    if (item2.perc_efetivo_uf.GetValueOrDefault() > 0.0)
                                                    {
                                                        builder.Append("<pAliqEfet>" + this.F2(item2.perc_efetivo_uf) + "</pAliqEfet>");
                                                    }
                                                    builder.Append("</gRed>");
                                                }
                                                if (item2.vlr_ibs_uf.GetValueOrDefault() > 0.0)
                                                {
                                                    builder.Append("<vIBSUF>" + this.F2(item2.vlr_ibs_uf) + "</vIBSUF>");
                                                }
                                                builder.Append("</gIBSUF>");
                                            }
                                            if (((((item2.perc_ibs_munic != null) && (item2.perc_ibs_munic.Value > 0.0)) || ((item2.vlr_ibs_munic != null) && (item2.vlr_ibs_munic.Value > 0.0))) || (((item2.perc_diferimento_munic != null) && (item2.perc_diferimento_munic.Value > 0.0)) || ((item2.vlr_diferimento_munic != null) && (item2.vlr_diferimento_munic.Value > 0.0)))) || ((((item2.vlr_devolvido_munic != null) && (item2.vlr_devolvido_munic.Value > 0.0)) || ((item2.perc_reducao_munic != null) && (item2.perc_reducao_munic.Value > 0.0))) || ((item2.perc_efetivo_munic != null) && (item2.perc_efetivo_munic.Value > 0.0))))
                                            {
                                                builder.Append("<gIBSMun>");
                                                if (item2.perc_ibs_munic.GetValueOrDefault() > 0.0)
                                                {
                                                    builder.Append("<pIBSMun>" + this.F2(item2.perc_ibs_munic) + "</pIBSMun>");
                                                }
                                                if (((item2.perc_diferimento_munic != null) && (item2.perc_diferimento_munic.Value > 0.0)) || ((item2.vlr_diferimento_munic != null) && (item2.vlr_diferimento_munic.Value > 0.0)))
                                                {
                                                    builder.Append("<gDif>");
                                                    if (item2.perc_diferimento_munic.GetValueOrDefault() > 0.0)
                                                    {
                                                        builder.Append("<pDif>" + this.F2(item2.perc_diferimento_munic) + "</pDif>");
                                                    }
                                                    if (item2.vlr_diferimento_munic.GetValueOrDefault() > 0.0)
                                                    {
                                                        builder.Append("<vDif>" + this.F2(item2.vlr_diferimento_munic) + "</vDif>");
                                                    }
                                                    builder.Append("</gDif>");
                                                }
                                                if (item2.vlr_devolvido_munic.GetValueOrDefault() > 0.0)
                                                {
                                                    builder.Append("<gDevTrib>");
                                                    builder.Append("<vDevTrib>" + this.F2(item2.vlr_devolvido_munic) + "</vDevTrib>");
                                                    builder.Append("</gDevTrib>");
                                                }
                                                if (!((item2.perc_reducao_munic.GetValueOrDefault() <= 0.0) && (item2.perc_efetivo_munic.GetValueOrDefault() <= 0.0)))
                                                {
                                                    builder.Append("<gRed>");
                                                    if (item2.perc_reducao_munic.GetValueOrDefault() > 0.0)
                                                    {
                                                        builder.Append("<pRedAliq>" + this.F2(item2.perc_reducao_munic) + "</pRedAliq>");
                                                    }
                                                    if (item2.perc_efetivo_munic.GetValueOrDefault() > 0.0)
                                                    {
                                                        builder.Append("<pAliqEfet>" + this.F2(item2.perc_efetivo_munic) + "</pAliqEfet>");
                                                    }
                                                    builder.Append("</gRed>");
                                                }
                                                if (item2.vlr_ibs_munic.GetValueOrDefault() > 0.0)
                                                {
                                                    builder.Append("<vIBSMun>" + this.F2(item2.vlr_ibs_munic) + "</vIBSMun>");
                                                }
                                                builder.Append("</gIBSMun>");
                                            }
                                            // When no total IBS is stored, vIBS is the sum of its
                                            // UF and municipal parts. For example, 1.20 + 0.30
                                            // gives 1.50.
                                            double num31 = item2.vlr_total_ibs.GetValueOrDefault();
                                            if (num31 <= 0.0)
                                            {
                                                num31 = item2.vlr_ibs_uf.GetValueOrDefault() + item2.vlr_ibs_munic.GetValueOrDefault();
                                            }
                                            if (num31 > 0.0)
                                            {
                                                builder.Append("<vIBS>" + num31.ToString("0.00").Replace(",", ".") + "</vIBS>");
                                            }
                                            if (((((item2.perc_cbs != null) && (item2.perc_cbs.Value > 0.0)) || ((item2.vlr_cbs != null) && (item2.vlr_cbs.Value > 0.0))) || (((item2.perc_diferimento_cbs != null) && (item2.perc_diferimento_cbs.Value > 0.0)) || ((item2.vlr_diferimento_cbs != null) && (item2.vlr_diferimento_cbs.Value > 0.0)))) || (((item2.vlr_devolvido_cbs != null) && (item2.vlr_devolvido_cbs.Value > 0.0)) || ((item2.perc_reducao_cbs != null) && (item2.perc_reducao_cbs.Value > 0.0))) || ((item2.perc_efetivo_cbs != null) && (item2.perc_efetivo_cbs.Value > 0.0)))
                                            {
                                                builder.Append("<gCBS>");
                                                if (item2.perc_cbs.GetValueOrDefault() > 0.0)
                                                {
                                                    builder.Append("<pCBS>" + this.F2(item2.perc_cbs) + "</pCBS>");
                                                }
                                                if (((item2.perc_diferimento_cbs != null) && (item2.perc_diferimento_cbs.Value > 0.0)) || ((item2.vlr_diferimento_cbs != null) && (item2.vlr_diferimento_cbs.Value > 0.0)))
                                                {
                                                    builder.Append("<gDif>");
                                                    if (item2.perc_diferimento_cbs.GetValueOrDefault() > 0.0)
                                                    {
                                                        builder.Append("<pDif>" + this.F2(item2.perc_diferimento_cbs) + "</pDif>");
                                                    }
                                                    if (item2.vlr_diferimento_cbs.GetValueOrDefault() > 0.0)
                                                    {
                                                        builder.Append("<vDif>" + this.F2(item2.vlr_diferimento_cbs) + "</vDif>");
                                                    }
                                                    builder.Append("</gDif>");
                                                }
                                                if (item2.vlr_devolvido_cbs.GetValueOrDefault() > 0.0)
                                                {
                                                    builder.Append("<gDevTrib>");
                                                    builder.Append("<vDevTrib>" + this.F2(item2.vlr_devolvido_cbs) + "</vDevTrib>");
                                                    builder.Append("</gDevTrib>");
                                                }
                                                if (!((item2.perc_reducao_cbs.GetValueOrDefault() <= 0.0) && (item2.perc_efetivo_cbs.GetValueOrDefault() <= 0.0)))
                                                {
                                                    builder.Append("<gRed>");
                                                    if (item2.perc_reducao_cbs.GetValueOrDefault() > 0.0)
                                                    {
                                                        builder.Append("<pRedAliq>" + this.F2(item2.perc_reducao_cbs) + "</pRedAliq>");
                                                    }
                                                    if (item2.perc_efetivo_cbs.GetValueOrDefault() > 0.0)
                                                    {
                                                        builder.Append("<pAliqEfet>" + this.F2(item2.perc_efetivo_cbs) + "</pAliqEfet>");
                                                    }
                                                    builder.Append("</gRed>");
                                                }
                                                if (item2.vlr_cbs.GetValueOrDefault() > 0.0)
                                                {
                                                    builder.Append("<vCBS>" + this.F2(item2.vlr_cbs) + "</vCBS>");
                                                }
                                                builder.Append("</gCBS>");
                                            }
                                            builder.Append("</gIBSCBS>");
                                        }
                                        builder.Append("</IBSCBS>");
                                        // The document totals use the same rules as the item. In
                                        // particular, the IBS total gets the same UF + municipal
                                        // fallback, so the summary matches the sum of the items.
                                        num2 += this.D(item2.base_ibscbs);
                                        num3 += this.D(item2.vlr_diferimento_uf);
                                        num4 += this.D(item2.vlr_devolvido_uf);
                                        num5 += this.D(item2.vlr_ibs_uf);
                                        num6 += this.D(item2.vlr_diferimento_munic);
                                        num7 += this.D(item2.vlr_devolvido_munic);
                                        num8 += this.D(item2.vlr_ibs_munic);
                                        decimal num38 = this.D(item2.vlr_total_ibs);
                                        if (num38 <= 0M)
                                        {
                                            num38 = this.D(item2.vlr_ibs_uf) + this.D(item2.vlr_ibs_munic);
                                        }
                                        num9 += num38;
                                        num10 += this.D(item2.vlr_diferimento_cbs);
                                        num11 += this.D(item2.vlr_devolvido_cbs);
                                        num12 += this.D(item2.vlr_cbs);
                                    }
                                }
                                builder.Append("</imposto>");
                                // The returned IPI (impostoDevol) comes after the imposto group
                                // closes, as the layout requires. It uses a fresh read of the same
                                // IPI record.
                                if (empresa.industria.ToUpper() == "S")
                                {
                                    GNFE_NF_Ipi ipi2 = new GNFE_NF_Ipi {
                                        cod_empresa = header2.cod_empresa,
                                        numr_nf = int.Parse(header2.numr_nf.ToString()),
                                        numr_serie = header2.numr_serie,
                                        item = list6[num16].item
                                    };
                                    List<GNFE_NF_Ipi> list13 = GNFE_NF_IpiFacade.Instance.ListGNFE_NF_Ipi(ipi2);
                                    if (list13.Count > 0)
                                    {
                                        this.ImpostoDevolvido(ref builder, list13[0]);
                                    }
                                }
                                // infAdProd is written only when non-empty. It must come after
                                // impostoDevol and before det closes.
                                if (list6[num16].infAdProd != string.Empty)
                                {
                                    builder.Append("<infAdProd>" + TextoXml(list6[num16].infAdProd) + "</infAdProd>");
                                }
                                builder.Append("</det>");
                            }
                            builder.Append("<total>");
                            builder.Append("<ICMSTot>");
                            // ICMS totals come from the stored header, not from summing the items.
                            // The header must already agree with the item values.
                            builder.Append("<vBC>" + ((header2.base_calc_icms.ToString() != string.Empty) ? header2.base_calc_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                            builder.Append("<vICMS>" + ((header2.vlr_icms.ToString() != string.Empty) ? header2.vlr_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vICMS>");
                            builder.Append("<vICMSDeson>" + ((header2.vICMSDeson > 0.0) ? header2.vICMSDeson.ToString("0.00").Replace(",", ".") : "0.00") + "</vICMSDeson>");
                            // The DIFAL totals are written only when the interstate final-consumer
                            // condition holds and at least one line has a CFOP starting with 2 or
                            // 6. In that case vFCP repeats vFCPUFDest.
                            if ((header2.consumidor_final.ToUpper().Equals("S") && (header2.uf_destinatario != header2.uf_emitente) && (header2.indIEDest == "9"))
                                && ((from p in list6
                                    where p.cod_cfop.Substring(0, 1).ToString() == "2"
                                    select p).Count<GNFE_NF_Lines>() > 0 || (from p in list6
                                    where p.cod_cfop.Substring(0, 1).ToString() == "6"
                                    select p).Count<GNFE_NF_Lines>() > 0))
                            {
                                builder.Append("<vFCPUFDest>" + header2.vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCPUFDest>");
                                builder.Append("<vICMSUFDest>" + header2.vICMSUFDest.ToString("0.00").Replace(",", ".") + "</vICMSUFDest>");
                                builder.Append("<vICMSUFRemet>" + header2.vICMSUFRemet.ToString("0.00").Replace(",", ".") + "</vICMSUFRemet>");
                                builder.Append("<vFCP>" + header2.vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCP>");
                            }
                            else
                            {
                                builder.Append("<vFCP>" + ((header2.vFCPUFDest > 0.0) ? header2.vFCPUFDest.ToString("0.00").Replace(",", ".") : "0.00") + "</vFCP>");
                            }
                            builder.Append("<vBCST>" + header2.VBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                            builder.Append("<vST>" + header2.VST.ToString("0.00").Replace(",", ".") + "</vST>");
                            builder.Append("<vFCPST>" + header2.total_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                            builder.Append("<vFCPSTRet>" + header2.total_fcp_ant_st.ToString("0.00").Replace(",", ".") + "</vFCPSTRet>");
                            builder.Append("<vProd>" + header2.tot_produtos.ToString("0.00").Replace(",", ".") + "</vProd>");
                            builder.Append("<vFrete>" + ((header2.tot_frete.ToString() != string.Empty) ? header2.tot_frete.ToString("0.00").Replace(",", ".") : "0.00") + "</vFrete>");
                            builder.Append("<vSeg>" + ((header2.tot_seguro.ToString() != string.Empty) ? header2.tot_seguro.ToString("0.00").Replace(",", ".") : "0.00") + "</vSeg>");
                            builder.Append("<vDesc>" + ((header2.tot_desconto.ToString() != string.Empty) ? header2.tot_desconto.ToString("0.00").Replace(",", ".") : "0.00") + "</vDesc>");
                            builder.Append("<vII>" + header2.VII.ToString("0.00").Replace(",", ".") + "</vII>");
                            builder.Append("<vIPI>" + ((header2.vlr_ipi.ToString() != string.Empty) ? header2.vlr_ipi.ToString("0.00").Replace(",", ".") : "0.00") + "</vIPI>");
                            builder.Append("<vIPIDevol>" + header2.vlr_ipi_devolvido.ToString("0.00").Replace(",", ".") + "</vIPIDevol>");
                            builder.Append("<vPIS>" + ((header2.tot_pis.ToString() != string.Empty) ? header2.tot_pis.ToString("0.00").Replace(",", ".") : "0.00") + "</vPIS>");
                            builder.Append("<vCOFINS>" + ((header2.tot_cofins.ToString() != string.Empty) ? header2.tot_cofins.ToString("0.00").Replace(",", ".") : "0.00") + "</vCOFINS>");
                            builder.Append("<vOutro>" + ((header2.tot_outros.ToString() != string.Empty) ? header2.tot_outros.ToString("0.00").Replace(",", ".") : "0.00") + "</vOutro>");
                            builder.Append("<vNF>" + ((header2.tot_nf.ToString() != string.Empty) ? header2.tot_nf.ToString("0.00").Replace(",", ".") : "0.00") + "</vNF>");
                            if (header2.consumidor_final.ToUpper().Equals("S"))
                            {
                                builder.Append("<vTotTrib>" + ((header2.tot_impostos.ToString() != string.Empty) ? header2.tot_impostos.ToString("0.00").Replace(",", ".") : "0.00") + "</vTotTrib>");
                            }
                            builder.Append("</ICMSTot>");
                            if (flag3)
                            {
                                builder.Append("<ISSQNtot>");
                                builder.Append("<vServ>" + header2.tot_servicos.ToString("0.00").Replace(",", ".") + "</vServ>");
                                builder.Append("<vBC>" + header2.bc_servicos.ToString("0.00").Replace(",", ".") + "</vBC>");
                                builder.Append("<vISS>" + header2.tot_iss.ToString("0.00").Replace(",", ".") + "</vISS>");
                                builder.Append("<vPIS>" + header2.tot_pis_ss.ToString("0.00").Replace(",", ".") + "</vPIS>");
                                builder.Append("<vCOFINS>" + header2.tot_cofins_ss.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                builder.Append("</ISSQNtot>");
                            }
                            // IBSCBSTot is written only when at least one accumulated amount is
                            // positive. The gIBS, gIBSUF, gIBSMun and gCBS subgroups follow the
                            // same rule for their own amounts.
                            bool flag5 = (((num2 > 0M) || (num3 > 0M)) || ((num4 > 0M) || (num5 > 0M))) || (((num6 > 0M) || (num7 > 0M)) || ((num8 > 0M) || (num9 > 0M))) || (((num10 > 0M) || (num11 > 0M)) || (num12 > 0M));
                            if (flag5)
                            {
                                builder.Append("<IBSCBSTot>");
                                if (num2 > 0M)
                                {
                                    builder.Append("<vBCIBSCBS>" + this.F2(num2) + "</vBCIBSCBS>");
                                }
                                bool flag6 = (((num3 > 0M) || (num4 > 0M)) || ((num5 > 0M) || (num6 > 0M))) || (((num7 > 0M) || (num8 > 0M)) || (num9 > 0M));
                                if (flag6)
                                {
                                    builder.Append("<gIBS>");
                                    bool flag7 = (num3 > 0M) || (num4 > 0M) || (num5 > 0M);
                                    if (flag7)
                                    {
                                        builder.Append("<gIBSUF>");
                                        if (num3 > 0M)
                                        {
                                            builder.Append("<vDif>" + this.F2(num3) + "</vDif>");
                                        }
                                        if (num4 > 0M)
                                        {
                                            builder.Append("<vDevTrib>" + this.F2(num4) + "</vDevTrib>");
                                        }
                                        if (num5 > 0M)
                                        {
                                            builder.Append("<vIBSUF>" + this.F2(num5) + "</vIBSUF>");
                                        }
                                        builder.Append("</gIBSUF>");
                                    }
                                    bool flag8 = (num6 > 0M) || (num7 > 0M) || (num8 > 0M);
                                    if (flag8)
                                    {
                                        builder.Append("<gIBSMun>");
                                        if (num6 > 0M)
                                        {
                                            builder.Append("<vDif>" + this.F2(num6) + "</vDif>");
                                        }
                                        if (num7 > 0M)
                                        {
                                            builder.Append("<vDevTrib>" + this.F2(num7) + "</vDevTrib>");
                                        }
                                        if (num8 > 0M)
                                        {
                                            builder.Append("<vIBSMun>" + this.F2(num8) + "</vIBSMun>");
                                        }
                                        builder.Append("</gIBSMun>");
                                    }
                                    if (num9 > 0M)
                                    {
                                        builder.Append("<vIBS>" + this.F2(num9) + "</vIBS>");
                                    }
                                    builder.Append("</gIBS>");
                                }
                                bool flag9 = (num10 > 0M) || (num11 > 0M) || (num12 > 0M);
                                if (flag9)
                                {
                                    builder.Append("<gCBS>");
                                    if (num10 > 0M)
                                    {
                                        builder.Append("<vDif>" + this.F2(num10) + "</vDif>");
                                    }
                                    if (num11 > 0M)
                                    {
                                        builder.Append("<vDevTrib>" + this.F2(num11) + "</vDevTrib>");
                                    }
                                    if (num12 > 0M)
                                    {
                                        builder.Append("<vCBS>" + this.F2(num12) + "</vCBS>");
                                    }
                                    builder.Append("</gCBS>");
                                }
                                builder.Append("</IBSCBSTot>");
                            }
                            builder.Append("</total>");
                            builder.Append("<transp>");
                            // An empty freight mode is written as 9.
                            builder.Append("<modFrete>" + ((header2.tp_frete.ToString() != string.Empty) ? header2.tp_frete.ToString() : "9") + "</modFrete>");
                            // A carrier with both CNPJ and name is always written first. Without
                            // one, mode 0 writes the issuer as carrier, mode 1 writes the
                            // recipient, and mode 2 writes the carrier's CPF or CNPJ.
                            if ((header2.cnpj_transp != string.Empty) && (header2.nome_transp != string.Empty))
                            {
                                builder.Append("<transporta>");
                                builder.Append("<CNPJ>" + header2.cnpj_transp + "</CNPJ>");
                                builder.Append("<xNome>" + TextoXml(header2.nome_transp) + "</xNome>");
                                builder.Append("<IE>" + ((header2.inscr_est_transp != string.Empty) ? header2.inscr_est_transp : "ISENTO") + "</IE>");
                                builder.Append("<xEnder>" + TextoXml(header2.endereco_transp) + "</xEnder>");
                                builder.Append("<xMun>" + TextoXml(header2.municipio_transp) + "</xMun>");
                                builder.Append("<UF>" + header2.uf_transp + "</UF>");
                                builder.Append("</transporta>");
                            }
                            else if (header2.tp_frete.ToString() == "0")
                            {
                                builder.Append("<transporta>");
                                builder.Append("<CNPJ>" + header2.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                                builder.Append("<xNome>" + TextoXml(header2.nome_razao_emitente) + "</xNome>");
                                builder.Append("<IE>" + ((header2.inscr_est_emitente != string.Empty) ? header2.inscr_est_emitente : "ISENTO") + "</IE>");
                                builder.Append("<xEnder>" + TextoXml(header2.logradouro_emitente) + "</xEnder>");
                                builder.Append("<xMun>" + TextoXml(header2.nome_cida_emitente) + "</xMun>");
                                builder.Append("<UF>" + header2.uf_emitente + "</UF>");
                                builder.Append("</transporta>");
                            }
                            else if (header2.tp_frete.ToString() == "1")
                            {
                                builder.Append("<transporta>");
                                if ((header2.cnpj_destinatario != null) && !header2.cnpj_destinatario.Equals(string.Empty))
                                {
                                    builder.Append("<CNPJ>" + header2.cnpj_destinatario + "</CNPJ>");
                                }
                                else if ((header2.cpf_destinatario != null) && !header2.cpf_destinatario.Equals(string.Empty))
                                {
                                    builder.Append("<CPF>" + header2.cpf_destinatario + "</CPF>");
                                }
                                builder.Append("<xNome>" + TextoXml(header2.nome_razao_destinatario) + "</xNome>");
                                builder.Append("<IE>" + ((header2.inscr_est_destinatario != string.Empty) ? header2.inscr_est_destinatario : "ISENTO") + "</IE>");
                                builder.Append("<xEnder>" + TextoXml(header2.logradouro_destinatario) + "</xEnder>");
                                builder.Append("<xMun>" + TextoXml(header2.nome_cida_destinatario) + "</xMun>");
                                if (header2.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                                {
                                    builder.Append("<UF>" + header2.uf_destinatario + "</UF>");
                                }
                                else
                                {
                                    builder.Append("<UF>EX</UF>");
                                }
                                builder.Append("</transporta>");
                            }
                            else if (header2.tp_frete.ToString() == "2")
                            {
                                builder.Append("<transporta>");
                                if (!string.IsNullOrEmpty(header2.cpf_transp))
                                {
                                    builder.Append("<CPF>" + header2.cpf_transp + "</CPF>");
                                }
                                else
                                {
                                    builder.Append("<CNPJ>" + header2.cnpj_transp + "</CNPJ>");
                                }
                                builder.Append("<xNome>" + TextoXml(header2.nome_transp) + "</xNome>");
                                builder.Append("<IE>" + ((header2.inscr_est_transp != string.Empty) ? header2.inscr_est_transp : "ISENTO") + "</IE>");
                                builder.Append("<xEnder>" + TextoXml(header2.endereco_transp) + "</xEnder>");
                                builder.Append("<UF>" + header2.uf_transp + "</UF>");
                                builder.Append("</transporta>");
                            }
                            builder.Append("<vol>");
                            builder.Append("<qVol>" + header2.qtde_transp.ToString() + "</qVol>");
                            builder.Append("<esp>" + TextoXml(((header2.especie_transp.ToString() != string.Empty) ? header2.especie_transp.ToString() : ".")) + "</esp>");
                            builder.Append("<marca>" + TextoXml(((header2.marca_transp.ToString() != string.Empty) ? header2.marca_transp.ToString() : ".")) + "</marca>");
                            // num16 is free again once the item loop ends. nVol is the transported
                            // quantity truncated to an integer.
                            num16 = Convert.ToInt32(header2.qtde_transp);
                            builder.Append("<nVol>" + num16.ToString() + "</nVol>");
                            builder.Append("<pesoL>" + header2.peso_liquido_transp.ToString("0.000").Replace(",", ".") + "</pesoL>");
                            builder.Append("<pesoB>" + header2.peso_bruto_transp.ToString("0.000").Replace(",", ".") + "</pesoB>");
                            builder.Append("</vol>");
                            builder.Append("</transp>");
                            // Billing (cobr) applies only to normal invoices (finNFe 1). It is
                            // written only if at least one installment has payment code 15 or 99.
                            if (header2.finNFE == "1")
                            {
                                GNFE_NF_Duplicatas duplicatas1 = new GNFE_NF_Duplicatas {
                                    cod_empresa = header2.cod_empresa,
                                    numr_nf = int.Parse(header2.numr_nf.ToString()),
                                    numr_serie = header2.numr_serie
                                };
                                List<GNFE_NF_Duplicatas> list14 = GNFE_NF_DuplicatasFacade.Instance.ListGNFE_NF_Lines(duplicatas1);
                                if (list14.Count > 0)
                                {
                                    bool flag11 = false;
                                    foreach (GNFE_NF_Duplicatas duplicatas2 in list14)
                                    {
                                        if ((duplicatas2.codigo_sefaz == "15") || (duplicatas2.codigo_sefaz == "99"))
                                        {
                                            flag11 = true;
                                        }
                                    }
                                    if (flag11)
                                    {
                                        builder.Append("<cobr>");
                                        // vOrig and vLiq add up every installment, including those
                                        // whose code is not 15 or 99. vDesc is always 0.
                                        double num39 = 0.0;
                                        foreach (GNFE_NF_Duplicatas duplicatas3 in list14)
                                        {
                                            if (duplicatas3.vlr_dupl.ToString() != string.Empty)
                                            {
                                                num39 += duplicatas3.vlr_dupl;
                                            }
                                        }
                                        // nFat is the first installment's number up to the first
                                        // "/"; for example, "1234/2" gives "1234".
                                        string str8 = list14[0].numr_dupl;
                                        if (str8.Contains("/"))
                                        {
                                            char[] separator = new char[] { '/' };
                                            str8 = str8.Split(separator)[0];
                                        }
                                        builder.Append("<fat>");
                                        builder.Append("<nFat>" + str8 + "</nFat>");
                                        builder.Append("<vOrig>" + double.Parse(num39.ToString()).ToString("0.00").Replace(",", ".") + "</vOrig>");
                                        builder.Append("<vDesc>0</vDesc>");
                                        builder.Append("<vLiq>" + double.Parse(num39.ToString()).ToString("0.00").Replace(",", ".") + "</vLiq>");
                                        builder.Append("</fat>");
                                        foreach (GNFE_NF_Duplicatas duplicatas4 in list14)
                                        {
                                            if ((duplicatas4.codigo_sefaz == "15") || (duplicatas4.codigo_sefaz == "99"))
                                            {
                                                builder.Append("<dup>");
                                                // nDup is the installment item padded to 3 digits,
                                                // for example "001".
                                                builder.Append("<nDup>" + duplicatas4.item.ToString("000") + "</nDup>");
                                                builder.Append("<dVenc>" + DateTime.Parse(duplicatas4.dt_vencimento.ToString()).ToString("yyyy-MM-dd") + "</dVenc>");
                                                builder.Append("<vDup>" + ((duplicatas4.vlr_dupl.ToString() != string.Empty) ? double.Parse(duplicatas4.vlr_dupl.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vDup>");
                                                builder.Append("</dup>");
                                            }
                                        }
                                        builder.Append("</cobr>");
                                    }
                                }
                            }
                            GNFE_NF_Duplicatas duplicatas5 = new GNFE_NF_Duplicatas {
                                cod_empresa = header2.cod_empresa,
                                numr_nf = int.Parse(header2.numr_nf.ToString()),
                                numr_serie = header2.numr_serie
                            };
                            // Every installment becomes a detPag, for any finNFe. With no
                            // installments, a single detPag with tPag 90 and a value of 0.00 is
                            // written.
                            List<GNFE_NF_Duplicatas> list15 = GNFE_NF_DuplicatasFacade.Instance.ListGNFE_NF_Lines(duplicatas5);
                            if (list15.Count > 0)
                            {
                                builder.Append("<pag>");
                                foreach (GNFE_NF_Duplicatas duplicatas6 in list15)
                                {
                                    builder.Append("<detPag>");
                                    DateTime? dt_vencimento = duplicatas6.dt_vencimento;
                                    DateTime now;
                                    // indPag is 1 when the due date is after today and 0
                                    // otherwise. It is omitted when there is no due date.
                                    if (dt_vencimento != null)
                                    {
                                        dt_vencimento = duplicatas6.dt_vencimento;
                                        now = dt_vencimento.Value;
                                        DateTime date = now.Date;
                                        now = DateTime.Now;
                                        builder.Append("<indPag>" + ((date > now.Date) ? "1" : "0") + "</indPag>");
                                    }
                                    builder.Append("<tPag>" + duplicatas6.codigo_sefaz + "</tPag>");
                                    // Code 99 also needs the description in xPag.
                                    if (duplicatas6.codigo_sefaz.Equals("99"))
                                    {
                                        builder.Append("<xPag>" + TextoXml(duplicatas6.descricao_pagto) + "</xPag>");
                                    }
                                    builder.Append("<vPag>" + ((duplicatas6.vlr_dupl.ToString() != string.Empty) ? double.Parse(duplicatas6.vlr_dupl.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vPag>");
                                    // Codes 03 and 04 get the card group.
                                    if (duplicatas6.codigo_sefaz.Equals("03") || duplicatas6.codigo_sefaz.Equals("04"))
                                    {
                                        builder.Append("<card>");
                                        builder.Append("<tpIntegra>" + duplicatas6.tpintegra_card + "</tpIntegra>");
                                        builder.Append("<CNPJ>" + duplicatas6.cnpj_card + "</CNPJ>");
                                        builder.Append("<tBand>" + duplicatas6.tband_card + "</tBand>");
                                        builder.Append("<cAut>" + duplicatas6.autorizacao_card + "</cAut>");
                                        builder.Append("</card>");
                                    }
                                    builder.Append("</detPag>");
                                }
                                builder.Append("</pag>");
                            }
                            else
                            {
                                builder.Append("<pag>");
                                builder.Append("<detPag>");
                                builder.Append("<tPag>90</tPag>");
                                builder.Append("<vPag>0.00</vPag>");
                                builder.Append("</detPag>");
                                builder.Append("</pag>");
                            }
                            if((header2.indPres == "2") || (header2.indPres == "3") || (header2.indPres == "4") || (header2.indPres == "9")){
                                if (!header2.cnpj_intermediador.Equals("") && !header2.nome_intermediador.Equals("")){
                                    builder.Append("<infIntermed>");
                                    builder.Append("<CNPJ>" + header2.cnpj_intermediador + "</CNPJ>");
                                    builder.Append("<idCadIntTran>" + TextoXml(header2.nome_intermediador) + "</idCadIntTran>");
                                    builder.Append("</infIntermed>");
                                }
                            }

                            // infAdic is written only when the complementary message is not blank.
                            // Line breaks become spaces.
                            if (header2.msg_complementar.Trim() != string.Empty)
                            {
                                builder.Append("<infAdic>");
                                builder.Append("<infCpl>" + TextoXml(header2.msg_complementar.ToString().Replace("\r\n", " ")) + "</infCpl>");
                                builder.Append("</infAdic>");
                            }
                            // The technical contact group follows infAdic and comes before exporta
                            // and compra, as the layout order requires.
                            this.InformacoesDoResponsavelTecnico(ref builder, header2.uf_emitente);

                            // exporta is written only when both the shipping UF and the shipping
                            // location are filled.
                            if (header2.uf_embarque != null && header2.uf_embarque != string.Empty && header2.local_embarque != null && header2.local_embarque != string.Empty){
                                builder.Append("<exporta>");
                                builder.Append("<UFSaidaPais>" + header2.uf_embarque + "</UFSaidaPais>");
                                builder.Append("<xLocExporta>" + TextoXml(header2.local_embarque) + "</xLocExporta>");
                                builder.Append("</exporta>");
                            }
                            if(header2.pedido_compra_cli != null && header2.pedido_compra_cli != string.Empty)
                            {
                                builder.Append("<compra>");
                                builder.Append("<xPed>" + TextoXml(header2.pedido_compra_cli.Trim()) + "</xPed>");
                                builder.Append("</compra>");
                            }
                            builder.Append("</infNFe>");
                            builder.Append("</NFe>");
                            XmlDocument document2 = new XmlDocument { XmlResolver = null };
                            document2.LoadXml(builder.ToString());
                            try
                            {
                                if (!Directory.Exists(sCaminhoGravarXML))
                                {
                                    Directory.CreateDirectory(sCaminhoGravarXML);
                                }
                                // A fixed temp.xml is used as the working file. Two calls sharing
                                // the same folder at the same time would overwrite each other's
                                // file.
                                document2.Save(sCaminhoGravarXML + @"\temp.xml");
                                iArquivosGerados++;
                                sArquivoGerado = sCaminhoGravarXML + @"\temp.xml";
                                // The ID list is prepared before signing, and signing happens on
                                // the file in place.
                                SchemaXML.CriarListaIDXML();
                                Auxiliar auxiliar = new Auxiliar();
                                string error = string.Empty;
                                auxiliar.AssinarXML(sArquivoGerado, ref error, empresa.cnpj_emp);
                                // Order matters: the file must be signed before the receipt step
                                // reads it, and the distribution file is built from the signed XML
                                // and the receipt file. Its path replaces sArquivoGerado.
                                string sNomeArquivoRecibo = this.ReciboXMLNFE_4_0(sArquivoGerado, s + str3);
                                sArquivoGerado = this.CriarXmlDistribuicao_4_0(this.RetornarStringXML(sArquivoGerado), sNomeArquivoRecibo, sCaminhoGravarXML, s + str3);
                                try
                                {
                                    // Failure to delete the temp file is ignored. The distribution
                                    // file has already been written at this point.
                                    File.Delete(sCaminhoGravarXML + @"\temp.xml");
                                }
                                catch
                                {
                                }
                            }
                            catch (Exception exception3)
                            {
                                // Errors from saving, signing or building the distribution file
                                // are wrapped with only the inner message.
                                throw new Exception("Erro ao criar o arquivo: " + exception3.Message);
                            }
                        }
                    }
                }
            }
        }
    }
}
