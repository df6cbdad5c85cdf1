using System;
using System.Collections.Generic;
using System.Linq;
using Daldeno.Util;

namespace Daldeno.Table
{
    /// <summary>
    /// Applies one change row of the ERP's ld-integrar-sql to a table of a local database.
    /// </summary>
    public class Invoke
    {
        /// <summary>
        /// dados holds the record as campo=valor pairs separated by ';', the key first. op 'I'
        /// inserts it, 'A' updates its other fields where the key matches, 'E' deletes it.
        /// </summary>
        public void IntegrarTabelas(string tabela, string dados, char op, string banco)
        {
            List<string> campos = new List<string>();
            List<object> valores = new List<object>();

            foreach (string par in dados.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int igual = par.IndexOf('=');
                campos.Add(par.Substring(0, igual).Trim());
                valores.Add(par.Substring(igual + 1));
            }

            string sql;

            if (op == 'I')
                sql = "insert into " + tabela + " (" + String.Join(",", campos) + ") values (" + String.Join(",", campos.Select(c => "?")) + ")";
            else if (op == 'A')
            {
                sql = "update " + tabela + " set " + String.Join(",", campos.Skip(1).Select(c => c + "=?")) + " where " + campos[0] + "=?";
                valores.Add(valores[0]);
                valores.RemoveAt(0);
            }
            else if (op == 'E')
            {
                sql = "delete from " + tabela + " where " + campos[0] + "=?";
                valores.RemoveRange(1, valores.Count - 1);
            }
            else
                throw new Exception("Operação desconhecida '" + op + "' na tabela " + tabela);

            new Conexao().ExecuteNonQuery(sql, banco, valores.ToArray());
        }
    }
}
