/*
 * Runs a one-off DATEV journal export outside the wizard. The constructor hands Run to a worker
 * task. Run builds a DatevRun from the stored defaults, the span of all posting periods and the
 * attachments folder, turns it into engine settings through ExternalConnector.GetSettings, and
 * starts the Export. The user learns the outcome only through message boxes, from the end-of-work
 * event, the error event or the catch block. Each recordset is released right after its values are
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using SAP_Datev_AdddOn;
using SAPbobsCOM;

namespace IXRENOR.SBO.DatevExtension
{
    /// <summary>
    /// Exports all journal entries of the company in the DATEV format, one Buchungsstapel file per
    /// fiscal year (posting periods), with the default settings of @SAPDATEVCONF, into the company's
    /// attachments folder. It starts when it is created, works on a worker thread and tells the user
    /// when it has finished.
    /// </summary>
    internal class OldDataExport
    {
        private readonly SAPbouiCOM.Application oApplication;
        private readonly SAPbobsCOM.Company oCompany;

        public OldDataExport(SAPbouiCOM.Application oApp, SAPbobsCOM.Company oComp)
        {
            oApplication = oApp;
            oCompany = oComp;
            // Both fields are set before the task starts, because Run reads them on the worker
            // thread. The constructor returns without waiting for the export.
            Task.Factory.StartNew(Run);
        }

        private void Run()
        {
            try
            {
                var oRun = new DatevRun { JournalEntries = true, AllJournalEntries = true, RunType = DatevRunType.NewRun, Description = "DATEV Export (Altdaten)" };
                var oSettings = Query("SELECT * FROM \"@SAPDATEVCONF\" WHERE \"Code\" = '1'");
                // Without the settings row there are no consultant or client numbers, so the
                // export stops after telling the user.
                if (oSettings.RecordCount == 0)
                {
                    Marshal.ReleaseComObject(oSettings);
                    oApplication.MessageBox("DATEV Export (Altdaten): Es sind keine DATEV Einstellungen gespeichert. Bitte legen Sie zuerst einen DATEV Lauf an.");
                    return;
                }
                oRun.ConsultantId = Convert.ToInt32(oSettings.Fields.Item("U_CONSID").Value);
                oRun.ClientId = Convert.ToInt32(oSettings.Fields.Item("U_CLIENTID").Value);
                oRun.DFVCode = Convert.ToString(oSettings.Fields.Item("U_DFVCODE").Value);
                oRun.GLAccountLength = Convert.ToInt32(oSettings.Fields.Item("U_GLLENGTH").Value);
                oRun.InterimAccount = Convert.ToString(oSettings.Fields.Item("U_INTACC").Value);
                oRun.CostAccountDimension = Convert.ToString(oSettings.Fields.Item("U_COSTDIMENSION").Value);
                Marshal.ReleaseComObject(oSettings);

                // The posting periods span the fiscal years; the engine writes a file per year.
                var oPeriods = Query("SELECT MIN(\"F_RefDate\") AS \"FromDate\", MAX(\"T_RefDate\") AS \"ToDate\" FROM \"OACP\"");
                // Start and FiscalStart both take the first day of the earliest period, and End
                // takes the last day of the latest period, so the run covers every period. The MIN
                // and MAX aggregate yields a single row.
                oRun.Start = oRun.FiscalStart = Convert.ToDateTime(oPeriods.Fields.Item("FromDate").Value);
                oRun.End = Convert.ToDateTime(oPeriods.Fields.Item("ToDate").Value);
                Marshal.ReleaseComObject(oPeriods);

                var oPath = Query("SELECT \"AttachPath\" FROM \"OADP\"");
                string sPath = Convert.ToString(oPath.Fields.Item(0).Value);
                Marshal.ReleaseComObject(oPath);
                var oExport = new Export(oCompany, sPath);
                oExport.Settings = ExternalConnector.GetSettings(oRun, oCompany.UserName);
                oExport.EndOfWorkEvent += EndOfWork;
                // Engine errors arrive through this event, and exceptions thrown in Run reach the
                // catch below. Both show the same message prefix.
                oExport.ErrorOccurred += (eType, sMessage) => oApplication.MessageBox("DATEV Export (Altdaten) fehlgeschlagen: " + sMessage);
                oExport.DoExport();
            }
            catch (Exception ex)
            {
                oApplication.MessageBox("DATEV Export (Altdaten) fehlgeschlagen: " + ex.Message);
            }
        }

        private void EndOfWork(ExportType eType, List<string> sFiles, bool bSuccess, int iCount)
        {
            oApplication.MessageBox(string.Format("DATEV Export (Altdaten) abgeschlossen: {0} Journalbuchungen.\nFolgende Dateien wurden erstellt:\n{1}", iCount, string.Join("\n", sFiles)));
        }

        /// <summary>
        /// The recordset is returned still holding its query result. The caller reads its fields
        /// and then releases it with Marshal.ReleaseComObject.
        /// </summary>
        private Recordset Query(string sQuery)
        {
            var oRecordset = (Recordset)oCompany.GetBusinessObject(BoObjectTypes.BoRecordset);
            oRecordset.DoQuery(sQuery);
            return oRecordset;
        }
    }
}
