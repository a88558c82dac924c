/*
 * Row holder and filter for Dao.Listar, read in item order by GNFE_NF_LinesFacade; each member is
 * matched to the column with its lower-cased name, so vlr_bc_II maps to vlr_bc_ii.
 */
namespace ProjetoWeb.business
{
    /// <summary>Invoice line (table gnfe_nf_lines).</summary>
    public class GNFE_NF_Lines
    {
        public int? cod_empresa { get; set; }
        public int? numr_nf { get; set; }
        public string numr_serie { get; set; }
        /// <summary>
        /// Non-nullable, unlike the other keys, so item 0 never filters and NULL reads as 0.
        /// </summary>
        public int item { get; set; }
        public int? fk_adm_cli { get; set; }
        public string cod_produto { get; set; }
        public string dsc_produto { get; set; }
        public string cean { get; set; }
        public string cod_ncm { get; set; }
        public string cod_cfop { get; set; }
        public string cod_unidade_medida { get; set; }
        public string cod_unidade_tributaria { get; set; }
        /// <summary>
        /// Nullable, so a NULL factor stays null, while the plain doubles below read NULL as 0.
        /// </summary>
        public double? fator_conversao_unidade { get; set; }
        public double qtde { get; set; }
        public double vlr_unitario { get; set; }
        public double total_produto { get; set; }
        public double vFrete { get; set; }
        public double vSeguro { get; set; }
        public double desconto { get; set; }
        public double vDespAcessorias { get; set; }
        public double vlr_tot_impostos { get; set; }
        public string infAdProd { get; set; }
        public string escala_relevante { get; set; }
        public string cnpj_fabricante { get; set; }
        public string codigo_beneficio_fiscal { get; set; }
        public string nr_di { get; set; }
        /// <summary>
        /// data_di is nullable and keeps null for NULL, but dDesemb below is not and reads NULL as
        /// DateTime.MinValue, which as a filter adds no condition.
        /// </summary>
        public System.DateTime? data_di { get; set; }
        public string xLocDesemb { get; set; }
        public string UFDesemb { get; set; }
        public System.DateTime dDesemb { get; set; }
        /// <summary>
        /// Plain ints such as tpViaTransp, nAdicao and nItemPed cannot be filtered on 0 through
        /// Dao, since 0 is the default and is skipped.
        /// </summary>
        public int tpViaTransp { get; set; }
        public double vAFRMM { get; set; }
        public int tpIntermedio { get; set; }
        public string cnpj_adquirente { get; set; }
        public string uf_adquirente { get; set; }
        public string cExportador { get; set; }
        public int nAdicao { get; set; }
        public int nSeqAdic { get; set; }
        public string cFabricante { get; set; }
        public string exportacao_drawback { get; set; }
        public string exportacao_registro { get; set; }
        public string exportacao_chave_acesso { get; set; }
        public double exportacao_quantidade { get; set; }
        public string xPed { get; set; }
        public int nItemPed { get; set; }
        public string cod_prod_anp { get; set; }
        public string nome_prod_anp { get; set; }
        public double perc_glp { get; set; }
        public double perc_gnn { get; set; }
        public double perc_gni { get; set; }
        public double vlr_partida { get; set; }
        public double vlr_bc_II { get; set; }
        public double vlr_desp_aduan { get; set; }
        public double vlr_ii { get; set; }
        public double vlr_iof { get; set; }
        /// <summary>
        /// String members read a NULL column as "" rather than null; a member with no matching
        /// column stays null.
        /// </summary>
        public string item_servico { get; set; }
        public double vBaseISSQN { get; set; }
        public double vAliqISSQN { get; set; }
        public double vISSQN { get; set; }
        public string cMunFG { get; set; }
        public string cListServ { get; set; }
        public string cSitTributISSQN { get; set; }
    }
}
