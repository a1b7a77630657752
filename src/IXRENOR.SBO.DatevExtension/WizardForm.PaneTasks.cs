/*
 * Holds small helper classes whose public fields carry state for WizardForm's panes; callers fill
 * those fields before calling any method. PaneInitTasks runs the setup steps on one form.
 * SortableGrid turns on sorting for a grid's columns. PaneViewsLayout stacks four views in a pane,
 * each with a header row of arrow and line. Only the chosen view shows its grid on screen; the
 * other grids are moved above the form, and the running top position is updated as it goes.
 */
using SAPbouiCOM;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IXRENOR.SBO.DatevExtension
{
    partial class WizardForm
    {
        /// <summary>
        /// Each method works on the single form in oForm, and most of them go through oWizard, so
        /// both must be set first.
        /// </summary>
        private sealed class PaneInitTasks
        {
            public WizardForm oWizard;
            public SAPbouiCOM.Form oForm;

            public void FillStatusCombo()
            {
                this.oWizard.FillStatusCombo(this.oForm);
                // After WizardForm fills the status values, the combo is set to show only
                // descriptions rather than codes.
                SAPbouiCOM.ComboBox oCombo = (SAPbouiCOM.ComboBox)this.oForm.Items.Item("3cbstatus").Specific;
                oCombo.ExpandType = SAPbouiCOM.BoExpandType.et_DescriptionOnly;
            }

            public void FillSeriesCombo()
            {
                SAPbouiCOM.ComboBox oCombo = (SAPbouiCOM.ComboBox)this.oForm.Items.Item("3cbseries").Specific;
                // Loads the numbering series for object type "SAPDATEVRUN" in view mode, then
                // shows only their descriptions.
                oCombo.ValidValues.LoadSeries("SAPDATEVRUN", BoSeriesMode.sf_View);
                oCombo.ExpandType = BoExpandType.et_DescriptionOnly;
            }

            public void ResizeRunsGrid()
            {
                SAPbouiCOM.Grid oGrid = (SAPbouiCOM.Grid)this.oForm.Items.Item("1table").Specific;
                // Fits the widths of the runs grid's columns to their contents.
                oGrid.AutoResizeColumns();
            }

            public void LoadSavedTable()
            {
                this.oWizard.LoadSavedTable(this.oForm);
            }

            public void ResizeForm()
            {
                this.oWizard.ResizeForm(this.oForm);
            }

            public void SetStep()
            {
                this.oWizard.SetStep(this.oForm);
            }

            public void PresetNewRunAndUnfreeze(Task[] tasks)
            {
                Task.Factory.StartNew(() =>
                {
                    // These data-source writes run on a background task that is waited on, so
                    // they are done before the form is unfrozen.
                    this.oForm.DataSources.UserDataSources.Item("newrun").ValueEx = "1";
                    this.oForm.DataSources.UserDataSources.Item("1group").ValueEx = "1";
                }).Wait();
                // Unfreezes the form so it redraws with the preset values.
                this.oForm.Freeze(false);
            }
        }

        private sealed class SortableGrid
        {
            public SAPbouiCOM.Grid oGrid;

            public void MakeColumnsSortable()
            {
                // Runs over every column by index from 0 to Count - 1; a grid with no columns is
                // left unchanged.
                for (int i = 0; i < this.oGrid.Columns.Count; i++)
                {
                    this.oGrid.Columns.Item(i).TitleObject.Sortable = true;
                }
            }
        }

        private sealed class PaneViewsLayout
        {
            /// <summary>
            /// sPane is the prefix of the item IDs. For example, a prefix "p" and view 3 give the
            /// items "parr3", "pstarr3", "pline3" and "pgr3".
            /// </summary>
            public string sPathArrowRight;
            public string sPathArrowBottom;
            public int iCurrentView;
            public int iMaxRight;
            public int iTop;
            public int iMatrixLeft;
            public int iMatrixHeight;
            public WizardForm oWizard;
            public SAPbouiCOM.Form oForm;
            public string sPane;

            public void SetArrows()
            {
                SAPbouiCOM.PictureBox oArrow = null;
                // Views are numbered 1 to 4. The current view gets the down arrow and every other
                // view gets the right arrow, so an iCurrentView outside 1 to 4 leaves all views
                // showing the right arrow.
                for (int iView = 1; iView < 5; iView++)
                {
                    oArrow = (SAPbouiCOM.PictureBox)this.oForm.Items.Item(string.Format("{0}arr{1}", this.sPane, iView)).Specific;
                    oArrow.Picture = ((this.iCurrentView.Equals(iView)) ? this.sPathArrowBottom : this.sPathArrowRight);
                }
            }

            public void PlaceViews()
            {
                try
                {
                    // Freezing avoids redrawing while items move; the finally block unfreezes the
                    // form even if an item lookup throws.
                    this.oForm.Freeze(true);
                    SAPbouiCOM.Item oArrow = null;
                    SAPbouiCOM.Item oStaticArrow = null;
                    SAPbouiCOM.Item oGrid = null;
                    SAPbouiCOM.Item oLine = null;
                    for (int iView = 1; iView < 5; iView++)
                    {
                        oArrow = this.oForm.Items.Item(string.Format("{0}arr{1}", this.sPane, iView));
                        oStaticArrow = this.oForm.Items.Item(string.Format("{0}starr{1}", this.sPane, iView));
                        oLine = this.oForm.Items.Item(string.Format("{0}line{1}", this.sPane, iView));
                        oGrid = this.oForm.Items.Item(string.Format("{0}gr{1}", this.sPane, iView));
                        oArrow.Top = this.iTop + this.oWizard.sboRef.sboUI.GetDynamicTopPosition(2);
                        oStaticArrow.Top = this.iTop;
                        oLine.Top = this.iTop + this.oWizard.sboRef.sboUI.GetDynamicTopPosition(6);
                        oLine.Height = 2;
                        // Each header row moves iTop down, and the field stays changed, so a
                        // second call without resetting iTop places the views lower.
                        this.iTop += this.oWizard.sboRef.sboUI.GetDynamicTopPosition(15);
                        oGrid.Left = this.iMatrixLeft;
                        // Example: with iMatrixLeft 10, iMaxRight 500 and a margin of 5, the grid
                        // is 485 wide.
                        oGrid.Width = this.iMaxRight - this.iMatrixLeft - this.oWizard.sboRef.sboUI.GetDynamicLeftPosition(5);
                        // A hidden grid goes to -200 - height, fully above the form. For example,
                        // a height of 150 gives top -350 and bottom -200.
                        oGrid.Top = ((this.iCurrentView == iView) ? (this.iTop + 3) : (-200 - this.iMatrixHeight));
                        oGrid.Height = this.iMatrixHeight;
                        if (iView.Equals(this.iCurrentView))
                        {
                            // Only the expanded view pushes the later header rows down, by its
                            // grid height plus a gap, so those rows appear beneath its grid.
                            this.iTop += oGrid.Height + this.oWizard.sboRef.sboUI.GetDynamicHeight(15);
                        }
                    }
                }
                finally
                {
                    this.oForm.Freeze(false);
                }
            }
        }
    }
}
