/*
 * Row holder and filter for Dao.Listar, read in item order by GNFE_NF_IpiFacade.
 */
namespace ProjetoWeb.business
{
    /// <summary>IPI tax of an invoice line (table gnfe_nf_ipi).</summary>
    public class GNFE_NF_Ipi
    {
        /// <summary>
        /// All members are nullable or strings: NULL reads as null or "", and a numeric 0 in a
        /// filter does restrict rows.
        /// </summary>
        public decimal? base_ipi { get; set; }
        public string cenq { get; set; }
        public int? cod_empresa { get; set; }
        public string cst { get; set; }
        public int? fk_adm_cli { get; set; }
        public int? item { get; set; }
        public int? numr_nf { get; set; }
        public string numr_serie { get; set; }
        public decimal? perc_ipi_devolvido { get; set; }
        public decimal? percentual_ipi { get; set; }
        public decimal? vlr_ipi { get; set; }
        public decimal? vlr_ipi_devolvido { get; set; }
    }
}
