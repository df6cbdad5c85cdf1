using System.Configuration;
using System.Data.Odbc;

namespace Daldeno.Util
{
    /// <summary>
    /// The local databases: each call opens the ODBC connection string named banco (daldeno,
    /// cavalo) and closes it when done. The values are bound, in order, to the ? of the SQL.
    /// </summary>
    public class Conexao
    {
        private static OdbcCommand Comando(string sql, string banco, object[] valores)
        {
            OdbcConnection conexao = new OdbcConnection(ConfigurationManager.ConnectionStrings[banco].ConnectionString);
            OdbcCommand comando = new OdbcCommand(sql, conexao);
            foreach (object valor in valores)
                comando.Parameters.AddWithValue("?", valor);
            conexao.Open();
            return comando;
        }

        public object ExecuteScalar(string sql, string banco)
        {
            using (OdbcCommand comando = Comando(sql, banco, new object[0]))
            using (comando.Connection)
            {
                return comando.ExecuteScalar();
            }
        }

        public int ExecuteNonQuery(string sql, string banco, params object[] valores)
        {
            using (OdbcCommand comando = Comando(sql, banco, valores))
            using (comando.Connection)
            {
                return comando.ExecuteNonQuery();
            }
        }
    }
}
