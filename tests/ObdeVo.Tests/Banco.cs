/*
 * Test database fixture. The constructor recreates the PostgreSQL database named in the
 * "ProjetoWeb" connection string and runs schema.sql on it. The static helpers each open their own
 * connection, either to truncate every public table or to insert entity objects by reflection.
 * Through the xUnit collection below, one instance serves every class in the "Banco" collection,
 * and those classes run one at a time.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using Npgsql;
using Xunit;

namespace ObdeVo.Tests
{
    /// <summary>
    /// Creates the test database named in App.config on the local server, loads the shipped
    /// schema, and lets each test empty the tables and insert its own rows.
    /// </summary>
    public class Banco
    {
        public static string StringConexao => ConfigurationManager.ConnectionStrings["ProjetoWeb"].ConnectionString;

        public Banco()
        {
            NpgsqlConnectionStringBuilder csb = new NpgsqlConnectionStringBuilder(StringConexao);
            string nome = csb.Database;
            // A database cannot be dropped while connected to it, so the drop and the create run
            // from the "postgres" maintenance database.
            csb.Database = "postgres";
            using (NpgsqlConnection con = new NpgsqlConnection(csb.ConnectionString))
            {
                con.Open();
                // WITH (FORCE) ends other sessions still connected to the database, so they do not
                // block the drop.
                Executar(con, "DROP DATABASE IF EXISTS " + nome + " WITH (FORCE)");
                Executar(con, "CREATE DATABASE " + nome);
            }
            using (NpgsqlConnection con = new NpgsqlConnection(StringConexao))
            {
                con.Open();
                // The whole schema script is sent as one command and must sit in the test output
                // folder.
                Executar(con, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql")));
            }
        }

        private static void Executar(NpgsqlConnection con, string sql)
        {
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, con))
                cmd.ExecuteNonQuery();
        }

        public static void Executar(string sql)
        {
            using (NpgsqlConnection con = new NpgsqlConnection(StringConexao))
            {
                con.Open();
                Executar(con, sql);
            }
        }

        /// <summary>Empties every table.</summary>
        public static void Limpar()
        {
            // A server-side DO block truncates each public table in turn, so the list always
            // follows whatever tables schema.sql created.
            Executar("DO $$ DECLARE t text; BEGIN FOR t IN SELECT tablename FROM pg_tables WHERE schemaname = 'public' LOOP EXECUTE 'TRUNCATE ' || t; END LOOP; END $$");
        }

        /// <summary>Inserts each entity into its table, with the members that are set.</summary>
        public static void Inserir(params object[] entidades)
        {
            using (NpgsqlConnection con = new NpgsqlConnection(StringConexao))
            {
                con.Open();
                foreach (object entidade in entidades)
                {
                    // Columns are the lowercased property names. Null values are left out, so the
                    // column defaults apply. Properties starting with data_emissao_ or named
                    // listar_autoriz are never written. Example: a GNFE_NF_Header goes into table
                    // gnfe_nf_header.
                    var valores = entidade.GetType().GetProperties()
                        .Select(p => new { Nome = p.Name.ToLowerInvariant(), Valor = p.GetValue(entidade) })
                        .Where(v => v.Valor != null && !v.Nome.StartsWith("data_emissao_") && v.Nome != "listar_autoriz").ToList();
                    using (NpgsqlCommand cmd = new NpgsqlCommand("INSERT INTO " + entidade.GetType().Name.ToLowerInvariant() +
                        " (" + string.Join(", ", valores.Select(v => v.Nome)) + ") VALUES (" +
                        string.Join(", ", valores.Select(v => "@" + v.Nome)) + ")", con))
                    {
                        foreach (var v in valores)
                            cmd.Parameters.AddWithValue(v.Nome, v.Valor);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }
    }

    /// <summary>
    /// xUnit builds one Banco for this collection and shares it with every class marked
    /// [Collection("Banco")].
    /// </summary>
    [CollectionDefinition("Banco")]
    public class BancoCollection : ICollectionFixture<Banco>
    {
    }
}
