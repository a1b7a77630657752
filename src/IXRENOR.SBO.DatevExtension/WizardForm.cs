/*
 * Handles SAP Business One UI API events for a multi-step wizard form that sets up, runs and
 * reviews export runs, and hands each case to helper methods in the rest of the partial class.
 * Most handlers act only in the after-action phase and start their work with
 * Task.Factory.StartNew, so the handler returns at once and the form stays usable. The form is
 * fetched again by UID from the application each time. State shared across events includes the
 * current step, the current run and the list of loaded runs, the working flag that blocks resize
 * and close, the selected views of panes 5 and 6, and a doc entry that DataEvent captures and the
 * "1" button handler then uses. Two maps of pane-3 item UIDs tell the validate handler which items
 * must be written back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;

namespace IXRENOR.SBO.DatevExtension
{
    /// <summary>
    /// This class wraps the custom SBO-Wizard form. Most of the methods are wrapped into an async task to guarantee that the form/application stays responsive at any time. This is specially important since the user can open other forms while a datev export is running.
    /// </summary>
    internal partial class WizardForm
    {
        internal const string FormType = "SAPDATEV";
        internal const string TableNameDefinition = "@SAPDATEVCONF";

        internal string FormCode = Properties.Resources.SAPDATEV;
        //The number of steps a Datev-Wizard has - should be used to do some validation on last step or to disable button.
        private int iMaxSteps = 4;
        //Here was the datev runs will be stored when loaded from the UDO - used for example to fill SavedDatevRunTable
        internal List<DatevRun> DatevRuns = new List<DatevRun>();
        //The current step in the SBO-Wizard
        private int iCurrentStep;
        internal List<string> sCheckFolderUids = new List<string>();
        bool bFormLoad;
        /// <summary>
        /// Read by the series combo handler and the copy button, and appended to DatevRuns after an
        /// added run is reloaded; those handlers dereference it directly.
        /// </summary>
        internal DatevRun CurrentDatevRun;
        private UDODefinition CurrentUdo;
        internal int iCurrentPercentRun = 0;
        /// <summary>
        /// While true, the before-action of both resize and close returns false, so the user can
        /// neither resize nor close the form during a run.
        /// </summary>
        internal bool bCurrentRunIsWorking = false;
        /// <summary>
        /// Set in the before-action of button "2"; the close handler checks it to decide whether to
        /// reroute the close through a click on "2".
        /// </summary>
        private bool bButton2Pressed = false;
        /// <summary>
        /// Keys are form item UIDs and values are field names of the DB data source. Two radio
        /// pairs share one field each: 3raall and 3ratype both map to U_ALLTYPES, and 3radocd and
        /// 3rapost both map to U_DATETYPE.
        /// </summary>
        private Dictionary<string, string> oPane3Items = new Dictionary<string, string>();
        //FormItems in Pane3 which don't belong to the datev run (=settings)
        private Dictionary<string, string> oPane3SettingItems = new Dictionary<string, string>();

        //Remmbers which item (which is an CFL-Trigger) was right clicked to look up the corresponding field in CFL
        private string sRightClickItem = "";
        private int iRightClickRow = -1;
        private string sSetFocusUid = "";
        private SBOEntry sboEntry;
        /// <summary>
        /// Forwards to sboEntry.sboRef on every access, so it always reflects what the entry holds
        /// at call time; sboEntry is set once in the constructor.
        /// </summary>
        private ISBORef sboRef
        {
            get
            {
                return sboEntry.sboRef;
            }
        }
        //Keeps track of the last selected exported data tyle to identify when a new view should be filled
        private int iCurrentExportedDataView = 1;
        /// <summary>
        /// Same role as iCurrentExportedDataView, but for the error data grids in pane 6; both
        /// start at view 1.
        /// </summary>
        private int iCurrentErrorDataView = 1;
        //Track the added datev to load it directly when form mode is switched
        private int iAddedDocEntry = -1;

        /// <summary>
        /// Stores the entry and fills both item maps. The validate handler relies on these keys,
        /// and Dictionary.Add throws on a duplicate key, so each UID may appear only once in each
        /// map.
        /// </summary>
        public WizardForm(SBOEntry oEntry)
        {
            sboEntry = oEntry;

            oPane3Items.Add("3cbstatus", "U_STATUS");
            oPane3Items.Add("3cbseries", "Series");
            oPane3Items.Add("3eddesc", "U_DESC");
            oPane3Items.Add("3chgl", "U_GLACCOUNTS");
            oPane3Items.Add("3chcust", "U_CUSTOMERS");
            oPane3Items.Add("3chsupp", "U_SUPPLIERS");
            oPane3Items.Add("3chjournal", "U_JOURNALS"); 
            oPane3Items.Add("3raall", "U_ALLTYPES");
            oPane3Items.Add("3ratype", "U_ALLTYPES");
            oPane3Items.Add("3radocd", "U_DATETYPE");
            oPane3Items.Add("3rapost", "U_DATETYPE");
            oPane3Items.Add("3edstart", "U_START");
            oPane3Items.Add("3edend", "U_END");
            oPane3Items.Add("3edfiscal", "U_STARTFISCAL");
            oPane3Items.Add("3cbsales", "U_SALES");
            oPane3Items.Add("3cbpurch", "U_PURCHASE");
            oPane3Items.Add("3cbmanual", "U_MANUAL");
            oPane3Items.Add("3chedit", "3edit");

            // Unlike oPane3Items, the values here name user data sources rather than DB fields, as
            // the choose-from-list handler shows by writing to user data source "3intacc".
            oPane3SettingItems.Add("3edcid", "3conid");
            oPane3SettingItems.Add("3edcname", "3cname");
            oPane3SettingItems.Add("3edclid", "3clid");
            oPane3SettingItems.Add("3eddfv", "3dfv");
            oPane3SettingItems.Add("3edgllen", "3gllen");
            oPane3SettingItems.Add("3edintacc", "3intacc");
            oPane3SettingItems.Add("3eddim", "3dim");
        }

        /// <summary>
        /// Returns false to cancel a before-action event. Only two cases ever return false: resize
        /// while a run is working, and close.
        /// </summary>
        internal bool ItemEvent(string FormUID, ref SAPbouiCOM.ItemEvent pVal)
        {
            bool bReturn = true;
            switch(pVal.EventType)
             {
                // Resize is vetoed in the before phase only while a run is working; the resize
                // itself is applied in the after phase.
                case SAPbouiCOM.BoEventTypes.et_FORM_RESIZE:
                    //Prevent resizing while run is working
                    if (pVal.BeforeAction && bCurrentRunIsWorking)
                    {
                        return false;
                    }
                    //Otherwise resize the form and all grids
                    else if (!pVal.BeforeAction)
                    {
                        SAPbouiCOM.Form oForm = sboRef.SBO_Application.Forms.Item(FormUID);
                        this.ResizeForm(oForm);
                    }
                    break;

                case SAPbouiCOM.BoEventTypes.et_ITEM_PRESSED:
                    switch (pVal.ItemUID)
                    {
                        // ResetRun starts on a worker and is not awaited, so it may still be
                        // running while CheckCurrentStep and SetStep execute on this thread.
                        case "next":
                            if (!pVal.BeforeAction)
                            {
                                    SAPbouiCOM.Form oForm = sboRef.SBO_Application.Forms.Item(FormUID);
                                    Task.Factory.StartNew(() => this.ResetRun(oForm));
                                    if (!this.CheckCurrentStep(oForm))
                                    {
                                        // This break leaves only the inner switch, so a rejected
                                        // step keeps iCurrentStep unchanged and the form stays
                                        // where it is.
                                        break;
                                    }
                                    // The step advances only after CheckCurrentStep accepts the
                                    // current one; for example, step 2 becomes 3 and SetStep
                                    // redraws the form for step 3.
                                    iCurrentStep++;
                                    this.SetStep(oForm);
                            }
                            break;
                        case "prev":
                            if (!pVal.BeforeAction)
                            {
                                    SAPbouiCOM.Form oForm = sboRef.SBO_Application.Forms.Item(FormUID);
                                    Task.Factory.StartNew(() => this.ResetRun(oForm));
                                    // Going back does no step check; the counter is simply
                                    // decremented before SetStep redraws.
                                    iCurrentStep--;
                                    this.SetStep(oForm);
                            }
                            break;

                        // All four run-type radio buttons share one handler, which reconfigures
                        // the form by the selected type in the background.
                        case "1rbnew":
                        case "1rbsaved":
                        case "1rbfinish":
                        case "1rbdelta":
                            if (!pVal.BeforeAction)
                            {
                                SAPbouiCOM.Form oForm = sboRef.SBO_Application.Forms.Item(FormUID);
                                Task.Factory.StartNew(() => this.SetFormByRunType(oForm));
                            }
                            break;
                        case "1chfinish":
                            if (pVal.BeforeAction)
                            {
                                break;
                            }
                            // Unlike most cases, this one fetches the form inside the task, on the
                            // worker thread.
                            Task.Factory.StartNew(() => 
                            { 
                                SAPbouiCOM.Form oForm = sboRef.SBO_Application.Forms.Item(FormUID); 
                                LoadSavedTable(oForm);
                            });
                            break;
                        case "3chedit":
                            if (!pVal.BeforeAction)
                            {
                                SAPbouiCOM.Form oForm = sboRef.SBO_Application.Forms.Item(FormUID);
                                Task.Factory.StartNew(() => this.EnableSettingsPanelSettingsItems(oForm));
                            }
                            break;
                        // The U_ALLTYPES value is read before the journal types are shown or
                        // hidden, because the visibility depends on that freshly read value.
                        case "3ratype":
                        case "3raall":
                            if(!pVal.BeforeAction)
                            {
                                SAPbouiCOM.Form oForm = sboRef.SBO_Application.Forms.Item(FormUID);
                                Task.Factory.StartNew(() =>
                                {
                                    sboEntry.subUDOConnector.ReadDataSourceValue(oForm, "U_ALLTYPES");
                                    SetSettingsPanelJournalTypesVisible(oForm);                      
                                });
                            }
                            break;
                        case "3chgl":
                        case "3chcust":
                        case "3chsupp":
                        case "3chjournal":
                        case "3radocd":
                        case "3rapost":
                        case "3cbsales":
                        case "3cbpurch":
                        case "3cbmanual":
                            if (!pVal.BeforeAction)
                            {
                                SAPbouiCOM.Form oForm = sboRef.SBO_Application.Forms.Item(FormUID);
                                // The UID is copied into a local because a lambda cannot capture
                                // the ref parameter pVal.
                                string sUid = pVal.ItemUID;
                                Task.Factory.StartNew(() => WriteBackPane3Data(oForm, sUid));
                            }
                            break;
                        // The pane level is the number after "folder"; for example "folder6" gives
                        // pane 6. The run is reset in the background at each folder switch.
                        case "folder4":
                        case "folder5":
                        case "folder6":
                        case "folder7":
                            if (!pVal.BeforeAction)
                            {
                                SAPbouiCOM.Form oForm = sboRef.SBO_Application.Forms.Item(FormUID);
                                Task.Factory.StartNew(() => ResetRun(oForm));
                                oForm.PaneLevel = int.Parse(pVal.ItemUID.Replace("folder", ""));
                            }
                            break;
                        case "2":
                            if (pVal.BeforeAction)
                            {
                                // Only the before phase matters here; the flag lets the following
                                // close event pass.
                                this.bButton2Pressed = true;
                            }
                            break;

                        case "1":
                            if (!pVal.BeforeAction)
                            {
                                // A doc entry captured by DataEvent is used only while the form is
                                // still in add mode.
                                SAPbouiCOM.Form oForm = sboRef.SBO_Application.Forms.Item(FormUID);
                                //If the run was new, writing back the data sets its uid - so if added it will be loaded directly
                                if (oForm.Mode == SAPbouiCOM.BoFormMode.fm_ADD_MODE && iAddedDocEntry != -1)
                                {
                                    // Reloads the run that was just added by its doc entry and
                                    // then appends CurrentDatevRun to the loaded list.
                                    sboEntry.subUDOConnector.GetExistingDatevRun(oForm, iAddedDocEntry);
                                    DatevRuns.Add(this.CurrentDatevRun);
                                }
                                // Reset in every after-action of "1", so a later press cannot
                                // reload the same added run.
                                iAddedDocEntry = -1;
                            }
                            break;

                        // ######################
                        // #### MATRIX BUTTONS ###
                        // ######################
                        case "6gr1":
                        // Any of the four error grids: a click in the U_CONFIRM column of a data
                        // row confirms that line. The work runs on this thread, not on a task.
                        case "6gr2":
                        case "6gr3":
                        case "6gr4":
                            //Confirm the currenttly selected lines to be reviewed
                            if (pVal.ColUID.Equals("U_CONFIRM") && pVal.Row > -1 && !pVal.BeforeAction)
                            {
                                SAPbouiCOM.Form oForm = sboRef.SBO_Application.Forms.Item(FormUID);
                                SAPbouiCOM.Grid oGrid = ((SAPbouiCOM.Grid)oForm.Items.Item(pVal.ItemUID).Specific);
                                // The visual grid row is mapped to its data table row, because
                                // with grouping or sorting the two indices can differ.
                                int iDsRow = oGrid.GetDataTableRowIndex(pVal.Row);
                                this.WriteBackConfirm(oForm, pVal.ItemUID, iDsRow);
                            }
                            break;

                        case "7copy":
                            if (!pVal.BeforeAction)
                            {
                                // A null or empty folder path ends the handler without copying
                                // anything.
                                string sFolderPath = sboRef.sboHelp.GetDirectoryPath("");
                                if (string.IsNullOrEmpty(sFolderPath)) break;
                                try
                                {
                                    // Each attachment is copied under its file name into the
                                    // chosen folder and overwrites a file of the same name. Two
                                    // attachments with the same file name from different folders
                                    // therefore leave only the last one. The first failure stops
                                    // the loop, and files copied before it stay in place.
                                    foreach (DatevAttachments oAttachment in this.CurrentDatevRun.Attachments)
                                    {
                                        System.IO.File.Copy(oAttachment.U_PATH, System.IO.Path.Combine(sFolderPath, System.IO.Path.GetFileName(oAttachment.U_PATH)), true);
                                    }
                                    sboRef.SBO_Application.StatusBar.SetText(sboEntry.GetTranslationMessage("Dateien erfolgreich kopiert."), SAPbouiCOM.BoMessageTime.bmt_Short, SAPbouiCOM.BoStatusBarMessageType.smt_Success);
                                }
                                catch (Exception ex)
                                {
                                    sboRef.SBO_Application.StatusBar.SetText(sboEntry.GetTranslationMessage("Fehler beim kopieren: ") + ex.Message, SAPbouiCOM.BoMessageTime.bmt_Short, SAPbouiCOM.BoStatusBarMessageType.smt_Error);
                                }
                            }
                            break;
                    }
                    break;

                case SAPbouiCOM.BoEventTypes.et_COMBO_SELECT:
                    switch (pVal.ItemUID)
                    {
                        // Changing the group reloads the saved runs table in the background.
                        case "1cogroup":
                            if (!pVal.BeforeAction)
                            {
                                SAPbouiCOM.Form oForm = sboRef.SBO_Application.Forms.Item(FormUID);
                                Task.Factory.StartNew(() => this.LoadSavedTable(oForm));
                            }
                            break;
                        case "3cbseries":
                            if (!pVal.BeforeAction)
                            {
                                SAPbouiCOM.Form oForm = sboRef.SBO_Application.Forms.Item(FormUID);
                                // The series is copied from row 0 of the data source into the
                                // current run at once, before the next document number for that
                                // series is set in the background.
                                this.CurrentDatevRun.Series = oForm.DataSources.DBDataSources.Item(UDOConnector.TableName).GetValue("Series", 0).Trim();
                                Task.Factory.StartNew(() => this.SetNextDocNumBySeries(oForm));
                            }
                            break;
                        // These combos write their value back through the same path as the pane-3
                        // checkboxes.
                        case "3edcurr":
                        case "3edbooks":
                        case "3eddim":
                        case "3cbstatus":
                            if (!pVal.BeforeAction)
                            {
                                SAPbouiCOM.Form oForm = sboRef.SBO_Application.Forms.Item(FormUID);
                                string sItemUID = pVal.ItemUID;
                                Task.Factory.StartNew(() => this.WriteBackPane3Data(oForm, sItemUID));
                            }
                            break;
                    }
                    break;

                case SAPbouiCOM.BoEventTypes.et_KEY_DOWN:
                    switch (pVal.ItemUID)
                    {
                        // Each key press in the filter field runs the line search in the
                        // background after the key is handled.
                        case "1edfilter":
                            if (!pVal.BeforeAction)
                            {
                                Task.Factory.StartNew(() =>
                                {
                                    SAPbouiCOM.Form oForm = sboRef.SBO_Application.Forms.Item(FormUID);
                                    this.FindLineByFilter(oForm);
                                });
                            }
                            break;
                    }
                    break;

                case SAPbouiCOM.BoEventTypes.et_VALIDATE:
                    if (!pVal.BeforeAction)
                    {
                        // An item is written back only if its UID is a key in one of the two
                        // pane-3 maps; other validated items are ignored here.
                        if (oPane3Items.ContainsKey(pVal.ItemUID) || oPane3SettingItems.ContainsKey(pVal.ItemUID))
                        {
                            SAPbouiCOM.Form oForm = sboRef.SBO_Application.Forms.Item(FormUID);
                            string sItemUID = pVal.ItemUID;
                            Task.Factory.StartNew(() =>
                            {
                                WriteBackPane3Data(oForm, sItemUID);
                            });
                        }
                        // Title and comment edits of an attachment are stored separately from the
                        // run fields.
                        if (pVal.ItemUID.Equals("7edtitle") || pVal.ItemUID.Equals("7edcomm"))
                        {
                            SAPbouiCOM.Form oForm = sboRef.SBO_Application.Forms.Item(FormUID);
                            string sUid = pVal.ItemUID;
                            Task.Factory.StartNew(() => this.WriteBackAttachmentInfo(oForm,sUid));
                        }
                    }
                    break;

                //Reacts on CFL selection/dblClick and sets the selected value into the field triggered by right click
                case SAPbouiCOM.BoEventTypes.et_CHOOSE_FROM_LIST:
                    if (!pVal.BeforeAction)
                    {
                        SAPbouiCOM.ChooseFromListEvent oCflEvent = (SAPbouiCOM.ChooseFromListEvent)pVal;
                        string sCFLID = oCflEvent.ChooseFromListUID;
                        SAPbouiCOM.DataTable oDataTable = oCflEvent.SelectedObjects;
                        // An empty or missing selection is ignored.
                        if (oDataTable != null && oDataTable.Columns.Count != 0 && oDataTable.Rows.Count != 0)
                        {
                            SAPbouiCOM.Form oForm = sboRef.SBO_Application.Forms.Item(FormUID);
                            switch (sCFLID)
                            {
                                // Only CFL_24 is handled. The AcctCode of the first selected row
                                // goes into user data source 3intacc, which is bound to 3edintacc
                                // through the settings map.
                                case "CFL_24":
                                    SAPbouiCOM.UserDataSource oDs = oForm.DataSources.UserDataSources.Item("3intacc");
                                    oDs.ValueEx = oDataTable.GetValue("AcctCode", 0).ToString();
                                    break;
                            }
                        }
                    }
                    break;

                case SAPbouiCOM.BoEventTypes.et_CLICK:
                    switch (pVal.ItemUID)
                    {
                        // Clicks on the header row (-1) are ignored. The selection is changed only
                        // if the clicked row is not already the first selected one.
                        case "1table":
                            if (!pVal.BeforeAction && pVal.Row > -1)
                            {
                                int iRow = pVal.Row;
                                if (!pVal.ColUID.Equals("RowsHeader"))
                                {
                                    //Select the clicked row or the first row below a group row
                                    Task.Factory.StartNew(() =>
                                    {
                                        SAPbouiCOM.Form oForm = sboRef.SBO_Application.Forms.Item(FormUID);
                                        SAPbouiCOM.Grid oGrid = (SAPbouiCOM.Grid)oForm.Items.Item("1table").Specific;
                                        SAPbouiCOM.SelectedRows oRows = oGrid.Rows.SelectedRows;
                                        if (oRows.Count == 0 || oRows.Item(0, SAPbouiCOM.BoOrderType.ot_RowOrder) != iRow)
                                        {
                                            // A group row cannot hold the selection, so the row
                                            // below it is selected instead; for example, a click
                                            // on the group at row 3 selects row 4.
                                            if (!oGrid.Rows.IsLeaf(iRow))
                                            {
                                                oRows.Add(iRow + 1);
                                                return;
                                            }
                                            oRows.Add(iRow);
                                        }
                                    });
                                }
                                else
                                {
                                    // A click on the row header of a group row moves an existing
                                    // selection to the row below it; with nothing selected,
                                    // nothing changes.
                                    Task.Factory.StartNew(() =>
                                    {
                                        SAPbouiCOM.Form oForm = sboRef.SBO_Application.Forms.Item(FormUID);
                                        SAPbouiCOM.Grid oGrid = (SAPbouiCOM.Grid)oForm.Items.Item("1table").Specific;
                                        SAPbouiCOM.SelectedRows oRows = oGrid.Rows.SelectedRows;
                                        if (oRows.Count > 0 && !oGrid.Rows.IsLeaf(iRow))
                                        {
                                            oRows.Add(iRow + 1);
                                        }
                                    });
                                }
                            }
                            break;

                        case "7gr":
                            if (!pVal.BeforeAction)
                            {
                                int iRow = pVal.Row;
                                SAPbouiCOM.Form oForm = sboRef.SBO_Application.Forms.Item(FormUID);
                                SAPbouiCOM.Grid oGrid = ((SAPbouiCOM.Grid)oForm.Items.Item("7gr").Specific);
                                SAPbouiCOM.SelectedRows oRows = oGrid.Rows.SelectedRows;
                                // A click on the column header (row -1) clears the selection, so
                                // FillAttachmentFields then finds no selected attachment.
                                if (pVal.Row == -1)
                                {
                                    oRows.Clear();
                                }
                                else if (oRows.Count == 0 || oRows.Item(0, SAPbouiCOM.BoOrderType.ot_RowOrder) != iRow)
                                {
                                    oRows.Add(iRow);
                                }
                                Task.Factory.StartNew(() => 
                                {
                                    this.FillAttachmentFields(oForm);
                                });
                            }
                            break;

                        default:
                            //Switch the view of the exported data (pane 5) or the error data (pane 6)
                            if ((pVal.ItemUID.StartsWith("5") || pVal.ItemUID.StartsWith("6"))
                                && (pVal.ItemUID.Contains("arr") || pVal.ItemUID.Contains("starr") || pVal.ItemUID.Contains("line"))
                                && !pVal.BeforeAction)
                            {
                                // The view number is the last character of the UID; for example,
                                // "5arr3" selects view 3 of pane 5. int.Parse throws if that
                                // character is not a digit.
                                int iView = int.Parse(pVal.ItemUID.Substring(pVal.ItemUID.Length - 1, 1));
                                if (pVal.ItemUID.StartsWith("5"))
                                {
                                    // If that view is already shown, nothing is refilled.
                                    if (iView != iCurrentExportedDataView)
                                    {
                                        iCurrentExportedDataView = iView;
                                        SAPbouiCOM.Form oForm = sboRef.SBO_Application.Forms.Item(FormUID);
                                        Task.Factory.StartNew(() => this.SetPaneView(oForm, "5"));
                                    }
                                }
                                else if (iView != iCurrentErrorDataView)
                                {
                                    iCurrentErrorDataView = iView;
                                    SAPbouiCOM.Form oForm = sboRef.SBO_Application.Forms.Item(FormUID);
                                    Task.Factory.StartNew(() => this.SetPaneView(oForm, "6"));
                                }
                            }
                            break;
                    }
                    break;

                case SAPbouiCOM.BoEventTypes.et_FORM_CLOSE:
                    if (pVal.BeforeAction)
                    {
                        // Prevent from closing the run-wizard while a run is working
                        if (bCurrentRunIsWorking)
                        {
                            bReturn = false;
                        }
                        else if (!bButton2Pressed)
                        {
                            bReturn = false;
                            // That click raises the before-action of "2", which sets
                            // bButton2Pressed, so the close that follows is allowed.
                            Task.Factory.StartNew(() =>
                            {
                                SAPbouiCOM.Form oForm = sboRef.SBO_Application.Forms.Item(FormUID);
                                oForm.Items.Item("2").Click(SAPbouiCOM.BoCellClickType.ct_Regular);
                            });
                        }
                    }
                    break;

                case SAPbouiCOM.BoEventTypes.et_DOUBLE_CLICK:
                    switch(pVal.ItemUID)
                    {
                        case "1table":
                            //Dblclick on leaf row starts editing run
                            if (!pVal.BeforeAction && pVal.Row > -1)
                            {
                                SAPbouiCOM.Form oForm = sboRef.SBO_Application.Forms.Item(FormUID);
                                SAPbouiCOM.Grid oGrid = (SAPbouiCOM.Grid)oForm.Items.Item("1table").Specific;
                                SAPbouiCOM.SelectedRows oRows = oGrid.Rows.SelectedRows;
                                try
                                {
                                    if (oRows.Count == 0 || !oRows.Item(0, SAPbouiCOM.BoOrderType.ot_RowOrder).Equals(pVal.Row))
                                    {
                                         oForm.Freeze(true);
                                         oRows.Clear();
                                         oRows.Add(pVal.Row);
                                    }
                                    // Only a leaf row starts editing; it does so by clicking
                                    // "next", which runs the step check and advances the wizard
                                    // through the "next" handler.
                                    if (oGrid.Rows.IsLeaf(pVal.Row))
                                    {
                                        oForm.Items.Item("next").Click(SAPbouiCOM.BoCellClickType.ct_Regular);
                                    }
                                }
                                finally
                                {
                                    // Unfreezing is in finally so the form never stays frozen if
                                    // selecting or clicking throws.
                                    oForm.Freeze(false);
                                }
                            }
                            break;
                        case "6gr1":
                        case "6gr2":
                        case "6gr3":
                        case "6gr4":
                            //confirm every line in matrix
                            if (pVal.ColUID.Equals("U_CONFIRM") && pVal.Row == -1 && !pVal.BeforeAction)
                            {
                                SAPbouiCOM.Form oForm = sboRef.SBO_Application.Forms.Item(FormUID);
                                this.WriteBackConfirm(oForm, pVal.ItemUID, pVal.Row);
                            }
                            break;
                    }
                    break;

                case SAPbouiCOM.BoEventTypes.et_GOT_FOCUS:
                    break;

                case SAPbouiCOM.BoEventTypes.et_LOST_FOCUS:
                    break;

                case SAPbouiCOM.BoEventTypes.et_MATRIX_LINK_PRESSED:
                    break;

                case SAPbouiCOM.BoEventTypes.et_MATRIX_COLLAPSE_PRESSED:
                    break;
            }
            return bReturn;
        }

        /// <summary>
        /// Handles business-object events of the UDO form and always returns true, so data events
        /// are never cancelled.
        /// </summary>
        internal bool DataEvent(ref SAPbouiCOM.BusinessObjectInfo pVal)
        {
            bool bReturn = true;
            switch(pVal.EventType)
            {
                case SAPbouiCOM.BoEventTypes.et_FORM_DATA_ADD:
                    if (!pVal.BeforeAction && pVal.ActionSuccess) 
                    {
                        // The key comes as XML; for example, "<DocEntry>12</DocEntry>" gives 12.
                        // It is kept until button "1" reloads that run.
                        string sDocEntry = sboRef.sboHelp.GetSubstringBetween("<DocEntry>", "</DocEntry>", pVal.ObjectKey);
                        if (!string.IsNullOrEmpty(sDocEntry)) iAddedDocEntry = int.Parse(sDocEntry);
                    }
                    break;
                case SAPbouiCOM.BoEventTypes.et_FORM_DATA_LOAD:
                    if(!pVal.BeforeAction && pVal.ActionSuccess)
                    {
                        SAPbouiCOM.Form oForm = sboRef.SBO_Application.Forms.Item(pVal.FormUID);
                        // With -1, the run is read from the record the form has just loaded
                        // instead of from a given doc entry.
                        sboEntry.subUDOConnector.GetExistingDatevRun(oForm, -1);
                    }
                    break;
            }
            return bReturn;
        }
    }
}
