// Stands in for the maker's common library (appupdatercommon), which no registry serves:
// a logger that writes one line a message to <folder><name>.log.
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace appupdatercommon.helpers
{
    /// <summary>
    /// A message is written when its level is at most the logger's level.
    /// </summary>
    public enum ErrorLevel
    {
        Error = 25,
        Info = 75
    }

    public class Logger : IDisposable
    {
        private readonly object writeLock = new object();
        private readonly ErrorLevel level;
        private StreamWriter writer;

        public Logger(string name, string folder, ErrorLevel level, bool append)
        {
            this.level = level;
            Directory.CreateDirectory(folder);
            var stream = new FileStream(Path.Combine(folder, name + ".log"), append ? FileMode.Append : FileMode.Create,
                                        FileAccess.Write, FileShare.ReadWrite);
            writer = new StreamWriter(stream) { AutoFlush = true };
        }

        public void Info(string message)
        {
            Write(ErrorLevel.Info, message);
        }

        public void Error(string message)
        {
            Write(ErrorLevel.Error, message);
        }

        private void Write(ErrorLevel messageLevel, string message)
        {
            if (messageLevel > level)
            {
                return;
            }
            Thread thread = Thread.CurrentThread;
            lock (writeLock)
            {
                // Lines that come after Dispose, from threads still running, are dropped.
                if (writer != null)
                {
                    writer.WriteLine("{0} [{1}] {2}: {3}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                                     thread.Name ?? thread.ManagedThreadId.ToString(CultureInfo.InvariantCulture), messageLevel, message);
                }
            }
        }

        public void Dispose()
        {
            lock (writeLock)
            {
                if (writer != null)
                {
                    writer.Dispose();
                    writer = null;
                }
            }
        }
    }
}
