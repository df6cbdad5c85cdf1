using System;
using System.IO;

namespace Daldeno.Util
{
    public enum LevelLog
    {
        info
    };

    /// <summary>
    /// Appends dated lines to one file a day in c:\log; both timers log through it at once.
    /// </summary>
    public sealed class Log
    {
        public static readonly Log Instance = new Log();

        private const string Pasta = @"c:\log";

        private readonly object trava = new object();

        public void Logger(LevelLog nivel, string mensagem)
        {
            lock (trava)
            {
                DateTime agora = DateTime.Now;
                Directory.CreateDirectory(Pasta);
                File.AppendAllText(Path.Combine(Pasta, agora.ToString("yyyy-MM-dd") + ".log"), agora.ToString("dd/MM/yyyy HH:mm:ss") + " [" + nivel + "] " + mensagem + Environment.NewLine);
            }
        }
    }
}
