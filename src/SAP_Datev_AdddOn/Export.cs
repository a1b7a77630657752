/*
 * Builds DATEV EXTF files (Buchungsstapel, Kontenbeschriftungen, Debitoren/Kreditoren) from SAP
 * Business One data and reports progress through events. DoExport first checks that the export
 * folder is writable, then runs DoWork for each selected type one after another on a single
 * long-running task. DoWork loads rows through a fresh GetData, turns them into DatevLine records,
 * reports each record through TaskStateEvent and writes the file with WriteFile. The int _Failed
 * is shared by all of these: GetCounters and DoExport reset it, RaiseError sets it once, and every
 * event and file write checks it first, so after the first error nothing more is reported or
 * written. SetExportFlag runs on the calling thread and marks the run's accounts and partners as
 * transferred.
 */
using DatevHeadersV6.DatevExceptions;
using SAP_Datev_AdddOn.Configuration;
using SAP_Datev_AdddOn.Configuration.Types;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SAP_Datev_AdddOn
{
    /// <summary>
    /// The DATEV export of a run: journal entries (Buchungsstapel), G/L accounts
    /// (Kontenbeschriftungen) and business partners (Debitoren/Kreditoren). Every event is raised
    /// from a worker task, never from the calling thread.
    /// </summary>
    public partial class Export
    {
        #region INITIALIZE

        private const string ModuleName = "SAP_Datev_AdddOn";

        /// <summary>
        /// Only the log writer is created here; the export path is not touched until DoExport
        /// probes it.
        /// </summary>
        public Export(SAPbobsCOM.Company company, string exportPath)
        {
            _COMP = company;
            _ExportPath = exportPath;
            _Log = new LogWriter(company.CompanyDB, ModuleName);
        }

        #endregion

        #region FIELD - PROPERTIES

        /// <summary>
        /// Each GetData gets a local copy of this reference by ref, so GetData cannot replace this
        /// field.
        /// </summary>
        private SAPbobsCOM.Company _COMP = null;
        private LogWriter _Log = null;
        private readonly string _ExportPath;
        /// <summary>
        /// An int rather than a bool so that RaiseError can set it with Interlocked.Exchange; 0
        /// means no error so far in the current run.
        /// </summary>
        private int _Failed = 0;
        /// <summary>
        /// Every DATEV file is written in code page 1252.
        /// </summary>
        private static readonly Encoding Ansi = Encoding.GetEncoding(1252);

        /// <summary>
        /// The workers read Settings at each step rather than copying it at the start, so changes
        /// made while an export runs reach the work still to come.
        /// </summary>
        public B1Values Settings { get; set; } = new B1Values();

        /// <summary>
        /// All four events are raised on worker tasks, so UI handlers must marshal back to their
        /// own thread.
        /// </summary>
        public event Action<ExportType, int> CountersEvent;
        public event Action<ExportType, TaskState, int, List<ProcessInformation>> TaskStateEvent;
        public event Action<ExportType, List<string>, bool, int> EndOfWorkEvent;
        public event Action<ErrorType, string> ErrorOccurred;

        private bool Failed
        {
            get { return _Failed != 0; }
        }

        #endregion

        #region QUERIES

        // {0} date column, {1} run type (0 new, 1 complete, 2 delta), {2} finished run, {3}/{4} period,
        // {5} all kinds, {6} sales, {7} purchases, {8} manual
        private const string SQL_Journals = @"SELECT T0.[TransId], T0.[TransType], isnull(T0.[CreatedBy], 0) AS CreatedBy, isnull(T0.[Ref1], '') AS Ref1,
  T0.[{0}] AS JDate, (SELECT SUM(L.[Debit]) - SUM(L.[Credit]) FROM dbo.[JDT1] L WHERE L.[TransId] = T0.[TransId]) AS Balance
FROM dbo.[OJDT] T0
WHERE ({1} = 1 AND T0.[TransId] IN (SELECT F.[U_JOURNALENTRY] FROM dbo.[@SAPDATEVLINES] F WHERE F.[DocEntry] = {2}
    UNION SELECT W.[U_JOURNALENTRY] FROM dbo.[@SAPDATEVERROR] W WHERE W.[DocEntry] = {2} AND W.[U_TYPE] = 'W'))
  OR ({1} <> 1 AND T0.[{0}] BETWEEN '{3}' AND '{4}'
    AND ({5} = 1 OR ({6} = 1 AND T0.[TransType] IN ('13', '14')) OR ({7} = 1 AND T0.[TransType] IN ('18', '19')) OR ({8} = 1 AND T0.[TransType] = '30'))
    AND ({1} <> 2 OR T0.[TransId] NOT IN (SELECT F.[U_JOURNALENTRY] FROM dbo.[@SAPDATEVLINES] F
      INNER JOIN dbo.[@SAPDATEVRUN] R ON R.[DocEntry] = F.[DocEntry] WHERE R.[U_STATUS] = '5' AND R.[Canceled] = 'N'
      UNION SELECT W.[U_JOURNALENTRY] FROM dbo.[@SAPDATEVERROR] W
      INNER JOIN dbo.[@SAPDATEVRUN] R ON R.[DocEntry] = W.[DocEntry] WHERE R.[U_STATUS] = '5' AND R.[Canceled] = 'N' AND W.[U_TYPE] = 'W')))
ORDER BY T0.[TransId]";

        /// <summary>
        /// Only accounts with a DATEV account that still have DatevFirst 'Y' are listed, so
        /// accounts flagged by SetExportFlag drop out of later runs; DatevAcct is cast so that it
        /// is read as text.
        /// </summary>
        private const string SQL_Accounts = @"SELECT T0.[AcctCode], T0.[AcctName], cast(T0.[DatevAcct] as nvarchar(max)) AS DatevAcct
FROM dbo.[OACT] T0 WHERE T0.[DatevAcct] IS NOT NULL AND T0.[DatevFirst] = 'Y' ORDER BY T0.[AcctCode]";

        // {0} customers, {1} suppliers
        private const string SQL_Partners = @"SELECT T0.[CardCode], T0.[CardName], cast(T0.[DatevAcct] as nvarchar(max)) AS DatevAcct, T0.[Address], T0.[ZipCode],
  T0.[City], T0.[Country], T0.[LicTradNum], T0.[Phone1], T0.[E_Mail]
FROM dbo.[OCRD] T0 WHERE T0.[DatevAcct] IS NOT NULL AND T0.[DatevFirst] = 'Y'
  AND ((T0.[CardType] = 'C' AND {0} = 1) OR (T0.[CardType] = 'S' AND {1} = 1)) ORDER BY T0.[CardCode]";

        // {0} DocEntry of the run
        private const string SQL_FlagAccounts = @"UPDATE dbo.[OACT] SET [DatevFirst] = 'N' WHERE [AcctCode] IN (SELECT L.[U_INTACCOUNT] FROM dbo.[@SAPDATEVLINES2] L WHERE L.[DocEntry] = {0})";
        private const string SQL_FlagPartners = @"UPDATE dbo.[OCRD] SET [DatevFirst] = 'N' WHERE [CardCode] IN (SELECT L.[U_CARDCODE] FROM dbo.[@SAPDATEVLINES3] L WHERE L.[DocEntry] = {0})";

        #endregion

        #region PUBLIC FUNCTIONS

        /// <summary>
        /// Raises CountersEvent for all three types: the number of records each would report
        /// (0 for a type the run does not export).
        /// </summary>
        public void GetCounters()
        {
            // Reset so that an error from an earlier call does not suppress this call's counters.
            _Failed = 0;
            StartWorker(() =>
            {
                GetData Data = NewGetData();
                // Journals are counted by building the full list; accounts and partners are
                // counted by rows, which include rows CheckDatevAccount later rejects, since
                // DoWork reports rejected rows too.
                int iJournals = Settings.JournalEntries ? SelectJournals(Data).Count : 0;
                int iAccounts = Settings.GLAccounts ? Data.LoadSQLData(SQL_Accounts).RecordCount : 0;
                // Customers and suppliers share one count, reported under ExportType.Customers.
                int iPartners = Settings.Customers || Settings.Suppliers ? Data.LoadSQLData(SQL_Partners, PartnerParams()).RecordCount : 0;
                // If any query raised an error, none of the three counters is sent.
                if (!Failed)
                {
                    CountersEvent?.Invoke(ExportType.Journals, iJournals);
                    CountersEvent?.Invoke(ExportType.GLAccounts, iAccounts);
                    CountersEvent?.Invoke(ExportType.Customers, iPartners);
                }
            });
        }

        /// <summary>
        /// Starts the export of every selected type and returns the export folder at once. The
        /// types are exported one after another on one worker; per type: TaskState Running with
        /// the ProcessInformation of each record, then Started (on a task of its own, the receiver
        /// keeps that call), Finished, and EndOfWork.
        /// </summary>
        public string DoExport()
        {
            _Failed = 0;
            try
            {
                // Creating and deleting a randomly named file proves write access before any
                // worker starts, so a bad folder fails here instead of during the first WriteFile.
                Directory.CreateDirectory(_ExportPath);
                string strProbe = Path.Combine(_ExportPath, Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(strProbe, string.Empty);
                File.Delete(strProbe);
            }
            catch (Exception ex)
            {
                // The error is raised from a worker, as every event is, and the path is returned
                // anyway, so callers learn of the failure only through ErrorOccurred.
                StartWorker(() => RaiseError(ErrorType.Directory, $"{_ExportPath}: {ex.Message}"));
                return _ExportPath;
            }

            List<ExportType> Types = new List<ExportType>();
            // The order fixed here (journals, accounts, partners) is the order in which the types
            // are exported.
            if (Settings.JournalEntries) Types.Add(ExportType.Journals);
            if (Settings.GLAccounts) Types.Add(ExportType.GLAccounts);
            if (Settings.Customers || Settings.Suppliers) Types.Add(ExportType.Customers);
            if (Types.Count == 0)
            {
                StartWorker(() => RaiseError(ErrorType.noEntries, "Es wurde keine Exportart gewählt."));
                return _ExportPath;
            }

            _Log.Write($"Export nach {_ExportPath}: {string.Join(", ", Types)}", GetType().Name);
            // A single task runs all types in sequence, so no two types use the company connection
            // at the same time.
            StartWorker(() =>
            {
                foreach (ExportType Type in Types)
                {
                    DoWork(Type);
                }
            });
            return _ExportPath;
        }

        /// <summary>
        /// Marks the accounts and partners the run exported (@SAPDATEVLINES2/3 of Settings.DocEntry)
        /// as transferred (DatevFirst 'N').
        /// </summary>
        public bool SetExportFlag()
        {
            try
            {
                // Uses a GetData without an ErrorOccurred subscription, so failures show only in
                // the return value and the log.
                SAPbobsCOM.Company COMP = _COMP;
                GetData Data = new GetData(ref COMP, ref _Log, Settings);
                // Settings.DocEntry must be set; if it is null, Value throws, the catch logs it
                // and the method returns false.
                object[] Param = new object[] { Settings.DocEntry.Value };
                // A non-null recordset counts as success; because of the &&, the partner update is
                // skipped when the account update fails.
                return Data.LoadSQLData(SQL_FlagAccounts, Param) != null && Data.LoadSQLData(SQL_FlagPartners, Param) != null;
            }
            catch (Exception ex)
            {
                _Log.WriteError(ex, GetType().Name);
                return false;
            }
        }

        #endregion

        #region WORK

        private void DoWork(ExportType Type)
        {
            // Collects the paths actually written; a journal export can write one file per fiscal
            // year, or none.
            List<string> Files = new List<string>();
            int iCount = 0;
            Action<ProcessInformation> Report = Info =>
            {
                // Counted before the Failed check, so the total still includes records reported
                // after an error.
                iCount++;
                if (!Failed)
                {
                    TaskStateEvent?.Invoke(Type, TaskState.Running, iCount, new List<ProcessInformation>() { Info });
                }
            };

            // Each type gets its own GetData, whose errors go through RaiseError and so set
            // Failed.
            GetData Data = NewGetData();
            switch (Type)
            {
                case ExportType.Journals:
                    ExportJournals(Data, Report, Files);
                    break;
                case ExportType.GLAccounts:
                    ExportAccounts(Data, Report, Files);
                    break;
                case ExportType.Customers:
                    ExportPartners(Data, Report, Files);
                    break;
            }

            if (!Failed)
            {
                // The receiver keeps the Started call until the end of work of the type and takes
                // the reported records in it, so it comes on a task of its own once all are reported.
                StartWorker(() =>
                {
                    if (!Failed)
                    {
                        TaskStateEvent?.Invoke(Type, TaskState.Started, 0, new List<ProcessInformation>());
                    }
                });
                TaskStateEvent?.Invoke(Type, TaskState.Finished, iCount, new List<ProcessInformation>());
                // Files may be empty here when the type had no records to write.
                EndOfWorkEvent?.Invoke(Type, Files, true, iCount);
            }
        }

        private void ExportJournals(GetData Data, Action<ProcessInformation> Report, List<string> Files)
        {
            // One Buchungsstapel per fiscal year, as DATEV takes no batch across fiscal years.
            foreach (IGrouping<DateTime, Journal> Year in SelectJournals(Data).GroupBy(x => FiscalYearStart(x.Date)))
            {
                // Lines are loaded for all journals of the year at once, using a comma-separated
                // list of TransIds.
                List<Journal> Journals = Year.ToList();
                Data.GetJournalLines(Journals, string.Join(",", Journals.Select(x => x.TransId)));
                // A load error stops the journal export altogether: neither this year nor any
                // later year gets a file.
                if (Failed)
                {
                    return;
                }

                List<string> Records = new List<string>();
                foreach (Journal JEntry in Journals)
                {
                    List<DatevLineBuchungsstapel> Lines = GetRecords(JEntry);
                    Records.AddRange(Lines.Select(x => x.Line));
                    // Every journal is reported, including rejected ones, which return no records
                    // and carry their errors in Status.
                    Report(Information(JEntry.TransId.ToString(), JEntry.Status, "Journalbuchung exportiert", $"{Lines.Count} Buchungssätze"));
                }

                // From = max(year start, min(Settings.Start, earliest entry)); with a fiscal start
                // of 1 January, a period of 2023-12-01 to 2024-01-31 and 2024 entries, From is
                // 2024-01-01 and To is min(2024-12-31, max(2024-01-31, latest entry)).
                DateTime From = new[] { Year.Key, new[] { Settings.Start, Journals.Min(x => x.Date) }.Min() }.Max();
                DateTime To = new[] { Year.Key.AddYears(1).AddDays(-1), new[] { Settings.End, Journals.Max(x => x.Date) }.Max() }.Min();
                // The dates in the file name keep the files of different fiscal years from
                // overwriting each other.
                WriteFile($"EXTF_Buchungsstapel_{From:yyyyMMdd}_{To:yyyyMMdd}.csv", SingleType.Buchungsstapel, Year.Key, From, To, Records, Files);
            }
        }

        private void ExportAccounts(GetData Data, Action<ProcessInformation> Report, List<string> Files)
        {
            SAPbobsCOM.Recordset rs = Data.LoadSQLData(SQL_Accounts);
            List<string> Records = new List<string>();
            // The loop also ends as soon as any error has set Failed.
            for (rs.MoveFirst(); !rs.EoF && !Failed; rs.MoveNext())
            {
                string strCode = Convert.ToString(rs.Fields.Item("AcctCode").Value);
                string strDatev = Convert.ToString(rs.Fields.Item("DatevAcct").Value);
                // CheckDatevAccount returns null for a valid account, or otherwise the message to
                // report; a non-numeric Sachkontennummernlaenge makes Convert.ToInt32 throw, which
                // StartWorker reports as ProgramFail.
                string strError = JournalLine.CheckDatevAccount(strDatev, strCode, false, Convert.ToInt32(Settings.Sachkontennummernlaenge));
                if (strError == null)
                {
                    DatevLine Line = new DatevLine(ref _Log, SingleType.Kontenbeschriftungen, Settings);
                    // Columns 1 to 3 are Konto, Kontenbeschriftung (cut to 40) and Sprach-ID (cut
                    // to 5).
                    Line.SetValue(strDatev, 1);
                    Line.SetValue(Convert.ToString(rs.Fields.Item("AcctName").Value), 2);
                    Line.SetValue("de-DE", 3);
                    Records.Add(Line.Line);
                }
                Report(new ProcessInformation() { Id = strCode, Level = strError == null ? InformationLevel.Info : InformationLevel.Error,
                    Msg = strError == null ? "Konto exportiert" : "Konto nicht exportiert", InnerMsg = strError ?? $"DATEV-Konto {strDatev}" });
            }
            // The recordset is released before the file is written, even when the loop ended early
            // on an error.
            new Functions().ReleaseCOM(ref rs);
            // Account and partner files take the run's period, and the fiscal year that holds
            // Settings.Start.
            WriteFile("EXTF_Kontenbeschriftungen.csv", SingleType.Kontenbeschriftungen, FiscalYearStart(Settings.Start), Settings.Start, Settings.End, Records, Files);
        }

        private void ExportPartners(GetData Data, Action<ProcessInformation> Report, List<string> Files)
        {
            SAPbobsCOM.Recordset rs = Data.LoadSQLData(SQL_Partners, PartnerParams());
            List<string> Records = new List<string>();
            for (rs.MoveFirst(); !rs.EoF && !Failed; rs.MoveNext())
            {
                // Reads the current row, so it must be called before rs.MoveNext.
                Func<string, string> Value = Name => Convert.ToString(rs.Fields.Item(Name).Value);
                string strDatev = Value("DatevAcct");
                // The true argument tells CheckDatevAccount that this is a business partner
                // account, unlike the false for G/L accounts.
                string strError = JournalLine.CheckDatevAccount(strDatev, Value("CardCode"), true, Convert.ToInt32(Settings.Sachkontennummernlaenge));
                if (strError == null)
                {
                    DatevLine Line = new DatevLine(ref _Log, SingleType.DebitorenKreditoren, Settings);
                    Line.SetValue(strDatev, 1);
                    Line.SetValue(Value("CardName"), 2);
                    Line.SetValue("2", 7); // Adressattyp Unternehmen
                    Line.SetValue(Value("CardCode"), 8);
                    // USt-IdNr. as EU-Land and number, e.g. DE811111111
                    string strVatId = Value("LicTradNum").Replace(" ", string.Empty);
                    // "DE 811 111 111" becomes "DE811111111" and then EU-Land "DE" and EU-UStID
                    // "811111111"; a value that is too short or does not start with two letters
                    // leaves both columns empty.
                    if (strVatId.Length > 2 && char.IsLetter(strVatId[0]) && char.IsLetter(strVatId[1]))
                    {
                        Line.SetValue(strVatId.Substring(0, 2), 9);
                        Line.SetValue(strVatId.Substring(2), 10);
                    }
                    // Columns 16, 18, 19, 20, 29 and 33 are Straße, Postleitzahl, Ort, Land,
                    // Telefon and E-Mail, each cut to the length given in SingleType.
                    Line.SetValue(Value("Address"), 16);
                    Line.SetValue(Value("ZipCode"), 18);
                    Line.SetValue(Value("City"), 19);
                    Line.SetValue(Value("Country"), 20);
                    Line.SetValue(Value("Phone1"), 29);
                    Line.SetValue(Value("E_Mail"), 33);
                    Records.Add(Line.Line);
                }
                Report(new ProcessInformation() { Id = Value("CardCode"), Level = strError == null ? InformationLevel.Info : InformationLevel.Error,
                    Msg = strError == null ? "Geschäftspartner exportiert" : "Geschäftspartner nicht exportiert", InnerMsg = strError ?? $"DATEV-Konto {strDatev}" });
            }
            new Functions().ReleaseCOM(ref rs);
            WriteFile("EXTF_Debitoren_Kreditoren.csv", SingleType.DebitorenKreditoren, FiscalYearStart(Settings.Start), Settings.Start, Settings.End, Records, Files);
        }

        /// <summary>
        /// The DATEV records of one journal entry. Two lines give one record (account and contra
        /// account); more lines give one record per line against the interim account, with the
        /// gross amount. Records are only returned when the entry has no error.
        /// </summary>
        internal List<DatevLineBuchungsstapel> GetRecords(Journal JEntry)
        {
            List<DatevLineBuchungsstapel> Records = new List<DatevLineBuchungsstapel>();
            List<JournalLine> Lines = JEntry.Lines;
            // Balance comes from the query as the sum of debits minus the sum of credits over all
            // lines; an entry that does not balance, or has fewer than two lines, gives no
            // records.
            if (JEntry.Balance != 0 || Lines.Count < 2)
            {
                JEntry.AddStatus(new DatevMainException("Journalbuchung ist nicht ausgeglichen", new Exception($"Differenz Soll - Haben: {JEntry.Balance}")), InformationLevel.Error);
                return Records;
            }

            // With lines sent to 9999 the VAT lines are booked on their own.
            bool bVatLines = Lines.Count == 2 || Lines.Any(x => x.GoTo9999);
            // Account errors are checked only on the lines that will become records.
            foreach (JournalLine JLine in Lines.Where(x => (bVatLines || !x.VatLine) && x.AccountError != null))
            {
                JEntry.AddStatus(new DatevMainException("Konto ohne gültige DATEV-Kontonummer", new Exception(JLine.AccountError)), InformationLevel.Error);
            }
            // Stops before any record is built when Status already holds an error.
            if (JEntry.Status.Any(x => x.Item2 == InformationLevel.Error))
            {
                return Records;
            }

            if (Lines.Count == 2)
            {
                // The contra account is the line with tax or cost centre, as DATEV takes BU key
                // and KOST from there.
                JournalLine Contra = Lines.FirstOrDefault(x => x.TAX1.Count > 0 || x.ProfitCode.Length > 0) ?? Lines[1];
                JournalLine Account = Lines.First(x => x != Contra);
                DatevLineBuchungsstapel Record = NewRecord(Account, JEntry);
                Record.SetContraValues(Contra);
                Record.AddAmount(Account);
                Record.AddAmount(Contra);
                // The amount and the Soll/Haben side come from the account line.
                Record.SetLineAmount(Account.DebCred, Account.Amount);
                Record.SetBU_SachV_FunkE(Account.DatevAutoA || Contra.DatevAutoA, Contra.TAX1.Concat(Account.TAX1).Select(x => x.TaxData).FirstOrDefault(x => x != null));
                // The mismatch is logged here, but the record is still added; the check at the end
                // discards all records of the entry.
                if (!Record.CheckAmount())
                {
                    JEntry.AddStatus(new DatevMainException("Journalbuchung ist nicht ausgeglichen", new Exception($"Soll {Record._AmountDebitor} - Haben {Record._AmountCreditor}")), InformationLevel.Error);
                }
                Records.Add(Record);
            }
            else
            {
                // VAT that cancels itself out (reverse charge) stays out of the gross amounts.
                DatevLineBuchungsstapel Check = NewRecord(Lines[0], JEntry);
                Lines.ForEach(x => Check.AddVat(x));
                bool bVatCredDebEquals = Check.CheckVat();
                foreach (JournalLine JLine in Lines.Where(x => bVatLines || !x.VatLine))
                {
                    // Gross: the line's amount plus the tax of its tax lines (tax on the other side subtracted).
                    JournalLinesMultiAccount MLine = new JournalLinesMultiAccount() { Account = JLine.Account, ProfitCode = JLine.ProfitCode, Project = JLine.Project,
                        SetNewAccount = JLine.SetNewAccount, NewAccount = JLine.NewAccount, NewContraAccount = JLine.NewContraAccount, DebCred = JLine.DebCred, Debit = JLine.Debit,
                        Credit = JLine.Credit, GrossSum = JLine.Amount + JLine.TAX1.Sum(x => x.CrditDebit == JLine.DebCred ? x.TaxSum : -x.TaxSum), VatCredDebEquals = bVatCredDebEquals };
                    // The gross is used only when the VAT does not cancel out and the line is
                    // neither sent to 9999 nor a tax line itself.
                    bool bLineGross = !MLine.VatCredDebEquals && !JLine.GoTo9999 && !JLine.VatLine;
                    DatevLineBuchungsstapel Record = NewRecord(JLine, JEntry);
                    Record.SetContraValues(MLine, !MLine.SetNewAccount);
                    Record.SetLineAmount(MLine.DebCred, bLineGross ? MLine.GrossSum : MLine.Amount);
                    Record.SetBU_SachV_FunkE(JLine.DatevAutoA, JLine.TAX1.Select(x => x.TaxData).FirstOrDefault(x => x != null), !JLine.GoTo9999);
                    // Lines moved to another account (FIX-LINE) do not touch the interim account.
                    if (!MLine.SetNewAccount)
                    {
                        // Adds the amount posted against the interim account; the postings have to
                        // balance there.
                        Check.AddAmount(MLine, bLineGross);
                    }
                    Records.Add(Record);
                }
                // A difference on the interim account means the tax could not be matched to the
                // lines, and the whole entry is rejected.
                if (!Check.CheckAmount())
                {
                    JEntry.AddStatus(new DatevMainException("Steuer der Journalbuchung konnte nicht zugeordnet werden", new Exception($"Differenz auf dem Interimskonto: {Check._AmountDebitor - Check._AmountCreditor}")), InformationLevel.Error);
                }
            }

            // Semi-manual accounts take the tax from the BU key: a tax code without a DATEV key
            // leaves the record without tax.
            foreach (JournalLine JLine in Lines.Where(x => !x.DatevAutoA && !x.VatLine && x.TAX1.Any(y => y.TaxData == null || !y.TaxData.TaxSignDatev.HasValue)))
            {
                JEntry.AddStatus(new DatevMainException("Steuerkennzeichen ohne DATEV BU-Schlüssel", new Exception($"Konto {JLine.Account}: {string.Join(", ", JLine.TAX1.Select(x => x.TaxCodeSAP).Distinct())}")), InformationLevel.Warning);
            }

            // Runs after every status entry has been added.
            foreach (DatevLineBuchungsstapel Record in Records)
            {
                Record.SetInfoFields(ref JEntry);
            }
            // Any error discards every record of the entry, so an entry is exported whole or not
            // at all.
            return JEntry.Status.Any(x => x.Item2 == InformationLevel.Error) ? new List<DatevLineBuchungsstapel>() : Records;
        }

        private DatevLineBuchungsstapel NewRecord(JournalLine JLine, Journal JEntry)
        {
            DatevLineBuchungsstapel Record = new DatevLineBuchungsstapel(ref _Log, SingleType.Buchungsstapel, Settings, JLine, JEntry);
            // Column 3 (WKZ Umsatz) is always EUR.
            Record.SetValue("EUR", 3);
            return Record;
        }

        #endregion

        #region HELPER

        private GetData NewGetData()
        {
            SAPbobsCOM.Company COMP = _COMP;
            GetData Data = new GetData(ref COMP, ref _Log, Settings);
            Data.ErrorOccurred += RaiseError;
            return Data;
        }

        private List<Journal> SelectJournals(GetData Data)
        {
            List<Journal> Journals = new List<Journal>();
            // Placeholders {0}-{8}: the date column RefDate or TaxDate; the run type as an int
            // (New 0, Complete 1, Delta 2); the finished run, or -1 when there is none; Start and
            // End as yyyyMMdd; and the kind flags. Complete takes only that run's line entries and
            // its 'W' error entries and ignores period and kind; Delta drops the entries already
            // held by uncanceled status-'5' runs.
            SAPbobsCOM.Recordset rs = Data.LoadSQLData(SQL_Journals, new object[] {
                Settings.ExportDatumstyp == ExportDateType.Buchungsdatum ? "RefDate" : "TaxDate",
                (int)Settings.RunType, Settings.FinishedDocEntry ?? -1,
                Settings.Start.ToString("yyyyMMdd", CultureInfo.InvariantCulture), Settings.End.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                Flag(Settings.AllJournalEntries), Flag(Settings.JournalSales), Flag(Settings.JournalPurchase), Flag(Settings.JournalManual) });
            for (rs.MoveFirst(); !rs.EoF; rs.MoveNext())
            {
                // Each Journal is built from the fields of the current row, ordered by TransId.
                Journals.Add(new Journal(rs.Fields));
            }
            new Functions().ReleaseCOM(ref rs);
            return Journals;
        }

        private object[] PartnerParams()
        {
            // The order matches {0} customers and {1} suppliers in SQL_Partners.
            return new object[] { Flag(Settings.Customers), Flag(Settings.Suppliers) };
        }

        private static int Flag(bool Value)
        {
            return Value ? 1 : 0;
        }

        /// <summary>
        /// Start of the fiscal year (from Settings.FiscalStart on, a year each) that holds Date.
        /// </summary>
        private DateTime FiscalYearStart(DateTime Date)
        {
            DateTime Start = Settings.FiscalStart.Date;
            // Example: FiscalStart 2020-07-01 and Date 2024-03-15 give 2024-07-01, which is after
            // Date, so the result is 2023-07-01; Date 2024-08-01 gives 2024-07-01.
            Start = Start.AddYears(Date.Year - Start.Year);
            return Start > Date ? Start.AddYears(-1) : Start;
        }

        /// <summary>
        /// One ProcessInformation from the messages of a record: the worst level, the messages
        /// joined; without messages the record was written.
        /// </summary>
        private static ProcessInformation Information(string Id, List<Tuple<Exception, InformationLevel>> Status, string Msg, string InnerMsg)
        {
            // With no messages, the given Msg and InnerMsg are used; otherwise they are replaced,
            // so an entry that has only a warning reports the warning text instead.
            if (Status.Count == 0)
            {
                return new ProcessInformation() { Id = Id, Level = InformationLevel.Info, Msg = Msg, InnerMsg = InnerMsg };
            }
            return new ProcessInformation()
            {
                Id = Id,
                Level = Status.Max(x => x.Item2),
                Msg = string.Join("; ", Status.Select(x => x.Item1.Message).Distinct()),
                InnerMsg = string.Join("; ", Status.Select(x => x.Item1.InnerException?.Message).Where(x => x != null))
            };
        }

        /// <summary>
        /// Writes a DATEV file: EXTF header, column titles, records; nothing when there are no
        /// records.
        /// </summary>
        private void WriteFile(string FileName, SingleType Type, DateTime FiscalStart, DateTime From, DateTime To, List<string> Records, List<string> Files)
        {
            // Nothing is written after an error, so a failed run leaves no partial set of new
            // files.
            if (Records.Count == 0 || Failed)
            {
                return;
            }
            // Header texts are always quoted, even when empty, unlike DatevLine, which leaves
            // empty values unquoted.
            Func<string, int, string> Text = (Value, Length) => "\"" + new Functions().CutString((Value ?? string.Empty).Replace('"', '\''), Length) + "\"";
            // Elements left null are written as empty fields by string.Join, so the header always
            // has 31 fields.
            string[] Header = new string[31];
            Header[0] = "\"EXTF\"";
            Header[1] = "700";
            Header[2] = Type.Category.ToString();
            Header[3] = Text(Type.FormatName, 50);
            Header[4] = Type.FormatVersion.ToString();
            // The creation time is local time, down to milliseconds.
            Header[5] = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            Header[7] = Text(Settings.DFVCode, 2);
            Header[8] = Text(Settings.UserName, 25);
            Header[10] = Settings.ConsultantId.ToString();
            Header[11] = Settings.ClientId.ToString();
            Header[12] = FiscalStart.ToString("yyyyMMdd");
            Header[13] = Settings.Sachkontennummernlaenge;
            Header[14] = From.ToString("yyyyMMdd");
            Header[15] = To.ToString("yyyyMMdd");
            Header[16] = Text(Settings.Description, 30);
            Header[18] = "1";
            Header[21] = Text("EUR", 3);

            string strPath = Path.Combine(_ExportPath, FileName);
            try
            {
                // Layout: the header line, then the column titles (Skip(1) drops the null
                // placeholder at index 0), then the records, each ending in CRLF; an existing file
                // with the same name is overwritten.
                File.WriteAllText(strPath, string.Join("\r\n", new[] { string.Join(";", Header), string.Join(";", Type.Columns.Skip(1).Select(x => x.Title)) }.Concat(Records)) + "\r\n", Ansi);
                // A path is added only after the write succeeded.
                Files.Add(strPath);
            }
            catch (Exception ex)
            {
                RaiseError(ErrorType.Export, $"{strPath}: {ex.Message}");
            }
        }

        private void StartWorker(Action Work)
        {
            // LongRunning lets the scheduler give the work its own thread instead of a pool
            // thread.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    Work();
                }
                catch (Exception ex)
                {
                    _Log.WriteError(ex, GetType().Name);
                    RaiseError(ErrorType.ProgramFail, $"{GetType().Name} - {ex.Message}");
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// The first error of a run is raised; after it the run raises nothing more.
        /// </summary>
        private void RaiseError(ErrorType Type, string Message)
        {
            // Only the caller that sees 0 goes on, so two tasks (such as the Started task and the
            // worker) can never both raise an error.
            if (Interlocked.Exchange(ref _Failed, 1) == 0)
            {
                _Log.WriteError(Message, GetType().Name);
                ErrorOccurred?.Invoke(Type, Message);
            }
        }

        #endregion
    }
}
