/*
 * Builds a fixed set of invoice rows in memory and hands them to the database helper in one call.
 * The constructor fills every public field, keying each row by company 1, client 7, series 1 and
 * the given invoice number. Tests may then change any field or list entry. Nothing is written
 * until Inserir runs, and it then passes whatever the fields hold at that moment.
 */
using System;
using System.Collections.Generic;
using ProjetoWeb.business;

namespace ObdeVo.Tests
{
    /// <summary>
    /// The rows of one invoice of company 1, series 1, client 7: the company, its header, two lines
    /// (the second a service line) with their ICMS, IPI, PIS and COFINS, two installments, a
    /// referenced coupon and the CFOP. Tests change what they need before Inserir.
    /// </summary>
    public class Nota
    {
        public Empresa Empresa;
        public GNFE_NF_Header Header;
        /// <summary>
        /// Each list gets one row per item, so the lines and tax rows share the same item numbers,
        /// 1 and 2.
        /// </summary>
        public List<GNFE_NF_Lines> Linhas = new List<GNFE_NF_Lines>();
        public List<GNFE_NF_Icms> Icms = new List<GNFE_NF_Icms>();
        public List<GNFE_NF_Ipi> Ipi = new List<GNFE_NF_Ipi>();
        public List<GNFE_NF_Pis> Pis = new List<GNFE_NF_Pis>();
        public List<GNFE_NF_Cofins> Cofins = new List<GNFE_NF_Cofins>();
        public List<GNFE_NF_Duplicatas> Duplicatas = new List<GNFE_NF_Duplicatas>();
        /// <summary>
        /// Holds rows whose types have no list of their own. The constructor adds one coupon and
        /// one CFOP, and Inserir passes them last.
        /// </summary>
        public List<object> Outros = new List<object>();

        /// <summary>
        /// numero is copied into numr_nf of every row and into each installment number. For a
        /// different invoice, pass it here: changing Header.numr_nf later leaves every other row on
        /// the old number.
        /// </summary>
        public Nota(int numero = 123)
        {
            Empresa = new Empresa
            {
                cod_emp = 1, fk_adm_cli = 7, cnpj_emp = Certificado.Cnpj, cod_municipio = "3550308", casas_decimais = 2,
                envia_cean_xml = "S", industria = "N", layout_danfe = "1", simples = "N", simples_exced_fat = "N",
                tipo_ambiente_nfe = "2", cpf_cnpj_download_xml = ""
            };
            Header = new GNFE_NF_Header
            {
                cod_empresa = 1, fk_adm_cli = 7, numr_nf = numero, numr_serie = "1", flag_enviado = "N", tp_nf = "1",
                data_emissao = new DateTime(2024, 1, 15, 10, 30, 0), data_saida = new DateTime(2024, 1, 15, 11, 0, 0),
                cod_municio_uf = "35", cod_cidade_ibge = "3550308", tipo_ambiente_nfe = "2", natureza_operacao = "VENDA",
                finNFE = "1", idDest = "1", indPag = "0", indPres = "1", consumidor_final = "0", indIEDest = "1", crt = "3",
                cnpj_emitente = "12.345.678/0001-95", nome_razao_emitente = "EMPRESA TESTE LTDA", nome_fantasia_emitente = "TESTE",
                logradouro_emitente = "RUA A", numero_emitente = "10", bairro_emitente = "CENTRO", ibge_municipio_emitente = "3550308",
                nome_cida_emitente = "SAO PAULO", uf_emitente = "SP", cep_emitente = "01001000", cod_pais_emitenmte = "1058",
                telefone_emitente = "1133334444", inscr_est_emitente = "111222333444",
                cnpj_destinatario = "98.765.432/0001-10", cpf_destinatario = "", nome_razao_destinatario = "CLIENTE SA",
                logradouro_destinatario = "AV B", numero_destinatario = "200", bairro_destinatario = "JARDIM",
                ibge_municipio_destinatario = "3304557", nome_cida_destinatario = "RIO DE JANEIRO", uf_destinatario = "RJ",
                cep_destinatario = "20000000", nome_pais_destinatario = "BRASIL", telefone_destinatario = "2122223333",
                inscr_est_destinatario = "77788899", inscricao_suframa = "",
                base_calc_icms = 300, vlr_icms = 54, VBCST = 0, VST = 0, tot_produtos = 300, tot_frete = 0, tot_seguro = 0,
                tot_desconto = 0, VII = 0, vlr_ipi = 15, tot_pis = 4.95, tot_cofins = 22.8, tot_outros = 0, tot_nf = 415,
                tot_servicos = 100, bc_servicos = 100, tot_iss = 5, tot_pis_ss = 0, tot_cofins_ss = 0, tot_impostos = 90,
                tp_frete = "1", nome_transp = "TRANSPORTES LTDA", cnpj_transp = "11.111.111/0001-11", cpf_transp = "",
                inscr_est_transp = "555666", endereco_transp = "RUA C, 5", municipio_transp = "SAO PAULO", uf_transp = "SP",
                qtde_transp = 2, especie_transp = "CAIXA", marca_transp = "TESTE", peso_bruto_transp = 12.5, peso_liquido_transp = 10,
                msg_complementar = "Pedido 55", pedido_compra_cli = "", conteudo_xml_recibo = ""
            };
            // Item 2 is the service line. Both items get tax and installment rows with the same
            // values; only the line itself differs.
            for (int item = 1; item <= 2; item++)
            {
                bool servico = item == 2;
                Linhas.Add(Linha(numero, item, servico));
                // The ICMS value is 18% of the base of 300, which gives 54. This matches the
                // header's vlr_icms.
                Icms.Add(new GNFE_NF_Icms
                {
                    cod_empresa = 1, fk_adm_cli = 7, numr_nf = numero, numr_serie = "1", item = item, cst = "00", orig = 0, modBC = 3,
                    base_icms = 300, vBC = 300, percentual_icms = 18, vlr_icms = 54, CSOSN = "", cest = "", UFST = ""
                });
                // The IPI value is 5% of 300, which gives 15, the header's vlr_ipi.
                Ipi.Add(new GNFE_NF_Ipi
                {
                    cod_empresa = 1, fk_adm_cli = 7, numr_nf = numero, numr_serie = "1", item = item, cst = "50", cenq = "999",
                    base_ipi = 300, percentual_ipi = 5, vlr_ipi = 15
                });
                // PIS at 1.65% of 300 gives 4.95, and COFINS below at 7.6% of 300 gives 22.8. Both
                // use decimal literals, unlike the header totals, which are doubles.
                Pis.Add(new GNFE_NF_Pis
                {
                    cod_empresa = 1, fk_adm_cli = 7, numr_nf = numero, numr_serie = "1", item = item, cst = "01",
                    base_pis = 300, percentual_pis = 1.65m, vlr_pis = 4.95m
                });
                Cofins.Add(new GNFE_NF_Cofins
                {
                    cod_empresa = 1, fk_adm_cli = 7, numr_nf = numero, numr_serie = "1", item = item, cst = "01",
                    base_cofins = 300, percentual_cofins = 7.6m, vlr_cofins = 22.8m
                });
                // The due dates step one month per item: item 1 falls on 2024-02-15 and item 2 on
                // 2024-03-15. Installment numbers read "123/1" and "123/2" by default. Two
                // installments of 207.5 add up to the header's tot_nf of 415.
                Duplicatas.Add(new GNFE_NF_Duplicatas
                {
                    cod_empresa = 1, fk_adm_cli = 7, numr_nf = numero, numr_serie = "1", item = item, numr_dupl = numero + "/" + item,
                    dt_vencimento = new DateTime(2024, 2, 15).AddMonths(item - 1), vlr_dupl = 207.5, codigo_sefaz = "15",
                    descricao_pagto = "BOLETO", tpintegra_card = "", cnpj_card = "", tband_card = "", autorizacao_card = ""
                });
            }
            Outros.Add(new GNFE_NF_Cupom { cod_empresa = 1, fk_adm_cli = 7, numr_nf = numero, numr_serie = "1", mod_doc_fiscal = "2D", numr_ecf = "001", numr_coo = "000456" });
            Outros.Add(new CFOP { cod_cfop = "5102", fk_adm_cli = 7, nao_soma_em_produtos = "N" });
        }

        /// <summary>
        /// The servico flag switches the product fields to service values. A product line is 2 x
        /// 150 = 300. A service line is 2 x 50 = 100, with ISSQN at 5% of 100, which gives 5.
        /// </summary>
        private static GNFE_NF_Lines Linha(int numero, int item, bool servico)
        {
            return new GNFE_NF_Lines
            {
                cod_empresa = 1, fk_adm_cli = 7, numr_nf = numero, numr_serie = "1", item = item,
                cod_produto = "P" + item, dsc_produto = servico ? "INSTALACAO" : "PRODUTO " + item, cean = "7891234567895",
                cod_ncm = servico ? "00" : "84719012", cod_cfop = servico ? "5933" : "5102", cod_unidade_medida = "UN",
                cod_unidade_tributaria = "UN", qtde = 2, vlr_unitario = servico ? 50 : 150, total_produto = servico ? 100 : 300,
                infAdProd = "", escala_relevante = "", cnpj_fabricante = "", codigo_beneficio_fiscal = "", nr_di = "",
                xPed = "", cod_prod_anp = "", nome_prod_anp = "", exportacao_drawback = "", exportacao_registro = "",
                exportacao_chave_acesso = "", cExportador = "", cFabricante = "", xLocDesemb = "", UFDesemb = "",
                cnpj_adquirente = "", uf_adquirente = "",
                item_servico = servico ? "S" : "N", cListServ = servico ? "14.01" : "", cMunFG = servico ? "3550308" : "",
                cSitTributISSQN = servico ? "N" : "", vBaseISSQN = servico ? 100 : 0, vAliqISSQN = servico ? 5 : 0, vISSQN = servico ? 5 : 0
            };
        }

        /// <summary>
        /// Gathers the company, the header, then the lines, ICMS, IPI, PIS, COFINS, installments
        /// and other rows, in that order, into one array. It makes a single Banco.Inserir call, so
        /// calling it twice passes the same rows twice.
        /// </summary>
        public void Inserir()
        {
            List<object> linhas = new List<object> { Empresa, Header };
            linhas.AddRange(Linhas);
            linhas.AddRange(Icms);
            linhas.AddRange(Ipi);
            linhas.AddRange(Pis);
            linhas.AddRange(Cofins);
            linhas.AddRange(Duplicatas);
            linhas.AddRange(Outros);
            Banco.Inserir(linhas.ToArray());
        }
    }
}
