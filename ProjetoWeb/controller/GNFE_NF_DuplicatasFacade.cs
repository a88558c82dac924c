/*
 * Reads installment rows through Dao.Listar ordered by item, although its one method carries the
 * name ListGNFE_NF_Lines.
 */
using System.Collections.Generic;
using ProjetoWeb.business;

namespace ProjetoWeb.controller
{
    public class GNFE_NF_DuplicatasFacade
    {
        public static readonly GNFE_NF_DuplicatasFacade Instance = new GNFE_NF_DuplicatasFacade();

        public List<GNFE_NF_Duplicatas> ListGNFE_NF_Lines(GNFE_NF_Duplicatas filtro)
        {
            return Dao.Listar(filtro, sOrdem: "item");
        }
    }
}
