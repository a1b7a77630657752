/*
 * End-to-end tests of Export on the sample company. They cover the counters of each journal
 * selection, the full export of the three DATEV files, the single error event of an unwritable
 * folder or an empty selection, and the GoBD tables with their index.xml. RunTests adds delta and
 * complete runs, cent-exact balancing and the export flags. Events is the shared harness: it
 * subscribes to every Export event, runs the call, and collects the events as strings until the
 * given number of End, Counter or Error events has come in, then for a 300 ms tail. Output files
 * are read with code page 1252 and split by Fields and Columns using 1-based column numbers.
 */
namespace SAP_Datev_AdddOn.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml.Linq;
    using SAP_Datev_AdddOn.Configuration;
    using Xunit;

    public class ExportTests : IClassFixture<SampleCompany>
    {
        private readonly SampleCompany sample;

        public ExportTests(SampleCompany sample)
        {
            this.sample = sample;
        }

        /// <summary>
        /// Starts from DataLayerTests.Settings and lets the test adjust it. The folder lies under
        /// the sample folder, so each test writes to its own subfolder.
        /// </summary>
        internal static Export NewExport(SampleCompany sample, string folder, Action<B1Values> settings)
        {
            B1Values values = DataLayerTests.Settings();
            settings(values);
            return new Export(sample.Company, Path.Combine(sample.Folder, folder)) { Settings = values };
        }

        /// <summary>
        /// The events of a call until `ends` counters, ends of work or an error arrived (and
        /// what follows within 300 ms); "caller!" marks one raised on the calling thread.
        /// </summary>
        internal static List<string> Events(Export export, Action<Export> call, int ends)
        {
            BlockingCollection<string> events = new BlockingCollection<string>();
            // Taken before any handler runs, so a handler can tell whether it is running on the
            // calling thread.
            int caller = Thread.CurrentThread.ManagedThreadId;
            Action<string> add = e => events.Add(Thread.CurrentThread.ManagedThreadId == caller ? "caller!" : e);
            export.CountersEvent += (t, n) => add($"Counter {t} {n}");
            // Gives "state type" followed by " id level msg" for each entry, for example "Running
            // Journals 9 Info Journalbuchung exportiert".
            export.TaskStateEvent += (t, s, n, l) => add($"{s} {t}" + string.Concat(l.Select(p => $" {p.Id} {p.Level} {p.Msg}")));
            // Gives type, success flag, count and the bare names of the written files.
            export.EndOfWorkEvent += (t, f, ok, n) => add($"End {t} {ok} {n} {string.Join(",", f.Select(Path.GetFileName))}");
            export.ErrorOccurred += (t, m) => add($"Error {t}");
            call(export);
            List<string> list = new List<string>();
            // The count is recomputed on each pass. A 30 s wait with no event ends the loop, so a
            // missing event shows up as a failing assertion instead of a hang.
            while (list.Count(x => x.StartsWith("End") || x.StartsWith("Counter") || x.StartsWith("Error")) < ends && events.TryTake(out string e, 30000))
            {
                list.Add(e);
            }
            // The short tail also catches events that come after the last expected one, so
            // exact-list assertions see any extra error.
            while (events.TryTake(out string e, 300))
            {
                list.Add(e);
            }
            return list;
        }

        private static string[] Fields(string line)
        {
            // A field is either a quoted run without inner quotes or a run of characters that are
            // neither ';' nor quotes, ending in ';'. The appended ';' lets the last field match.
            // For example, 1;"a;b";c gives 1, a;b and c, with the quotes trimmed.
            return Regex.Matches(line + ";", "(\"[^\"]*\"|[^;\"]*);").Cast<Match>().Select(x => x.Groups[1].Value.Trim('"')).ToArray();
        }

        internal static string[] Columns(string line, params int[] columns)
        {
            // Column numbers are 1-based, as in the DATEV format.
            return columns.Select(c => Fields(line)[c - 1]).ToArray();
        }

        [Theory]
        [InlineData(true, false, false, false, ExportDateType.Buchungsdatum, 5)]
        [InlineData(false, true, false, false, ExportDateType.Buchungsdatum, 2)] // 13, 14
        [InlineData(false, false, true, false, ExportDateType.Buchungsdatum, 1)] // 18, 19
        [InlineData(false, false, false, true, ExportDateType.Buchungsdatum, 0)] // 30: posted 2024
        [InlineData(false, false, false, true, ExportDateType.Belegdatum, 1)] // 30: dated 2023
        public void GetCounters_CountsWhatThePeriodsSelectionExports(bool all, bool sales, bool purchase, bool manual, ExportDateType dateType, int journals)
        {
            // The end date limits the run to 2023. The comments on the cases list the entries
            // counted.
            Export export = NewExport(sample, "counters", s =>
            {
                s.End = new DateTime(2023, 12, 31);
                s.JournalEntries = s.GLAccounts = s.Customers = true;
                s.AllJournalEntries = all;
                s.JournalSales = sales;
                s.JournalPurchase = purchase;
                s.JournalManual = manual;
                s.ExportDatumstyp = dateType;
            });
            // Three ends are awaited, one counter for each selected type, in this order.
            Assert.Equal(new[] { $"Counter Journals {journals}", "Counter GLAccounts 14", "Counter Customers 1" }, Events(export, x => x.GetCounters(), 3));
        }

        [Fact]
        public void DoExport_WritesTheThreeFilesWithEventsInOrder()
        {
            Export export = NewExport(sample, "full", s => s.JournalEntries = s.GLAccounts = s.Customers = s.Suppliers = true);
            // DoExport returns the export folder.
            List<string> events = Events(export, x => Assert.Equal(Path.Combine(sample.Folder, "full"), x.DoExport()), 3);

            // No handler may run on the calling thread.
            Assert.DoesNotContain("caller!", events);
            foreach (string type in new[] { "Journals", "GLAccounts", "Customers" })
            {
                // Started comes on a task of its own (its receiver keeps the call); the worker's events follow in order
                List<string> own = events.Where(x => x.Split(' ')[1] == type).ToList();
                Assert.Single(own, $"Started {type}");
                own.Remove($"Started {type}");
                Assert.StartsWith($"Finished {type}", own[own.Count - 2]);
                Assert.StartsWith($"End {type} True", own.Last());
                Assert.All(own.Take(own.Count - 2), x => Assert.StartsWith($"Running {type} ", x));
            }
            // Journals are split into one file per year of the period.
            Assert.Contains("End Journals True 13 EXTF_Buchungsstapel_20230101_20231231.csv,EXTF_Buchungsstapel_20240101_20241231.csv", events);
            // Entries 5 and 6 fail on their account, yet the Journals run still ends with True.
            Assert.Contains("Running Journals 6 Error Konto ohne gültige DATEV-Kontonummer", events);
            Assert.Contains("Running Journals 5 Error Konto ohne gültige DATEV-Kontonummer", events);
            Assert.Contains("Running Journals 9 Info Journalbuchung exportiert", events);
            // Written without a BU key: tax code X0 has no DATEV key on a semi-manual account.
            Assert.Contains("Running Journals 13 Warning Steuerkennzeichen ohne DATEV BU-Schlüssel", events);
            Assert.Contains("End GLAccounts True 14 EXTF_Kontenbeschriftungen.csv", events);
            Assert.Contains("End Customers True 2 EXTF_Debitoren_Kreditoren.csv", events);

            Encoding ansi = Encoding.GetEncoding(1252);
            string[] y2023 = File.ReadAllLines(Path.Combine(sample.Folder, "full", "EXTF_Buchungsstapel_20230101_20231231.csv"), ansi);
            string[] y2024 = File.ReadAllLines(Path.Combine(sample.Folder, "full", "EXTF_Buchungsstapel_20240101_20241231.csv"), ansi);
            // Header row of the 2023 file. The 2024 header is checked below only for its date
            // fields.
            Assert.Equal("EXTF|700|21|Buchungsstapel|13|RE|manager|1001|10001|20230101|4|20230101|20231231|Lauf 1|1|EUR",
                string.Join("|", Columns(y2023[0], 1, 2, 3, 4, 5, 8, 9, 11, 12, 13, 14, 15, 16, 17, 19, 22)));
            Assert.Equal("20240101|20240101|20241231", string.Join("|", Columns(y2024[0], 13, 15, 16)));
            // Every row after the header rows has 125 fields.
            Assert.All(y2023.Skip(1).Concat(y2024.Skip(2)), x => Assert.Equal(125, Fields(x).Length));

            // amount, S/H, account, contra account (interim 9999 for more than two lines), BU key, document date,
            // Belegfeld 1/2, text, Beleginfo, KOST1, KOST2, Sachverhalt L+L, rate
            int[] checkedColumns = { 1, 2, 3, 7, 8, 9, 10, 11, 12, 14, 21, 22, 37, 38, 43, 44 };
            Assert.Equal(new[]
            {
                "1190,00|S|EUR|10000|9999||1503|1|140423|1 - Rechnung 1||||||",
                "1190,00|H|EUR|8400|9999||1503|1|140423|1 - Montageleistungen|||VERTRIEB|||",
                "1190,00|S|EUR|1200|10000||1004|1|100423|2 - Zahlung Rechnung 1|Belegnummern|1;||||",
                "297,50|S|EUR|70000|1200||2005|1|200523|4 - Zahlung RE-2023-117|Belegnummern|1;||||",
            }, y2023.Skip(2).Select(x => string.Join("|", Columns(x, checkedColumns))));
            Assert.Equal(new[]
            {
                "400,00|S|EUR|3400|1590|40|1002|1|100224|7 - Waren lt. Lieferschein 881||||||",
                "499,80|S|EUR|1590|9999|9|2002|2|210324|9 - WE/RE-Verrechnung||||||",
                "20,00|S|EUR|3400|1590|40|2002|2|210324|9 - Preisdifferenz||||||",
                "499,80|H|EUR|70000|9999||2002|2|210324|9 - RE-2024-031||||||",
                "2000,00|S|EUR|3120|9999|94|0803|3|070424|12 - Rohbauarbeiten Lagerhalle||||BAU24|4|190",
                "2000,00|H|EUR|70001|9999||0803|3|070424|12 - BV-2024-12||||BAU24||",
                "500,00|H|EUR|70001|3120||2803|4|270424|13 - BV-2024-15||||BAU24||",
            }, y2024.Skip(2).Select(x => string.Join("|", Columns(x, checkedColumns))));

            // Read as bytes to check that ö is written as the single code page 1252 byte 0xF6.
            byte[] accounts = File.ReadAllBytes(Path.Combine(sample.Folder, "full", "EXTF_Kontenbeschriftungen.csv"));
            Assert.Contains("8300;\"Erlöse 7 % USt\";\"de-DE\"", ansi.GetString(accounts));
            Assert.Contains((byte)0xF6, accounts);
            string[] partners = File.ReadAllLines(Path.Combine(sample.Folder, "full", "EXTF_Debitoren_Kreditoren.csv"), ansi);
            // Header fields of the partner file.
            Assert.Equal("16|Debitoren/Kreditoren|5", string.Join("|", Columns(partners[0], 3, 4, 5)));
            Assert.Equal("70001|Hoch- und Tiefbau Nord GmbH|2|S70001|DE|833333333|Hafenweg 21|28195|Bremen|DE|0421 445566|buchhaltung@htn.example",
                string.Join("|", Columns(partners[3], 1, 2, 7, 8, 9, 10, 16, 18, 19, 20, 29, 33)));
        }

        [Fact]
        public void DoExport_RaisesDirectoryOrNoEntriesErrorAndNothingElse()
        {
            // A plain file named "file" blocks the creation of the folder file/run.
            File.WriteAllText(Path.Combine(sample.Folder, "file"), "");
            Export unwritable = NewExport(sample, Path.Combine("file", "run"), s => s.JournalEntries = true);
            Assert.Equal(new[] { "Error Directory" }, Events(unwritable, x => x.DoExport(), 1));
            // With no data type selected, only the noEntries error is raised.
            Export nothing = NewExport(sample, "nothing", s => { });
            Assert.Equal(new[] { "Error noEntries" }, Events(nothing, x => x.DoExport(), 1));
        }

        [Fact]
        public void DoExportGoBD_WritesTheTablesOfTheRangeWithIndex()
        {
            Export export = NewExport(sample, "gobd", s => { });
            // The folder is created beforehand.
            Directory.CreateDirectory(Path.Combine(sample.Folder, "gobd"));
            BlockingCollection<GoBD_ReturnObject> done = new BlockingCollection<GoBD_ReturnObject>();
            // The result comes through SendEndOfWork into the blocking collection, and any
            // reported error fails the test.
            export.DoExportGoBD(true, DoExecute: true, UseThread: true, dtFrom: new DateTime(2023, 1, 1), dtTo: new DateTime(2023, 12, 31),
                SendEndOfWork: done.Add, ErrorOccured: (t, m) => Assert.Fail(m));
            Assert.True(done.TryTake(out GoBD_ReturnObject result, 30000));

            // Four tables and then the index, in this order.
            Assert.Equal(new[] { "Buchungen.csv", "Buchungszeilen.csv", "Sachkonten.csv", "Geschaeftspartner.csv", "index.xml" }, result.FilesCreated.Select(Path.GetFileName));
            Assert.Empty(result.FilesNotCreated);
            string[] journals = File.ReadAllLines(result.FilesCreated[0], Encoding.GetEncoding(1252));
            // One header row and entries 1 to 5 of 2023, with dd.MM.yyyy dates and decimal commas.
            Assert.Equal(6, journals.Length);
            Assert.Equal("1;1;\"13\";15.03.2023;15.03.2023;14.04.2023;\"1\";\"B-4711\";\"Ausgangsrechnungen - C10000\";1190,00", journals[1]);
            Assert.Equal("5;5;\"13\";20.06.2023;20.06.2023;20.07.2023;\"2\";\"\";\"Ausgangsrechnungen - C10002\";345,00", journals[5]);
            Assert.Equal(16, File.ReadAllLines(result.FilesCreated[1]).Length);
            Assert.Equal(18, File.ReadAllLines(result.FilesCreated[2]).Length);

            string indexText = File.ReadAllText(result.FilesCreated[4]);
            // Whitespace is preserved so that whitespace-only text such as the CRLF record
            // delimiter is not dropped.
            XDocument index = XDocument.Parse(indexText, LoadOptions.PreserveWhitespace);
            Assert.Equal("gdpdu-01-08-2002.dtd", index.DocumentType.SystemId);
            XElement lines = index.Descendants("Table").Single(x => (string)x.Element("URL") == "Buchungszeilen.csv");
            Assert.Equal("2", (string)lines.Element("Range").Element("From"));
            Assert.Equal(new[] { "TransId", "Line_ID" }, lines.Descendants("VariablePrimaryKey").Select(x => (string)x.Element("Name")));
            Assert.Equal("\r\n", (string)lines.Descendants("RecordDelimiter").Single());
            Assert.Equal("2", (string)lines.Descendants("VariableColumn").Single(x => (string)x.Element("Name") == "Debit").Element("Numeric").Element("Accuracy"));

            // The path runs through the file index.xml, so no folder can be created.
            Export unwritable = NewExport(sample, Path.Combine("gobd", "index.xml", "sub"), s => { });
            // TryTake below does not wait, so without a thread the result must already be in the
            // collection when the call returns.
            unwritable.DoExportGoBD(false, DoExecute: true, UseThread: false, dtFrom: new DateTime(2023, 1, 1), dtTo: new DateTime(2023, 12, 31),
                SendEndOfWork: done.Add, ErrorOccured: (t, m) => Assert.Fail(m));
            Assert.True(done.TryTake(out result));
            Assert.Empty(result.FilesCreated);
            // All five files are reported as not created, without an error event.
            Assert.Equal(5, result.FilesNotCreated.Count);
        }
    }

    public class RunTests : IClassFixture<SampleCompany>
    {
        private readonly SampleCompany sample;

        public RunTests(SampleCompany sample)
        {
            this.sample = sample;
        }

        [Fact]
        public void DeltaRunLeavesOutFinishedRuns_CompleteRunExportsExactlyTheFinishedOne()
        {
            // run 1 finished with entries 1 and 3 and entry 2 exported with a warning (entry 5 had an
            // error, so it was not exported), run 2 still open with entry 4
            sample.Company.ExecuteSql("INSERT INTO dbo.[@SAPDATEVRUN] ([DocEntry], [Canceled], [U_STATUS]) VALUES (1, 'N', '5'), (2, 'N', '1')");
            sample.Company.ExecuteSql("INSERT INTO dbo.[@SAPDATEVLINES] ([DocEntry], [LineId], [U_JOURNALENTRY]) VALUES (1, 1, 1), (1, 2, 3), (2, 1, 4)");
            sample.Company.ExecuteSql("INSERT INTO dbo.[@SAPDATEVERROR] ([DocEntry], [LineId], [U_JOURNALENTRY], [U_TYPE]) VALUES (1, 1, 2, 'W'), (1, 2, 5, 'E')");
            // A delta run is expected to export 4 and 5, and a complete run for FinishedDocEntry 1
            // to export exactly 1, 2 and 3.
            foreach (var (runType, ids) in new[] { (RunType.Delta, "4 5"), (RunType.Complete, "1 2 3") })
            {
                Export export = ExportTests.NewExport(sample, runType.ToString(), s =>
                {
                    s.JournalEntries = true;
                    s.End = new DateTime(2023, 12, 31);
                    s.RunType = runType;
                    s.FinishedDocEntry = 1;
                });
                // One end is awaited: the End of Journals.
                List<string> events = ExportTests.Events(export, x => x.DoExport(), 1);
                // The third word of a Running event is the entry id.
                Assert.Equal(ids, string.Join(" ", events.Where(x => x.StartsWith("Running")).Select(x => x.Split(' ')[2])));
            }
        }

        [Fact]
        public void DoExport_ExportsAnEntryThatBalancesInCents()
        {
            // 100,10 + 19,02 against 119,12: balanced as SQL Server sums amounts, not as binary floating point does;
            // the reference that looks like a date stays text.
            sample.Company.ExecuteSql("INSERT INTO dbo.[OJDT] ([TransId], [Number], [TransType], [Ref1], [Memo], [RefDate], [TaxDate], [DueDate], [LocTotal]) VALUES (14, 14, '30', '20240115', N'Kasse', '20240415', '20240415', '20240415', 119.12)");
            sample.Company.ExecuteSql("INSERT INTO dbo.[JDT1] ([TransId], [Line_ID], [Account], [ShortName], [Debit], [Credit], [VatLine], [LineMemo], [RefDate], [TaxDate], [TransType]) VALUES "
                + "(14, 0, '1200', '1200', 100.10, 0, 'N', N'Bank', '20240415', '20240415', '30'), (14, 1, '1576', '1576', 19.02, 0, 'N', N'Vorsteuer', '20240415', '20240415', '30'), "
                + "(14, 2, '1000', '1000', 0, 119.12, 'N', N'Kasse', '20240415', '20240415', '30')");
            // The period is narrowed to April 2024, so only this entry is selected.
            Export export = ExportTests.NewExport(sample, "cents", s => { s.JournalEntries = true; s.Start = new DateTime(2024, 4, 1); s.End = new DateTime(2024, 4, 30); });
            Assert.Contains("Running Journals 14 Info Journalbuchung exportiert", ExportTests.Events(export, x => x.DoExport(), 1));
            string[] lines = File.ReadAllLines(Path.Combine(sample.Folder, "cents", "EXTF_Buchungsstapel_20240401_20240430.csv"), Encoding.GetEncoding(1252));
            // Column 11 keeps 20240115 as written.
            Assert.Equal(new[] { "100,10|S|1200|9999|20240115", "19,02|S|1576|9999|20240115", "119,12|H|1000|9999|20240115" },
                lines.Skip(2).Select(x => string.Join("|", ExportTests.Columns(x, 1, 2, 7, 8, 11))));
        }

        [Fact]
        public void SetExportFlag_MarksTheAccountsAndPartnersTheRunExported()
        {
            // Run 7 exported accounts 1200 and 8400, and run 8 exported 1400.
            sample.Company.ExecuteSql("INSERT INTO dbo.[@SAPDATEVLINES2] ([DocEntry], [LineId], [U_INTACCOUNT]) VALUES (7, 1, '1200'), (7, 2, '8400'), (8, 1, '1400')");
            sample.Company.ExecuteSql("INSERT INTO dbo.[@SAPDATEVLINES3] ([DocEntry], [LineId], [U_CARDCODE]) VALUES (7, 1, 'C10000')");

            // Without a DocEntry the call returns false.
            Assert.False(ExportTests.NewExport(sample, "flag", s => { }).SetExportFlag());
            Assert.True(ExportTests.NewExport(sample, "flag", s => s.DocEntry = 7).SetExportFlag());
            // Only the accounts of run 7 turn N, and 1400 of run 8 stays Y.
            Assert.Equal("1200 N|1400 Y|8400 N", string.Join("|", sample.Company.ExecuteSql("SELECT [AcctCode], [DatevFirst] FROM dbo.[OACT] WHERE [AcctCode] IN ('1200', '1400', '8400') ORDER BY 1")
                .Rows.Cast<System.Data.DataRow>().Select(x => x[0] + " " + x[1])));
            // Partner C10000 of run 7 turns N, and S70001 stays Y.
            Assert.Equal("C10000 N|S70001 Y", string.Join("|", sample.Company.ExecuteSql("SELECT [CardCode], [DatevFirst] FROM dbo.[OCRD] WHERE [CardCode] IN ('C10000', 'S70001') ORDER BY 1")
                .Rows.Cast<System.Data.DataRow>().Select(x => x[0] + " " + x[1])));
        }
    }
}
