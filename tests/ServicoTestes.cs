/*
 * Service-level tests run through Servico: start and stop must each log and send a mail, a tick
 * copies the ERP's w-ped-venda orders dated today into ldp_w_ped_venda and a later tick brings
 * their changes, and a tick whose delete counter was set to 59 removes already integrated rows
 * from the ERP queue. Each test stops the service in finally, so it is stopped even when an
 * assertion fails.
 */
using Xunit;

namespace Daldeno.Integrate.Tests
{
    public class ServicoTestes : Apoio
    {
        [Fact]
        public void IniciaEParaLogandoEMandandoEmail()
        {
            Servico servico = new Servico();
            servico.Iniciar();
            servico.Parar();

            string log = LogNovo();
            Assert.Contains("Serviço Iniciado.", log);
            // Starting opens the ERP connections and logs that they work.
            Assert.Contains("Conexões com o BD Progress ok.", log);
            Assert.Contains("Serviço Parado.", log);
            string emails = EmailsNovos();
            Assert.Contains("Subject: Serviço de Integração Iniciado", emails);
            Assert.Contains("Subject: Serviço de Integração Parado", emails);
        }

        [Fact]
        public void CopiaEAtualizaOsPedidosDeHoje()
        {
            Servico servico = new Servico();
            servico.Iniciar();
            try
            {
                foreach (string banco in Bancos)
                {
                    // 'P''10' is an escaped quote, storing P'10; order 9 is dated yesterday and
                    // must not be copied.
                    Erp(banco, "insert into pub.\"w-ped-venda\" values (10, 500, 'P''10', current_date), (9, 400, 'P9', current_date - 1)");
                    servico.Tick(banco);
                    // The stored quote shows the copy keeps the value intact through the SQL it
                    // writes.
                    Assert.Equal("P'10", Valor(banco, "select nrPedidoPalm from ldp_w_ped_venda where nrPedido = 10 and nrPedidoEms = 500"));
                    Assert.Equal("0", Valor(banco, "select count(*) from ldp_w_ped_venda where nrPedido = 9"));

                    // Both the palm and ems numbers of order 10 change, and the next tick must
                    // show the copy with the new values under nrPedidoEms 501.
                    Erp(banco, "update pub.\"w-ped-venda\" set \"nr-pedido-palm\" = 'P10B', \"nr-pedido-ems\" = 501 where \"nr-pedido\" = 10");
                    servico.Tick(banco);
                    Assert.Equal("P10B", Valor(banco, "select nrPedidoPalm from ldp_w_ped_venda where nrPedido = 10 and nrPedidoEms = 501"));
                }
            }
            finally { servico.Parar(); }
        }

        /// <summary>
        /// The 60th tick deletes the rows at or below INT-1 (situacao 1) and INT-2 (situacao 2); when it
        /// fails, the next tick does.
        /// </summary>
        [Fact]
        public void LimpezaDeHoraEmHoraApagaSoOsJaIntegradosDeCadaFila()
        {
            Servico servico = new Servico();
            servico.Iniciar();
            try
            {
                // Counters at 59 make the next tick of each database do the cleanup.
                servico.Definir("contadorDelete", 59);
                servico.Definir("contadorDeleteCavalo", 59);
                foreach (string banco in Bancos)
                {
                    // With INT-1 at 5 and INT-2 at 3, rows 1 and 5 of queue 1 and row 2 of queue 2
                    // go, while row 4, above 3, stays.
                    Local(banco, "update param_integrate set valor = 5 where cache = 'INT-1'");
                    Local(banco, "update param_integrate set valor = 3 where cache = 'INT-2'");
                    Erp(banco, "insert into pub.\"ld-integrar-sql\" values (1, 'cliente', 'codigo=1', 'E', 1), (5, 'cliente', 'codigo=5', 'E', 1), (2, 'cliente', 'codigo=2', 'E', 2), (4, 'cliente', 'codigo=4', 'E', 2)");
                    servico.Tick(banco);
                    Assert.Equal("", Ids(banco, 1));
                    Assert.Equal("4", Ids(banco, 2));
                }

                // A failed 60th tick (row 6's table is missing) leaves the cleanup to the next tick.
                servico.Definir("contadorDelete", 59);
                // Row 6 names a missing table, so the tick that reaches it fails.
                Erp("daldeno", "insert into pub.\"ld-integrar-sql\" values (6, 'fornecedor', 'codigo=6', 'E', 1)");
                // Row 4 can only be deleted once INT-2 reaches 4, so over these two ticks it must
                // be applied and the deferred cleanup run.
                servico.Tick("daldeno");
                servico.Tick("daldeno");
                Assert.Equal("", Ids("daldeno", 2));
            }
            finally { servico.Parar(); }
        }
    }
}
