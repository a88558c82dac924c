/*
 * Passes a CFOP filter to Dao.Listar with no extra condition or ORDER BY, so row order is not
 * fixed.
 */
using System.Collections.Generic;
using ProjetoWeb.business;

namespace ProjetoWeb.controller
{
    public class CFOPFacade
    {
        public static readonly CFOPFacade Instance = new CFOPFacade();

        public List<CFOP> ListCFOP(CFOP filtro)
        {
            return Dao.Listar(filtro);
        }
    }
}
