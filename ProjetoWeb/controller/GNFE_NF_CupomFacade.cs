/*
 * Reads coupon rows through Dao.Listar with only the filter's set members as conditions and no
 * ORDER BY.
 */
using System.Collections.Generic;
using ProjetoWeb.business;

namespace ProjetoWeb.controller
{
    public class GNFE_NF_CupomFacade
    {
        public static readonly GNFE_NF_CupomFacade Instance = new GNFE_NF_CupomFacade();

        public List<GNFE_NF_Cupom> ListGNFE_NF_Cupom(GNFE_NF_Cupom filtro)
        {
            return Dao.Listar(filtro);
        }
    }
}
