/*
 * Opens the DATEV wizard form, lays out its items and checks each wizard step before moving on.
 * OpenForm selects an already open form, or builds a new one from translated XML with
 * skin-specific background images, resets the wizard state, loads the DATEV runs in the background
 * and initialises every pane in parallel before calling ResizeForm. ResizeForm is skipped while
 * bFormLoad is true, and it freezes the form while parallel tasks position items, unfreezing only
 * when all of them have finished. CheckCurrentStep uses iCurrentStep to pick a validation, and it
 * may load or derive CurrentDatevRun and advance the step itself.
 */
using SAPbouiCOM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;
using System.IO;
using System.Data;

namespace IXRENOR.SBO.DatevExtension
{
    /// <summary>
    /// Wizard Form for all DATEV actions
    /// </summary>
    partial class WizardForm
    {
        #region events

        /// <summary>
        /// Open this SAP Business One Form with additional checks
        /// </summary>
        internal void OpenForm()
        {
            Form oForm;
            string sXML;
            string sExecutingFolder;
            try
            {
                // The form is looked up by its type. When the lookup fails, the catch block takes
                // the creation path, so an open wizard is only brought to the front.
                oForm = sboRef.SBO_Application.Forms.Item(FormType);
                oForm.Select();
            }
            catch
            {
                // bFormLoad is set first so that ResizeForm calls made while the form is being
                // created return at once.
                CurrentDatevRun = null;
                bFormLoad = true;
                bButton2Pressed = false;

                // Loads the run list in the background: the false query replaces DatevRuns and the
                // true query is appended to it. OpenForm does not wait for this task.
                Task.Factory.StartNew(() =>
                {
                    DatevRuns = sboEntry.subUDOConnector.GetAllDatevRuns(false);
                    DatevRuns.AddRange(sboEntry.subUDOConnector.GetAllDatevRuns(true));
                });

                // The form XML holds bracketed placeholders that are replaced below with absolute
                // paths to images in the folder of the executing assembly.
                sXML = sboEntry.GetTranslationFormByName(FormType);
                sExecutingFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                // The Signature skin gets its own images for both the left and top backgrounds.
                // Fiori changes only the left image, and every other skin uses the default pair.
                switch (sboRef.SBO_Application.SkinStyle.ToString())
                {
                    case "ss_Signature":
                        sXML = sXML.Replace("[BackGroundMainLeft]", string.Format("{0}\\BackgroundMainLeft_Signature.jpg", sExecutingFolder));
                        sXML = sXML.Replace("[BackGroundTop]", string.Format("{0}\\BackGroundTop_Signature.jpg", sExecutingFolder));
                        break;
                    case "ss_Fiori":
                        sXML = sXML.Replace("[BackGroundMainLeft]", string.Format("{0}\\BackgroundMainLeft_Fiori.jpg", sExecutingFolder));
                        sXML = sXML.Replace("[BackGroundTop]", string.Format("{0}\\BackGroundTop.jpg", sExecutingFolder));
                        break;
                    default:
                        sXML = sXML.Replace("[BackGroundMainLeft]", string.Format("{0}\\BackgroundMainLeft.jpg", sExecutingFolder));
                        sXML = sXML.Replace("[BackGroundTop]", string.Format("{0}\\BackGroundTop.jpg", sExecutingFolder));
                        break;
                }
                // These two placeholders use the same image for every skin.
                sXML = sXML.Replace("[BackGroundMain]", string.Format("{0}\\BackGroundMain.jpg", sExecutingFolder));
                sXML = sXML.Replace("[BackgroundMainSmall]", string.Format("{0}\\BackgroundMainSmall.jpg", sExecutingFolder));
                oForm = sboRef.sboUI.CreateFormDynamic(sXML, FormType, true, true, true, false);

                // A new form always starts at step 1 with no progress, no run working and the
                // first result and error views selected.
                iCurrentStep = 1;
                iCurrentPercentRun = 0;
                bCurrentRunIsWorking = false;
                iCurrentExportedDataView = 1;
                iCurrentErrorDataView = 1;

                // The form is frozen during pane setup, and bFormLoad is cleared so that the
                // ResizeForm call after setup does its work. ResizeForm then unfreezes the form.
                oForm.Freeze(true);
                bFormLoad = false;

                // The eight pane initialisers run in parallel. ContinueWhenAll calls ResizeForm
                // once all of them have completed, including any that faulted.
                Task.Factory.ContinueWhenAll(new Task[]{
                        Task.Factory.StartNew(() => InitPaneFirst(oForm))
                        , Task.Factory.StartNew(() => InitPaneSecond(oForm))
                        , Task.Factory.StartNew(() => InitPanelGrid(oForm))
                        , Task.Factory.StartNew(() => InitPanelSettings(oForm))
                        , Task.Factory.StartNew(() => InitPanelResult(oForm))
                        , Task.Factory.StartNew(() => InitPanelErrorLog(oForm))
                        , Task.Factory.StartNew(() => InitPanelStandardView(oForm))
                        , Task.Factory.StartNew(() => InitPanelDatevTaxCodeView(oForm))
                    }, (tasks) =>
                    {
                        ResizeForm(oForm);
                    });
            }
        }

        /// <summary>
        /// Resize SBO Form event
        /// </summary>
        /// <param name="oForm">Current Form</param>
        private void ResizeForm(Form oForm)
        {
            // Returns during form creation, while bFormLoad is still true.
            if (bFormLoad)
            {
                return;
            }
            try
            {
                // Freezing keeps the many position changes from repainting one by one. The
                // continuation unfreezes the form once all tasks finish, and the catch unfreezes
                // it only if setting up the tasks throws. Exceptions inside a task do not reach
                // this catch.
                oForm.Freeze(true);

                Task.Factory.ContinueWhenAll(new Task[]{
                        Task.Factory.StartNew(() =>
                        {
                            // Item 5 is the left column: a fixed dynamic width of 112, and the
                            // form height minus a dynamic 80 for the bottom area.
                            Item oItem_5 = oForm.Items.Item("5");
                            oItem_5.Height = (oForm.Height - sboRef.sboUI.GetDynamicHeight(80));
                            oItem_5.Width = sboRef.sboUI.GetDynamicWidth(112);
                            oItem_5.Left = 0;
                            oItem_5.Top = 0;
                        })
                        , Task.Factory.StartNew(() =>
                        {
                            // Item 7 fills the space right of item 5. If GetDynamicWidth(112)
                            // returned 112, an 800-wide form would give a width of 688 starting at
                            // left 112.
                            Item oItem_7 = oForm.Items.Item("7");
                            oItem_7.Height = (oForm.Height - sboRef.sboUI.GetDynamicHeight(80));
                            oItem_7.Width = (oForm.Width - sboRef.sboUI.GetDynamicWidth(112));
                            oItem_7.Left = sboRef.sboUI.GetDynamicLeftPosition(112);
                            oItem_7.Top = 0;
                        })
                        , Task.Factory.StartNew(() =>
                        {
                            // Item 15 is a full-width band 90 high at the top of the form.
                            Item oItem_15 = oForm.Items.Item("15");
                            oItem_15.Height = sboRef.sboUI.GetDynamicHeight(90);
                            oItem_15.Width = oForm.Width;
                            oItem_15.Left = 0;
                            oItem_15.Top = 0;
                        })
                        , Task.Factory.StartNew(() =>
                        {
                            // Item 16 starts below the 90-high band, and its height subtracts 90 +
                            // 75, leaving 75 free at the bottom.
                            Item oItem_16 = oForm.Items.Item("16");
                            oItem_16.Height = (oForm.Height - sboRef.sboUI.GetDynamicHeight(90 + 75));
                            oItem_16.Width = oForm.Width;
                            oItem_16.Left = 0;
                            oItem_16.Top = sboRef.sboUI.GetDynamicTopPosition(90);
                        })
                        , Task.Factory.StartNew(() =>
                        {
                            // Puts the selection item directly above the mode label with a 5-pixel
                            // gap. With the label at top 200 and a selection height of 14, the
                            // selection goes to top 181.
                            Item oItemStaticModeSelect = oForm.Items.Item("3stmode");
                            Item oItemSelect = oForm.Items.Item("3stselec");
                            oItemSelect.Left = oItemStaticModeSelect.Left;
                            oItemSelect.Top = oItemStaticModeSelect.Top - oItemSelect.Height - 5;
                        })
                        , Task.Factory.StartNew(() =>
                        {
                            // Aligns the status, document number, description and parameter labels
                            // to the left edge of the general label.
                            Item
                                oItemGeneral = oForm.Items.Item("3stgener"),
                                oItem = oForm.Items.Item("3ststatus");

                            oItem.Left = oItemGeneral.Left;
                            oItem = oForm.Items.Item("3stdocnum");
                            oItem.Left = oItemGeneral.Left;
                            oItem = oForm.Items.Item("3stdesc");
                            oItem.Left = oItemGeneral.Left;
                            oItem = oForm.Items.Item("3stparam");
                            oItem.Left = oItemGeneral.Left;
                        })
                        , Task.Factory.StartNew(() =>
                        {
                            // Stacks the created-by label and its edit field under their
                            // created-on counterparts, at the same left and with a 1-pixel gap.
                            Item
                                oItemGeneral = oForm.Items.Item("4stcreon"),
                                oItem = oForm.Items.Item("4stcreby");

                            oItem.Left = oItemGeneral.Left;
                            oItem.Top = oItemGeneral.Top + oItemGeneral.Height + 1;
                            oItemGeneral = oForm.Items.Item("4edcreon");
                            oItem = oForm.Items.Item("4edcreby");
                            oItem.Left = oItemGeneral.Left;
                            oItem.Top = oItemGeneral.Top + oItemGeneral.Height + 1;
                        })
                        , Task.Factory.StartNew(() =>
                        {
                            // The four rectangles are turned into lines: rect1 and rect2 become 1
                            // high, and rect3 and rect4 become 1 wide.
                            Item
                                oItem1 = oForm.Items.Item("rect1")
                                , oItem2 = oForm.Items.Item("rect2")
                                , oItem3 = oForm.Items.Item("rect3")
                                , oItem4 = oForm.Items.Item("rect4");
                            oItem1.Height = 1;
                            oItem2.Height = 1;
                            oItem3.Width = 1;
                            oItem4.Width = 1;

                            // rect3 and rect4 start at rect1's top, rect4 sits at rect1's right
                            // end, and rect2 is placed at the bottom of rect3.
                            oItem3.Top = oItem1.Top;
                            oItem2.Top = oItem3.Top + oItem3.Height;
                            oItem4.Top = oItem1.Top;
                            oItem4.Left = oItem1.Left + oItem1.Width;

                        })
                        , Task.Factory.StartNew(() =>
                        {
                            // Places the parameter item under the description with a 5-pixel gap,
                            // using the description's left edge.
                            Item
                                oDescItem = oForm.Items.Item("3stdesc"),
                                oItem = oForm.Items.Item("3stparam");
                            oItem.Left = oDescItem.Left;
                            oItem.Top = oDescItem.Top + oDescItem.Height + 5;
                        })
                        , Task.Factory.StartNew(() =>
                        {
                            // The remaining tasks refresh panel visibility, the progress bar and
                            // the views of panes 5 and 6.
                            SetSettingsPanelJournalTypesVisible(oForm);
                        })
                        , Task.Factory.StartNew(() =>
                        {
                            SetProgressBar(oForm);
                        })
                        , Task.Factory.StartNew(() =>
                        {
                            SetPaneView(oForm, "5");
                        })
                        , Task.Factory.StartNew(() =>
                        {
                            SetPaneView(oForm, "6");
                        })
                        , Task.Factory.StartNew(() =>
                        {
                            // Buttons are enabled only while no run is working.
                            SetButtons(oForm, !bCurrentRunIsWorking);
                        })
                    }, (tasks) =>
                    {
                        // Unfreezes only after every layout task has completed.
                        oForm.Freeze(false);
                    });
            }
            catch
            {
                // Keeps the form from staying frozen when a synchronous error occurs before the
                // continuation is set up.
                oForm.Freeze(false);
            }
        }

        /// <summary>
        /// Check the current step of the wizard
        /// </summary>
        /// <param name="oForm">Current Form</param>
        /// <returns>True if action should continue</returns>
        private bool CheckCurrentStep(Form oForm)
        {
            // The method starts from true, and true lets the caller's action go on. Step 1 and any
            // step not handled below return true unchanged.
            bool bReturnValue = true;
            string sNewRun;
            Grid oTempGrid;
            SelectedRows selrowsGrid;
            DatevRun
                oTempEntry;
            int iTempChoice;
            switch (iCurrentStep)
            {
                case 2:
                    sNewRun = oForm.DataSources.UserDataSources.Item("newrun").ValueEx;
                    // Newrun value "1" needs no grid selection. Any other value needs at least one
                    // row selected in 1table, or an error is shown and false is returned.
                    if (!sNewRun.Equals("1"))
                    {
                        oTempGrid = (Grid)oForm.Items.Item("1table").Specific;
                        selrowsGrid = oTempGrid.Rows.SelectedRows;
                        if (selrowsGrid.Count == 0)
                        {
                            sboRef.SBO_Application.StatusBar.SetText(sboEntry.GetTranslationMessage("Bitte wählen Sie einen DATEV Lauf aus."), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                            bReturnValue = false;
                        }
                    }
                    if (bReturnValue)
                    {
                        // The switch below runs only when gtlast is "Y". Otherwise step 2 returns
                        // true without changing any run.
                        if (oForm.DataSources.UserDataSources.Item("gtlast").ValueEx.Equals("Y"))
                        {
                            //Check if new Run or already created Run was picked

                            oTempEntry = null;
                            // Newrun values other than "2", "3" and "4" skip this switch, and
                            // oTempEntry stays null.
                            switch (sNewRun)
                            {
                                //Only newly created Datev Run selected. Get Selected Datev Run and don't prompt for
                                // another choice.
                                case "2":
                                    // Value "2" derives the current run from the selected run
                                    // without asking the user.
                                    oTempEntry = GetSelectedRun(oForm);
                                    GetCurrentRunBasedOnExisting(oForm, oTempEntry);
                                    Task.Factory.StartNew(() =>
                                    {
                                        SetDefaultSeries(oForm);
                                    });
                                    Task.Factory.StartNew(() =>
                                    {
                                        FillStatusCombo(oForm);
                                    });
                                    break;
                                //Step 1 gave us the edit or warning option, we need to ask the user first
                                // oTempChoice = 1 -> "Neuer Lauf"
                                // oTempChoice = 2 -> "Nur Anzeigen"
                                case "3":
                                case "4":
                                    oTempEntry = GetSelectedRun(oForm);
                                    // The message box offers two buttons, with the first as
                                    // default. Its result picks between creating a new run and
                                    // viewing the selected one.
                                    iTempChoice = sboRef.SBO_Application.MessageBox(
                                        sboEntry.GetTranslationMessage("Möchten Sie einen neuen Lauf erstellen oder den vorhandenen Lauf anzeigen?")
                                        , 1, sboEntry.GetTranslationValue("Neuer Lauf"), sboEntry.GetTranslationValue("Nur Anzeigen"), "");
                                    switch (iTempChoice)
                                    {
                                        //Continue with new number
                                        case 1:
                                            // Choice 1 builds CurrentDatevRun from the selected
                                            // run, then links it and sets its type.
                                            GetCurrentRunBasedOnExisting(oForm, oTempEntry);
                                            // The new run keeps a reference to the selected run
                                            // through FinishedDocEntry. Value "3" maps to ExitingRunComplete
                                            // and any other value to ExistingRunDelta.
                                            CurrentDatevRun.FinishedDocEntry = oTempEntry.DocEntry;
                                            CurrentDatevRun.RunType = sNewRun.Equals("3") ? DatevRunType.ExitingRunComplete : DatevRunType.ExistingRunDelta;
                                            Task.Factory.StartNew(() =>
                                            {
                                                SetDefaultSeries(oForm);
                                            });
                                            Task.Factory.StartNew(() =>
                                            {
                                                FillStatusCombo(oForm);
                                            });
                                            Task.Factory.StartNew(() =>
                                            {
                                                FillStatusCombo(oForm);
                                            });
                                            break;
                                        //Only show existing run
                                        case 2:
                                            // Choice 2 loads the selected run by its DocEntry for
                                            // display. The lines after it use CurrentDatevRun,
                                            // which this load is expected to have set.
                                            sboEntry.subUDOConnector.GetExistingDatevRun(oForm, oTempEntry.DocEntry.Value);
                                            FillDefaultDatevSettings(CurrentDatevRun);
                                            CurrentDatevRun.RunType = sNewRun.Equals("3") ? DatevRunType.ExitingRunComplete : DatevRunType.ExistingRunDelta;
                                            Task.Factory.StartNew(() =>
                                            {
                                                FillStatusCombo(oForm);
                                            });
                                            break;
                                    }
                                    break;
                            }

                            //Fill in other details besides Results for a selected Datev Run

                            Task.Factory.StartNew(() =>
                            {
                                // The settings panel is filled in the background, and the
                                // validation below does not wait for it.
                                FillSettingsPanel(oForm, false);
                            });
                            // The pane 3 values are checked with a null form and the run is saved.
                            // Only when both succeed does the step move forward here. bReturnValue
                            // stays true either way.
                            if (CheckPane3Values(null) && RequestSaveRun(oForm, true))
                            {
                                iCurrentStep++;
                            }
                        }
                    }
                    break;
                case 3:
                    // Step 3 checks the pane 3 values and saves the run only if they pass. A false
                    // from either step stops the action.
                    bReturnValue = CheckPane3Values(oForm);
                    if (bReturnValue)
                    {
                        bReturnValue = RequestSaveRun(oForm, true);
                    }
                    break;
                case 4:
                    // Step 4 runs the final action and always returns false, so the caller does
                    // not continue.
                    DoFinalStep(oForm);
                    bReturnValue = false;
                    break;
            }
            return bReturnValue;
        }
        #endregion
    }
}
