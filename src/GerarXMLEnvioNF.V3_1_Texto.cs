/*
 * Builds NF-e XML text for invoice headers stored in the database and returns it as one string.
 * The headers are read through a facade, filtered by company, client key, an optional number and
 * an optional series, and looked up with flag_enviado "N". For each header, the method writes the
 * sections in order, each from its own facade query: identification, referenced documents,
 * emitter, recipient, items with their taxes, totals, transport, installments and additional data.
 * Every element is concatenated as text into a single StringBuilder, so the element order in the
 * code is the order in the output.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Compression;
using ProjetoWeb.business;
using ProjetoWeb.controller;
using System.Linq;

namespace ObdeVo
{
    public partial class GerarXMLEnvioNF
    {
        /// <summary>
        /// Returns the concatenated NFe elements for every matching header. It returns "Erro ao
        /// obter dados" when no header matches, and null when any step throws, because the outer
        /// catch takes every exception. iEmpresa and iFkAdmCli scope every query made here,
        /// including the queries for lines, taxes, coupons and installments. iNumr_NF narrows the
        /// header search only when it has a value. sSerieNF narrows the header search and the
        /// finNFE "2" reference search only when it is not empty.
        /// </summary>
        public string GerarArquivosEnvioNFEIndividual_V3_1(Nullable<DateTime> dInicial, Nullable<DateTime> dFinal, string sCaminhoGravarXML, Int32 iEmpresa, Nullable<Int32> iNumr_NF, ref Int32 iArquivosGerados, ref string sArquivoGerado, string sSerieNF, int iFkAdmCli)
        {
            // Declared outside the try so it exists for the whole call. It is reset at the start
            // of each header and set by any service line. It decides whether the ISSQNtot group is
            // written in that header's totals.
            bool bISSQN = false;
            try
            {
                // The single buffer that receives every header's XML in turn. Nothing is written
                // to disk here; the caller gets the buffer's text as the return value.
                StringBuilder xDados = new StringBuilder();

                #region
                // The header search object works as a filter. Only the properties set below narrow
                // the facade query, while company, client and flag_enviado "N" are set on every
                // call.
                GNFE_NF_Header xProcura_Header = new GNFE_NF_Header();
                xProcura_Header.flag_enviado = "N";
                xProcura_Header.cod_empresa = iEmpresa;

                // Without a number, every header that matches the other filters is returned. This
                // can be several invoices, each appended in turn.
                if (iNumr_NF.HasValue)
                {
                    xProcura_Header.numr_nf = iNumr_NF;
                }

                // Only a non-empty series narrows the query, so passing string.Empty searches all
                // series of the company.
                if (sSerieNF != string.Empty)
                {
                    xProcura_Header.numr_serie = sSerieNF;
                }

                xProcura_Header.fk_adm_cli = iFkAdmCli;

                // Company settings are read once per call and shared by all headers. Every use
                // below reads xLstEmpresa[0], so the first matching company row supplies DANFE
                // layout, environment, CRT fallback, CEAN, decimal places, industry flag and
                // download authorizations.
                Empresa xEmpresa = new Empresa();
                xEmpresa.cod_emp = iEmpresa;
                xEmpresa.fk_adm_cli = iFkAdmCli;
                List<Empresa> xLstEmpresa = EmpresaFacade.Instance.ListEmpresa(xEmpresa);
                

                // The header list drives the whole method. Each element becomes one NFe root in
                // the output, in the order the facade returns them.
                List<GNFE_NF_Header> xNFeHeader_NF = GNFE_NF_HeaderFacade.Instance.ListGNFE_NF_Header(xProcura_Header);

                #endregion //Listar Documentos de Saida(Header)

                // An empty list skips all XML generation and jumps to the error text, so the
                // caller can tell "nothing found" (text) from "failed while building" (null).
                if (xNFeHeader_NF.Count > 0)
                {
                    // Each header's NFe is appended to xDados, so when several headers match
                    // the filter, the returned string holds all of them in order.
                    foreach (GNFE_NF_Header xNF_Header in xNFeHeader_NF)
                    {
                        // Without this reset, a service line in one header would also add ISSQNtot
                        // to the totals of every later header.
                        bISSQN = false;
                        // A fresh helper per header. Only its GerarDigito method is used, to
                        // compute the access key's check digit.
                        UnitxtTOxmlClass funcoes = new UnitxtTOxmlClass();
                        
                        //geração da chave de acesso
                        string sChaveTemp = string.Concat(
                            xNF_Header.cod_municio_uf.Substring(0, 2),
                            xNF_Header.data_emissao.ToString("yyMM"),
                            xNF_Header.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "").Substring(0, 14),
                            "55",
                            int.Parse(xNF_Header.numr_serie.ToString()).ToString("000"),
                            int.Parse(xNF_Header.numr_nf.ToString()).ToString("000000000"),
                            "1",
                            int.Parse(xNF_Header.numr_nf.ToString()).ToString("00000000"));


                        // The key above concatenates, in order: two-digit state code, two-digit
                        // year and month of issue, the 14-digit emitter CNPJ with dots, dash and
                        // slash removed, model "55", the series padded to 3, the number padded to
                        // 9, emission type "1" and the number again padded to 8 as the numeric
                        // code. With series 1 and number 123, the tail reads "001" + "000000123" +
                        // "1" + "00000123", for 43 characters in total. The digit returned here
                        // becomes the 44th.
                        int iDigito = funcoes.GerarDigito(sChaveTemp);
                        string sDigito = iDigito.ToString();




                        #region DADOS DA NF-E
                        // Opens the NFe root in the portalfiscal namespace. Each header's NFe
                        // follows the previous one directly in the buffer, with no wrapper element
                        // around them.
                        xDados.Append("<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                        // The Id attribute is "NFe" followed by the 43-character key and its check
                        // digit. The same digit is repeated in cDV below, so both must come from
                        // the one GerarDigito call.
                        xDados.Append("<infNFe versao=\"3.10\" Id=\"NFe" + sChaveTemp + sDigito + "\" >");
                        xDados.Append("<ide>");
                        // cUF reuses the first two characters of cod_municio_uf, the same prefix
                        // that starts the access key, so the two cannot disagree.
                        xDados.Append("<cUF>" + xNF_Header.cod_municio_uf.Substring(0, 2) + "</cUF>");
                        // cNF must match the last eight digits of the key. PadLeft(8,'0') on the
                        // number gives the same text as the "00000000" format used there; for
                        // example, number 123 gives "00000123".
                        xDados.Append("<cNF>" + xNF_Header.numr_nf.ToString().PadLeft(8, '0') + "</cNF>");
                        // Only "ç" and "ã" are replaced before escaping; other accented characters
                        // in the operation nature pass through unchanged.
                        xDados.Append("<natOp>" + TextoXml(xNF_Header.natureza_operacao.Replace("ç", "c").Replace("ã", "a")) + "</natOp>");
                        xDados.Append("<indPag>" + xNF_Header.indPag + "</indPag>");
                        xDados.Append("<mod>55</mod>");
                        xDados.Append("<serie>" + xNF_Header.numr_serie + "</serie>");
                        xDados.Append("<nNF>" + xNF_Header.numr_nf.ToString() + "</nNF>");
                        // The format gives a four-digit year, month and day, a literal T, the
                        // 24-hour time and the local UTC offset, such as -03:00, as the dhEmi
                        // field expects.
                        xDados.Append("<dhEmi>" + xNF_Header.data_emissao.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</dhEmi>");

                        try
                        {
                            // A departure date equal to DateTime.MinValue means "not filled", and
                            // the element is left out. The surrounding empty catch also drops the
                            // element silently if reading or formatting the date throws.
                            if (xNF_Header.data_saida != DateTime.MinValue)
                            {
                                xDados.Append("<dhSaiEnt>" + xNF_Header.data_saida.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</dhSaiEnt>");
                            }
                        }
                        catch
                        {
                        }
                        xDados.Append("<tpNF>" + xNF_Header.tp_nf + "</tpNF>");

                        xDados.Append("<idDest>" + xNF_Header.idDest + "</idDest>");

                        xDados.Append("<cMunFG>" + xNF_Header.cod_cidade_ibge.ToString() + "</cMunFG>");
                        // The company's DANFE layout picks the print type: "R" gives 1, and any
                        // other value gives 2.
                        xDados.Append("<tpImp>" + (!xLstEmpresa[0].layout_danfe.Equals("R") ? "2" : "1") + "</tpImp>");

                        xDados.Append("<tpEmis>1</tpEmis>");
                        // cDV repeats the check digit computed above for the key, so it stays
                        // consistent with the Id attribute.
                        xDados.Append("<cDV>" + sDigito + "</cDV>");
                        // The environment (production or homologation) comes from the company row,
                        // not the invoice header, so all headers in one call share it.
                        xDados.Append("<tpAmb>" + xLstEmpresa[0].tipo_ambiente_nfe.ToString() + "</tpAmb>");
                        xDados.Append("<finNFe>" + xNF_Header.finNFE + "</finNFe>");
                        // indFinal is 1 for "S" in either case, as consumidor_final is compared
                        // elsewhere in the method.
                        xDados.Append("<indFinal>" + (xNF_Header.consumidor_final.ToUpper().Equals("S") ? "1" : "0") + "</indFinal>");
                        xDados.Append("<indPres>" + xNF_Header.indPres + "</indPres>");
                        xDados.Append("<procEmi>0</procEmi>");
                        xDados.Append("<verProc>NFE MODULOS</verProc>");

                        
                        // For finNFE "1", the ECF coupon references stored for the same company,
                        // number, series and client are written as NFref groups. With no coupons,
                        // nothing is written.
                        if (xNF_Header.finNFE.Equals("1"))
                        {
                            GNFE_NF_Cupom xNFE_Cupom = new GNFE_NF_Cupom();
                            xNFE_Cupom.cod_empresa = xNF_Header.cod_empresa;
                            xNFE_Cupom.numr_nf = int.Parse(xNF_Header.numr_nf.ToString());
                            xNFE_Cupom.numr_serie = xNF_Header.numr_serie;
                            xNFE_Cupom.fk_adm_cli = iFkAdmCli;

                            // The header's numr_nf is converted to int through its string form,
                            // because the coupon filter takes a plain int.
                            List<GNFE_NF_Cupom> xLstCupom = GNFE_NF_CupomFacade.Instance.ListGNFE_NF_Cupom(xNFE_Cupom);

                            if (xLstCupom.Count > 0)
                            {
                                foreach (GNFE_NF_Cupom xCupom in xLstCupom)
                                {
                                    // One NFref/refECF group is written per coupon row, in facade
                                    // order, carrying the model, ECF number and COO counter.
                                    xDados.Append("<NFref>");
                                    xDados.Append("<refECF>");
                                    xDados.Append("<mod>" + xCupom.mod_doc_fiscal + "</mod>");
                                    xDados.Append("<nECF>" + xCupom.numr_ecf + "</nECF>");
                                    xDados.Append("<nCOO>" + xCupom.numr_coo + "</nCOO>");
                                    xDados.Append("</refECF>");
                                    xDados.Append("</NFref>");
                                }
                            }
                        }


                        // For finNFE "2", the referenced invoice is looked up by nf_referenciada
                        // with the series passed in by the caller (no filter when empty). When it
                        // is not found, no NFref is written.
                        if (xNF_Header.finNFE.Equals("2"))
                        {
                            #region
                            GNFE_NF_Header xProcura_HeaderRef = new GNFE_NF_Header();
                            xProcura_HeaderRef.numr_nf = xNF_Header.nf_referenciada;
                            xProcura_HeaderRef.numr_serie = sSerieNF;
                            xProcura_HeaderRef.cod_empresa = xNF_Header.cod_empresa;
                            xProcura_HeaderRef.fk_adm_cli = iFkAdmCli;

                            List<GNFE_NF_Header> xNFeHeaderRefNf_NF = GNFE_NF_HeaderFacade.Instance.ListGNFE_NF_Header(xProcura_HeaderRef);

                            if (xNFeHeaderRefNf_NF.Count > 0)
                            {
                                xDados.Append("<NFref>");
                                xDados.Append("<refNFe>" + xNFeHeaderRefNf_NF[0].chave_acesso + "</refNFe>");
                                xDados.Append("</NFref>");
                            }
                            #endregion
                        }
                        else if (xNF_Header.finNFE.Equals("4"))
                        {
                            // For finNFE "4", the comma-separated key list in chave_acesso_nf_ref
                            // is split, and each piece becomes its own NFref/refNFe in list order.
                            // Pieces are written exactly as split.
                            string[] lstArray = xNF_Header.chave_acesso_nf_ref.Split(',');
                            foreach (string chave in lstArray)
                            {
                                xDados.Append("<NFref>");
                                xDados.Append("<refNFe>" + chave + "</refNFe>");
                                xDados.Append("</NFref>");
                            }
                        }






                        // Loads the item lines only to collect export references for the ide
                        // section. The product section below runs the same query again for the
                        // items themselves.
                        GNFE_NF_Lines xLinha = new GNFE_NF_Lines();
                        xLinha.cod_empresa = xNF_Header.cod_empresa;
                        xLinha.numr_nf = int.Parse(xNF_Header.numr_nf.ToString());
                        xLinha.numr_serie = xNF_Header.numr_serie;
                        xLinha.fk_adm_cli = iFkAdmCli;

                        List<GNFE_NF_Lines> xLstLinhasExport = GNFE_NF_LinesFacade.Instance.ListGNFE_NF_Lines(xLinha);


                        // Remembers the keys already written, so that two lines sharing an export
                        // key produce one NFref instead of two.
                        List<string> lstArrayExport = new List<string>();

                        if (xLstLinhasExport.Count > 0)
                        {
                            for (int k = 0; k < xLstLinhasExport.Count; k++)
                            {


                                // A line contributes a reference only when its CFOP starts with
                                // "7", its trimmed export key is neither empty nor "0", and the
                                // key has not been seen. For example, three export lines with keys
                                // A, A and B write A once and then B.
                                if (xLstLinhasExport[k].cod_cfop.StartsWith("7") &&
                                    !string.IsNullOrEmpty(xLstLinhasExport[k].exportacao_chave_acesso.Trim()) &&
                                    xLstLinhasExport[k].exportacao_chave_acesso != "0" &&
                                    !lstArrayExport.Contains(xLstLinhasExport[k].exportacao_chave_acesso.Trim()))
                                {
                                    xDados.Append("<NFref>");
                                    xDados.Append("<refNFe>" + xLstLinhasExport[k].exportacao_chave_acesso.Trim() + "</refNFe>");
                                    xDados.Append("</NFref>");

                                    lstArrayExport.Add(xLstLinhasExport[k].exportacao_chave_acesso.Trim());
                                }
                            }
                        }


                        // All NFref groups must be appended before this point, because they belong
                        // inside ide.
                        xDados.Append("</ide>");
                        #endregion

                        #region EMITENTE
                        xDados.Append("<emit>");
                        // The CNPJ loses its dots, dash and slash, so a masked value in the form
                        // NN.NNN.NNN/NNNN-NN becomes its 14 digits, the same digits used in the
                        // access key.
                        xDados.Append("<CNPJ>" + xNF_Header.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                        xDados.Append("<xNome>" + TextoXml(xNF_Header.nome_razao_emitente) + "</xNome>");
                        xDados.Append("<xFant>" + TextoXml(xNF_Header.nome_fantasia_emitente) + "</xFant>");
                        xDados.Append("<enderEmit>");

                        xDados.Append("<xLgr>" + TextoXml(xNF_Header.logradouro_emitente) + "</xLgr>");
                        xDados.Append("<nro>" + TextoXml(xNF_Header.numero_emitente) + "</nro>");
                        xDados.Append("<xBairro>" + TextoXml(xNF_Header.bairro_emitente) + "</xBairro>");
                        xDados.Append("<cMun>" + xNF_Header.ibge_municipio_emitente + "</cMun>");
                        xDados.Append("<xMun>" + TextoXml(xNF_Header.nome_cida_emitente) + "</xMun>");

                        xDados.Append("<UF>" + xNF_Header.uf_emitente + "</UF>");
                        xDados.Append("<CEP>" + xNF_Header.cep_emitente + "</CEP>");
                        xDados.Append("<cPais>1058</cPais>");
                        xDados.Append("<xPais>BRASIL</xPais>");
                        // An empty phone is written as "." rather than an empty element.
                        xDados.Append("<fone>" + (xNF_Header.telefone_emitente.ToString() == string.Empty ? "." : xNF_Header.telefone_emitente) + "</fone>");
                        xDados.Append("</enderEmit>");
                        // An empty state registration is written as the literal ISENTO.
                        xDados.Append("<IE>" + (xNF_Header.inscr_est_emitente == string.Empty ? "ISENTO" : xNF_Header.inscr_est_emitente) + "</IE>");
                        // IEST is written only when iesubtribut is not empty.
                        if (xNF_Header.iesubtribut != string.Empty)
                        {
                            xDados.Append("<IEST>" + xNF_Header.iesubtribut + "</IEST>");
                        }

                        // A CRT stored on the header wins. Only a null or empty value falls back
                        // to the company flags.
                        if (xNF_Header.crt != null && xNF_Header.crt != string.Empty)
                        {
                            xDados.Append("<CRT>" + xNF_Header.crt + "</CRT>");
                        }
                        else
                        {
                            // Fallback CRT: simples "S" without simples_exced_fat "S" gives 1;
                            // simples_exced_fat "S" gives 2, whatever simples holds; anything else
                            // gives 3.
                            xDados.Append("<CRT>" + (xLstEmpresa[0].simples == "S" && xLstEmpresa[0].simples_exced_fat != "S" ? "1" : (xLstEmpresa[0].simples_exced_fat == "S" ? "2" : "3")) + "</CRT>");
                        }

                        xDados.Append("</emit>");
                        #endregion



                        #region DESTINATARIO
                        xDados.Append("<dest>");
                        // The recipient identifier is chosen in order: CNPJ if filled, else CPF if
                        // filled, else idEstrangeiro for a city named EXTERIOR. If none applies,
                        // no identifier element is written.
                        if (xNF_Header.cnpj_destinatario != null && !xNF_Header.cnpj_destinatario.Equals(string.Empty))
                        {
                            xDados.Append("<CNPJ>" + xNF_Header.cnpj_destinatario + "</CNPJ>");
                        }
                        else if (xNF_Header.cpf_destinatario != null && !xNF_Header.cpf_destinatario.Equals(string.Empty))
                        {
                            xDados.Append("<CPF>" + xNF_Header.cpf_destinatario + "</CPF>");
                        }
                        else if(xNF_Header.nome_cida_destinatario.ToUpper() == "EXTERIOR")
                        {
                            // For foreign recipients, the value in inscr_est_destinatario is
                            // written as the foreign identifier.
                            xDados.Append("<idEstrangeiro>" + xNF_Header.inscr_est_destinatario + "</idEstrangeiro>");
                        }

                        // Only uppercase "Ú" is replaced in the recipient name before escaping.
                        xDados.Append("<xNome>" + TextoXml(xNF_Header.nome_razao_destinatario.ToString().Replace("Ú","U")) + "</xNome>");
                        xDados.Append("<enderDest>");
                        xDados.Append("<xLgr>" + TextoXml(xNF_Header.logradouro_destinatario) + "</xLgr>");
                        xDados.Append("<nro>" + TextoXml(xNF_Header.numero_destinatario) + "</nro>");
                        // A city named EXTERIOR, compared case-insensitively through ToUpper,
                        // switches the district and UF to the literal "EX".
                        if (xNF_Header.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                        {
                            xDados.Append("<xBairro>" + TextoXml(xNF_Header.bairro_destinatario) + "</xBairro>");
                        }
                        else
                        {
                            xDados.Append("<xBairro>EX</xBairro>");
                        }
                        xDados.Append("<cMun>" + xNF_Header.ibge_municipio_destinatario + "</cMun>");
                        xDados.Append("<xMun>" + TextoXml(xNF_Header.nome_cida_destinatario) + "</xMun>");
                        // The same EXTERIOR test as the district decides whether the recipient's
                        // UF or "EX" is written.
                        if (xNF_Header.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                        {
                            xDados.Append("<UF>" + xNF_Header.uf_destinatario + "</UF>");
                        }
                        else
                        {
                            xDados.Append("<UF>EX</UF>");
                        }

                        xDados.Append("<CEP>" + xNF_Header.cep_destinatario + "</CEP>");
                        // The recipient country code is read from cod_pais_emitenmte, while the
                        // country name on the next line comes from nome_pais_destinatario.
                        xDados.Append("<cPais>" + xNF_Header.cod_pais_emitenmte + "</cPais>");
                        xDados.Append("<xPais>" + TextoXml(xNF_Header.nome_pais_destinatario) + "</xPais>");
                        // As for the emitter, an empty recipient phone is written as ".".
                        xDados.Append("<fone>" + (xNF_Header.telefone_destinatario.ToString() == string.Empty ? "." : xNF_Header.telefone_destinatario) + "</fone>");
                        xDados.Append("</enderDest>");

                        // indIEDest is copied from the header as stored. It also gates the
                        // recipient IE below and the interstate partition groups later on.
                        xDados.Append("<indIEDest>" + xNF_Header.indIEDest + "</indIEDest>");
                        if (xNF_Header.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                        {
                            // The recipient IE is added only for domestic recipients whose
                            // indIEDest is "1" or "9" and whose registration is not empty.
                            if (xNF_Header.indIEDest == "1" || xNF_Header.indIEDest == "9")
                            {
                                if (xNF_Header.inscr_est_destinatario.ToString() != string.Empty)
                                {
                                    xDados.Append("<IE>" + (xNF_Header.inscr_est_destinatario.ToString() == string.Empty ? "ISENTO" : xNF_Header.inscr_est_destinatario.ToString()) + "</IE>");
                                }
                            }
                        }

                        // ISUF is written only when the SUFRAMA registration is neither null nor
                        // empty.
                        if (xNF_Header.inscricao_suframa != null && xNF_Header.inscricao_suframa != string.Empty)
                        {
                            xDados.Append("<ISUF>" + xNF_Header.inscricao_suframa + "</ISUF>");
                        }

                        xDados.Append("</dest>");
                        #endregion DESTINATARIO

                        // A comma-separated company setting lists who may download the XML. All
                        // entries go into a single autXML element.
                        if (!string.IsNullOrEmpty(xLstEmpresa[0].cpf_cnpj_download_xml))
                        {
                            xDados.Append("<autXML>");
                            string[] lstArray = xLstEmpresa[0].cpf_cnpj_download_xml.Split(',');

                            foreach (string sDownload in lstArray)
                            {
                                // Entries are classified by length alone: exactly 11 characters is
                                // written as CPF, and any other length as CNPJ.
                                if (sDownload.Length == 11)
                                {
                                    xDados.Append("<CPF>" + sDownload + "</CPF>");
                                }
                                else
                                {
                                    xDados.Append("<CNPJ>" + sDownload + "</CNPJ>");
                                }
                            }

                            xDados.Append("</autXML>");
                        }


                        #region PRODUTOS
                        // Item lines for this invoice, by company, number, series and client.
                        // Their order sets the item numbering, and the total section below is
                        // written only when this list has lines.
                        GNFE_NF_Lines xLinhas = new GNFE_NF_Lines();
                        xLinhas.cod_empresa = xNF_Header.cod_empresa;
                        xLinhas.numr_nf = int.Parse(xNF_Header.numr_nf.ToString());
                        xLinhas.numr_serie = xNF_Header.numr_serie;
                        xLinhas.fk_adm_cli = iFkAdmCli;

                        List<GNFE_NF_Lines> xLstLinhas = GNFE_NF_LinesFacade.Instance.ListGNFE_NF_Lines(xLinhas);

                        if (xLstLinhas.Count > 0)
                        {
                            for (int i = 0; i < xLstLinhas.Count; i++)
                            {
                                // nItem is 1-based and follows list position, so the first line is
                                // item 1, whatever its own item field holds.
                                xDados.Append("<det nItem=\"" + (i + 1).ToString() + "\">");
                                xDados.Append("<prod>");
                                // An empty product code falls back to the description, truncated
                                // to its first 60 characters when longer. For example, a
                                // 75-character description yields its first 60.
                                xDados.Append("<cProd>" + TextoXml(xLstLinhas[i].cod_produto != string.Empty ? xLstLinhas[i].cod_produto : (xLstLinhas[i].dsc_produto.Length <= 60 ? xLstLinhas[i].dsc_produto : xLstLinhas[i].dsc_produto.Substring(0, 60))) + "</cProd>");
                                // A real cEAN is written only when the company has envia_cean_xml
                                // "S" and the line has a non-empty code. Every other case writes
                                // the empty element.
                                if (xLstEmpresa[0].envia_cean_xml == "S")
                                {
                                    if (xLstLinhas[i].cean != string.Empty && xLstLinhas[i].cean != null)
                                    {
                                        xDados.Append("<cEAN>" + xLstLinhas[i].cean + "</cEAN>");
                                    }
                                    else
                                    {
                                        xDados.Append("<cEAN/>");
                                    }
                                }
                                else
                                {
                                    xDados.Append("<cEAN/>");
                                }
                                // The description is trimmed and each "-" becomes a space before
                                // escaping.
                                xDados.Append("<xProd>" + TextoXml(xLstLinhas[i].dsc_produto.ToString().Trim().Replace("-", " ")) + "</xProd>");
                                // An empty NCM is written as "99".
                                xDados.Append("<NCM>" + (xLstLinhas[i].cod_ncm != string.Empty ? xLstLinhas[i].cod_ncm : "99") + "</NCM>");




                                // A first ICMS lookup for this item, used only to decide whether
                                // CEST is written. The ICMS group itself comes from the second
                                // lookup below.
                                GNFE_NF_Icms xIcmsCest = new GNFE_NF_Icms();
                                xIcmsCest.cod_empresa = xNF_Header.cod_empresa;
                                xIcmsCest.numr_nf = int.Parse(xNF_Header.numr_nf.ToString());
                                xIcmsCest.numr_serie = xNF_Header.numr_serie;
                                xIcmsCest.item = xLstLinhas[i].item;
                                xIcmsCest.fk_adm_cli = iFkAdmCli;

                                List<GNFE_NF_Icms> xLstIcmsCest = GNFE_NF_IcmsFacade.Instance.ListGNFE_NF_Icms(xIcmsCest);

                                // CEST is written only for the listed ICMS CST/CSOSN codes. A line
                                // without an ICMS row gets no CEST and, below, no ICMS group.
                                if (xLstIcmsCest.Count > 0 && (xLstIcmsCest[0].cst == "10" || xLstIcmsCest[0].cst == "30" || xLstIcmsCest[0].cst == "60" || xLstIcmsCest[0].cst == "70" || xLstIcmsCest[0].cst == "90" || xLstIcmsCest[0].cst == "201" || xLstIcmsCest[0].cst == "202" || xLstIcmsCest[0].cst == "203" || xLstIcmsCest[0].cst == "500" || xLstIcmsCest[0].cst == "900" && xLstIcmsCest[0].vICMSST > 0))
                                {
                                    // Because && binds tighter than ||, the vICMSST > 0 test
                                    // applies only to "900". The other listed codes write CEST
                                    // without looking at vICMSST.
                                    xDados.Append("<CEST>" + xLstIcmsCest[0].cest + "</CEST>");
                                }


                                xDados.Append("<CFOP>" + xLstLinhas[i].cod_cfop + "</CFOP>");
                                // An empty unit of measure falls back to "COM". The same rule is
                                // applied to uTrib.
                                xDados.Append("<uCom>" + (xLstLinhas[i].cod_unidade_medida != string.Empty ? xLstLinhas[i].cod_unidade_medida : "COM") + "</uCom>");

                                // Quantities use four decimals. The current culture may give a
                                // comma, which is turned into a dot; for example, 2.5 becomes
                                // "2,5000" and then "2.5000".
                                xDados.Append("<qCom>" + xLstLinhas[i].qtde.ToString("0.0000").Replace(",", ".") + "</qCom>");


                                // A company setting above 2 builds a format string with that many
                                // zeros; for example, 3 gives "0.000", so 12.3456 becomes
                                // "12.346". A setting of 2 or less uses four decimals instead.
                                if (xLstEmpresa[0].casas_decimais > 2)
                                {
                                    xDados.Append("<vUnCom>" + xLstLinhas[i].vlr_unitario.ToString("0." + new String('0', xLstEmpresa[0].casas_decimais)).Replace(",", ".") + "</vUnCom>");
                                }
                                else
                                {
                                    xDados.Append("<vUnCom>" + xLstLinhas[i].vlr_unitario.ToString("0.0000").Replace(",", ".") + "</vUnCom>");
                                }

                                // vProd comes from the stored line total, not from quantity times
                                // unit price.
                                xDados.Append("<vProd>" + xLstLinhas[i].total_produto.ToString("0.00").Replace(",", ".") + "</vProd>");

                                
                                // The taxable GTIN is written empty for every item, whatever cEAN
                                // holds.
                                xDados.Append("<cEANTrib/>");
                                xDados.Append("<uTrib>" + (xLstLinhas[i].cod_unidade_medida != string.Empty ? xLstLinhas[i].cod_unidade_medida : "COM") + "</uTrib>");
                                xDados.Append("<qTrib>" + xLstLinhas[i].qtde.ToString("0.0000").Replace(",", ".") + "</qTrib>");
                                
                                
                                // The taxable unit value applies the same decimal rule as vUnCom,
                                // so both elements show the same text.
                                if (xLstEmpresa[0].casas_decimais > 2)
                                {
                                    xDados.Append("<vUnTrib>" + xLstLinhas[i].vlr_unitario.ToString("0." + new String('0', xLstEmpresa[0].casas_decimais)).Replace(",", ".") + "</vUnTrib>");
                                }
                                else
                                {
                                    xDados.Append("<vUnTrib>" + xLstLinhas[i].vlr_unitario.ToString("0.0000").Replace(",", ".") + "</vUnTrib>");
                                }





                                // Freight, insurance, discount and other charges are written per
                                // item only when greater than zero. A zero value omits the
                                // element.
                                if (xLstLinhas[i].vFrete > 0)
                                {
                                    xDados.Append("<vFrete>" + xLstLinhas[i].vFrete.ToString("0.00").Replace(",", ".") + "</vFrete>");
                                }
                                if (xLstLinhas[i].vSeguro > 0)
                                {
                                    xDados.Append("<vSeg>" + xLstLinhas[i].vSeguro.ToString("0.00").Replace(",", ".") + "</vSeg>");
                                }
                                if (xLstLinhas[i].desconto > 0)
                                {
                                    xDados.Append("<vDesc>" + xLstLinhas[i].desconto.ToString("0.00").Replace(",", ".") + "</vDesc>");
                                }
                                if (xLstLinhas[i].vDespAcessorias > 0)
                                {
                                    xDados.Append("<vOutro>" + xLstLinhas[i].vDespAcessorias.ToString("0.00").Replace(",", ".") + "</vOutro>");
                                }

                                #region
                                // indTot comes from the CFOP table: nao_soma_em_produtos "S", in
                                // any case, gives 0; every other case gives 1, including a CFOP
                                // not found or a lookup that throws.
                                try
                                {
                                    CFOP xTabCFOP = new CFOP();
                                    xTabCFOP.cod_cfop = xLstLinhas[i].cod_cfop;
                                    xTabCFOP.fk_adm_cli = iFkAdmCli;

                                    List<CFOP> xLstCFOP = CFOPFacade.Instance.ListCFOP(xTabCFOP);
                                    {
                                        if (xLstCFOP.Count > 0)
                                        {
                                            if (xLstCFOP[0].nao_soma_em_produtos.ToUpper().Equals("S"))
                                            {
                                                xDados.Append("<indTot>0</indTot>");
                                            }
                                            else
                                            {
                                                xDados.Append("<indTot>1</indTot>");
                                            }
                                        }
                                        else
                                        {
                                            xDados.Append("<indTot>1</indTot>");
                                        }
                                    }
                                }
                                catch
                                {
                                    xDados.Append("<indTot>1</indTot>");
                                }
                                #endregion

                                // An import declaration group is written only when nr_di is set
                                // and is not "0". The group has a single adi, built from the
                                // line's own fields.
                                if (xLstLinhas[i].nr_di != null && xLstLinhas[i].nr_di != string.Empty && xLstLinhas[i].nr_di != "0")
                                {
                                    xDados.Append("<DI>");
                                    xDados.Append("<nDI>" + xLstLinhas[i].nr_di + "</nDI>");
                                    // The DI date is converted to text and parsed back with the
                                    // current culture, then written as year-month-day.
                                    xDados.Append("<dDI>" + DateTime.Parse(xLstLinhas[i].data_di.ToString()).ToString("yyyy-MM-dd") + "</dDI>");
                                    xDados.Append("<xLocDesemb>" + TextoXml(xLstLinhas[i].xLocDesemb) + "</xLocDesemb>");
                                    xDados.Append("<UFDesemb>" + xLstLinhas[i].UFDesemb + "</UFDesemb>");
                                    xDados.Append("<dDesemb>" + xLstLinhas[i].dDesemb.ToString("yyyy-MM-dd") + "</dDesemb>");
                                    xDados.Append("<tpViaTransp>" + xLstLinhas[i].tpViaTransp + "</tpViaTransp>");
                                    xDados.Append("<vAFRMM>" + xLstLinhas[i].vAFRMM.ToString("0.00").Replace(",", ".") + "</vAFRMM>");
                                    xDados.Append("<tpIntermedio>" + xLstLinhas[i].tpIntermedio + "</tpIntermedio>");
                                    xDados.Append("<CNPJ>" + xLstLinhas[i].cnpj_adquirente + "</CNPJ>");
                                    xDados.Append("<UFTerceiro>" + xLstLinhas[i].uf_adquirente + "</UFTerceiro>");
                                    xDados.Append("<cExportador>" + xLstLinhas[i].cExportador + "</cExportador>");
                                    xDados.Append("<adi>");
                                    xDados.Append("<nAdicao>" + xLstLinhas[i].nAdicao + "</nAdicao>");
                                    xDados.Append("<nSeqAdic>" + xLstLinhas[i].nSeqAdic.ToString() + "</nSeqAdic>");
                                    xDados.Append("<cFabricante>" + xLstLinhas[i].cFabricante + "</cFabricante>");
                                    xDados.Append("</adi>");
                                    xDados.Append("</DI>");
                                }




                                // A non-empty ANP product code adds a fuel group whose consumption
                                // UF is the emitter's UF.
                                if (xLstLinhas[i].cod_prod_anp != string.Empty)
                                {
                                    xDados.Append("<comb>");
                                    xDados.Append("<cProdANP>" + xLstLinhas[i].cod_prod_anp + "</cProdANP>");
                                    xDados.Append("<UFCons>" + xNF_Header.uf_emitente + "</UFCons>");
                                    xDados.Append("</comb>");
                                }

                                // When the line carries a purchase order, the item number within
                                // that order is written right after it.
                                if (xLstLinhas[i].xPed != string.Empty)
                                {
                                    xDados.Append("<xPed>" + TextoXml(xLstLinhas[i].xPed) + "</xPed>");
                                    xDados.Append("<nItemPed>" + xLstLinhas[i].nItemPed + "</nItemPed>");
                                }


                                double exportacao_quantidade = xLstLinhas[i].exportacao_quantidade;

                                // Export detail is considered only for CFOPs whose first digit is
                                // "7". Other lines never get detExport.
                                if (xLstLinhas[i].cod_cfop.Substring(0, 1) == "7")
                                {
                                    // detExport is opened only if at least one of drawback, export
                                    // registration, export key (each trimmed and not "0") or a
                                    // positive quantity is present, so no empty group is written.
                                    if (!string.IsNullOrEmpty(xLstLinhas[i].exportacao_drawback.Trim()) && xLstLinhas[i].exportacao_drawback.Trim() != "0"
                                        || (!string.IsNullOrEmpty(xLstLinhas[i].exportacao_registro.Trim()) && xLstLinhas[i].exportacao_registro.Trim() != "0")
                                        || (!string.IsNullOrEmpty(xLstLinhas[i].exportacao_chave_acesso.Trim()) && xLstLinhas[i].exportacao_chave_acesso.Trim() != "0")
                                        || exportacao_quantidade > 0)
                                    {
                                        xDados.Append("<detExport>");

                                        if (!string.IsNullOrEmpty(xLstLinhas[i].exportacao_drawback.Trim()) && xLstLinhas[i].exportacao_drawback.Trim() != "0")
                                        {
                                            xDados.Append("<nDraw>" + xLstLinhas[i].exportacao_drawback + "</nDraw>");
                                        }

                                        // exportInd is nested only when one of its own three
                                        // fields is present. A line with drawback alone gets
                                        // detExport holding only nDraw.
                                        if ((!string.IsNullOrEmpty(xLstLinhas[i].exportacao_registro.Trim()) && xLstLinhas[i].exportacao_registro.Trim() != "0")
                                          || (!string.IsNullOrEmpty(xLstLinhas[i].exportacao_chave_acesso.Trim()) && xLstLinhas[i].exportacao_chave_acesso.Trim() != "0")
                                          || exportacao_quantidade > 0)
                                        {
                                            xDados.Append("<exportInd>");

                                            // Each field inside exportInd repeats its own presence
                                            // test, so only filled fields appear; registration and
                                            // drawback are written untrimmed.
                                            if (!string.IsNullOrEmpty(xLstLinhas[i].exportacao_registro.Trim()) && xLstLinhas[i].exportacao_registro.Trim() != "0")
                                            {
                                                xDados.Append("<nRE>" + xLstLinhas[i].exportacao_registro + "</nRE>");
                                            }

                                            if (!string.IsNullOrEmpty(xLstLinhas[i].exportacao_chave_acesso.Trim()) && xLstLinhas[i].exportacao_chave_acesso.Trim() != "0")
                                            {
                                                xDados.Append("<chNFe>" + xLstLinhas[i].exportacao_chave_acesso.Trim() + "</chNFe>");
                                            }


                                            if (exportacao_quantidade > 0)
                                            {
                                                // The exported quantity uses four decimals with a
                                                // dot, like qCom.
                                                xDados.Append("<qExport>" + exportacao_quantidade.ToString("0.0000").Replace(",", ".") + "</qExport>");
                                            }

                                            xDados.Append("</exportInd>");
                                        }

                                        xDados.Append("</detExport>");
                                    }

                                }

                                // prod must close before imposto opens, because the item's taxes
                                // follow its product data.
                                xDados.Append("</prod>");
                                xDados.Append("<imposto>");

                                // The item's approximate tax total is written only for
                                // final-consumer invoices, the same flag that writes vTotTrib in
                                // the totals.
                                if (xNF_Header.consumidor_final.ToUpper().Equals("S"))
                                {
                                    xDados.Append("<vTotTrib>" + (xLstLinhas[i].vlr_tot_impostos.ToString() == string.Empty ? ("0.00") : xLstLinhas[i].vlr_tot_impostos.ToString("0.00").Replace(",", ".")) + "</vTotTrib>");
                                }


                                #region ICMS
                                // Second ICMS lookup for the item. Its first row selects the group
                                // below and is reused later for the interstate partition group.
                                GNFE_NF_Icms xIcms = new GNFE_NF_Icms();
                                xIcms.cod_empresa = xNF_Header.cod_empresa;
                                xIcms.numr_nf = int.Parse(xNF_Header.numr_nf.ToString());
                                xIcms.item = xLstLinhas[i].item;
                                xIcms.numr_serie = xNF_Header.numr_serie;
                                xIcms.fk_adm_cli = iFkAdmCli;

                                List<GNFE_NF_Icms> xLstIcms = GNFE_NF_IcmsFacade.Instance.ListGNFE_NF_Icms(xIcms);

                                // Only the first row is read. A line without ICMS rows, or with a
                                // code not handled below, gets no ICMS group.
                                if (xLstIcms.Count > 0)
                                {
                                    // CST "00" writes modBC as the fixed value 3 and reads the
                                    // base from base_icms, while most other groups read vBC.
                                    if (xLstIcms[0].cst == "00")
                                    {
                                        xDados.Append("<ICMS>");
                                        xDados.Append("<ICMS00>");
                                        xDados.Append("<orig>" + xLstIcms[0].orig + "</orig>");
                                        xDados.Append("<CST>" + xLstIcms[0].cst.ToString() + "</CST>");
                                        xDados.Append("<modBC>3</modBC>");
                                        xDados.Append("<vBC>" + (xLstIcms[0].base_icms.ToString() == string.Empty ? ("0.00") : xLstIcms[0].base_icms.ToString("0.00").Replace(",", ".")) + "</vBC>");
                                        xDados.Append("<pICMS>" + (xLstIcms[0].percentual_icms.ToString() == string.Empty ? ("0.00") : xLstIcms[0].percentual_icms.ToString("0.00").Replace(",", ".")) + "</pICMS>");
                                        xDados.Append("<vICMS>" + xLstIcms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        xDados.Append("</ICMS00>");
                                        xDados.Append("</ICMS>");
                                    }
                                    else if (xLstIcms[0].cst == "10")
                                    {
                                        // CST "10" writes both the own-operation ICMS and the
                                        // substitution part, with modBC and modBCST taken from the
                                        // row.
                                        xDados.Append("<ICMS>");
                                        xDados.Append("<ICMS10>");
                                        xDados.Append("<orig>" + xLstIcms[0].orig + "</orig>");
                                        xDados.Append("<CST>" + xLstIcms[0].cst.ToString() + "</CST>");
                                        xDados.Append("<modBC>" + xLstIcms[0].modBC + "</modBC>");
                                        xDados.Append("<vBC>" + (xLstIcms[0].base_icms.ToString() == string.Empty ? ("0.00") : xLstIcms[0].base_icms.ToString("0.00").Replace(",", ".")) + "</vBC>");
                                        xDados.Append("<pICMS>" + xLstIcms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                        xDados.Append("<vICMS>" + xLstIcms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        xDados.Append("<modBCST>" + xLstIcms[0].modBCST.ToString() + "</modBCST>");
                                        xDados.Append("<pMVAST>" + xLstIcms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                        xDados.Append("<vBCST>" + (xLstIcms[0].vBCST.ToString() == string.Empty ? ("0.00") : xLstIcms[0].vBCST.ToString("0.00").Replace(",", ".")) + "</vBCST>");
                                        xDados.Append("<pICMSST>" + xLstIcms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                        xDados.Append("<vICMSST>" + xLstIcms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                        xDados.Append("</ICMS10>");
                                        xDados.Append("</ICMS>");
                                    }
                                    else if (xLstIcms[0].cst == "20")
                                    {
                                        // CST "20" adds the relief value and reason only when
                                        // vICMSDeson is greater than zero.
                                        xDados.Append("<ICMS>");
                                        xDados.Append("<ICMS20>");
                                        xDados.Append("<orig>" + xLstIcms[0].orig + "</orig>");
                                        xDados.Append("<CST>" + xLstIcms[0].cst.ToString() + "</CST>");
                                        xDados.Append("<modBC>" + xLstIcms[0].modBC + "</modBC>");
                                        xDados.Append("<pRedBC>" + xLstIcms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                        xDados.Append("<vBC>" + (xLstIcms[0].vBC.ToString() == string.Empty ? ("0.00") : xLstIcms[0].vBC.ToString("0.00").Replace(",", ".")) + "</vBC>");
                                        xDados.Append("<pICMS>" + xLstIcms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                        xDados.Append("<vICMS>" + xLstIcms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");

                                        if (xLstIcms[0].vICMSDeson > 0)
                                        {
                                            xDados.Append("<vICMSDeson>" + xLstIcms[0].vICMSDeson.ToString("0.00").Replace(",", ".") + "</vICMSDeson>");
                                            xDados.Append("<motDesICMS>" + xLstIcms[0].motDesICMS + "</motDesICMS>");
                                        }

                                        xDados.Append("</ICMS20>");
                                        xDados.Append("</ICMS>");
                                    }
                                    else if (xLstIcms[0].cst == "30")
                                    {
                                        // CST "30" has no own-operation base or value, only the
                                        // substitution fields, plus an optional relief value.
                                        xDados.Append("<ICMS>");
                                        xDados.Append("<ICMS30>");
                                        xDados.Append("<orig>" + xLstIcms[0].orig + "</orig>");
                                        xDados.Append("<CST>" + xLstIcms[0].cst.ToString() + "</CST>");
                                        xDados.Append("<modBCST>" + xLstIcms[0].modBCST.ToString() + "</modBCST>");
                                        xDados.Append("<pMVAST>" + xLstIcms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                        xDados.Append("<pRedBCST>" + xLstIcms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                        xDados.Append("<vBCST>" + (xLstIcms[0].vBCST.ToString() == string.Empty ? ("0.00") : xLstIcms[0].vBCST.ToString("0.00").Replace(",", ".")) + "</vBCST>");
                                        xDados.Append("<pICMSST>" + xLstIcms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                        xDados.Append("<vICMSST>" + xLstIcms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");

                                        if (xLstIcms[0].vICMSDeson > 0)
                                        {
                                            xDados.Append("<vICMSDeson>" + xLstIcms[0].vICMSDeson.ToString("0.00").Replace(",", ".") + "</vICMSDeson>");
                                            xDados.Append("<motDesICMS>" + xLstIcms[0].motDesICMS + "</motDesICMS>");
                                        }

                                        xDados.Append("</ICMS30>");
                                        xDados.Append("</ICMS>");
                                    }
                                    else if (xLstIcms[0].cst == "40" || xLstIcms[0].cst == "41" || xLstIcms[0].cst == "50")
                                    {
                                        // Codes 40, 41 and 50 share the ICMS40 group. The relief
                                        // pair is written only for 40 and 41 with a positive
                                        // vICMSDeson.
                                        xDados.Append("<ICMS>");
                                        xDados.Append("<ICMS40>");
                                        xDados.Append("<orig>" + xLstIcms[0].orig + "</orig>");
                                        xDados.Append("<CST>" + xLstIcms[0].cst.ToString() + "</CST>");


                                        if (xLstIcms[0].cst != "50" && xLstIcms[0].vICMSDeson > 0)
                                        {
                                            xDados.Append("<vICMSDeson>" + xLstIcms[0].vICMSDeson.ToString("0.00").Replace(",", ".") + "</vICMSDeson>");
                                            xDados.Append("<motDesICMS>" + xLstIcms[0].motDesICMS + "</motDesICMS>");
                                        }


                                        xDados.Append("</ICMS40>");
                                        xDados.Append("</ICMS>");
                                    }
                                    else if (xLstIcms[0].cst == "51")
                                    {
                                        // CST "51" writes the operation value, deferral
                                        // percentage, deferred amount and final ICMS in that
                                        // order.
                                        xDados.Append("<ICMS>");
                                        xDados.Append("<ICMS51>");
                                        xDados.Append("<orig>" + xLstIcms[0].orig + "</orig>");
                                        xDados.Append("<CST>" + xLstIcms[0].cst.ToString() + "</CST>");
                                        xDados.Append("<modBC>" + xLstIcms[0].modBC.ToString() + "</modBC>");
                                        xDados.Append("<pRedBC>" + xLstIcms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                        xDados.Append("<vBC>" + (xLstIcms[0].vBC.ToString() == string.Empty ? ("0.00") : xLstIcms[0].vBC.ToString("0.00").Replace(",", ".")) + "</vBC>");
                                        xDados.Append("<pICMS>" + (xLstIcms[0].percentual_icms.ToString("0.00").Replace(",", ".")) + "</pICMS>");
                                        xDados.Append("<vICMSOp>" + (xLstIcms[0].vICMSOp.ToString("0.00").Replace(",", ".")) + "</vICMSOp>");
                                        xDados.Append("<pDif>" + (xLstIcms[0].pDif.ToString("0.00").Replace(",", ".")) + "</pDif>");
                                        xDados.Append("<vICMSDif>" + (xLstIcms[0].vICMSDif.ToString("0.00").Replace(",", ".")) + "</vICMSDif>");
                                        xDados.Append("<vICMS>" + xLstIcms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        xDados.Append("</ICMS51>");
                                        xDados.Append("</ICMS>");
                                    }
                                    else if (xLstIcms[0].cst == "60")
                                    {
                                        // For CST "60", the row's vBCST and vICMSST are written
                                        // into the Ret elements, each only when greater than zero.
                                        xDados.Append("<ICMS>");
                                        xDados.Append("<ICMS60>");
                                        xDados.Append("<orig>" + xLstIcms[0].orig + "</orig>");
                                        xDados.Append("<CST>" + xLstIcms[0].cst.ToString() + "</CST>");

                                        if (xLstIcms[0].vBCST > 0)
                                        {
                                            xDados.Append("<vBCSTRet>" + xLstIcms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                        }

                                        if (xLstIcms[0].vICMSST > 0)
                                        {
                                            xDados.Append("<vICMSSTRet>" + xLstIcms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                        }
                                        xDados.Append("</ICMS60>");
                                        xDados.Append("</ICMS>");
                                    }
                                    else if (xLstIcms[0].cst == "70")
                                    {
                                        // CST "70" combines base reduction with substitution. All
                                        // fields are written, including zeros.
                                        xDados.Append("<ICMS>");
                                        xDados.Append("<ICMS70>");
                                        xDados.Append("<orig>" + xLstIcms[0].orig + "</orig>");
                                        xDados.Append("<CST>" + xLstIcms[0].cst.ToString() + "</CST>");
                                        xDados.Append("<modBC>" + xLstIcms[0].modBC.ToString() + "</modBC>");
                                        xDados.Append("<pRedBC>" + xLstIcms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                        xDados.Append("<vBC>" + (xLstIcms[0].vBC.ToString() == string.Empty ? ("0.00") : xLstIcms[0].vBC.ToString("0.00").Replace(",", ".")) + "</vBC>");
                                        xDados.Append("<pICMS>" + xLstIcms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                        xDados.Append("<vICMS>" + xLstIcms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        xDados.Append("<modBCST>" + xLstIcms[0].modBCST.ToString() + "</modBCST>");
                                        xDados.Append("<pMVAST>" + xLstIcms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                        xDados.Append("<pRedBCST>" + xLstIcms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                        xDados.Append("<vBCST>" + xLstIcms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                        xDados.Append("<pICMSST>" + xLstIcms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                        xDados.Append("<vICMSST>" + xLstIcms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                        xDados.Append("</ICMS70>");
                                        xDados.Append("</ICMS>");
                                    }
                                    else if (xLstIcms[0].cst == "Part")
                                    {
                                        // The row's cst holds the literal "Part", which selects
                                        // the partition group and is also written inside it as the
                                        // CST element.
                                        xDados.Append("<ICMS>");
                                        xDados.Append("<ICMSPart>");
                                        xDados.Append("<orig>" + xLstIcms[0].orig + "</orig>");
                                        xDados.Append("<CST>" + xLstIcms[0].cst.ToString() + "</CST>");
                                        xDados.Append("<modBC>" + xLstIcms[0].modBC.ToString() + "</modBC>");
                                        xDados.Append("<vBC>" + (xLstIcms[0].vBC.ToString() == string.Empty ? ("0.00") : xLstIcms[0].vBC.ToString("0.00").Replace(",", ".")) + "</vBC>");
                                        xDados.Append("<pRedBC>" + xLstIcms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                        xDados.Append("<pICMS>" + xLstIcms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                        xDados.Append("<vICMS>" + xLstIcms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        xDados.Append("<modBCST>" + xLstIcms[0].modBCST.ToString() + "</modBCST>");
                                        xDados.Append("<pMVAST>" + xLstIcms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                        xDados.Append("<pRedBCST>" + xLstIcms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                        xDados.Append("<vBCST>" + xLstIcms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                        xDados.Append("<pICMSST>" + xLstIcms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                        xDados.Append("<vICMSST>" + xLstIcms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                        xDados.Append("<pBCOp>" + xLstIcms[0].pBCOp.ToString("0.00").Replace(",", ".") + "</pBCOp>");
                                        xDados.Append("<UFST>" + xLstIcms[0].UFST.ToString() + "</UFST>");
                                        xDados.Append("</ICMSPart>");
                                        xDados.Append("</ICMS>");
                                    }
                                    else if (xLstIcms[0].cst == "ST")
                                    {
                                        // The literal "ST" selects the ICMSST group, which carries
                                        // retained and destination substitution values.
                                        xDados.Append("<ICMS>");
                                        xDados.Append("<ICMSST>");
                                        xDados.Append("<orig>" + xLstIcms[0].orig + "</orig>");
                                        xDados.Append("<CST>" + xLstIcms[0].cst.ToString() + "</CST>");
                                        xDados.Append("<vBCSTRet>" + (xLstIcms[0].vBCSTRet.ToString("0.00").Replace(",", ".")) + "</vBCSTRet>");
                                        xDados.Append("<vICMSSTRet>" + (xLstIcms[0].vICMSSTRet.ToString("0.00").Replace(",", ".")) + "</vICMSSTRet>");
                                        xDados.Append("<vBCSTDest>" + (xLstIcms[0].vBCSTDest.ToString("0.00").Replace(",", ".")) + "</vBCSTDest>");
                                        xDados.Append("<vICMSSTDest>" + (xLstIcms[0].vICMSSTDest.ToString("0.00").Replace(",", ".")) + "</vICMSSTDest>");
                                        xDados.Append("</ICMSST>");
                                        xDados.Append("</ICMS>");
                                    }
                                    else if (xLstIcms[0].cst == "101")
                                    {
                                        // Simples Nacional codes write CSOSN instead of CST, with
                                        // the same cst field as the value.
                                        xDados.Append("<ICMS>");
                                        xDados.Append("<ICMSSN101>");
                                        xDados.Append("<orig>" + xLstIcms[0].orig + "</orig>");
                                        xDados.Append("<CSOSN>" + xLstIcms[0].cst + "</CSOSN>");
                                        xDados.Append("<pCredSN>" + xLstIcms[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                        xDados.Append("<vCredICMSSN>" + xLstIcms[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                        xDados.Append("</ICMSSN101>");
                                        xDados.Append("</ICMS>");
                                    }
                                    else if (xLstIcms[0].cst == "102" || xLstIcms[0].cst == "103" || xLstIcms[0].cst == "300" || xLstIcms[0].cst == "400")
                                    {
                                        // CSOSN 102, 103, 300 and 400 share ICMSSN102, which
                                        // carries only origin and code.
                                        xDados.Append("<ICMS>");
                                        xDados.Append("<ICMSSN102>");
                                        xDados.Append("<orig>" + xLstIcms[0].orig + "</orig>");
                                        xDados.Append("<CSOSN>" + xLstIcms[0].cst + "</CSOSN>");
                                        xDados.Append("</ICMSSN102>");
                                        xDados.Append("</ICMS>");
                                    }
                                    else if (xLstIcms[0].cst == "201")
                                    {
                                        // For CSOSN 201, the MVA and base-reduction percentages
                                        // are written only when greater than zero, and the credit
                                        // fields follow the substitution values.
                                        xDados.Append("<ICMS>");
                                        xDados.Append("<ICMSSN201>");
                                        xDados.Append("<orig>" + xLstIcms[0].orig + "</orig>");
                                        xDados.Append("<CSOSN>" + xLstIcms[0].cst + "</CSOSN>");
                                        xDados.Append("<modBCST>" + xLstIcms[0].modBCST + "</modBCST>");
                                        if (xLstIcms[0].pMVAST > 0)
                                        {
                                            xDados.Append("<pMVAST>" + xLstIcms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                        }
                                        if (xLstIcms[0].pRedBCST > 0)
                                        {
                                            xDados.Append("<pRedBCST>" + xLstIcms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                        }
                                        xDados.Append("<vBCST>" + xLstIcms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                        xDados.Append("<pICMSST>" + xLstIcms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                        xDados.Append("<vICMSST>" + xLstIcms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                        xDados.Append("<pCredSN>" + xLstIcms[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                        xDados.Append("<vCredICMSSN>" + xLstIcms[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                        xDados.Append("</ICMSSN201>");
                                        xDados.Append("</ICMS>");
                                    }

                                    else if (xLstIcms[0].cst == "202" || xLstIcms[0].cst == "203")
                                    {
                                        // 202 and 203 share ICMSSN202, which is the 201 layout
                                        // without the credit fields.
                                        xDados.Append("<ICMS>");
                                        xDados.Append("<ICMSSN202>");
                                        xDados.Append("<orig>" + xLstIcms[0].orig + "</orig>");
                                        xDados.Append("<CSOSN>" + xLstIcms[0].cst + "</CSOSN>");
                                        xDados.Append("<modBCST>" + xLstIcms[0].modBCST + "</modBCST>");
                                        if (xLstIcms[0].pMVAST > 0)
                                        {
                                            xDados.Append("<pMVAST>" + xLstIcms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                        }
                                        if (xLstIcms[0].pRedBCST > 0)
                                        {
                                            xDados.Append("<pRedBCST>" + xLstIcms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                        }
                                        xDados.Append("<vBCST>" + xLstIcms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                        xDados.Append("<pICMSST>" + xLstIcms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                        xDados.Append("<vICMSST>" + xLstIcms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                        xDados.Append("</ICMSSN202>");
                                        xDados.Append("</ICMS>");
                                    }
                                    else if (xLstIcms[0].cst == "500")
                                    {
                                        // CSOSN 500 writes the retained substitution base and
                                        // value, including zeros.
                                        xDados.Append("<ICMS>");
                                        xDados.Append("<ICMSSN500>");
                                        xDados.Append("<orig>" + xLstIcms[0].orig + "</orig>");
                                        xDados.Append("<CSOSN>" + xLstIcms[0].cst + "</CSOSN>");
                                        xDados.Append("<vBCSTRet>" + xLstIcms[0].vBCSTRet.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                        xDados.Append("<vICMSSTRet>" + xLstIcms[0].vICMSSTRet.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                        xDados.Append("</ICMSSN500>");
                                        xDados.Append("</ICMS>");
                                    }
                                    else if (xLstIcms[0].cst == "900")
                                    {
                                        // CSOSN 900 writes the own ICMS, substitution and credit
                                        // fields. The reduction and MVA percentages appear only
                                        // when greater than zero.
                                        xDados.Append("<ICMS>");
                                        xDados.Append("<ICMSSN900>");
                                        xDados.Append("<orig>" + xLstIcms[0].orig + "</orig>");
                                        xDados.Append("<CSOSN>" + xLstIcms[0].cst + "</CSOSN>");
                                        xDados.Append("<modBC>" + xLstIcms[0].modBC.ToString() + "</modBC>");
                                        xDados.Append("<vBC>" + xLstIcms[0].vBC.ToString("0.00").Replace(",", ".") + "</vBC>");
                                        if (xLstIcms[0].pRedBC > 0)
                                        {
                                            xDados.Append("<pRedBC>" + xLstIcms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                        }
                                        xDados.Append("<pICMS>" + xLstIcms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                        xDados.Append("<vICMS>" + xLstIcms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        xDados.Append("<modBCST>" + xLstIcms[0].modBCST.ToString() + "</modBCST>");
                                        if (xLstIcms[0].pMVAST > 0)
                                        {
                                            xDados.Append("<pMVAST>" + xLstIcms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                        }
                                        if (xLstIcms[0].pRedBCST > 0)
                                        {
                                            xDados.Append("<pRedBCST>" + xLstIcms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                        }
                                        xDados.Append("<vBCST>" + xLstIcms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                        xDados.Append("<pICMSST>" + xLstIcms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                        xDados.Append("<vICMSST>" + xLstIcms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                        xDados.Append("<pCredSN>" + xLstIcms[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                        xDados.Append("<vCredICMSSN>" + xLstIcms[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                        xDados.Append("</ICMSSN900>");
                                        xDados.Append("</ICMS>");
                                    }
                                    else if (xLstIcms[0].cst == "99" || xLstIcms[0].cst == "90")
                                    {
                                        // CST 90 and 99 both go into ICMS90, which is written with
                                        // its own base, rate and value only.
                                        xDados.Append("<ICMS>");
                                        xDados.Append("<ICMS90>");
                                        xDados.Append("<orig>" + xLstIcms[0].orig + "</orig>");
                                        xDados.Append("<CST>" + xLstIcms[0].cst + "</CST>");
                                        xDados.Append("<modBC>" + xLstIcms[0].modBC + "</modBC>");
                                        xDados.Append("<vBC>" + (xLstIcms[0].vBC.ToString() == string.Empty ? ("0.00") : xLstIcms[0].vBC.ToString("0.00").Replace(",", ".")) + "</vBC>");
                                        xDados.Append("<pICMS>" + xLstIcms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                        xDados.Append("<vICMS>" + xLstIcms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                        xDados.Append("</ICMS90>");
                                        xDados.Append("</ICMS>");
                                    }
                                }
                                #endregion
                                #region IPI

                                // IPI is considered only for companies flagged industria "S", in
                                // any case. Otherwise no item gets an IPI group, whatever IPI rows
                                // exist.
                                if (xLstEmpresa[0].industria.ToUpper() == "S")
                                {
                                    GNFE_NF_Ipi xIpi = new GNFE_NF_Ipi();
                                    xIpi.cod_empresa = xNF_Header.cod_empresa;
                                    xIpi.numr_nf = int.Parse(xNF_Header.numr_nf.ToString());
                                    xIpi.numr_serie = xNF_Header.numr_serie;
                                    xIpi.item = xLstLinhas[i].item;
                                    xIpi.fk_adm_cli = iFkAdmCli;

                                    List<GNFE_NF_Ipi> xLstIpi = GNFE_NF_IpiFacade.Instance.ListGNFE_NF_Ipi(xIpi);

                                    if (xLstIpi.Count > 0)
                                    {
                                        // CSTs 00, 49, 50 and 99 go to IPITrib with base, rate and
                                        // value. Any other code on a found row goes to IPINT.
                                        if (xLstIpi[0].cst == "00" || xLstIpi[0].cst == "49" || xLstIpi[0].cst == "50" || xLstIpi[0].cst == "99")
                                        {
                                            xDados.Append("<IPI>");
                                            xDados.Append("<cEnq>" + xLstIpi[0].cenq + "</cEnq>");
                                            xDados.Append("<IPITrib>");
                                            xDados.Append("<CST>" + xLstIpi[0].cst + "</CST>");
                                            xDados.Append("<vBC>" + double.Parse(xLstIpi[0].base_ipi.ToString()).ToString("0.00").Replace(",", ".") + "</vBC>");
                                            xDados.Append("<pIPI>" + double.Parse(xLstIpi[0].percentual_ipi.ToString()).ToString("0.00").Replace(",", ".") + "</pIPI>");
                                            xDados.Append("<vIPI>" + double.Parse(xLstIpi[0].vlr_ipi.ToString()).ToString("0.00").Replace(",", ".") + "</vIPI>");
                                            xDados.Append("</IPITrib>");
                                            xDados.Append("</IPI>");
                                        }
                                        else
                                        {
                                            xDados.Append("<IPI>");
                                            xDados.Append("<cEnq>" + xLstIpi[0].cenq + "</cEnq>");
                                            xDados.Append("<IPINT>");
                                            xDados.Append("<CST>" + xLstIpi[0].cst + "</CST>");
                                            xDados.Append("</IPINT>");
                                            xDados.Append("</IPI>");
                                        }
                                    }
                                }



                                #endregion
                                #region II
                                // The import tax group is written for CFOPs starting with "3" or
                                // "7", the first digit marking foreign entries and exits, using
                                // the line's own II values.
                                if (xLstLinhas[i].cod_cfop.Substring(0, 1) == "3" || xLstLinhas[i].cod_cfop.Substring(0, 1) == "7")
                                {
                                    xDados.Append("<II>");
                                    xDados.Append("<vBC>" + xLstLinhas[i].vlr_bc_II.ToString("0.00").Replace(",", ".") + "</vBC>");
                                    xDados.Append("<vDespAdu>" + xLstLinhas[i].vlr_desp_aduan.ToString("0.00").Replace(",", ".") + "</vDespAdu>");
                                    xDados.Append("<vII>" + xLstLinhas[i].vlr_ii.ToString("0.00").Replace(",", ".") + "</vII>");
                                    xDados.Append("<vIOF>" + xLstLinhas[i].vlr_iof.ToString("0.00").Replace(",", ".") + "</vIOF>");
                                    xDados.Append("</II>");
                                }
                                #endregion

                                #region PIS
                                // PIS is looked up per item with the same keys as ICMS. The code
                                // reads the first row directly, without a count check.
                                GNFE_NF_Pis xPis = new GNFE_NF_Pis();
                                xPis.cod_empresa = xNF_Header.cod_empresa;
                                xPis.numr_nf = int.Parse(xNF_Header.numr_nf.ToString());
                                xPis.item = xLstLinhas[i].item;
                                xPis.numr_serie = xNF_Header.numr_serie;
                                xPis.fk_adm_cli = iFkAdmCli;

                                List<GNFE_NF_Pis> xLstPis = GNFE_NF_PisFacade.Instance.ListGNFE_NF_Pis(xPis);

                                xDados.Append("<PIS>");
                                // CST 01 and 02 write the percentage form, base times rate, with
                                // each value converted to double through its text form.
                                if (xLstPis[0].cst == "01" || xLstPis[0].cst == "02")
                                {
                                    xDados.Append("<PISAliq>");
                                    xDados.Append("<CST>" + xLstPis[0].cst + "</CST>");
                                    xDados.Append("<vBC>" + (xLstPis[0].base_pis.ToString() == string.Empty ? ("0.00") : double.Parse(xLstPis[0].base_pis.ToString()).ToString("0.00").Replace(",", ".")) + "</vBC>");
                                    xDados.Append("<pPIS>" + double.Parse(xLstPis[0].percentual_pis.ToString()).ToString("0.00").Replace(",", ".") + "</pPIS>");
                                    xDados.Append("<vPIS>" + double.Parse(xLstPis[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                    xDados.Append("</PISAliq>");
                                }
                                else if (xLstPis[0].cst == "03")
                                {
                                    // For CST "03", the quantity base is the line quantity with
                                    // four decimals, and the per-unit rate also uses four
                                    // decimals.
                                    xDados.Append("<PISQtde>");
                                    xDados.Append("<CST>" + xLstPis[0].cst + "</CST>");
                                    xDados.Append("<qBCProd>" + xLstLinhas[i].qtde.ToString("0.0000").Replace(",", ".") + "</qBCProd>");
                                    
                                    double vAliqProd = double.Parse(xLstPis[0].vAliqProd.ToString());
                                    xDados.Append("<vAliqProd>" + vAliqProd.ToString("0.0000").Replace(",", ".") + "</vAliqProd>");
                                    
                                    xDados.Append("<vPIS>" + double.Parse(xLstPis[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                    xDados.Append("</PISQtde>");
                                }
                                else if (xLstPis[0].cst == "04" || xLstPis[0].cst == "06" || xLstPis[0].cst == "07" || xLstPis[0].cst == "08" || xLstPis[0].cst == "09")
                                {
                                    // CSTs 04 and 06 to 09 write only the code inside PISNT.
                                    xDados.Append("<PISNT>");
                                    xDados.Append("<CST>" + xLstPis[0].cst + "</CST>");
                                    xDados.Append("</PISNT>");
                                }
                                else if (xLstPis[0].cst == "99")
                                {
                                    // CST "99" writes PISOutr with literal zero base, rate and
                                    // value, whatever the row holds.
                                    xDados.Append("<PISOutr>");
                                    xDados.Append("<CST>99</CST>");
                                    xDados.Append("<vBC>0.00</vBC>");
                                    xDados.Append("<pPIS>0.00</pPIS>");
                                    xDados.Append("<vPIS>0.00</vPIS>");
                                    xDados.Append("</PISOutr>");
                                }
                                else if (xLstPis[0].cst == "71" || xLstPis[0].cst == "49" || xLstPis[0].cst == "50")
                                {
                                    // CSTs 71, 49 and 50 also use PISOutr, but with the row's
                                    // base, rate and value.
                                    xDados.Append("<PISOutr>");
                                    xDados.Append("<CST>" + xLstPis[0].cst + "</CST>");
                                    xDados.Append("<vBC>" + (xLstPis[0].base_pis.ToString() == string.Empty ? ("0.00") : double.Parse(xLstPis[0].base_pis.ToString()).ToString("0.00").Replace(",", ".")) + "</vBC>");
                                    xDados.Append("<pPIS>" + double.Parse(xLstPis[0].percentual_pis.ToString()).ToString("0.00").Replace(",", ".") + "</pPIS>");
                                    xDados.Append("<vPIS>" + double.Parse(xLstPis[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                    xDados.Append("</PISOutr>");
                                }
                                // Any CST not listed leaves the PIS element without a child group.
                                xDados.Append("</PIS>");
                                #endregion
                                #region COFINS
                                GNFE_NF_Cofins xCofins = new GNFE_NF_Cofins();
                                xCofins.cod_empresa = xNF_Header.cod_empresa;
                                xCofins.numr_nf = int.Parse(xNF_Header.numr_nf.ToString());
                                xCofins.item = xLstLinhas[i].item;
                                xCofins.numr_serie = xNF_Header.numr_serie;
                                xCofins.fk_adm_cli = iFkAdmCli;

                                // COFINS follows the same per-item lookup and CST branches as PIS,
                                // again reading the first row.
                                List<GNFE_NF_Cofins> xLstCofins = GNFE_NF_CofinsFacade.Instance.ListGNFE_NF_Cofins(xCofins);

                                xDados.Append("<COFINS>");
                                // COFINS puts 50 in COFINSOutr, as PIS puts 50 in PISOutr.
                                if (xLstCofins[0].cst == "01" || xLstCofins[0].cst == "02")
                                {
                                    xDados.Append("<COFINSAliq>");
                                    xDados.Append("<CST>" + xLstCofins[0].cst + "</CST>");
                                    xDados.Append("<vBC>" + (xLstCofins[0].base_cofins.ToString() == string.Empty ? ("0.00") : xLstCofins[0].base_cofins.ToString("0.00").Replace(",", ".")) + "</vBC>");
                                    xDados.Append("<pCOFINS>" + xLstCofins[0].percentual_cofins.ToString("0.00").Replace(",", ".") + "</pCOFINS>");
                                    xDados.Append("<vCOFINS>" + xLstCofins[0].vlr_cofins.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                    xDados.Append("</COFINSAliq>");
                                }
                                else if (xLstCofins[0].cst == "03")
                                {
                                    // The COFINS quantity form mirrors PIS: line quantity with
                                    // four decimals and a per-unit rate converted through its text
                                    // form.
                                    xDados.Append("<COFINSQtde>");
                                    xDados.Append("<CST>" + xLstCofins[0].cst + "</CST>");
                                    xDados.Append("<qBCProd>" + xLstLinhas[i].qtde.ToString("0.0000").Replace(",", ".") + "</qBCProd>");
                                    
                                    double vAliqProd = double.Parse(xLstCofins[0].vAliqProd.ToString());
                                    
                                    xDados.Append("<vAliqProd>" + vAliqProd.ToString("0.0000").Replace(",", ".") + "</vAliqProd>");
                                    
                                    double vlr_cofins = double.Parse(xLstCofins[0].vlr_cofins.ToString());
                                    
                                    xDados.Append("<vCOFINS>" + vlr_cofins.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                    
                                    xDados.Append("</COFINSQtde>");
                                }
                                else if (xLstCofins[0].cst == "04" || xLstCofins[0].cst == "06" || xLstCofins[0].cst == "07" || xLstCofins[0].cst == "08" || xLstCofins[0].cst == "09")
                                {
                                    xDados.Append("<COFINSNT>");
                                    xDados.Append("<CST>" + xLstCofins[0].cst + "</CST>");
                                    xDados.Append("</COFINSNT>");
                                }
                                else if (xLstCofins[0].cst == "99")
                                {
                                    // CST "99" here writes the quantity form with literal zeros,
                                    // whereas PIS "99" writes the percentage form with zeros.
                                    xDados.Append("<COFINSOutr>");
                                    xDados.Append("<CST>99</CST>");
                                    xDados.Append("<qBCProd>0.0000</qBCProd>");
                                    xDados.Append("<vAliqProd>0.0000</vAliqProd>");
                                    xDados.Append("<vCOFINS>0.00</vCOFINS>");
                                    xDados.Append("</COFINSOutr>");
                                }
                                else if (xLstCofins[0].cst == "71" || xLstCofins[0].cst == "49" || xLstCofins[0].cst == "50")
                                {
                                    // For 71, 49 and 50, the row's percentage-based values are
                                    // written.
                                    xDados.Append("<COFINSOutr>");
                                    xDados.Append("<CST>" + xLstCofins[0].cst + "</CST>");
                                    xDados.Append("<vBC>" + (xLstCofins[0].base_cofins.ToString() == string.Empty ? ("0.00") : xLstCofins[0].base_cofins.ToString("0.00").Replace(",", ".")) + "</vBC>");
                                    xDados.Append("<pCOFINS>" + xLstCofins[0].percentual_cofins.ToString("0.00").Replace(",", ".") + "</pCOFINS>");
                                    xDados.Append("<vCOFINS>" + xLstCofins[0].vlr_cofins.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                    xDados.Append("</COFINSOutr>");
                                }
                                xDados.Append("</COFINS>");
                                #endregion

                                // Any service line sets bISSQN, which later adds the ISSQNtot
                                // totals. The flag is reset for each header.
                                if (xLstLinhas[i].item_servico != null && xLstLinhas[i].item_servico.ToString().ToUpper() == "S")
                                {
                                    // ISSQN values and the municipality code come from the item
                                    // line, not from the header.
                                    bISSQN = true;
                                    xDados.Append("<ISSQN>");
                                    xDados.Append("<vBC>" + xLstLinhas[i].vBaseISSQN.ToString("0.00").Replace(",", ".") + "</vBC>");
                                    xDados.Append("<vAliq>" + xLstLinhas[i].vAliqISSQN.ToString("0.00").Replace(",", ".") + "</vAliq>");
                                    xDados.Append("<vISSQN>" + xLstLinhas[i].vISSQN.ToString("0.00").Replace(",", ".") + "</vISSQN>");
                                    xDados.Append("<cMunFG>" + (xLstLinhas[i].cMunFG) + "</cMunFG>");
                                    xDados.Append("<cListServ>" + (xLstLinhas[i].cListServ) + "</cListServ>");
                                    xDados.Append("<cSitTrib>" + xLstLinhas[i].cSitTributISSQN + "</cSitTrib>");
                                    xDados.Append("</ISSQN>");
                                }

                                #region DIFEERNCA DE PARTILHA DO ICMS
                                // The interstate partition group is considered only for
                                // final-consumer invoices to another UF whose recipient indIEDest
                                // is "9".
                                if (xNF_Header.consumidor_final.ToUpper().Equals("S") && xNF_Header.uf_destinatario != xNF_Header.uf_emitente && xNF_Header.indIEDest == "9")
                                {
                                    // It also needs an ICMS row for the item and a CFOP starting
                                    // with "6" or "2". All eight values come from that row and are
                                    // written even when zero.
                                    if (xLstIcms.Count > 0 && (xLstLinhas[i].cod_cfop.Substring(0, 1).ToString() == "6" || xLstLinhas[i].cod_cfop.Substring(0, 1).ToString() == "2"))
                                    {
                                        xDados.Append("<ICMSUFDest>");

                                        xDados.Append("<vBCUFDest>" + xLstIcms[0].vBCUFDest.ToString("0.00").Replace(",", ".") + "</vBCUFDest>");
                                        xDados.Append("<pFCPUFDest>" + xLstIcms[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCPUFDest>");
                                        xDados.Append("<pICMSUFDest>" + xLstIcms[0].pICMSUFDest.ToString("0.00").Replace(",", ".") + "</pICMSUFDest>");
                                        xDados.Append("<pICMSInter>" + xLstIcms[0].pICMSInter.ToString("0.00").Replace(",", ".") + "</pICMSInter>");
                                        xDados.Append("<pICMSInterPart>" + xLstIcms[0].pICMSInterPart.ToString("0.00").Replace(",", ".") + "</pICMSInterPart>");
                                        xDados.Append("<vFCPUFDest>" + xLstIcms[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCPUFDest>");
                                        xDados.Append("<vICMSUFDest>" + xLstIcms[0].vICMSUFDest.ToString("0.00").Replace(",", ".") + "</vICMSUFDest>");
                                        xDados.Append("<vICMSUFRemet>" + xLstIcms[0].vICMSUFRemet.ToString("0.00").Replace(",", ".") + "</vICMSUFRemet>");


                                        xDados.Append("</ICMSUFDest>");
                                    }
                                }
                                #endregion
                                // imposto closes after ICMS, IPI, II, PIS, COFINS, ISSQN and the
                                // partition group, in that order.
                                xDados.Append("</imposto>");
                                // Additional product information is written after imposto and only
                                // when not empty.
                                if (xLstLinhas[i].infAdProd != string.Empty)
                                {
                                    xDados.Append("<infAdProd>" + TextoXml(xLstLinhas[i].infAdProd) + "</infAdProd>");
                                }
                                xDados.Append("</det>");


                            }//FIM LOOP- [FOR] (i)

                            #endregion PRODUTOS

                            // The totals come from the header's stored sums, not from adding up
                            // the item values written above.
                            xDados.Append("<total>");
                            xDados.Append("<ICMSTot>");
                            xDados.Append("<vBC>" + (xNF_Header.base_calc_icms.ToString() == string.Empty ? ("0.00") : xNF_Header.base_calc_icms.ToString("0.00").Replace(",", ".")) + "</vBC>");
                            xDados.Append("<vICMS>" + (xNF_Header.vlr_icms.ToString() == string.Empty ? ("0.00") : xNF_Header.vlr_icms.ToString("0.00").Replace(",", ".")) + "</vICMS>");
                            // A relief total of zero or less is written as "0.00".
                            xDados.Append("<vICMSDeson>" + (xNF_Header.vICMSDeson <= 0 ? "0.00" : xNF_Header.vICMSDeson.ToString("0.00").Replace(",", ".")) + "</vICMSDeson>");


                            // The same three conditions as the item-level partition group decide
                            // whether the header's partition totals are written.
                            if (xNF_Header.consumidor_final.ToUpper().Equals("S") && xNF_Header.uf_destinatario != xNF_Header.uf_emitente && xNF_Header.indIEDest == "9")
                            {
                                // As on the lines, only a CFOP starting with "6" or "2" counts.
                                if (xLstLinhas.Where(a => a.cod_cfop.StartsWith("6")).Count() > 0 || xLstLinhas.Where(a => a.cod_cfop.StartsWith("2")).Count() > 0)
                                {
                                    // The three partition totals are read from the header, even
                                    // though the per-item values came from each item's ICMS row.
                                    xDados.Append("<vFCPUFDest>" + (xNF_Header.vFCPUFDest.ToString("0.00").Replace(",", ".")) + "</vFCPUFDest>");
                                    xDados.Append("<vICMSUFDest>" + (xNF_Header.vICMSUFDest.ToString("0.00").Replace(",", ".")) + "</vICMSUFDest>");
                                    xDados.Append("<vICMSUFRemet>" + (xNF_Header.vICMSUFRemet.ToString("0.00").Replace(",", ".")) + "</vICMSUFRemet>");
                                }
                            }

                            // vBCST, vST and vII are formatted directly, with no empty-text
                            // fallback.
                            xDados.Append("<vBCST>" + xNF_Header.VBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                            xDados.Append("<vST>" + xNF_Header.VST.ToString("0.00").Replace(",", ".") + "</vST>");
                            // vProd uses the header's tot_produtos, so lines with indTot 0 depend
                            // on that stored sum for consistency.
                            xDados.Append("<vProd>" + xNF_Header.tot_produtos.ToString("0.00").Replace(",", ".") + "</vProd>");
                            xDados.Append("<vFrete>" + (xNF_Header.tot_frete.ToString() == string.Empty ? ("0.00") : xNF_Header.tot_frete.ToString("0.00").Replace(",", ".")) + "</vFrete>");
                            xDados.Append("<vSeg>" + (xNF_Header.tot_seguro.ToString() == string.Empty ? ("0.00") : xNF_Header.tot_seguro.ToString("0.00").Replace(",", ".")) + "</vSeg>");
                            xDados.Append("<vDesc>" + (xNF_Header.tot_desconto.ToString() == string.Empty ? ("0.00") : xNF_Header.tot_desconto.ToString("0.00").Replace(",", ".")) + "</vDesc>");
                            xDados.Append("<vII>" + xNF_Header.VII.ToString("0.00").Replace(",", ".") + "</vII>");
                            xDados.Append("<vIPI>" + (xNF_Header.vlr_ipi.ToString() == string.Empty ? ("0.00") : xNF_Header.vlr_ipi.ToString("0.00").Replace(",", ".")) + "</vIPI>");
                            xDados.Append("<vPIS>" + (xNF_Header.tot_pis.ToString() == string.Empty ? ("0.00") : xNF_Header.tot_pis.ToString("0.00").Replace(",", ".")) + "</vPIS>");
                            xDados.Append("<vCOFINS>" + (xNF_Header.tot_cofins.ToString() == string.Empty ? ("0.00") : xNF_Header.tot_cofins.ToString("0.00").Replace(",", ".")) + "</vCOFINS>");
                            xDados.Append("<vOutro>" + (xNF_Header.tot_outros.ToString() == string.Empty ? ("0.00") : xNF_Header.tot_outros.ToString("0.00").Replace(",", ".")) + "</vOutro>");
                            // vNF is the header's stored total, formatted to two decimals with a
                            // dot.
                            xDados.Append("<vNF>" + (xNF_Header.tot_nf.ToString() == string.Empty ? ("0.00") : xNF_Header.tot_nf.ToString("0.00").Replace(",", ".")) + "</vNF>");

                            // vTotTrib in the totals mirrors the per-item rule and appears only
                            // for final-consumer invoices.
                            if (xNF_Header.consumidor_final.ToUpper().Equals("S"))
                            {
                                xDados.Append("<vTotTrib>" + (xNF_Header.tot_impostos.ToString() == string.Empty ? ("0.00") : xNF_Header.tot_impostos.ToString("0.00").Replace(",", ".")) + "</vTotTrib>");
                            }

                            xDados.Append("</ICMSTot>");

                            // ISSQNtot appears only when some line of this header was a service
                            // line, with values from the header's service sums.
                            if (bISSQN == true)
                            {
                                xDados.Append("<ISSQNtot>");
                                xDados.Append("<vServ>" + xNF_Header.tot_servicos.ToString("0.00").Replace(",", ".") + "</vServ>");
                                xDados.Append("<vBC>" + xNF_Header.bc_servicos.ToString("0.00").Replace(",", ".") + "</vBC>");
                                xDados.Append("<vISS>" + xNF_Header.tot_iss.ToString("0.00").Replace(",", ".") + "</vISS>");
                                xDados.Append("<vPIS>" + xNF_Header.tot_pis_ss.ToString("0.00").Replace(",", ".") + "</vPIS>");
                                xDados.Append("<vCOFINS>" + xNF_Header.tot_cofins_ss.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                xDados.Append("</ISSQNtot>");
                            }

                            // total closes before transp, as the NFe element order requires.
                            xDados.Append("</total>");

                            xDados.Append("<transp>");
                            // An empty freight mode is written as "9".
                            xDados.Append("<modFrete>" + (xNF_Header.tp_frete.ToString() == string.Empty ? ("9") : xNF_Header.tp_frete.ToString()) + "</modFrete>");
                            // A filled carrier CNPJ and name win over the freight mode. Only when
                            // either is empty does the mode choose who is written as carrier.
                            if (xNF_Header.cnpj_transp != string.Empty && xNF_Header.nome_transp != string.Empty)
                            {
                                xDados.Append("<transporta>");
                                xDados.Append("<CNPJ>" + xNF_Header.cnpj_transp + "</CNPJ>");
                                xDados.Append("<xNome>" + TextoXml(xNF_Header.nome_transp) + "</xNome>");
                                xDados.Append("<IE>" + (xNF_Header.inscr_est_transp == string.Empty ? ("ISENTO") : xNF_Header.inscr_est_transp) + "</IE>");
                                xDados.Append("<xEnder>" + TextoXml(xNF_Header.endereco_transp) + "</xEnder>");
                                xDados.Append("<xMun>" + TextoXml(xNF_Header.municipio_transp) + "</xMun>");
                                xDados.Append("<UF>" + xNF_Header.uf_transp + "</UF>");
                                xDados.Append("</transporta>");
                            }
                            else if (xNF_Header.tp_frete.ToString() == "0")
                            {
                                // Mode "0" with no carrier writes the emitter as the carrier,
                                // reusing the emitter's CNPJ, name, IE, street and city.
                                xDados.Append("<transporta>");
                                xDados.Append("<CNPJ>" + xNF_Header.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                                xDados.Append("<xNome>" + TextoXml(xNF_Header.nome_razao_emitente) + "</xNome>");
                                xDados.Append("<IE>" + (xNF_Header.inscr_est_emitente == string.Empty ? ("ISENTO") : xNF_Header.inscr_est_emitente) + "</IE>");
                                xDados.Append("<xEnder>" + TextoXml(xNF_Header.logradouro_emitente) + "</xEnder>");
                                xDados.Append("<xMun>" + TextoXml(xNF_Header.nome_cida_emitente) + "</xMun>");
                                xDados.Append("<UF>" + xNF_Header.uf_emitente + "</UF>");
                                xDados.Append("</transporta>");
                            }
                            else if (xNF_Header.tp_frete.ToString() == "1")
                            {
                                // Mode "1" writes the recipient as carrier, choosing CNPJ over CPF
                                // and applying the same EXTERIOR rule for UF.
                                xDados.Append("<transporta>");
                                if (xNF_Header.cnpj_destinatario != null && !xNF_Header.cnpj_destinatario.Equals(string.Empty))
                                {
                                    xDados.Append("<CNPJ>" + xNF_Header.cnpj_destinatario + "</CNPJ>");
                                }
                                else if (xNF_Header.cpf_destinatario != null && !xNF_Header.cpf_destinatario.Equals(string.Empty))
                                {
                                    xDados.Append("<CPF>" + xNF_Header.cpf_destinatario + "</CPF>");
                                }
                                xDados.Append("<xNome>" + TextoXml(xNF_Header.nome_razao_destinatario) + "</xNome>");
                                xDados.Append("<IE>" + (xNF_Header.inscr_est_destinatario == string.Empty ? ("ISENTO") : xNF_Header.inscr_est_destinatario) + "</IE>");
                                xDados.Append("<xEnder>" + TextoXml(xNF_Header.logradouro_destinatario) + "</xEnder>");
                                xDados.Append("<xMun>" + TextoXml(xNF_Header.nome_cida_destinatario) + "</xMun>");
                                if (xNF_Header.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                                {
                                    xDados.Append("<UF>" + xNF_Header.uf_destinatario + "</UF>");
                                }
                                else
                                {
                                    xDados.Append("<UF>EX</UF>");
                                }
                                xDados.Append("</transporta>");
                            }
                            else if (xNF_Header.tp_frete.ToString() == "2")
                            {
                                // Mode "2" prefers the carrier's CPF and otherwise writes its
                                // CNPJ. No city is written in this group.
                                xDados.Append("<transporta>");
                                if (!string.IsNullOrEmpty(xNF_Header.cpf_transp))
                                {
                                    xDados.Append("<CPF>" + xNF_Header.cpf_transp + "</CPF>");
                                }
                                else
                                {
                                    xDados.Append("<CNPJ>" + xNF_Header.cnpj_transp + "</CNPJ>");
                                }

                                xDados.Append("<xNome>" + TextoXml(xNF_Header.nome_transp) + "</xNome>");
                                xDados.Append("<IE>" + (xNF_Header.inscr_est_transp == string.Empty ? ("ISENTO") : xNF_Header.inscr_est_transp) + "</IE>");
                                xDados.Append("<xEnder>" + TextoXml(xNF_Header.endereco_transp) + "</xEnder>");
                                xDados.Append("<UF>" + xNF_Header.uf_transp + "</UF>");
                                xDados.Append("</transporta>");
                            }
                            // One vol group is written per invoice, from the header's transport
                            // fields. Any other mode without a carrier writes no transporta, but
                            // vol is still written.
                            xDados.Append("<vol>");
                            xDados.Append("<qVol>" + xNF_Header.qtde_transp.ToString() + "</qVol>");
                            xDados.Append("<esp>" + (xNF_Header.especie_transp.ToString() == string.Empty ? (".") : TextoXml(xNF_Header.especie_transp)) + "</esp>");
                            xDados.Append("<marca>" + (xNF_Header.marca_transp.ToString() == string.Empty ? (".") : TextoXml(xNF_Header.marca_transp)) + "</marca>");
                            // nVol is the same quantity as qVol, converted with Convert.ToInt32.
                            xDados.Append("<nVol>" + Convert.ToInt32(xNF_Header.qtde_transp) + "</nVol>");
                            // Weights use three decimals with a dot; for example, 12.5 becomes
                            // "12.500".
                            xDados.Append("<pesoL>" + xNF_Header.peso_liquido_transp.ToString("0.000").Replace(",", ".") + "</pesoL>");
                            xDados.Append("<pesoB>" + xNF_Header.peso_bruto_transp.ToString("0.000").Replace(",", ".") + "</pesoB>");
                            xDados.Append("</vol>");
                            xDados.Append("</transp>");

                            // Installments are written only for finNFE "1". Other purposes never
                            // get a cobr group.
                            if (xNF_Header.finNFE == "1")
                            {
                                #region DUPLICATAS
                                GNFE_NF_Duplicatas xDupl = new GNFE_NF_Duplicatas();
                                xDupl.cod_empresa = xNF_Header.cod_empresa;
                                xDupl.numr_nf = int.Parse(xNF_Header.numr_nf.ToString());
                                xDupl.numr_serie = xNF_Header.numr_serie;
                                xDupl.fk_adm_cli = iFkAdmCli;

                                List<GNFE_NF_Duplicatas> xLstDupl = GNFE_NF_DuplicatasFacade.Instance.ListGNFE_NF_Lines(xDupl);

                                if (xLstDupl.Count > 0)
                                {
                                    xDados.Append("<cobr>");
                                    foreach (GNFE_NF_Duplicatas xDuplicata in xLstDupl)
                                    {
                                        xDados.Append("<dup>");
                                        // The installment number joins numr_dupl and item with a
                                        // slash; for example, numr_dupl 1500 and item 2 give
                                        // "1500/2".
                                        xDados.Append("<nDup>" + xDuplicata.numr_dupl + "/" + xDuplicata.item.ToString() + "</nDup>");
                                        // The due date goes through its text form and is parsed
                                        // back, then written as year-month-day.
                                        xDados.Append("<dVenc>" + DateTime.Parse(xDuplicata.dt_vencimento.ToString()).ToString("yyyy-MM-dd") + "</dVenc>");
                                        xDados.Append("<vDup>" + (xDuplicata.vlr_dupl.ToString() == string.Empty ? ("0.00") : double.Parse(xDuplicata.vlr_dupl.ToString()).ToString("0.00").Replace(",", ".")) + "</vDup>");
                                        xDados.Append("</dup>");
                                    }
                                    xDados.Append("</cobr>");
                                }
                                #endregion
                            }
                            // A complementary message that is blank after trimming is left out.
                            // Otherwise its CRLF pairs become spaces before escaping.
                            if (xNF_Header.msg_complementar.Trim() != string.Empty)
                            {
                                xDados.Append("<infAdic>");
                                xDados.Append("<infCpl>" + TextoXml(xNF_Header.msg_complementar.ToString().Replace("\r\n", " ")) + "</infCpl>");
                                xDados.Append("</infAdic>");
                            }


                            // The export group needs both the boarding UF and the boarding place;
                            // if either is null or empty, it is left out.
                            if (xNF_Header.uf_embarque != null && xNF_Header.uf_embarque != string.Empty && xNF_Header.local_embarque != null && xNF_Header.local_embarque != string.Empty)
                            {
                                xDados.Append("<exporta>");
                                xDados.Append("<UFSaidaPais>" + (xNF_Header.uf_embarque) + "</UFSaidaPais>");
                                xDados.Append("<xLocExporta>" + TextoXml(xNF_Header.local_embarque) + "</xLocExporta>");
                                xDados.Append("</exporta>");
                            }

                            // The customer's purchase order is trimmed and written inside compra.
                            if (xNF_Header.pedido_compra_cli != null && xNF_Header.pedido_compra_cli != string.Empty)
                            {
                                xDados.Append("<compra><xPed>" + TextoXml(xNF_Header.pedido_compra_cli.Trim()) + "</xPed></compra>");
                            }

                            // Closes this header's infNFe and NFe before the loop moves to the
                            // next header.
                            xDados.Append("</infNFe>");
                            xDados.Append("</NFe>");
                        }
                    }
                }
                else
                {
                    // Reached only when the header query returns no rows.
                    return "Erro ao obter dados";
                }

                // The free-text fields were escaped as they were written.
                return xDados.ToString();
            }

            catch
            {
                // Any exception while building, such as a failing query or a value that cannot be
                // parsed, discards the partial buffer and returns null.
                return null;
            }
        }
    }
}
