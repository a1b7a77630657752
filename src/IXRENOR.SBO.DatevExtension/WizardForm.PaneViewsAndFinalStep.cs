/*
 * Loads the current run's supplier errors and attachments into their grids, switches and lays out
 * the two-view panes, and drives the wizard's final step. It also sets which navigation buttons
 * and folders are enabled. The run state in CurrentDatevRun (DocEntry, Status, ExportDone and the
 * error lists) is shared by all of these, together with bCurrentRunIsWorking, iCurrentStep and the
 * per-pane view indexes. The final step either finishes the run and closes the form, or saves the
 * run, locks navigation through SetButtons and SetFolders and starts the export on a background
 * task. Several UI updates run on background tasks against the same form, and grid setup is
 * bracketed by Freeze(true)/Freeze(false) so the finally blocks always unfreeze the form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using SAPbouiCOM;

namespace IXRENOR.SBO.DatevExtension
{
    internal partial class WizardForm
    {
        #region Error data
        /// <summary>
        /// Fills DT_ERRSU with the supplier rows ('S') of the current run's error table, formats
        /// grid 6gr4 over it and writes the row count into the 6starr4 caption.
        /// </summary>
        private void FillErrorSuppliers(Form oForm)
        {
            const string DATATABLE_ID = "DT_ERRSU";

            // With no DocEntry the run is unsaved, and the filter uses -1 so no row matches. Rows
            // without a card code are excluded, and the result is ordered by error type and then
            // LineId.
            string sQuery = string.Format(@"SELECT [U_CARDCODE], [U_CARDNAME], [U_TEXT]
              , [U_DETAIL], [U_TYPE], [U_CONFIRM], [LineId]
            from dbo.[{0}] WHERE [DocEntry] = {1} and [U_CARDTYPE] = 'S' and isnull(U_CARDCODE, '') <> '' 
            order by [U_TYPE], [LineId]"
                , "@SAPDATEVERROR3"
                , CurrentDatevRun.DocEntry.HasValue
                    ? CurrentDatevRun.DocEntry.Value.ToString()
                    : "-1");

            DataTable dt;
            Grid oGrid;
            try
            {
                oForm.Freeze(true);

                dt = oForm.DataSources.DataTables.Item(DATATABLE_ID);
                dt.ExecuteQuery(sboRef.sboDI.ConvertCommandToHana(sQuery));

                // The last row is checked: if its card code is empty or "0" it is a placeholder,
                // not an error, and it is removed so it neither shows in the grid nor counts in
                // the caption total. A null value leaves the table unchanged.
                object value = dt.GetValue("U_CARDCODE", dt.Rows.Count - 1);
                if (value != null)
                {
                    if (string.IsNullOrEmpty(value.ToString()) || value.ToString().Equals("0"))
                    {
                        dt.Rows.Remove(dt.Rows.Count - 1);
                    }
                }

                oGrid = oForm.Items.Item("6gr4").Specific;

                // set sortable for all columns
                var tasks = new List<Task>() { Task.Factory.StartNew(() =>
                {
                    // Sortable flags are set on a background task while the captions below are set
                    // on this thread; Task.WaitAll joins it before the columns are resized.
                    for (int i = 0; i < oGrid.Columns.Count; i++)
                    {
                        oGrid.Columns.Item(i).TitleObject.Sortable = true;
                    }
                })};

                // Get/Set column properties

                // partner code

                oGrid.Columns.Item("U_CARDCODE").TitleObject.Caption = sboEntry.GetTranslationValue("Lieferantennummer");
                oGrid.Columns.Item("U_CARDCODE").Editable = false;
                // The column is cast to EditTextColumn because a linked object type can only be
                // set on that column type.
                EditTextColumn oEditColumn = (EditTextColumn) oGrid.Columns.Item("U_CARDCODE");
                oEditColumn.LinkedObjectType = "2";
            
                // partner name
                oGrid.Columns.Item("U_CARDNAME").TitleObject.Caption = sboEntry.GetTranslationValue("Lieferantenname");
                oGrid.Columns.Item("U_CARDNAME").Editable = false;
              
                // text
                oGrid.Columns.Item("U_TEXT").TitleObject.Caption = sboEntry.GetTranslationValue("Meldung");
                oGrid.Columns.Item("U_TEXT").Editable = false;
              
                // details
                oGrid.Columns.Item("U_DETAIL").TitleObject.Caption = sboEntry.GetTranslationValue("Details");
                oGrid.Columns.Item("U_DETAIL").Editable = false;
              
                // is confirmed
                oGrid.Columns.Item("U_CONFIRM").TitleObject.Caption = sboEntry.GetTranslationValue("Bestätigt");
                oGrid.Columns.Item("U_CONFIRM").Type = BoGridColumnType.gct_CheckBox;
                // Confirmations can be ticked only while the run is not finished; a finished run
                // shows them read-only.
                oGrid.Columns.Item("U_CONFIRM").Editable = CurrentDatevRun.Status != DatevRunStatus.Finished;

                // error type -> async
                tasks.Add(Task.Factory.StartNew(() =>
                {
                    // The error type column is set up on a second task. Both tasks must end before
                    // AutoResizeColumns so the widths match the final column setup.
                    SetErrorTypeColumn(oForm, oGrid);
                }));

                // hide line id
                oGrid.Columns.Item("LineId").Visible = false;

                // resize columns once every column task has ended
                Task.WaitAll(tasks.ToArray());
                oGrid.AutoResizeColumns();

                StaticText oStaticText = oForm.Items.Item("6starr4").Specific;
                // The count is taken after any placeholder row was removed, e.g. three supplier
                // errors give the translated label followed by "(3)".
                oStaticText.Caption = string.Format("{0} ({1})", sboEntry.GetTranslationForm("{Lieferanten}"), dt.Rows.Count.ToString());
            }
            finally
            {
                // The unfreeze sits in finally so a failing column lookup cannot leave the form
                // frozen.
                oForm.Freeze(false);
            }
        }

        #endregion

        /// <summary>
        /// The whole fill runs on a background task, so the method returns before DT_ATTACH and grid
        /// 7gr are filled, and any exception stays inside the task.
        /// </summary>
        internal void FillAttachmentTables(Form oForm)
        {
            Task.Factory.StartNew(() =>
            {
                const string datatableId = "DT_ATTACH";

                // An unsaved run has no DocEntry and falls back to -1, which returns no attachment
                // rows.
                string docEntry = CurrentDatevRun.DocEntry.HasValue
                    ? CurrentDatevRun.DocEntry.Value.ToString()
                    : "-1";

                // Only rows with a file name are loaded, in LineId order.
                string query = $@"SELECT [U_TITLE], [U_TYPE], [U_CREATED], [U_CREATEDBY], [U_FILENAME], [U_SIZE]
              , [U_COMMENT], [LineId]
            from dbo.[@SAPDATEVATTACH] WHERE [DocEntry] = {docEntry} and isnull([U_FILENAME], '') <> '' order by [LineId]";

                try
                {
                    oForm.Freeze(true);

                    var dTable = oForm.DataSources.DataTables.Item(datatableId);
                    dTable.ExecuteQuery(sboRef.sboDI.ConvertCommandToHana(query));

                    // As with the error grid, a trailing row with an empty or "0" file name is a
                    // placeholder and is removed before display.
                    object value = dTable.GetValue("U_FILENAME", dTable.Rows.Count - 1);
                    if (value != null)
                    {
                        if (string.IsNullOrEmpty(value.ToString()) || value.ToString().Equals("0"))
                        {
                            dTable.Rows.Remove(dTable.Rows.Count - 1);
                        }
                    }

                    Grid oGrid = oForm.Items.Item("7gr").Specific;

                    // set titles
                    oGrid.Columns.Item("U_TITLE").TitleObject.Caption = sboEntry.GetTranslationValue("Titel");
                    oGrid.Columns.Item("U_TYPE").TitleObject.Caption = sboEntry.GetTranslationValue("Dateityp");
                    oGrid.Columns.Item("U_CREATED").TitleObject.Caption = sboEntry.GetTranslationValue("Erstellt am");
                    oGrid.Columns.Item("U_CREATEDBY").TitleObject.Caption = sboEntry.GetTranslationValue("Erstellt von");
                    oGrid.Columns.Item("U_FILENAME").TitleObject.Caption = sboEntry.GetTranslationValue("Dateiname");
                    oGrid.Columns.Item("U_SIZE").TitleObject.Caption = sboEntry.GetTranslationValue("Dateigröße in kb");
                    oGrid.Columns.Item("U_COMMENT").TitleObject.Caption = sboEntry.GetTranslationValue("Bemerkung");
                    // LineId is loaded only to identify rows and is hidden from the user.
                    oGrid.Columns.Item("LineId").Visible = false;

                    oGrid.AutoResizeColumns();
                }
                finally
                {
                    oForm.Freeze(false);
                }
            });
        }

        /// <summary>
        /// Switches a collapsible pane between view 0 and view 1 and lays out its controls. Item
        /// visibility and the arrow picture change on one task, and positions and sizes change on
        /// another; the two tasks are not ordered against each other.
        /// </summary>
        private void SetPaneView(Form oForm, string sPane)
        {
            var sExecutingFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Both arrow pictures are loaded from the folder of the running assembly, so the png
            // files must be deployed next to it.
            var sPathArrowRight = $@"{sExecutingFolder}\arrow_right.png";
            var sPathArrowBottom = $@"{sExecutingFolder}\arrow_bottom.png";

            // Pane "5" follows the exported-data view, and any other pane follows the error-data
            // view.
            int iCurrentView = sPane.Equals("5") ? iCurrentExportedDataView : iCurrentErrorDataView;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    foreach (Item item in oForm.Items)
                    {
                        // For pane "6" an id such as "61x1" is shown only in view 0, and an id
                        // such as "61x2" only in view 1; ids starting with pane+"1" and ending in
                        // any other character are left unchanged.
                        if (item.UniqueID.StartsWith(sPane + "1"))
                        {
                            if (item.UniqueID.EndsWith("1"))
                            {
                                if (iCurrentView == 0)
                                {
                                    // AffectsFormMode is turned off around each change so that
                                    // showing, hiding or repainting an item does not switch the
                                    // form into update mode.
                                    item.AffectsFormMode = false;
                                    item.Visible = true;
                                    item.AffectsFormMode = true;
                                }
                                else
                                {
                                    item.AffectsFormMode = false;
                                    item.Visible = false;
                                    item.AffectsFormMode = true;
                                }
                            } else if (item.UniqueID.EndsWith("2"))
                            {
                                if (iCurrentView == 0)
                                {
                                    item.AffectsFormMode = false;
                                    item.Visible = false;
                                    item.AffectsFormMode = true;
                                } else
                                {
                                    item.AffectsFormMode = false;
                                    item.Visible = true;
                                    item.AffectsFormMode = true;
                                }
                            }
                        }
                        else if (item.UniqueID.Equals(sPane + "image1"))
                        {
                            if (iCurrentView == 0)
                            {
                                item.AffectsFormMode = false;
                                // View 0 shows the bottom arrow (expanded), and view 1 shows the
                                // right arrow.
                                item.Specific.Picture = sPathArrowBottom;
                                item.AffectsFormMode = true;
                            }
                            else
                            {
                                item.AffectsFormMode = false;
                                item.Specific.Picture = sPathArrowRight;
                                item.AffectsFormMode = true;
                            }
                        }
                    }
                }
                catch (COMException)
                {
                }
            });

            // The target area is computed on the calling thread before the layout task starts. For
            // example, if rect1.Top is 50, rect2.Top is 400 and the dynamic helpers return their
            // input, then top is 55, bottom is 385 and the matrix height is 385 - 55 - 70 = 260.
            int iMaxRight = oForm.Items.Item("rect4").Left - sboRef.sboUI.GetDynamicLeftPosition(7);
            int iTop = oForm.Items.Item("rect1").Top + sboRef.sboUI.GetDynamicTopPosition(5);
            int iBottom = oForm.Items.Item("rect2").Top - sboRef.sboUI.GetDynamicTopPosition(15);
            int iMatrixLeft = oForm.Items.Item(sPane + "starr1").Left;
            int iMatrixHeight = iBottom - iTop - sboRef.sboUI.GetDynamicHeight(70);

            Task.Factory.StartNew(() =>
            {
                try
                {
                    // In view 1 the pane's matrix fills the area, from the left edge of starr1 to
                    // the computed right edge.
                    if (iCurrentView == 1)
                    {
                        oForm.Items.Item(sPane + "mat1").Visible = true;
                        oForm.Items.Item(sPane + "mat1").AffectsFormMode = false;
                        oForm.Items.Item(sPane + "mat1").Left = iMatrixLeft;
                        oForm.Items.Item(sPane + "mat1").Top = iTop;
                        oForm.Items.Item(sPane + "mat1").Width = iMaxRight - iMatrixLeft;
                        oForm.Items.Item(sPane + "mat1").Height = iMatrixHeight;
                        oForm.Items.Item(sPane + "mat1").AffectsFormMode = true;
                    }

                    // Only pane "6" also places its error controls over the same rectangle.
                    // tstarr3 and txtError are laid out only in view 0, with the text box 50 units
                    // narrower than its container.
                    if (sPane.Equals("6"))
                    {
                        if (iCurrentView == 0)
                        {

                            oForm.Items.Item(sPane + "tstarr3").Top = iTop;
                            oForm.Items.Item(sPane + "tstarr3").Left = iMatrixLeft;
                            oForm.Items.Item(sPane + "tstarr3").Width = iMaxRight - iMatrixLeft;
                            oForm.Items.Item(sPane + "tstarr3").Height = iMatrixHeight;

                            oForm.Items.Item(sPane + "txtError").Width = oForm.Items.Item(sPane + "tstarr3").Width - sboRef.sboUI.GetDynamicWidth(50);
                        }

                        oForm.Items.Item(sPane + "tstarr4").Top = iTop;
                        oForm.Items.Item(sPane + "tstarr4").Left = iMatrixLeft;
                        oForm.Items.Item(sPane + "tstarr4").Width = iMaxRight - iMatrixLeft;
                        oForm.Items.Item(sPane + "tstarr4").Height = iMatrixHeight;

                        oForm.Items.Item(sPane + "fd4").Top = iTop;
                        oForm.Items.Item(sPane + "fd4").Left = iMatrixLeft;
                        oForm.Items.Item(sPane + "fd4").Width = iMaxRight - iMatrixLeft;
                        oForm.Items.Item(sPane + "fd4").Height = iMatrixHeight;

                        oForm.Items.Item(sPane + "auto4").Top = iTop;
                        oForm.Items.Item(sPane + "auto4").Left = iMatrixLeft;
                        oForm.Items.Item(sPane + "auto4").Width = iMaxRight - iMatrixLeft;
                        oForm.Items.Item(sPane + "auto4").Height = iMatrixHeight;

                        oForm.Items.Item(sPane + "gr3").Top = iTop;
                        oForm.Items.Item(sPane + "gr3").Left = iMatrixLeft;
                        oForm.Items.Item(sPane + "gr3").Width = iMaxRight - iMatrixLeft;
                        oForm.Items.Item(sPane + "gr3").Height = iMatrixHeight;
                    }
                }
                catch (COMException)
                {
                }
            });
        }
        
        /// <summary>
        /// Handles the final wizard action for the current run. Depending on the run state it
        /// finishes the run and closes the form, closes an already finished run after saving, or
        /// saves the run and starts a new export.
        /// </summary>
        private void DoFinalStep(Form oForm)
        {
            // Set only when FinishRun succeeds, so the form is closed without going through
            // RequestSaveRun.
            bool bDoLaterClose = false;

            if (CurrentDatevRun.Status != DatevRunStatus.Finished)
            {
                if (CurrentDatevRun.ExportDone)
                {
                    // On the first final step from a form listed in sCheckFolderUids and not on
                    // pane 7, the wizard only switches to folder7. The form id is then removed
                    // from the list, so the next call reaches the confirmation.
                    if (sCheckFolderUids.Contains(oForm.UniqueID) && oForm.PaneLevel != 7)
                    {
                        oForm.Items.Item("folder7").Click();

                        sCheckFolderUids.Remove(oForm.UniqueID);

                        return;
                    }

                    // The message box returns 1 for the first button ("Ja"). Answering "Nein"
                    // returns without changing anything.
                    if (sboRef.SBO_Application.MessageBox(sboEntry.GetTranslationMessage("Der Exportlauf wird abgeschlossen und der Assistent beendet. Möchten Sie fortfahren?")
                        , 1, sboEntry.GetTranslationValue("Ja"), sboEntry.GetTranslationValue("Nein"), "") == 1)
                    {
                        // If FinishRun returns false, the status stays unchanged and execution
                        // falls through to the save-and-export path below.
                        bool bMoveData = sboEntry.subExternalConnector.FinishRun(oForm, CurrentDatevRun);
                        if (bMoveData)
                        {
                            CurrentDatevRun.Status = DatevRunStatus.Finished;
                            bDoLaterClose = true;

                            // The finished status is written both to the form's data source and
                            // directly to the run row with this DocEntry.
                            sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_STATUS");
                            sboRef.sboDI.SBOExecuteCommand($"UPDATE dbo.[@SAPDATEVRUN] SET [U_STATUS] = 5 where [DocEntry] = {CurrentDatevRun.DocEntry}");
                        }
                    }
                    else
                    {
                        return;
                    }
                }
            }

            if (CurrentDatevRun.Status != DatevRunStatus.Finished)
            {
                // A form in OK mode is moved to update mode so it counts as changed when
                // RequestSaveRun is called.
                if (oForm.Mode == BoFormMode.fm_OK_MODE)
                {
                    oForm.Mode = BoFormMode.fm_UPDATE_MODE;
                }
            }

            if (bDoLaterClose)
            {
                oForm.Close();
                return;
            }

            RequestSaveRun(oForm, false);

            // Reached when the run was already finished on entry: the run is saved and then the
            // form is closed.
            if (CurrentDatevRun.Status == DatevRunStatus.Finished)
            {
                oForm.Close();
                return;
            }

            // Marking the run as working makes SetButtons keep navigation disabled even for
            // callers that pass true. The view moves to pane 4, folders 5 to 7 are locked, and the
            // export then runs on a background task, so this method returns before it ends.
            CurrentDatevRun.ExportDone = false;
            bCurrentRunIsWorking = true;

            SetButtons(oForm, false);

            if (oForm.PaneLevel != 4)
            {
                oForm.Items.Item("folder4").Click();
            }

            SetFolders(oForm, false);

            Task.Factory.StartNew(() => { sboEntry.subExternalConnector.CallExportFunction(oForm, CurrentDatevRun); });
        }

        /// <summary>
        /// bCurrentRunIsWorking overrides the requested state to disabled. On step 1 "prev" is
        /// always disabled. For example, step 3 with bEnable true and no running export enables
        /// "prev", "next" and "2".
        /// </summary>
        internal void SetButtons(Form oForm, bool bEnable)
        {
            try
            {
                if (bCurrentRunIsWorking)
                {
                    bEnable = false;
                }

                oForm.Freeze(true);

                if (iCurrentStep == 1)
                {
                    oForm.Items.Item("prev").Enabled = false;
                }
                else
                {
                    oForm.Items.Item("prev").Enabled = bEnable;
                }
                oForm.Items.Item("next").Enabled = bEnable;
                oForm.Items.Item("2").Enabled = bEnable;
            }
            finally
            {
                oForm.Freeze(false);
            }
        }

        /// <summary>
        /// Folders 5 and 6 follow bEnable directly. Folder 7 is enabled only when enabling and no
        /// entry in the journal, account or partner error lists is unconfirmed; empty lists count
        /// as fully confirmed.
        /// </summary>
        internal void SetFolders(Form oForm, bool bEnable)
        {
            try
            {
                oForm.Freeze(true);

                oForm.Items.Item("folder5").Enabled = bEnable;
                oForm.Items.Item("folder6").Enabled = bEnable;

                if (bEnable)
                {
                    var item = oForm.Items.Item("folder7");
                    if (!CurrentDatevRun.ErrorJournal.Any(j => !j.U_CONFIRM) 
                      && !CurrentDatevRun.ErrorAccount.Any(j => !j.U_CONFIRM) 
                      && !CurrentDatevRun.ErrorPartner.Any(j => !j.U_CONFIRM))
                    {
                        item.Enabled = true;
                    } else
                    {
                        item.Enabled = false;
                    }
                }
                else
                {
                    oForm.Items.Item("folder7").Enabled = bEnable;
                }
            }
            finally
            {
                oForm.Freeze(false);
            }
        }

        /// <summary>
        /// The progress percentage is cleared only when no export is running, but the progress bar
        /// is redrawn in every case.
        /// </summary>
        private void ResetRun(Form oForm)
        {
            if (iCurrentPercentRun != 0
              && !bCurrentRunIsWorking)
            {
                iCurrentPercentRun = 0;
            }

            SetProgressBar(oForm);
        }

        /// <summary>
        /// Stores confirmation ticks from an error grid. A row of -1 applies one state to every row
        /// of the grid, and any other row stores that single row's current state. The finish button
        /// is then updated on a background task.
        /// </summary>
        private void WriteBackConfirm(Form oForm, string itemUID, int row = -1)
        {
            try
            {
                oForm.Freeze(true);


                // 6gr1, 6gr2 and 6gr3 map to their own tables; any other item id, including 6gr4,
                // falls back to DT_ERRSU.
                DataTable dt = oForm.DataSources.DataTables.Item(itemUID.Equals("6gr1")
                    ? "DT_ERRJE"
                    : itemUID.Equals("6gr2")
                        ? "DT_ERRGL"
                        : itemUID.Equals("6gr3")
                            ? "DT_ERRCU"
                            : "DT_ERRSU");

                bool bConfirmed = false;

                if (row == -1)
                {
                    // Bulk toggle: the first row decides the new state for all rows. For example,
                    // rows Y, N, Y give false because the first row is "Y", so all three are
                    // cleared. For an empty table nothing is written.
                    bool bFirst = true;
                    for (int iRow = 0; iRow < dt.Rows.Count; iRow++)
                    {
                        if (bFirst)
                        {
                            bConfirmed = !dt.GetValue("U_CONFIRM", iRow).ToString().Equals("Y");
                            bFirst = false;
                        }

                        WriteBackConfirm(dt, bConfirmed, iRow, false);
                    }
                }
                else
                {
                    // The client has already ticked or cleared the clicked cell: its new state is
                    // the one to store.
                    bConfirmed = dt.GetValue("U_CONFIRM", row).ToString().Equals("Y");
                    WriteBackConfirm(dt, bConfirmed, row, true);
                }

                // SetFinishButton runs on a background task after the write-back, so it may still
                // be running after this method has unfrozen the form and returned.
                Task.Factory.StartNew(() =>
                {
                    SetFinishButton(oForm);
                });
            }
            finally
            {
                oForm.Freeze(false);
            }
        }
    }
}
