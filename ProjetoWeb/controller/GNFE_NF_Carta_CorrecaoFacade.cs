/*
 * Reads correction-letter rows through Dao.Listar in seq_evento order.
 */
using System.Collections.Generic;
using ProjetoWeb.business;

namespace ProjetoWeb.controller
{
    public class GNFE_NF_Carta_CorrecaoFacade
    {
        public static readonly GNFE_NF_Carta_CorrecaoFacade Instance = new GNFE_NF_Carta_CorrecaoFacade();

        /// <summary>
        /// listar_autoriz "N" leaves out the corrections already authorised.
        /// </summary>
        public List<GNFE_NF_Carta_Correcao> ListGNFE_NF_Carta_Correcao(GNFE_NF_Carta_Correcao filtro)
        {
            // Only "N" adds the condition, and it also drops rows whose autorizada is NULL, since
            // NULL <> 'S' is not true in SQL.
            return Dao.Listar(filtro, filtro.listar_autoriz == "N" ? "autorizada <> 'S'" : null, "seq_evento");
        }
    }
}
