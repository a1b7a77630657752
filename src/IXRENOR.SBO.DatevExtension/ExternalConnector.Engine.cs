using System;
using System.IO;
using SAP_Datev_AdddOn.Configuration;

namespace IXRENOR.SBO.DatevExtension
{
    partial class ExternalConnector
    {
        /// <summary>
        /// Builds the DATEV engine for the current run: it writes into the run's folder below the
        /// company's attachments folder, gets the run's settings and reports to the callbacks of this
        /// connector. The flags of an earlier count or export are reset.
        /// </summary>
        private void InitializeConnector()
        {
            bExceptionThrown = false;
            bCounterFinishedAccounts = false;
            bCounterFinishedPartners = false;
            bCounterFinishedJournals = false;

            string sAttachPath = Convert.ToString(sboRef.sboDI.SBOExecuteCommandSingleValue("SELECT [AttachPath] FROM dbo.[OADP]"));
            oExport = sboEntry.InitDll(Path.Combine(sAttachPath, "DATEV", CurrentDatevRun.RunId));
            oExport.Settings = GetSettings(CurrentDatevRun, sboRef.SBO_Company.UserName);
            oExport.TaskStateEvent += ExportTaskState;
            oExport.EndOfWorkEvent += ExportEndOfWork;
            oExport.ErrorOccurred += ExportErrorOccurred;
            oExport.CountersEvent += ExportCountersEvent;
        }

        /// <summary>
        /// The engine's settings of a run: its period, types and default settings.
        /// </summary>
        internal static B1Values GetSettings(DatevRun oRun, string sUserName)
        {
            return new B1Values
            {
                ConsultantId = oRun.ConsultantId ?? 0,
                ClientId = oRun.ClientId ?? 0,
                DFVCode = oRun.DFVCode ?? "",
                Sachkontennummernlaenge = Convert.ToString(oRun.GLAccountLength),
                DatevIterim = oRun.InterimAccount ?? "",
                // The cost dimension is the 3eddim combo's value, 1 to 5; empty means the first.
                ExportDimension = string.IsNullOrEmpty(oRun.CostAccountDimension) ? Dimensions.Dimension1 : (Dimensions)(int.Parse(oRun.CostAccountDimension) - 1),
                ExportDatumstyp = oRun.ByDocumentDate ? ExportDateType.Belegdatum : ExportDateType.Buchungsdatum,
                Start = oRun.Start ?? DateTime.MinValue,
                End = oRun.End ?? DateTime.MinValue,
                FiscalStart = oRun.FiscalStart ?? DateTime.MinValue,
                Description = oRun.Description ?? "",
                UserName = sUserName,
                JournalEntries = oRun.JournalEntries,
                GLAccounts = oRun.GLAccounts,
                Customers = oRun.Customers,
                Suppliers = oRun.Suppliers,
                AllJournalEntries = oRun.AllJournalEntries,
                JournalSales = oRun.JournalSales,
                JournalPurchase = oRun.JournalPurchase,
                JournalManual = oRun.JournalManual,
                RunType = oRun.RunType == DatevRunType.ExitingRunComplete ? RunType.Complete
                    : oRun.RunType == DatevRunType.ExistingRunDelta ? RunType.Delta : RunType.New,
                FinishedDocEntry = oRun.FinishedDocEntry,
                DocEntry = oRun.DocEntry
            };
        }
    }
}
