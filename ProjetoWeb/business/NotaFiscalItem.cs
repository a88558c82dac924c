/*
 * Row holder and filter for Dao.Listar over the table named notafiscalitem, the lower-cased class
 * name; NotaFiscalItemFacade reads it in item order.
 */
namespace ProjetoWeb.business
{
    /// <summary>Invoice item with IBS/CBS tax-reform data.</summary>
    public class NotaFiscalItem
    {
        /// <summary>
        /// Its keys are fk_cod_emp, nf and serie_nf rather than the cod_empresa, numr_nf and
        /// numr_serie of the other invoice classes, so a filter must be filled through these names.
        /// </summary>
        public int? fk_cod_emp { get; set; }
        public int? nf { get; set; }
        public string serie_nf { get; set; }
        public int? item { get; set; }
        /// <summary>
        /// String members read NULL as "" and treat "" as no filter.
        /// </summary>
        public string completo { get; set; }
        public string tipo_tributacao_ibscbs { get; set; }
        public string cst_ibscbs { get; set; }
        public string cclasstrib_ibscbs { get; set; }
        public string ind_doacao_ibscbs { get; set; }
        /// <summary>
        /// All amounts and rates are nullable doubles: NULL stays null, and 0 given in a filter
        /// restricts rows instead of being skipped.
        /// </summary>
        public double? base_ibscbs { get; set; }
        public double? vlr_total_ibs { get; set; }
        public double? vlr_total_cbs { get; set; }
        public double? perc_ibs_uf { get; set; }
        public double? vlr_ibs_uf { get; set; }
        public double? perc_diferimento_uf { get; set; }
        public double? vlr_diferimento_uf { get; set; }
        public double? vlr_devolvido_uf { get; set; }
        public double? perc_reducao_uf { get; set; }
        public double? perc_efetivo_uf { get; set; }
        public double? perc_ibs_munic { get; set; }
        public double? vlr_ibs_munic { get; set; }
        public double? perc_diferimento_munic { get; set; }
        public double? vlr_diferimento_munic { get; set; }
        public double? vlr_devolvido_munic { get; set; }
        public double? perc_reducao_munic { get; set; }
        public double? perc_efetivo_munic { get; set; }
        public double? perc_cbs { get; set; }
        public double? vlr_cbs { get; set; }
        public double? perc_diferimento_cbs { get; set; }
        public double? vlr_diferimento_cbs { get; set; }
        public double? vlr_devolvido_cbs { get; set; }
        public double? perc_reducao_cbs { get; set; }
        public double? perc_efetivo_cbs { get; set; }
    }
}
