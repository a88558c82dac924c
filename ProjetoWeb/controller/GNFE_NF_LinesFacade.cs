/*
 * Reads invoice lines through Dao.Listar ordered by item, with the filter's set members as the
 * only conditions.
 */
using System.Collections.Generic;
using ProjetoWeb.business;

namespace ProjetoWeb.controller
{
    public class GNFE_NF_LinesFacade
    {
        public static readonly GNFE_NF_LinesFacade Instance = new GNFE_NF_LinesFacade();

        public List<GNFE_NF_Lines> ListGNFE_NF_Lines(GNFE_NF_Lines filtro)
        {
            return Dao.Listar(filtro, sOrdem: "item");
        }
    }
}
