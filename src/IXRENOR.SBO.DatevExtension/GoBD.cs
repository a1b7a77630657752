/*
 * Runs a dialog that sets up and starts a GoBD export for a date range. OpenForm brings an already
 * open form to the front, or builds a new one from its translated definition and defaults the date
 * type to "D". ItemEvent acts on button presses once SAP has handled them: item "10" stores a
 * chosen folder in the "path" data source, and "run" checks the form's values, starts the export
 * on a background task and closes the form at once. The export reports back only through the two
 * callbacks, which write the outcome to the status bar. All UI access goes through sboRef, which
 * is read from the SBOEntry passed to the constructor.
 */
using SAP_Datev_AdddOn;
using SAP_Datev_AdddOn.Configuration;
using SAPbouiCOM;
using SAPbobsCOM;
using IXRENOR.SBO.DatevExtension.Properties;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace IXRENOR.SBO.DatevExtension
{
    class GoBD
    {
        internal enum DateType
        {
            DocDate,
            TaxDate
        }

        /// <summary>
        /// OpenForm looks the form up by this value before creating one under it, so opening it a
        /// second time selects the existing form instead of adding another.
        /// </summary>
        internal const string FormType = "SAPDATGOBD";

        internal SAPbobsCOM.Company _COMP;
        internal SAPbouiCOM.Application _APP;

        SBOEntry sboEntry;
        /// <summary>
        /// Read through sboEntry on every access, so each use sees what the entry holds at that
        /// moment.
        /// </summary>
        private ISBORef sboRef { get { return sboEntry.sboRef; } }

        internal string FormCode = Resources.SAPDATGOBD;

        public GoBD(SBOEntry oEntry, SAPbobsCOM.Company oComp, SAPbouiCOM.Application oAPP)
        {
            _COMP = oComp;
            _APP = oAPP;
            sboEntry = oEntry;
        }

        /// <summary>
        /// Handles the item events of the form.
        /// </summary>
        /// <param name="FormUID">The form uid.</param>
        /// <param name="pVal">The event data.</param>
        internal bool ItemEvent(string FormUID, ref SAPbouiCOM.ItemEvent pVal)
        {
           
            // Never changed below, so every event is passed on and SAP's own handling is never
            // cancelled.
            bool bRTVal = true;
            SAPbouiCOM.Form oForm;
            switch (pVal.EventType)
            {
                case BoEventTypes.et_ITEM_PRESSED:
                    switch (pVal.ItemUID)
                    {
                        case "10":
                            // The folder prompt is shown only after the press, never in the
                            // before-action pass.
                            if (pVal.BeforeAction)
                            {
                                break;
                            }
                            oForm = sboRef.SBO_Application.Forms.Item(FormUID);
                            GetPath(oForm);
                            break;
                        case "run":
                            if (!pVal.BeforeAction)
                            {
                                oForm = sboRef.SBO_Application.Forms.Item(FormUID);
                                DoExport(oForm);
                            }
                            break;
                    }
                    break;
            }
            return bRTVal;
        }

        internal void OpenForm()
        {
            SAPbouiCOM.Form oForm = null;

            try
            {
                // Forms.Item throws when no form with this ID is open, and the catch block below
                // is the path that creates the form.
                oForm = sboRef.SBO_Application.Forms.Item(FormType);
                oForm.Select();
            }
            catch
            {
                oForm = sboRef.sboUI.CreateFormDynamic(sboEntry.GetTranslationFormByName(FormType), FormType);

                oForm.Freeze(true);
                // Both settings are made on separate pool tasks. The continuation starts only when
                // both have finished, then clicks item "6", the field DoExport also focuses when
                // the from-date is missing, and unfreezes the form.
                Task.Factory.ContinueWhenAll(new[] { Task.Factory.StartNew(() => { ((ComboBox)oForm.Items.Item("4").Specific).ExpandType = BoExpandType.et_DescriptionOnly; }), Task.Factory.StartNew(() => { oForm.DataSources.UserDataSources.Item("type").ValueEx = "D"; }) }, tasks => { oForm.Items.Item("6").Click(); oForm.Freeze(false); });
            }
        }

        /// <summary>
        /// Gets the path.
        /// </summary>
        /// <param name="oForm">The o form.</param>
        private void GetPath(SAPbouiCOM.Form oForm)
        {
            // An empty result leaves any path chosen earlier in place.
            string sPath = sboRef.sboHelp.GetDirectoryPath("");
            if (!string.IsNullOrEmpty(sPath))
            {
                oForm.DataSources.UserDataSources.Item("path").ValueEx = sPath;
            }
        }

        private void DoExport(SAPbouiCOM.Form oForm)
        {
            var sFrom = oForm.DataSources.UserDataSources.Item("from").ValueEx;
            // Each check stops at the first failure and, where it applies, moves focus to the
            // field at fault, so the export never starts with partial input.
            if (string.IsNullOrEmpty(sFrom))
            {
                sboRef.SBO_Application.StatusBar.SetText(sboEntry.GetTranslationMessage("Bitte geben Sie das Datum von ein."), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                oForm.Items.Item("6").Click();
                return;
            }
            var sTo = oForm.DataSources.UserDataSources.Item("to").ValueEx;
            if (string.IsNullOrEmpty(sTo))
            {
                sboRef.SBO_Application.StatusBar.SetText(sboEntry.GetTranslationMessage("Bitte geben Sie das Datum bis ein."), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                oForm.Items.Item("7").Click();
                return;
            }

            // Dates are parsed only after both values are known to be non-empty.
            DateTime dtFrom = sboRef.sboHelp.GetDateFromSBODataSource(sFrom);
            DateTime dtTo = sboRef.sboHelp.GetDateFromSBODataSource(sTo);

            // Only a reversed range is rejected; a range whose end equals its start passes and
            // exports a single day.
            if (dtTo < dtFrom)
            {
                sboRef.SBO_Application.StatusBar.SetText(sboEntry.GetTranslationMessage("Datum bis darf nicht kleiner als Datum von sein."), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                oForm.Items.Item("7").Click();
                return;
            }

            var sPath = oForm.DataSources.UserDataSources.Item("path").ValueEx;
            if (string.IsNullOrEmpty(sPath))
            {
                sboRef.SBO_Application.StatusBar.SetText(sboEntry.GetTranslationMessage("Bitte wählen Sie einen Exportpfad aus."), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                return;
            }

            if (!System.IO.Directory.Exists(sPath))
            {
                sboRef.SBO_Application.StatusBar.SetText(sboEntry.GetTranslationMessage("Exportpfad existiert nicht."), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                return;
            }

            // The date type (D posting date, T document date) chooses the date the range filters.
            var sType = oForm.DataSources.UserDataSources.Item("type").ValueEx;
            Export oExport = sboEntry.InitDll(sPath);
            // Any value other than "T", including the default "D" set in OpenForm, selects the
            // posting date.
            oExport.Settings.ExportDatumstyp = sType == "T" ? ExportDateType.Belegdatum : ExportDateType.Buchungsdatum;

            // The first argument is true only when the company's XML export type is edp_SAPHeader.
            // The call runs on a pool task, so this method returns at once and results arrive
            // through the two callbacks.
            Task.Factory.StartNew(() => oExport.DoExportGoBD(_COMP.XmlExportType == BoDiExportXmlEnum.edp_SAPHeader, DoExecute: true, UseThread: true, dtFrom: dtFrom, dtTo: dtTo, SendEndOfWork: new GoBD_EventHandler(GoBD_SendEndOfWork), ErrorOccured: new GoBD_ErrorOccurred(GoBD_ErrorOccurred)));

            // The form closes without waiting for the export, so the callbacks report only through
            // the status bar and message box.
            oForm.Close();
        }

        void GoBD_ErrorOccurred(ErrorType eType, string sError)
        {
            // eType and sError are not used; every error shows the same translated message.
            sboRef.SBO_Application.StatusBar.SetText(sboEntry.GetTranslationMessage("Fehler beim exportieren."), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
        }

        void GoBD_SendEndOfWork(GoBD_ReturnObject oResult)
        {
            // If any file was not created, only a warning is shown and the method returns, so the
            // list of created files appears only when every file was written.
            if (oResult.FilesNotCreated.Count > 0)
            {
                sboRef.SBO_Application.StatusBar.SetText(sboEntry.GetTranslationMessage("Es konnten nicht alle Dateien erstellt werden."), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Warning);
                return;
            }
            else
            {
                sboRef.SBO_Application.StatusBar.SetText(sboEntry.GetTranslationMessage("Export erfolgreich ausgeführt."), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Success);
            }


            string sMsg = "GoBD Export abgeschlossen!\nFolgende Dateien wurden erstellt:\n";
            sMsg += string.Join("\n", oResult.FilesCreated);

            sboRef.SBO_Application.MessageBox(sMsg);
        }
    }
}
