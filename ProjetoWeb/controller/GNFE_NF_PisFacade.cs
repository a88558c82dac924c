/*
 * Reads PIS rows through Dao.Listar ordered by item, with the filter's set members as the only
 * conditions.
 */
using System.Collections.Generic;
using ProjetoWeb.business;

namespace ProjetoWeb.controller
{
    public class GNFE_NF_PisFacade
    {
        public static readonly GNFE_NF_PisFacade Instance = new GNFE_NF_PisFacade();

        public List<GNFE_NF_Pis> ListGNFE_NF_Pis(GNFE_NF_Pis filtro)
        {
            return Dao.Listar(filtro, sOrdem: "item");
        }
    }
}
