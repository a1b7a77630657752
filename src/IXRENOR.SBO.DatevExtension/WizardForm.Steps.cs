/*
 * Drives the steps of a multi-pane SAP Business One wizard that prepares a DATEV export run.
 * SetStep handles each step change. For steps 2 to 4 it picks the step texts and fills that step's
 * pane: the saved-runs table, the settings panel or the overview. It then writes the captions in
 * parallel tasks and, once they finish, sets the buttons and shows the pane matching iCurrentStep.
 * The settings panel builds the shared CurrentDatevRun from the "newrun" run-type choice, either
 * as a fresh run or from the run picked in the "1table" grid, whose rows map to DatevRuns through
 * FrontEndTableRow.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using SAPbobsCOM;
using SAPbouiCOM;

namespace IXRENOR.SBO.DatevExtension
{
    internal partial class WizardForm
    {
        /// <summary>
        /// Call after iCurrentStep has been changed. oForm.PaneLevel is only set to iCurrentStep at
        /// the very end, so while the switch runs it still names the pane being left.
        /// </summary>
        private void SetStep(Form oForm)
        {
            string sTitle = "";
            string sDescription1 = "";
            string sDescription2 = "";
            string sDescription3 = "";

            // Steps other than 2, 3 and 4 match no case, so the title and all three descriptions
            // are written as empty strings.
            switch (iCurrentStep)
            {
                case 2:
                    // Because the pane is still the old one, the decimal check only runs when
                    // moving forward from step 1, not when coming back from step 3.
                    if (oForm.PaneLevel == 1)
                    {
                        int iSumDec = 0;
                        var oRsCheckSys = (Recordset)sboRef.SBO_Company.GetBusinessObject(BoObjectTypes.BoRecordset);
                        // SumDec in OADM is the number of decimals the system keeps for amounts;
                        // with no row it stays 0 and no warning appears.
                        oRsCheckSys.DoQuery("SELECT \"SumDec\" FROM \"OADM\"");
                        if (oRsCheckSys.RecordCount > 0)
                        {
                            iSumDec = Convert.ToInt32(oRsCheckSys.Fields.Item(0).Value);
                        }

                        // For example, SumDec 4 shows the warning, while SumDec 2 goes straight
                        // on.
                        if (iSumDec > 2)
                        {
                            int iAnswer = sboRef.SBO_Application.MessageBox(string.Format("Vorsicht: Sie verwenden nicht DATEV konforme Einstellungen!\nDas System verwendet mehr als zwei Dezimalstellen für Beträge. (Administration > Systeminitialisierung > Allgemeine Einstellungen > Anzeige)\n\nDie Werte können nur gerundet mit zwei Dezimalstellen an DATEV übergeben werden.\n\nTrotzdem fortfahren?"), 2, sboEntry.GetTranslationValue("Ja"), sboEntry.GetTranslationValue("Nein"));
                            // The answer is the 1-based number of the button pressed, so 2 means
                            // the second button ("Nein"). The form is then closed and no captions
                            // or panes are touched.
                            if (iAnswer.Equals(2))
                            {
                                oForm.Close();
                                return;
                            }
                        }
                    }

                    sTitle = sboEntry.GetTranslationMessage("Szenario Auswahl");
                    sDescription1 = sboEntry.GetTranslationMessage("Wählen Sie ein entsprechendes Szenario aus nach dem der Assistent ausgeführt werden soll.");
                    sDescription2 =
                        sboEntry.GetTranslationMessage(
                            "Delta Export: Exportiert alle Journalbuchung, die sich noch nicht in einem abgeschlossenen Export-Lauf befinden und in dem entsprechenden Zeitraum verbucht wurden.");
                    sDescription3 = "";

                    // The saved-runs table is loaded in the background and not waited for, so the
                    // step texts may appear before the table is filled.
                    Task.Factory.StartNew(() => { LoadSavedTable(oForm); });
                    break;

                case 3:
                    sTitle = sboEntry.GetTranslationMessage("Parameter");
                    sDescription1 = "";
                    sDescription2 = sboEntry.GetTranslationMessage("Definieren Sie die allgemeinen Parameter für den Datevlauf.");
                    sDescription3 = "";

                    // Unlike step 2, steps 3 and 4 block until their pane is filled, so
                    // CurrentDatevRun and the fields are in place before the pane is switched
                    // below.
                    Task.WaitAll(Task.Factory.StartNew(() => {
                        FillSettingsPanel(oForm);
                    }));
                    break;

                case 4:
                    sTitle = sboEntry.GetTranslationMessage("Zusammenfassung und Speicherung");
                    sDescription1 = sboEntry.GetTranslationMessage("Die Zusammenfassung zeigt die Anzahl der exportierten Journalbuchungen, Konten und Geschäftspartner, die mit diesem Datevlauf erzeugt");
                    sDescription2 = sboEntry.GetTranslationMessage("oder simuliert wurden. Fehler und Warnungen, die ein abschließen des Laufes verhindern werden in einem separaten Reiter angezeigt");
                    sDescription3 = sboEntry.GetTranslationMessage("und müssen entweder korrigiert bzw. bestätigt werden bevor der Lauf abgeschlossen werden kann.");

                    Task.WaitAll(Task.Factory.StartNew(() => {
                        FillOverviewPane(oForm);
                    }));
                    break;
            }

            try
            {
                // The form stays frozen while the captions are written in parallel. It is unfrozen
                // in the continuation, not on leaving this try block.
                oForm.Freeze(true);
                // ContinueWhenAll runs the continuation once every task has completed, faulted
                // ones included, so the buttons, pane switch and unfreeze still happen if a
                // caption task throws.
                Task.Factory.ContinueWhenAll(new[] {
                    Task.Factory.StartNew(() => {
                    ((StaticText)oForm.Items.Item("step").Specific).Caption = string.Format(sboEntry.GetTranslationValue("Schritt {0} von {1}"), iCurrentStep, iMaxSteps);
                    }),
                    Task.Factory.StartNew(() => {
                    ((StaticText)oForm.Items.Item("steptitle").Specific).Caption = sTitle;
                    }),
                    Task.Factory.StartNew(() => {
                    ((StaticText)oForm.Items.Item("stepdesc1").Specific).Caption = sDescription1;
                    }),
                    Task.Factory.StartNew(() => {
                    ((StaticText)oForm.Items.Item("stepdesc2").Specific).Caption = sDescription2;
                    }),
                    Task.Factory.StartNew(() => {
                    ((StaticText)oForm.Items.Item("stepdesc3").Specific).Caption = sDescription3;
                    }),
                    Task.Factory.StartNew(() => {
                        SetSettingsPanelJournalTypesVisible(oForm);
                    })
                }, tasks =>
                {
                    // "Back" is disabled only on step 1. For example, with iCurrentStep 3 and
                    // iMaxSteps 4 it is enabled and the step caption reads with 3 and 4 filled in.
                    oForm.Items.Item("prev").Enabled = iCurrentStep != 1;
                    var btnNext = ((Button)oForm.Items.Item("next").Specific);
                    if (iCurrentStep != iMaxSteps)
                        {
                            btnNext.Caption = sboEntry.GetTranslationValue("&Weiter");
                            oForm.Items.Item("next").Enabled = true;
                        }
                        else
                        {
                            // On the last step, an unfinished run gets a "Start" button and a
                            // zeroed progress bar. A finished run only gets "Beenden".
                            if (CurrentDatevRun.Status != DatevRunStatus.Finished)
                            {
                                btnNext.Caption = sboEntry.GetTranslationValue("&Start");
                                // The counts may have arrived before the caption was set: Start
                                // is enabled by them now.
                                SetFinishButton(oForm);
                                iCurrentPercentRun = 0;
                                SetProgressBar(oForm);
                            }
                            else
                                btnNext.Caption = sboEntry.GetTranslationValue("&Beenden");
                        }

                    // Switching the pane here, after all captions are set, shows the new step in
                    // one update. On step 4 the "folder4" tab is also clicked.
                    oForm.PaneLevel = iCurrentStep;
                    if (iCurrentStep == 4)
                        oForm.Items.Item("folder4").Click();
                    oForm.Freeze(false);
                });
            }
            catch
            {
                // Reached only if setting up the tasks throws synchronously. It keeps the form
                // from staying frozen.
                oForm.Freeze(false);
            }
        }

        /// <summary>
        /// Shows or hides the existing-run controls from the "newrun" choice. "1" hides the groups,
        /// filter, run table and the two check boxes. Any other value shows them and reloads the
        /// table.
        /// </summary>
        private void SetFormByRunType(Form oForm)
        {
            try
            {
                oForm.Freeze(true);
                string sType = oForm.DataSources.UserDataSources.Item("newrun").ValueEx;
                bool bVisible = !sType.Equals("1");
                // Clicking "dummy" first moves focus so that none of the items hidden below holds
                // it.
                oForm.Items.Item("dummy").Click();
                oForm.Items.Item("1stgroup").Visible = bVisible;
                oForm.Items.Item("1cogroup").Visible = bVisible;
                oForm.Items.Item("1stfilter").Visible = bVisible;
                oForm.Items.Item("1edfilter").Visible = bVisible;
                oForm.Items.Item("1table").Visible = bVisible;
                oForm.Items.Item("1chfinish").Visible = !sType.Equals("1");
                oForm.Items.Item("1chlast").Visible = !sType.Equals("1");
                if (bVisible)
                {
                    // The table reload runs in the background, and the finally block unfreezes the
                    // form without waiting for it.
                    Task.Factory.StartNew(() => { LoadSavedTable(oForm); });
                }
            }
            finally
            {
                oForm.Freeze(false);
            }
        }

        /// <summary>
        /// Selects the first leaf row of the run grid whose run matches the filter text, comparing
        /// case-insensitively by lowering both sides. An empty filter is contained in every string,
        /// so it selects the first leaf row that has a run.
        /// </summary>
        private void FindLineByFilter(Form oForm)
        {
            string sFilter = ((EditText)oForm.Items.Item("1edfilter").Specific).String.ToLower();
            Grid oGrid = (Grid)oForm.Items.Item("1table").Specific;
            bool bSelected = false;
            for (var iRow = 0; iRow < oGrid.Rows.Count; iRow++)
            {
                if (oGrid.Rows.IsLeaf(iRow))
                {
                    // Group rows are skipped. A leaf row's grid index can differ from its
                    // DataTable index once the grid is grouped, so runs are matched on the
                    // DataTable index stored in FrontEndTableRow.
                    int iTableRow = oGrid.GetDataTableRowIndex(iRow);
                    var oRun = DatevRuns.FirstOrDefault(j =>
                    {
                        if (j.FrontEndTableRow.Equals(iTableRow))
                        {
                            // A run without a start or end date matches on its other fields.
                            return (((j.Status + "").ToLower().Contains(sFilter) ||
                            j.RunId.ToLower().Contains(sFilter) ||
                            j.Description.ToLower().Contains(sFilter) ||
                            ((j.Start?.ToShortDateString() + "").ToLower().Contains(sFilter)) ||
                            ((j.End?.ToShortDateString() + "").ToLower().Contains(sFilter))));
                        }
                        return false;
                    });
                    if (oRun != null)
                    {
                        try
                        {
                            oGrid.Rows.SelectedRows.Add(iRow);
                            bSelected = true;
                        }
                        catch
                        {
                            // If the row cannot be selected, the search goes on with the next leaf
                            // row. The first successful selection stops the loop.
                            continue;
                        }
                        break;
                    }
                }
            }

            // With no match, any earlier selection is cleared, so a stale row is never left
            // selected.
            if (!bSelected)
            {
                oGrid.Rows.SelectedRows.Clear();
            }
        }

        /// <summary>
        /// Builds CurrentDatevRun from the run type while on pane 2 and GetRun is true, then fills
        /// and enables the settings fields. Types: "1" new, "2" based on an existing run, "3"
        /// ExitingRunComplete, "4" ExistingRunDelta.
        /// </summary>
        private void FillSettingsPanel(Form oForm, bool GetRun = true)
        {
            string sType = oForm.DataSources.UserDataSources.Item("newrun").ValueEx;
            // "3edit" is reset to "N" on every call, before any run is built.
            oForm.DataSources.UserDataSources.Item("3edit").ValueEx = "N";
            // The run is only built when leaving pane 2 with GetRun true. From any other pane, or
            // with GetRun false, CurrentDatevRun is kept and only the fields are refilled.
            switch (oForm.PaneLevel)
            {
                case 2:
                    if (GetRun)
                    {
                        DatevRun oSelected = null;
                        switch (sType)
                        {
                            case "1":
                                GetNewRun(oForm);
                                break;

                            // Type "2" copies the selected run into a new current run. Its RunType
                            // is left as GetCurrentRunBasedOnExisting sets it.
                            case "2":
                                oSelected = GetSelectedRun(oForm);
                                GetCurrentRunBasedOnExisting(oForm, oSelected);
                                Task.Factory.StartNew(() => {
                                    SetDefaultSeries(oForm);
                                });
                                Task.Factory.StartNew(() => {
                                    FillStatusCombo(oForm);
                                });
                                break;

                            case "3":
                            case "4":
                                oSelected = GetSelectedRun(oForm);
                                // Button 1 ("Neuer Lauf") builds a new run from the selected one.
                                // Button 2 ("Nur Anzeigen") loads the selected run itself for
                                // display.
                                var iAnswer = sboRef.SBO_Application.MessageBox(sboEntry.GetTranslationMessage("Möchten Sie einen neuen Lauf erstellen oder den vorhandenen Lauf anzeigen?"), 1, sboEntry.GetTranslationValue("Neuer Lauf"), sboEntry.GetTranslationValue("Nur Anzeigen"));
                                switch (iAnswer)
                                {
                                    case 2:
                                        // Display loads the stored run by its DocEntry and then
                                        // applies the default DATEV settings to it.
                                        sboEntry.subUDOConnector.GetExistingDatevRun(oForm, oSelected.DocEntry.Value);
                                        FillDefaultDatevSettings(CurrentDatevRun);
                                        CurrentDatevRun.RunType = sType.Equals("3") ? DatevRunType.ExitingRunComplete : DatevRunType.ExistingRunDelta;
                                        Task.Factory.StartNew(() => {
                                            FillStatusCombo(oForm);
                                        });
                                        break;

                                    case 1:
                                        GetCurrentRunBasedOnExisting(oForm, oSelected);
                                        // The new run keeps the DocEntry of the run it was built
                                        // from in FinishedDocEntry.
                                        CurrentDatevRun.FinishedDocEntry = oSelected.DocEntry;
                                        CurrentDatevRun.RunType = sType.Equals("3") ? DatevRunType.ExitingRunComplete : DatevRunType.ExistingRunDelta;
                                        Task.Factory.StartNew(() => {
                                            SetDefaultSeries(oForm);
                                        });
                                        Task.Factory.StartNew(() => {
                                            FillStatusCombo(oForm);
                                        });
                                        Task.Factory.StartNew(() => {
                                            FillStatusCombo(oForm);
                                        });
                                        break;
                                }

                                break;
                        }
                    }

                    break;
            }

            // Filling the fields and enabling the panel start as background tasks that this method
            // does not wait for.
            Task.Factory.StartNew(() =>
            {
                FillSettingsPanelFields(oForm, CurrentDatevRun);
            });
            Task.Factory.StartNew(() =>
            {
                EnableSettingsPanel(oForm);
            });
        }

        /// <summary>
        /// Puts the form into add mode and replaces CurrentDatevRun with a fresh run. Each property
        /// is set, followed by a background write of the matching U_ data source field.
        /// </summary>
        private void GetNewRun(Form oForm)
        {
            oForm.Mode = BoFormMode.fm_ADD_MODE;

            CurrentDatevRun = new DatevRun();
            CurrentDatevRun.Status = DatevRunStatus.InPreparation;
            CurrentDatevRun.ExportDone = false;
            // A new run starts in preparation, not yet exported, and with ExportForced set.
            CurrentDatevRun.ExportForced = true;
            Task.Factory.StartNew(() =>
            {
                sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_STATUS");
            });
            CurrentDatevRun.Description = "";
            Task.Factory.StartNew(() =>
            {
                sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_DESC");
            });
            // By default a new run covers all journal entries by document date, with no start, end
            // or fiscal start date. Customers, suppliers, G/L accounts and journals are all
            // switched on.
            CurrentDatevRun.AllJournalEntries = true;
            Task.Factory.StartNew(() =>
            {
                sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_ALLTYPES");
            });
            CurrentDatevRun.ByDocumentDate = true;
            Task.Factory.StartNew(() =>
            {
                sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_DATETYPE");
            });
            CurrentDatevRun.Start = null;
            Task.Factory.StartNew(() =>
            {
                sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_START");
            });
            CurrentDatevRun.End = null;
            Task.Factory.StartNew(() =>
            {
                sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_END");
            });
            CurrentDatevRun.FiscalStart = null;
            Task.Factory.StartNew(() =>
            {
                sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_STARTFISCAL");
            });
            CurrentDatevRun.Customers = true;
            Task.Factory.StartNew(() =>
            {
                sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_CUSTOMERS");
            });
            CurrentDatevRun.Suppliers = true;
            Task.Factory.StartNew(() =>
            {
                sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_SUPPLIERS");
            });
            CurrentDatevRun.GLAccounts = true;
            Task.Factory.StartNew(() =>
            {
                sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_GLACCOUNTS");
            });
            CurrentDatevRun.JournalEntries = true;
            Task.Factory.StartNew(() =>
            {
                sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_JOURNALS");
            });
            // The sales, purchase and manual journal switches start off while AllJournalEntries is
            // on.
            CurrentDatevRun.JournalSales = false;
            Task.Factory.StartNew(() =>
            {
                sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_SALES");
            });
            CurrentDatevRun.JournalPurchase = false;
            Task.Factory.StartNew(() =>
            {
                sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_PURCHASE");
            });
            CurrentDatevRun.JournalManual = false;
            Task.Factory.StartNew(() =>
            {
                sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_MANUAL");
            });
            CurrentDatevRun.RunType = DatevRunType.NewRun;

            // The default DATEV settings are applied after all the values above are set. The
            // series and status combo are then filled in the background.
            FillDefaultDatevSettings(CurrentDatevRun);

            Task.Factory.StartNew(() =>
            {
                SetDefaultSeries(oForm);
            });
            Task.Factory.StartNew(() =>
            {
                FillStatusCombo(oForm);
            });
        }

        /// <summary>
        /// Returns the run behind the first selected grid row in row order, mapped through its
        /// DataTable index to FrontEndTableRow, or null if no run has that row.
        /// </summary>
        private DatevRun GetSelectedRun(Form oForm)
        {
            Grid oGrid = (Grid)oForm.Items.Item("1table").Specific;
            SelectedRows oSelected = oGrid.Rows.SelectedRows;
            return DatevRuns.FirstOrDefault(j => j.FrontEndTableRow.Equals(oGrid.GetDataTableRowIndex(oSelected.Item(0, BoOrderType.ot_RowOrder))));
        }
    }
}
