/*
 * Runs the integration as a Windows service with two independent pipelines, one for the daldeno
 * database and one for cavalo. OnStart reads settings, starts the timers and creates one read
 * connection per source. Each tick calls IntegrateTabelas.Integrar on that pipeline's connection
 * and, after enough ticks, deletes integrated queue rows through a short-lived write connection.
 * Each pipeline keeps its own counters and uses its timer object as a lock, which keeps its ticks
 * from overlapping and lets OnStop wait for a running tick. Failures are reported by e-mail and
 * log and do not stop the timers.
 */
using System;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Timers;
using System.Threading;
using System.Configuration;

using Daldeno.Util;
using System.Data.Odbc;

namespace Daldeno.Integrate
{
    public partial class Service1 : ServiceBase
    {
        /// <summary>
        /// Read connections held for the service's life and passed to every Integrar call of their
        /// pipeline; OnStop closes them through FechaConexao.
        /// </summary>
        ConexaoProgress conexao_ems2espe_daldeno;
        ConexaoProgress conexao_ems2espe_cavalo;
        
        /// <summary>
        /// Shared by both pipelines. It holds no fields, and every method creates its own Conexao,
        /// so the pipelines share no state through it.
        /// </summary>
        IntegrateTabelas integrateTabelas;

        /// <summary>
        /// The Forms timer is never started; the work is driven only by the two System.Timers
        /// fields.
        /// </summary>
        System.Windows.Forms.Timer minuto1Timer;

        /// <summary>
        /// One timer per ERP database (daldeno and cavalo), both firing every 60 s on thread-pool
        /// threads.
        /// </summary>
        System.Timers.Timer timerMinuto = new System.Timers.Timer();
        System.Timers.Timer timerMinutoCm = new System.Timers.Timer();

        /// <summary>
        /// Set only in OnStart from the diagnostico setting; it turns on the start and finish log
        /// lines around each step.
        /// </summary>
        bool modoDiagnostico = false;
        
        /// <summary>
        /// Each counts from 1 to 3 and is reset inside the MEDIA branch; it is touched only under
        /// its pipeline's timer lock.
        /// </summary>
        int contador3Minutos = 0;
        int contador3MinutosCavalo = 0;

        /// <summary>
        /// Counts ticks since the last delete run; it is reset only after both deletes of that run
        /// finish.
        /// </summary>
        int contadorDelete = 0;
        int contadorDeleteCavalo = 0;


        public Service1()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            Log.Instance.Logger(LevelLog.info, "Serviço Iniciado.");
            Email.enviaEmailsSistema(ConfigurationManager.AppSettings["email"], "Serviço de Integração Iniciado", "O serviço de integração foi iniciado, mais informações no arquivo de log (App/C:/log).", "");

            // The handlers use integrateTabelas and the connections created below. The first
            // Elapsed arrives one interval after Start, and each handler then runs on a pool
            // thread.
            timerMinuto.Interval = 60000;
            timerMinuto.Start();
            timerMinuto.Elapsed += new ElapsedEventHandler(minuto1Timer_Tick);

            timerMinutoCm.Interval = 60000;
            timerMinutoCm.Start();
            timerMinutoCm.Elapsed += new ElapsedEventHandler(minuto1CavaloTimer_Tick); 

            
            
            // Only the exact lower-case text true enables diagnostics. If the key is missing,
            // AppSettings returns null and Equals throws, which fails the service start.
            if (ConfigurationManager.AppSettings["diagnostico"].Equals("true"))
            {
                this.modoDiagnostico = true;
                Log.Instance.Logger(LevelLog.info, "Modo de diagnóstico habilitado.");
            }

            //Configura contadores
            this.contador3Minutos = 0;
            // A restart of the same instance begins a fresh cycle: the first MEDIA run comes on
            // the third tick and the first delete on the sixtieth.
            this.contador3MinutosCavalo = 0;
            this.contadorDelete = 0;
            this.contadorDeleteCavalo = 0;

            Log.Instance.Logger(LevelLog.info, "Email configurado: " + ConfigurationManager.AppSettings["email"]);
            Log.Instance.Logger(LevelLog.info, "Inicializando conexões com BD Progress.");

            integrateTabelas = new IntegrateTabelas();

            // Each pipeline gets its own read connection. Deletes use ems2espe-write and
            // ems2espe-write-cavalo instead, created per run.
            conexao_ems2espe_daldeno = new ConexaoProgress("ems2espe");
            conexao_ems2espe_cavalo   = new ConexaoProgress("ems2espe-cavalo");

            Log.Instance.Logger(LevelLog.info, "Conexões com o BD Progress ok.");
                        
        }

        protected override void OnStop()
        {
            // Stop prevents further Elapsed events from being raised, but a handler already
            // running keeps going.
            timerMinuto.Stop();
            timerMinutoCm.Stop();
            // Waits for a tick that is still running before closing its connection.
            lock (timerMinuto) conexao_ems2espe_daldeno.FechaConexao();
            lock (timerMinutoCm) conexao_ems2espe_cavalo.FechaConexao();

            Log.Instance.Logger(LevelLog.info, "Serviço Parado.");
            Email.enviaEmailsSistema(ConfigurationManager.AppSettings["email"], "Serviço de Integração Parado", "O serviço de integração foi parado, mais informações no arquivo de log (App/C:/log).", "");
        }

        /// <summary>
        /// Handles the daldeno database. On tick 3, 6, … only MEDIA runs, so CRITICA rows wait for
        /// the next tick. Any exception sends an alert e-mail and is logged, and the next tick
        /// carries on from the stored id.
        /// </summary>
        private void minuto1Timer_Tick(object sender, EventArgs e)
        {
            // A tick that comes while the previous one still runs is skipped.
            if (!Monitor.TryEnter(timerMinuto))
                return;
            // Monitor.Exit in finally is reached only after TryEnter succeeded, because the early
            // return sits outside this try.
            try
            {
                // Both counters move before any work, so a tick whose work throws still counts
                // toward the next delete.
                contador3Minutos++;
                //Incrementa contador de delete
                contadorDelete++;


                // Exactly one Integrar call runs per tick. A long MEDIA batch therefore delays the
                // next CRITICA run by whole ticks, and the TryEnter check skips those ticks rather
                // than queuing them.
                if (contador3Minutos == 3)
                {
                    if (modoDiagnostico)
                    {
                        Log.Instance.Logger(LevelLog.info, "[daldeno] Tick3minutos iniciado.");
                    }

                    //Chama auxiliar a cada 3 minutos
                    integrateTabelas.Integrar("daldeno", IntegrateTabelas.Criticidade.MEDIA, conexao_ems2espe_daldeno, ConfigurationManager.AppSettings["email"], modoDiagnostico, false);

                    if (modoDiagnostico)
                    {
                        Log.Instance.Logger(LevelLog.info, "[daldeno] Tick3minutos finalizado.");
                    }

                    contador3Minutos = 0;
                }
                else
                {
                    if (modoDiagnostico)
                    {
                        Log.Instance.Logger(LevelLog.info, "[daldeno] Tick1minuto iniciado.");
                    }

                    //Chama auxiliar a cada 1 minuto
                    integrateTabelas.Integrar("daldeno", IntegrateTabelas.Criticidade.CRITICA, conexao_ems2espe_daldeno, ConfigurationManager.AppSettings["email"], modoDiagnostico, false);

                    if (modoDiagnostico)
                    {
                        Log.Instance.Logger(LevelLog.info, "[daldeno] Tick1minuto finalizado.");
                    }
                }

                // Runs about hourly (60 ticks), or on the next tick when that one fails. The write
                // connection is opened only here and always closed in finally, even when a delete
                // throws.
                if (contadorDelete >= 60)
                {
                    if (modoDiagnostico)
                    {
                        Log.Instance.Logger(LevelLog.info, "[daldeno] TickDelete iniciado.");
                    }

                    ConexaoProgress conexao_ems2espe_write_daldeno = new ConexaoProgress("ems2espe-write");
                    try
                    {
                        // CRITICA rows are deleted before MEDIA rows. If the first delete throws,
                        // the second is skipped and contadorDelete is not reset, so both are tried
                        // again on the next tick.
                        integrateTabelas.DeleteRegistrosIntegrados("daldeno", IntegrateTabelas.Criticidade.CRITICA, conexao_ems2espe_write_daldeno);
                        integrateTabelas.DeleteRegistrosIntegrados("daldeno", IntegrateTabelas.Criticidade.MEDIA, conexao_ems2espe_write_daldeno);
                    }
                    finally
                    {
                        conexao_ems2espe_write_daldeno.FechaConexao();
                    }

                    if (modoDiagnostico)
                    {
                        Log.Instance.Logger(LevelLog.info, "[daldeno] TickDelete finalizado.");
                    }

                    contadorDelete = 0;
                }
            }
            catch (ConexaoException ex)
            {
                // Both catch clauses send the same e-mail and log the message at info level, so a
                // connection failure and any other error look alike in the log.
                Email.enviaEmailsSistema(ConfigurationManager.AppSettings["email"], "Erro no serviço de integração de dados", "Houve alguma exceção no serviço de integração. Verificar arquivo de log (App/C:/log).", "");
                Log.Instance.Logger(LevelLog.info, "[daldeno] Erro: " + ex.Message);
            }
            catch (Exception ex)
            {
                Email.enviaEmailsSistema(ConfigurationManager.AppSettings["email"], "Erro no serviço de integração de dados", "Houve alguma exceção no serviço de integração. Verificar arquivo de log (App/C:/log).", "");
                Log.Instance.Logger(LevelLog.info, "[daldeno] Erro: " + ex.Message);
            }
            finally
            {
                // Releases the lock taken by TryEnter, letting the next tick or OnStop proceed.
                Monitor.Exit(timerMinuto);
            }
        }

        /// <summary>
        /// Same cycle as minuto1Timer_Tick, but for the cavalo database, with its own counters,
        /// lock and write connection; a running daldeno tick does not hold this pipeline's lock.
        /// </summary>
        private void minuto1CavaloTimer_Tick(object sender, EventArgs e)
        {
            // Locks on timerMinutoCm, the object OnStop waits on before closing the cavalo read
            // connection.
            if (!Monitor.TryEnter(timerMinutoCm))
                return;
            try
            {
                // Touched only while this handler holds timerMinutoCm, so these counts stay
                // separate from the daldeno ones.
                contador3MinutosCavalo++;
                //Incrementa contador de delete
                contadorDeleteCavalo++;

                // Counts 1 and 2 run CRITICA, and count 3 runs MEDIA and resets, as for daldeno.
                if (contador3MinutosCavalo == 3)
                {
                    if (modoDiagnostico)
                    {
                        Log.Instance.Logger(LevelLog.info, "[cavalo] Tick3minutos iniciado.");
                    }

                    //Chama auxiliar a cada 3 minutos
                    integrateTabelas.Integrar("cavalo", IntegrateTabelas.Criticidade.MEDIA, conexao_ems2espe_cavalo, ConfigurationManager.AppSettings["email"], modoDiagnostico, false);

                    if (modoDiagnostico)
                    {
                        Log.Instance.Logger(LevelLog.info, "[cavalo] Tick3minutos finalizado.");
                    }

                    contador3MinutosCavalo = 0;
                }
                else
                {
                    if (modoDiagnostico)
                    {
                        Log.Instance.Logger(LevelLog.info, "[cavalo] Tick1minuto iniciado.");
                    }
                    //Chama auxiliar a cada 1 minuto
                    integrateTabelas.Integrar("cavalo", IntegrateTabelas.Criticidade.CRITICA, conexao_ems2espe_cavalo, ConfigurationManager.AppSettings["email"], modoDiagnostico, false);

                    if (modoDiagnostico)
                    {
                        Log.Instance.Logger(LevelLog.info, "[cavalo] Tick1minuto finalizado.");
                    }
                }

                // Runs about hourly, or on the following tick when a delete throws, since the
                // counter is reset only after both deletes.
                if (contadorDeleteCavalo >= 60)
                {
                    if (modoDiagnostico)
                    {
                        Log.Instance.Logger(LevelLog.info, "[cavalo] TickDelete iniciado.");
                    }
                    //Delete registros
                    ConexaoProgress conexao_ems2espe_write_cavalo = new ConexaoProgress("ems2espe-write-cavalo");
                    // The write connection is closed even when a delete throws, before the
                    // exception reaches the catch clauses below.
                    try
                    {
                        integrateTabelas.DeleteRegistrosIntegrados("cavalo", IntegrateTabelas.Criticidade.CRITICA, conexao_ems2espe_write_cavalo);
                        integrateTabelas.DeleteRegistrosIntegrados("cavalo", IntegrateTabelas.Criticidade.MEDIA, conexao_ems2espe_write_cavalo);
                    }
                    finally
                    {
                        conexao_ems2espe_write_cavalo.FechaConexao();
                    }

                    if (modoDiagnostico)
                    {
                        Log.Instance.Logger(LevelLog.info, "[cavalo] TickDelete finalizado.");
                    }

                    contadorDeleteCavalo = 0;
                }
            }
            catch (ConexaoException ex)
            {
                // Errors carry the [cavalo] prefix in the log, while the e-mail text is the same
                // for both pipelines.
                Email.enviaEmailsSistema(ConfigurationManager.AppSettings["email"], "Erro no serviço de integração de dados", "Houve alguma exceção no serviço de integração. Verificar arquivo de log (App/C:/log).", "");
                Log.Instance.Logger(LevelLog.info, "[cavalo] Erro: " + ex.Message);
            }
            catch (Exception ex)
            {
                Email.enviaEmailsSistema(ConfigurationManager.AppSettings["email"], "Erro no serviço de integração de dados", "Houve alguma exceção no serviço de integração. Verificar arquivo de log (App/C:/log).", "");
                Log.Instance.Logger(LevelLog.info, "[cavalo] Erro: " + ex.Message);
            }
            finally
            {
                // Frees timerMinutoCm for the next cavalo tick or for OnStop.
                Monitor.Exit(timerMinutoCm);
            }
        }

    }
}
