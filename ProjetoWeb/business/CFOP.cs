/*
 * Plain data holder with three settable properties and no logic.
 */
namespace ProjetoWeb.business
{
    /// <summary>Fiscal operation code (table cfop).</summary>
    public class CFOP
    {
        public string cod_cfop { get; set; }
        /// <summary>
        /// Nullable, so a row may carry no value here.
        /// </summary>
        public int? fk_adm_cli { get; set; }
        public string nao_soma_em_produtos { get; set; }
    }
}
