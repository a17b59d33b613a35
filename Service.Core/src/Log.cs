using System;
using System.IO;

namespace Service.Core
{
    /// <summary>
    /// Appends log lines. A blank path means logging is off.
    /// </summary>
    public static class Log
    {
        private static readonly object Sync = new object();

        /// <summary>
        /// One call writes one whole line, also from several threads. An I/O failure is ignored.
        /// </summary>
        public static void AddRecord(string path, string text)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            lock (Sync)
            {
                try
                {
                    File.AppendAllText(path, text + Environment.NewLine);
                }
                catch { }
            }
        }
    }
}
