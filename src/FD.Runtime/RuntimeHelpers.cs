/*
 * These are shared run-time helpers: one logger over a trace source, a formatter for exception
 * chains, optional diagnostic dumps of intermediate data, and file-name sanitising. Each
 * diagnostic file name combines a per-process timestamp, a thread-safe counter and the caller's
 * step and name. That name then goes through PackageHelper.GetValidFileName, which
 * FlowInstanceHelper also uses for tree file names.
 */
namespace FD.Runtime
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Gives the run-time's logger: the trace source "FD.Runtime" (switched and routed by the
    /// application's configuration)
    /// </summary>
    public static class LoggerHelper
    {
        /// <summary>
        /// There is one instance per process, so every caller writes through the same source and
        /// switch.
        /// </summary>
        private static readonly Logger logger = new Logger(new TraceSource("FD.Runtime"));

        public static Logger GetLogger()
        {
            return logger;
        }

        /// <summary>
        /// The messages of the exception and all its inner exceptions
        /// </summary>
        public static string GetInnerExceptionMessage(Exception e)
        {
            StringBuilder sb = new StringBuilder();
            // The chain is walked outermost first. For example, an InvalidOperationException
            // wrapping an IOException gives "InvalidOperationException: a ---> IOException: b". A
            // null exception gives an empty string.
            for (; e != null; e = e.InnerException)
            {
                if (sb.Length > 0)
                    sb.Append(" ---> ");
                sb.Append(e.GetType().Name).Append(": ").Append(e.Message);
            }
            return sb.ToString();
        }
    }

    public class Logger
    {
        private readonly TraceSource source;

        internal Logger(TraceSource source)
        {
            this.source = source;
        }

        public void Debug(string format, params object[] args)
        {
            Write(TraceEventType.Verbose, format, args);
        }

        public void Info(string format, params object[] args)
        {
            Write(TraceEventType.Information, format, args);
        }

        public void Warning(string format, params object[] args)
        {
            Write(TraceEventType.Warning, format, args);
        }

        public void Error(string format, params object[] args)
        {
            Write(TraceEventType.Error, format, args);
        }

        private void Write(TraceEventType type, string format, object[] args)
        {
            // The switch is checked before formatting, so no string is built for a disabled level.
            // Without arguments the format is written as is, so literal braces in it do not throw.
            if (source.Switch.ShouldTrace(type))
                source.TraceEvent(type, 0, args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args));
        }
    }

    /// <summary>
    /// Keeps copies of intermediate data in TempStorage when the environment setting
    /// FD_RUNTIME_DIAGNOSTICS is "1" or "true". A stream's position is left as it was.
    /// </summary>
    public static class RuntimeDiagnotor
    {
        /// <summary>
        /// This is fixed on first use of the class, so every file of one process shares the prefix
        /// and sorts by counter.
        /// </summary>
        private static readonly string run = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        private static int counter;

        public static bool Enabled
        {
            get
            {
                // The variable is read on each call, so setting it while running takes effect at
                // the next dump; "1" or "true" in any case enables it.
                string value = Environment.GetEnvironmentVariable("FD_RUNTIME_DIAGNOSTICS");
                return value == "1" || "true".Equals(value, StringComparison.OrdinalIgnoreCase);
            }
        }

        public static string TempStorage
        {
            get { return Path.Combine(Path.GetTempPath(), "FD.Runtime.Diagnostics"); }
        }

        public static void CopyFileToTempFolder(string file, string step, string name, string extension)
        {
            if (Enabled && File.Exists(file))
                File.Copy(file, NewFilePath(step, name, extension), true);
        }

        public static void OutputBytesToTempFolder(byte[] content, string step, string name, string extension)
        {
            if (Enabled && content != null)
                File.WriteAllBytes(NewFilePath(step, name, extension), content);
        }

        public static void OutputStringToTempFolder(string content, string step, string name, string extension = "xml")
        {
            if (Enabled && content != null)
                File.WriteAllText(NewFilePath(step, name, extension), content);
        }

        public static void OutputStreamToTempFolder(Stream content, string step, string name, string extension = "xml")
        {
            // A stream that cannot seek is skipped, because it could neither be rewound for
            // copying nor restored afterwards.
            if (!Enabled || content == null || !content.CanSeek)
                return;

            // The caller's position is saved and restored in finally, so the caller keeps reading
            // where it was even if the copy fails.
            long position = content.Position;
            try
            {
                content.Seek(0, SeekOrigin.Begin);
                using (FileStream file = File.Create(NewFilePath(step, name, extension)))
                {
                    content.CopyTo(file);
                }
            }
            finally
            {
                content.Position = position;
            }
        }

        private static string NewFilePath(string step, string name, string extension)
        {
            Directory.CreateDirectory(TempStorage);
            // Interlocked keeps numbers unique across threads. D4 pads the counter, e.g. counter 7
            // with step "pre" and name "input" gives "{run}_0007_pre_input.xml"; past 9999 it
            // grows to five digits.
            string fileName = string.Format("{0}_{1:D4}_{2}_{3}.{4}", run, Interlocked.Increment(ref counter), step, name, extension);
            // The whole name is sanitised, so separators inside step or name become '_' instead of
            // creating subfolders.
            return Path.Combine(TempStorage, PackageHelper.GetValidFileName(fileName));
        }
    }

    public static class PackageHelper
    {
        private static readonly char[] invalidChars = "\\/:*?\"<>|".ToCharArray();

        /// <summary>
        /// The name with every character that Windows forbids in a file name replaced by '_'
        /// </summary>
        public static string GetValidFileName(string name)
        {
            // Control characters below space are replaced as well, e.g. "a/b:c\t" becomes
            // "a_b_c_"; null yields an empty string.
            return new string((name ?? string.Empty).Select(c => c < ' ' || invalidChars.Contains(c) ? '_' : c).ToArray());
        }
    }
}
