/*
 * Reads control rows through Dao.Listar with no ordering, so when several rows match, their order
 * is not fixed.
 */
using System.Collections.Generic;
using ProjetoWeb.business;

namespace ProjetoWeb.controller
{
    public class GNFE_NF_ControlFacade
    {
        public static readonly GNFE_NF_ControlFacade Instance = new GNFE_NF_ControlFacade();

        public List<GNFE_NF_Control> ListGNFE_NF_Control(GNFE_NF_Control filtro)
        {
            return Dao.Listar(filtro);
        }
    }
}
