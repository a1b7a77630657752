// Host program that plays the ERP client: it loads the plug-in as the add-on framework does and reads
// typed commands, one a line (see ClientHost.Execute).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IXRENOR.Infrastructure;
using IXRENOR.SBO.DatevExtension;

namespace B1Client
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: B1Client <company database file>");
                return 2;
            }
            using (var host = new ClientHost(args[0], Console.ReadLine, Console.WriteLine))
            {
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    host.Execute(line);
                }
            }
            return 0;
        }
    }

    /// <summary>
    /// The client: the company database (created from the seed when missing), the client application
    /// and the plug-in loaded into it. Each command runs the user's action inside a task scheduler of
    /// the host, which every task the plug-in starts inherits, and waits until that work has ended;
    /// then it writes the status bar texts and message boxes since the last command. A message box or
    /// a folder question is answered by the next input line.
    /// </summary>
    public class ClientHost : IDisposable
    {
        private readonly Func<string> readLine;
        private readonly Action<string> write;
        private readonly HostScheduler scheduler = new HostScheduler();

        public SAPbobsCOM.Company Company { get; }
        public SAPbouiCOM.Application Application { get; }
        public AddOnLoader Loader { get; }

        public ClientHost(string databaseFile, Func<string> readLine, Action<string> write)
        {
            this.readLine = readLine;
            this.write = write;
            if (!File.Exists(databaseFile))
                SAPbobsCOM.Company.CreateDatabase(databaseFile);
            Company = new SAPbobsCOM.Company { DatabaseFile = databaseFile, CompanyDB = Path.GetFileNameWithoutExtension(databaseFile) };
            Company.Connect();
            Application = new SAPbouiCOM.Application(Company) { MessageBoxAnswer = Answer };
            Loader = new AddOnLoader(Application, Company);
            Loader.sboHelp.DirectoryQuestion = start =>
            {
                write("? Ordner: ");
                return readLine() ?? "";
            };
            Run(() => Loader.Load(new SBOEntry()));
            write("Menüs: " + string.Join(", ", ((SAPbouiCOM.MenusClass)Application.Menus).Entries()));
            write("Benutzerrechte: " + string.Join(", ", Loader.UserRights));
        }

        /// <summary>
        /// Runs one command: menu UID, click ITEM [ROW [COL]], dblclick ITEM ROW [COL], set ITEM VALUE,
        /// select ITEM VALUE, key ITEM, cfl ITEM CFLUID VALUE, close, show ITEM...
        /// </summary>
        public void Execute(string line)
        {
            var words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return;
            string Rest(int from) => string.Join(" ", words.Skip(from));
            int Number(int index, int fallback) => words.Length > index ? int.Parse(words[index]) : fallback;
            switch (words[0])
            {
                case "menu": Run(() => Application.ActivateMenuItem(words[1])); break;
                case "click": Run(() => Form().UserClick(words[1], Number(2, -1), words.Length > 3 ? words[3] : null)); break;
                case "dblclick": Run(() => Form().UserDoubleClick(words[1], Number(2, -1), words.Length > 3 ? words[3] : null)); break;
                case "set": Run(() => Form().UserSet(words[1], Rest(2))); break;
                case "select": Run(() => Form().UserSelect(words[1], Rest(2))); break;
                case "key": Run(() => Form().UserKey(words[1])); break;
                case "cfl": Run(() => Form().UserChooseFromList(words[1], words[2], Rest(3))); break;
                case "close": Run(() => Form().UserClose()); break;
                case "show": Run(() => write(Form().Describe(words.Skip(1).ToArray()))); break;
                default: write("Unbekannter Befehl: " + words[0]); break;
            }
        }

        private SAPbouiCOM.FormClass Form()
        {
            return Application.ActiveForm ?? throw new InvalidOperationException("Kein Formular geöffnet.");
        }

        private void Run(Action action)
        {
            var task = Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.None, scheduler);
            scheduler.WaitIdle();
            if (task.IsFaulted)
                write("Fehler: " + task.Exception.GetBaseException().Message);
            // The message boxes were written when they were asked.
            foreach (string output in Application.TakeOutput().Where(o => !o.StartsWith("MessageBox: ")))
                write(output);
        }

        private int Answer(string text, string[] buttons)
        {
            write(string.Format("? {0} [{1}]", text, string.Join(" | ", buttons.Select((b, i) => (i + 1) + " " + b))));
            string answer = (readLine() ?? "").Trim();
            int index = Array.FindIndex(buttons, b => b.Equals(answer, StringComparison.OrdinalIgnoreCase));
            int button = index >= 0 ? index + 1 : int.TryParse(answer, out int number) ? number : 0;
            write("  -> " + (button >= 1 && button <= buttons.Length ? buttons[button - 1] : "(Standard)"));
            return button;
        }

        public void Dispose()
        {
            Run(() => Loader.Unload());
        }
    }

    /// <summary>
    /// Runs each task on a thread of its own and counts the tasks not yet ended, so that the host can
    /// wait until the work a command started (and every task started from it) has ended.
    /// </summary>
    internal sealed class HostScheduler : TaskScheduler
    {
        private int pending;

        protected override void QueueTask(Task task)
        {
            Interlocked.Increment(ref pending);
            new Thread(() =>
            {
                try
                {
                    TryExecuteTask(task);
                }
                finally
                {
                    Interlocked.Decrement(ref pending);
                }
            }) { IsBackground = true }.Start();
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            return !taskWasPreviouslyQueued && TryExecuteTask(task);
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            return Enumerable.Empty<Task>();
        }

        public void WaitIdle()
        {
            while (Volatile.Read(ref pending) > 0)
                Thread.Sleep(20);
        }
    }
}
