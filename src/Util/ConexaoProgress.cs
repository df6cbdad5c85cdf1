/*
 * Wraps one ODBC connection to an ERP database: the constructor opens it, ExecuteReading fills a
 * DataSet from a query on it, ExecuteWriting runs a statement on it, and FechaConexao closes it,
 * so callers close it themselves, as Apoio does in finally blocks. Each OdbcException from
 * opening, reading or writing is rethrown as ConexaoException carrying only its message.
 */
using System.Configuration;
using System.Data;
using System.Data.Odbc;

namespace Daldeno.Util
{
    /// <summary>
    /// Connection to an ERP (Progress) database through ODBC, with App.config's connection string
    /// nome; open from the constructor until FechaConexao.
    /// </summary>
    public class ConexaoProgress
    {
        private readonly OdbcConnection conexao;

        public ConexaoProgress(string nome)
        {
            try
            {
                // An unknown nome makes the indexer return null, and the resulting
                // NullReferenceException is not an OdbcException, so it escapes unwrapped.
                conexao = new OdbcConnection(ConfigurationManager.ConnectionStrings[nome].ConnectionString);
                conexao.Open();
            }
            catch (OdbcException ex)
            {
                throw new ConexaoException(ex.Message);
            }
        }

        public DataSet ExecuteReading(string sql)
        {
            try
            {
                DataSet dados = new DataSet();
                using (OdbcDataAdapter adaptador = new OdbcDataAdapter(sql, conexao))
                {
                    // Fill adds one DataTable per result set; Apoio.Ids reads only Tables[0].
                    adaptador.Fill(dados);
                }
                return dados;
            }
            catch (OdbcException ex)
            {
                throw new ConexaoException(ex.Message);
            }
        }

        public void ExecuteWriting(string sql)
        {
            try
            {
                using (OdbcCommand comando = new OdbcCommand(sql, conexao))
                {
                    comando.ExecuteNonQuery();
                }
            }
            catch (OdbcException ex)
            {
                throw new ConexaoException(ex.Message);
            }
        }

        public void FechaConexao()
        {
            conexao.Close();
        }
    }
}
