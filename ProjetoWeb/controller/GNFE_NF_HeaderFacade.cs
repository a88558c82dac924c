/*
 * Reads invoice header rows through Dao.Listar ordered by numr_nf, adding optional emission-date
 * bounds as a raw condition with its own parameters.
 */
using System.Collections.Generic;
using Npgsql;
using ProjetoWeb.business;

namespace ProjetoWeb.controller
{
    public class GNFE_NF_HeaderFacade
    {
        public static readonly GNFE_NF_HeaderFacade Instance = new GNFE_NF_HeaderFacade();

        /// <summary>
        /// data_emissao_ini and data_emissao_fim bound the day of data_emissao, both included.
        /// </summary>
        public List<GNFE_NF_Header> ListGNFE_NF_Header(GNFE_NF_Header filtro)
        {
            List<string> condicoes = new List<string>();
            List<NpgsqlParameter> parametros = new List<NpgsqlParameter>();
            if (filtro.data_emissao_ini.HasValue)
            {
                // Both sides are cast to date, so time of day is ignored: a row issued late on the
                // end day still passes the upper bound.
                condicoes.Add("data_emissao::date >= @data_emissao_ini::date");
                parametros.Add(new NpgsqlParameter("data_emissao_ini", filtro.data_emissao_ini.Value));
            }
            if (filtro.data_emissao_fim.HasValue)
            {
                condicoes.Add("data_emissao::date <= @data_emissao_fim::date");
                parametros.Add(new NpgsqlParameter("data_emissao_fim", filtro.data_emissao_fim.Value));
            }
            // With neither bound set, the joined condition is empty and Dao adds nothing.
            return Dao.Listar(filtro, string.Join(" AND ", condicoes), "numr_nf", parametros.ToArray());
        }
    }
}
