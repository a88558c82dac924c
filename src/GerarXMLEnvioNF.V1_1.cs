using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Windows.Forms;
using System.Xml.XPath;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Web.Services.Protocols;
using System.Web;
using System.Linq;
using ProjetoWeb.business;
using ProjetoWeb.controller;

namespace ObdeVo
{
    public partial class GerarXMLEnvioNF
    {
        // GERA O XML DE ENVIO DE NOTA DOS ENVIOS INDIVIDUAIS
        #region Mﾃｩtodo GerarArquivosEnvioNFEIndividual
        /// <summary>
        /// Metodo responsavel por criar a NotaFiscal Eletrﾃｴnica no Formato XML seguindo o Padrﾃ｣o ( 1.1 ).
        /// </summary>
        /// <param name="bGerarEnvio">Gerar arquivo na Pasta de Envios - True (Individual XML's Notas) - False (Pasta de D)</param>
        /// <param name="dInicial">Data Inicial Para Selecionar as Notas</param>
        /// <param name="dFinal">Data Final Para Selecionar as Notas</param>
        /// <param name="sCaminhoGravarXML">Caminho Onde Sera Gravado os arquivo XML</param>
        /// <param name="iEmpresa">Cﾃｳdigo da Empresa</param>
        /// <param name="iNumr_NF">Nﾃｺmero da Nota Fiscal a ser Gerada</param>
        /// <param name="iArquivosGerados">Propriedade. Retorna a Quantidade de arquivos Gerados</param>
        /// <param name="sArquivoGerado">Propriedade. Retorna o Caminho e o Nome do Arquivo Gerado Utilizado em caso de Rejeiﾃｧﾃ｣o, Inutilizaﾃｧﾃ｣o ou Consulta de Numeraﾃｧﾃ｣o.</param>
        public void GerarArquivosEnvioNFEIndividual_V1_1(Boolean bGerarEnvio, DateTime? dInicial, DateTime? dFinal, String sCaminhoGravarXML, int iEmpresa, int? iNumr_NF, ref int iArquivosGerados, ref string sArquivoGerado)
        {
            #region Montar Objeto GNFE_NF_Header

            // One XML document is produced for each header the filter returns. With bGerarEnvio
            // true the file goes to ConfiguracaoApp.vPastaXMLEnvio and is neither counted nor
            // signed. With false it goes to sCaminhoGravarXML, adds one to iArquivosGerados and is
            // signed. sArquivoGerado is overwritten for each note, so it ends with the last file's
            // path. When no header matches, both ref values are left as they came in.
            GNFE_NF_Header oGNFE_NF_Header = new GNFE_NF_Header();

            // With bGerarEnvio true only headers whose flag_enviado is "N" are requested. With
            // false the flag in the filter object stays null.
            if (bGerarEnvio)
                oGNFE_NF_Header.flag_enviado = "N";
            else
                oGNFE_NF_Header.flag_enviado = null;
                // This runs whether bGerarEnvio is true or false. The else above covers only the
                // flag_enviado line, so the company filter always applies.
                oGNFE_NF_Header.cod_empresa = iEmpresa;
            // Without iNumr_NF the filter carries no note number, so every matching header of the
            // company produces a file.
            if (iNumr_NF != null)
                oGNFE_NF_Header.numr_nf = iNumr_NF;

            #endregion

            #region Montar Objeto Empresa

            Empresa oEmpresa = new Empresa();
            oEmpresa.cod_emp = iEmpresa;

            // Only the first Empresa row is ever read, for layout_danfe, tipo_ambiente_nfe,
            // industria and cnpj_emp. This list must hold a row whenever at least one header is
            // found. Otherwise oListEmpresa[0] throws on the first note.
            List<Empresa> oListEmpresa = EmpresaFacade.Instance.ListEmpresa(oEmpresa);

            #endregion

            List<GNFE_NF_Header> oListGNFE_NF_Header = GNFE_NF_HeaderFacade.Instance.ListGNFE_NF_Header(oGNFE_NF_Header);

            if (oListGNFE_NF_Header.Count > 0)
            {
                // One instance serves every note, and only GerarDigito is used from it.
                UnitxtTOxmlClass uni = new UnitxtTOxmlClass();

                foreach (GNFE_NF_Header nf in oListGNFE_NF_Header)
                {
                    //v3p11
                    String strChaveAcesso = nf.cod_municio_uf.Substring(0, 2).ToString() + nf.data_emissao.ToString("yyMM") + nf.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "").Substring(0, 14) + "55" + int.Parse(nf.numr_serie.ToString()).ToString("000") + int.Parse(nf.numr_nf.ToString()).ToString("000000000") + int.Parse(nf.numr_nf.ToString()).ToString("000000000");
                    // GerarDigito's result is appended to the Id and to the file name, and is
                    // written as cDV. All three carry the same digit as long as this one value is
                    // reused.
                    String sDigito = uni.GerarDigito(strChaveAcesso).ToString();
                    // Each note gets a fresh builder, so no text carries over from one document to
                    // the next.
                    StringBuilder sBuilder = new StringBuilder();
                    sBuilder.Append("<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                    // Id is "NFe" followed by the 43-character body and the digit, 44 characters
                    // of key in all. The saved file names below use the same key.
                    sBuilder.Append("<infNFe versao=\"1.10\" Id=\"NFe" + strChaveAcesso + sDigito + "\" >");
                    sBuilder.Append("<ide>");
                    sBuilder.Append("<cUF>" + nf.cod_municio_uf.Substring(0, 2) + "</cUF>");
                    // cNF is numr_nf padded to nine digits, the same text used in the key.
                    sBuilder.Append("<cNF>" + nf.numr_nf.ToString().PadLeft(9, '0') + "</cNF>");
                    //V3P20
                    sBuilder.Append("<natOp>" + TextoXml(nf.natureza_operacao.Replace("ç", "c").Replace("ã", "a")) + "</natOp>");
                    sBuilder.Append("<indPag>" + nf.indPag + "</indPag>");

                    // The model is fixed at 55 and matches the "55" inside the key. Change both
                    // together.
                    sBuilder.Append("<mod>55</mod>");
                    sBuilder.Append("<serie>" + nf.numr_serie + "</serie>");
                    sBuilder.Append("<nNF>" + nf.numr_nf.ToString() + "</nNF>");
                    sBuilder.Append("<dEmi>" + nf.data_emissao.ToString("yyyy-MM-dd") + "</dEmi>");
                    // dSaiEnt is written only when data_saida differs from DateTime.MinValue. Any
                    // exception in this block is swallowed, and the tag is then left out.
                    try
                    {
                        if (nf.data_saida != DateTime.MinValue)
                        {
                            sBuilder.Append("<dSaiEnt>" + nf.data_saida.ToString("yyyy-MM-dd") + "</dSaiEnt>");
                        }
                    }
                    catch
                    {
                    }
                    //Tipo de Nota Fiscal (Entrada [0] / Saída [1])
                    sBuilder.Append("<tpNF>" + nf.tp_nf + "</tpNF>");

                    sBuilder.Append("<cMunFG>" + nf.cod_cidade_ibge.ToString() + "</cMunFG>");
                    // Only an exact "R" gives 1. Equals is case-sensitive, so "r" or any other
                    // value gives 2.
                    sBuilder.Append("<tpImp>" + (oListEmpresa[0].layout_danfe.Equals("R") ? "1" : "2") + "</tpImp>");
                    sBuilder.Append("<tpEmis>1</tpEmis>");
                    // This must equal the last character of the Id, and it does because both come
                    // from sDigito.
                    sBuilder.Append("<cDV>" + sDigito + "</cDV>");
                    sBuilder.Append("<tpAmb>" + oListEmpresa[0].tipo_ambiente_nfe.ToString() + "</tpAmb>");
                    //NNN  finNFe= Finalidade da Emissﾃ｣o da NF-e (NT2011/004)
                    //1 ?- Normal;
                    //2 ?- Complementar;
                    //3 ?- Nota de ajuste;
                    sBuilder.Append("<finNFe>" + nf.finNFE + "</finNFe>");
                    sBuilder.Append("<procEmi>0</procEmi>");
                    sBuilder.Append("<verProc>NFE MODULOS</verProc>");
                    sBuilder.Append("</ide>");

                    #region Montar Titulo Emitente

                    sBuilder.Append("<emit>");
                    // Punctuation is stripped here as in the key, but the result is not cut to 14
                    // characters.
                    sBuilder.Append("<CNPJ>" + nf.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");
                    sBuilder.Append("<xNome>" + TextoXml(nf.nome_razao_emitente) + "</xNome>");			//trim(I)
                    sBuilder.Append("<xFant>" + TextoXml(nf.nome_fantasia_emitente) + "</xFant>");						//trim(I)
                    sBuilder.Append("<enderEmit>");
                    sBuilder.Append("<xLgr>" + TextoXml(nf.logradouro_emitente) + "</xLgr>");							//trim($2$)
                    sBuilder.Append("<nro>" + TextoXml(nf.numero_emitente) + "</nro>");								//trim($2$)
                    sBuilder.Append("<xBairro>" + TextoXml(nf.bairro_emitente) + "</xBairro>");							//trim($2$)
                    sBuilder.Append("<cMun>" + nf.ibge_municipio_emitente + "</cMun>");							//Codigo na Tabela Produtos (Tabela N? 02 - Detalhe de Tributos Estaduais e Municipais) do SINTEGRA.
                    sBuilder.Append("<xMun>" + TextoXml(nf.nome_cida_emitente) + "</xMun>");							//trim($2$)
                    sBuilder.Append("<UF>" + nf.uf_emitente + "</UF>");										//trim($2$)
                    sBuilder.Append("<CEP>" + nf.cep_emitente + "</CEP>");									//trim($2$)
                    sBuilder.Append("<cPais>1058</cPais>");
                    sBuilder.Append("<xPais>BRASIL</xPais>");
                    // An empty phone becomes "11". The recipient's phone follows the same rule.
                    sBuilder.Append("<fone>" + (nf.telefone_emitente.ToString() != String.Empty ? nf.telefone_emitente : "11") + "</fone>");  //Formato correto [11]99887766
                    sBuilder.Append("</enderEmit>");
                    // An empty IE becomes "ISENTO". A null value is not equal to the empty string,
                    // so it yields an empty tag instead.
                    sBuilder.Append("<IE>" + (nf.inscr_est_emitente != string.Empty ? nf.inscr_est_emitente : "ISENTO") + "</IE>");							//Numﾃｩrico - Informar o nﾃｺmero Inscriﾃｧﾃ｣o Estadual. 
                    sBuilder.Append("</emit>");

                    #endregion


                    #region Montar Titulo Destinatario

                    sBuilder.Append("<dest>");
                    // CNPJ takes precedence over CPF. A recipient whose city is "EXTERIOR" and has
                    // neither gets an empty CNPJ tag. Any other recipient with neither gets no
                    // identifier tag at all.
                    if (nf.cnpj_destinatario != null && !nf.cnpj_destinatario.Equals(String.Empty))
                    {
                        sBuilder.Append("<CNPJ>" + nf.cnpj_destinatario + "</CNPJ>");								//Buscar na tabela VTableCliente (Campo CNPJ)
                    }
                    else
                    if (nf.cpf_destinatario != null && !nf.cpf_destinatario.Equals(String.Empty))
                    {
                        sBuilder.Append("<CPF>" + nf.cpf_destinatario + "</CPF>");								    //Buscar na tabela VTableCliente (Campo CPF/CNPJ)
                    }
                    else
                    if (nf.nome_cida_destinatario.ToUpper() == "EXTERIOR")
                    {
                        sBuilder.Append("<CNPJ></CNPJ>");
                    }
                
                    // Only "Ú" is replaced. Other accented letters stay as stored.
                    sBuilder.Append("<xNome>" + TextoXml(nf.nome_razao_destinatario.ToString().Replace("Ú","U")) + "</xNome>");				//Buscar na tabela VTableCliente (Campo Nome)
                    sBuilder.Append("<enderDest>");
                    sBuilder.Append("<xLgr>" + TextoXml(nf.logradouro_destinatario) + "</xLgr>");					//CLC - Buscar na tabela VTableCliente (Campo Endereco)
                    sBuilder.Append("<nro>" + TextoXml(nf.numero_destinatario) + "</nro>");								//Buscar na tabela VTableCliente (Campo Numero)
                    sBuilder.Append("<xBairro>" + TextoXml(nf.bairro_destinatario) + "</xBairro>");					//Buscar na tabela VTableCliente (Campo Bairro)
                    sBuilder.Append("<cMun>" + nf.ibge_municipio_destinatario + "</cMun>");								//Buscar na tabela VTableCliente (Campo Cod_Cidade)
                    sBuilder.Append("<xMun>" + TextoXml(nf.nome_cida_destinatario) + "</xMun>");					//Buscar na tabela VTableCliente (Campo Nome_Cidade)
                    // The city is compared after ToUpper, so case does not matter. A foreign
                    // destination gets UF "EX".
                    if (nf.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                    {
                        sBuilder.Append("<UF>" + nf.uf_destinatario + "</UF>");								//Buscar na tabela VTableCliente (Campo Nome_Estado)
                    }
                    else
                    {
                        sBuilder.Append("<UF>EX</UF>");								//Buscar na tabela VTableCliente (Campo Nome_Estado)
                    }
                    sBuilder.Append("<CEP>" + nf.cep_destinatario + "</CEP>");								//Buscar na tabela VTableCliente (Campo CEP - Completar com ZEROS a esquerda quando nﾃ｣o for os 8 caracteres)
                    // The code is padded with zeros to four characters, so "105" becomes "0105". A
                    // value already four long passes unchanged.
                    sBuilder.Append("<cPais>" + nf.cod_pais_emitenmte.PadLeft(4, '0') + "</cPais>");		//Tabela N? 13 - Tabela de Paﾃｭses. (Completar com ZEROS a esquerda quando nﾃ｣o for os 4 caracteres)
                    sBuilder.Append("<xPais>" + TextoXml(nf.nome_pais_destinatario) + "</xPais>");	//Nome do Paﾃｭs onde transitarﾃ｡ o transporte. Caso for o '105' ﾃｩ Brasil.
                    sBuilder.Append("<fone>" + (nf.telefone_destinatario.ToString() != string.Empty ? nf.telefone_destinatario : "11") + "</fone>");  //Tamanho 14 - Formato correto [11]99887766
                    sBuilder.Append("</enderDest>");
                    sBuilder.Append("<IE>" + (nf.inscr_est_destinatario.ToString() != string.Empty ? nf.inscr_est_destinatario.ToString() : "ISENTO") + "</IE>");                               //Buscar na tabela VTableCliente (Campo Inscr_Estadual)
                    sBuilder.Append("</dest>");
                    #endregion

                    #region Upload das Linhas da NFe

                    GNFE_NF_Lines oGNFE_NF_Lines = new GNFE_NF_Lines();
                    oGNFE_NF_Lines.cod_empresa = nf.cod_empresa;
                    oGNFE_NF_Lines.numr_nf = Int32.Parse(nf.numr_nf.ToString());
                    oGNFE_NF_Lines.numr_serie = nf.numr_serie.ToString();
                    
                    List<GNFE_NF_Lines> oListGNFE_NF_Lines = GNFE_NF_LinesFacade.Instance.ListGNFE_NF_Lines(oGNFE_NF_Lines);

                    // With zero lines no det element is written, but the document is still built
                    // with header, totals and transport.
                    if (oListGNFE_NF_Lines.Count > 0)
                    {
                        for (int i = 0; i < oListGNFE_NF_Lines.Count; i++)
                        {
                            // nItem counts from 1 in list order. The stored item value is used
                            // only as the key for the ICMS, IPI, PIS and COFINS lookups. If the
                            // list comes back in another order, nItem changes but each line keeps
                            // its own tax rows.
                            sBuilder.Append("<det nItem=\"" + (i + 1).ToString() + "\">");
                            sBuilder.Append("<prod>");
                            // When cod_produto is empty, the description stands in for it, cut to
                            // its first 60 characters.
                            sBuilder.Append("<cProd>" + TextoXml(oListGNFE_NF_Lines[i].cod_produto != String.Empty ? oListGNFE_NF_Lines[i].cod_produto : (oListGNFE_NF_Lines[i].dsc_produto.Length > 60 ? oListGNFE_NF_Lines[i].dsc_produto.Substring(0, 60) : oListGNFE_NF_Lines[i].dsc_produto)) + "</cProd>");						//Buscar na tabela VTableProdutos (Campo Codigo_Integracao)
                            // A null value fails the second test, so null and empty both produce
                            // the empty cEAN tag.
                            if (oListGNFE_NF_Lines[i].cean != String.Empty && oListGNFE_NF_Lines[i].cean != null)
                            {
                                sBuilder.Append("<cEAN>" + oListGNFE_NF_Lines[i].cean + "</cEAN>");					//Buscar na tabela VTableProdutosFA (Campo Codigo_Barras)
                            }
                            else
                            {
                                sBuilder.Append("<cEAN/>");
                            }
                            // The description is trimmed, and hyphens become spaces.
                            sBuilder.Append("<xProd>" + TextoXml(oListGNFE_NF_Lines[i].dsc_produto.ToString().Trim().Replace("-", " "))  + "</xProd>");						//Buscar na tabela VTableProdutos (Campo Descricao)
                            // NCM is written only when finNFE is exactly "1". An empty cod_ncm
                            // then becomes "99".
                            if (nf.finNFE == "1")
                            {
                                sBuilder.Append("<NCM>" + (oListGNFE_NF_Lines[i].cod_ncm != String.Empty ? oListGNFE_NF_Lines[i].cod_ncm : "99") + "</NCM>");						//Buscar na tabela VTableProdutos (Campo Cod_Clas_Fisc)
                            }
                            sBuilder.Append("<CFOP>" + oListGNFE_NF_Lines[i].cod_cfop + "</CFOP>");						//Buscar na tabela VTableProdutoFA (Campo CFOP_Saida)
                            // An empty unit becomes "COM". uTrib uses the same rule, so the two
                            // units always match.
                            sBuilder.Append("<uCom>" + (oListGNFE_NF_Lines[i].cod_unidade_medida != String.Empty ? oListGNFE_NF_Lines[i].cod_unidade_medida : "COM") + "</uCom>");			//Buscar na tabela VTableProdutos (Campo Unid_Medida)
                            // The "0.0000" format follows the current culture and has no group
                            // separator, so replacing ',' only converts a decimal comma. For
                            // example, 2.5 under a comma-decimal culture gives "2,5000", then
                            // "2.5000". Every formatted value in this method follows the same
                            // pattern.
                            sBuilder.Append("<qCom>" + oListGNFE_NF_Lines[i].qtde.ToString("0.0000").Replace(",", ".") + "</qCom>");
                            sBuilder.Append("<vUnCom>" + oListGNFE_NF_Lines[i].vlr_unitario.ToString("0.0000").Replace(",", ".") + "</vUnCom>");	//v3.10
                            sBuilder.Append("<vProd>" + oListGNFE_NF_Lines[i].total_produto.ToString("0.00").Replace(",", ".") + "</vProd>");		//Informar o valor total do produto. Esse valor serﾃ｡ a multiplicaﾃｧﾃ｣o do valor unitﾃ｡rio do produto pela sua quantidade.
                            // cEANTrib is always written empty.
                            sBuilder.Append("<cEANTrib/>");//nao implementado
                            sBuilder.Append("<uTrib>" + (oListGNFE_NF_Lines[i].cod_unidade_medida != String.Empty ? oListGNFE_NF_Lines[i].cod_unidade_medida : "COM") + "</uTrib>");			//Caso seja mesmo, repetir Unid_Medida, caso contrﾃ｡rio consultar outra unidade de medida.
                            // qTrib and vUnTrib repeat qCom and vUnCom, so the taxable quantity
                            // and price always equal the commercial ones.
                            sBuilder.Append("<qTrib>" + oListGNFE_NF_Lines[i].qtde.ToString("0.0000").Replace(",", ".") + "</qTrib>");				//Informar o valor da quantidade tributﾃ｡vel (tributaﾃｧﾃ｣o no ICMS). Caso nﾃ｣o exista esse campo como parﾃ｢metro de leitura o sistema do cliente, repetir o valor do campo da chave qCom.
                            sBuilder.Append("<vUnTrib>" + oListGNFE_NF_Lines[i].vlr_unitario.ToString("0.0000").Replace(",", ".") + "</vUnTrib>");	//Informar o valor unitﾃ｡rio de comercializaﾃｧﾃ｣o.
                            sBuilder.Append("</prod>");

                            #region Upload das Linhas de Impostos
                            sBuilder.Append("<imposto>");
                            GNFE_NF_Icms oGNFE_NF_Icms = new GNFE_NF_Icms();
                            oGNFE_NF_Icms.cod_empresa = nf.cod_empresa;
                            oGNFE_NF_Icms.numr_nf = Int32.Parse(nf.numr_nf.ToString());
                            oGNFE_NF_Icms.item = oListGNFE_NF_Lines[i].item;
                            oGNFE_NF_Icms.numr_serie = nf.numr_serie;

                            // Only the first ICMS row of the item is used. An empty list leaves
                            // the item without an ICMS element. So does a cst that matches none of
                            // the branches below.
                            List<GNFE_NF_Icms> oListGNFE_NF_Icms = GNFE_NF_IcmsFacade.Instance.ListGNFE_NF_Icms(oGNFE_NF_Icms);
                            if (oListGNFE_NF_Icms.Count > 0)
                            {
                                #region Normal
                                // The branches match the exact, case-sensitive text in cst. That
                                // field holds numeric codes and also the names "Part", "ST" and
                                // the SN codes. The SN branches write a CSOSN tag where the others
                                // write CST.
                                if (oListGNFE_NF_Icms[0].cst == "00") // TAG ICMS00 Tributada integralmente
                                {
                                    #region TAG ICMS00
                                    sBuilder.Append("<ICMS>");
                                    sBuilder.Append("<ICMS00>");

                                    //nnn ICM Origem
                                    sBuilder.Append("<orig>" + oListGNFE_NF_Icms[0].orig + "</orig>");				//0-Nacional, 1-Estrangeira: importaﾃｧﾃ｣o direta, 2-Estrangeira: adquirida no mercado interno. 
                                    sBuilder.Append("<CST>" + oListGNFE_NF_Icms[0].cst.ToString() + "</CST>");				//Buscar na tabela VTableProdutos (Campo Cod_Class_Icmss)
                                    // In ICMS00 modBC is always 3. The other groups write the
                                    // stored modBC.
                                    sBuilder.Append("<modBC>3</modBC>");				//0-Margem Valor Agregado (%); 1-Pauta (valor); 2-Preﾃｧo Tabelado Mﾃ｡ximo (valor); 3-Valor da Operaﾃｧﾃ｣o
                                    sBuilder.Append("<vBC>" + (oListGNFE_NF_Icms[0].base_icms.ToString() != string.Empty ? oListGNFE_NF_Icms[0].base_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");				//Como a 'Opﾃｧﾃ｣o do ICMS' do produto e do ICMS_Outros ﾃｩ igual a '00', esse campo serﾃ｡ o resultado do ICMS_Base multiplicado pelo ICMS_Margem ('00')
                                    sBuilder.Append("<pICMS>" + (oListGNFE_NF_Icms[0].percentual_icms.ToString() != string.Empty ? oListGNFE_NF_Icms[0].percentual_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</pICMS>");			//Como a 'Opﾃｧﾃ｣o do ICMS' do produto e do ICMS_Outros ﾃｩ igual a '00', esse campo serﾃ｡ o resultado do ICMSS ICMS_Aliquota menos ICMS_Reducao
                                    sBuilder.Append("<vICMS>" + oListGNFE_NF_Icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");				//Como a 'Opﾃｧﾃ｣o do ICMS' do produto e do ICMS_Outros ﾃｩ igual a '00', esse campo serﾃ｡ 'vBC multiplicado por 'pICMS' / 100
                                    sBuilder.Append("</ICMS00>");
                                    sBuilder.Append("</ICMS>");
                                    #endregion
                                }
                                else if (oListGNFE_NF_Icms[0].cst == "10") // TAG ICMS10 Tributada e com cobranﾃｧa do ICMS por substituiﾃｧﾃ｣o tributaria
                                {
                                    sBuilder.Append("<ICMS>");
                                    sBuilder.Append("<ICMS10>");

                                    //nnn ICM Origem
                                    sBuilder.Append("<orig>" + oListGNFE_NF_Icms[0].orig + "</orig>");				//0-Nacional, 1-Estrangeira: importaﾃｧﾃ｣o direta, 2-Estrangeira: adquirida no mercado interno.
                                    sBuilder.Append("<CST>" + oListGNFE_NF_Icms[0].cst.ToString() + "</CST>");				//Buscar na tabela VTableProdutos (Campo Cod_Class_Icmss)
                                    sBuilder.Append("<modBC>" + oListGNFE_NF_Icms[0].modBC + "</modBC>");					//0-Margem Valor Agregado (%); 1-Pauta (valor); 2-Preﾃｧo Tabelado Mﾃ｡ximo (valor); 3-Valor da Operaﾃｧﾃ｣o
                                    sBuilder.Append("<vBC>" + (oListGNFE_NF_Icms[0].base_icms.ToString() != string.Empty ? oListGNFE_NF_Icms[0].base_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");					//Como a 'Opﾃｧﾃ｣o do ICMS' do produto e do ICMS_Outros ﾃｩ igual a '10', esse campo serﾃ｡ o resultado do ICMS_Base multiplicado pelo ICMS_Margem.
                                    sBuilder.Append("<pICMS>" + oListGNFE_NF_Icms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");					//Como a 'Opﾃｧﾃ｣o do ICMS' do produto e do ICMS_Outros ﾃｩ igual a '10', esse campo serﾃ｡ o resultado do ICMS_Aliquota menos ICMS_Reducao.
                                    sBuilder.Append("<vICMS>" + oListGNFE_NF_Icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");				//Como a 'Opﾃｧﾃ｣o do ICMS' do produto e do ICMS_Outros ﾃｩ igual a '10', esse campo serﾃ｡ vBC multiplicado por 'pICMS' / 100.

                                    sBuilder.Append("<modBCST>" + oListGNFE_NF_Icms[0].modBCST.ToString() + "</modBCST>");						//TAG: modBCST - Modalidade de determinaﾃｧﾃ｣o da BC do ICMS ST 
                                    //0 - Preﾃｧo tabelado ou mﾃ｡ximo sugerido;
                                    //1 - Lista Negativa (valor);
                                    //2 - Lista Positiva (valor);
                                    //3 ? Lista Neutra (valor);
                                    //4 - Margem Valor Agregado (%);
                                    //5 - Pauta (valor);
                                    //6 - Valor da operaﾃｧﾃ｣o
                                    sBuilder.Append("<pMVAST>" + oListGNFE_NF_Icms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");					//Informar o nﾃｺmero de percentual da Margem de Valor Adicionado ICMS ST com duas casas decimais. Nﾃ｣o serﾃ｡ evidenciado caso a modBCST seja nem [3] ou [6].
                                    sBuilder.Append("<vBCST>" + (oListGNFE_NF_Icms[0].vBCST.ToString() != string.Empty ? oListGNFE_NF_Icms[0].vBCST.ToString("0.00").Replace(",", ".") : "0.00") + "</vBCST>");					//Informar o valor da Base de Cﾃ｡lculo do ICMS ST.
                                    sBuilder.Append("<pICMSST>" + oListGNFE_NF_Icms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");					//Informar o valor da alﾃｭquota do ICMS-ST. Esse campo serﾃ｡ a alﾃｭquota do ICMS ('pICMS') caso a modBCST seja [3] (preﾃｧo tabelado).
                                    sBuilder.Append("<vICMSST>" + oListGNFE_NF_Icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");					//Informar o valor total do ICMS ST.
                                    sBuilder.Append("</ICMS10>");
                                    sBuilder.Append("</ICMS>");
                                }
                                else if (oListGNFE_NF_Icms[0].cst == "20") // TAG ICMS20 Com reduﾃｧﾃ｣o de base de cﾃ｡lculo.
                                {
                                    //nnn TAG { ICMS20 - Tributada com reduﾃｧﾃ｣o de base de cﾃ｡lculo. }
                                    sBuilder.Append("<ICMS>");
                                    sBuilder.Append("<ICMS20>");

                                    //nnn ICM Origem
                                    sBuilder.Append("<orig>" + oListGNFE_NF_Icms[0].orig + "</orig>");				//0-Nacional, 1-Estrangeira: importaﾃｧﾃ｣o direta, 2-Estrangeira: adquirida no mercado interno.
                                    sBuilder.Append("<CST>" + oListGNFE_NF_Icms[0].cst.ToString() + "</CST>");				//v3p10 Buscar na tabela VTableProdutos (Campo Cod_Class_ICMS)
                                    sBuilder.Append("<modBC>" + oListGNFE_NF_Icms[0].modBC + "</modBC>");	                //0-Margem Valor Agregado (%); 1-Pauta (valor); 2-Preﾃｧo Tabelado Mﾃ｡ximo (valor); 3-Valor da Operaﾃｧﾃ｣o
                                    sBuilder.Append("<pRedBC>" + oListGNFE_NF_Icms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");	//v3p10 Como a 'Opﾃｧﾃ｣o do ICMS' do produto e do ICMS_Outros ﾃｩ igual a '00', esse campo serﾃ｡ o resultado do ICMS_Base multiplicado pelo ICMS_Margem
                                    sBuilder.Append("<vBC>" + (oListGNFE_NF_Icms[0].vBC.ToString() != string.Empty ? oListGNFE_NF_Icms[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");	//v3p10 Como a 'Opﾃｧﾃ｣o do ICMS' do produto e do ICMS_Outros ﾃｩ igual a '00', esse campo serﾃ｡ o resultado do ICMSS ICMS_Aliquota menos ICMS_Reducao
                                    sBuilder.Append("<pICMS>" + oListGNFE_NF_Icms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");		//v3p10 Como a 'Opﾃｧﾃ｣o do ICMS' do produto e do ICMS_Outros ﾃｩ igual a '00', esse campo serﾃ｡ 'vBC multiplicado por 'pICMS' / 100
                                    sBuilder.Append("<vICMS>" + oListGNFE_NF_Icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    sBuilder.Append("</ICMS20>");
                                    sBuilder.Append("</ICMS>");
                                }
                                else if (oListGNFE_NF_Icms[0].cst == "30") // TAG ICMS30 - Isenta ou nﾃ｣o tributada e com Cobranﾃｧa do ICMS por substituiﾃｧﾃ｣o tributﾃ｡ria.
                                {
                                    sBuilder.Append("<ICMS>");
                                    sBuilder.Append("<ICMS30>");

                                    //nnn ICM Origem
                                    sBuilder.Append("<orig>" + oListGNFE_NF_Icms[0].orig + "</orig>");				//0-Nacional, 1-Estrangeira: importaﾃｧﾃ｣o direta, 2-Estrangeira: adquirida no mercado interno.
                                    sBuilder.Append("<CST>" + oListGNFE_NF_Icms[0].cst.ToString() + "</CST>");			//Buscar na tabela VTableProdutos (Campo Cod_Class_Icmss)
                                    sBuilder.Append("<modBCST>" + oListGNFE_NF_Icms[0].modBCST.ToString() + "</modBCST>");						//TAG: modBCST - Modalidade de determinaﾃｧﾃ｣o da BC do ICMS ST 
                                    //0 - Preﾃｧo tabelado ou mﾃ｡ximo sugerido;
                                    //1 - Lista Negativa (valor);
                                    //2 - Lista Positiva (valor);
                                    //3 ? Lista Neutra (valor);
                                    //4 - Margem Valor Agregado (%);
                                    //5 - Pauta (valor);
                                    //6 - Valor da operaﾃｧﾃ｣o
                                    sBuilder.Append("<pMVAST>" + oListGNFE_NF_Icms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    sBuilder.Append("<pRedBCST>" + oListGNFE_NF_Icms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");			//TAG: Percentual de Reduﾃｧﾃ｣o da BC do ICMSS ST (v2.00).
                                    //Exemplo: 
                                    //1) Valor da ST = Valor da operaﾃｧﾃ｣o (10,00) + 20% de Margem de Valor Adicionada de ICMSS ST (2,00) - 60% de Reduﾃｧﾃ｣o da BC
                                    //==> ST = 10,00 + 2,00 ? 6,00 => ST = 6,00
                                    sBuilder.Append("<vBCST>" + (oListGNFE_NF_Icms[0].vBCST.ToString() != string.Empty ? oListGNFE_NF_Icms[0].vBCST.ToString("0.00").Replace(",", ".") : "0.00") + "</vBCST>");					//Informar o valor da Base de Cﾃ｡lculo do ICMS ST.
                                    sBuilder.Append("<pICMSST>" + oListGNFE_NF_Icms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");					//Informar o valor da alﾃｭquota do ICMS-ST. Esse campo serﾃ｡ a alﾃｭquota do ICMS ('pICMS') caso a modBCST seja [3] (preﾃｧo tabelado).
                                    sBuilder.Append("<vICMSST>" + oListGNFE_NF_Icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");					//Informar o valor total do ICMS ST.
                                    sBuilder.Append("</ICMS30>");
                                    sBuilder.Append("</ICMS>");
                                }
                                else if (oListGNFE_NF_Icms[0].cst == "40" || oListGNFE_NF_Icms[0].cst == "41" || oListGNFE_NF_Icms[0].cst == "50") // TAG ICMS40 --> Isenta - // 41 - Nao tributada - // 50 - Nao tributada Por SUS  --> v3p10
                                {
                                    sBuilder.Append("<ICMS>");
                                    sBuilder.Append("<ICMS40>");
                                    sBuilder.Append("<orig>" + oListGNFE_NF_Icms[0].orig + "</orig>");				//0-Nacional, 1-Estrangeira: importaﾃｧﾃ｣o direta, 2-Estrangeira: adquirida no mercado interno.
                                    sBuilder.Append("<CST>" + oListGNFE_NF_Icms[0].cst.ToString() + "</CST>");				//Buscar na tabela VTableProdutos (Campo Cod_Class_Icmss)                                       
                                    sBuilder.Append("</ICMS40>");
                                    sBuilder.Append("</ICMS>");
                                }
                                else if (oListGNFE_NF_Icms[0].cst == "51") // TAG ICMS51 - Tributacao por ICMSS com reducao da Base De Calculo
                                {
                                    //nnn TAG ICMS51
                                    sBuilder.Append("<ICMS>");
                                    sBuilder.Append("<ICMS51>"); //v3p10

                                    //nnn ICM Origem
                                    sBuilder.Append("<orig>" + oListGNFE_NF_Icms[0].orig + "</orig>");				//0-Nacional, 1-Estrangeira: importaﾃｧﾃ｣o direta, 2-Estrangeira: adquirida no mercado interno.
                                    sBuilder.Append("<CST>" + oListGNFE_NF_Icms[0].cst.ToString() + "</CST>");               //Buscar na tabela VTableProdutos (Campo Cod_Class_Icmss)
                                    sBuilder.Append("<modBC>" + oListGNFE_NF_Icms[0].modBC.ToString() + "</modBC>");	 //0-Margem Valor Agregado (%); 1-Pauta (valor); 2-Preﾃｧo Tabelado Mﾃ｡ximo (valor); 3-Valor da Operaﾃｧﾃ｣o
                                    sBuilder.Append("<pRedBC>" + oListGNFE_NF_Icms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");	//v3p10 Como a 'Opﾃｧﾃ｣o do ICMS' do produto e do ICMS_Outros ﾃｩ igual a '00', esse campo serﾃ｡ o resultado do ICMS_Base multiplicado pelo ICMS_Margem
                                    sBuilder.Append("<vBC>" + (oListGNFE_NF_Icms[0].vBC.ToString() != string.Empty ? oListGNFE_NF_Icms[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");	//v3p10 Como a 'Opﾃｧﾃ｣o do ICMS' do produto e do ICMS_Outros ﾃｩ igual a '00', esse campo serﾃ｡ o resultado do ICMSS ICMS_Aliquota menos ICMS_Reducao
                                    sBuilder.Append("<pICMS>" + oListGNFE_NF_Icms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");	//v3p10 Como a 'Opﾃｧﾃ｣o do ICMS' do produto e do ICMS_Outros ﾃｩ igual a '00', esse campo serﾃ｡ 'vBC multiplicado por 'pICMS' / 100
                                    sBuilder.Append("<vICMS>" + oListGNFE_NF_Icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    sBuilder.Append("</ICMS51>"); //v3p10
                                    sBuilder.Append("</ICMS>");
                                }
                                else if (oListGNFE_NF_Icms[0].cst == "60") // TAG ICMS60 Tributacao por ICMSS com Cobranca Antecipada Por Sustituicao
                                {
                                    sBuilder.Append("<ICMS>");
                                    sBuilder.Append("<ICMS60>");

                                    //nnn ICM Origem
                                    sBuilder.Append("<orig>" + oListGNFE_NF_Icms[0].orig + "</orig>");               //0-Nacional, 1-Estrangeira: importaﾃｧﾃ｣o direta, 2-Estrangeira: adquirida no mercado interno.
                                    sBuilder.Append("<CST>" + oListGNFE_NF_Icms[0].cst.ToString() + "</CST>");					//v3p10 Buscar na tabela VTableProdutos (Campo Cod_Class_ICMS)
                                    sBuilder.Append("<vBCST>" + oListGNFE_NF_Icms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");					//Informar o valor da Base de Cﾃ｡lculo do ICMS ST.
                                    sBuilder.Append("<vICMSST>" + oListGNFE_NF_Icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");				//Informar o valor total do ICMS ST.
                                    sBuilder.Append("</ICMS60>");
                                    sBuilder.Append("</ICMS>");
                                }
                                else if (oListGNFE_NF_Icms[0].cst == "70") // TAG ICMS70 Com reduﾃｧﾃ｣o de base de cﾃ｡lculo e cobranﾃｧa do ICMS por substituiﾃｧﾃ｣o
                                {
                                    sBuilder.Append("<ICMS>");
                                    sBuilder.Append("<ICMS70>");

                                    //nnn ICM Origem
                                    sBuilder.Append("<orig>" + oListGNFE_NF_Icms[0].orig + "</orig>");				//0-Nacional, 1-Estrangeira: importaﾃｧﾃ｣o direta, 2-Estrangeira: adquirida no mercado interno. 
                                    sBuilder.Append("<CST>" + oListGNFE_NF_Icms[0].cst.ToString() + "</CST>");				//Codigo da Classificacao tributaria do Icms no padrao do orgao Federal Receita Federal                                        
                                    sBuilder.Append("<modBC>" + oListGNFE_NF_Icms[0].modBC.ToString() + "</modBC>");                 //Modalidade de determinacao da BC do Icms  3 - Valor da Operacao                                        
                                    sBuilder.Append("<pRedBC>" + oListGNFE_NF_Icms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");                   //TAG: Percentual de Reduﾃｧﾃ｣o da BC do ICMS (v2.00).                                        
                                    sBuilder.Append("<vBC>" + (oListGNFE_NF_Icms[0].vBC.ToString() != string.Empty ? oListGNFE_NF_Icms[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");               //Base de Cﾃ｡lculo do ICMS
                                    sBuilder.Append("<pICMS>" + oListGNFE_NF_Icms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");		//Percentual do ICMS
                                    sBuilder.Append("<vICMS>" + oListGNFE_NF_Icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");				//Valor do ICMS
                                    sBuilder.Append("<modBCST>" + oListGNFE_NF_Icms[0].modBCST.ToString() + "</modBCST>");							//Modalidade de determinacao da BC do  ICMSS     4 - Margem Valor Agregado (%)
                                    sBuilder.Append("<pMVAST>" + oListGNFE_NF_Icms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");				//Percentual de MVA ICMSS
                                    sBuilder.Append("<pRedBCST>" + oListGNFE_NF_Icms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");			//Percentual de reducao da Base de calculo do ICMSS
                                    sBuilder.Append("<vBCST>" + (oListGNFE_NF_Icms[0].vBCST.ToString() != string.Empty ? oListGNFE_NF_Icms[0].vBCST.ToString("0.00").Replace(",", ".") : "0.00") + "</vBCST>");				//Base de Cﾃ｡lculo do ICMS ST
                                    sBuilder.Append("<pICMSST>" + oListGNFE_NF_Icms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");				//Percentual do ICMS ST
                                    sBuilder.Append("<vICMSST>" + oListGNFE_NF_Icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");				//Valor do ICMS ST
                                    sBuilder.Append("</ICMS70>");
                                    sBuilder.Append("</ICMS>");
                                }
                                else if (oListGNFE_NF_Icms[0].cst == "Part") // TAG ICMSPart - Partilha do ICMS entre a UF de origem e UF de destino ou a UF definida na legislaﾃｧﾃ｣o. Ex.: UF da concessionﾃ｡ria de veﾃｭculos
                                {
                                    sBuilder.Append("<ICMS>");
                                    sBuilder.Append("<ICMSPart>");

                                    //nnn ICM Origem
                                    sBuilder.Append("<orig>" + oListGNFE_NF_Icms[0].orig + "</orig>");				//0-Nacional, 1-Estrangeira: importaﾃｧﾃ｣o direta, 2-Estrangeira: adquirida no mercado interno. 
                                    sBuilder.Append("<CST>" + oListGNFE_NF_Icms[0].cst.ToString() + "</CST>");				//Codigo da Classificacao tributaria do Icms no padrao do orgao Federal Receita Federal                                        
                                    sBuilder.Append("<modBC>" + oListGNFE_NF_Icms[0].modBC.ToString() + "</modBC>");					//Modalidade de determinacao da BC do Icms  3 - Valor da Operacao                                        
                                    sBuilder.Append("<vBC>" + (oListGNFE_NF_Icms[0].vBC.ToString() != string.Empty ? oListGNFE_NF_Icms[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");					//Base de Cﾃ｡lculo do ICMS
                                    sBuilder.Append("<pRedBC>" + oListGNFE_NF_Icms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");						//TAG: Percentual de Reduﾃｧﾃ｣o da BC do ICMS (v2.00).                                        
                                    sBuilder.Append("<pICMS>" + oListGNFE_NF_Icms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");		//Percentual do ICMS
                                    sBuilder.Append("<vICMS>" + oListGNFE_NF_Icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");				//Valor do ICMS
                                    sBuilder.Append("<modBCST>" + oListGNFE_NF_Icms[0].modBCST.ToString() + "</modBCST>");							//Modalidade de determinacao da BC do  ICMSS  4 - Margem Valor Agregado (%)
                                    sBuilder.Append("<pMVAST>" + oListGNFE_NF_Icms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");				//Percentual de MVA ICMSS
                                    sBuilder.Append("<pRedBCST>" + oListGNFE_NF_Icms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");			//Percentual de reducao da Base de calculo do ICMSS
                                    sBuilder.Append("<vBCST>" + oListGNFE_NF_Icms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");				//Base de Cﾃ｡lculo do ICMS ST
                                    sBuilder.Append("<pICMSST>" + oListGNFE_NF_Icms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");				//Percentual do ICMS ST
                                    sBuilder.Append("<vICMSST>" + oListGNFE_NF_Icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");				//Valor do ICMS ST
                                    sBuilder.Append("<pBCOp>" + oListGNFE_NF_Icms[0].pBCOp.ToString("0.00").Replace(",", ".") + "</pBCOp>");				//TAG: Percentual da BC operaﾃｧﾃ｣o prﾃｳpria
                                    //Aliquota lei Estadual CFOP x UF de destino Tabela de ICMSS Interestadual
                                    //CFOP UF - Exemplo da concessionaria recebendo da montadora
                                    //6101 PR 12.00%
                                    //6102 AL 7.00%
                                    //6102 PA 12.00%
                                    //Exemplos praticos da natureza = §UF_DEST
                                    //CFOP 6101 =Venda de produﾃｧﾃ｣o prﾃｳpria ou de terceiros quando deva ocorrer apenas o faturamento
                                    //CFOP 6102 = Venda de mercadoria adquirida ou recebida de terceiros
                                    sBuilder.Append("<UFST>" + oListGNFE_NF_Icms[0].UFST.ToString() + "</UFST>");						//UF para qual ﾃｩ devido o ICMSS
                                    sBuilder.Append("</ICMSPart>");
                                    sBuilder.Append("</ICMS>");
                                }
                                else if (oListGNFE_NF_Icms[0].cst == "ST") // TAG ICMSST Cobranﾃｧa ICMS por substituiﾃｧﾃ｣o tributﾃ｡ria atribuﾃｭda ao destinatﾃ｡rio ou ao tomador
                                {
                                    #region ICMSST - v2.00
                                    //   TAG: ICMSST - Cobranﾃｧa ICMS por substituiﾃｧﾃ｣o tributﾃ｡ria atribuﾃｭda ao destinatﾃ｡rio ou ao tomador                     C
                                    //T02 - Origem da Mercadoria:                                                                                              N   1
                                    //T03 - Tributaﾃｧﾃ｣o do ICMS:                                                                                               N   2
                                    //D01 - VALOR BASE DE CALCULO DO ICMS SUBSTITUIDO RETIDO ANTERIORMENTE
                                    //D02 - VALOR DO ICMS SUBSTITUIDO RETIDO ANTERIORMENTE
                                    //D03 - VALOR BASE DE CALCULO DO ICMS SUBSTITUTO 
                                    //D04 - Valor do ICMS Substituto

                                    //Observaﾃｧﾃ｣o:
                                    //Este grupo somente deve ser preenchido pelo fornecedor da mercadoria manufaturada quando o produto for sujeito ao regime da substituiﾃｧﾃ｣o tributﾃ｡ria e tributado pelo ICMS no regime ?normal? (CST = 00, 10, 20, 70 ou 90) e já tiver feito a retenﾃｧﾃ｣o do ICMS ST para o consumidor final.
                                    //Quando o CST for o [60], o valor do ICMSST deve ser preenchido apenas quando o ICMS da operaﾃｧﾃ｣o atual integrar o valor da BC da retenﾃｧﾃ｣o anterior
                                    //Este grupo sempre deve ser preenchido quando o estabelecimento emitente for loja varejista de mercadoria sujeita ao ressarcimento previsto na ClaSula 10, XIV do Convﾃｪnio ICMS 81/93. 
                                    //Nota: a loja varejista que optar por este procedimento nas entradas de mercadorias, sempre deve destacar nas saídas os valores de ICMS-ST correspondentes, inclusive nas operações sujeitas à isenção ou não-incidência.
                                    //O contribuinte substituto que tenha firmado protocolo com estado destino da operaﾃｧﾃ｣o, objetivando que a base de cﾃ｡lculo da retenﾃｧﾃ｣o seja o valor da operaﾃｧﾃ｣o, deve preencher os campos 'vBCST' + 'vICMSST', informando o valor da base de cﾃ｡lculo da retenﾃｧﾃ｣o e o valor da retenﾃｧﾃ｣o.

                                    sBuilder.Append("<ICMS>");
                                    sBuilder.Append("<ICMSST>");

                                    //nnn ICM Origem
                                    sBuilder.Append("<orig>" + oListGNFE_NF_Icms[0].orig + "</orig>");				//0-Nacional, 1-Estrangeira: importaﾃｧﾃ｣o direta, 2-Estrangeira: adquirida no mercado interno.
                                    sBuilder.Append("<CST>" + oListGNFE_NF_Icms[0].cst.ToString() + "</CST>");				//Buscar na tabela VTableProdutos (Campo Cod_Class_Icmss)
                                    sBuilder.Append("<vBCSTRet>" + oListGNFE_NF_Icms[0].vBCSTRet.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");						//valor da base de cﾃ｡lculo do ICMS ST cobrado anteriormente (v2.0), conforme especificaﾃｧﾃ｣o do Confaz [CONVÊNIO ICMS 74/94], repassado ao convênio 76/94 na data de 25 de Setembro de 2013. A partir de 18/06/2015 tornou-se de preenchimento curativo
                                    sBuilder.Append("<vICMSSTRet>" + oListGNFE_NF_Icms[0].vICMSSTRet.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");					//valor do ICMS ST cobrado anteriormente (v2.0) conforme especificaﾃｧﾃ｣o do Confaz [CONVÊNIO ICMS 74/94], repassado ao convênio 76/94 na data de 25 de Setembro de 2013. A partir de 18/06/2015 tornou-se de preenchimento curativo
                                    sBuilder.Append("<vBCSTDest>" + oListGNFE_NF_Icms[0].vBCSTDest.ToString("0.00").Replace(",", ".") + "</vBCSTDest>");					//valor da base de cﾃ｡lculo do ICMS ST da UF destino:
                                    sBuilder.Append("<vICMSSTDest>" + oListGNFE_NF_Icms[0].vICMSSTDest.ToString("0.00").Replace(",", ".") + "</vICMSSTDest>");					//valor do ICMS ST da UF destino:
                                    sBuilder.Append("</ICMSST>");
                                    sBuilder.Append("</ICMS>");
                                    #endregion
                                }
                                else if (oListGNFE_NF_Icms[0].cst == "SN101") // TAG ICMSSN101 Tributacao no SIMPLES NACIONAL de acordo com a faixa de receita bruta com permissao de credito
                                {
                                    sBuilder.Append("<ICMS>");
                                    sBuilder.Append("<ICMSSN101>");
                                    //nnn ICM Origem
                                    sBuilder.Append("<orig>" + oListGNFE_NF_Icms[0].orig + "</orig>");				//0-Nacional, 1-Estrangeira: importaﾃｧﾃ｣o direta, 2-Estrangeira: adquirida no mercado interno.
                                    sBuilder.Append("<CSOSN>" + oListGNFE_NF_Icms[0].CSOSN + "</CSOSN>");							//Informar o cﾃｳdigo de Situaﾃｧﾃ｣o da Operaﾃｧﾃ｣o.
                                    sBuilder.Append("<pCredSN>" + oListGNFE_NF_Icms[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");					//Aliquota aplicavel de calculo do credito (Simples Nacional).
                                    sBuilder.Append("<vCredICMSSN>" + oListGNFE_NF_Icms[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");		//Valor credito do ICMS que pode ser aproveitado nos termos do art. 23 da LC 123 (Simples Nacional).
                                    sBuilder.Append("</ICMSSN101>");
                                    sBuilder.Append("</ICMS>");
                                }
                                else if (oListGNFE_NF_Icms[0].cst == "SN102") // TAG ICMSSN102 Tributacao no SIMPLES NACIONAL de acordo com a faixa de receita bruta sem permissao de credito
                                {
                                    sBuilder.Append("<ICMS>");
                                    sBuilder.Append("<ICMSSN102>");
                                    //nnn ICM Origem
                                    sBuilder.Append("<orig>" + oListGNFE_NF_Icms[0].orig + "</orig>");				//0-Nacional, 1-Estrangeira: importaﾃｧﾃ｣o direta, 2-Estrangeira: adquirida no mercado interno.
                                    sBuilder.Append("<CSOSN>" + oListGNFE_NF_Icms[0].CSOSN + "</CSOSN>");						//Informar o cﾃｳdigo de Situaﾃｧﾃ｣o da Operaﾃｧﾃ｣o.
                                    sBuilder.Append("</ICMSSN102>");
                                    sBuilder.Append("</ICMS>");
                                }
                                else if (oListGNFE_NF_Icms[0].cst == "SN201") // TAG ICMSSN201 Tributacao no SIMPLES NACIONAL com permissao de credito e com cobranca do ICMS POR ST
                                {
                                    sBuilder.Append("<ICMS>");
                                    sBuilder.Append("<ICMSSN201>");
                                    //nnn ICM Origem
                                    sBuilder.Append("<orig>" + oListGNFE_NF_Icms[0].orig + "</orig>");				//0-Nacional, 1-Estrangeira: importaﾃｧﾃ｣o direta, 2-Estrangeira: adquirida no mercado interno.
                                    sBuilder.Append("<CSOSN>" + oListGNFE_NF_Icms[0].CSOSN + "</CSOSN>");							//Informar o cﾃｳdigo de Situaﾃｧﾃ｣o da Operaﾃｧﾃ｣o.
                                    sBuilder.Append("<modBCST>" + oListGNFE_NF_Icms[0].modBCST + "</modBCST>");
                                    sBuilder.Append("<pMVAST>" + oListGNFE_NF_Icms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    sBuilder.Append("<pRedBCST>" + oListGNFE_NF_Icms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    sBuilder.Append("<vBCST>" + oListGNFE_NF_Icms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    sBuilder.Append("<pICMSST>" + oListGNFE_NF_Icms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    sBuilder.Append("<vICMSST>" + oListGNFE_NF_Icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    sBuilder.Append("<pCredSN>" + oListGNFE_NF_Icms[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");				//Aliquota aplicavel de calculo do credito (Simples Nacional).
                                    sBuilder.Append("<vCredICMSSN>" + oListGNFE_NF_Icms[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");			//Valor credito do ICMS que pode ser aproveitado nos termos do art. 23 da LC 123 (Simples Nacional).
                                    sBuilder.Append("</ICMSSN201>");
                                    sBuilder.Append("</ICMS>");
                                }
                                else if (oListGNFE_NF_Icms[0].cst == "SN202") // TAG ICMSSN202 Tributacao no SIMPLES NACIONAL sem permissao de credito e com cobranca do ICMSS POR ST
                                {
                                    sBuilder.Append("<ICMS>");
                                    sBuilder.Append("<ICMSSN202>");
                                    //nnn ICM Origem
                                    sBuilder.Append("<orig>" + oListGNFE_NF_Icms[0].orig + "</orig>");				//0-Nacional, 1-Estrangeira: importaﾃｧﾃ｣o direta, 2-Estrangeira: adquirida no mercado interno.
                                    sBuilder.Append("<CSOSN>" + oListGNFE_NF_Icms[0].CSOSN + "</CSOSN>");				//Informar o cﾃｳdigo de Situaﾃｧﾃ｣o da Operaﾃｧﾃ｣o.
                                    sBuilder.Append("<modBCST>" + oListGNFE_NF_Icms[0].modBCST + "</modBCST>");
                                    sBuilder.Append("<pMVAST>" + oListGNFE_NF_Icms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");
                                    sBuilder.Append("<pRedBCST>" + oListGNFE_NF_Icms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    sBuilder.Append("<vBCST>" + oListGNFE_NF_Icms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");
                                    sBuilder.Append("<pICMSST>" + oListGNFE_NF_Icms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");
                                    sBuilder.Append("<vICMSST>" + oListGNFE_NF_Icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");
                                    sBuilder.Append("</ICMSSN202>");
                                    sBuilder.Append("</ICMS>");
                                }
                                else if (oListGNFE_NF_Icms[0].cst == "SN500") // TAG ICMSSN500 Tributacao no SIMPLES NACIONAL de ICMSS COBRADO ANTERIORMENTE POR ST (Substituido) ou POR ANTECIPACAO
                                {
                                    sBuilder.Append("<ICMS>");
                                    sBuilder.Append("<ICMSSN500>");
                                    //nnn ICM Origem
                                    sBuilder.Append("<orig>" + oListGNFE_NF_Icms[0].orig + "</orig>");				//0-Nacional, 1-Estrangeira: importaﾃｧﾃ｣o direta, 2-Estrangeira: adquirida no mercado interno.
                                    sBuilder.Append("<CSOSN>" + oListGNFE_NF_Icms[0].CSOSN + "</CSOSN>");							//Informar o cﾃｳdigo de Situaﾃｧﾃ｣o da Operaﾃｧﾃ｣o.
                                    sBuilder.Append("<vBCSTRet>" + oListGNFE_NF_Icms[0].vBCSTRet.ToString("0.00").Replace(",", ".") + "</vBCSTRet>");				//valor da base de cﾃ｡lculo do ICMS ST cobrado anteriormente (v2.0), conforme especificaﾃｧﾃ｣o do Confaz [CONVÊNIO ICMS 74/94], repassado ao convênio 76/94 na data de 25 de Setembro de 2013. A partir de 18/06/2015 tornou-se de preenchimento curativo
                                    sBuilder.Append("<vICMSSTRet>" + oListGNFE_NF_Icms[0].vICMSSTRet.ToString("0.00").Replace(",", ".") + "</vICMSSTRet>");				//valor do ICMS ST cobrado anteriormente (v2.0),Valor do ICMS ST cobrado anteriormente, repassado ao convênio 76/94 na data de 25 de Setembro de 2013. A partir de 18/06/2015 tornou-se de preenchimento curativo
                                    sBuilder.Append("</ICMSSN500>");
                                    sBuilder.Append("</ICMS>");
                                }
                                else if (oListGNFE_NF_Icms[0].cst == "SN900") // TAG ICMSSN900 Tributacao no SIMPLES NACIONAL - Outros
                                {
                                    sBuilder.Append("<ICMS>");
                                    sBuilder.Append("<ICMSSN900>");
                                    //nnn ICM Origem
                                    sBuilder.Append("<orig>" + oListGNFE_NF_Icms[0].orig + "</orig>");				//0-Nacional, 1-Estrangeira: importaﾃｧﾃ｣o direta, 2-Estrangeira: adquirida no mercado interno.
                                    sBuilder.Append("<CSOSN>" + oListGNFE_NF_Icms[0].CSOSN + "</CSOSN>");//Informar o cﾃｳdigo de Situaﾃｧﾃ｣o da Operaﾃｧﾃ｣o.
                                    //TAG: Informa o modBC quando a 'Opﾃｧﾃ｣o do ICMSS' é [10], [20], [51], [90] ou na opﾃｧﾃ｣o 'N tributado pelo simples nacional' quando o 'Campo Genﾃｩrico 1' for igual a 'ICM * ' ou 'PIS+COF'.
                                    //0 - Margem Valor Agregado (%); 
                                    //1 - Pauta (valor); 
                                    //2 - Preﾃｧo Tabelado Mﾃ｡ximo (valor); 
                                    //3 - Valor da Operaﾃｧﾃ｣o
                                    sBuilder.Append("<modBC>" + oListGNFE_NF_Icms[0].modBC.ToString() + "</modBC>");//Informar o campo VBase com duas casas decimais.
                                    sBuilder.Append("<vBC>" + (oListGNFE_NF_Icms[0].vBC.ToString() != string.Empty ? oListGNFE_NF_Icms[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");					//Informar o campo IReducao com duas casas decimais.
                                    sBuilder.Append("<pRedBC>" + oListGNFE_NF_Icms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    sBuilder.Append("<pICMS>" + oListGNFE_NF_Icms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");
                                    sBuilder.Append("<vICMS>" + oListGNFE_NF_Icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");
                                    sBuilder.Append("<modBCST>" + oListGNFE_NF_Icms[0].modBCST.ToString() + "</modBCST>");
                                    //modBCST - Modalidade de determinaﾃｧﾃ｣o da BC do ICMS ST 
                                    //0 - Preﾃｧo tabelado ou mﾃ｡ximo sugerido;
                                    //1 - Lista Negativa (valor);
                                    //2 - Lista Positiva (valor);
                                    //3 ? Lista Neutra (valor);
                                    //4 - Margem Valor Agregado (%);
                                    //5 - Pauta (valor);
                                    //6 - Valor da operaﾃｧﾃ｣o

                                    sBuilder.Append("<pMVAST>" + oListGNFE_NF_Icms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");

                                    sBuilder.Append("<pRedBCST>" + oListGNFE_NF_Icms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    //TAG: Percentual de Reduﾃｧﾃ｣o da BC do ICMSS ST (v2.00).
                                    //Exemplo: 
                                    //1) Valor da ST = Valor da operaﾃｧﾃ｣o (10,00) + 20% de Margem de Valor Adicionada de ICMSS ST (2,00) - 60% de Reduﾃｧﾃ｣o da BC
                                    //==> ST = 10,00 + 2,00 ? 6,00 => ST = 6,00
                                    sBuilder.Append("<vBCST>" + oListGNFE_NF_Icms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");					//Informar o valor da Base de Cﾃ｡lculo do ICMS ST.

                                    sBuilder.Append("<pICMSST>" + oListGNFE_NF_Icms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");					//Informar o valor da alﾃｭquota do ICMS-ST. Esse campo serﾃ｡ a alﾃｭquota do ICMS ('pICMS') caso a modBCST seja [3] (preﾃｧo tabelado).

                                    sBuilder.Append("<vICMSST>" + oListGNFE_NF_Icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");					//Informar o valor total do ICMS ST.

                                    sBuilder.Append("<pCredSN>" + oListGNFE_NF_Icms[0].pCredSN.ToString("0.00").Replace(",", ".") + "</pCredSN>");						//Aliquota aplicavel de calculo do credito (Simples Nacional).

                                    sBuilder.Append("<vCredICMSSN>" + oListGNFE_NF_Icms[0].vCredICMSSN.ToString("0.00").Replace(",", ".") + "</vCredICMSSN>");			//Valor credito do ICMS que pode ser aproveitado nos termos do art. 23 da LC 123 (Simples Nacional).
                                    sBuilder.Append("</ICMSSN900>");
                                    sBuilder.Append("</ICMS>");
                                }
                                else if (oListGNFE_NF_Icms[0].cst == "99" || oListGNFE_NF_Icms[0].cst == "90") // TAG ICMS90 - Incidencia do ICMSS: SIMPLES NACIONAL - Outros - Tributado no Simples Nacional com cobranca de ISSQN. (Ex.: estacionamento de veiculos, cabeleireiros, podologos, tatuagem
                                {
                                    sBuilder.Append("<ICMS>");
                                    sBuilder.Append("<ICMS90>");
                                    //nnn ICM Origem
                                    sBuilder.Append("<orig>" + oListGNFE_NF_Icms[0].orig + "</orig>");				//0-Nacional, 1-Estrangeira: importaﾃｧﾃ｣o direta, 2-Estrangeira: adquirida no mercado interno.
                                    sBuilder.Append("<CST>" + oListGNFE_NF_Icms[0].cst + "</CST>");
                                    //TAG: Informa o modBC quando a 'Opﾃｧﾃ｣o do ICMSS' é [10], [20], [51], [90] ou na opﾃｧﾃ｣o 'N tributado pelo simples nacional' quando o 'Campo Genﾃｩrico 1' for igual a 'ICM * ' ou 'PIS+COF'.
                                    //0 - Margem Valor Agregado (%); 
                                    //1 - Pauta (valor); 
                                    //2 - Preﾃｧo Tabelado Mﾃ｡ximo (valor); 
                                    //3 - Valor da Operaﾃｧﾃ｣o

                                    sBuilder.Append("<modBC>" + oListGNFE_NF_Icms[0].modBC.ToString() + "</modBC>");					//Informar o campo VBase com duas casas decimais.
                                    sBuilder.Append("<vBC>" + (oListGNFE_NF_Icms[0].vBC.ToString() != string.Empty ? oListGNFE_NF_Icms[0].vBC.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");					//Informar o campo IReducao com duas casas decimais.

                                    sBuilder.Append("<pRedBC>" + oListGNFE_NF_Icms[0].pRedBC.ToString("0.00").Replace(",", ".") + "</pRedBC>");
                                    //TAG: Percentual de Reduﾃｧﾃ｣o da BC do ICMSS (v2.00).
                                    //Exemplo: 
                                    //1) Valor a Tributar = Valor da operaﾃｧﾃ｣o (100,00) - 10% de redução = 90,00
                                    //==>  Tributar sobre 90,00

                                    sBuilder.Append("<pICMS>" + oListGNFE_NF_Icms[0].percentual_icms.ToString("0.00").Replace(",", ".") + "</pICMS>");		//Informar a alﾃｭquota do ICMS com duas casas decimais. Esse campo serﾃ｡ o resultado do ICMSS ICMS

                                    sBuilder.Append("<vICMS>" + oListGNFE_NF_Icms[0].vlr_icms.ToString("0.00").Replace(",", ".") + "</vICMS>");				//Como a 'Opﾃｧﾃ｣o do ICMSS' do produto e do ICMS_Outros ﾃｩ igual a '00', esse campo serﾃ｡ 'vBC multiplicado por 'pICMS' / 100
                                    sBuilder.Append("<modBCST>" + oListGNFE_NF_Icms[0].modBCST.ToString() + "</modBCST>");						//modBCST - Modalidade de determinaﾃｧﾃ｣o da BC do ICMS ST 
                                    //0 - Preﾃｧo tabelado ou mﾃ｡ximo sugerido;
                                    //1 - Lista Negativa (valor);
                                    //2 - Lista Positiva (valor);
                                    //3 ? Lista Neutra (valor);
                                    //4 - Margem Valor Agregado (%);
                                    //5 - Pauta (valor);
                                    //6 - Valor da operaﾃｧﾃ｣o

                                    sBuilder.Append("<pMVAST>" + oListGNFE_NF_Icms[0].pMVAST.ToString("0.00").Replace(",", ".") + "</pMVAST>");					//Informar o nﾃｺmero de percentual da Margem de Valor Adicionado ICMS ST com duas casas decimais. Nﾃ｣o serﾃ｡ evidenciado caso a modBCST seja nem [3] ou [6].
                                    sBuilder.Append("<pRedBCST>" + oListGNFE_NF_Icms[0].pRedBCST.ToString("0.00").Replace(",", ".") + "</pRedBCST>");
                                    //TAG: Percentual de Reduﾃｧﾃ｣o da BC do ICMSS ST (v2.00).
                                    //Exemplo: 
                                    //1) Valor da ST = Valor da operaﾃｧﾃ｣o (10,00) + 20% de Margem de Valor Adicionada de ICMSS ST (2,00) - 60% de Reduﾃｧﾃ｣o da BC
                                    //==> ST = 10,00 + 2,00 ? 6,00 => ST = 6,00
                                    sBuilder.Append("<vBCST>" + oListGNFE_NF_Icms[0].vBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");					//Informar o valor da Base de Cﾃ｡lculo do ICMS ST.
                                    sBuilder.Append("<pICMSST>" + oListGNFE_NF_Icms[0].pICMSST.ToString("0.00").Replace(",", ".") + "</pICMSST>");					//Informar o valor da alﾃｭquota do ICMS-ST. Esse campo serﾃ｡ a alﾃｭquota do ICMS ('pICMS') caso a modBCST seja [3] (preﾃｧo tabelado).
                                    sBuilder.Append("<vICMSST>" + oListGNFE_NF_Icms[0].vICMSST.ToString("0.00").Replace(",", ".") + "</vICMSST>");                                        //Informar o valor total do ICMS ST.
                                    sBuilder.Append("</ICMS90>");
                                    sBuilder.Append("</ICMS>");
                                }                                  
                                #endregion
                            }

                            #region IPI Diferenca Para Industria
                            // IPI is written only when the company's industria flag is "S" in any
                            // case. An empty IPI list for the item also writes nothing.
                            if (oListEmpresa[0].industria.ToUpper() == "S")
                            {
                                GNFE_NF_Ipi oGNFE_NF_Ipi = new GNFE_NF_Ipi();
                                oGNFE_NF_Ipi.cod_empresa = nf.cod_empresa;
                                oGNFE_NF_Ipi.numr_nf = Int32.Parse(nf.numr_nf.ToString());
                                oGNFE_NF_Ipi.numr_serie = nf.numr_serie;

                                oGNFE_NF_Ipi.item = oListGNFE_NF_Lines[i].item;

                                List<GNFE_NF_Ipi> oListGNFE_NF_Ipi = GNFE_NF_IpiFacade.Instance.ListGNFE_NF_Ipi(oGNFE_NF_Ipi);

                                if (oListGNFE_NF_Ipi.Count > 0)
                                {
                                    // CST 00, 49, 50 and 99 produce IPITrib. Any other value
                                    // produces IPINT, which carries just the CST. cEnq is 999 in
                                    // both.
                                    if (oListGNFE_NF_Ipi[0].cst == "00" || oListGNFE_NF_Ipi[0].cst == "49" || oListGNFE_NF_Ipi[0].cst == "50" || oListGNFE_NF_Ipi[0].cst == "99")
                                    {
                                        sBuilder.Append("<IPI>");
                                        //v3p10
                                        sBuilder.Append("<cEnq>999</cEnq>");
                                        //v3p10
                                        sBuilder.Append("<IPITrib>");
                                        sBuilder.Append("<CST>" + oListGNFE_NF_Ipi[0].cst + "</CST>");
                                        // The IPI base is the line's total_produto, not a
                                        // separately stored base.
                                        sBuilder.Append("<vBC>" + oListGNFE_NF_Lines[i].total_produto.ToString("0.00").Replace(",", ".") + "</vBC>");		//Informar o valor total do produto. Esse valor serﾃ｡ a multiplicaﾃｧﾃ｣o do valor unitﾃ｡rio do produto pela sua quantidade.
                                        // The value is parsed and formatted in the current
                                        // culture, then ',' is swapped for '.'.
                                        sBuilder.Append("<pIPI>" + double.Parse(oListGNFE_NF_Ipi[0].percentual_ipi.ToString()).ToString("0.00").Replace(",", ".") + "</pIPI>");					//Informar a alﾃｭquota do IPI caso a 'Opﾃｧﾃ｣o do IPI' do produto seja [50] e do 'IPI Tipo por' seja 'PERCENTUAL'.
                                        sBuilder.Append("<vIPI>" + double.Parse(oListGNFE_NF_Ipi[0].vlr_ipi.ToString()).ToString("0.00").Replace(",", ".") + "</vIPI>");			//Como a 'Opﾃｧﾃ｣o do IPI' do produto seja [50] e do 'IPI Tipo por' seja 'PERCENTUAL', esse campo serﾃ｡ a multiplicaﾃｧﾃ｣o do 'vBC' pelo 'pIPI'.
                                        sBuilder.Append("</IPITrib>");
                                        sBuilder.Append("</IPI>");
                                    }
                                    else
                                    {
                                        //v3p10
                                        sBuilder.Append("<IPI>");
                                        sBuilder.Append("<cEnq>999</cEnq>");
                                        sBuilder.Append("<IPINT>");
                                        sBuilder.Append("<CST>" + oListGNFE_NF_Ipi[0].cst + "</CST>");
                                        sBuilder.Append("</IPINT>");
                                        sBuilder.Append("</IPI>");
                                    }
                                }
                            }
                            #endregion

                            #region v3p11 - Parte Referente a TAG 'II'
                            // The II group appears only when vlr_ii is positive. At zero it is
                            // left out, even if the other import values are set.
                            if (oListGNFE_NF_Lines[i].vlr_ii > 0)
                            {
                                sBuilder.Append("<II>");
                                sBuilder.Append("<vBC>" + oListGNFE_NF_Lines[i].vlr_bc_II.ToString("0.00").Replace(",", ".") + "</vBC>");
                                sBuilder.Append("<vDespAdu>" + oListGNFE_NF_Lines[i].vlr_desp_aduan.ToString("0.00").Replace(",", ".") + "</vDespAdu>");
                                sBuilder.Append("<vII>" + oListGNFE_NF_Lines[i].vlr_ii.ToString("0.00").Replace(",", ".") + "</vII>");
                                sBuilder.Append("<vIOF>" + oListGNFE_NF_Lines[i].vlr_iof.ToString("0.00").Replace(",", ".") + "</vIOF>");
                                sBuilder.Append("</II>");
                            }
                            #endregion


                            
                            #region PIS
                            //Informaﾃｧﾃｵes correspondentes a classificaﾃｧﾃ｣o do produto conforme as regras do PIS.
                            //* Atenﾃｧﾃ｣o: Informar o 'TAG: CST'

                            //Observaﾃｧﾃ｣o:
                            //01 - Operação Tributável: Alíquota Básica;
                            //02 - Operação Tributável: Alíquota Diferenciada;
                            //04 - Operação Tributável: Monofásica: (Alíquota Zero);
                            //05 - Operação Tributável: Por: Substituição Tributária;
                            //06 - Operação: Tributável: Alíquota Zero;
                            //08 - Operação: Sem Incidência: Alíquota Zero;
                            //09 - Operação: Sem Incidência: Sem Alíquota;
                            //49 - Outras Operações de Saída;
                            //50 - Operação Com Direitos a Crédito: Vinculada Exclusivamente a Receita Tributada no Mercado Interno;
                            //99 - Outras: Alíquota Básica.

                            GNFE_NF_Pis oGNFE_NF_Pis = new GNFE_NF_Pis();
                            oGNFE_NF_Pis.cod_empresa = nf.cod_empresa;
                            oGNFE_NF_Pis.numr_nf = Int32.Parse(nf.numr_nf.ToString());
                            oGNFE_NF_Pis.item = oListGNFE_NF_Lines[i].item;
                            oGNFE_NF_Pis.numr_serie = nf.numr_serie;

                            List<GNFE_NF_Pis> oListGNFE_NF_Pis = GNFE_NF_PisFacade.Instance.ListGNFE_NF_Pis(oGNFE_NF_Pis);

                            // oListGNFE_NF_Pis[0] is read without a count check. Every line needs
                            // at least one PIS row, or an ArgumentOutOfRangeException ends the
                            // whole run. Only the first row is used.
                            sBuilder.Append("<PIS>");//Buscar na tabela VTableProdutos (Campo Cod_Class_Pis)
                            // CST 01, 02 and 50 go to PISAliq. CST 04, 06, 07, 08 and 09 go to
                            // PISNT, and 99 goes to PISOutr. Any other CST leaves the PIS element
                            // with no child.
                            if (oListGNFE_NF_Pis[0].cst == "01" || oListGNFE_NF_Pis[0].cst == "02" || oListGNFE_NF_Pis[0].cst == "50") 
                            {
                                sBuilder.Append("<PISAliq>");
                                sBuilder.Append("<CST>" + oListGNFE_NF_Pis[0].cst + "</CST>");
                                sBuilder.Append("<vBC>" + (oListGNFE_NF_Pis[0].base_pis.ToString() != string.Empty ? double.Parse(oListGNFE_NF_Pis[0].base_pis.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                sBuilder.Append("<pPIS>" + double.Parse(oListGNFE_NF_Pis[0].percentual_pis.ToString()).ToString("0.00").Replace(",", ".") + "</pPIS>");
                                sBuilder.Append("<vPIS>" + double.Parse(oListGNFE_NF_Pis[0].vlr_pis.ToString()).ToString("0.00").Replace(",", ".") + "</vPIS>");
                                sBuilder.Append("</PISAliq>");
                            }
                            else
                            if (oListGNFE_NF_Pis[0].cst == "04" || oListGNFE_NF_Pis[0].cst == "06" || oListGNFE_NF_Pis[0].cst == "07" || oListGNFE_NF_Pis[0].cst == "08" || oListGNFE_NF_Pis[0].cst == "09")
                            {
                                sBuilder.Append("<PISNT>");
                                sBuilder.Append("<CST>" + oListGNFE_NF_Pis[0].cst + "</CST>");//Buscar na tabela VTableProdutos (Campo Cod_Class_Pis)
                                sBuilder.Append("</PISNT>");
                            }
                            else
                            if (oListGNFE_NF_Pis[0].cst == "99")
                            {
                                sBuilder.Append("<PISOutr>");
                                // PISOutr always writes zero quantity, rate and value, whatever
                                // the stored PIS row holds.
                                sBuilder.Append("<CST>99</CST>");
                                sBuilder.Append("<qBCProd>0.0000</qBCProd>");
                                sBuilder.Append("<vAliqProd>0.0000</vAliqProd>");
                                sBuilder.Append("<vPIS>0.00</vPIS>");
                                sBuilder.Append("</PISOutr>");
                            }

                            //07 - Operaﾃｧﾃ｣o Isenta da Contribuiﾃｧﾃ｣o, 08 - Operaﾃｧﾃ｣o sem Incidﾃｪncia da Contribuiﾃｧﾃ｣o e 09 - Operaﾃｧﾃ｣o com Suspensﾃ｣o da Contribuiﾃｧﾃ｣o.

                            sBuilder.Append("</PIS>");
                            #endregion

                            #region COFINS
                            //Observaﾃｧﾃ｣o:
                            //01 - Operação Tributável: Alíquota Básica;
                            //02 - Operação Tributável: Alíquota Diferenciada;
                            //04 - Operação Tributável: Monofásica: (Alíquota Zero);
                            //05 - Operação Tributável: Por: Substituição Tributária;
                            //06 - Operação: Tributável: Alíquota Zero;
                            //08 - Operação: Sem Incidência: Alíquota Zero;
                            //09 - Operação: Sem Incidência: Sem Alíquota;
                            //49 - Outras Operações de Saída;
                            //50 - Operação Com Direitos a Crédito: Vinculada Exclusivamente a Receita Tributada no Mercado Interno;
                            //99 - Outras: Alíquota Básica.

                            GNFE_NF_Cofins oGNFE_NF_Cofins = new GNFE_NF_Cofins();
                            oGNFE_NF_Cofins.cod_empresa = nf.cod_empresa;
                            oGNFE_NF_Cofins.numr_nf = Int32.Parse(nf.numr_nf.ToString());
                            oGNFE_NF_Cofins.item = oListGNFE_NF_Lines[i].item;
                            oGNFE_NF_Cofins.numr_serie = nf.numr_serie;

                            List<GNFE_NF_Cofins> oListGNFE_NF_Cofins = GNFE_NF_CofinsFacade.Instance.ListGNFE_NF_Cofins(oGNFE_NF_Cofins);

                            // The same rule holds for COFINS: every line needs at least one row,
                            // or indexing [0] throws. Only the first row is used.
                            sBuilder.Append("<COFINS>"); //Buscar na tabela VTableProdutos (Campo Cod_Class_Cofins)
                            // The COFINS groups follow the same CST split as PIS, and any other
                            // CST leaves the element with no child.
                            if (oListGNFE_NF_Cofins[0].cst == "01" || oListGNFE_NF_Cofins[0].cst == "02" || oListGNFE_NF_Cofins[0].cst == "50")
                            {
                                sBuilder.Append("<COFINSAliq>");
                                sBuilder.Append("<CST>" + oListGNFE_NF_Cofins[0].cst + "</CST>");
                                sBuilder.Append("<vBC>" + (oListGNFE_NF_Cofins[0].base_cofins.ToString() != string.Empty ? oListGNFE_NF_Cofins[0].base_cofins.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");
                                sBuilder.Append("<pCOFINS>" + oListGNFE_NF_Cofins[0].percentual_cofins.ToString("0.00").Replace(",", ".") + "</pCOFINS>");
                                sBuilder.Append("<vCOFINS>" + oListGNFE_NF_Cofins[0].vlr_cofins.ToString("0.00").Replace(",", ".") + "</vCOFINS>");

                                sBuilder.Append("</COFINSAliq>");
                            }
                            else
                            if (oListGNFE_NF_Cofins[0].cst == "04" || oListGNFE_NF_Cofins[0].cst == "06" || oListGNFE_NF_Cofins[0].cst == "07" || oListGNFE_NF_Cofins[0].cst == "08" || oListGNFE_NF_Cofins[0].cst == "09")
                            {
                                sBuilder.Append("<COFINSNT>");
                                sBuilder.Append("<CST>" + oListGNFE_NF_Cofins[0].cst + "</CST>");
                                sBuilder.Append("</COFINSNT>");
                            }
                            else
                            if (oListGNFE_NF_Cofins[0].cst == "99")
                            {
                                sBuilder.Append("<COFINSOutr>");
                                // COFINSOutr always writes zero quantity, rate and value, whatever
                                // the stored row holds.
                                sBuilder.Append("<CST>99</CST>");
                                sBuilder.Append("<qBCProd>0.0000</qBCProd>");
                                sBuilder.Append("<vAliqProd>0.0000</vAliqProd>");
                                sBuilder.Append("<vCOFINS>0.00</vCOFINS>");
                                sBuilder.Append("</COFINSOutr>");
                            }
                            //07 - Operaﾃｧﾃ｣o Isenta da Contribuiﾃｧﾃ｣o, 08 - Operaﾃｧﾃ｣o sem Incidﾃｪncia da Contribuiﾃｧﾃ｣o e 09 - Operaﾃｧﾃ｣o com Suspensﾃ｣o da Contribuiﾃｧﾃ｣o.
                            sBuilder.Append("</COFINS>");


                            #endregion


                            sBuilder.Append("</imposto>");
                            sBuilder.Append("</det>");
                            #endregion
                        }
                    }

                    #endregion

                    #region Montar Calculo dos Impostos

                        // The totals come from the header record as stored, not from the items
                        // written above. They agree with the items only if the stored data does.
                        sBuilder.Append("<total>");
                        sBuilder.Append("<ICMSTot>");
                        sBuilder.Append("<vBC>" + (nf.base_calc_icms.ToString() != string.Empty ? nf.base_calc_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vBC>");								//Buscar na tabela VTableVendaTotais (Campo Base_Calc_Icms)
                        sBuilder.Append("<vICMS>" + (nf.vlr_icms.ToString() != string.Empty ? nf.vlr_icms.ToString("0.00").Replace(",", ".") : "0.00") + "</vICMS>");								//Buscar na tabela VTableVendaTotais (Campo Vlr_Icms)
                        sBuilder.Append("<vBCST>" + nf.VBCST.ToString("0.00").Replace(",", ".") + "</vBCST>");							//Buscar na tabela VTableVendaTotais (Campo Base_Calc_Subst)
                        sBuilder.Append("<vST>" + nf.VST.ToString("0.00").Replace(",", ".") + "</vST>");									//Buscar na tabela VTableVendaTotais (Campo Vlr_Subst)
                        sBuilder.Append("<vProd>" + (nf.tot_produtos.ToString() != string.Empty ? nf.tot_produtos.ToString("0.00").Replace(",", ".") : "0.00") + "</vProd>");								//Buscar na tabela VTableVendaTotais (Campo Vlr_Faturado)
                        sBuilder.Append("<vFrete>" + (nf.tot_frete.ToString() != string.Empty ? nf.tot_frete.ToString("0.00").Replace(",", ".") : "0.00") + "</vFrete>");								//Buscar na tabela VTableVendaTotais (Campo Vlr_Frete) - Informar o total do valor do frete.
                        sBuilder.Append("<vSeg>" + (nf.tot_seguro.ToString() != string.Empty ? nf.tot_seguro.ToString("0.00").Replace(",", ".") : "0.00") + "</vSeg>");								    //Buscar na tabela VTableVendaTotais (Campo Vlr_Seguro) - Informar o total do valor do seguro.
                        sBuilder.Append("<vDesc>" + (nf.tot_desconto.ToString() != string.Empty ? nf.tot_desconto.ToString("0.00").Replace(",", ".") : "0.00") + "</vDesc>");								//Buscar na tabela VTableVendaTotais (Campo Vlr_Desconto) - Informar o total do valor do desconto.

                        sBuilder.Append("<vII>" + nf.VII.ToString("0.00").Replace(",", ".") + "</vII>");									//CLC - Valor geral do Imposto de Importação 
                        sBuilder.Append("<vIPI>" + (nf.vlr_ipi.ToString() != string.Empty ? nf.vlr_ipi.ToString("0.00").Replace(",", ".") : "0.00") + "</vIPI>");							//Valor Total do IPI

                        sBuilder.Append("<vPIS>" + (nf.tot_pis.ToString() != string.Empty ? nf.tot_pis.ToString("0.00").Replace(",", ".") : "0.00") + "</vPIS>");							//Tag: vPIS - Informa o valor total do PIS.
                        sBuilder.Append("<vCOFINS>" + (nf.tot_cofins.ToString() != string.Empty ? nf.tot_cofins.ToString("0.00").Replace(",", ".") : "0.00") + "</vCOFINS>");					//Buscar na tabela VTableVendaTotais (Campo Vlr_Cofins) - Preencha apenas quando no layout for true a flag: Cofins Valor Total
                        sBuilder.Append("<vOutro>" + (nf.tot_outros.ToString() != string.Empty ? nf.tot_outros.ToString("0.00").Replace(",", ".") : "0.00") + "</vOutro>");							//Buscar na tabela VTableVendaTotais (Campo Valor_Outros) - Informar o valor total da Outras Despesas.
                        sBuilder.Append("<vNF>" + (nf.tot_nf.ToString() != string.Empty ? nf.tot_nf.ToString("0.00").Replace(",", ".") : "0.00") + "</vNF>");								//Buscar na tabela VTableVendaTotais (Campo Vlr_Contabil) - Vlr_Fatura + Vlr_Ipi + Vlr_Subst +  Vlr_Frete  + Vlr_Seguro - Vlr_Desconto + Valor_Outros (Deve ser igual a soma de todos os itens)
                        sBuilder.Append("</ICMSTot>");
                        sBuilder.Append("</total>");
                    #endregion

                    #region Montar Transportadora 
                        sBuilder.Append("<transp>");
                        // An empty tp_frete writes 9. Only "0" and "1" add a transporta group. Any
                        // other value, 9 included, has none.
                        sBuilder.Append("<modFrete>" + (nf.tp_frete.ToString() != string.Empty ? nf.tp_frete.ToString() : "9") + "</modFrete>");					                //v3p10 0 - Por Conta do Emitente, 1 - Por Conta do Destinatario/Remetente, 9 - Sem Frete
                        if (nf.tp_frete.ToString() == "0")
                        {
                            sBuilder.Append("<transporta>");
                            // With freight "0" the carrier block repeats the emitter's data, the
                            // CNPJ stripped as in emit.
                            sBuilder.Append("<CNPJ>" + nf.cnpj_emitente.Replace(".", "").Replace("-", "").Replace("/", "") + "</CNPJ>");										//Trocado por CPF caso o campo (Cod_Clifor_Conta_Entrega) nﾃ｣o exista na tabela VTableVenda campo (Transp_Cgc). Caso exista buscar na tabela VTableCliente campo (Cgc).
                            sBuilder.Append("<xNome>" + TextoXml(nf.nome_razao_emitente) + "</xNome>");
                            sBuilder.Append("<IE>" + (nf.inscr_est_emitente != string.Empty ? nf.inscr_est_emitente : "ISENTO") + "</IE>");							//Informar o nﾃｺmero Inscriﾃｧﾃ｣o Estadual do Transportador. Atenﾃｧﾃ｣o: Nﾃ｣o informar a Pontuaﾃｧﾃ｣o => Ex.: Informar 3017701261 e caso seja 'Na Isento' informar 'Isento'.
                            sBuilder.Append("<xEnder>" + TextoXml(nf.logradouro_emitente) + "</xEnder>");							//Informar o endereﾃｧo do Transportador.
                            sBuilder.Append("<xMun>" + TextoXml(nf.nome_cida_emitente) + "</xMun>");											//Informar o Municﾃｭpio do Transportador.
                            sBuilder.Append("<UF>" + nf.uf_emitente + "</UF>");													//Informar o Estado do Transportador. Este campo sﾃｳ funcionarﾃ｡ caso a variﾃ｡vel da TAG CNPJ_Transp e IE_Transp sejam diferentes de 'VAZIO'.
                            sBuilder.Append("</transporta>");
                        }
                        else
                        if (nf.tp_frete.ToString() == "1")
                        {
                            sBuilder.Append("<transporta>");

                            // A recipient with neither CNPJ nor CPF gives a transporta block
                            // without an identifier.
                            if (nf.cnpj_destinatario != null && !nf.cnpj_destinatario.Equals(String.Empty))
                            {
                                sBuilder.Append("<CNPJ>" + nf.cnpj_destinatario + "</CNPJ>");						//Buscar na tabela VTableCliente (Campo CNPJ)
                            }
                            else
                            if (nf.cpf_destinatario != null && !nf.cpf_destinatario.Equals(String.Empty))
                            {
                                sBuilder.Append("<CPF>" + nf.cpf_destinatario + "</CPF>");						    //Buscar na tabela VTableCliente (Campo CPF)
                            }

                            sBuilder.Append("<xNome>" + TextoXml(nf.nome_razao_destinatario) + "</xNome>");
                            sBuilder.Append("<IE>" + (nf.inscr_est_destinatario != string.Empty ? nf.inscr_est_destinatario : "ISENTO") + "</IE>");						//Informar o nﾃｺmero Inscriﾃｧﾃ｣o Estadual do Transportador. Atenﾃｧﾃ｣o: Nﾃ｣o informar a Pontuaﾃｧﾃ｣o => Ex.: Informar 3017701261 e caso seja 'Na Isento' informar 'Isento'.
                            sBuilder.Append("<xEnder>" + TextoXml(nf.logradouro_destinatario) + "</xEnder>");						//Informar o endereﾃｧo do Transportador.
                            sBuilder.Append("<xMun>" + TextoXml(nf.nome_cida_destinatario) + "</xMun>");										//Informar o Municﾃｭpio do Transportador.
                            if (nf.nome_cida_destinatario.ToUpper() != "EXTERIOR")
                            {
                                sBuilder.Append("<UF>" + nf.uf_destinatario + "</UF>");											//Informar o Estado do Transportador. Este campo sﾃｳ funcionarﾃ｡ caso a variﾃ｡vel da TAG CNPJ_Transp e IE_Transp sejam diferentes de 'VAZIO'.
                            }
                            else
                            {
                                sBuilder.Append("<UF>EX</UF>");											//Informar o Estado do Transportador. Este campo sﾃｳ funcionarﾃ｡ caso a variﾃ｡vel da TAG CNPJ_Transp e IE_Transp sejam diferentes de 'VAZIO'.
                            }
                            sBuilder.Append("</transporta>");
                        }
                       
                        //v3p10
                        sBuilder.Append("<vol>");

                        sBuilder.Append("<qVol>" + nf.qtde_transp + "</qVol>");																//v3p10 Informar a quantidade de volumes transportados com valor maior que 1.
                        sBuilder.Append("<esp>" + TextoXml(nf.especie_transp.ToString() != string.Empty ? nf.especie_transp.ToString() : "0") + "</esp>");										//v3p10 Informar o tipo da especie dos volumes transportados.
                        sBuilder.Append("<marca>" + TextoXml(nf.marca_transp.ToString() != string.Empty ? nf.marca_transp.ToString() : "0") + "</marca>");									//v3p10 Informar a marca dos volumes.
                        // The leading "0" lets an empty quantity parse as 0 and leaves digits
                        // unchanged: "" gives 0, and "12" parses "012" as 12. Text that is not all
                        // digits throws a FormatException.
                        sBuilder.Append("<nVol>" + int.Parse("0" + nf.qtde_transp.ToString()) + "</nVol>");									//v3p10 Informar a numeraﾃｧﾃ｣o dos volumes transportados. Obs.: Converter o campo 'Qtde_Transp' para o formato 'NUMﾃ嘘ICO'.
                        // The weight gets three decimals with a point, so 3.5 gives "3.500". The
                        // gross weight below follows the same rule.
                        sBuilder.Append("<pesoL>" + nf.peso_liquido_transp.ToString("0.000").Replace(",", ".") + "</pesoL>");				//v3p10 Informar o peso lﾃｭquido para os volumes transportados. (3,000 = 3 KG 999,900 = 999 kg e 900 gramas).
                        sBuilder.Append("<pesoB>" + nf.peso_bruto_transp.ToString("0.000").Replace(",", ".") + "</pesoB>");					//v3p10 Informar o peso bruto para os volumes transportados. (3,000 = 3 KG 999,900 = 999 kg e 900 gramas).
                        sBuilder.Append("</vol>");

                        sBuilder.Append("</transp>");
                        #endregion

                    #region Montar as Duplicatas da NF

                        GNFE_NF_Duplicatas oGNFE_NF_Duplicatas = new GNFE_NF_Duplicatas();
                        oGNFE_NF_Duplicatas.cod_empresa = nf.cod_empresa;
                        oGNFE_NF_Duplicatas.numr_nf = Int32.Parse(nf.numr_nf.ToString());
                        oGNFE_NF_Duplicatas.numr_serie = nf.numr_serie.ToString();
                        
                        List<GNFE_NF_Duplicatas> oListGNFE_NF_Duplicatas = GNFE_NF_DuplicatasFacade.Instance.ListGNFE_NF_Lines(oGNFE_NF_Duplicatas);

                        // With no duplicate rows the cobr group is left out. Otherwise there is
                        // one dup per row, in the order returned.
                        if (oListGNFE_NF_Duplicatas.Count > 0)
                        {
                            sBuilder.Append("<cobr>");

                            foreach (GNFE_NF_Duplicatas oItemDup in oListGNFE_NF_Duplicatas)
                            {
                                sBuilder.Append("<dup>");
                                sBuilder.Append("<nDup>" + oItemDup.numr_dupl + "</nDup>");								//TAG: nDup. Numerar fatura ou duplicata. sendo exibido quando for [Sim]. (Buscar na tabela VTableClientTitulo (Campo Docto_Cobr).
                                // The date goes to text and back in the current culture before
                                // being written as yyyy-MM-dd.
                                sBuilder.Append("<dVenc>" + DateTime.Parse(oItemDup.dt_vencimento.ToString()).ToString("yyyy-MM-dd") + "</dVenc>");					//Buscar na tabela VTableClientTitulo (Campo Vencimento)
                                sBuilder.Append("<vDup>" + (oItemDup.vlr_dupl.ToString() != string.Empty ? double.Parse(oItemDup.vlr_dupl.ToString()).ToString("0.00").Replace(",", ".") : "0.00") + "</vDup>");							//TAG: vDup. Informar o valor da Fatura ou Duplicata.
                                sBuilder.Append("</dup>");
                            }
                            sBuilder.Append("</cobr>");
                        }
                    #endregion

                    #region Montar Informaﾃｧﾃｵes Compementares

                        sBuilder.Append("<infAdic>");
                        // An empty message becomes "0". Only CRLF pairs become spaces, and a lone
                        // line feed stays in the text.
                        sBuilder.Append("<infCpl>" + TextoXml(nf.msg_complementar != string.Empty ? nf.msg_complementar.ToString().Replace("\r\n", " ") : "0") + "</infCpl>");			//Buscar na tabela VTableVenda (Campo Not_Complemento) - TAG: infCpl. Caso o campo retornar 'Vazio' deverﾃ｡ ser enviado ZERO para seja exibido na Danfe evitando rootejections.

                        sBuilder.Append("</infAdic>");
                    #endregion

                    sBuilder.Append("</infNFe>");

                    sBuilder.Append("</NFe>");

                    XmlDocument XmlNFeCreated = new XmlDocument();
                    // The assembled text is parsed before anything is written. Free text passes
                    // through TextoXml, so '&' or '<' in stored text does not break it.
                    XmlNFeCreated.LoadXml(sBuilder.ToString());

                    #region Se for Gravar a NF na Pasta de ENVIO
                    // This branch neither counts the file nor signs it. The name is the key
                    // followed by ExtXml.Nfe.
                    if (bGerarEnvio)
                    {
                        // CreateDirectory also creates any missing parent folders.
                        if (!Directory.Exists(ConfiguracaoApp.vPastaXMLEnvio))
                        {
                            Directory.CreateDirectory(ConfiguracaoApp.vPastaXMLEnvio);
                        }
                        // Save replaces an existing file of the same name, so running again for
                        // the same note overwrites it.
                        XmlNFeCreated.Save(ConfiguracaoApp.vPastaXMLEnvio + @"\" + strChaveAcesso + sDigito + ExtXml.Nfe);
                        sArquivoGerado = ConfiguracaoApp.vPastaXMLEnvio + @"\" + strChaveAcesso + sDigito + ExtXml.Nfe;
                    }
                    #endregion
                    #region Se for Gravar a NF na Pasta de Aguardando Assinatura
                    else
                    {
                        try
                        {
                            if (!Directory.Exists(sCaminhoGravarXML))
                            {
                                Directory.CreateDirectory(sCaminhoGravarXML);
                            }
                            // The name is the 44-character key followed by "-proc-NFe.xml".
                            // Running again for the same note overwrites the file.
                            XmlNFeCreated.Save(sCaminhoGravarXML +"\\" + strChaveAcesso + sDigito + "-proc-NFe.xml");

                            // The count and sArquivoGerado are set after Save succeeds but before
                            // signing. When AssinarXML throws, the caller still holds the count
                            // and path of the unsigned file that was written.
                            iArquivosGerados += 1;
                            sArquivoGerado = sCaminhoGravarXML + @"\" + strChaveAcesso + sDigito + "-proc-NFe.xml";

                            // This is called once per document, always ahead of AssinarXML.
                            SchemaXML.CriarListaIDXML();

                            Auxiliar aux = new Auxiliar();
                            string _status = string.Empty;

                            // This signs the file already saved at sArquivoGerado, so Save must
                            // come first. The company is picked by cnpj_emp of the first Empresa
                            // row, not by the note's cnpj_emitente. Whatever lands in _status is
                            // not read.
                            aux.AssinarXML(sArquivoGerado, ref _status, oListEmpresa[0].cnpj_emp);
                        }
                        catch (Exception ex)
                        {
                            // Any failure in creating the folder, saving or signing is rethrown as
                            // a plain Exception that keeps only the message. The original
                            // exception is not attached. It also ends the loop, so later notes get
                            // no file.
                            throw new Exception("Erro ao criar o arquivo: " + ex.Message);
                        }
                    }
                    #endregion
                }
            }
        }
        #endregion
       
    }       // [end]..public class GerarXMLEnvioNF
}         // [end]..namespace ObdeVo
