/*
 * Row holder and filter for Dao.Listar; unlike the SOAP proxy class of this name, it carries
 * chave_acesso, so rows can be selected by access key.
 */
namespace ProjetoWeb.business
{
    /// <summary>Authorization control of an invoice (table gnfe_nf_control).</summary>
    public class GNFE_NF_Control
    {
        public string chave_acesso { get; set; }
        public string cod_acao { get; set; }
        public System.DateTime data_process { get; set; }
        public string numr_protocolo { get; set; }
        public string situacao { get; set; }
        public string versao_aplic { get; set; }
    }
}
