/*
 * Passes an Empresa filter to Dao.Listar unchanged, with no ORDER BY, so rows come in no fixed
 * order.
 */
using System.Collections.Generic;
using ProjetoWeb.business;

namespace ProjetoWeb.controller
{
    public class EmpresaFacade
    {
        public static readonly EmpresaFacade Instance = new EmpresaFacade();

        public List<Empresa> ListEmpresa(Empresa filtro)
        {
            return Dao.Listar(filtro);
        }
    }
}
