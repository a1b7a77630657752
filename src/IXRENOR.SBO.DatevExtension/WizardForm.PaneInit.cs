using SAPbouiCOM;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace IXRENOR.SBO.DatevExtension
{
    /// <summary>
    /// The set-up of the wizard's panes (OpenForm runs the Init methods in parallel), the runs list of
    /// step 2 and the combos and columns filled at run time.
    /// </summary>
    internal partial class WizardForm
    {
        /// <summary>
        /// Descriptions of the run states, in the order of their values.
        /// </summary>
        private static readonly string[] sStatusDescriptions = { "Aktiv", "In Vorbereitung", "Veraltet", "In Überarbeitung", "Abgeschlossen" };

        /// <summary>
        /// Step 1: the welcome page with the step texts and buttons.
        /// </summary>
        private void InitPaneFirst(Form oForm)
        {
            new PaneInitTasks { oWizard = this, oForm = oForm }.SetStep();
        }

        /// <summary>
        /// Step 2: a new run is the preset scenario, the runs list is grouped by status. The form is
        /// unfrozen when the list is laid out.
        /// </summary>
        private void InitPaneSecond(Form oForm)
        {
            var oInit = new PaneInitTasks { oWizard = this, oForm = oForm };
            oForm.Freeze(true);
            Task.Factory.ContinueWhenAll(new[] { Task.Factory.StartNew(oInit.ResizeRunsGrid) }, oInit.PresetNewRunAndUnfreeze);
        }

        /// <summary>
        /// The runs grid of step 2: its rows and sortable columns.
        /// </summary>
        private void InitPanelGrid(Form oForm)
        {
            new PaneInitTasks { oWizard = this, oForm = oForm }.LoadSavedTable();
        }

        /// <summary>
        /// Step 3: the status combo and the number series of the run object.
        /// </summary>
        private void InitPanelSettings(Form oForm)
        {
            var oInit = new PaneInitTasks { oWizard = this, oForm = oForm };
            Task.WaitAll(Task.Factory.StartNew(oInit.FillStatusCombo), Task.Factory.StartNew(oInit.FillSeriesCombo));
        }

        /// <summary>
        /// Step 4: the summary pane starts with the summary folder chosen and no progress shown.
        /// </summary>
        private void InitPanelStandardView(Form oForm)
        {
            ((Folder)oForm.Items.Item("folder4").Specific).Select();
            SetProgressBar(oForm);
        }

        /// <summary>
        /// Pane 5: the four views of the exported data, the first one open.
        /// </summary>
        private void InitPanelResult(Form oForm)
        {
            InitPanelViews(oForm, "5", iCurrentExportedDataView);
        }

        /// <summary>
        /// Pane 6: the four views of the errors and warnings, the first one open.
        /// </summary>
        private void InitPanelErrorLog(Form oForm)
        {
            InitPanelViews(oForm, "6", iCurrentErrorDataView);
        }

        /// <summary>
        /// Pane 7: the files of the run; no file is chosen, so its detail fields start empty.
        /// </summary>
        private void InitPanelDatevTaxCodeView(Form oForm)
        {
            FillAttachmentFields(oForm);
        }

        /// <summary>
        /// Lays out the arrows, titles, lines and grids of the four views of pane 5 or 6 within the
        /// frame of rect1, rect2 and rect4.
        /// </summary>
        private void InitPanelViews(Form oForm, string sPane, int iView)
        {
            string sExecutingFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            int iTop = oForm.Items.Item("rect1").Top + sboRef.sboUI.GetDynamicTopPosition(5);
            var oLayout = new PaneViewsLayout
            {
                oWizard = this,
                oForm = oForm,
                sPane = sPane,
                iCurrentView = iView,
                sPathArrowRight = $@"{sExecutingFolder}\arrow_right.png",
                sPathArrowBottom = $@"{sExecutingFolder}\arrow_bottom.png",
                iMaxRight = oForm.Items.Item("rect4").Left - sboRef.sboUI.GetDynamicLeftPosition(7),
                iTop = iTop,
                iMatrixLeft = oForm.Items.Item(sPane + "starr1").Left,
                // The open grid takes the frame's height less the four view titles.
                iMatrixHeight = oForm.Items.Item("rect2").Top - iTop - sboRef.sboUI.GetDynamicTopPosition(4 * 15 + 15)
            };
            Task.WaitAll(Task.Factory.StartNew(oLayout.SetArrows), Task.Factory.StartNew(oLayout.PlaceViews));
        }

        /// <summary>
        /// Fills the runs grid of step 2 from DatevRuns: the runs not finished, and the finished ones
        /// when "1chfinish" is set. The first column holds the group of the "1cogroup" choice (1 status,
        /// 2 year of the start date, 3 no grouping). Each run keeps its row of the grid's DataTable in
        /// FrontEndTableRow; a run not listed has -1.
        /// </summary>
        internal void LoadSavedTable(Form oForm)
        {
            bool bFinished = ((CheckBox)oForm.Items.Item("1chfinish").Specific).Checked;
            string sGroup = oForm.DataSources.UserDataSources.Item("1group").ValueEx;
            Grid oGrid = (Grid)oForm.Items.Item("1table").Specific;
            DataTable oTable = oForm.DataSources.DataTables.Item("DT_RUNS");
            try
            {
                oForm.Freeze(true);
                lock (oTable)
                {
                    while (oTable.Rows.Count > 0)
                        oTable.Rows.Remove(oTable.Rows.Count - 1);

                    Func<DatevRun, string> group = j => sGroup.Equals("2") ? (j.Start.HasValue ? j.Start.Value.Year.ToString() : "")
                        : sGroup.Equals("3") ? "" : StatusDescription(j.Status);
                    var oRuns = DatevRuns.ToList();
                    oRuns.ForEach(j => j.FrontEndTableRow = -1);
                    int iRow = 0;
                    foreach (DatevRun oRun in oRuns.Where(j => bFinished || j.Status != DatevRunStatus.Finished).OrderBy(group).ThenBy(j => j.DocEntry))
                    {
                        oTable.Rows.Add();
                        oTable.SetValue("GROUP", iRow, group(oRun));
                        oTable.SetValue("STATUS", iRow, StatusDescription(oRun.Status));
                        oTable.SetValue("RUNID", iRow, oRun.RunId);
                        oTable.SetValue("DESC", iRow, oRun.Description);
                        oTable.SetValue("START", iRow, oRun.Start ?? DateTime.MinValue);
                        oTable.SetValue("END", iRow, oRun.End ?? DateTime.MinValue);
                        oRun.FrontEndTableRow = iRow++;
                    }
                }
                // The rows are listed anew, so an earlier selection refers to no run.
                oGrid.Rows.SelectedRows.Clear();
                oGrid.CollapseLevel = sGroup.Equals("3") ? 0 : 1;
                oGrid.Columns.Item("GROUP").Visible = !sGroup.Equals("3");
                oGrid.Columns.Item("GROUP").TitleObject.Caption = sboEntry.GetTranslationValue("Gruppe");
                oGrid.Columns.Item("STATUS").TitleObject.Caption = sboEntry.GetTranslationValue("Status");
                oGrid.Columns.Item("RUNID").TitleObject.Caption = sboEntry.GetTranslationValue("Lauf");
                oGrid.Columns.Item("DESC").TitleObject.Caption = sboEntry.GetTranslationValue("Beschreibung");
                oGrid.Columns.Item("START").TitleObject.Caption = sboEntry.GetTranslationValue("Von");
                oGrid.Columns.Item("END").TitleObject.Caption = sboEntry.GetTranslationValue("Bis");
                new SortableGrid { oGrid = oGrid }.MakeColumnsSortable();
                oGrid.AutoResizeColumns();
            }
            finally
            {
                oForm.Freeze(false);
            }
        }

        /// <summary>
        /// Gives "3cbstatus" the run states as valid values (value = number of the state).
        /// </summary>
        internal void FillStatusCombo(Form oForm)
        {
            ComboBox oCombo = (ComboBox)oForm.Items.Item("3cbstatus").Specific;
            lock (oCombo)
            {
                while (oCombo.ValidValues.Count > 0)
                    oCombo.ValidValues.Remove(0, BoSearchKey.psk_Index);
                foreach (DatevRunStatus eStatus in Enum.GetValues(typeof(DatevRunStatus)))
                    oCombo.ValidValues.Add(((int)eStatus).ToString(), StatusDescription(eStatus));
            }
        }

        /// <summary>
        /// Shows the U_TYPE column of an error grid as "Fehler" (E) or "Warnung" (W).
        /// </summary>
        internal void SetErrorTypeColumn(Form oForm, Grid oGrid)
        {
            oGrid.Columns.Item("U_TYPE").Type = BoGridColumnType.gct_ComboBox;
            var oColumn = (ComboBoxColumn)oGrid.Columns.Item("U_TYPE");
            if (oColumn.ValidValues.Count == 0)
            {
                oColumn.ValidValues.Add("E", sboEntry.GetTranslationValue("Fehler"));
                oColumn.ValidValues.Add("W", sboEntry.GetTranslationValue("Warnung"));
            }
            oColumn.DisplayType = BoComboDisplayType.cdt_Description;
            oColumn.Editable = false;
            oColumn.TitleObject.Caption = sboEntry.GetTranslationValue("Typ");
        }

        private string StatusDescription(DatevRunStatus eStatus)
        {
            return sboEntry.GetTranslationValue(sStatusDescriptions[(int)eStatus - 1]);
        }
    }
}
