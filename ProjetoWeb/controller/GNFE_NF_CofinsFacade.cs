/*
 * Reads COFINS rows through Dao.Listar ordered by item; the filter's set members are the only
 * conditions.
 */
using System.Collections.Generic;
using ProjetoWeb.business;

namespace ProjetoWeb.controller
{
    public class GNFE_NF_CofinsFacade
    {
        public static readonly GNFE_NF_CofinsFacade Instance = new GNFE_NF_CofinsFacade();

        public List<GNFE_NF_Cofins> ListGNFE_NF_Cofins(GNFE_NF_Cofins filtro)
        {
            return Dao.Listar(filtro, sOrdem: "item");
        }
    }
}
