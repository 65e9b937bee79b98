using System;
using System.IO;
using System.Reflection;

namespace PlmWorkflow_Migration_LN
{
    /// <summary>
    /// The detailed migration log, made when GenerateLog is YES. Each message is appended as a
    /// timestamped entry to MigrationLog.txt next to the executable. Like Program.WriteToLog, an
    /// I/O failure is swallowed so that logging can never stop the migration.
    /// </summary>
    class LogWriter
    {
        private readonly string logPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "MigrationLog.txt");

        public LogWriter(string logMessage)
        {
            LogWrite(logMessage);
        }

        public void LogWrite(string logMessage)
        {
            try
            {
                using (StreamWriter w = File.AppendText(logPath))
                {
                    w.Write("\r\nLog Entry : ");
                    w.WriteLine("{0} {1}", DateTime.Now.ToLongTimeString(),
                        DateTime.Now.ToLongDateString());
                    w.WriteLine("  :{0}", logMessage);
                    w.WriteLine("-------------------------------");
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
