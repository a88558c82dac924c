/*
 * Maps a class to a PostgreSQL table by reflection and returns its rows as new objects. Each call
 * to Listar opens its own connection. It first runs a zero-row SELECT to learn the column names.
 * It then builds a parameterised WHERE from the filter's set members, plus an optional raw
 * condition and an ORDER BY. Finally it copies each row's columns into the matching properties,
 * and members with no column are left out of both steps.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using Npgsql;

namespace ProjetoWeb.controller
{
    /// <summary>
    /// Reads the rows of an entity's table (the class name in lower case, one column per stored
    /// member) that match every filter member that is set; null or a default value is no filter.
    /// </summary>
    internal static class Dao
    {
        /// <summary>
        /// Uses the ProjetoWeb connection string from the application config when there is one,
        /// otherwise a built-in local default; it is read again on every call.
        /// </summary>
        private static string StringConexao
        {
            get
            {
                ConnectionStringSettings conexao = ConfigurationManager.ConnectionStrings["ProjetoWeb"];
                return conexao != null ? conexao.ConnectionString : "Host=127.0.0.1;Database=projetoweb;Username=postgres";
            }
        }

        /// <summary>
        /// sCondicao adds conditions on members that are not columns, with their parameters;
        /// sOrdem orders the rows.
        /// </summary>
        public static List<T> Listar<T>(T filtro, string sCondicao = null, string sOrdem = null, params NpgsqlParameter[] parametros) where T : new()
        {
            string sTabela = typeof(T).Name.ToLowerInvariant();
            PropertyInfo[] propriedades = typeof(T).GetProperties();

            using (NpgsqlConnection conexao = new NpgsqlConnection(StringConexao))
            {
                conexao.Open();
                HashSet<string> colunas = new HashSet<string>();
                // LIMIT 0 returns no rows but still gives the column names; the set is compared
                // case-sensitively with lower-cased property names, so a column named with
                // upper-case letters never matches.
                using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT * FROM " + sTabela + " LIMIT 0", conexao))
                using (NpgsqlDataReader dr = cmd.ExecuteReader())
                {
                    for (int i = 0; i < dr.FieldCount; i++)
                        colunas.Add(dr.GetName(i));
                }

                using (NpgsqlCommand cmd = new NpgsqlCommand())
                {
                    cmd.Connection = conexao;
                    List<string> condicoes = new List<string>();
                    foreach (PropertyInfo p in propriedades)
                    {
                        string sColuna = p.Name.ToLowerInvariant();
                        object valor = p.GetValue(filtro);
                        // Example: an int member at 0 or a DateTime at MinValue is skipped, but an
                        // int? at 0 is a filter, because Activator.CreateInstance of a Nullable
                        // type gives null and a boxed 0 is not equal to null.
                        if (!colunas.Contains(sColuna) || valor == null || valor.Equals("") ||
                            (p.PropertyType.IsValueType && valor.Equals(Activator.CreateInstance(p.PropertyType))))
                            continue;
                        condicoes.Add(sColuna + " = @" + sColuna);
                        cmd.Parameters.AddWithValue(sColuna, valor);
                    }
                    if (!string.IsNullOrEmpty(sCondicao))
                        condicoes.Add(sCondicao);
                    cmd.Parameters.AddRange(parametros);

                    // sCondicao and sOrdem go into the SQL text as given, not as parameters; with
                    // no condition at all, the query reads the whole table.
                    cmd.CommandText = "SELECT * FROM " + sTabela +
                        (condicoes.Count > 0 ? " WHERE " + string.Join(" AND ", condicoes) : "") +
                        (sOrdem != null ? " ORDER BY " + sOrdem : "");

                    List<T> lista = new List<T>();
                    using (NpgsqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            T item = new T();
                            foreach (PropertyInfo p in propriedades.Where(p => colunas.Contains(p.Name.ToLowerInvariant())))
                            {
                                object valor = dr[p.Name.ToLowerInvariant()];
                                Type tipo = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                                // NULL becomes "" for strings and null otherwise; other values are
                                // converted to the member's underlying type, for example an
                                // integer column into a double member.
                                if (valor is DBNull)
                                    valor = tipo == typeof(string) ? "" : null;
                                else
                                    valor = Convert.ChangeType(valor, tipo);
                                // Null is assigned only to Nullable members; a non-nullable
                                // value-type member keeps its default, so a NULL double reads as
                                // 0.
                                if (valor != null || tipo != p.PropertyType)
                                    p.SetValue(item, valor);
                            }
                            lista.Add(item);
                        }
                    }
                    return lista;
                }
            }
        }
    }
}
