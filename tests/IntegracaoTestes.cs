/*
 * Integration tests for ERP queue rows reaching the local cliente table: the last value of each
 * ld-integrar-sql row picks its queue, and the id of the last applied row is kept in
 * param_integrate under INT-1 or INT-2. They cover a direct Integrar call per criticality, the
 * queue order of successive ticks, a tick skipped while the previous one is blocked on
 * param_integrate, a failing row that stops its tick, and Invoke's statements for each operation.
 */
using System;
using System.Configuration;
using System.Data.Odbc;
using System.Threading;
using System.Threading.Tasks;
using Daldeno.Table;
using Daldeno.Util;
using Xunit;

namespace Daldeno.Integrate.Tests
{
    public class IntegracaoTestes : Apoio
    {
        /// <summary>
        /// Flattens cliente into codigo:nome:cidade entries ordered by codigo, e.g.
        /// "1:Ana:Itajaí,2:Bia:Gaspar"; an empty table makes string_agg return null, which
        /// ExecuteScalar gives as DBNull and Convert.ToString turns into "".
        /// </summary>
        private static string Clientes(string banco) => Valor(banco, "select string_agg(codigo || ':' || nome || ':' || cidade, ',' order by codigo) from cliente");

        /// <summary>
        /// Reads the last integrated id stored for a queue; cache is INT-1 or INT-2.
        /// </summary>
        private static string Id(string banco, string cache) => Valor(banco, "select valor from param_integrate where cache = '" + cache + "'");

        [Fact]
        public void IntegrarAplicaCadaFilaEGuardaSeuId()
        {
            // Rows 1 and 3 are in queue 1 and row 2 in queue 2; row 3 updates the client that row
            // 1 inserts.
            Erp("daldeno", "insert into pub.\"ld-integrar-sql\" values (1, 'cliente', 'codigo=1;nome=Ana;cidade=Blumenau', 'I', 1), (2, 'cliente', 'codigo=2;nome=Bia;cidade=Gaspar', 'I', 2), (3, 'cliente', 'codigo=1;nome=Ana;cidade=Itajaí', 'A', 1)");
            ConexaoProgress conexao = new ConexaoProgress("ems2espe");
            IntegrateTabelas integrateTabelas = new IntegrateTabelas();

            // The CRITICA pass takes only the two queue-1 rows in id order, so row 3's update
            // lands on client 1 and INT-1 becomes 3 while INT-2 stays 0.
            integrateTabelas.Integrar("daldeno", IntegrateTabelas.Criticidade.CRITICA, conexao, "", true, false);
            Assert.Equal("1:Ana:Itajaí", Clientes("daldeno"));
            Assert.Equal("3", Id("daldeno", "INT-1"));
            Assert.Equal("0", Id("daldeno", "INT-2"));
            Assert.Contains("[daldeno] Registros selecionados:2", LogNovo());

            // The MEDIA pass applies row 2 alone and leaves INT-1 at 3.
            integrateTabelas.Integrar("daldeno", IntegrateTabelas.Criticidade.MEDIA, conexao, "", false, false);
            Assert.Equal("1:Ana:Itajaí,2:Bia:Gaspar", Clientes("daldeno"));
            Assert.Equal("3", Id("daldeno", "INT-1"));
            Assert.Equal("2", Id("daldeno", "INT-2"));
            conexao.FechaConexao();
        }

        [Fact]
        public void TicksSeguemCriticaCriticaMedia()
        {
            Servico servico = new Servico();
            servico.Iniciar();
            try
            {
                foreach (string banco in Bancos)
                {
                    // One row per queue for each database.
                    Erp(banco, "insert into pub.\"ld-integrar-sql\" values (1, 'cliente', 'codigo=1;nome=A;cidade=X', 'I', 1), (2, 'cliente', 'codigo=2;nome=B;cidade=Y', 'I', 2)");
                    // The first two ticks both serve queue 1: the first applies row 1 and the
                    // second finds nothing new there, so client 2 is still absent.
                    servico.Tick(banco);
                    servico.Tick(banco);
                    Assert.Equal("1:A:X", Clientes(banco));

                    Erp(banco, "insert into pub.\"ld-integrar-sql\" values (3, 'cliente', 'codigo=3;nome=C;cidade=Z', 'I', 1)");
                    // The third tick serves queue 2, so client 2 appears while row 3, though in
                    // queue 1, waits and client 3 stays absent.
                    servico.Tick(banco);
                    Assert.Equal("1:A:X,2:B:Y", Clientes(banco));
                }
            }
            finally { servico.Parar(); }
        }

        /// <summary>
        /// A tick that comes while the previous one still runs (held here by a lock on
        /// param_integrate) is skipped, so no row is applied twice.
        /// </summary>
        [Fact]
        public void TickQueChegaComOAnteriorRodandoEPulado()
        {
            Erp("daldeno", "insert into pub.\"ld-integrar-sql\" values (1, 'cliente', 'codigo=1;nome=A;cidade=X', 'I', 1)");
            Servico servico = new Servico();
            servico.Iniciar();
            try
            {
                Task primeiro, segundo;
                // A separate transaction takes an exclusive lock on param_integrate, so the first
                // tick blocks when it reaches that table.
                using (OdbcConnection trava = new OdbcConnection(ConfigurationManager.ConnectionStrings["daldeno"].ConnectionString))
                {
                    trava.Open();
                    OdbcTransaction transacao = trava.BeginTransaction();
                    new OdbcCommand("lock table param_integrate", trava, transacao).ExecuteNonQuery();
                    primeiro = Task.Run(() => servico.Tick("daldeno"));
                    // Waits up to 10 s until one lock request is waiting, meaning the first tick
                    // is blocked, before starting the second.
                    Assert.True(SpinWait.SpinUntil(() => Esperando() == 1, 10000));
                    segundo = Task.Run(() => servico.Tick("daldeno"));
                    // The second tick either returns at once, being skipped, or blocks as well,
                    // giving two waiting requests; the test goes on after either or the timeout
                    // and the assertions decide.
                    SpinWait.SpinUntil(() => segundo.IsCompleted || Esperando() == 2, 10000);
                    // Rolling back releases the lock so a blocked tick can finish.
                    transacao.Rollback();
                }
                Task.WaitAll(primeiro, segundo);
                // A second insert of codigo 1 would break the primary key and log an error, which
                // the next assertion rules out.
                Assert.Equal("1:A:X", Clientes("daldeno"));
                Assert.DoesNotContain("Erro", LogNovo());
            }
            finally { servico.Parar(); }
        }

        /// <summary>
        /// Counts waiting lock requests across the whole server, not just those of the service.
        /// </summary>
        private static int Esperando() => int.Parse(Valor("daldeno", "select count(*) from pg_locks where not granted"));

        /// <summary>
        /// A row that fails stops its tick: the rows before it stay applied, the error is mailed
        /// and logged, and the next tick tries it again.
        /// </summary>
        [Fact]
        public void ErroNumRegistroAvisaEOProximoTickTentaDeNovo()
        {
            Servico servico = new Servico();
            servico.Iniciar();
            try
            {
                // daldeno row 2 has an unknown op and cavalo row 2 names a missing table; both sit
                // after a good row 1.
                Erp("daldeno", "insert into pub.\"ld-integrar-sql\" values (1, 'cliente', 'codigo=1;nome=A;cidade=X', 'I', 1), (2, 'cliente', 'codigo=2', 'X', 1), (3, 'cliente', 'codigo=3;nome=C;cidade=Z', 'I', 1)");
                Erp("cavalo", "insert into pub.\"ld-integrar-sql\" values (1, 'cliente', 'codigo=1;nome=A;cidade=X', 'I', 1), (2, 'fornecedor', 'codigo=2', 'I', 1)");
                foreach (string banco in Bancos)
                {
                    servico.Tick(banco);
                    servico.Tick(banco);
                    // After two ticks, both serving queue 1, only row 1 is applied and INT-1 stays
                    // 1: each tick stopped on row 2, so daldeno's row 3 never ran.
                    Assert.Equal("1:A:X", Clientes(banco));
                    Assert.Equal("1", Id(banco, "INT-1"));
                }

                string log = LogNovo();
                // Two ticks per database each failed once on row 2, so each error appears twice.
                Assert.Equal(2, log.Split(new[] { "[daldeno] Erro: Operação desconhecida 'X'" }, StringSplitOptions.None).Length - 1);
                Assert.Equal(2, log.Split(new[] { "[cavalo] Erro: ERROR [42P01] ERROR: relation \"fornecedor\" does not exist" }, StringSplitOptions.None).Length - 1);
                // Split gives one more piece than there are matches, so 5 means four error mails,
                // one per failed tick over both databases.
                Assert.Equal(5, EmailsNovos().Split(new[] { "Subject: Erro no serviço de integração de dados" }, StringSplitOptions.None).Length);
            }
            finally { servico.Parar(); }
        }

        [Fact]
        public void InvokeInsereAtualizaEApagaPelaChave()
        {
            Invoke invoke = new Invoke();

            // The apostrophe and the second '=' check that values are bound as parameters and
            // split only at the first '='.
            invoke.IntegrarTabelas("cliente", "codigo=1;nome=O'Hara;cidade=a=b", 'I', "daldeno");
            invoke.IntegrarTabelas("cliente", "codigo=2;nome=Bia;cidade=Gaspar", 'I', "daldeno");
            Assert.Equal("1:O'Hara:a=b,2:Bia:Gaspar", Clientes("daldeno"));

            // 'A' updates nome and cidade where codigo is 1.
            invoke.IntegrarTabelas("cliente", "codigo=1;nome=Ana;cidade=Itajaí", 'A', "daldeno");
            Assert.Equal("1:Ana:Itajaí,2:Bia:Gaspar", Clientes("daldeno"));

            // 'E' deletes by the first field alone; the other values are dropped.
            invoke.IntegrarTabelas("cliente", "codigo=2;nome=Bia;cidade=Gaspar", 'E', "daldeno");
            Assert.Equal("1:Ana:Itajaí", Clientes("daldeno"));

            // Any op other than I, A or E throws, naming the op in the message.
            Exception erro = Assert.ThrowsAny<Exception>(() => invoke.IntegrarTabelas("cliente", "codigo=1", 'Z', "daldeno"));
            Assert.Contains("'Z'", erro.Message);
        }
    }
}
