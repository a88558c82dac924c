/*
 * Row holder and filter for Dao.Listar, read in item order by GNFE_NF_PisFacade.
 */
namespace ProjetoWeb.business
{
    /// <summary>PIS tax of an invoice line (table gnfe_nf_pis).</summary>
    public class GNFE_NF_Pis
    {
        /// <summary>
        /// Nullable decimals: NULL stays null, and a 0 in a filter is still a condition.
        /// </summary>
        public decimal? base_pis { get; set; }
        public int? cod_empresa { get; set; }
        public string cst { get; set; }
        public int? fk_adm_cli { get; set; }
        public int? item { get; set; }
        public int? numr_nf { get; set; }
        public string numr_serie { get; set; }
        public decimal? percentual_pis { get; set; }
        public decimal? vAliqProd { get; set; }
        public decimal? vlr_pis { get; set; }
    }
}
