/*
 * Test helpers that drive Service1 through its protected start and stop and its non-public timer
 * handlers by reflection, and that reset the local and ERP databases. xUnit builds a new instance
 * per test, so the Apoio constructor runs before every test: it zeroes param_integrate, empties
 * ldp_w_ped_venda and both ERP tables, and recreates cliente. It also records the current sizes of
 * the day's log file and of the captured SMTP file, so LogNovo and EmailsNovos return only what
 * was written afterwards. Tests run one at a time because they all share these databases and
 * files.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Daldeno.Integrate;
using Daldeno.Util;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Daldeno.Integrate.Tests
{
    /// <summary>
    /// Service1 as the Service Control Manager and its timers drive it.
    /// </summary>
    public class Servico : Service1
    {
        public void Iniciar() { OnStart(new string[0]); }

        public void Parar() { OnStop(); }

        public void Tick(string banco)
        {
            // Each database has its own handler; any name other than cavalo goes to the daldeno
            // one.
            string metodo = banco == "cavalo" ? "minuto1CavaloTimer_Tick" : "minuto1Timer_Tick";
            // The handler receives a null sender and EventArgs.Empty.
            typeof(Service1).GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this, new object[] { null, EventArgs.Empty });
        }

        public void Definir(string campo, int valor)
        {
            // Sets a non-public int field, such as the delete counters that ServicoTestes sets to
            // 59.
            typeof(Service1).GetField(campo, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(this, valor);
        }
    }

    /// <summary>
    /// Each test starts from empty stand-in databases (stubs/iniciar.sh) with a local table cliente.
    /// </summary>
    public abstract class Apoio
    {
        protected static readonly string[] Bancos = { "daldeno", "cavalo" };

        /// <summary>
        /// Taken when the test instance is built, marking where this test's log and mail output
        /// begins.
        /// </summary>
        private readonly long log = Tamanho(ArquivoLog);
        private readonly long emails = Tamanho(ArquivoEmails);

        private static string ArquivoLog => Path.Combine(@"c:\log", DateTime.Now.ToString("yyyy-MM-dd") + ".log");

        private const string ArquivoEmails = "/tmp/daldeno/smtp.log";

        protected Apoio()
        {
            foreach (string banco in Bancos)
            {
                Local(banco, "update param_integrate set valor=0");
                Local(banco, "delete from ldp_w_ped_venda");
                Local(banco, "drop table if exists cliente");
                Local(banco, "create table cliente (codigo int primary key, nome varchar(40), cidade varchar(40))");
                // ERP deletes go through the write connection names chosen in Erp.
                Erp(banco, "delete from pub.\"ld-integrar-sql\"");
                Erp(banco, "delete from pub.\"w-ped-venda\"");
            }
        }

        protected static void Local(string banco, string sql) => new Conexao().ExecuteNonQuery(sql, banco);

        protected static string Valor(string banco, string sql) => Convert.ToString(new Conexao().ExecuteScalar(sql, banco));

        protected static void Erp(string banco, string sql)
        {
            // Writes use the -write connection names; Ids reads through the plain ones.
            ConexaoProgress conexao = new ConexaoProgress(banco == "cavalo" ? "ems2espe-write-cavalo" : "ems2espe-write");
            try { conexao.ExecuteWriting(sql); } finally { conexao.FechaConexao(); }
        }

        protected static string Ids(string banco, int situacao)
        {
            ConexaoProgress conexao = new ConexaoProgress(banco == "cavalo" ? "ems2espe-cavalo" : "ems2espe");
            try
            {
                // Returns the ids comma-joined in ascending order, e.g. "1,5"; an empty queue
                // gives "".
                return String.Join(",", conexao.ExecuteReading("select id from pub.\"ld-integrar-sql\" where situacao = " + situacao + " order by id")
                    .Tables[0].Rows.Cast<System.Data.DataRow>().Select(r => r[0]));
            }
            finally { conexao.FechaConexao(); }
        }

        protected string LogNovo() => Ler(ArquivoLog, log);

        /// <summary>
        /// The mails received since the test began, with their UTF-8 Q-encoded subjects decoded.
        /// </summary>
        protected string EmailsNovos()
        {
            // Each encoded word's bytes are rebuilt, =HH becoming that hex byte, _ a space and any
            // other character its own code, then read as UTF-8, so "Servi=C3=A7o" decodes to
            // "Serviço".
            return Regex.Replace(Ler(ArquivoEmails, emails), @"=\?utf-8\?Q\?(.*?)\?=", m =>
                Encoding.UTF8.GetString(Regex.Matches(m.Groups[1].Value, "=([0-9A-F]{2})|(.)").Cast<Match>()
                    .Select(c => c.Groups[1].Success ? Convert.ToByte(c.Groups[1].Value, 16) : (byte)(c.Value == "_" ? ' ' : c.Value[0])).ToArray()));
        }

        /// <summary>
        /// A missing file counts as size 0, so a file created during the test is read from its
        /// start.
        /// </summary>
        private static long Tamanho(string arquivo) => File.Exists(arquivo) ? new FileInfo(arquivo).Length : 0;

        private static string Ler(string arquivo, long desde)
        {
            // FileShare.ReadWrite lets the file be read while other handles may hold it open.
            using (FileStream fluxo = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fluxo.Seek(desde, SeekOrigin.Begin);
                return new StreamReader(fluxo).ReadToEnd();
            }
        }
    }
}
