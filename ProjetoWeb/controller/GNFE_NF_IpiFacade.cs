/*
 * Reads IPI rows through Dao.Listar ordered by item, with the filter's set members as the only
 * conditions.
 */
using System.Collections.Generic;
using ProjetoWeb.business;

namespace ProjetoWeb.controller
{
    public class GNFE_NF_IpiFacade
    {
        public static readonly GNFE_NF_IpiFacade Instance = new GNFE_NF_IpiFacade();

        public List<GNFE_NF_Ipi> ListGNFE_NF_Ipi(GNFE_NF_Ipi filtro)
        {
            return Dao.Listar(filtro, sOrdem: "item");
        }
    }
}
