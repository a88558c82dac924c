/*
 * Row holder for Dao.Listar and the filter passed to GNFE_NF_Carta_CorrecaoFacade, which also
 * reads listar_autoriz as a switch.
 */
namespace ProjetoWeb.business
{
    /// <summary>Correction letter event of an invoice (table gnfe_nf_carta_correcao).</summary>
    public class GNFE_NF_Carta_Correcao
    {
        public string chave_acesso { get; set; }
        public int? cod_empresa { get; set; }
        public string cod_uf { get; set; }
        public string cpf_cnpj { get; set; }
        public string dsc_correcao { get; set; }
        public string dsc_evento { get; set; }
        /// <summary>
        /// A NULL column leaves DateTime.MinValue, and MinValue as a filter adds no condition.
        /// </summary>
        public System.DateTime dt_evento { get; set; }
        public int? fk_adm_cli { get; set; }
        public string id_tag_evento { get; set; }
        public string listar_autoriz { get; set; }
        /// <summary>
        /// Unlike the nullable key members, 0 here is no filter.
        /// </summary>
        public int numr_nf { get; set; }
        public string numr_serie { get; set; }
        public int? seq_evento { get; set; }
        public string tp_ambiente { get; set; }
        public string tp_evento { get; set; }
        public string versao_evento { get; set; }
    }
}
