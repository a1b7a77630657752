/*
 * Validates and fills the DATEV export wizard form in SAP Business One. It checks the pane-3 run
 * settings held in CurrentDatevRun, reads number series and fiscal years from the company
 * database, saves the run through the form's own button, and fills the overview pane. Every method
 * reads from or writes to the shared CurrentDatevRun and reaches the form through its data sources
 * and items. Most UI work is started on Task.Factory tasks; some are waited for (Task.WaitAll,
 * ContinueWhenAll) and the others run on while the caller returns. A failed check shows a
 * translated status bar error and moves focus to the field concerned.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Windows.Forms;
using System.Security.Authentication;

using Microsoft.Win32;

using IXRENOR.SBO.DatevExtension;
using SAPbouiCOM;

#region WizardForm
namespace IXRENOR.SBO.DatevExtension
{
  #region Pane3_CheckValues
  partial class WizardForm
  {
    /// <summary>
    /// Checks the run fields in a fixed order and stops at the first one that fails, returning
    /// false; true means every check passed. oForm is optional: when it is null, only the status
    /// bar error is shown and no field gets focus.
    /// </summary>
    private bool CheckPane3Values(SAPbouiCOM.Form oForm = null)
    {
      bool bRunValues = true;

      // A finished run is not validated again, so none of the checks below apply to it.
      if (this.CurrentDatevRun.Status == DatevRunStatus.Finished)
        return true;

      if (string.IsNullOrEmpty(this.CurrentDatevRun.Description))
      {
        sboRef.SBO_Application.StatusBar.SetText(sboEntry.GetTranslationMessage("Bitte geben Sie eine Laufbeschreibung ein."), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
        if (oForm != null)
        {
          // The click runs on a separate task, so the method returns false without waiting for the
          // focus change.
          Task.Factory.StartNew(() =>
        {
          oForm.Items.Item("3eddesc").Click();
        });
        }

        return false;
      }

      // The start, end and fiscal-start dates are required only when JournalEntries is set. A date
      // counts as missing if it is null or DateTime.MinValue.
      if (this.CurrentDatevRun.JournalEntries && (!this.CurrentDatevRun.Start.HasValue || this.CurrentDatevRun.Start == DateTime.MinValue))
      {
        sboRef.SBO_Application.StatusBar.SetText(sboEntry.GetTranslationMessage("Bitte geben Sie ein Startdatum ein."), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
        if (oForm != null)
        {
          Task.Factory.StartNew(() =>
          {
            oForm.Items.Item("3edstart").Click();
          });
        }

        return false;
      }

      if (this.CurrentDatevRun.JournalEntries && (!this.CurrentDatevRun.End.HasValue || this.CurrentDatevRun.End == DateTime.MinValue))
      {
        sboRef.SBO_Application.StatusBar.SetText(sboEntry.GetTranslationMessage("Bitte geben Sie ein Enddatum ein."), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
        if (oForm != null)
        {
          Task.Factory.StartNew(() =>
          {
            oForm.Items.Item("3edend").Click();
          });
        }

        return false;
      }

      if (this.CurrentDatevRun.JournalEntries && (!this.CurrentDatevRun.FiscalStart.HasValue || this.CurrentDatevRun.FiscalStart == DateTime.MinValue))
      {
        sboRef.SBO_Application.StatusBar.SetText(sboEntry.GetTranslationMessage("Bitte geben Sie ein Startdatum für das Geschäftsjahr ein"), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
        if (oForm != null)
        {
          Task.Factory.StartNew(() =>
          {
            oForm.Items.Item("3edfiscal").Click();
          });
        }

        return false;
      }

      // From here on the consultant, client, DFV, account-length and interim-account fields are
      // checked. Their inputs are used only while the "3edit" user data source is "Y".
      if (!this.CurrentDatevRun.ConsultantId.HasValue || this.CurrentDatevRun.ConsultantId < 1)
      {
        sboRef.SBO_Application.StatusBar.SetText(sboEntry.GetTranslationMessage("Bitte geben Sie eine Beraternummer ein."), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
        if (oForm != null)
        {
          Task.Factory.StartNew(() =>
          {
            // If edit mode is off, the target field id is stored in sSetFocusUid and the "3chedit"
            // checkbox is clicked instead of the field itself.
            if(!oForm.DataSources.UserDataSources.Item("3edit").ValueEx.Equals("Y"))
            {
              this.sSetFocusUid = "3edcid";
              oForm.Items.Item("3chedit").Click();
              return;
            }
            oForm.Items.Item("3edcid").Click();
          });
        }

        return false;
      }

      if (string.IsNullOrEmpty(this.CurrentDatevRun.ConsultantName))
      {
        sboRef.SBO_Application.StatusBar.SetText(sboEntry.GetTranslationMessage("Bitte geben Sie einen Beraternamen ein."), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
        if (oForm != null)
        {
          Task.Factory.StartNew(() =>
          {
            // Clicks "3chedit" once if edit mode is off. If "3edit" is still not "Y" after that
            // click, the next block stores the field id in sSetFocusUid and clicks "3chedit"
            // again.
            if (!oForm.DataSources.UserDataSources.Item("3edit").ValueEx.Equals("Y"))
              oForm.Items.Item("3chedit").Click();

            if (!oForm.DataSources.UserDataSources.Item("3edit").ValueEx.Equals("Y"))
            {
              this.sSetFocusUid = "3edcname";
              oForm.Items.Item("3chedit").Click();
              return;
            }
            oForm.Items.Item("3edcname").Click();
          });
        }

        return false;
      }

      if (!this.CurrentDatevRun.ClientId.HasValue || this.CurrentDatevRun.ClientId < 1)
      {
        sboRef.SBO_Application.StatusBar.SetText(sboEntry.GetTranslationMessage("Bitte geben Sie eine Mandantennummern ein."), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
        if (oForm != null)
        {
          Task.Factory.StartNew(() =>
          {
            if(!oForm.DataSources.UserDataSources.Item("3edit").ValueEx.Equals("Y"))
              oForm.Items.Item("3chedit").Click();

            if (!oForm.DataSources.UserDataSources.Item("3edit").ValueEx.Equals("Y"))
            {
              this.sSetFocusUid = "3edclid";
              oForm.Items.Item("3chedit").Click();
              return;
            }
            oForm.Items.Item("3edclid").Click();
          });
        }

        return false;
      }

      if (string.IsNullOrEmpty(this.CurrentDatevRun.DFVCode))
      {
        sboRef.SBO_Application.StatusBar.SetText(sboEntry.GetTranslationMessage("Bitte geben Sie einen DFV Code ein."), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
        if (oForm != null)
        {
          Task.Factory.StartNew(() =>
          {
            if (!oForm.DataSources.UserDataSources.Item("3edit").ValueEx.Equals("Y"))
              oForm.Items.Item("3chedit").Click();

            if (!oForm.DataSources.UserDataSources.Item("3edit").ValueEx.Equals("Y"))
            {
              this.sSetFocusUid = "3eddfv";
              oForm.Items.Item("3chedit").Click();
              return;
            }
            oForm.Items.Item("3eddfv").Click();
          });
        }

        return false;
      }

      if (!this.CurrentDatevRun.GLAccountLength.HasValue  || this.CurrentDatevRun.GLAccountLength < 1)
      {
        sboRef.SBO_Application.StatusBar.SetText(sboEntry.GetTranslationMessage("Bitte geben Sie die Länge der Kontennummern ein."), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
        if (oForm != null)
        {
          Task.Factory.StartNew(() =>
          {
            if (!oForm.DataSources.UserDataSources.Item("3edit").ValueEx.Equals("Y"))
              oForm.Items.Item("3chedit").Click();

            if (!oForm.DataSources.UserDataSources.Item("3edit").ValueEx.Equals("Y"))
            {
              this.sSetFocusUid = "3edgllen";
              oForm.Items.Item("3chedit").Click();
              return;
            }
            oForm.Items.Item("3edgllen").Click();
          });
        }

        return false;
      }

      if (string.IsNullOrEmpty(this.CurrentDatevRun.InterimAccount))
      {
        sboRef.SBO_Application.StatusBar.SetText(sboEntry.GetTranslationMessage("Bitte geben Sie ein Interimskonto an."), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
        if (oForm != null)
        {
          Task.Factory.StartNew(() =>
          {
            if (!oForm.DataSources.UserDataSources.Item("3edit").ValueEx.Equals("Y"))
              oForm.Items.Item("3chedit").Click();

            if (!oForm.DataSources.UserDataSources.Item("3edit").ValueEx.Equals("Y"))
            {
              this.sSetFocusUid = "3edintacc";
              oForm.Items.Item("3chedit").Click();
              return;
            }
            oForm.Items.Item("3edintacc").Click();
          });
        }

        return false;
      }

      // Changed defaults are saved before the run is saved and loaded back, as the load reads
      // them. This does not affect the validation result.
      if (CurrentDatevRun.DefaultSettingsChanged)
      {
        // Task.WaitAll makes the settings save finish before validation returns true.
        Task.WaitAll(Task.Factory.StartNew(() =>
        {
          SaveDatevSettings(CurrentDatevRun);
        }));
      }

      return bRunValues;
    }

    private void SetNextDocNumBySeries(SAPbouiCOM.Form oForm)
    {
      int iSeries;
      // Series is converted to a string and parsed as an int. An empty or non-numeric series
      // leaves RunId unchanged.
      if (!int.TryParse(Convert.ToString(CurrentDatevRun.Series), out iSeries))
        return;

      // Reads NextNumber from NNM1 for object code SAPDATEVRUN and the parsed series. For example,
      // series 12 yields that series' next document number.
      object oResult = sboRef.sboDI.SBOExecuteCommandSingleValue(string.Format(
        @"select T0.[NextNumber]
          from dbo.[NNM1] T0 
          WHERE T0.[ObjectCode] = '{0}' and T0.[Series] = {1}",
        "SAPDATEVRUN", iSeries));

      if (oResult != null && !string.IsNullOrEmpty(oResult.ToString()))
      {
        CurrentDatevRun.RunId = oResult.ToString();

        // RunId is set at once, but writing it into the form's DocNum is left to a task the method
        // does not wait for.
        Task.Factory.StartNew(() =>
        {
          sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "DocNum");
        });
      }
    }

    internal string GetDefaultSeries()
    {
      string sValue = "";

      // Reads the default series for SAPDATEVRUN from ONNM. The method returns an empty string
      // when the result is null or empty.
      object oResult = sboRef.sboDI.SBOExecuteCommandSingleValue(string.Format(
          @"select [DfltSeries]
          from dbo.[ONNM] where [ObjectCode] = '{0}'",
        "SAPDATEVRUN"));

      if (oResult != null && !string.IsNullOrEmpty(oResult.ToString()))
      {
        sValue = oResult.ToString();
      }

      return sValue;
    }

    private void SetDefaultSeries(SAPbouiCOM.Form oForm)
    {
      // Series is assigned before either task starts, so both the data source write and
      // SetNextDocNumBySeries see the new value. The two tasks themselves run in no fixed order.
      CurrentDatevRun.Series = GetDefaultSeries();
      Task.Factory.StartNew(() =>
      {
        sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "Series");
      });

      Task.Factory.StartNew(() =>
      {
        SetNextDocNumBySeries(oForm);
      });
    }

    /// <summary>
    /// Fills the fiscal-year start from OACP when only the run start is known, then rejects a
    /// start/end pair that spans two fiscal years. Uses the F_/T_ TaxDate (document date)
    /// columns when ByDocumentDate is set, otherwise the RefDate (posting date) columns.
    /// </summary>
    private bool CheckFiscalValues(SAPbouiCOM.Form oForm)
    {
      bool bValues = true;

      //the fiscal year is a required value
      if (CurrentDatevRun.Start.HasValue && !CurrentDatevRun.FiscalStart.HasValue)
      {
        // Finds the fiscal year whose from/to range contains the run start date. The date is
        // formatted by GetSBODataSourceDate.
        object oResult = sboRef.sboDI.SBOExecuteCommandSingleValue(string.Format(
        @"select [FinancYear] from dbo.[OACP]
            where [F_{0}] <= '{1}' and [T_{0}] >= '{1}'", CurrentDatevRun.ByDocumentDate ? "TaxDate" : "RefDate", sboRef.sboHelp.GetSBODataSourceDate(CurrentDatevRun.Start.Value)));

        if (oResult != null && !string.IsNullOrEmpty(oResult.ToString()))
        {
          // FinancYear is parsed as a date and becomes FiscalStart. It is written to U_STARTFISCAL
          // right away, not on a task.
          CurrentDatevRun.FiscalStart = DateTime.Parse(oResult.ToString());

          sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_STARTFISCAL");
        }
      }

      //start and end should be in the same fisc year
      if (CurrentDatevRun.Start.HasValue && CurrentDatevRun.End.HasValue)
      {
        // Selects every OACP row whose range overlaps start..end, because F_ <= end and T_ >=
        // start. For example, a start of 15 Dec and an end of 15 Jan can return rows from two
        // fiscal years.
        System.Data.DataTable dtValues = sboRef.sboDI.SBOExecuteCommandDataTable(string.Format(
        @"select [FinancYear] from dbo.[OACP]
            where [F_{0}] <= '{2}' and [T_{0}] >= '{1}'", CurrentDatevRun.ByDocumentDate ? "TaxDate" : "RefDate", sboRef.sboHelp.GetSBODataSourceDate(CurrentDatevRun.Start.Value), sboRef.sboHelp.GetSBODataSourceDate(CurrentDatevRun.End.Value)));

        // An empty result leaves bValues true, so a range with no matching period is not rejected
        // here.
        if(dtValues.Rows.Count > 0)
        {
          DateTime? dFisc = null;
          foreach (System.Data.DataRow dr in dtValues.Rows)
          {
            if (!string.IsNullOrEmpty(dr[0].ToString()))
            {
              DateTime dCurrDate = DateTime.Parse(dr[0].ToString());

              // Rows with an empty FinancYear are skipped. The first FinancYear that differs from
              // the previous one raises the error and stops the loop.
              if (dFisc.HasValue && dFisc.Value != dCurrDate)
              {
                sboRef.SBO_Application.StatusBar.SetText(sboEntry.GetTranslationMessage("Start- und Enddatum liegen in unterschiedlichen Geschäftsjahren."), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
                bValues = false;
                break;
              }
              dFisc = dCurrDate;
            }
          }
        }
      }

      return bValues;
    }
  }
  #endregion
  #region Pane2Validation
  partial class WizardForm
  {
    /// <summary>
    /// Saves the run by clicking the form's button "1", but only in add or update mode. When
    /// bRequest is true, the user is asked first. Returns false only when the user answers the
    /// second button ("Nein"); it returns true in every other case, including form modes where
    /// nothing is saved.
    /// </summary>
    private bool RequestSaveRun(SAPbouiCOM.Form oForm, bool bRequest)
    {
      bool bSave = false;
      if (oForm.Mode == BoFormMode.fm_ADD_MODE)
      {
        if(bRequest)
        {
          // The MessageBox default button is 1 ("Ja"), and a return value of 2 means the second
          // button was chosen.
          if(sboRef.SBO_Application.MessageBox(sboEntry.GetTranslationMessage("Ihre Eingaben werden als neuer Lauf gespeichert. Möchten Sie fortfahren?"), 1,
            sboEntry.GetTranslationValue("Ja"), sboEntry.GetTranslationValue("Nein")) == 2)
          {
            return false;
          }
        }
        bSave = true;
      }
      else if(oForm.Mode == BoFormMode.fm_UPDATE_MODE)
      {
        if (bRequest)
        {
          if (sboRef.SBO_Application.MessageBox(sboEntry.GetTranslationMessage("Ihre Eingaben werden gespeichert. Möchten Sie fortfahren?"), 1,
            sboEntry.GetTranslationValue("Ja"), sboEntry.GetTranslationValue("Nein")) == 2)
          {
            return false;
          }
        }
        bSave = true;
      }

      if (bSave)
      {
        try
        {
          oForm.Freeze(true);
          if (oForm.Mode == BoFormMode.fm_UPDATE_MODE)
          {
            // In update mode, U_UPDATER is set to the current company user in the data source row
            // at the current Offset, before the update is triggered.
            DBDataSource oDBDSDatev = oForm.DataSources.DBDataSources.Item("@SAPDATEVRUN");
            oDBDSDatev.SetValue("U_UPDATER", oDBDSDatev.Offset, sboRef.SBO_Company.UserName);
          }
          // ExportForced is set before the click, so the run object already carries the flag while
          // the click is handled.
          CurrentDatevRun.ExportForced = true;
          oForm.Items.Item("1").Click();
        }
        finally
        {
          // The finally block unfreezes the form even if the click or the data source write
          // throws.
          oForm.Freeze(false);
        }
      }
      return true;
    }

    internal void SetProgressBar(SAPbouiCOM.Form oForm)
    {
      // Sizes the progress bar "4proc" to iCurrentPercentRun percent of the gap between rect3 and
      // rect4, less 10. For example, lefts of 10 and 320 give a maximum of 300, and 40 percent
      // gives a width of 120 (integer division). At 0 percent the bar is hidden.
      Task.Factory.StartNew(() =>
      {
        var rect3 = oForm.Items.Item("rect3");
        var rect4 = oForm.Items.Item("rect4");

        var proc = oForm.Items.Item("4proc");

        var iMaxWidth = rect4.Left - rect3.Left - 10;

        if (iCurrentPercentRun == 0)
        {
          proc.Visible = false;
          return;
        }

        proc.Width = (iMaxWidth * iCurrentPercentRun) / 100;
        proc.Visible = true;
      });
    }

    /// <summary>
    /// Fills the overview pane. It switches to folder4 when the current step is 4, freezes the
    /// form, and resets both data-view pages to 1. It then starts seven fill tasks at once; when
    /// all of them finish, it unfreezes the form and sets the finish button.
    /// </summary>
    internal void FillOverviewPane(SAPbouiCOM.Form oForm)
    {
      if(this.iCurrentStep.Equals(4))
        oForm.Items.Item("folder4").Click();

      try
      {
        oForm.Freeze(true);
        this.iCurrentExportedDataView = 1;
        this.iCurrentErrorDataView = 1;
        // ContinueWhenAll runs its continuation when every task has ended, whether or not it
        // failed. The form is therefore unfrozen after the fill work, not when this method
        // returns.
        Task.Factory.ContinueWhenAll(new Task[]
        {
          
          Task.Factory.StartNew(() =>
          {
            SetPane4Folders(oForm);
          }),
          Task.Factory.StartNew(() =>
          {
            FillGeneralData(oForm);
            // The count function is called only for a run that is neither finished nor exported.
            // Its caption update is started on a further task that the continuation does not wait
            // for.
            if (CurrentDatevRun.Status != DatevRunStatus.Finished
              && this.CurrentDatevRun.ExportDone == false)
            {
              sboEntry.subExternalConnector.CallCountFunction(oForm, this.CurrentDatevRun, !this.CurrentDatevRun.ExportDone);
              Task.Factory.StartNew(() =>
              {
                // The caption is chosen from ExportDone as it stands after the count call:
                // "expected exported data" while ExportDone is false, otherwise "exported data".
                oForm.Items.Item("4streg1").Specific.Caption = !this.CurrentDatevRun.ExportDone ? sboEntry.GetTranslationValue("Erwartete exportierte Daten") : sboEntry.GetTranslationValue("Exportierte Daten");
              });
            }
            
          }),
          Task.Factory.StartNew(() =>
          {
            SetPaneView(oForm, "5");
          }),
          Task.Factory.StartNew(() =>
          {
            SetPaneView(oForm, "6");
          }),
          Task.Factory.StartNew(() =>
          {
            FillExportedDataTables(oForm);
          }),
          Task.Factory.StartNew(() =>
          {
            FillErrorDataTables(oForm);
          }),
          Task.Factory.StartNew(() =>
          {
            FillAttachmentTables(oForm);
          }),
        },
        tasks =>
        {
          oForm.Freeze(false);
          Task.Factory.StartNew(() =>
          {
            SetFinishButton(oForm);
          });
        });
      }
      catch
      {
        // The catch covers exceptions thrown while starting the tasks. Exceptions inside the tasks
        // stay in the tasks, and the continuation still unfreezes the form.
        oForm.Freeze(false);
      }
    }

    // view 4 Uebersicht
    internal void SetPane4Folders(SAPbouiCOM.Form oForm)
    {
      // Folders are set to their exported state when the run is finished or its export is done.
      SetFolders(oForm, this.CurrentDatevRun.Status == DatevRunStatus.Finished || this.CurrentDatevRun.ExportDone);
    }

    #region Pane4_Methods
    /// <summary>
    /// Writes the overview figures into the form's user data sources, one task per field, and
    /// blocks until all of them are written. Line and error lists are shown as counts, attachments
    /// of each type as "Y" or "N", and dates via GetSBODataSourceDate.
    /// </summary>
    private void FillGeneralData(SAPbouiCOM.Form oForm)
    {
      Task.WaitAll(new Task[]
      {
        Task.Factory.StartNew(() =>
        {
          oForm.DataSources.UserDataSources.Item("4jour").ValueEx = CurrentDatevRun.LineJournal.Count.ToString();
        }),
        Task.Factory.StartNew(() =>
        {
          oForm.DataSources.UserDataSources.Item("4glacc").ValueEx = CurrentDatevRun.LineAccount.Count.ToString();
        }),
        Task.Factory.StartNew(() =>
        {
          oForm.DataSources.UserDataSources.Item("4cust").ValueEx = CurrentDatevRun.LinePartner.Count.ToString();
        }),
        Task.Factory.StartNew(() =>
        {
            oForm.DataSources.UserDataSources.Item("4jefile").ValueEx = CurrentDatevRun.Attachments.Any(j => j.U_TYPE == DatevAttachmentType.JournalEntriesFile) ? "Y" : "N";
        }),
        Task.Factory.StartNew(() =>
        {
            oForm.DataSources.UserDataSources.Item("4glfile").ValueEx = CurrentDatevRun.Attachments.Any(j => j.U_TYPE == DatevAttachmentType.GLAccountsFile) ? "Y" : "N";
        }),
        Task.Factory.StartNew(() =>
        {
            oForm.DataSources.UserDataSources.Item("4cufile").ValueEx = CurrentDatevRun.Attachments.Any(j => j.U_TYPE == DatevAttachmentType.CustomersFile) ? "Y" : "N";
        }),
        Task.Factory.StartNew(() =>
        {
          oForm.DataSources.UserDataSources.Item("4jeerr").ValueEx = CurrentDatevRun.ErrorJournal.Count.ToString();
        }),
        Task.Factory.StartNew(() =>
        {
          oForm.DataSources.UserDataSources.Item("4glerr").ValueEx = CurrentDatevRun.ErrorAccount.Count.ToString();
        }),
        Task.Factory.StartNew(() =>
        {
          oForm.DataSources.UserDataSources.Item("4cuerr").ValueEx = CurrentDatevRun.ErrorPartner.Count.ToString();
        }),
        Task.Factory.StartNew(() =>
        {
          // A null Created or Changed date is shown as an empty string.
          oForm.DataSources.UserDataSources.Item("4creon").ValueEx = this.CurrentDatevRun.Created.HasValue ? sboRef.sboHelp.GetSBODataSourceDate(this.CurrentDatevRun.Created.Value) : "";
        }),
        Task.Factory.StartNew(() =>
        { 
          oForm.DataSources.UserDataSources.Item("4chaon").ValueEx = this.CurrentDatevRun.Changed.HasValue ? sboRef.sboHelp.GetSBODataSourceDate(this.CurrentDatevRun.Changed.Value) : "";
        }),
        Task.Factory.StartNew(() =>
        { 
          oForm.DataSources.UserDataSources.Item("4creby").ValueEx = this.CurrentDatevRun.CreateUser.ToString();
        }),
        Task.Factory.StartNew(() =>
        {
          oForm.DataSources.UserDataSources.Item("4chaby").ValueEx = CurrentDatevRun.ChangeUser.ToString();
        })
      });
    }
    #endregion
  }
  #endregion

}
#endregion
