/*
 * Reads IBS/CBS item rows through Dao.Listar ordered by item, filtering on the members of the
 * given item that are set.
 */
using System.Collections.Generic;
using ProjetoWeb.business;

namespace ProjetoWeb.controller
{
    public class NotaFiscalItemFacade
    {
        public static readonly NotaFiscalItemFacade Instance = new NotaFiscalItemFacade();

        public List<NotaFiscalItem> ListNotaFiscalItemReformaIBSCBS(NotaFiscalItem filtro)
        {
            return Dao.Listar(filtro, sOrdem: "item");
        }
    }
}
