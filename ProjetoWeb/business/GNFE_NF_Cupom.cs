/*
 * Row holder and filter for Dao.Listar; its string members read NULL as an empty string, and an
 * empty string is no filter.
 */
namespace ProjetoWeb.business
{
    /// <summary>Fiscal coupon referenced by an invoice (table gnfe_nf_cupom).</summary>
    public class GNFE_NF_Cupom
    {
        public int? cod_empresa { get; set; }
        public int? fk_adm_cli { get; set; }
        public string mod_doc_fiscal { get; set; }
        public string numr_coo { get; set; }
        public string numr_ecf { get; set; }
        public int? numr_nf { get; set; }
        public string numr_serie { get; set; }
    }
}
