using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using B1Client;

// The test classes run one after another: Mono's runtime can crash when several threads resolve an
// assembly's references for the first time at once, as test classes starting in parallel do.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace IXRENOR.SBO.DatevExtension.Tests
{
    /// <summary>
    /// The host program with a fresh sample company in a folder of its own: commands and the answers
    /// to the questions they raise go in as lines, what the client writes is kept.
    /// </summary>
    internal sealed class Client : IDisposable
    {
        private readonly ConcurrentQueue<string> answers = new ConcurrentQueue<string>();
        public readonly List<string> Output = new List<string>();
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "datevtest-" + Guid.NewGuid().ToString("N"));
        public ClientHost Host;

        /// <param name="prepare">runs on the company database before the plug-in starts</param>
        public Client(Action<SAPbobsCOM.Company> prepare = null, params string[] startAnswers)
        {
            Directory.CreateDirectory(Folder);
            string database = Path.Combine(Folder, "company.db");
            SAPbobsCOM.Company.CreateDatabase(database);
            if (prepare != null)
            {
                var company = new SAPbobsCOM.Company { DatabaseFile = database };
                company.Connect();
                prepare(company);
                company.Disconnect();
            }
            Answer(startAnswers.Length == 0 ? new[] { "Nein" } : startAnswers);
            Host = new ClientHost(database, () => answers.TryDequeue(out string a) ? a : "", Write);
        }

        public SAPbobsCOM.Company Company => Host.Company;

        public void Answer(params string[] lines)
        {
            foreach (string line in lines)
                answers.Enqueue(line);
        }

        /// <summary>Runs the commands; returns what they wrote.</summary>
        public string Run(params string[] commands)
        {
            int from = Output.Count;
            foreach (string command in commands)
                Host.Execute(command);
            lock (Output)
                return string.Join("\n", Output.Skip(from));
        }

        public string Show(params string[] items) => Run("show " + string.Join(" ", items));

        public object Value(string sql) => Company.ExecuteSql(sql).Rows.Cast<System.Data.DataRow>().Select(r => r[0]).FirstOrDefault();

        private void Write(string text)
        {
            lock (Output)
                Output.Add(text);
        }

        public void Dispose()
        {
            Host.Dispose();
            Company.Disconnect();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
