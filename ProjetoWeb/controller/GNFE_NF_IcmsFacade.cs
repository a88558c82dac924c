/*
 * Reads ICMS rows through Dao.Listar ordered by item, with the filter's set members as the only
 * conditions.
 */
using System.Collections.Generic;
using ProjetoWeb.business;

namespace ProjetoWeb.controller
{
    public class GNFE_NF_IcmsFacade
    {
        public static readonly GNFE_NF_IcmsFacade Instance = new GNFE_NF_IcmsFacade();

        public List<GNFE_NF_Icms> ListGNFE_NF_Icms(GNFE_NF_Icms filtro)
        {
            return Dao.Listar(filtro, sOrdem: "item");
        }
    }
}
