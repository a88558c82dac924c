/*
 * Row holder and filter for Dao.Listar, read in item order by GNFE_NF_DuplicatasFacade.
 */
namespace ProjetoWeb.business
{
    /// <summary>Installment and payment of an invoice (table gnfe_nf_duplicatas).</summary>
    public class GNFE_NF_Duplicatas
    {
        public string autorizacao_card { get; set; }
        public string cnpj_card { get; set; }
        public int? cod_empresa { get; set; }
        public string codigo_sefaz { get; set; }
        public string descricao_pagto { get; set; }
        /// <summary>
        /// Nullable, so a NULL due date stays null instead of becoming DateTime.MinValue.
        /// </summary>
        public System.DateTime? dt_vencimento { get; set; }
        public int? fk_adm_cli { get; set; }
        public int item { get; set; }
        public string numr_dupl { get; set; }
        public int? numr_nf { get; set; }
        public string numr_serie { get; set; }
        public string tband_card { get; set; }
        public string tpintegra_card { get; set; }
        /// <summary>
        /// A double: NULL reads as 0, and 0 is no filter.
        /// </summary>
        public double vlr_dupl { get; set; }
    }
}
