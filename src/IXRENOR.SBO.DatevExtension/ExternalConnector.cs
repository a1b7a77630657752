/*
 * Runs a DATEV export for an SAP Business One wizard form. It first gets record counts from the
 * export object, then runs the export and writes each per-record message into child tables of the
 * run, a log file and attachment rows. CallCountFunction and CallExportFunction start the work,
 * and the handlers in the callbacks region receive counts, messages, completion and errors. The
 * handlers share state through the counter, flag and list fields. Queued messages are drained by
 * SaveAccounts, SaveJournals and SavePartners. Any error sets bExceptionThrown, which ends every
 * polling loop and makes most handlers return at once.
 */
using SAPbouiCOM;
using IXRENOR.Infrastructure;
using IXRENOR.UDOConnector;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SAP_Datev_AdddOn;
using System.Data;
using SAPbobsCOM;
using System.Threading;
using System.IO;
using System.Text;
using System.Globalization;

namespace IXRENOR.SBO.DatevExtension
{
    partial class ExternalConnector
    {
        /// <summary>
        /// Export object whose GetCounters, DoExport and SetExportFlag drive the run; it is used
        /// after InitializeConnector.
        /// </summary>
        SAP_Datev_AdddOn.Export oExport;
        /// <summary>
        /// Wizard form of the current call; handlers write counters, buttons and the progress bar
        /// to it, so it must be set before any handler fires.
        /// </summary>
        SAPbouiCOM.Form oForm;
        DatevRun CurrentDatevRun;
        /// <summary>
        /// True only while a real export is running, as opposed to a count-only call;
        /// ExportCountersEvent uses it to decide whether counts go to the form.
        /// </summary>
        internal bool bExportStarted = false;
        /// <summary>
        /// When true and no export runs, ExportCountersEvent copies each count into the form fields
        /// 4cust, 4jour and 4glacc.
        /// </summary>
        bool bSetCountersToForm = false;
        /// <summary>
        /// Expected record totals from the count handler; their sum is the 100 percent base in
        /// CalculateProgressBar.
        /// </summary>
        internal int iExpectedAccounts = 0;
        internal int iExpectedPartners = 0;
        internal int iExpectedJournals = 0;
        /// <summary>
        /// Records already written by the Save methods; their sum over the expected totals gives
        /// the progress percent.
        /// </summary>
        int iActualAccounts = 0;
        int iActualPartners = 0;
        int iActualJournals = 0;
        /// <summary>
        /// Set when the count for that type has arrived; CallExportFunction waits until all three
        /// are true before exporting.
        /// </summary>
        bool bCounterFinishedAccounts = false;
        bool bCounterFinishedPartners = false;
        bool bCounterFinishedJournals = false;
        /// <summary>
        /// True while the export of that type is still running; cleared in ExportEndOfWork and
        /// polled by the Save loops.
        /// </summary>
        bool bExportAccountsStarted = false;
        bool bExportPartnersStarted = false;
        bool bExportJournalsStarted = false;

        /// <summary>
        /// Ablageliste der Abrechnung bevor mit in die Datenbank gespeichert wird, da im Callback
        /// keine Insert-Statements ausgeführt werden können
        /// </summary>
        List<ProcessInformation> oProcessAccounts = new List<ProcessInformation>();
        /// <summary>
        /// Ablageliste der Abrechnung bevor mit in die Datenbank gespeichert wird, da im Callback
        /// keine Insert-Statements ausgeführt werden können
        /// </summary>
        List<ProcessInformation> oProcessPartners = new List<ProcessInformation>();
        /// <summary>
        /// Ablageliste der Abrechnung bevor mit in die Datenbank gespeichert wird, da im Callback
        /// keine Insert-Statements ausgeführt werden können
        /// </summary>
        List<ProcessInformation> oProcessJournals = new List<ProcessInformation>();
        /// <summary>
        /// Every processed message per type, kept after its row is written so SaveAttachments can
        /// build the log file from it.
        /// </summary>
        List<ProcessInformation> oLogAccounts = new List<ProcessInformation>();
        List<ProcessInformation> oLogPartners = new List<ProcessInformation>();
        List<ProcessInformation> oLogJournals = new List<ProcessInformation>();
        /// <summary>
        /// Files to record in the attachment table: export files from successful types plus the
        /// written log file.
        /// </summary>
        List<Attachment> oAttachments = new List<Attachment>();

        /// <summary>
        /// Next VisOrder per table; the matching LineId is this value plus one, and info and error
        /// rows count separately.
        /// </summary>
        int iLineIdAccounts = 0;
        int iLineIdPartners = 0;
        int iLineIdJournals = 0;
        int iLineIdAccountErrors = 0;
        int iLineIdPartnerErrors = 0;
        int iLineIdJournalErrors = 0;
        /// <summary>
        /// Set by any failure; stops the waits, the Save loops and the attachment step.
        /// </summary>
        bool bExceptionThrown = false;
        /// <summary>
        /// Start and end of the export, used for the log header and its duration line.
        /// </summary>
        DateTime dtStart = DateTime.MinValue;
        DateTime dtEnd = DateTime.MinValue;
        DateTime dtSaved = DateTime.MinValue;
        /// <summary>
        /// Folder returned by DoExport; SaveAttachments writes Log.txt there.
        /// </summary>
        string sCurrentExportPath = "";
        /// <summary>
        /// One file to be recorded as an attachment row, with its path and kind.
        /// </summary>
        class Attachment
        {
            public string Path { get; set; }
            public DatevAttachmentType Type { get; set; }
        }

        /// <summary>
        /// Shortcut to the application, company and data interface objects held by the entry
        /// object.
        /// </summary>
        private ISBORef sboRef
        {
            get { return sboEntry.sboRef; }
        }
        private SBOEntry sboEntry
        {
            get;
            set;
        }
        /// <summary>
        /// Keeps the entry object, which supplies translations, logging, the wizard form and the
        /// data connector.
        /// </summary>
        public ExternalConnector(SBOEntry oEntry)
        {
            sboEntry = oEntry;
        }

        /// <summary>
        /// Zählen der zu exportierenden Datensätze vornehmen
        /// </summary>
        public void CallCountFunction(SAPbouiCOM.Form oForm, DatevRun currentDatevRun, bool bSetToForm)
        {
            //externen Zugriff auf Exportlauf ausschließen 
            bExportStarted = false;
            // Count-only mode: counts arrive later in ExportCountersEvent, which writes them to
            // the form if bSetToForm is true.
            bSetCountersToForm = bSetToForm;
            this.oForm = oForm;
            this.CurrentDatevRun = currentDatevRun;
            //Button beenden sperren (Aufruf über SaveDataProc reduzieren)
            oForm.Items.Item("next").Enabled = false;
            // Reset the three shown counts to 0 so stale numbers do not stay visible while the new
            // counts arrive.
            oForm.DataSources.UserDataSources.Item("4cust").ValueEx = "0";
            oForm.DataSources.UserDataSources.Item("4jour").ValueEx = "0";
            oForm.DataSources.UserDataSources.Item("4glacc").ValueEx = "0";
            //Button beenden sperren (Aufruf über SaveDataProc reduzieren)
            oForm.Items.Item("next").Enabled = false;

            // Errors are only logged here; setting bExceptionThrown also stops later handlers from
            // acting on this run.
            try
            {
                InitializeConnector();
                oExport.GetCounters();
            }
            catch (Exception ex)
            {
                bExceptionThrown = true;
                sboEntry.LogOnly(LogType.Error, "CallCountFunction" + ex.Message);
            }

        }
        /// <summary>
        /// Eigentlichen Export-Aufruf ausführen!
        /// </summary>
        public void CallExportFunction(SAPbouiCOM.Form oForm, DatevRun currentDatevRun)
        {
            // The user sees this before the long wait for counts and the export itself begin.
            sboRef.SBO_Application.StatusBar.SetText(sboEntry.GetTranslationMessage("Exportlauf wurde gestartet ..."), BoMessageTime.bmt_Long, BoStatusBarMessageType.smt_Warning);
            this.oForm = oForm;
            //externen Zugriff auf Exportlauf freigeben 
            bExportStarted = true;
            // Counts must not overwrite the form fields during a real export, so form output is
            // turned off.
            bSetCountersToForm = false;
            this.oForm = oForm;
            this.CurrentDatevRun = currentDatevRun;
            // Every per-run counter, flag and list is reset so messages from an earlier run on
            // this instance cannot mix in.
            iActualAccounts = 0;
            iActualPartners = 0;
            iActualJournals = 0;
            // A type counts as started only if the run selects it, so unselected types never hold
            // up the end check in ExportEndOfWork; partners cover both customers and suppliers.
            bExportAccountsStarted = currentDatevRun.GLAccounts;
            bExportPartnersStarted = currentDatevRun.Customers || currentDatevRun.Suppliers;
            bExportJournalsStarted = currentDatevRun.JournalEntries;
            oProcessAccounts = new List<ProcessInformation>();
            oProcessPartners = new List<ProcessInformation>();
            oProcessJournals = new List<ProcessInformation>();
            oLogAccounts = new List<ProcessInformation>();
            oLogJournals = new List<ProcessInformation>();
            oLogPartners = new List<ProcessInformation>();
            oAttachments = new List<Attachment>();
            iLineIdAccounts = 0;
            iLineIdPartners = 0;
            iLineIdJournals = 0;
            iLineIdAccountErrors = 0;
            iLineIdPartnerErrors = 0;
            iLineIdJournalErrors = 0;

            try
            {
                InitializeConnector();
                // Counts are fetched again even after a count-only call, because the expected
                // totals are the base for the progress bar.
                oExport.GetCounters();
                // Polls every 200 ms until all three counts are in. An error ends the wait early,
                // and the export is then skipped.
                while (!bCounterFinishedAccounts || !bCounterFinishedJournals || !bCounterFinishedPartners)
                {
                    if (bExceptionThrown)
                        break;
                    Thread.Sleep(200);
                }
                dtStart = DateTime.Now;
                if (!bExceptionThrown)
                {
                    // Child tables of this run are cleared before DoExport, so rows from an
                    // earlier export of the same run are removed before new rows are inserted.
                    sboEntry.subUDOConnector.ClearChildTables(this.CurrentDatevRun.DocEntry.Value);
                    // The returned folder is kept for the log file; the per-record messages arrive
                    // meanwhile through the callback handlers.
                    this.sCurrentExportPath = oExport.DoExport();
                }
                if (bExceptionThrown)
                {
                    sboRef.SBO_Application.StatusBar.SetText(sboEntry.GetTranslationMessage("Fehler bei Ausführung!"), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                }
            }
            catch (Exception ex)
            {
                // Marking the failure stops the Save loops and the waits in the handlers as well.
                bExceptionThrown = true;
                sboRef.SBO_Application.StatusBar.SetText(sboEntry.GetTranslationMessage("Fehler bei Ausführung: ") + ex.Message, BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                sboEntry.LogOnly(LogType.Error, "CallCountFunction" + ex.Message);
            }
        }

        /// <summary>
        /// Exporteprotokoll abschließen, offiziell als exportiert markieren
        /// </summary>
        internal bool FinishRun(SAPbouiCOM.Form oForm, DatevRun currentDatevRun)
        {
            // The form and run are refreshed first because the export object may read them while
            // it sets the exported flag; its result is returned to the caller.
            this.CurrentDatevRun = currentDatevRun;
            this.oForm = oForm;
            return oExport.SetExportFlag();
        }
        #region Callbacks vom Export
        /// <summary>
        /// Receives a batch of per-record messages for one type and queues them. When the batch
        /// comes with state Started, it calls the matching Save method. That method keeps draining
        /// the queue until the type ends, so this call blocks that long.
        /// </summary>
        private void ExportTaskState(ExportType eType, TaskState eState, int iCount, System.Collections.Generic.List<ProcessInformation> oInformation)
        {
            if (bExceptionThrown)
                return;
            switch (eType)
            {
                case ExportType.Journals:
                    // The lock guards the append against the Save loop reading and removing items
                    // from the same list.
                    lock (oProcessJournals)
                        oProcessJournals.AddRange(oInformation);
                    //DoJournalEntries schließt immer mit dem Status Started ab (also muss beendet werden!!!)
                    if (eState == TaskState.Started)
                    {
                        // Later batches for a type also reach this point; their items are picked
                        // up by the Save loop that is already draining the list.
                        SaveJournals();
                    }
                    break;
                case ExportType.Customers:/*Partner*/
                    lock (oProcessPartners)
                        oProcessPartners.AddRange(oInformation);
                    //DoPartners schließt immer mit dem Status Started ab (also muss beendet werden!!!)
                    if (eState == TaskState.Started)
                    {
                        SavePartners();
                    }
                    break;
                case ExportType.GLAccounts:/*Konten*/
                    lock (oProcessAccounts)
                        oProcessAccounts.AddRange(oInformation);
                    //DoGLAccounts schließt immer mit dem Status Started ab (also muss beendet werden!!!)
                    if (eState == TaskState.Started)
                    {
                        SaveAccounts();
                    }
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Called once per export type when it is done. Files are collected only when bSuccess is true;
        /// the run is finished only after the last selected type reports.
        /// </summary>
        private void ExportEndOfWork(ExportType eType, System.Collections.Generic.List<string> sFiles, bool bSuccess, int iCount)
        {
            // Each case clears that type's running flag, which lets its Save loop exit once the
            // list is empty. Files are recorded only when bSuccess is true.
            switch (eType)
            {
                case ExportType.GLAccounts:
                    bExportAccountsStarted = false;
                    if (bSuccess)
                        foreach (string sFile in sFiles)
                            oAttachments.Add(new Attachment { Path = sFile, Type = DatevAttachmentType.GLAccountsFile });
                    break;
                case ExportType.Journals:
                    bExportJournalsStarted = false;
                    if (bSuccess)
                        foreach (string sFile in sFiles)
                            oAttachments.Add(new Attachment { Path = sFile, Type = DatevAttachmentType.JournalEntriesFile });
                    break;
                case ExportType.Customers:
                    bExportPartnersStarted = false;
                    if (bSuccess)
                        foreach (string sFile in sFiles)
                            oAttachments.Add(new Attachment { Path = sFile, Type = DatevAttachmentType.CustomersFile});
                    break;
                default:
                    break;
            }
            //Jetzt werden alle zwischengespeicherten Meldungen aufgezeichnet
            //dazu muss erstens der Export von allen Typen beendet sein
            //und zweitens die Change-Liste leer sein
            //Erst danach darf die Aufzeichnung abgeschlossen werden!
            if (!bExportPartnersStarted && !bExportAccountsStarted && !bExportJournalsStarted)
            {
                // The end time is taken when the last type reports, before the wait for the
                // message lists to drain.
                dtEnd = DateTime.Now;
                // Polls every 500 ms until the Save loops have written every queued message; an
                // error ends the wait so the form is not left waiting forever.
                while (oProcessAccounts.Count != 0 ||
                    oProcessJournals.Count != 0 ||
                    oProcessPartners.Count != 0)
                {
                    if (bExceptionThrown)
                        break;
                    Thread.Sleep(500);
                }
                dtSaved = DateTime.Now;
                // The run is marked as no longer working before the final progress update and
                // before the attachments are written.
                bExportStarted = false;
                sboEntry.subWizardForm.bCurrentRunIsWorking = false;
                CalculateProgressBar();
                //Speichern der Logdateien in die Attachment-Tabelle
                SaveAttachments();
                sboEntry.subUDOConnector.GetExistingDatevRun(oForm, this.CurrentDatevRun.DocEntry.Value);
                //Die Schaltflächen "< Zurück" "Weiter > " werden für den im Ablauf nicht benötigten Button "Weiter >" gesperrt und für den nachstehenden "Beenden" entsperrt.
                SAPbouiCOM.Button oButton;
                oButton = (SAPbouiCOM.Button)oForm.Items.Item("next").Specific;
                oButton.Caption = sboEntry.GetTranslationValue("&Beenden");
                sboEntry.subWizardForm.SetButtons(oForm, true);
                //Der Reihe nach werden in der Reihenfolge
                // "Export"
                // "Assistent"
                // "Buchungszeitraum und Konten"
                // die Ordner auf weiss (Export) und nicht überwacht (Assistent und Buchungszeitraum) gesetzt.
                sboEntry.subWizardForm.SetFolders(oForm, true);
                // The overview pane is filled after ExportDone is set, so it shows the run as
                // exported.
                sboEntry.subWizardForm.CurrentDatevRun.ExportDone = true;
                sboEntry.subWizardForm.FillOverviewPane(oForm);
                // The form's id is added to the list at most once, even when several runs end on
                // the same form.
                if (!sboEntry.subWizardForm.sCheckFolderUids.Contains(oForm.UniqueID))
                    sboEntry.subWizardForm.sCheckFolderUids.Add(oForm.UniqueID);
                //fertig
                sboRef.SBO_Application.StatusBar.SetText(sboEntry.GetTranslationMessage("Exportlauf wurde beendet."), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Success);
            }
        }

        /// <summary>
        /// Builds a German message for the error kind, flags the run as failed and unlocks the
        /// wizard buttons. It then logs the message and shows it in a message box. An unknown kind
        /// leaves the message empty.
        /// </summary>
        private void ExportErrorOccurred(ErrorType eType, string sError)
        {
            string sMessage = "";
            switch (eType)
            {
                case ErrorType.ProgramFail:
                    sMessage = string.Format("Die DATEV Schnittstelle hat einen Programmfehler ausgelöst: {0}", sError);
                    break;
                case ErrorType.Export:
                    sMessage = string.Format("Die DATEV Schnittstelle hat einen Verzeichnisfehler ausgelöst: {0}", sError);
                    break;
                case ErrorType.noEntries:
                    sMessage = string.Format("Die DATEV Schnittstelle hat einen Leerlauffehler ausgelöst: {0}", sError);
                    break;
                case ErrorType.Directory:
                    sMessage = string.Format("Die DATEV Schnittstelle hat einen Verzeichnisfehler ausgelöst: {0}", sError);
                    break;
                default:
                    break;
            }
            // This flag makes the other handlers return early and ends every polling loop.
            bExceptionThrown = true;
            bExportStarted = false;
            sboEntry.subWizardForm.bCurrentRunIsWorking = false;
            sboEntry.subWizardForm.SetButtons(oForm, true);
            sboEntry.LogOnly(LogType.Error, sMessage);
            sboRef.SBO_Application.MessageBox(sMessage, 1, "", "", "");
        }

        /// <summary>
        /// Stores the expected count for one type and marks that count as done. In count-only mode
        /// with form output on, it also shows the count on the form. Once all three counts are in
        /// and no export runs, it enables the finish button.
        /// </summary>
        private void ExportCountersEvent(ExportType eType, int iCount)
        {
            if (bExceptionThrown)
                return;
            switch (eType)
            {
                case ExportType.Customers:
                    iExpectedPartners = iCount;
                    bCounterFinishedPartners = true;
                    break;
                case ExportType.Journals:
                    iExpectedJournals = iCount;
                    bCounterFinishedJournals = true;
                    break;
                case ExportType.GLAccounts:
                    iExpectedAccounts = iCount;
                    bCounterFinishedAccounts = true;
                    break;
                default:
                    break;
            }
            // During an export the counts serve only as the progress base, so the form fields stay
            // unchanged.
            if (!bExportStarted && bSetCountersToForm)
            {
                switch (eType)
                {
                    case ExportType.Customers:
                        oForm.DataSources.UserDataSources.Item("4cust").ValueEx = iCount.ToString();
                        break;
                    case ExportType.Journals:
                        oForm.DataSources.UserDataSources.Item("4jour").ValueEx = iCount.ToString();
                        break;
                    case ExportType.GLAccounts:
                        oForm.DataSources.UserDataSources.Item("4glacc").ValueEx = iCount.ToString();
                        break;
                    default:
                        break;
                }

            }
            // Example: counts arrive for Customers, then Journals, then GLAccounts; only the third
            // call finds all three flags true and enables the button.
            if (this.bCounterFinishedPartners && this.bCounterFinishedJournals && this.bCounterFinishedAccounts && !bExportStarted)
            {
                sboEntry.subWizardForm.SetFinishButton(oForm);
            }
        }
        #endregion
        /// <summary>
        /// Prepares free text for a quoted SQL literal and for the log. Single quotes are doubled
        /// and square brackets become curly braces, so O'Brien [A] becomes O''Brien {A}. Null gives
        /// an empty string.
        /// </summary>
        private string ReplaceSigns(object oValue)
        {
            if (oValue == null)
                return "";
            string sRetVal = oValue.ToString();
            sRetVal = sRetVal.Replace("'", "''");
            sRetVal = sRetVal.Replace("[", "{");
            sRetVal = sRetVal.Replace("]", "}");
            return sRetVal;
        }
        /// <summary>
        /// Only doubles single quotes, so an id like A'1 is stored as A'1 after the literal is
        /// parsed; null gives an empty string.
        /// </summary>
        private string EscapeQuotes(object oValue)
        {
            if (oValue == null)
                return "";
            return oValue.ToString().Replace("'", "''");
        }
        /// <summary>
        /// Renders a value as an integer for an unquoted SQL value, e.g. " 42" becomes 42. A
        /// non-integer or empty value throws a FormatException, which the caller's catch logs.
        /// </summary>
        private string FormatInteger(object oValue)
        {
            string sValue = Convert.ToString(oValue, CultureInfo.InvariantCulture);
            return long.Parse(sValue, NumberStyles.Integer, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Die Meldungen aus dem Export zu den Konten in die Datenbank schreiben
        /// </summary>
        private void SaveAccounts()
        {
            if (bExceptionThrown)
                return;
            // The loop keeps running while the export is still producing, and sleeps 200 ms
            // whenever the queue is empty.
            while (bExportAccountsStarted || oProcessAccounts.Count > 0)
            {
                if (bExceptionThrown)
                    return;
                if (oProcessAccounts.Count.Equals(0))
                {
                    Thread.Sleep(200);
                    continue;
                }
                ProcessInformation item;
                // Only the head is read under the lock; it is removed in finally, after the
                // insert, so ExportEndOfWork still sees the item as pending while it is being
                // written.
                lock (oProcessAccounts)
                    item = oProcessAccounts.First();
                try
                {
                    string sQuery = "";
                    if (item.Level == InformationLevel.Info)
                    {
                        // First info row of a run gets LineId 1 and VisOrder 0, the next LineId 2
                        // and VisOrder 1.
                        sQuery = string.Format(
                            @"INSERT INTO dbo.[{0}]
                 ([DocEntry]
                 ,[LineId]
                 ,[VisOrder]
                 ,[Object]
                 ,[U_INTACCOUNT]
                 ,[U_TEXT]
                 ,[U_DETAIL])
              VALUES
                  ({1}
                  ,{2}
                  ,{3}
                  ,'SAPDATEVRUN'
                  ,'{4}'
                  ,'{5}'
                  ,'{6}')",
                            "@SAPDATEVLINES2",
                            this.CurrentDatevRun.DocEntry.Value,
                            iLineIdAccounts + 1, iLineIdAccounts,
                            EscapeQuotes(item.Id),
                            ReplaceSigns(item.Msg),
                            ReplaceSigns(item.InnerMsg)
                            );

                        iLineIdAccounts++;
                    }
                    else
                    {
                        // Error
                        sQuery = string.Format(
                            @"INSERT INTO dbo.[{0}]
                 ([DocEntry]
                 ,[LineId]
                 ,[VisOrder]
                 ,[Object]
                 ,[U_CONFIRM]
                 ,[U_INTACCOUNT]
                 ,[U_TEXT]
                 ,[U_DETAIL]
                 ,[U_TYPE])
              VALUES
                  ({1}
                  ,{2}
                  ,{3}
                  ,'SAPDATEVRUN'
                  ,'N'
                  ,'{4}'
                  ,'{5}'
                  ,'{6}'
                  ,'{7}')",
                            "@SAPDATEVERROR2",
                            this.CurrentDatevRun.DocEntry.Value,
                            iLineIdAccountErrors + 1, iLineIdAccountErrors,
                            EscapeQuotes(item.Id),
                            ReplaceSigns(item.Msg),
                            ReplaceSigns(item.InnerMsg),
                            item.Level == InformationLevel.Error ? "E" : "W");

                        iLineIdAccountErrors++;
                    }
                    sboRef.sboDI.SBOExecuteCommand(sQuery);
                }
                catch (Exception ex)
                {
                    sboEntry.LogOnly(LogType.Error, "SaveAccounts:" + ex.Message);
                }
                finally
                {
                    iActualAccounts++;
                    oLogAccounts.Add(item);
                    lock (oProcessAccounts)
                        oProcessAccounts.Remove(item);
                    CalculateProgressBar();
                }
            }
        }
        /// <summary>
        /// Die Meldungen aus dem Export zu den Buchungen in die Datenbank schreiben
        /// </summary>
        private void SaveJournals()
        {
            if (bExceptionThrown)
                return;
            while (bExportJournalsStarted || oProcessJournals.Count > 0)
            {
                if (bExceptionThrown)
                    return;
                if (oProcessJournals.Count.Equals(0))
                {
                    Thread.Sleep(200);
                    continue;
                }
                ProcessInformation item;
                lock (oProcessJournals)
                    item = oProcessJournals.First();
                try
                {
                    string sQuery = "";
                    if (item.Level == InformationLevel.Info)
                    {
                        // The journal number is inserted as a number, so a non-numeric id makes
                        // FormatInteger throw. That item is then logged as an error and skipped
                        // without a row.
                        sQuery = string.Format(
                            @"INSERT INTO dbo.[{0}]
                 ([DocEntry]
                 ,[LineId]
                 ,[VisOrder]
                 ,[Object]
                 ,[U_JOURNALENTRY]
                 ,[U_TEXT]
                 ,[U_DETAIL])
              VALUES
                  ({1}
                  ,{2}
                  ,{3}
                  ,'SAPDATEVRUN'
                  ,{4}
                  ,'{5}'
                  ,'{6}')",
                            "@SAPDATEVLINES",
                            this.CurrentDatevRun.DocEntry.Value,
                            iLineIdJournals + 1, iLineIdJournals,
                            FormatInteger(item.Id),
                            ReplaceSigns(item.Msg),
                            ReplaceSigns(item.InnerMsg)
                            );

                        iLineIdJournals++;
                    }
                    else
                    {
                        // Error
                        sQuery = string.Format(
                            @"INSERT INTO dbo.[{0}]
                 ([DocEntry]
                 ,[LineId]
                 ,[VisOrder]
                 ,[Object]
                 ,[U_CONFIRM]
                 ,[U_JOURNALENTRY]
                 ,[U_TEXT]
                 ,[U_DETAIL]
                 ,[U_TYPE])
              VALUES
                  ({1}
                  ,{2}
                  ,{3}
                  ,'SAPDATEVRUN'
                  ,'N'
                  ,{4}
                  ,'{5}'
                  ,'{6}'
                  ,'{7}')",
                            "@SAPDATEVERROR",
                            this.CurrentDatevRun.DocEntry.Value,
                            iLineIdJournalErrors + 1, iLineIdJournalErrors,
                            FormatInteger(item.Id),
                            ReplaceSigns(item.Msg),
                            ReplaceSigns(item.InnerMsg),
                            item.Level == InformationLevel.Error ? "E" : "W");

                        iLineIdJournalErrors++;
                    }
                    sboRef.sboDI.SBOExecuteCommand(sQuery);
                }
                catch (Exception ex)
                {
                    sboEntry.LogOnly(LogType.Error, "SaveJournals:" + ex.Message);
                }
                finally
                {
                    iActualJournals++;
                    oLogJournals.Add(item);
                    lock (oProcessJournals)
                        oProcessJournals.Remove(item);
                    CalculateProgressBar();
                }
            }
        }
        /// <summary>
        /// Die Meldungen aus dem Export zu den Partnern in die Datenbank schreiben
        /// </summary>
        private void SavePartners()
        {
            if (bExceptionThrown)
                return;
            while (bExportPartnersStarted || oProcessPartners.Count > 0)
            {
                if (bExceptionThrown)
                    return;
                if (oProcessPartners.Count.Equals(0))
                {
                    Thread.Sleep(200);
                    continue;
                }
                ProcessInformation item;
                lock (oProcessPartners)
                    item = oProcessPartners.First();
                try
                {
                    string sQuery = "";
                    if (item.Level == InformationLevel.Info)
                    {
                        // Name and type are read from OCRD by the partner code at insert time; if
                        // no partner has that code, both subqueries give NULL.
                        sQuery = string.Format(
                            @"INSERT INTO dbo.[{0}]
                 ([DocEntry]
                 ,[LineId]
                 ,[VisOrder]
                 ,[Object]
                 ,[U_CARDCODE]
                 ,[U_CARDNAME]
                 ,[U_CARDTYPE]
                 ,[U_TEXT]
                 ,[U_DETAIL])
              VALUES
                  ({1}
                  ,{2}
                  ,{3}
                  ,'SAPDATEVRUN'
                  ,'{4}'
                  ,(SELECT [CardName] from dbo.[OCRD] WHERE [CardCode] = '{4}')
                  ,(SELECT [CardType] from dbo.[OCRD] WHERE [CardCode] = '{4}')
                  ,'{5}'
                  ,'{6}')",
                            "@SAPDATEVLINES3",
                            this.CurrentDatevRun.DocEntry.Value,
                            iLineIdPartners + 1, iLineIdPartners,
                            EscapeQuotes(item.Id),
                            ReplaceSigns(item.Msg),
                            ReplaceSigns(item.InnerMsg)
                            );
                        iLineIdPartners++;
                    }
                    else
                    {
                        // Error
                        sQuery = string.Format(
                            @"INSERT INTO dbo.[{0}]
                 ([DocEntry]
                 ,[LineId]
                 ,[VisOrder]
                 ,[Object]
                 ,[U_CONFIRM]
                 ,[U_CARDCODE]
                 ,[U_CARDNAME]
                 ,[U_CARDTYPE]
                 ,[U_TEXT]
                 ,[U_DETAIL]
                 ,[U_TYPE])
              VALUES
                  ({1}
                  ,{2}
                  ,{3}
                  ,'SAPDATEVRUN'
                  ,'N'
                  ,'{4}'
                  ,(SELECT [CardName] from dbo.[OCRD] WHERE [CardCode] = '{4}')
                  ,(SELECT [CardType] from dbo.[OCRD] WHERE [CardCode] = '{4}')
                  ,'{5}'
                  ,'{6}'
                  ,'{7}')",
                            "@SAPDATEVERROR3",
                            this.CurrentDatevRun.DocEntry.Value,
                            iLineIdPartnerErrors + 1, iLineIdPartnerErrors,
                            EscapeQuotes(item.Id),
                            ReplaceSigns(item.Msg),
                            ReplaceSigns(item.InnerMsg),
                            item.Level == InformationLevel.Error ? "E" : "W");

                        iLineIdPartnerErrors++;
                    }
                    sboRef.sboDI.SBOExecuteCommand(sQuery);
                }
                catch (Exception ex)
                {
                    sboEntry.LogOnly(LogType.Error, "SavePartners:" + ex.Message);
                }
                finally
                {
                    iActualPartners++;
                    oLogPartners.Add(item);
                    lock (oProcessPartners)
                        oProcessPartners.Remove(item);
                    CalculateProgressBar();
                }
            }
        }
        /// <summary>
        /// Die Meldungen in die Attachements schreiben
        /// </summary>
        private void SaveAttachments()
        {
            if (bExceptionThrown)
                return;

            var sbLogFile = new StringBuilder();
            #region Header
            sbLogFile.AppendLine(sboEntry.GetTranslationMessage("Export DATEV gestartet: ") + this.dtStart.ToString());
            sbLogFile.AppendLine(sboEntry.GetTranslationMessage("Export DATEV beendet: ") + this.dtEnd.ToString());
            TimeSpan span = this.dtEnd - this.dtStart;
            // The span is turned into a DateTime to read its parts, e.g. 1 h 5 min 9 s is written
            // as 01:05:09.
            DateTime time = new DateTime(span.Ticks);
            string duration = string.Format(@"{0}{1}:{2}{3}:{4}{5}",
                    time.Hour < 10 ? "0" : ""
                , time.Hour
                , time.Minute < 10 ? "0" : ""
                , time.Minute
                , time.Second < 10 ? "0" : ""
                , time.Second);
            sbLogFile.AppendLine(sboEntry.GetTranslationMessage("Export DATEV Dauer (hh:MM:ss): ") + duration);
            sbLogFile.AppendLine();
            #endregion

            #region Journals
            // Journals, accounts and partners each get a section only if messages of that kind
            // exist. Each lists errors, warnings and successes with a count after each group, then
            // the total.
            if (oLogJournals.Count > 0)
            {
                sbLogFile.AppendLine(this.sboEntry.GetTranslationMessage("Export Journalbuchungen"));
                sbLogFile.AppendLine();
                sbLogFile.AppendLine(this.sboEntry.GetTranslationMessage("Fehler"));
                try
                {
                    foreach (var msg in oLogJournals.Where(j => j.Level == InformationLevel.Error))
                    {
                        sbLogFile.AppendLine(string.Format("Journalbuchung: {0} - {1} - {2}", msg.Id, ReplaceSigns(msg.Msg), ReplaceSigns(msg.InnerMsg)));
                    }
                }
                catch (Exception ex)
                {
                    sboEntry.LogOnly(LogType.Error, ex.Message);
                }
                sbLogFile.AppendLine(string.Format("{0}: {1}", sboEntry.GetTranslationMessage("Anzahl mit Fehler"), oLogJournals.Count(j => j.Level == InformationLevel.Error)));
                sbLogFile.AppendLine();
                sbLogFile.AppendLine(this.sboEntry.GetTranslationMessage("Warnungen"));
                try
                {
                    foreach (var msg in oLogJournals.Where(j => j.Level == InformationLevel.Warning))
                    {
                        sbLogFile.AppendLine(string.Format("Journalbuchung: {0} - {1} - {2}", msg.Id, ReplaceSigns(msg.Msg), ReplaceSigns(msg.InnerMsg)));
                    }
                }
                catch (Exception ex)
                {
                    sboEntry.LogOnly(LogType.Error, ex.Message);
                }
                sbLogFile.AppendLine(string.Format("{0}: {1}", sboEntry.GetTranslationMessage("Anzahl mit Warnungen"), oLogJournals.Count(j => j.Level == InformationLevel.Warning)));
                sbLogFile.AppendLine();
                sbLogFile.AppendLine(this.sboEntry.GetTranslationMessage("Erfolgreich"));
                try
                {
                    foreach (var msg in oLogJournals.Where(j => j.Level == InformationLevel.Info))
                    {
                        sbLogFile.AppendLine(string.Format("Journalbuchung: {0} - {1} - {2}", msg.Id, ReplaceSigns(msg.Msg), ReplaceSigns(msg.InnerMsg)));
                    }
                }
                catch (Exception ex)
                {
                    sboEntry.LogOnly(LogType.Error, ex.Message);
                }
                sbLogFile.AppendLine(string.Format("{0}: {1}", sboEntry.GetTranslationMessage("Anzahl erfolgreich exportiert"), oLogJournals.Count(j => j.Level == InformationLevel.Info)));
                sbLogFile.AppendLine();
                sbLogFile.AppendLine(string.Format("{0}: {1}", sboEntry.GetTranslationMessage("Anzahl Journalbuchungen"), oLogJournals.Count));
                sbLogFile.AppendLine();
                sbLogFile.AppendLine();
            }
            #endregion
            #region Accounts
            if (oLogAccounts.Count > 0)
            {
                sbLogFile.AppendLine(this.sboEntry.GetTranslationMessage("Export Konten"));
                sbLogFile.AppendLine();
                sbLogFile.AppendLine(this.sboEntry.GetTranslationMessage("Fehler"));
                try
                {
                    foreach (var msg in oLogAccounts.Where(j => j.Level == InformationLevel.Error))
                    {
                        sbLogFile.AppendLine(string.Format("Konto: {0} - {1} - {2}", msg.Id, ReplaceSigns(msg.Msg), ReplaceSigns(msg.InnerMsg)));
                    }
                }
                catch (Exception ex)
                {
                    sboEntry.LogOnly(LogType.Error, ex.Message);
                }
                sbLogFile.AppendLine(string.Format("{0}: {1}", sboEntry.GetTranslationMessage("Anzahl mit Fehler"), oLogAccounts.Count(j => j.Level == InformationLevel.Error)));
                sbLogFile.AppendLine();
                sbLogFile.AppendLine(this.sboEntry.GetTranslationMessage("Warnungen"));
                try
                {
                    foreach (var msg in oLogAccounts.Where(j => j.Level == InformationLevel.Warning))
                    {
                        sbLogFile.AppendLine(string.Format("Konto: {0} - {1} - {2}", msg.Id, ReplaceSigns(msg.Msg), ReplaceSigns(msg.InnerMsg)));
                    }
                }
                catch (Exception ex)
                {
                    sboEntry.LogOnly(LogType.Error, ex.Message);
                }
                sbLogFile.AppendLine(string.Format("{0}: {1}", sboEntry.GetTranslationMessage("Anzahl mit Warnungen"), oLogAccounts.Count(j => j.Level == InformationLevel.Warning)));
                sbLogFile.AppendLine();
                sbLogFile.AppendLine(this.sboEntry.GetTranslationMessage("Erfolgreich"));
                try
                {
                    foreach (var msg in oLogAccounts.Where(j => j.Level == InformationLevel.Info))
                    {
                        sbLogFile.AppendLine(string.Format("Konto: {0} - {1} - {2}", msg.Id, ReplaceSigns(msg.Msg), ReplaceSigns(msg.InnerMsg)));
                    }
                }
                catch (Exception ex)
                {
                    sboEntry.LogOnly(LogType.Error, ex.Message);
                }
                sbLogFile.AppendLine(string.Format("{0}: {1}", sboEntry.GetTranslationMessage("Anzahl erfolgreich exportiert"), oLogAccounts.Count(j => j.Level == InformationLevel.Info)));
                sbLogFile.AppendLine();
                sbLogFile.AppendLine(string.Format("{0}: {1}", sboEntry.GetTranslationMessage("Anzahl Konten"), oLogAccounts.Count));
                sbLogFile.AppendLine();
                sbLogFile.AppendLine();
            }
            #endregion
            #region Partner
            if (oLogPartners.Count > 0)
            {
                sbLogFile.AppendLine(this.sboEntry.GetTranslationMessage("Export Geschäftspartner"));
                sbLogFile.AppendLine();
                sbLogFile.AppendLine(this.sboEntry.GetTranslationMessage("Fehler"));
                try
                {
                    foreach (var msg in oLogPartners.Where(j => j.Level == InformationLevel.Error))
                    {
                        sbLogFile.AppendLine(string.Format("Geschäftspartner: {0} - {1} - {2}", msg.Id, ReplaceSigns(msg.Msg), ReplaceSigns(msg.InnerMsg)));
                    }
                }
                catch (Exception ex)
                {
                    sboEntry.LogOnly(LogType.Error, ex.Message);
                }
                sbLogFile.AppendLine(string.Format("{0}: {1}", sboEntry.GetTranslationMessage("Anzahl mit Fehler"), oLogPartners.Count(j => j.Level == InformationLevel.Error)));
                sbLogFile.AppendLine();
                sbLogFile.AppendLine(this.sboEntry.GetTranslationMessage("Warnungen"));
                try
                {
                    foreach (var msg in oLogPartners.Where(j => j.Level == InformationLevel.Warning))
                    {
                        sbLogFile.AppendLine(string.Format("Geschäftspartner: {0} - {1} - {2}", msg.Id, ReplaceSigns(msg.Msg), ReplaceSigns(msg.InnerMsg)));
                    }
                }
                catch (Exception ex)
                {
                    sboEntry.LogOnly(LogType.Error, ex.Message);
                }
                sbLogFile.AppendLine(string.Format("{0}: {1}", sboEntry.GetTranslationMessage("Anzahl mit Warnungen"), oLogPartners.Count(j => j.Level == InformationLevel.Warning)));
                sbLogFile.AppendLine();
                sbLogFile.AppendLine(this.sboEntry.GetTranslationMessage("Erfolgreich"));
                try
                {
                    foreach (var msg in oLogPartners.Where(j => j.Level == InformationLevel.Info))
                    {
                        sbLogFile.AppendLine(string.Format("Geschäftspartner: {0} - {1} - {2}", msg.Id, ReplaceSigns(msg.Msg), ReplaceSigns(msg.InnerMsg)));
                    }
                }
                catch (Exception ex)
                {
                    sboEntry.LogOnly(LogType.Error, ex.Message);
                }
                sbLogFile.AppendLine(string.Format("{0}: {1}", sboEntry.GetTranslationMessage("Anzahl erfolgreich exportiert"), oLogPartners.Count(j => j.Level == InformationLevel.Info)));
                sbLogFile.AppendLine();
                sbLogFile.AppendLine(string.Format("{0}: {1}", sboEntry.GetTranslationMessage("Anzahl Geschäftspartner"), oLogPartners.Count));
                sbLogFile.AppendLine();
                sbLogFile.AppendLine();
            }
            #endregion
            // Always true, since the header lines are added first.
            if (sbLogFile.Length > 0)
            {
                var sPath = "";
                // The log goes to the export folder; if that is unknown, it goes next to the first
                // export file. If both are missing, the path stays empty and Log.txt is resolved
                // against the current directory.
                if (!string.IsNullOrEmpty(sCurrentExportPath))
                    sPath = sCurrentExportPath;
                else if (oAttachments.Count > 0)
                    sPath = Path.GetDirectoryName(oAttachments.FirstOrDefault().Path);
                try
                {
                    var sPathOfFile = Path.Combine(sPath, "Log.txt");
                    File.WriteAllText(sPathOfFile, sbLogFile.ToString(), Encoding.UTF8);
                    oAttachments.Add(new Attachment { Type = DatevAttachmentType.LogFile, Path = sPathOfFile });
                }
                catch (Exception ex)
                {
                    // A failed log write only shows a status message; the export files already
                    // collected are still recorded below.
                    sboRef.SBO_Application.StatusBar.SetText(sboEntry.GetTranslationMessage("Logdatei konnte nicht gespeichert werden: ") + ex.Message, BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                }
            }

            #region Files
            // Rows start at LineId 1 and VisOrder 0, in the order the files were collected, with
            // the log file last.
            int iPosition = 0;
            foreach (var oAttachment in oAttachments)
            {
                string sPath = oAttachment.Path;
                FileInfo f = new FileInfo(sPath);
                string sQuery = "";
                // The placeholders are not in order: U_TYPE gets {10}, the attachment kind, and
                // U_CLIENT gets {9}, the CLIENTNAME variable. U_SIZE is whole kilobytes, e.g. 3000
                // bytes gives 2.
                sQuery = string.Format(@"INSERT INTO dbo.[{0}]
                 ([DocEntry]
                 ,[LineId]
                 ,[VisOrder]
                 ,[Object]
                 ,[U_COMMENT]
                 ,[U_CREATED]
                 ,[U_CREATEDBY]
                 ,[U_FILENAME]
                 ,[U_PATH]
                 ,[U_SIZE]
                 ,[U_TITLE]
                 ,[U_TYPE]
                 ,[U_CLIENT])
           VALUES
                 ({1}
                 ,{2}
                 ,{3}
                 , 'SAPDATEVRUN'
                 , NULL
                 , '{4}'
                 , '{5}'
                 , '{6}'
                 , '{7}'
                 , {8}
                 , NULL
                 , '{10}'
                 , '{9}')", "@SAPDATEVATTACH",
                    CurrentDatevRun.DocEntry.Value, iPosition + 1, iPosition, sboRef.sboHelp.GetSBODataSourceDate(DateTime.Today),
                    EscapeQuotes(sboRef.SBO_Company.UserName), ReplaceSigns(System.IO.Path.GetFileName(sPath)), ReplaceSigns(sPath),
                    f.Length / 1024, EscapeQuotes(System.Environment.GetEnvironmentVariable("CLIENTNAME")), oAttachment.Type.ToString());
                iPosition++;
                sboRef.sboDI.SBOExecuteCommand(sQuery);
            }
            #endregion
        }
        /// <summary>
        /// Turns records written over records expected into a percent and pushes it to the wizard
        /// progress bar. The bar changes only when the new value is more than 5 points above the
        /// stored one, or first reaches 100. Failures are only logged.
        /// </summary>
        private void CalculateProgressBar()
        {
            try
            {
                int iExpectedValues = iExpectedAccounts + iExpectedJournals + iExpectedPartners;
                // With no expected records the base becomes 1, avoiding division by zero; any
                // written record then gives 100.
                if (iExpectedValues == 0)
                    iExpectedValues = 1;
                int iCurrentValues = iActualAccounts + iActualJournals + iActualPartners;
                // Example: 3 accounts, 2 journals and 5 partners expected, 4 written: 100 * 4 / 10
                // = 40. The stored value of 30 is 10 below it, so the bar updates.
                int iNewPercentPart = 100 * iCurrentValues / iExpectedValues;
                // More records than counted are capped at 100 percent.
                if (iNewPercentPart > 100) iNewPercentPart = 100;
                if ((iNewPercentPart - sboEntry.subWizardForm.iCurrentPercentRun) > 5 ||
                    ((iNewPercentPart == 100) && (sboEntry.subWizardForm.iCurrentPercentRun != 100)))
                {
                    sboEntry.subWizardForm.iCurrentPercentRun = iNewPercentPart;
                    sboEntry.subWizardForm.SetProgressBar(oForm);
                }
            }
            catch (Exception ex)
            {
                sboEntry.LogOnly(LogType.Error, "CalculateProgressBar:" + ex.Message);
            }
        }
    }
}
