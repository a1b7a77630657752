/*
 * Writes log lines to a LogWriter_Object kept in a static field, so every LogWriter instance
 * writes to whichever target was created last. The constructor builds the folder path under the
 * roaming application data folder, creates the target with a separator line, and logs the start.
 * If that fails, a message box is shown instead. Each Write method adds a kind prefix (FAIL, INFO
 * or SQLQ) and the caller's method name, and passes the line to WriteLine. WriteLine does nothing
 * while no target exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace SAP_Datev_AdddOn
{
    internal class LogWriter
    {

        private static LogWriter_Object _Log = null;

        private string LogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SAP");

        internal LogWriter(string CompanyDB, string ModuleName)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(CompanyDB))
                {
                    // With ModuleName "M" and CompanyDB "C", this gives
                    // ApplicationData\SAP\M\C\Log; a blank CompanyDB uses "DBnotSet" in place of
                    // C.
                    LogPath = Path.Combine(LogPath, ModuleName, CompanyDB, "Log");
                }
                else
                {
                    LogPath = Path.Combine(LogPath, ModuleName, "DBnotSet", "Log");
                }
                CreateLogWriter(LogPath);
                Write("Programmstart wird initialisiert", this.GetType().Name);
            }
            catch (Exception ex)
            {
                // After a failure, _Log can stay null, and all later writes are then dropped
                // without an error.
                MessageBox.Show(string.Format("Für das SAP B1 AddOn \"{0}\" konnte der Logwriter nicht initialisiert werden.\nMsg: {1}", ModuleName, ex), "DATEV AddOn", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        internal void CreateLogWriter(string strPath, string strFileName = "")
        {
            // Replaces the shared static target for all instances, then writes a separator to the
            // new target.
            _Log = new LogWriter_Object(strPath, strFileName);
            WriteSeparator();
        }

        internal void StopLog()
        {
            if (_Log != null)
            {
                _Log.Stop();
            }
        }

        internal virtual void WriteError(Exception ex, string BaseName, int Frame = 2)
        {
            // With the default Frame of 2, the name is the method that called WriteError; GetData
            // passes 3 so that the name skips its ProgramError.
            string strFunctionName = GetCurrentFunctionName(Frame);

            WriteLine(string.Format("FAIL in {0} - {1}, Msg: {2}", BaseName, strFunctionName, ex.ToString()));
        }

        internal virtual void WriteError(string Msg, string BaseName, int Frame = 2)
        {
            string strFunctionName = GetCurrentFunctionName(Frame);

            WriteLine(string.Format("FAIL in {0} - {1}, Msg: {2}", BaseName, strFunctionName, Msg));
        }

        internal virtual void FormatError(string Typ, string Msg)
        {
            WriteLine(string.Format("INFO - Formatfehler in {0} - {1}", Typ, Msg));
        }

        internal virtual void Write(string Message, string BaseName)
        {
            string strFunctionName = GetCurrentFunctionName(2);

            WriteLine(string.Format("INFO in {0} - {1}, Msg: {2}", BaseName, strFunctionName, Message));
        }

        internal virtual void WriteQuery(string Message, string BaseName)
        {
            string strFunctionName = GetCurrentFunctionName(2);

            WriteLine(string.Format("SQLQ in {0} - {1}, Query: {2}", BaseName, strFunctionName, Message));
        }

        internal virtual void WriteSeparator(char Sign = '-', int Lenght = 160)
        {
            if (_Log != null)
            {
                _Log.WriteSeparator(Sign, Lenght, false);
            }
        }

        private void WriteLine(string Message)
        {
            if (_Log != null)
            {
                _Log.WriteLine(Message, true, 2);
            }
        }

        /// <summary>
        /// Gibt den aktuellen Funktionsnamen im Stack wieder.
        /// </summary>
        /// <param name="frame">2 = Von der Funktion in der man sich befindet. 3 ist einen Schritt weiter.</param>
        /// <returns></returns>
        internal string GetCurrentFunctionName(int frame)
        {
            // Frame 0 is this method and frame 1 is the Write method, so frame 2 is that method's
            // caller.
            StackTrace stackTrace = new StackTrace();
            StackFrame stackFrame = stackTrace.GetFrame(frame);
            MethodBase methodBase = stackFrame.GetMethod();

            return methodBase.Name;
        }

    }
}
