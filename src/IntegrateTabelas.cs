/*
 * Copies queued changes from pub.[ld-integrar-sql], read through a ConexaoProgress connection,
 * into the database named by banco, and tracks progress in param_integrate. Integrar reads the
 * stored id for a criticality with UltTabelaControle and selects newer queue rows in id order. It
 * applies each row through Invoke.IntegrarTabelas, then writes that row's id back with
 * UpdateTabelaControle. Each Integrar call also upserts today's pub.[w-ped-venda] rows into
 * ldp_w_ped_venda. DeleteRegistrosIntegrados later removes queue rows at or below the stored id,
 * so it removes only rows Integrar has already applied.
 */
using System;
using System.Data;
using System.Globalization;
using Daldeno.Util;
using Daldeno.Table;

namespace Daldeno.Integrate
{
    public class IntegrateTabelas
    {
        /// <summary>
        /// Writes the last applied queue id for a criticality. CRITICA uses the param_integrate row
        /// whose cache is INT-1, and MEDIA and NORMAL share INT-2, so the two kinds of queue rows
        /// advance independently. Only an existing row is updated; none is inserted.
        /// </summary>
        public void UpdateTabelaControle(Criticidade crit, string id, string banco)
        {
            Conexao conexaoLeitura = new Conexao();

            string cache = String.Empty;

            if (crit == Criticidade.CRITICA)
                cache = "INT-1";
            else if (crit == Criticidade.MEDIA || crit == Criticidade.NORMAL)
                cache = "INT-2";

            // FormatarId runs before the statement is built, so an id that cannot be parsed throws
            // here and the marker keeps its old value.
            conexaoLeitura.ExecuteNonQuery("update param_integrate set valor=" + FormatarId(id) + " where  cache='" + cache + "'", banco);

        }

        /// <summary>
        /// Normalizes id to an invariant-culture number for the SQL text. Integrar builds id with
        /// Convert.ToString, which uses the current culture, so parsing with that same culture
        /// reads it back. Under a comma-decimal culture " 12,5 " becomes "12.5". Group separators
        /// and non-numeric text throw FormatException.
        /// </summary>
        private static string FormatarId(string id)
        {
            decimal valor = decimal.Parse(id, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture);
            return valor.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the stored marker as text, to be spliced into the id comparisons of Integrar and
        /// DeleteRegistrosIntegrados. A NULL valor comes back as 0 through ISNULL, so a fresh
        /// marker makes Integrar start from id &gt; 0.
        /// </summary>
        public string UltTabelaControle(Criticidade crit, string banco)
        {
            Conexao conexaoLeitura = new Conexao();

            string cache = String.Empty;

            if (crit == Criticidade.CRITICA)
                cache = "INT-1";
            else if (crit == Criticidade.MEDIA || crit == Criticidade.NORMAL)
                cache = "INT-2";

            return Convert.ToString(conexaoLeitura.ExecuteScalar("select ISNULL(valor,0) from param_integrate where cache='" + cache + "'", banco), CultureInfo.InvariantCulture);
        }


        public void IntegrarWPedVenda(ConexaoProgress conexaoEms2EspeLeitura, string banco)
        {
            Conexao conexaoLeitura = new Conexao();

            // Limits the read to orders emitted from today on; the date literal is built as
            // month/day/year with no zero padding.
            DataTable dtWPedVenda = conexaoEms2EspeLeitura.ExecuteReading(String.Format(" select [nr-pedido],[nr-pedido-ems], [nr-pedido-palm] from  pub.[w-ped-venda] where [dt-emissao]>='{0}'  WITH (NOLOCK)", DateTime.Now.Month + "/" + DateTime.Now.Day + "/" + DateTime.Now.Year)).Tables[0];

            foreach (DataRow rowWPedVenda in dtWPedVenda.Rows)
            {
                // A NULL order number makes Convert.ToInt32 throw InvalidCastException. That ends
                // the loop, and the exception reaches Integrar's caller.
                int nrPedido = Convert.ToInt32(rowWPedVenda[0]);
                int nrPedidoEms = Convert.ToInt32(rowWPedVenda[1]);
                // Doubling single quotes lets the value sit inside the quoted SQL literal. A NULL
                // becomes an empty string through Convert.ToString.
                string nrPedidoPalm = Convert.ToString(rowWPedVenda[2]).Replace("'", "''");
                
                // Upsert keyed on nrPedido: the day's orders are rewritten on every call, so
                // existing rows pick up later changes to the palm and EMS numbers.
                int validaValorDuplicado = Convert.ToInt32(conexaoLeitura.ExecuteScalar("select count(*) from ldp_w_ped_venda where nrPedido=" + nrPedido, banco));
            
                if (validaValorDuplicado > 0)
                    //Se ja existir o codigo de palm, atualiza
                    conexaoLeitura.ExecuteNonQuery("update ldp_w_ped_venda set nrPedidoPalm='" + nrPedidoPalm.Trim() + "', nrPedidoEms=" + nrPedidoEms + " where  nrPedido=" + nrPedido, banco);
                else //Senão, insere
                    conexaoLeitura.ExecuteNonQuery("insert into ldp_w_ped_venda (nrPedidoPalm, nrPedidoEms, nrPedido) values ('" + nrPedidoPalm.Trim() + "'," + nrPedidoEms + "," + nrPedido + ")", banco);
            }
        }

        /// <summary>
        /// CRITICA reads queue rows with situacao 1, and MEDIA or NORMAL reads those above 1, each
        /// after its own marker; modoTeste caps a batch at 500 or 5000 rows. The marker advances
        /// row by row, in id order. If IntegrarTabelas throws on the fourth of ten rows, the marker
        /// holds the third id and the next call starts again at the fourth.
        /// </summary>
        public void Integrar(string banco, Criticidade crit, ConexaoProgress conexaoEms2EspeLeitura, string email, bool modoDiagnostico, bool modoTeste)
        {
            
            Invoke tabela = new Invoke();
            DataSet registros;

            string sqlSelect = String.Empty;
            String dados = string.Empty;
            String tabela_ = string.Empty;
            String id_ = string.Empty;
            String ultid = "";

            char op = ' ';

            // test is true only for TESTE, and it only suppresses the selected-row count log
            // below, even in diagnostic mode.
            Boolean test = (crit == Criticidade.TESTE);

            if (crit == Criticidade.CRITICA)
            {
                ultid = UltTabelaControle(Criticidade.CRITICA, banco);
                                
                if (!modoTeste)
                    sqlSelect = "select [id],[tabela],[dados],[operacao] from pub.[ld-integrar-sql] WHERE [situacao] = 1 and [id] > " + ultid + " order by [id] WITH (NOLOCK)";
                else
                    //Select TOP 500
                    sqlSelect = "select TOP 500 [id],[tabela],[dados],[operacao] from pub.[ld-integrar-sql] WHERE [situacao] = 1 and [id] > " + ultid + " order by [id] WITH (NOLOCK)";
            }
            else if (crit == Criticidade.MEDIA || crit == Criticidade.NORMAL)
            {
                // NORMAL reads the MEDIA marker, which is the same INT-2 row that
                // UpdateTabelaControle writes for NORMAL.
                ultid = UltTabelaControle(Criticidade.MEDIA, banco);
                if (!modoTeste)
                    sqlSelect = "select [id],[tabela],[dados],[operacao] from pub.[ld-integrar-sql] WHERE [situacao] > 1 and [id] > " + ultid + " order by [id] WITH (NOLOCK)";
                else
                    //Select TOP 5000
                    sqlSelect = "select TOP 5000 [id],[tabela],[dados],[operacao] from pub.[ld-integrar-sql] WHERE [situacao] > 1 and [id] > " + ultid + " order by [id] WITH (NOLOCK)";
            }

            // The batch is read before the order upsert runs, so queue rows added in the meantime
            // wait for the next call.
            registros = conexaoEms2EspeLeitura.ExecuteReading(sqlSelect);

            IntegrarWPedVenda(conexaoEms2EspeLeitura, banco);


            if (modoDiagnostico && !test)
            {
                Log.Instance.Logger(LevelLog.info, "[" + banco + "] Registros selecionados:" +registros.Tables[0].Rows.Count);
            }

            foreach (DataRow row in registros.Tables[0].Rows)
            {
                
                id_ = Convert.ToString(row[0]);
                tabela_ = Convert.ToString(row[1]);
                dados = Convert.ToString(row[2]);
                // operacao must hold exactly one character, or Convert.ToChar throws and the batch
                // stops at this row.
                op = Convert.ToChar(row[3]);

                tabela.IntegrarTabelas(tabela_, dados, op, banco);
                UpdateTabelaControle(crit, id_, banco);
              
            }
        }

        /// <summary>
        /// Deletes queue rows already applied for crit. It uses the same situacao split as
        /// Integrar, so a CRITICA delete never removes rows still waiting under the MEDIA marker.
        /// </summary>
        public void DeleteRegistrosIntegrados(string banco, Criticidade crit, ConexaoProgress conexaoEms2Espe)
        {
            string idMaior = UltTabelaControle(crit, banco);

            try
            {
                if (crit == Criticidade.CRITICA)
                {
                    conexaoEms2Espe.ExecuteWriting(String.Format("delete from pub.[ld-integrar-sql] where [situacao] = 1 and [id] <= {0} ", idMaior));
                }
                else if (crit == Criticidade.MEDIA || crit == Criticidade.NORMAL)
                {
                    conexaoEms2Espe.ExecuteWriting(String.Format("delete from pub.[ld-integrar-sql] where [situacao] > 1 and [id] <= {0} ", idMaior));
                }
            }
            catch (Exception ex)
            {
                // Rethrows with only the message, so a ConexaoException from the write reaches the
                // caller as a plain Exception without its original stack trace.
                throw new Exception(ex.Message);
            }
        }


        /// <summary>
        /// NORMAL is handled like MEDIA in every branch of this class. TESTE matches neither the
        /// CRITICA nor the MEDIA branches, and in Integrar it also silences the row-count log.
        /// </summary>
        public enum Criticidade
        {
            CRITICA = 0,
            MEDIA = 1,
            NORMAL = 2,
            TESTE = 3
        };
    }
}
