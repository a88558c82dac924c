/*
 * Turns stored invoice headers for one company into NF-e 4.00 XML files in a target folder, one
 * header at a time. A header that already carries receipt content is written out directly from
 * that content. Any other header is assembled tag by tag into a string from its item, tax,
 * reference and payment rows, then parsed and saved as a temporary file. That file is signed,
 * paired with a receipt protocol and turned into a distribution file before the temporary copy is
 * removed. The company row read once up front supplies layout, environment, decimals and regime
 * defaults to every note.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Windows.Forms;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using ProjetoWeb.business;
using ProjetoWeb.controller;
using System.Text;


namespace ObdeVo
{
    public partial class GerarXMLEnvioNF
    {
        /// <summary>
        /// Walks every header returned for the company, optional number and optional series, and
        /// writes one file per header. iArquivosGerados is only ever incremented, never reset, so
        /// the caller sees its starting value plus the number of files written; sArquivoGerado ends
        /// up holding the path of the last file produced. An exception while writing a file is
        /// rethrown as a new Exception carrying only the original message, which also stops the
        /// loop, so later headers in the list get no file.
        /// </summary>
        public void GerarArquivosEnvioNFEIndividual_V4_0_ComRecibo(DateTime? dInicial, DateTime? dFinal, string sCaminhoGravarXML, int iEmpresa, int? iNumr_NF, ref int iArquivosGerados, ref string sArquivoGerado, string sSerieNF, int? iFkAdmCli)
        {
            // Tracks whether any item of the current note is a service; once true it makes the
            // totals section emit an ISSQNtot group. It is cleared again at the top of each loop
            // pass so one note's services never leak into the next note's totals.
            bool preenche_issqn = false;
            // The filter object fixes company and client scope for the header listing; number and
            // series are added below only when they are supplied, so leaving them out widens the
            // listing.
            GNFE_NF_Header filtroHeader = new GNFE_NF_Header();
            filtroHeader.cod_empresa = iEmpresa;
            filtroHeader.fk_adm_cli = iFkAdmCli;

            // When no note number is given the number field is left as the filter was constructed,
            // so the listing is not narrowed by number at this point.
            if (iNumr_NF.HasValue)
                filtroHeader.numr_nf = iNumr_NF;

            // The comparison is against the empty string only, so an empty argument leaves the
            // series unfiltered while a null argument passes the test and is assigned to the
            // filter as null.
            if (sSerieNF != String.Empty)
                filtroHeader.numr_serie = sSerieNF;

            // The company row is looked up with the same company code and client key as the
            // headers, so both listings refer to the same emitter.
            Empresa empresa = new Empresa();
            empresa.cod_emp = iEmpresa;
            empresa.fk_adm_cli = iFkAdmCli;
            // Every assembled note later reads element 0 of this list (print layout, environment,
            // decimals, regime flags, signing CNPJ), so at least one row must come back whenever a
            // header reaches the assembly path; the receipt shortcut above it never reads this
            // list.
            var empresaDataSet = EmpresaFacade.Instance.ListEmpresa(empresa);

            // Each returned header becomes one output file; the loop below processes them in the
            // order the listing returns them.
            var listagnfe_nf_header = GNFE_NF_HeaderFacade.Instance.ListGNFE_NF_Header(filtroHeader);
            // With no matching header nothing is written and both ref arguments keep the values
            // the caller passed in.
            if (listagnfe_nf_header.Count > 0)
            {
                foreach (var item in listagnfe_nf_header)
                {
                    // Reset per note: the flag is set to true inside the item loop only when an
                    // item is marked as a service.
                    preenche_issqn = false;
                    // A fresh helper per note supplies the random-looking numeric code and the
                    // check digit used in the access key.
                    UnitxtTOxmlClass unitxt = new UnitxtTOxmlClass();

                    // The helper's number for this note is padded to eight digits with leading
                    // zeros, so a result of 1234 becomes "00001234". The cast on numr_nf requires
                    // it to hold a value; a null note number throws InvalidOperationException
                    // here. The same string goes into the key and into cNF, and the two must
                    // match.
                    string cCodigoNumerico = unitxt.GerarCodigoNumerico((int)item.numr_nf).ToString("00000000");
                    // Builds the 43-character key body: 2 state digits from the start of
                    // cod_municio_uf, 4 digits of year and month from the emission date, 14 CNPJ
                    // digits after stripping dots, dashes and slashes, "55" for the model, 3
                    // series digits, 9 note digits, "1" for the emission type and the 8-digit
                    // code, 2+4+14+2+3+9+1+8 = 43. For series "2" and note 457 the middle parts
                    // are "002" and "000000457". Substring throws if fewer than 2 state characters
                    // or 14 CNPJ digits remain.
                    string cChaveGerada = item.cod_municio_uf.Substring(0, 2) + item.data_emissao.ToString("yyMM") + item.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "").Substring(0, 14) + "55" + int.Parse(item.numr_serie.ToString()).ToString("000") + int.Parse(item.numr_nf.ToString()).ToString("000000000") + "1" + cCodigoNumerico;
                    // The helper derives a single digit from the 43-character body; appending it
                    // gives the 44-character key used in the Id attribute, the cDV tag and every
                    // file name this method writes.
                    int iDigito = unitxt.GerarDigito(cChaveGerada);
                    string sDigito = iDigito.ToString();
                    
                    // A non-empty stored receipt means this note already has a final document, so
                    // it is written to disk as-is and the whole assembly below is skipped by the
                    // continue at the end of this block.
                    if (item.conteudo_xml_recibo != String.Empty)
                    {
                        //Gerar o arquivo com o recibo utilizando o conteúdo do recibo gerado
                        XmlDocument Document = new XmlDocument();
                        // With no resolver the parser does not fetch any external DTD or entity
                        // referenced by the stored text while loading it.
                        Document.XmlResolver = null;
                        // Ampersands are turned into entity form before parsing, and an XML
                        // declaration sitting directly in front of a protNFe element is removed,
                        // since a declaration is only legal at the very start of a document and
                        // one embedded before protNFe would make LoadXml fail.
                        Document.LoadXml(item.conteudo_xml_recibo.Replace("&", "&amp;").Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?><protNFe", "<protNFe"));

                        try
                        {
                            // The folder is created on demand; CreateDirectory also creates any
                            // missing parent folders of the path.
                            if (!Directory.Exists(sCaminhoGravarXML))
                                Directory.CreateDirectory(sCaminhoGravarXML);

                            // The file name is the folder, a hard-coded backslash, the
                            // 44-character key and the suffix held in ExtXmlRet.ProcNFe, so
                            // writing the same note twice overwrites the earlier file.
                            sArquivoGerado = sCaminhoGravarXML + "\\" + cChaveGerada + sDigito + ExtXmlRet.ProcNFe;
                            // The writer is disposed at the end of the using block, which flushes
                            // and closes the file before the count is incremented.
                            using (var xw = new XmlTextWriter(sArquivoGerado, Encoding.UTF8))
                            {
                                // No indentation is added when saving, so the element text is
                                // written without extra whitespace inserted between nodes.
                                xw.Formatting = Formatting.None;
                                Document.Save(xw);
                            }

                            // The counter moves only after Save returns, so a failed write leaves
                            // it unchanged.
                            iArquivosGerados = iArquivosGerados + 1;
                            // Skips the assembly path for this header and moves on to the next
                            // one.
                            continue;
                        }
                        catch (Exception ex)
                        {
                            // Folder creation and write errors surface as a plain Exception with
                            // this prefix plus the original message; the original exception is not
                            // attached as the inner exception.
                            throw new Exception("Erro ao gerar o arquivo! Detalhe: " + ex.Message);
                        }
                    }

                    // The whole note is built as raw text; values are concatenated directly, and
                    // only fields passed through TextoXml get any treatment, so other fields must
                    // already contain text that is valid inside an element.
                    System.Text.StringBuilder linha = new System.Text.StringBuilder();
                    linha.Append("<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                    // The Id attribute is "NFe" followed by the 44-character key, so it changes
                    // whenever any part of the key changes.
                    linha.Append("<infNFe versao=\"4.00\" Id=\"NFe" + cChaveGerada + sDigito +  "\" >");

                    // VEM DA TABELA DE NOTAS FISCAIS DE SAIDA
                    linha.Append("<ide>");
                    // Must equal the first two key characters, which is why it takes the same two
                    // characters of cod_municio_uf.
                    linha.Append("<cUF>" + item.cod_municio_uf.Substring(0, 2) + "</cUF>");
                    // Reuses the exact eight-digit code embedded in the key, keeping cNF and the
                    // key consistent.
                    linha.Append("<cNF>" + cCodigoNumerico + "</cNF>");
                    // Cedilla and a-tilde are swapped for plain letters before TextoXml, so those
                    // two characters never reach the nature-of-operation text; other accented
                    // characters are left to TextoXml.
                    linha.Append("<natOp>" + TextoXml(item.natureza_operacao.Replace("ç", "c").Replace("ã", "a")) + "</natOp>");
                    linha.Append("<mod>55</mod>");
                    // The series is written as stored, without the zero padding used inside the
                    // key, so "2" appears here as "2" while the key holds "002".
                    linha.Append("<serie>" + item.numr_serie + "</serie>");
                    linha.Append("<nNF>" + item.numr_nf.ToString() + "</nNF>");
                    // The zzz specifier appends the local machine's UTC offset with a colon, so a
                    // local time three hours behind UTC prints like "...T14:05:09-03:00".
                    linha.Append("<dhEmi>" + item.data_emissao.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</dhEmi>");
                    // The exit date is optional: DateTime.MinValue stands for no date, and any
                    // exception while formatting is swallowed so the tag is simply left out.
                    try
                    {
                        if (item.data_saida != DateTime.MinValue)
                            linha.Append("<dhSaiEnt>" + item.data_saida.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</dhSaiEnt>");
                    }
                    catch { }
                    // tpNF and idDest are copied from the header as stored, with no translation in
                    // this method.
                    linha.Append("<tpNF>" + item.tp_nf + "</tpNF>");
                    linha.Append("<idDest>" + item.idDest + "</idDest>");
                    // cMunFG uses the header's IBGE city code, separate from the two-character
                    // state prefix used for cUF.
                    linha.Append("<cMunFG>" + item.cod_cidade_ibge.ToString() + "</cMunFG>");
                    // Layout "R" maps to print type 1 and any other layout value to 2; Equals is
                    // called on the field, so layout_danfe must not be null.
                    linha.Append("<tpImp>" + (empresaDataSet[0].layout_danfe.Equals("R") ? "1" : "2") + "</tpImp>");
                    // Fixed at 1 to match the "1" placed in the key; changing one without the
                    // other breaks the key.
                    linha.Append("<tpEmis>1</tpEmis>");
                    // The check digit computed for the key, as a single character.
                    linha.Append("<cDV>" + sDigito + "</cDV>");
                    // Environment code comes from the company row, so every note of a run goes to
                    // the same environment.
                    linha.Append("<tpAmb>" + empresaDataSet[0].tipo_ambiente_nfe.ToString() + "</tpAmb>");
                    // finNFE also drives the reference blocks below: "1" coupons, "2" a referenced
                    // note looked up by number, "4" a comma list of keys.
                    linha.Append("<finNFe>" + item.finNFE + "</finNFe>");

                    // Only the value "S" marks a final consumer (1); anything else, including
                    // lowercase "s", yields 0, while the later final-consumer checks uppercase the
                    // field first.
                    linha.Append("<indFinal>" + (!item.consumidor_final.Equals("S") ? "0" : "1") + "</indFinal>");
                    // indPres is copied as stored and decides below whether an intermediary flag
                    // is written.
                    linha.Append("<indPres>" + item.indPres + "</indPres>");

                    // For presence codes 2, 3, 4 and 9 an intermediary indicator is required: 1
                    // when both intermediary CNPJ and name are filled, otherwise 0. The same
                    // condition later decides whether infIntermed is written, so the flag and the
                    // block stay consistent.
                    if (item.indPres == "2" || item.indPres == "3" || item.indPres == "4" || item.indPres == "9")
                    {
                        if (!item.cnpj_intermediador.Equals("") && !item.nome_intermediador.Equals(""))
                            linha.Append("<indIntermed>1</indIntermed>");
                        else
                            linha.Append("<indIntermed>0</indIntermed>");
                    }

                    // Emission process and process version are fixed values for every note
                    // produced here.
                    linha.Append("<procEmi>0</procEmi>");
                    linha.Append("<verProc>NFE MODULOS</verProc>");

                    // Normal notes (finNFE "1") reference each fiscal coupon row stored for the
                    // note, one NFref per coupon.
                    if (item.finNFE.Equals("1"))
                    {
                        // The nullable note number is converted through its string form; a null
                        // number gives an empty string and int.Parse throws FormatException.
                        GNFE_NF_Cupom c = new GNFE_NF_Cupom { cod_empresa = item.cod_empresa, numr_nf = int.Parse(item.numr_nf.ToString()), numr_serie = item.numr_serie, fk_adm_cli = iFkAdmCli };
                        var listagnfe_nf_cupom = GNFE_NF_CupomFacade.Instance.ListGNFE_NF_Cupom(c);
                        if (listagnfe_nf_cupom.Count > 0)
                        {
                            // Each coupon row becomes its own NFref with model, ECF number and COO
                            // counter, in listing order.
                            foreach (var referencia in listagnfe_nf_cupom)
                            {
                                linha.Append("<NFref>");
                                linha.Append("<refECF>");
                                linha.Append("<mod>" + referencia.mod_doc_fiscal + "</mod>");
                                linha.Append("<nECF>" + referencia.numr_ecf + "</nECF>");
                                linha.Append("<nCOO>" + referencia.numr_coo + "</nCOO>");
                                linha.Append("</refECF>");
                                linha.Append("</NFref>");
                            }
                        }
                    }

                    // For finNFE "2" the referenced note is looked up by the header's
                    // nf_referenciada number, with the series taken from the sSerieNF argument
                    // rather than from this header.
                    if (item.finNFE.Equals("2"))
                    {
                        GNFE_NF_Header gnfe = new GNFE_NF_Header();
                        gnfe.numr_nf = item.nf_referenciada;
                        gnfe.numr_serie = sSerieNF;
                        gnfe.cod_empresa = item.cod_empresa;
                        gnfe.fk_adm_cli = iFkAdmCli;
                        var notaReferenciada = GNFE_NF_HeaderFacade.Instance.ListGNFE_NF_Header(gnfe);

                        // Only the first match is used, and only when it already has an access
                        // key; otherwise no reference is written for this note.
                        if (notaReferenciada.Count > 0 && !string.IsNullOrEmpty(notaReferenciada[0].chave_acesso))
                        {
                            linha.Append("<NFref>");
                            linha.Append("<refNFe>" + notaReferenciada[0].chave_acesso + "</refNFe>");
                            linha.Append("</NFref>");
                        }
                    }

                    // For finNFE "4" the stored references are a comma-separated key list; empty
                    // pieces are skipped, so "K1,,K2," yields two NFref elements. Pieces are not
                    // trimmed, so spaces around commas end up inside refNFe.
                    if (item.finNFE.Equals("4"))
                    {
                        string[] referenciasNotas = item.chave_acesso_nf_ref.Split(',');
                        foreach (string chave in referenciasNotas)
                        {
                            if (!string.IsNullOrEmpty(chave))
                            {
                                linha.Append("<NFref>");
                                linha.Append("<refNFe>" + chave + "</refNFe>");
                                linha.Append("</NFref>");
                            }
                        }
                    }

                    // The note's item rows are listed here only to collect export references; they
                    // are listed again below for the det section.
                    GNFE_NF_Lines filtroLines = new GNFE_NF_Lines { cod_empresa = item.cod_empresa, numr_nf = int.Parse(item.numr_nf.ToString()), numr_serie = item.numr_serie, fk_adm_cli = iFkAdmCli };
                    // Holds the trimmed keys already written, so two items pointing at the same
                    // export key produce one NFref, not two.
                    List<string> chavesProcessadas = new List<string>();
                    var listagnfe_nf_lines_ref = GNFE_NF_LinesFacade.Instance.ListGNFE_NF_Lines(filtroLines);
                    if (listagnfe_nf_lines_ref.Count > 0)
                    {
                        for (int d = 0; d < listagnfe_nf_lines_ref.Count; d++)
                        {
                            // An item contributes a reference when its CFOP starts with "7", its
                            // trimmed export key is non-empty and not "0", and the key has not
                            // been written yet. Trim is called on the key, so
                            // exportacao_chave_acesso must not be null.
                            if ((listagnfe_nf_lines_ref[d].cod_cfop.StartsWith("7"))
                                && (!string.IsNullOrEmpty(listagnfe_nf_lines_ref[d].exportacao_chave_acesso.Trim()))
                                && (listagnfe_nf_lines_ref[d].exportacao_chave_acesso.Trim() != "0")
                                && (!chavesProcessadas.Contains(listagnfe_nf_lines_ref[d].exportacao_chave_acesso.Trim()))
                                )
                            {
                                linha.Append("<NFref>");
                                linha.Append("<refNFe>" + listagnfe_nf_lines_ref[d].exportacao_chave_acesso.Trim() + "</refNFe>");
                                linha.Append("</NFref>");
                                // The trimmed key is recorded right after writing so the duplicate
                                // check above compares like with like.
                                chavesProcessadas.Add(listagnfe_nf_lines_ref[d].exportacao_chave_acesso.Trim());
                            }
                        }
                    }

                    // Closes ide after all reference variants; the NFref elements must stay inside
                    // it.
                    linha.Append("</ide>");

                    linha.Append("<emit>");
                    // The emitter CNPJ is stripped of dots, dashes and slashes, matching the
                    // cleaning used for the key but without the 14-character cut.
                    linha.Append("<CNPJ>" + item.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                    linha.Append("<xNome>" + TextoXml(item.nome_razao_emitente) + "</xNome>");
                    linha.Append("<xFant>" + TextoXml(item.nome_fantasia_emitente) + "</xFant>");
                    linha.Append("<enderEmit>");
                    linha.Append("<xLgr>" + TextoXml(item.logradouro_emitente) + "</xLgr>");
                    linha.Append("<nro>" + TextoXml(item.numero_emitente) + "</nro>");
                    linha.Append("<xBairro>" + TextoXml(item.bairro_emitente) + "</xBairro>");
                    linha.Append("<cMun>" + item.ibge_municipio_emitente + "</cMun>");
                    linha.Append("<xMun>" + TextoXml(item.nome_cida_emitente) + "</xMun>");
                    linha.Append("<UF>" + item.uf_emitente + "</UF>");
                    linha.Append("<CEP>" + item.cep_emitente + "</CEP>");
                    linha.Append("<cPais>1058</cPais>");
                    linha.Append("<xPais>BRASIL</xPais>");
                    // An empty phone is replaced by a single dot so the tag is never empty.
                    linha.Append("<fone>" + (item.telefone_emitente.ToString() != string.Empty ? item.telefone_emitente : ".") + "</fone>");
                    linha.Append("</enderEmit>");
                    // An empty state registration is written as "ISENTO".
                    linha.Append("<IE>" + (item.inscr_est_emitente != String.Empty ? item.inscr_est_emitente : "ISENTO") + "</IE>");

                    // The substitute-taxpayer registration is written only when non-empty; a null
                    // value passes this test and is appended as empty text.
                    if (item.iesubtribut != String.Empty)
                        linha.Append("<IEST>" + item.iesubtribut + "</IEST>");

                    // A CRT stored on the header wins. Otherwise it is derived from the company:
                    // simples "S" with simples_exced_fat not "S" gives 1; simples_exced_fat "S"
                    // gives 2 whatever simples holds; anything else gives 3. Example: simples "N",
                    // exceeded "N" gives 3.
                    if (item.crt != null && item.crt != string.Empty)
                        linha.Append("<CRT>" + item.crt + "</CRT>");
                    else
                        linha.Append("<CRT>" + (empresaDataSet[0].simples == "S" && empresaDataSet[0].simples_exced_fat != "S" ? "1" : (empresaDataSet[0].simples_exced_fat == "S" ? "2" : "3")) + "</CRT>");

                    linha.Append("</emit>");

                    //TAGS E CAMPOS DO DESTINATARIO GERAL
                    linha.Append("<dest>");
                    // Recipient identity: CNPJ if present, else CPF, else for a city named
                    // EXTERIOR the state-registration field is written as idEstrangeiro; a
                    // domestic recipient with neither document gets no identity tag.
                    if (item.cnpj_destinatario != null && !item.cnpj_destinatario.Equals(string.Empty))
                        linha.Append("<CNPJ>" + item.cnpj_destinatario + "</CNPJ>");
                    else if (item.cpf_destinatario != null && !item.cpf_destinatario.Equals(string.Empty))
                        linha.Append("<CPF>" + item.cpf_destinatario + "</CPF>");
                    else if (item.nome_cida_destinatario.ToUpper() == "EXTERIOR")
                        linha.Append("<idEstrangeiro>" + item.inscr_est_destinatario + "</idEstrangeiro>");

                    // Uppercase U-acute is swapped for plain U before TextoXml; other accented
                    // characters are left to TextoXml.
                    linha.Append("<xNome>" + TextoXml(item.nome_razao_destinatario.ToString().Replace("Ú", "U")) + "</xNome>");
                    linha.Append("<enderDest>");
                    linha.Append("<xLgr>" + TextoXml(item.logradouro_destinatario) + "</xLgr>");
                    linha.Append("<nro>" + TextoXml(item.numero_destinatario) + "</nro>");

                    // A foreign recipient, recognised only by the city name EXTERIOR in any letter
                    // case, gets the fixed neighbourhood "EX".
                    if (item.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                        linha.Append("<xBairro>" + TextoXml(item.bairro_destinatario) + "</xBairro>");
                    else
                        linha.Append("<xBairro>EX</xBairro>");
                    
                    // City code and city name are copied for both domestic and foreign recipients.
                    linha.Append("<cMun>" + item.ibge_municipio_destinatario + "</cMun>");
                    linha.Append("<xMun>" + TextoXml(item.nome_cida_destinatario) + "</xMun>");

                    // Foreign recipients get "EX" as state; domestic ones get the stored state.
                    if (item.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                        linha.Append("<UF>" + item.uf_destinatario + "</UF>");
                    else
                        linha.Append("<UF>EX</UF>");

                    linha.Append("<CEP>" + item.cep_destinatario + "</CEP>");
                    // The country code is taken from cod_pais_emitenmte, while the country name
                    // comes from nome_pais_destinatario.
                    linha.Append("<cPais>" + item.cod_pais_emitenmte + "</cPais>");
                    linha.Append("<xPais>" + TextoXml(item.nome_pais_destinatario) + "</xPais>");
                    // An empty recipient phone becomes a single dot, as for the emitter.
                    linha.Append("<fone>" + (item.telefone_destinatario.ToString() != string.Empty ? item.telefone_destinatario : ".") + "</fone>");
                    linha.Append("</enderDest>");

                    // indIEDest is written for every recipient, foreign ones included.
                    linha.Append("<indIEDest>" + item.indIEDest + "</indIEDest>");
                    // The recipient state registration is written only for domestic recipients
                    // whose indIEDest is 1 or 9 and whose registration is not empty.
                    if (item.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                    {
                        if ((item.indIEDest == "1") || (item.indIEDest == "9"))
                        {
                            if (item.inscr_est_destinatario.ToString() != string.Empty)
                                linha.Append("<IE>" + (item.inscr_est_destinatario.ToString() != string.Empty ? item.inscr_est_destinatario.ToString() : "ISENTO") + "</IE>");
                        }
                    }

                    // SUFRAMA registration is added only when present.
                    if (item.inscricao_suframa != null && item.inscricao_suframa != string.Empty)
                        linha.Append("<ISUF>" + item.inscricao_suframa + "</ISUF>");

                    // Pickup and delivery groups are appended right after dest, followed by the
                    // authorised downloaders.
                    linha.Append("</dest>");

                    // TAGS E CAMPOS PARA RETIRADA
                    IdentificacaoLocalRetirada_Grupo_F(ref linha, item);

                    // TAGS E CAMPOS PARA ENTREGA
                    IdentificacaoLocalEntrega_Grupo_G(ref linha, item);

                    // A comma-separated list on the company row names who may download the XML;
                    // each 11-character piece is written as CPF and every other length as CNPJ,
                    // all inside a single autXML element.
                    if (!string.IsNullOrEmpty(empresaDataSet[0].cpf_cnpj_download_xml))
                    {
                        linha.Append("<autXML>");
                        string[] cpfcnpj = empresaDataSet[0].cpf_cnpj_download_xml.Split(',');
                        foreach (string cnpjcpf in cpfcnpj)
                        {
                            // Length is the only test, so pieces with spaces or punctuation fall
                            // into the CNPJ branch.
                            if (cnpjcpf.Length == 11)
                                linha.Append("<CPF>" + cnpjcpf + "</CPF>");
                            else
                                linha.Append("<CNPJ>" + cnpjcpf + "</CNPJ>");
                        }
                        // Closes the one autXML element that wraps every listed identifier.
                        linha.Append("</autXML>");
                    }

                    // TAGS E CAMPOS DA GNFE_NF_ITENS
                    GNFE_NF_Lines filtroLinesItens = new GNFE_NF_Lines { cod_empresa = item.cod_empresa, numr_nf = int.Parse(item.numr_nf.ToString()), numr_serie = item.numr_serie, fk_adm_cli = iFkAdmCli };
                    // An empty list produces no det elements and also skips the totals, transport,
                    // billing, payment and additional sections, leaving only the head of the note
                    // for LoadXml below.
                    var listagnfe_nf_lines = GNFE_NF_LinesFacade.Instance.ListGNFE_NF_Lines(filtroLinesItens);
                    if (listagnfe_nf_lines.Count > 0)
                    {
                        // nItem is the 1-based position in the listing, not the row's own item
                        // field, so row order decides item numbers.
                        for (int i = 0; i < listagnfe_nf_lines.Count; i++)
                        {
                            linha.Append("<det nItem=\"" + (i + 1).ToString() + "\">");
                            linha.Append("<prod>");

                            // Product code falls back to the description cut to 60 characters when
                            // the code is empty.
                            linha.Append("<cProd>" + TextoXml((listagnfe_nf_lines[i].cod_produto != string.Empty ? listagnfe_nf_lines[i].cod_produto : (listagnfe_nf_lines[i].dsc_produto.Length > 60 ? listagnfe_nf_lines[i].dsc_produto.Substring(0, 60) : listagnfe_nf_lines[i].dsc_produto))) + "</cProd>");

                            // When the company flag is "S" the stored barcode is used; an empty or
                            // missing barcode, or the flag not set, gives the literal "SEM GTIN".
                            if (empresaDataSet[0].envia_cean_xml == "S")
                            {
                                // The empty-string test runs before the null test, so both orders
                                // yield "SEM GTIN" for a null barcode.
                                if ((listagnfe_nf_lines[i].cean != string.Empty) && (listagnfe_nf_lines[i].cean != null))
                                    linha.Append("<cEAN>" + listagnfe_nf_lines[i].cean + "</cEAN>");
                                else
                                    linha.Append("<cEAN>SEM GTIN</cEAN>");
                            }
                            else
                                linha.Append("<cEAN>SEM GTIN</cEAN>");

                            // Description is trimmed and hyphens become spaces before TextoXml.
                            linha.Append("<xProd>" + TextoXml(listagnfe_nf_lines[i].dsc_produto.ToString().Trim().Replace("-", " ")) + "</xProd>");

                            // An empty NCM is replaced by "99".
                            linha.Append("<NCM>" + (listagnfe_nf_lines[i].cod_ncm != string.Empty ? listagnfe_nf_lines[i].cod_ncm : "99") + "</NCM>");

                            // ICMS rows are read per item; only the first row is used below, both
                            // for CEST and for the tax group.
                            GNFE_NF_Icms filtroICMS = new GNFE_NF_Icms { cod_empresa = item.cod_empresa, numr_nf = int.Parse(item.numr_nf.ToString()), item = listagnfe_nf_lines[i].item, numr_serie = item.numr_serie, fk_adm_cli = iFkAdmCli };
                            var listagnfe_nf_icms = GNFE_NF_IcmsFacade.Instance.ListGNFE_NF_Icms(filtroICMS);

                            // CEST is written only for CST values 10, 30, 60, 70, 90, 201, 202,
                            // 203, 500, and 900 when its ST value is positive, and only if the row
                            // has a CEST; other CSTs never carry it.
                            if (listagnfe_nf_icms.Count > 0 && (listagnfe_nf_icms[0].cst == "10" || listagnfe_nf_icms[0].cst == "30" || listagnfe_nf_icms[0].cst == "60" || listagnfe_nf_icms[0].cst == "70" || listagnfe_nf_icms[0].cst == "90" || listagnfe_nf_icms[0].cst == "201" || listagnfe_nf_icms[0].cst == "202" || listagnfe_nf_icms[0].cst == "203" || listagnfe_nf_icms[0].cst == "500" || (listagnfe_nf_icms[0].cst == "900" && listagnfe_nf_icms[0].vICMSST > 0)))
                            {
                                if (!string.IsNullOrEmpty(listagnfe_nf_icms[0].cest))
                                    linha.Append("<CEST>" + listagnfe_nf_icms[0].cest + "</CEST>");
                            }

                            // Scale indicator, manufacturer CNPJ and benefit code are optional and
                            // written only when present.
                            if (!string.IsNullOrEmpty(listagnfe_nf_lines[i].escala_relevante))
                                linha.Append("<indEscala>" + listagnfe_nf_lines[i].escala_relevante + "</indEscala>");

                            if (!string.IsNullOrEmpty(listagnfe_nf_lines[i].cnpj_fabricante))
                                linha.Append("<CNPJFab>" + listagnfe_nf_lines[i].cnpj_fabricante + "</CNPJFab>");

                            if (!string.IsNullOrEmpty(listagnfe_nf_lines[i].codigo_beneficio_fiscal))
                                linha.Append("<cBenef>" + listagnfe_nf_lines[i].codigo_beneficio_fiscal + "</cBenef>");

                            linha.Append("<CFOP>" + listagnfe_nf_lines[i].cod_cfop + "</CFOP>");
                            // An empty commercial unit is written as "COM".
                            linha.Append("<uCom>" + (listagnfe_nf_lines[i].cod_unidade_medida != string.Empty ? listagnfe_nf_lines[i].cod_unidade_medida : "COM") + "</uCom>");
                            // Quantity is formatted with four decimals and any comma separator
                            // from the current culture is turned into a dot, so 2.5 becomes
                            // "2.5000" on a comma-decimal machine as well.
                            linha.Append("<qCom>" + listagnfe_nf_lines[i].qtde.ToString("0.0000").Replace(",", ".") + "</qCom>");

                            // Unit price precision follows the company: more than 2 decimals
                            // builds a pattern with that many zeros, so 6 gives "0.000000"; 2 or
                            // fewer still uses four decimals.
                            if (empresaDataSet[0].casas_decimais > 2)
                                linha.Append("<vUnCom>" + listagnfe_nf_lines[i].vlr_unitario.ToString("0." + new string('0', empresaDataSet[0].casas_decimais)).Replace(",", ".") + "</vUnCom>");
                            else
                                linha.Append("<vUnCom>" + listagnfe_nf_lines[i].vlr_unitario.ToString("0.0000").Replace(",", ".") + "</vUnCom>");

                            // Line total with two decimals; the same value is divided below when a
                            // conversion factor is present.
                            linha.Append("<vProd>" + listagnfe_nf_lines[i].total_produto.ToString("0.00").Replace(",", ".") + "</vProd>");

                            // The tributary barcode follows exactly the same rule as cEAN above,
                            // so both always agree.
                            if (empresaDataSet[0].envia_cean_xml == "S")
                            {
                                if ((listagnfe_nf_lines[i].cean != string.Empty) && (listagnfe_nf_lines[i].cean != null))
                                    linha.Append("<cEANTrib>" + listagnfe_nf_lines[i].cean + "</cEANTrib>");
                                else
                                    linha.Append("<cEANTrib>SEM GTIN</cEANTrib>");
                            }
                            else
                                linha.Append("<cEANTrib>SEM GTIN</cEANTrib>");
                            
                            // Taxable unit price starts as the commercial unit price and is
                            // recomputed only when a conversion factor is applied.
                            double vUnTrib = listagnfe_nf_lines[i].vlr_unitario;

                            // Without a tributary unit the tributary unit and quantity repeat the
                            // commercial ones.
                            if (string.IsNullOrEmpty(listagnfe_nf_lines[i].cod_unidade_tributaria))
                            {
                                linha.Append("<uTrib>" + (listagnfe_nf_lines[i].cod_unidade_medida != string.Empty ? listagnfe_nf_lines[i].cod_unidade_medida : "COM") + "</uTrib>");
                                linha.Append("<qTrib>" + listagnfe_nf_lines[i].qtde.ToString("0.0000").Replace(",", ".") + "</qTrib>");
                            }
                            else
                            {
                                linha.Append("<uTrib>" + (listagnfe_nf_lines[i].cod_unidade_tributaria != string.Empty ? listagnfe_nf_lines[i].cod_unidade_tributaria : "COM") + "</uTrib>");

                                // A tributary unit without a factor keeps the commercial quantity.
                                if (listagnfe_nf_lines[i].fator_conversao_unidade == null)
                                {
                                    linha.Append("<qTrib>" + listagnfe_nf_lines[i].qtde.ToString("0.0000").Replace(",", ".") + "</qTrib>");
                                }
                                else
                                {
                                    // Tributary quantity is factor times quantity: a factor of 12
                                    // on 3 units gives 36.0000.
                                    double valor = (double)(listagnfe_nf_lines[i].fator_conversao_unidade * listagnfe_nf_lines[i].qtde);

                                    linha.Append("<qTrib>" + valor.ToString("0.0000").Replace(",", ".") + "</qTrib>");

                                    // The tributary unit price is the line total over the
                                    // converted quantity: a total of 90 over 36 gives 2.5. A zero
                                    // product makes this a double division by zero, giving
                                    // Infinity or NaN instead of an exception.
                                    vUnTrib = listagnfe_nf_lines[i].total_produto / valor;
                                }
                            }

                            // Same decimal rule as vUnCom, applied to the possibly recomputed
                            // tributary price.
                            if (empresaDataSet[0].casas_decimais > 2)
                                linha.Append("<vUnTrib>" + vUnTrib.ToString("0." + new string('0', empresaDataSet[0].casas_decimais)).Replace(",", ".") + "</vUnTrib>");
                            else
                                linha.Append("<vUnTrib>" + vUnTrib.ToString("0.0000").Replace(",", ".") + "</vUnTrib>");

                            // Freight, insurance, discount and other charges are written per item
                            // only when greater than zero.
                            if (listagnfe_nf_lines[i].vFrete > 0)
                                linha.Append("<vFrete>" + listagnfe_nf_lines[i].vFrete.ToString("0.00").Replace(",", ".") + "</vFrete>");

                            if (listagnfe_nf_lines[i].vSeguro > 0)
                                linha.Append("<vSeg>" + listagnfe_nf_lines[i].vSeguro.ToString("0.00").Replace(",", ".") + "</vSeg>");

                            if (listagnfe_nf_lines[i].desconto > 0)
                                linha.Append("<vDesc>" + listagnfe_nf_lines[i].desconto.ToString("0.00").Replace(",", ".") + "</vDesc>");

                            if (listagnfe_nf_lines[i].vDespAcessorias > 0)
                                linha.Append("<vOutro>" + listagnfe_nf_lines[i].vDespAcessorias.ToString("0.00").Replace(",", ".") + "</vOutro>");

                            // indTot comes from the CFOP table: a CFOP flagged "S" in
                            // nao_soma_em_produtos gives 0, any other flag 1. An unknown CFOP or
                            // any exception during the lookup also gives 1.
                            try
                            {
                                CFOP cf = new CFOP();
                                cf.cod_cfop = listagnfe_nf_lines[i].cod_cfop;
                                cf.fk_adm_cli = iFkAdmCli;
                                var listaCFOP = CFOPFacade.Instance.ListCFOP(cf);

                                if (listaCFOP.Count > 0)
                                    linha.Append("<indTot>" + (!listaCFOP[0].nao_soma_em_produtos.ToUpper().Equals("S") ? "1" : "0") + "</indTot>");
                                else
                                    linha.Append("<indTot>1</indTot>");
                            }
                            catch
                            {
                                linha.Append("<indTot>1</indTot>");
                            }

                            // TAGS E CAMPOS DA TABELA ITENS DE IMPORTAÇÃO
                            if ((listagnfe_nf_lines[i].nr_di != null) && (listagnfe_nf_lines[i].nr_di != string.Empty) && (listagnfe_nf_lines[i].nr_di != "0"))
                            {
                                // Import declaration block, written only when nr_di is non-null,
                                // non-empty and not "0".
                                linha.Append("<DI>");
                                linha.Append("<nDI>" + listagnfe_nf_lines[i].nr_di + "</nDI>");
                                // The DI date goes through its string form and back through
                                // DateTime.Parse, so it depends on the current culture reading
                                // back what it printed.
                                linha.Append("<dDI>" + DateTime.Parse(listagnfe_nf_lines[i].data_di.ToString()).ToString("yyyy-MM-dd") + "</dDI>");
                                linha.Append("<xLocDesemb>" + TextoXml(listagnfe_nf_lines[i].xLocDesemb) + "</xLocDesemb>");
                                linha.Append("<UFDesemb>" + listagnfe_nf_lines[i].UFDesemb + "</UFDesemb>");
                                linha.Append("<dDesemb>" + listagnfe_nf_lines[i].dDesemb.ToString("yyyy-MM-dd") + "</dDesemb>");
                                linha.Append("<tpViaTransp>" + listagnfe_nf_lines[i].tpViaTransp + "</tpViaTransp>");
                                // AFRMM is always written, as 0.00 when the value is zero.
                                linha.Append("<vAFRMM>" + listagnfe_nf_lines[i].vAFRMM.ToString("0.00").Replace(",", ".") + "</vAFRMM>");
                                linha.Append("<tpIntermedio>" + listagnfe_nf_lines[i].tpIntermedio + "</tpIntermedio>");
                                linha.Append("<CNPJ>" + listagnfe_nf_lines[i].cnpj_adquirente + "</CNPJ>");
                                linha.Append("<UFTerceiro>" + listagnfe_nf_lines[i].uf_adquirente + "</UFTerceiro>");
                                linha.Append("<cExportador>" + listagnfe_nf_lines[i].cExportador + "</cExportador>");

                                // Each item carries exactly one adi entry built from the line's
                                // own fields.
                                linha.Append("<adi>");
                                linha.Append("<nAdicao>" + listagnfe_nf_lines[i].nAdicao + "</nAdicao>");
                                linha.Append("<nSeqAdic>" + listagnfe_nf_lines[i].nSeqAdic.ToString() + "</nSeqAdic>");
                                linha.Append("<cFabricante>" + listagnfe_nf_lines[i].cFabricante + "</cFabricante>");
                                linha.Append("</adi>");
                                linha.Append("</DI>");
                            }

                            //TAGS E CAMPOS DA TABELA ITENS DE EXPORTAÇÃO 
                            if (listagnfe_nf_lines[i].cod_cfop.Substring(0, 1) == "7" || listagnfe_nf_lines[i].cod_cfop == "3503")
                            {
                                // Export details apply to CFOPs starting with "7" and to CFOP
                                // 3503; Substring requires cod_cfop to have at least one
                                // character.
                                double exportacao_q = listagnfe_nf_lines[i].exportacao_quantidade;
                                linha.Append("<detExport>");
                                // Drawback number is written only when non-empty and not "0".
                                if ((!String.IsNullOrEmpty(listagnfe_nf_lines[i].exportacao_drawback)) && (listagnfe_nf_lines[i].exportacao_drawback.Trim() != "0"))
                                    linha.Append("<nDraw>" + listagnfe_nf_lines[i].exportacao_drawback + "</nDraw>");
                                // The inner test also holds when exportacao_q is positive, so once
                                // here exportInd is always written; a zero quantity leaves an
                                // empty detExport.
                                if (exportacao_q > 0)
                                {
                                    if ((!String.IsNullOrEmpty(listagnfe_nf_lines[i].exportacao_registro)) || ((!String.IsNullOrEmpty(listagnfe_nf_lines[i].exportacao_chave_acesso.Trim())) && (listagnfe_nf_lines[i].exportacao_chave_acesso.Trim() != "0") || exportacao_q > 0))
                                    {
                                        linha.Append("<exportInd>");
                                        // A registration stored as "0" becomes an empty nRE
                                        // element; an empty one is left out; any other value is
                                        // written as stored.
                                        if (!String.IsNullOrEmpty(listagnfe_nf_lines[i].exportacao_registro.Trim()))
                                        {
                                            if (listagnfe_nf_lines[i].exportacao_registro.Trim() == "0")
                                                linha.Append("<nRE></nRE>");
                                            else
                                                linha.Append("<nRE>" + listagnfe_nf_lines[i].exportacao_registro + "</nRE>");
                                        }
                                        // The key tested here untrimmed against "0" is written
                                        // trimmed, so " 0 " passes the test and is written as "0".
                                        if ((!String.IsNullOrEmpty(listagnfe_nf_lines[i].exportacao_chave_acesso.Trim())) && (listagnfe_nf_lines[i].exportacao_chave_acesso != "0"))
                                            linha.Append("<chNFe>" + listagnfe_nf_lines[i].exportacao_chave_acesso.Trim() + "</chNFe>");
                                        if (exportacao_q > 0)
                                            linha.Append("<qExport>" + exportacao_q.ToString("0.0000").Replace(",", ".") + "</qExport>");
                                        linha.Append("</exportInd>");
                                    }
                                }
                                // detExport is closed on every path, including when nothing was
                                // written inside it.
                                linha.Append("</detExport>");
                            }

                            // TAGS E CAMPOS DA TABELA ITENS DA NOTA FISCAL
                            if (listagnfe_nf_lines[i].xPed != string.Empty)
                            {
                                // Purchase order number and item number are written together
                                // whenever the order text is not empty.
                                linha.Append("<xPed>" + TextoXml(listagnfe_nf_lines[i].xPed) + "</xPed>");
                                linha.Append("<nItemPed>" + listagnfe_nf_lines[i].nItemPed.ToString() + "</nItemPed>");
                            }

                            // TAGS E CAMPOS DO COMBUSTIVEL
                            if (listagnfe_nf_lines[i].cod_prod_anp != string.Empty)
                            {
                                // Fuel block, written when the ANP product code is not empty; the
                                // consumption state is always the emitter's state.
                                linha.Append("<comb>");
                                linha.Append("<cProdANP>" + listagnfe_nf_lines[i].cod_prod_anp + "</cProdANP>");
                                if (!string.IsNullOrEmpty(listagnfe_nf_lines[i].nome_prod_anp))
                                    linha.Append("<descANP>" + TextoXml(listagnfe_nf_lines[i].nome_prod_anp) + "</descANP>");
                                // The gas percentages and starting value are optional and appear
                                // only when positive.
                                if (listagnfe_nf_lines[i].perc_glp > 0)
                                    linha.Append("<pGLP>" + listagnfe_nf_lines[i].perc_glp.ToString("0.00").Replace(",", ".") + "</pGLP>");
                                if (listagnfe_nf_lines[i].perc_gnn > 0)
                                    linha.Append("<pGNn>" + listagnfe_nf_lines[i].perc_gnn.ToString("0.00").Replace(",", ".") + "</pGNn>");
                                if (listagnfe_nf_lines[i].perc_gni > 0)
                                    linha.Append("<pGNi>" + listagnfe_nf_lines[i].perc_gni.ToString("0.00").Replace(",", ".") + "</pGNi>");
                                if (listagnfe_nf_lines[i].vlr_partida > 0)
                                    linha.Append("<vPart>" + listagnfe_nf_lines[i].vlr_partida.ToString("0.00").Replace(",", ".") + "</vPart>");
                                linha.Append("<UFCons>" + item.uf_emitente + "</UFCons>");
                                linha.Append("</comb>");
                            }

                            linha.Append("</prod>");

                            // Tax section: approximate tax total, then ICMS, IPI, import tax, PIS,
                            // COFINS, ISSQN and the destination-state share.
                            linha.Append("<imposto>");

                            // Per-item approximate tax total for final consumers (header flag "S"
                            // in any case).
                            if (item.consumidor_final.ToUpper().Equals("S"))
                                linha.Append("<vTotTrib>" + (listagnfe_nf_lines[i].vlr_tot_impostos.ToString() != string.Empty ? listagnfe_nf_lines[i].vlr_tot_impostos.ToString("0.00").Replace(",", ".") : "0.00") + "</vTotTrib>");

                            // TAGS E CAMPOS DA TABELA ICMS (ITENS)
                            if (listagnfe_nf_icms.Count > 0)
                            {
                                // Exactly one ICMS group is chosen from the first ICMS row's CST;
                                // a CST not handled below, or no ICMS row at all, writes no ICMS
                                // element for the item.
                                if (listagnfe_nf_icms[0].cst == "00")
                                {
                                    linha.Append("<ICMS>");
                                    linha.Append("<ICMS00>");
                                    linha.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                    linha.Append("<CST>" + listagnfe_nf_icms[0].cst.ToString() + "</CST>");
                                    // For CST 00 the base mode is fixed at 3 instead of being read
                                    // from the row.
                                    linha.Append("<modBC>3</modBC>");
                                    linha.Append("<vBC>" + (listagnfe_nf_icms[0].base_icms.ToString() != string.Empty ? listagnfe_nf_icms[0].base_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    linha.Append("<pICMS>" + (listagnfe_nf_icms[0].percentual_icms.ToString() != string.Empty ? listagnfe_nf_icms[0].percentual_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</pICMS>");
                                    linha.Append("<vICMS>" + listagnfe_nf_icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    // FCP is written inside ICMS00 only when positive and not in
                                    // the interstate final-consumer case; that case sends the same
                                    // amounts through ICMSUFDest further down instead.
                                    if (listagnfe_nf_icms[0].vFCPUFDest > 0)
                                    {
                                        if (!(item.consumidor_final.ToUpper().Equals("S") && item.uf_destinatario != item.uf_emitente && item.indIEDest == "9"))
                                        {
                                            linha.Append("<pFCP>" + listagnfe_nf_icms[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCP>");
                                            linha.Append("<vFCP>" + listagnfe_nf_icms[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCP>");
                                        }
                                    }
                                    linha.Append("</ICMS00>");
                                    linha.Append("</ICMS>");
                                }
                                else if (listagnfe_nf_icms[0].cst == "10")
                                {
                                    linha.Append("<ICMS>");
                                    linha.Append("<ICMS10>");
                                    linha.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                    linha.Append("<CST>" + listagnfe_nf_icms[0].cst.ToString() + "</CST>");
                                    linha.Append("<modBC>" + listagnfe_nf_icms[0].modBC + "</modBC>");
                                    linha.Append("<vBC>" + (listagnfe_nf_icms[0].base_icms.ToString() != string.Empty ? listagnfe_nf_icms[0].base_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    linha.Append("<pICMS>" + listagnfe_nf_icms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    linha.Append("<vICMS>" + listagnfe_nf_icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    // For CST 10 the FCP base, rate and amount reuse the
                                    // destination-state fields vBCUFDest, pFCPUFDest and
                                    // vFCPUFDest, and are written only when the FCP amount is
                                    // positive.
                                    if (listagnfe_nf_icms[0].vFCPUFDest > 0)
                                    {
                                        linha.Append("<vBCFCP>" + listagnfe_nf_icms[0].vBCUFDest.ToString("0.00").Replace(",", ".") + "</vBCFCP>");
                                        linha.Append("<pFCP>" + listagnfe_nf_icms[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCP>");
                                        linha.Append("<vFCP>" + listagnfe_nf_icms[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCP>");
                                    }
                                    // ST base mode, margin, base, rate and amount are always
                                    // written for CST 10, even when zero.
                                    linha.Append("<modBCST>" + listagnfe_nf_icms[0].modBCST.ToString() + "</modBCST>");
                                    linha.Append("<pMVAST>" + listagnfe_nf_icms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    linha.Append("<vBCST>" + (listagnfe_nf_icms[0].vBCST.ToString() != string.Empty ? listagnfe_nf_icms[0].vBCST.ToString("0.00").Replace(",", ".") : "0.00") + "</vBCST>");
                                    linha.Append("<pICMSST>" + listagnfe_nf_icms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    linha.Append("<vICMSST>" + listagnfe_nf_icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    // ST-linked FCP is added only when its amount is positive.
                                    if (listagnfe_nf_icms[0].vlr_fcp_st > 0)
                                    {
                                        linha.Append("<vBCFCPST>" + listagnfe_nf_icms[0].base_fcp_st.ToString("0.00").Replace(",", ".") + "</vBCFCPST>");
                                        linha.Append("<pFCPST>" + listagnfe_nf_icms[0].perc_fcp_st.ToString("0.00").Replace(",", ".") + "</pFCPST>");
                                        linha.Append("<vFCPST>" + listagnfe_nf_icms[0].vlr_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                                    }
                                    linha.Append("</ICMS10>");
                                    linha.Append("</ICMS>");
                                }
                                else if (listagnfe_nf_icms[0].cst == "20")
                                {
                                    linha.Append("<ICMS>");
                                    linha.Append("<ICMS20>");
                                    linha.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                    linha.Append("<CST>" + listagnfe_nf_icms[0].cst.ToString() + "</CST>");
                                    linha.Append("<modBC>" + listagnfe_nf_icms[0].modBC + "</modBC>");
                                    // CST 20 reads the base from vBC, while CST 00 and 10 read
                                    // base_icms.
                                    linha.Append("<pRedBC>" + listagnfe_nf_icms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    linha.Append("<vBC>" + (listagnfe_nf_icms[0].vBC.ToString() != string.Empty ? listagnfe_nf_icms[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    linha.Append("<pICMS>" + listagnfe_nf_icms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    linha.Append("<vICMS>" + listagnfe_nf_icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    if (listagnfe_nf_icms[0].vFCPUFDest > 0)
                                    {
                                        linha.Append("<vBCFCP>" + listagnfe_nf_icms[0].vBCUFDest.ToString("0.00").Replace(",", ".") + "</vBCFCP>");
                                        linha.Append("<pFCP>" + listagnfe_nf_icms[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCP>");
                                        linha.Append("<vFCP>" + listagnfe_nf_icms[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCP>");
                                    }
                                    // Relief value and reason are written only when the relieved
                                    // amount is positive.
                                    if (listagnfe_nf_icms[0].vICMSDeson > 0)
                                    {
                                        linha.Append("<vICMSDeson>" + listagnfe_nf_icms[0].vICMSDeson.ToString("0.00").Replace(",", ".") + "</vICMSDeson>");
                                        linha.Append("<motDesICMS>" + listagnfe_nf_icms[0].motDesICMS + "</motDesICMS>");
                                    }
                                    linha.Append("</ICMS20>");
                                    linha.Append("</ICMS>");
                                }
                                else if (listagnfe_nf_icms[0].cst == "30")
                                {
                                    linha.Append("<ICMS>");
                                    linha.Append("<ICMS30>");
                                    linha.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                    linha.Append("<CST>" + listagnfe_nf_icms[0].cst.ToString() + "</CST>");
                                    // CST 30 has no own-operation part: only ST fields, optional
                                    // ST-linked FCP and optional relief.
                                    linha.Append("<modBCST>" + listagnfe_nf_icms[0].modBCST.ToString() + "</modBCST>");
                                    linha.Append("<pMVAST>" + listagnfe_nf_icms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    linha.Append("<pRedBCST>" + listagnfe_nf_icms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    linha.Append("<vBCST>" + (listagnfe_nf_icms[0].vBCST.ToString() != string.Empty ? listagnfe_nf_icms[0].vBCST.ToString("0.00").Replace(",", ".") : "0.00") + "</vBCST>");
                                    linha.Append("<pICMSST>" + listagnfe_nf_icms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    linha.Append("<vICMSST>" + listagnfe_nf_icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    if (listagnfe_nf_icms[0].vlr_fcp_st > 0)
                                    {
                                        linha.Append("<vBCFCPST>" + listagnfe_nf_icms[0].base_fcp_st.ToString("0.00").Replace(",", ".") + "</vBCFCPST>");
                                        linha.Append("<pFCPST>" + listagnfe_nf_icms[0].perc_fcp_st.ToString("0.00").Replace(",", ".") + "</pFCPST>");
                                        linha.Append("<vFCPST>" + listagnfe_nf_icms[0].vlr_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                                    }
                                    if (listagnfe_nf_icms[0].vICMSDeson > 0)
                                    {
                                        linha.Append("<vICMSDeson>" + listagnfe_nf_icms[0].vICMSDeson.ToString("0.00").Replace(",", ".") + "</vICMSDeson>");
                                        linha.Append("<motDesICMS>" + listagnfe_nf_icms[0].motDesICMS + "</motDesICMS>");
                                    }
                                    linha.Append("</ICMS30>");
                                    linha.Append("</ICMS>");
                                }
                                else if ((listagnfe_nf_icms[0].cst == "40" || listagnfe_nf_icms[0].cst == "41" || listagnfe_nf_icms[0].cst == "50"))
                                {
                                    linha.Append("<ICMS>");
                                    linha.Append("<ICMS40>");
                                    linha.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                    linha.Append("<CST>" + listagnfe_nf_icms[0].cst.ToString() + "</CST>");
                                    if (listagnfe_nf_icms[0].cst != "50")
                                    {
                                        if (listagnfe_nf_icms[0].vICMSDeson > 0)
                                        {
                                            linha.Append("<vICMSDeson>" + listagnfe_nf_icms[0].vICMSDeson.ToString("0.00").Replace(",", ".") + "</vICMSDeson>");
                                            linha.Append("<motDesICMS>" + listagnfe_nf_icms[0].motDesICMS + "</motDesICMS>");
                                        }
                                    }
                                    linha.Append("</ICMS40>");
                                    linha.Append("</ICMS>");
                                }
                                else if (listagnfe_nf_icms[0].cst == "51")
                                {
                                    linha.Append("<ICMS>");
                                    linha.Append("<ICMS51>");
                                    linha.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                    linha.Append("<CST>" + listagnfe_nf_icms[0].cst.ToString() + "</CST>");
                                    // CST 51 writes the deferral fields: operation ICMS, deferral
                                    // percentage, deferred amount and the remaining ICMS.
                                    linha.Append("<modBC>" + listagnfe_nf_icms[0].modBC.ToString() + "</modBC>");
                                    linha.Append("<pRedBC>" + listagnfe_nf_icms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    linha.Append("<vBC>" + (listagnfe_nf_icms[0].vBC.ToString() != string.Empty ? listagnfe_nf_icms[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    linha.Append("<pICMS>" + listagnfe_nf_icms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    linha.Append("<vICMSOp>" + listagnfe_nf_icms[0].vICMSOp.ToString("0.00").Replace(",", ".") + "</vICMSOp>");
                                    linha.Append("<pDif>" + listagnfe_nf_icms[0].pDif.ToString("0.00").Replace(",", ".") + "</pDif>");
                                    linha.Append("<vICMSDif>" + listagnfe_nf_icms[0].vICMSDif.ToString("0.00").Replace(",", ".") + "</vICMSDif>");
                                    linha.Append("<vICMS>" + listagnfe_nf_icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    if (listagnfe_nf_icms[0].vFCPUFDest > 0)
                                    {
                                        linha.Append("<vBCFCP>" + listagnfe_nf_icms[0].vBCUFDest.ToString("0.00").Replace(",", ".") + "</vBCFCP>");
                                        linha.Append("<pFCP>" + listagnfe_nf_icms[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCP>");
                                        linha.Append("<vFCP>" + listagnfe_nf_icms[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCP>");
                                    }
                                    linha.Append("</ICMS51>");
                                    linha.Append("</ICMS>");
                                }
                                else if (listagnfe_nf_icms[0].cst == "60")
                                {
                                    linha.Append("<ICMS>");
                                    linha.Append("<ICMS60>");
                                    linha.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                    linha.Append("<CST>" + listagnfe_nf_icms[0].cst.ToString() + "</CST>");
                                    // CST 60 reports ICMS withheld earlier, with its retained-FCP
                                    // trio only when that amount is positive.
                                    linha.Append("<vBCSTRet>" + listagnfe_nf_icms[0].vBCSTRet.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                    linha.Append("<pST>" + listagnfe_nf_icms[0].pST.ToString("0.00").Replace(",", ".") + "</pST>");
                                    linha.Append("<vICMSSubstituto>" + listagnfe_nf_icms[0].vICMSSubstituto.ToString("0.00").Replace(",", ".") + "</vICMSSubstituto>");
                                    linha.Append("<vICMSSTRet>" + listagnfe_nf_icms[0].vICMSSTRet.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                    if (listagnfe_nf_icms[0].vlr_fcp_ant_st > 0)
                                    {
                                        linha.Append("<vBCFCPSTRet>" + listagnfe_nf_icms[0].base_fcp_ant_st.ToString("0.00").Replace(",", ".") + "</vBCFCPSTRet>");
                                        linha.Append("<pFCPSTRet>" + listagnfe_nf_icms[0].perc_fcp_ant_st.ToString("0.00").Replace(",", ".") + "</pFCPSTRet>");
                                        linha.Append("<vFCPSTRet>" + listagnfe_nf_icms[0].vlr_fcp_ant_st.ToString("0.00").Replace(",", ".") + "</vFCPSTRet>");
                                    }
                                    linha.Append("</ICMS60>");
                                    linha.Append("</ICMS>");
                                }
                                else if (listagnfe_nf_icms[0].cst == "70")
                                {
                                    linha.Append("<ICMS>");
                                    linha.Append("<ICMS70>");
                                    linha.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                    linha.Append("<CST>" + listagnfe_nf_icms[0].cst.ToString() + "</CST>");
                                    // CST 70 combines a reduced own base with ST; unlike CST 10
                                    // and 30, vBCST here has no empty-string fallback.
                                    linha.Append("<modBC>" + listagnfe_nf_icms[0].modBC.ToString() + "</modBC>");
                                    linha.Append("<pRedBC>" + listagnfe_nf_icms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    linha.Append("<vBC>" + (listagnfe_nf_icms[0].vBC.ToString() != string.Empty ? listagnfe_nf_icms[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    linha.Append("<pICMS>" + listagnfe_nf_icms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    linha.Append("<vICMS>" + listagnfe_nf_icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    if (listagnfe_nf_icms[0].vFCPUFDest > 0)
                                    {
                                        linha.Append("<vBCFCP>" + listagnfe_nf_icms[0].vBCUFDest.ToString("0.00").Replace(",", ".") + "</vBCFCP>");
                                        linha.Append("<pFCP>" + listagnfe_nf_icms[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCP>");
                                        linha.Append("<vFCP>" + listagnfe_nf_icms[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCP>");
                                    }
                                    linha.Append("<modBCST>" + listagnfe_nf_icms[0].modBCST.ToString() + "</modBCST>");
                                    linha.Append("<pMVAST>" + listagnfe_nf_icms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    linha.Append("<pRedBCST>" + listagnfe_nf_icms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    linha.Append("<vBCST>" + listagnfe_nf_icms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    linha.Append("<pICMSST>" + listagnfe_nf_icms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    linha.Append("<vICMSST>" + listagnfe_nf_icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    if (listagnfe_nf_icms[0].vlr_fcp_st > 0)
                                    {
                                        linha.Append("<vBCFCPST>" + listagnfe_nf_icms[0].base_fcp_st.ToString("0.00").Replace(",", ".") + "</vBCFCPST>");
                                        linha.Append("<pFCPST>" + listagnfe_nf_icms[0].perc_fcp_st.ToString("0.00").Replace(",", ".") + "</pFCPST>");
                                        linha.Append("<vFCPST>" + listagnfe_nf_icms[0].vlr_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                                    }
                                    linha.Append("</ICMS70>");
                                    linha.Append("</ICMS>");
                                }
                                else if (listagnfe_nf_icms[0].cst == "Part")
                                {
                                    // The Part group is chosen by the literal CST text "Part";
                                    // ST-linked FCP is written here only for emitters in PR with a
                                    // positive amount.
                                    linha.Append("<ICMS>");
                                    linha.Append("<ICMSPart>");
                                    linha.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                    linha.Append("<CST>" + listagnfe_nf_icms[0].cst.ToString() + "</CST>");
                                    linha.Append("<modBC>" + listagnfe_nf_icms[0].modBC.ToString() + "</modBC>");
                                    linha.Append("<vBC>" + (listagnfe_nf_icms[0].vBC.ToString() != string.Empty ? listagnfe_nf_icms[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    linha.Append("<pRedBC>" + listagnfe_nf_icms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    linha.Append("<pICMS>" + listagnfe_nf_icms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    linha.Append("<vICMS>" + listagnfe_nf_icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    linha.Append("<modBCST>" + listagnfe_nf_icms[0].modBCST.ToString() + "</modBCST>");
                                    linha.Append("<pMVAST>" + listagnfe_nf_icms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    linha.Append("<pRedBCST>" + listagnfe_nf_icms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    linha.Append("<vBCST>" + listagnfe_nf_icms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    linha.Append("<pICMSST>" + listagnfe_nf_icms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    linha.Append("<vICMSST>" + listagnfe_nf_icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    if (item.uf_emitente == "PR" && listagnfe_nf_icms[0].vlr_fcp_st > 0)
                                    {
                                        linha.Append("<vBCFCPST>" + listagnfe_nf_icms[0].base_fcp_st.ToString("0.00").Replace(",", ".") + "</vBCFCPST>");
                                        linha.Append("<pFCPST>" + listagnfe_nf_icms[0].perc_fcp_st.ToString("0.00").Replace(",", ".") + "</pFCPST>");
                                        linha.Append("<vFCPST>" + listagnfe_nf_icms[0].vlr_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                                    }
                                    // Own-operation base percentage and the ST state close the
                                    // Part group.
                                    linha.Append("<pBCOp>" + listagnfe_nf_icms[0].pBCOp.ToString("0.00").Replace(",", ".") + "</pBCOp>");
                                    linha.Append("<UFST>" + listagnfe_nf_icms[0].UFST.ToString() + "</UFST>");
                                    linha.Append("</ICMSPart>");
                                    linha.Append("</ICMS>");
                                }
                                else if (listagnfe_nf_icms[0].cst == "ST")
                                {
                                    // Chosen by the literal CST text "ST": writes retained and
                                    // destination ST bases and amounts only.
                                    linha.Append("<ICMS>");
                                    linha.Append("<ICMSST>");
                                    linha.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                    linha.Append("<CST>" + listagnfe_nf_icms[0].cst.ToString() + "</CST>");
                                    linha.Append("<vBCSTRet>" + listagnfe_nf_icms[0].vBCSTRet.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                    linha.Append("<vICMSSTRet>" + listagnfe_nf_icms[0].vICMSSTRet.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                    linha.Append("<vBCSTDest>" + listagnfe_nf_icms[0].vBCSTDest.ToString("0.00").Replace(",", ".") + "</vBCSTDest>");
                                    linha.Append("<vICMSSTDest>" + listagnfe_nf_icms[0].vICMSSTDest.ToString("0.00").Replace(",", ".") + "</vICMSSTDest>");
                                    linha.Append("</ICMSST>");
                                    linha.Append("</ICMS>");
                                }
                                //SIMPLES NACIONAL
                                else if (listagnfe_nf_icms[0].cst == "101")
                                {
                                    // Simples Nacional codes start here; they are written under
                                    // CSOSN, filled from the same cst field.
                                    linha.Append("<ICMS>");
                                    linha.Append("<ICMSSN101>");
                                    linha.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                    // CSOSN 101 carries only the credit rate and credit amount.
                                    linha.Append("<CSOSN>" + listagnfe_nf_icms[0].cst + "</CSOSN>");
                                    linha.Append("<pCredSN>" + listagnfe_nf_icms[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                    linha.Append("<vCredICMSSN>" + listagnfe_nf_icms[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                    linha.Append("</ICMSSN101>");
                                    linha.Append("</ICMS>");
                                }
                                else if (listagnfe_nf_icms[0].cst == "102" || listagnfe_nf_icms[0].cst == "103" || listagnfe_nf_icms[0].cst == "300" || listagnfe_nf_icms[0].cst == "400")
                                {
                                    // CSOSN 102, 103, 300 and 400 all use the ICMSSN102 group with
                                    // origin and code only.
                                    linha.Append("<ICMS>");
                                    linha.Append("<ICMSSN102>");
                                    linha.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                    linha.Append("<CSOSN>" + listagnfe_nf_icms[0].cst + "</CSOSN>");
                                    linha.Append("</ICMSSN102>");
                                    linha.Append("</ICMS>");
                                }
                                else if (listagnfe_nf_icms[0].cst == "201")
                                {
                                    // CSOSN 201 writes ST data plus the Simples credit; margin and
                                    // base reduction appear only when positive.
                                    linha.Append("<ICMS>");
                                    linha.Append("<ICMSSN201>");
                                    linha.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                    linha.Append("<CSOSN>" + listagnfe_nf_icms[0].cst + "</CSOSN>");
                                    linha.Append("<modBCST>" + listagnfe_nf_icms[0].modBCST + "</modBCST>");
                                    if (listagnfe_nf_icms[0].pMVAST > 0)
                                        linha.Append("<pMVAST>" + listagnfe_nf_icms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    if (listagnfe_nf_icms[0].pRedBCST > 0)
                                        linha.Append("<pRedBCST>" + listagnfe_nf_icms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    linha.Append("<vBCST>" + listagnfe_nf_icms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    linha.Append("<pICMSST>" + listagnfe_nf_icms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    linha.Append("<vICMSST>" + listagnfe_nf_icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    if (listagnfe_nf_icms[0].vlr_fcp_st > 0)
                                    {
                                        linha.Append("<vBCFCPST>" + listagnfe_nf_icms[0].base_fcp_st.ToString("0.00").Replace(",", ".") + "</vBCFCPST>");
                                        linha.Append("<pFCPST>" + listagnfe_nf_icms[0].perc_fcp_st.ToString("0.00").Replace(",", ".") + "</pFCPST>");
                                        linha.Append("<vFCPST>" + listagnfe_nf_icms[0].vlr_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                                    }
                                    linha.Append("<pCredSN>" + listagnfe_nf_icms[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                    linha.Append("<vCredICMSSN>" + listagnfe_nf_icms[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                    linha.Append("</ICMSSN201>");
                                    linha.Append("</ICMS>");
                                }
                                else if (listagnfe_nf_icms[0].cst == "202" || listagnfe_nf_icms[0].cst == "203")
                                {
                                    // CSOSN 202 and 203 share ICMSSN202: the same ST fields as 201
                                    // without the credit pair.
                                    linha.Append("<ICMS>");
                                    linha.Append("<ICMSSN202>");
                                    linha.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                    linha.Append("<CSOSN>" + listagnfe_nf_icms[0].cst + "</CSOSN>");
                                    linha.Append("<modBCST>" + listagnfe_nf_icms[0].modBCST + "</modBCST>");
                                    if (listagnfe_nf_icms[0].pMVAST > 0)
                                        linha.Append("<pMVAST>" + listagnfe_nf_icms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    if (listagnfe_nf_icms[0].pRedBCST > 0)
                                        linha.Append("<pRedBCST>" + listagnfe_nf_icms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    linha.Append("<vBCST>" + listagnfe_nf_icms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    linha.Append("<pICMSST>" + listagnfe_nf_icms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    linha.Append("<vICMSST>" + listagnfe_nf_icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    if (listagnfe_nf_icms[0].vlr_fcp_st > 0)
                                    {
                                        linha.Append("<vBCFCPST>" + listagnfe_nf_icms[0].base_fcp_st.ToString("0.00").Replace(",", ".") + "</vBCFCPST>");
                                        linha.Append("<pFCPST>" + listagnfe_nf_icms[0].perc_fcp_st.ToString("0.00").Replace(",", ".") + "</pFCPST>");
                                        linha.Append("<vFCPST>" + listagnfe_nf_icms[0].vlr_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                                    }
                                    linha.Append("</ICMSSN202>");
                                    linha.Append("</ICMS>");
                                }
                                else if (listagnfe_nf_icms[0].cst == "500")
                                {
                                    // CSOSN 500 mirrors CST 60: previously withheld ST values and
                                    // an optional retained-FCP trio.
                                    linha.Append("<ICMS>");
                                    linha.Append("<ICMSSN500>");
                                    linha.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                    linha.Append("<CSOSN>" + listagnfe_nf_icms[0].cst + "</CSOSN>");
                                    linha.Append("<vBCSTRet>" + listagnfe_nf_icms[0].vBCSTRet.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");
                                    linha.Append("<pST>" + listagnfe_nf_icms[0].pST.ToString("0.00").Replace(",", ".") + "</pST>");
                                    linha.Append("<vICMSSubstituto>" + listagnfe_nf_icms[0].vICMSSubstituto.ToString("0.00").Replace(",", ".") + "</vICMSSubstituto>");
                                    linha.Append("<vICMSSTRet>" + listagnfe_nf_icms[0].vICMSSTRet.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");
                                    if (listagnfe_nf_icms[0].vlr_fcp_ant_st > 0)
                                    {
                                        linha.Append("<vBCFCPSTRet>" + listagnfe_nf_icms[0].base_fcp_ant_st.ToString("0.00").Replace(",", ".") + "</vBCFCPSTRet>");
                                        linha.Append("<pFCPSTRet>" + listagnfe_nf_icms[0].perc_fcp_ant_st.ToString("0.00").Replace(",", ".") + "</pFCPSTRet>");
                                        linha.Append("<vFCPSTRet>" + listagnfe_nf_icms[0].vlr_fcp_ant_st.ToString("0.00").Replace(",", ".") + "</vFCPSTRet>");
                                    }
                                    linha.Append("</ICMSSN500>");
                                    linha.Append("</ICMS>");
                                }
                                else if (listagnfe_nf_icms[0].cst == "900")
                                {
                                    // CSOSN 900 writes own and ST fields; base reduction and
                                    // margin are optional, the credit pair is always written.
                                    linha.Append("<ICMS>");
                                    linha.Append("<ICMSSN900>");
                                    linha.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                    linha.Append("<CSOSN>" + listagnfe_nf_icms[0].cst + "</CSOSN>");
                                    linha.Append("<modBC>" + listagnfe_nf_icms[0].modBC.ToString() + "</modBC>");
                                    linha.Append("<vBC>" + listagnfe_nf_icms[0].vBC.ToString("0.00").Replace(",", ".") + "</vBC>");
                                    if (listagnfe_nf_icms[0].pRedBC > 0)
                                        linha.Append("<pRedBC>" + listagnfe_nf_icms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    linha.Append("<pICMS>" + listagnfe_nf_icms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    linha.Append("<vICMS>" + listagnfe_nf_icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    linha.Append("<modBCST>" + listagnfe_nf_icms[0].modBCST.ToString() + "</modBCST>");
                                    if (listagnfe_nf_icms[0].pMVAST > 0)
                                        linha.Append("<pMVAST>" + listagnfe_nf_icms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    if (listagnfe_nf_icms[0].pRedBCST > 0)
                                        linha.Append("<pRedBCST>" + listagnfe_nf_icms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    linha.Append("<vBCST>" + listagnfe_nf_icms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    linha.Append("<pICMSST>" + listagnfe_nf_icms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    linha.Append("<vICMSST>" + listagnfe_nf_icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    if (listagnfe_nf_icms[0].vlr_fcp_st > 0)
                                    {
                                        linha.Append("<vBCFCPST>" + listagnfe_nf_icms[0].base_fcp_st.ToString("0.00").Replace(",", ".") + "</vBCFCPST>");
                                        linha.Append("<pFCPST>" + listagnfe_nf_icms[0].perc_fcp_st.ToString("0.00").Replace(",", ".") + "</pFCPST>");
                                        linha.Append("<vFCPST>" + listagnfe_nf_icms[0].vlr_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                                    }
                                    linha.Append("<pCredSN>" + listagnfe_nf_icms[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");
                                    linha.Append("<vCredICMSSN>" + listagnfe_nf_icms[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");
                                    linha.Append("</ICMSSN900>");
                                    linha.Append("</ICMS>");
                                }
                                else if (listagnfe_nf_icms[0].cst == "99" || listagnfe_nf_icms[0].cst == "90")
                                {
                                    // CST 90 and the code 99 both go to ICMS90 with base, rate,
                                    // amount and optional FCP.
                                    linha.Append("<ICMS>");
                                    linha.Append("<ICMS90>");
                                    linha.Append("<orig>" + listagnfe_nf_icms[0].orig + "</orig>");
                                    linha.Append("<CST>" + listagnfe_nf_icms[0].cst + "</CST>");
                                    linha.Append("<modBC>" + listagnfe_nf_icms[0].modBC + "</modBC>");
                                    linha.Append("<vBC>" + (listagnfe_nf_icms[0].vBC.ToString() != string.Empty ? listagnfe_nf_icms[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                    linha.Append("<pICMS>" + listagnfe_nf_icms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    linha.Append("<vICMS>" + listagnfe_nf_icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    if (listagnfe_nf_icms[0].vFCPUFDest > 0)
                                    {
                                        linha.Append("<vBCFCP>" + listagnfe_nf_icms[0].vBCUFDest.ToString("0.00").Replace(",", ".") + "</vBCFCP>");
                                        linha.Append("<pFCP>" + listagnfe_nf_icms[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCP>");
                                        linha.Append("<vFCP>" + listagnfe_nf_icms[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCP>");
                                    }
                                    linha.Append("</ICMS90>");
                                    linha.Append("</ICMS>");
                                }
                            }

                            // TAGS E CAMPOS DO IPI
                            if (empresaDataSet[0].industria.ToUpper() == "S")
                            {
                                GNFE_NF_Ipi ipi = new GNFE_NF_Ipi();
                                ipi.cod_empresa = item.cod_empresa;
                                ipi.numr_nf = int.Parse(item.numr_nf.ToString());
                                ipi.numr_serie = item.numr_serie;
                                ipi.item = listagnfe_nf_lines[i].item;
                                ipi.fk_adm_cli = iFkAdmCli;
                                var listagnfe_nf_ipi = GNFE_NF_IpiFacade.Instance.ListGNFE_NF_Ipi(ipi);
                                if (listagnfe_nf_ipi.Count > 0)
                                {
                                    // IPI CST 00, 49, 50 and 99 are taxed (IPITrib with base, rate
                                    // and amount); every other CST is written as IPINT with the
                                    // code only.
                                    if (listagnfe_nf_ipi[0].cst == "00" || listagnfe_nf_ipi[0].cst == "49" || listagnfe_nf_ipi[0].cst == "50" || listagnfe_nf_ipi[0].cst == "99")
                                    {
                                        linha.Append("<IPI>");
                                        linha.Append("<cEnq>" + listagnfe_nf_ipi[0].cenq + "</cEnq>");
                                        linha.Append("<IPITrib>");
                                        linha.Append("<CST>" + listagnfe_nf_ipi[0].cst + "</CST>");
                                        // Values go through string form and double.Parse, which
                                        // depends on the current culture reading back its own
                                        // output.
                                        double baseipi = double.Parse(listagnfe_nf_ipi[0].base_ipi.ToString());
                                        double percipi = double.Parse(listagnfe_nf_ipi[0].percentual_ipi.ToString());
                                        double valoripi = double.Parse(listagnfe_nf_ipi[0].vlr_ipi.ToString());
                                        linha.Append("<vBC>" + baseipi.ToString("0.00").Replace(",", ".") + "</vBC>");
                                        linha.Append("<pIPI>" + percipi.ToString("0.00").Replace(",", ".") + "</pIPI>");
                                        linha.Append("<vIPI>" + valoripi.ToString("0.00").Replace(",", ".") + "</vIPI>");
                                        linha.Append("</IPITrib>");
                                        linha.Append("</IPI>");
                                    }
                                    else
                                    {
                                        linha.Append("<IPI>");
                                        linha.Append("<cEnq>" + listagnfe_nf_ipi[0].cenq + "</cEnq>");
                                        linha.Append("<IPINT>");
                                        linha.Append("<CST>" + listagnfe_nf_ipi[0].cst + "</CST>");
                                        linha.Append("</IPINT>");
                                        linha.Append("</IPI>");
                                    }
                                }
                            }

                            // TAGS E CAMPOS DO IMPOSTO DE IMPORTAÇÃO
                            if (listagnfe_nf_lines[i].cod_cfop.Substring(0, 1) == "3" || listagnfe_nf_lines[i].cod_cfop.Substring(0, 1) == "7")
                            {
                                // Import tax block for CFOPs starting with "3" or "7", written
                                // even when all four values are zero.
                                linha.Append("<II>");
                                linha.Append("<vBC>" + listagnfe_nf_lines[i].vlr_bc_II.ToString("0.00").Replace(",", ".") + "</vBC>");
                                linha.Append("<vDespAdu>" + listagnfe_nf_lines[i].vlr_desp_aduan.ToString("0.00").Replace(",", ".") + "</vDespAdu>");
                                linha.Append("<vII>" + listagnfe_nf_lines[i].vlr_ii.ToString("0.00").Replace(",", ".") + "</vII>");
                                linha.Append("<vIOF>" + listagnfe_nf_lines[i].vlr_iof.ToString("0.00").Replace(",", ".") + "</vIOF>");
                                linha.Append("</II>");
                            }

                            // TAGS E CAMPOS DO PIS
                            GNFE_NF_Pis pis = new GNFE_NF_Pis();
                            // PIS rows are read per item; the code below reads element 0 without a
                            // count check, so every item needs at least one PIS row.
                            pis.cod_empresa = item.cod_empresa;
                            pis.numr_nf = int.Parse(item.numr_nf.ToString());
                            pis.item = listagnfe_nf_lines[i].item;
                            pis.numr_serie = item.numr_serie;
                            pis.fk_adm_cli = iFkAdmCli;
                            var listagnfe_nf_pis = GNFE_NF_PisFacade.Instance.ListGNFE_NF_Pis(pis);
                            linha.Append("<PIS>");
                            // PIS CST 01 and 02 use PISAliq with base, rate and value.
                            if ((listagnfe_nf_pis[0].cst == "01") || (listagnfe_nf_pis[0].cst == "02"))
                            {
                                linha.Append("<PISAliq>");
                                linha.Append("<CST>" + listagnfe_nf_pis[0].cst + "</CST>");
                                linha.Append("<vBC>" + (listagnfe_nf_pis[0].base_pis.ToString() != string.Empty ? double.Parse(listagnfe_nf_pis[0].base_pis.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                linha.Append("<pPIS>" + double.Parse(listagnfe_nf_pis[0].percentual_pis.ToString()).ToString("0.00").Replace(",", ".") + "</pPIS>");
                                linha.Append("<vPIS>" + double.Parse(listagnfe_nf_pis[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                linha.Append("</PISAliq>");
                            }
                            else if (listagnfe_nf_pis[0].cst == "03")
                            {
                                // PIS CST 03 is quantity-based: quantity from the item line, rate
                                // per unit from the PIS row with four decimals.
                                linha.Append("<PISQtde>");
                                linha.Append("<CST>" + listagnfe_nf_pis[0].cst + "</CST>");
                                linha.Append("<qBCProd>" + listagnfe_nf_lines[i].qtde.ToString("0.0000").Replace(",", ".") + "</qBCProd>");
                                linha.Append("<vAliqProd>" + double.Parse(listagnfe_nf_pis[0].vAliqProd.ToString()).ToString("0.0000").Replace(",", ".") + "</vAliqProd>");
                                linha.Append("<vPIS>" + double.Parse(listagnfe_nf_pis[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                linha.Append("</PISQtde>");
                            }
                            else if (listagnfe_nf_pis[0].cst == "04" || listagnfe_nf_pis[0].cst == "06" || listagnfe_nf_pis[0].cst == "07" || listagnfe_nf_pis[0].cst == "08" || listagnfe_nf_pis[0].cst == "09")
                            {
                                // Non-taxed PIS codes 04, 06, 07, 08 and 09 write the CST only.
                                linha.Append("<PISNT>");
                                linha.Append("<CST>" + listagnfe_nf_pis[0].cst + "</CST>");
                                linha.Append("</PISNT>");
                            }
                            else if (listagnfe_nf_pis[0].cst == "99")
                            {
                                // PIS CST 99 is written with fixed zero base, rate and value,
                                // whatever the row holds.
                                linha.Append("<PISOutr>");
                                linha.Append("<CST>99</CST>");
                                linha.Append("<vBC>0.00</vBC>");
                                linha.Append("<pPIS>0.00</pPIS>");
                                linha.Append("<vPIS>0.00</vPIS>");
                                linha.Append("</PISOutr>");
                            }
                            else if (listagnfe_nf_pis[0].cst == "71" || listagnfe_nf_pis[0].cst == "49" || listagnfe_nf_pis[0].cst == "50")
                            {
                                // PIS 71, 49 and 50 use PISOutr with the row's real values; any
                                // other CST leaves the PIS element empty.
                                linha.Append("<PISOutr>");
                                linha.Append("<CST>" + listagnfe_nf_pis[0].cst + "</CST>");
                                linha.Append("<vBC>" + (listagnfe_nf_pis[0].base_pis.ToString() != string.Empty ? double.Parse(listagnfe_nf_pis[0].base_pis.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                linha.Append("<pPIS>" + double.Parse(listagnfe_nf_pis[0].percentual_pis.ToString()).ToString("0.00").Replace(",", ".") + "</pPIS>");
                                linha.Append("<vPIS>" + double.Parse(listagnfe_nf_pis[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                linha.Append("</PISOutr>");
                            }
                            linha.Append("</PIS>");

                            // TAGS E CAMPOS DO COFINS
                            GNFE_NF_Cofins co = new GNFE_NF_Cofins();
                            // COFINS mirrors PIS: rows read per item, element 0 used without a
                            // count check, so each item needs one.
                            co.cod_empresa = item.cod_empresa;
                            co.numr_nf = int.Parse(item.numr_nf.ToString());
                            co.item = listagnfe_nf_lines[i].item;
                            co.numr_serie = item.numr_serie;
                            co.fk_adm_cli = iFkAdmCli;
                            var listagnfe_nf_cofins = GNFE_NF_CofinsFacade.Instance.ListGNFE_NF_Cofins(co);
                            linha.Append("<COFINS>");
                            // COFINS CST 01 and 02 write base, rate and value formatted straight
                            // from the row, without the string re-parse used for PIS.
                            if ((listagnfe_nf_cofins[0].cst == "01") || (listagnfe_nf_cofins[0].cst == "02"))
                            {
                                linha.Append("<COFINSAliq>");
                                linha.Append("<CST>" + listagnfe_nf_cofins[0].cst + "</CST>");
                                linha.Append("<vBC>" + (listagnfe_nf_cofins[0].base_cofins.ToString() != string.Empty ? listagnfe_nf_cofins[0].base_cofins.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                linha.Append("<pCOFINS>" + listagnfe_nf_cofins[0].percentual_cofins.ToString("0.00").Replace(",", ".") + "</pCOFINS>");
                                linha.Append("<vCOFINS>" + listagnfe_nf_cofins[0].vlr_cofins.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                linha.Append("</COFINSAliq>");
                            }
                            else if (listagnfe_nf_cofins[0].cst == "03")
                            {
                                // Quantity-based COFINS takes the quantity from the item line,
                                // like PIS CST 03.
                                linha.Append("<COFINSQtde>");
                                linha.Append("<CST>" + listagnfe_nf_cofins[0].cst + "</CST>");
                                linha.Append("<qBCProd>" + listagnfe_nf_lines[i].qtde.ToString("0.0000").Replace(",", ".") + "</qBCProd>");
                                linha.Append("<vAliqProd>" + double.Parse(listagnfe_nf_cofins[0].vAliqProd.ToString()).ToString("0.0000").Replace(",", ".") + "</vAliqProd>");
                                linha.Append("<vCOFINS>" + double.Parse(listagnfe_nf_cofins[0].vlr_cofins.ToString()).ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                linha.Append("</COFINSQtde>");
                            }
                            else if ((listagnfe_nf_cofins[0].cst == "04" || listagnfe_nf_cofins[0].cst == "06" || listagnfe_nf_cofins[0].cst == "07" || listagnfe_nf_cofins[0].cst == "08" || listagnfe_nf_cofins[0].cst == "09"))
                            {
                                // Non-taxed COFINS codes write the CST only.
                                linha.Append("<COFINSNT>");
                                linha.Append("<CST>" + listagnfe_nf_cofins[0].cst + "</CST>");
                                linha.Append("</COFINSNT>");
                            }
                            else if (listagnfe_nf_cofins[0].cst == "99")
                            {
                                // COFINS CST 99 is written in the quantity form with zero
                                // quantity, rate and value, unlike PIS 99 which uses the base and
                                // rate form.
                                linha.Append("<COFINSOutr>");
                                linha.Append("<CST>99</CST>");
                                linha.Append("<qBCProd>0.0000</qBCProd>");
                                linha.Append("<vAliqProd>0.0000</vAliqProd>");
                                linha.Append("<vCOFINS>0.00</vCOFINS>");
                                linha.Append("</COFINSOutr>");
                            }
                            else if ((listagnfe_nf_cofins[0].cst == "71" || listagnfe_nf_cofins[0].cst == "49" || listagnfe_nf_cofins[0].cst == "50"))
                            {
                                // COFINS 71, 49 and 50 carry real values; any other CST leaves the
                                // COFINS element empty.
                                linha.Append("<COFINSOutr>");
                                linha.Append("<CST>" + listagnfe_nf_cofins[0].cst + "</CST>");
                                linha.Append("<vBC>" + (listagnfe_nf_cofins[0].base_cofins.ToString() != string.Empty ? listagnfe_nf_cofins[0].base_cofins.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                linha.Append("<pCOFINS>" + listagnfe_nf_cofins[0].percentual_cofins.ToString("0.00").Replace(",", ".") + "</pCOFINS>");
                                linha.Append("<vCOFINS>" + listagnfe_nf_cofins[0].vlr_cofins.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                                linha.Append("</COFINSOutr>");
                            }
                            linha.Append("</COFINS>");

                            // TAGS E CAMPOS DO ISSQN
                            if (listagnfe_nf_lines[i].item_servico != null && listagnfe_nf_lines[i].item_servico.ToString().ToUpper() == "S")
                            {
                                // A service item switches on the ISSQN total for the whole note.
                                preenche_issqn = true;
                                linha.Append("<ISSQN>");
                                linha.Append("<vBC>" + listagnfe_nf_lines[i].vBaseISSQN.ToString("0.00").Replace(",", ".") + "</vBC>");
                                linha.Append("<vAliq>" + listagnfe_nf_lines[i].vAliqISSQN.ToString("0.00").Replace(",", ".") + "</vAliq>");
                                linha.Append("<vISSQN>" + listagnfe_nf_lines[i].vISSQN.ToString("0.00").Replace(",", ".") + "</vISSQN>");
                                linha.Append("<cMunFG>" + listagnfe_nf_lines[i].cMunFG + "</cMunFG>");
                                linha.Append("<cListServ>" + listagnfe_nf_lines[i].cListServ + "</cListServ>");
                                linha.Append("<cSitTrib>" + listagnfe_nf_lines[i].cSitTributISSQN + "</cSitTrib>");
                                linha.Append("</ISSQN>");
                            }

                            // TAGS E CAMPOS DO IMPOSTOS DA UF DE DESTINO
                            if (item.consumidor_final.ToUpper().Equals("S") && item.uf_destinatario != item.uf_emitente && item.indIEDest == "9")
                            {
                                // Destination-state sharing applies to interstate sales to a
                                // non-contributor final consumer, and per item only for CFOPs
                                // starting with "6" or "2".
                                if (listagnfe_nf_icms.Count > 0 && (listagnfe_nf_lines[i].cod_cfop.Substring(0, 1).ToString() == "6" || listagnfe_nf_lines[i].cod_cfop.Substring(0, 1).ToString() == "2"))
                                {
                                    linha.Append("<ICMSUFDest>");
                                    linha.Append("<vBCUFDest>" + listagnfe_nf_icms[0].vBCUFDest.ToString("0.00").Replace(",", ".") + "</vBCUFDest>");
                                    linha.Append("<pFCPUFDest>" + listagnfe_nf_icms[0].pFCPUFDest.ToString("0.00").Replace(",", ".") + "</pFCPUFDest>");
                                    linha.Append("<pICMSUFDest>" + listagnfe_nf_icms[0].pICMSUFDest.ToString("0.00").Replace(",", ".") + "</pICMSUFDest>");
                                    linha.Append("<pICMSInter>" + listagnfe_nf_icms[0].pICMSInter.ToString("0.00").Replace(",", ".") + "</pICMSInter>");
                                    linha.Append("<pICMSInterPart>" + listagnfe_nf_icms[0].pICMSInterPart.ToString("0.00").Replace(",", ".") + "</pICMSInterPart>");
                                    linha.Append("<vFCPUFDest>" + listagnfe_nf_icms[0].vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCPUFDest>");
                                    linha.Append("<vICMSUFDest>" + listagnfe_nf_icms[0].vICMSUFDest.ToString("0.00").Replace(",", ".") + "</vICMSUFDest>");
                                    linha.Append("<vICMSUFRemet>" + listagnfe_nf_icms[0].vICMSUFRemet.ToString("0.00").Replace(",", ".") + "</vICMSUFRemet>");
                                    linha.Append("</ICMSUFDest>");
                                }
                            }

                            // Returned-IPI data, when present, follows the tax section as a
                            // separate group.
                            linha.Append("</imposto>");

                            if (empresaDataSet[0].industria.ToUpper() == "S")
                            {
                                // A second IPI listing for the same item; its first row is handed
                                // to ImpostoDevolvido to append the returned-tax group.
                                GNFE_NF_Ipi ipid = new GNFE_NF_Ipi();
                                ipid.cod_empresa = item.cod_empresa;
                                ipid.numr_nf = int.Parse(item.numr_nf.ToString());
                                ipid.numr_serie = item.numr_serie;
                                ipid.item = listagnfe_nf_lines[i].item;
                                ipid.fk_adm_cli = iFkAdmCli;
                                var listagnfe_nf_ipid = GNFE_NF_IpiFacade.Instance.ListGNFE_NF_Ipi(ipid);
                                if (listagnfe_nf_ipid.Count > 0)
                                {
                                    ImpostoDevolvido(ref linha, listagnfe_nf_ipid[0]);
                                }
                            }
                            // Additional product text is written when not empty.
                            if (listagnfe_nf_lines[i].infAdProd != string.Empty)
                                linha.Append("<infAdProd>" + TextoXml(listagnfe_nf_lines[i].infAdProd) + "</infAdProd>");

                            linha.Append("</det>");
                        }

                        //TOTALIZADORES
                        linha.Append("<total>");
                        // Totals are copied from the header's stored values, not summed from the
                        // items written above, so header and items must agree beforehand.
                        linha.Append("<ICMSTot>");
                        linha.Append("<vBC>" + (item.base_calc_icms.ToString() != string.Empty ? item.base_calc_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                        linha.Append("<vICMS>" + (item.vlr_icms.ToString() != string.Empty ? item.vlr_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vICMS>");
                        linha.Append("<vICMSDeson>" + (item.vICMSDeson > 0 ? item.vICMSDeson.ToString("0.00").Replace(",", ".") : "0.00") + "</vICMSDeson>");
                        // The destination-state totals appear for interstate non-contributor final
                        // consumers when any line has a CFOP starting with "2" or "6".
                        if (item.consumidor_final.ToUpper().Equals("S") && item.uf_destinatario != item.uf_emitente && item.indIEDest == "9"
                            && (listagnfe_nf_lines.Where(p => p.cod_cfop.Substring(0, 1).ToString() == "2").Count() > 0 || listagnfe_nf_lines.Where(p => p.cod_cfop.Substring(0, 1).ToString() == "6").Count() > 0))
                        {
                            linha.Append("<vFCPUFDest>" + item.vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCPUFDest>");
                            linha.Append("<vICMSUFDest>" + item.vICMSUFDest.ToString("0.00").Replace(",", ".") + "</vICMSUFDest>");
                            linha.Append("<vICMSUFRemet>" + item.vICMSUFRemet.ToString("0.00").Replace(",", ".") + "</vICMSUFRemet>");
                            // In that case vFCP repeats the vFCPUFDest total.
                            linha.Append("<vFCP>" + item.vFCPUFDest.ToString("0.00").Replace(",", ".") + "</vFCP>");
                        }
                        else
                        {
                            // Otherwise vFCP is the header FCP amount when positive, else 0.00.
                            linha.Append("<vFCP>" + (item.vFCPUFDest > 0 ? item.vFCPUFDest.ToString("0.00").Replace(",", ".") : "0.00") + "</vFCP>");
                        }
                        // ST totals and the ST-linked and retained FCP totals are always written,
                        // zeros included.
                        linha.Append("<vBCST>" + item.VBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                        linha.Append("<vST>" + item.VST.ToString("0.00").Replace(",", ".") + "</vST>");
                        linha.Append("<vFCPST>" + item.total_fcp_st.ToString("0.00").Replace(",", ".") + "</vFCPST>");
                        linha.Append("<vFCPSTRet>" + item.total_fcp_ant_st.ToString("0.00").Replace(",", ".") + "</vFCPSTRet>");
                        // Product, freight, insurance and discount totals are formatted with two
                        // decimals from header fields.
                        linha.Append("<vProd>" + item.tot_produtos.ToString("0.00").Replace(",", ".") + "</vProd>");
                        linha.Append("<vFrete>" + (item.tot_frete.ToString() != string.Empty ? item.tot_frete.ToString("0.00").Replace(",", ".") : "0.00") + "</vFrete>");
                        linha.Append("<vSeg>" + (item.tot_seguro.ToString() != string.Empty ? item.tot_seguro.ToString("0.00").Replace(",", ".") : "0.00") + "</vSeg>");
                        linha.Append("<vDesc>" + (item.tot_desconto.ToString() != string.Empty ? item.tot_desconto.ToString("0.00").Replace(",", ".") : "0.00") + "</vDesc>");
                        linha.Append("<vII>" + item.VII.ToString("0.00").Replace(",", ".") + "</vII>");
                        linha.Append("<vIPI>" + (item.vlr_ipi.ToString() != string.Empty ? item.vlr_ipi.ToString("0.00").Replace(",", ".") : "0.00") + "</vIPI>");
                        // Returned IPI total is always written, zero included.
                        linha.Append("<vIPIDevol>" + item.vlr_ipi_devolvido.ToString("0.00").Replace(",", ".") + "</vIPIDevol>");
                        linha.Append("<vPIS>" + (item.tot_pis.ToString() != string.Empty ? item.tot_pis.ToString("0.00").Replace(",", ".") : "0.00") + "</vPIS>");
                        linha.Append("<vCOFINS>" + (item.tot_cofins.ToString() != string.Empty ? item.tot_cofins.ToString("0.00").Replace(",", ".") : "0.00") + "</vCOFINS>");
                        linha.Append("<vOutro>" + (item.tot_outros.ToString() != string.Empty ? item.tot_outros.ToString("0.00").Replace(",", ".") : "0.00") + "</vOutro>");
                        // vNF is the header's stored total.
                        linha.Append("<vNF>" + (item.tot_nf.ToString() != string.Empty ? item.tot_nf.ToString("0.00").Replace(",", ".") : "0.00") + "</vNF>");

                        // Approximate tax total only for final consumers, matching the per-item
                        // vTotTrib rule.
                        if (item.consumidor_final.ToUpper().Equals("S"))
                            linha.Append("<vTotTrib>" + (item.tot_impostos.ToString() != string.Empty ? item.tot_impostos.ToString("0.00").Replace(",", ".") : "0.00") + "</vTotTrib>");

                        linha.Append("</ICMSTot>");

                        // ISSQNtot is written only if some item was a service during the item
                        // loop.
                        if (preenche_issqn)
                        {
                            linha.Append("<ISSQNtot>");
                            linha.Append("<vServ>" + item.tot_servicos.ToString("0.00").Replace(",", ".") + "</vServ>");
                            linha.Append("<vBC>" + item.bc_servicos.ToString("0.00").Replace(",", ".") + "</vBC>");
                            linha.Append("<vISS>" + item.tot_iss.ToString("0.00").Replace(",", ".") + "</vISS>");
                            linha.Append("<vPIS>" + item.tot_pis_ss.ToString("0.00").Replace(",", ".") + "</vPIS>");
                            linha.Append("<vCOFINS>" + item.tot_cofins_ss.ToString("0.00").Replace(",", ".") + "</vCOFINS>");
                            linha.Append("</ISSQNtot>");
                        }

                        linha.Append("</total>");

                        //TRANSPORTADORA
                        linha.Append("<transp>");
                        // An empty freight mode becomes 9.
                        linha.Append("<modFrete>" + (item.tp_frete.ToString() != string.Empty ? item.tp_frete.ToString() : "9") + "</modFrete>");
                        // A transporter with CNPJ and name is used whatever the freight mode; only
                        // when one is missing do modes 0, 1 and 2 fill the group from emitter,
                        // recipient or the transporter's CPF, and other modes write no transporta.
                        if (item.cnpj_transp != string.Empty && item.nome_transp != string.Empty)
                        {
                            linha.Append("<transporta>");
                            linha.Append("<CNPJ>" + item.cnpj_transp + "</CNPJ>");
                            linha.Append("<xNome>" + TextoXml(item.nome_transp) + "</xNome>");
                            linha.Append("<IE>" + (item.inscr_est_transp != string.Empty ? item.inscr_est_transp : "ISENTO") + "</IE>");
                            linha.Append("<xEnder>" + TextoXml(item.endereco_transp) + "</xEnder>");
                            linha.Append("<xMun>" + TextoXml(item.municipio_transp) + "</xMun>");
                            linha.Append("<UF>" + item.uf_transp + "</UF>");
                            linha.Append("</transporta>");
                        }

                        //PREENCHE COM O EMITENTE QUANDO FRETE FOR POR CONTA DO EMITENTE
                        else if (item.tp_frete.ToString() == "0")
                        {
                            linha.Append("<transporta>");
                            // For mode 0 the emitter is written as carrier with its cleaned CNPJ.
                            linha.Append("<CNPJ>" + item.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                            linha.Append("<xNome>" + TextoXml(item.nome_razao_emitente) + "</xNome>");
                            linha.Append("<IE>" + (item.inscr_est_emitente != string.Empty ? item.inscr_est_emitente : "ISENTO") + "</IE>");
                            linha.Append("<xEnder>" + TextoXml(item.logradouro_emitente) + "</xEnder>");
                            linha.Append("<xMun>" + TextoXml(item.nome_cida_emitente) + "</xMun>");
                            linha.Append("<UF>" + item.uf_emitente + "</UF>");
                            linha.Append("</transporta>");
                        }

                        //PREENCHE COM O DESTINATARIO QUANDO FRETE FOR POR CONTA DO DESTINATARIO
                        else if (item.tp_frete.ToString() == "1")
                        {
                            linha.Append("<transporta>");
                            // For mode 1 the recipient is the carrier: CNPJ preferred, then CPF;
                            // neither leaves the group without an identity tag.
                            if (item.cnpj_destinatario != null && !item.cnpj_destinatario.Equals(string.Empty))
                                linha.Append("<CNPJ>" + item.cnpj_destinatario + "</CNPJ>");
                            else if (item.cpf_destinatario != null && !item.cpf_destinatario.Equals(string.Empty))
                                linha.Append("<CPF>" + item.cpf_destinatario + "</CPF>");

                            linha.Append("<xNome>" + TextoXml(item.nome_razao_destinatario) + "</xNome>");
                            linha.Append("<IE>" + (item.inscr_est_destinatario != string.Empty ? item.inscr_est_destinatario : "ISENTO") + "</IE>");
                            linha.Append("<xEnder>" + TextoXml(item.logradouro_destinatario) + "</xEnder>");
                            linha.Append("<xMun>" + TextoXml(item.nome_cida_destinatario) + "</xMun>");

                            // Foreign recipients get "EX" as carrier state, the same rule as in
                            // dest.
                            if (item.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                                linha.Append("<UF>" + item.uf_destinatario + "</UF>");
                            else
                                linha.Append("<UF>EX</UF>");

                            linha.Append("</transporta>");
                        }
                        else if (item.tp_frete.ToString() == "2")
                        {
                            linha.Append("<transporta>");

                            // For mode 2 a transporter CPF wins over its CNPJ.
                            if (!String.IsNullOrEmpty(item.cpf_transp))
                                linha.Append("<CPF>" + item.cpf_transp + "</CPF>");
                            else
                                linha.Append("<CNPJ>" + item.cnpj_transp + "</CNPJ>");

                            linha.Append("<xNome>" + TextoXml(item.nome_transp) + "</xNome>");
                            linha.Append("<IE>" + (item.inscr_est_transp != string.Empty ? item.inscr_est_transp : "ISENTO") + "</IE>");
                            linha.Append("<xEnder>" + TextoXml(item.endereco_transp) + "</xEnder>");
                            linha.Append("<UF>" + item.uf_transp + "</UF>");
                            linha.Append("</transporta>");
                        }
                        // One vol entry is always written, with dots for empty species and brand.
                        linha.Append("<vol>");
                        linha.Append("<qVol>" + item.qtde_transp.ToString() + "</qVol>");
                        linha.Append("<esp>" + TextoXml((item.especie_transp.ToString() != string.Empty ? item.especie_transp.ToString() : ".")) + "</esp>");
                        linha.Append("<marca>" + TextoXml((item.marca_transp.ToString() != string.Empty ? item.marca_transp.ToString() : ".")) + "</marca>");
                        linha.Append("<nVol>" + Convert.ToInt32(item.qtde_transp).ToString() + "</nVol>");
                        // Weights use three decimals with dot separators.
                        linha.Append("<pesoL>" + item.peso_liquido_transp.ToString("0.000").Replace(",", ".") + "</pesoL>");
                        linha.Append("<pesoB>" + item.peso_bruto_transp.ToString("0.000").Replace(",", ".") + "</pesoB>");
                        linha.Append("</vol>");
                        linha.Append("</transp>");

                        //DUPLICATAS
                        if (item.finNFE == "1")
                        {
                            // DUPLICATAS
                            GNFE_NF_Duplicatas filtroGduplic = new GNFE_NF_Duplicatas { cod_empresa = item.cod_empresa, numr_nf = int.Parse(item.numr_nf.ToString()), numr_serie = item.numr_serie, fk_adm_cli = iFkAdmCli };
                            // Billing rows are read only for normal notes (finNFE "1").
                            var listagnfe_nf_duplic = GNFE_NF_DuplicatasFacade.Instance.ListGNFE_NF_Lines(filtroGduplic);
                            if (listagnfe_nf_duplic.Count > 0)
                            {
                                // cobr is written only if at least one row has payment code 15 or
                                // 99.
                                bool tem_cobranca = false;
                                foreach (var dup in listagnfe_nf_duplic)
                                {
                                    if (dup.codigo_sefaz == "15" || dup.codigo_sefaz == "99")
                                    {
                                        tem_cobranca = true;
                                    }
                                }

                                if (tem_cobranca)
                                {
                                    linha.Append("<cobr>");

                                    // vOrig sums every row's value regardless of code: rows of 100
                                    // (code 15) and 50 (code 01) give 150.00, while only the 100
                                    // becomes a dup.
                                    double vl_total_fatura = 0;
                                    foreach (var d in listagnfe_nf_duplic)
                                    {
                                        if (d.vlr_dupl.ToString() != string.Empty)
                                            vl_total_fatura += d.vlr_dupl;
                                    }

                                    // The invoice number is the first row's number up to its first
                                    // slash, so "123/1" becomes "123".
                                    string fatura = listagnfe_nf_duplic[0].numr_dupl;

                                    if (fatura.Contains("/"))
                                    {
                                        fatura = fatura.Split('/')[0];
                                    }

                                    linha.Append("<fat>");
                                    linha.Append("<nFat>" + fatura + "</nFat>");
                                    linha.Append("<vOrig>" + double.Parse(vl_total_fatura.ToString()).ToString("0.00").Replace(",", ".") + "</vOrig>");
                                    // Discount is fixed at 0, so the net value always equals
                                    // vOrig.
                                    linha.Append("<vDesc>0</vDesc>");
                                    linha.Append("<vLiq>" + double.Parse(vl_total_fatura.ToString()).ToString("0.00").Replace(",", ".") + "</vLiq>");
                                    linha.Append("</fat>");

                                    foreach (var d in listagnfe_nf_duplic)
                                    {
                                        // Only rows with code 15 or 99 become dup entries.
                                        if (d.codigo_sefaz == "15" || d.codigo_sefaz == "99")
                                        {
                                            linha.Append("<dup>");
                                            // Row item formatted with three digits: 1 becomes
                                            // "001".
                                            linha.Append("<nDup>" + d.item.ToString("000") + "</nDup>");
                                            // Due date goes through string form and DateTime.Parse
                                            // before formatting, so a null date makes Parse throw.
                                            linha.Append("<dVenc>" + DateTime.Parse(d.dt_vencimento.ToString()).ToString("yyyy-MM-dd") + "</dVenc>");
                                            linha.Append("<vDup>" + (d.vlr_dupl.ToString() != string.Empty ? double.Parse(d.vlr_dupl.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vDup>");
                                            linha.Append("</dup>");
                                        }
                                    }
                                    linha.Append("</cobr>");
                                }
                            }
                        }

                        // ESCREVE TAG PAG -- FORMA DE PAGAMENTO
                        GNFE_NF_Duplicatas filtroGformapgto = new GNFE_NF_Duplicatas { cod_empresa = item.cod_empresa, numr_nf = int.Parse(item.numr_nf.ToString()), numr_serie = item.numr_serie, fk_adm_cli = iFkAdmCli };
                        // The same rows are listed again to build payment details for every note
                        // purpose.
                        var listagnfeformapgto = GNFE_NF_DuplicatasFacade.Instance.ListGNFE_NF_Lines(filtroGformapgto);
                        if (listagnfeformapgto.Count > 0)
                        {
                            linha.Append("<pag>");
                            foreach (var d in listagnfeformapgto)
                            {
                                linha.Append("<detPag>");
                                // indPag is 1 when the due date is after today's date, 0 on or
                                // before today, and omitted when there is no date.
                                if (d.dt_vencimento != null)
                                    linha.Append("<indPag>" + (d.dt_vencimento.Value.Date > DateTime.Now.Date ? "1" : "0") + "</indPag>");
                                linha.Append("<tPag>" + d.codigo_sefaz + "</tPag>");

                                // Code 99 also needs a payment description.
                                if (d.codigo_sefaz.Equals("99"))
                                    linha.Append("<xPag>" + TextoXml(d.descricao_pagto) + "</xPag>");

                                linha.Append("<vPag>" + (d.vlr_dupl.ToString() != string.Empty ? double.Parse(d.vlr_dupl.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vPag>");

                                // Codes 03 and 04 add a card group with integration type, CNPJ,
                                // brand and authorisation.
                                if (d.codigo_sefaz.Equals("03") || d.codigo_sefaz.Equals("04"))
                                {
                                    linha.Append("<card>");
                                    linha.Append("<tpIntegra>" + d.tpintegra_card + "</tpIntegra>");
                                    linha.Append("<CNPJ>" + d.cnpj_card + "</CNPJ>");
                                    linha.Append("<tBand>" + d.tband_card + "</tBand>");
                                    linha.Append("<cAut>" + d.autorizacao_card + "</cAut>");
                                    linha.Append("</card>");
                                }

                                linha.Append("</detPag>");
                            }
                            linha.Append("</pag>");
                        }
                        else
                        {
                            // Without payment rows a single "90" entry with zero value is written,
                            // so pag is always present.
                            linha.Append("<pag>");
                            linha.Append("<detPag>");
                            linha.Append("<tPag>90</tPag>");
                            linha.Append("<vPag>0.00</vPag>");
                            linha.Append("</detPag>");
                            linha.Append("</pag>");
                        }

                        // Same condition as indIntermed in ide, so the flag 1 always comes with
                        // this block.
                        if (item.indPres == "2" || item.indPres == "3" || item.indPres == "4" || item.indPres == "9")
                        {
                            if (!item.cnpj_intermediador.Equals("") && !item.nome_intermediador.Equals(""))
                            {
                                linha.Append("<infIntermed>");
                                linha.Append("<CNPJ>" + item.cnpj_intermediador + "</CNPJ>");
                                linha.Append("<idCadIntTran>" + TextoXml(item.nome_intermediador) + "</idCadIntTran>");
                                linha.Append("</infIntermed>");
                            }
                        }

                        // TAGS E CAMPOS INFORMAÇÕES ADICIONAIS
                        if (item.msg_complementar.Trim() != string.Empty)
                        {
                            // Line breaks written as CRLF in the complementary message become
                            // spaces.
                            linha.Append("<infAdic>");
                            linha.Append("<infCpl>" + TextoXml(item.msg_complementar.ToString().Replace("\r\n", " ")) + "</infCpl>");
                            linha.Append("</infAdic>");
                        }

                        //-- TAGS E CAMPOS DO RESPONSÁVEL TÉCNICO
                        InformacoesDoResponsavelTecnico(ref linha, item.uf_emitente);

                        //TAGS E CAMPOS DE EXPORTAÇÃO
                        if ((item.uf_embarque != null) && (item.uf_embarque != string.Empty) && (item.local_embarque != null) && (item.local_embarque != String.Empty))
                        {
                            // Export exit data only when both state and place of embarkation are
                            // filled.
                            linha.Append("<exporta>");
                            linha.Append("<UFSaidaPais>" + item.uf_embarque + "</UFSaidaPais>");
                            linha.Append("<xLocExporta>" + TextoXml(item.local_embarque) + "</xLocExporta>");
                            linha.Append("</exporta>");
                        }

                        //TAGS E CAMPOS DE COMPRA
                        if ((item.pedido_compra_cli != null) && (item.pedido_compra_cli != string.Empty))
                        {
                            // Customer purchase order, trimmed, only when present.
                            linha.Append("<compra>");
                            linha.Append("<xPed>" + TextoXml(item.pedido_compra_cli.Trim()) + "</xPed>");
                            linha.Append("</compra>");
                        }

                        linha.Append("</infNFe>");
                        linha.Append("</NFe>");

                        //Criar XML para Envio SEFAZ com arquivo conteúdo da NF_Header / NF_Lines
                        XmlDocument Doc = new XmlDocument();
                        // Parsing happens outside the try, so malformed text throws XmlException
                        // straight to the caller, without the wrapping applied below.
                        Doc.LoadXml(linha.ToString());

                        try
                        {
                            // The folder is created on demand before the temporary file is saved.
                            if (!Directory.Exists(sCaminhoGravarXML))
                                Directory.CreateDirectory(sCaminhoGravarXML);

                            // The temporary name is fixed, so each note overwrites the previous
                            // note's temp.xml.
                            Doc.Save(sCaminhoGravarXML + "\\temp.xml");
                            // The count grows as soon as temp.xml is saved, before signing or
                            // distribution.
                            iArquivosGerados = iArquivosGerados + 1;
                            // The path now points to temp.xml, which the signing and receipt steps
                            // below read.
                            sArquivoGerado = sCaminhoGravarXML + "\\temp.xml";

                            // Called before signing, once per note.
                            SchemaXML.CriarListaIDXML();

                            //Assinar o XML
                            Auxiliar aux = new Auxiliar();
                            string error = string.Empty;
                            // Signs the temporary file using the company's CNPJ from the company
                            // row; an error string is passed by reference.
                            aux.AssinarXML(sArquivoGerado, ref error, empresaDataSet[0].cnpj_emp);

                            //Temp Para Distribuicao            
                            string sProtocolo = ReciboXMLNFE_4_0(sArquivoGerado, cChaveGerada + sDigito);
                            // The signed text, the protocol and the 44-character key are combined
                            // into the distribution file, whose path replaces temp.xml as the
                            // value returned to the caller.
                            sArquivoGerado = CriarXmlDistribuicao_4_0(RetornarStringXML(sArquivoGerado), sProtocolo, sCaminhoGravarXML, cChaveGerada + sDigito);

                            try
                            {
                                // The temporary file is removed once the distribution file exists;
                                // a failed delete is ignored.
                                System.IO.File.Delete(sCaminhoGravarXML + "\\temp.xml");
                            }
                            catch { }
                        }
                        catch (Exception ex)
                        {
                            // Errors from saving, signing, protocol or distribution are rethrown
                            // with this prefix, and the remaining headers are not processed.
                            throw new Exception("Erro ao criar o arquivo: " + ex.Message);
                        }
                    }
                }
            }
        }
    }
}
