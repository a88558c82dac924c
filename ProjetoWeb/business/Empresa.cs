/*
 * Plain data holder for Dao.Listar: one object serves as the filter and as each returned row, and
 * every property is matched to the column with the same lower-case name.
 */
namespace ProjetoWeb.business
{
    /// <summary>Issuing company settings (table empresa).</summary>
    public class Empresa
    {
        /// <summary>
        /// Non-nullable, so 0 never filters and a NULL column leaves 0.
        /// </summary>
        public int casas_decimais { get; set; }
        public string cnpj_emp { get; set; }
        public int? cod_emp { get; set; }
        public string cod_municipio { get; set; }
        public string cpf_cnpj_download_xml { get; set; }
        public string envia_cean_xml { get; set; }
        public int? fk_adm_cli { get; set; }
        public string industria { get; set; }
        public string layout_danfe { get; set; }
        public string simples { get; set; }
        public string simples_exced_fat { get; set; }
        public string tipo_ambiente_nfe { get; set; }
    }
}
