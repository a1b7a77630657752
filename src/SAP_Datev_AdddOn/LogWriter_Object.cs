using System;
using System.IO;
using System.Text;

namespace SAP_Datev_AdddOn
{
    /// <summary>
    /// The log file behind LogWriter: one file per day in the log folder (or the given file
    /// name). Writes are serialized, since the export writes from several tasks.
    /// </summary>
    internal class LogWriter_Object
    {
        private static readonly object _Lock = new object();
        private readonly string _FilePath;
        private bool _Stopped = false;

        internal LogWriter_Object(string strPath, string strFileName = "")
        {
            Directory.CreateDirectory(strPath);
            if (string.IsNullOrWhiteSpace(strFileName))
            {
                strFileName = string.Format("Log_{0:yyyyMMdd}.txt", DateTime.Now);
            }
            _FilePath = Path.Combine(strPath, strFileName);
        }

        internal void Stop()
        {
            _Stopped = true;
        }

        internal void WriteSeparator(char Sign, int Lenght, bool WithTime)
        {
            WriteLine(new string(Sign, Lenght), WithTime, 0);
        }

        /// <summary>
        /// Writes one line, with the time in front when WithTime, indented by Indent blanks.
        /// </summary>
        internal void WriteLine(string Message, bool WithTime, int Indent)
        {
            if (_Stopped)
            {
                return;
            }
            string strLine = (WithTime ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") : string.Empty) + new string(' ', Indent) + Message + Environment.NewLine;
            lock (_Lock)
            {
                File.AppendAllText(_FilePath, strLine, Encoding.UTF8);
            }
        }
    }
}
