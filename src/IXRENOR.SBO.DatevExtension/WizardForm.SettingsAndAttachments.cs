/*
 * Loads and saves the DATEV default settings, and keeps the attachment grid, the error
 * confirmations and the wizard's "next" button in step with the database and CurrentDatevRun. The
 * defaults are kept in the row with Code '1' of the table named by TableNameDefinition.
 * FillDefaultDatevSettings reads that row into a DatevRun, and SaveDatevSettings updates the row
 * or inserts it when it is absent. FillAttachmentFields records the selected grid row's index and
 * LineId in "7row" and "7line", which WriteBackAttachmentInfo needs later, so a row must be filled
 * before its edit can be written back. WriteBackConfirm sets the U_CONFIRM flags that
 * SetFinishButton checks before enabling the finish step.
 */
using SAPbouiCOM;
using SBOLib;
using System;
using System.Linq;

namespace IXRENOR.SBO.DatevExtension
{
    partial class WizardForm
    {
        /// <summary>
        /// Copies each non-empty column of the defaults row into the run; an empty column,
        /// including a DBNull one whose ToString gives "", leaves that property as it was. Numeric
        /// columns go through int.Parse, so non-numeric text throws a FormatException.
        /// </summary>
        internal void FillDefaultDatevSettings(DatevRun currentDatevRun)
        {
            // Only the row with Code '1' is read; if it does not exist, no property is copied.
            System.Data.DataTable rs = sboRef.sboDI.SBOExecuteCommandDataTable(String.Format("Select * FROM dbo.[{0}] WHERE [Code] = '1'", TableNameDefinition));
            if (rs.Rows.Count > 0)
            {
                if (!String.IsNullOrEmpty(rs.Rows[0]["U_CONSID"].ToString()))
                    currentDatevRun.ConsultantId = int.Parse(rs.Rows[0]["U_CONSID"].ToString());
                if (!String.IsNullOrEmpty(rs.Rows[0]["U_CONSNAME"].ToString()))
                    currentDatevRun.ConsultantName = rs.Rows[0]["U_CONSNAME"].ToString();
                if (!String.IsNullOrEmpty(rs.Rows[0]["U_CLIENTID"].ToString()))
                    currentDatevRun.ClientId = int.Parse(rs.Rows[0]["U_CLIENTID"].ToString());
                if (!String.IsNullOrEmpty(rs.Rows[0]["U_DFVCODE"].ToString()))
                    currentDatevRun.DFVCode = rs.Rows[0]["U_DFVCODE"].ToString();
                if (!String.IsNullOrEmpty(rs.Rows[0]["U_GLLENGTH"].ToString()))
                    currentDatevRun.GLAccountLength = int.Parse(rs.Rows[0]["U_GLLENGTH"].ToString());
                if (!String.IsNullOrEmpty(rs.Rows[0]["U_INTACC"].ToString()))
                    currentDatevRun.InterimAccount = rs.Rows[0]["U_INTACC"].ToString();
                if (!String.IsNullOrEmpty(rs.Rows[0]["U_COSTDIMENSION"].ToString()))
                    currentDatevRun.CostAccountDimension = rs.Rows[0]["U_COSTDIMENSION"].ToString();

            }
            // Runs whether or not a row was found, so the run always starts out marked unchanged.
            currentDatevRun.DefaultSettingsChanged = false;
        }

        /// <summary>
        /// Shows the selected row of grid "7gr", whose data comes from DT_ATTACH, in the detail
        /// fields. With no selection, all six fields and "7line"/"7row" are set to empty strings,
        /// which makes WriteBackAttachmentInfo skip its update.
        /// </summary>
        private void FillAttachmentFields(Form oForm)
        {
            Grid oGrid = oForm.Items.Item("7gr").Specific;
            DataTable dtAttachment = oForm.DataSources.DataTables.Item("DT_ATTACH");
            SelectedRows oRows = oGrid.Rows.SelectedRows;
            String attachTitle = "";
            String attachType = "";
            String attachComment = "";
            String attachFileName = "";
            String attachCreateDate = "";
            String attachCreateName = "";
            if (oRows.Count > 0)
            {
                // With several rows selected, ot_RowOrder picks the one that comes first in grid
                // order, not the one selected first.
                int iRow = oRows.Item(0, BoOrderType.ot_RowOrder);
                // LineId keys the database line and the row index keys the DataTable position;
                // WriteBackAttachmentInfo uses both.
                oForm.DataSources.UserDataSources.Item("7line").ValueEx = dtAttachment.GetValue("LineId", iRow).ToString();
                oForm.DataSources.UserDataSources.Item("7row").ValueEx = iRow.ToString();

                Object oTmp = dtAttachment.GetValue("U_TITLE", iRow);
                if (oTmp != null)
                    attachTitle = oTmp.ToString();

                oTmp = dtAttachment.GetValue("U_TYPE", iRow);
                if (oTmp != null)
                    attachType = oTmp.ToString();

                oTmp = dtAttachment.GetValue("U_COMMENT", iRow);
                if (oTmp != null)
                    attachComment = oTmp.ToString();

                oTmp = dtAttachment.GetValue("U_CREATED", iRow);
                if (oTmp != null)
                    attachCreateDate = sboRef.sboHelp.GetSBODataSourceDate(DateTime.Parse(oTmp.ToString()));

                oTmp = dtAttachment.GetValue("U_CREATEDBY", iRow);
                if (oTmp != null)
                    attachCreateName = oTmp.ToString();

                oTmp = dtAttachment.GetValue("U_FILENAME", iRow);
                if (oTmp != null)
                    attachFileName = oTmp.ToString();

            }
            else
            {
                oForm.DataSources.UserDataSources.Item("7line").ValueEx = "";
                oForm.DataSources.UserDataSources.Item("7row").ValueEx = "";

            }
            // Written in both branches, so values from a previously selected row never remain.
            oForm.DataSources.UserDataSources.Item("7title").ValueEx = attachTitle;
            oForm.DataSources.UserDataSources.Item("7type").ValueEx = attachType;
            oForm.DataSources.UserDataSources.Item("7comm").ValueEx = attachComment;
            oForm.DataSources.UserDataSources.Item("7file").ValueEx = attachFileName;
            oForm.DataSources.UserDataSources.Item("7cron").ValueEx = attachCreateDate;
            oForm.DataSources.UserDataSources.Item("7crby").ValueEx = attachCreateName;
        }

        private void WriteBackAttachmentInfo(Form oForm, String sItemUid)
        {
            String attachmentInfo = oForm.DataSources.UserDataSources.Item(sItemUid.Equals("7edtitle") ? "7title" : "7comm").ValueEx;
            String attachLine = oForm.DataSources.UserDataSources.Item("7line").ValueEx;
            String attachRow = oForm.DataSources.UserDataSources.Item("7row").ValueEx;
            if (!string.IsNullOrEmpty(attachRow) && !String.IsNullOrEmpty(attachLine))
            {
                // The line is found by the run's DocEntry and the stored LineId; SqlEscape doubles
                // quotes in the text before it is placed in the literal.
                sboRef.sboDI.SBOExecuteCommand(String.Format("UPDATE dbo.[{0}] SET [{1}] = '{2}' WHERE [DocEntry] = {3} and [LineId] = {4}", "@SAPDATEVATTACH", sItemUid.Equals("7edtitle") ? "U_TITLE" : "U_COMMENT", SqlEscape(attachmentInfo), CurrentDatevRun.DocEntry.Value, attachLine));
                try
                {
                    // Freeze stops redrawing while the table, column widths and selection change;
                    // the finally lifts it even when a step throws.
                    oForm.Freeze(true);
                    DataTable oDataTable = oForm.DataSources.DataTables.Item("DT_ATTACH");
                    // Updates the in-memory table too, so the grid shows the edit without a
                    // reload.
                    oDataTable.SetValue(sItemUid.Equals("7edtitle") ? "U_TITLE" : "U_COMMENT", int.Parse(attachRow), attachmentInfo);
                    Grid oGrid = oForm.Items.Item("7gr").Specific;
                    oGrid.AutoResizeColumns();
                    var oSelectedRows = oGrid.Rows.SelectedRows;
                    // Selects the edited row again by its stored index.
                    oSelectedRows.Add(int.Parse(attachRow));
                }
                finally
                {
                    oForm.Freeze(false);
                }
            }
        }


        /// <summary>
        /// Sets the confirmation of one error row. A confirm request on a row of type "E" only
        /// resets its cell to "N" and, with bSetMessage, shows an error; nothing reaches the
        /// database. For example, bConfirm true, type "E", bSetMessage false gives "N" and no
        /// message, while bConfirm false on an "E" row takes the else branch. Otherwise the
        /// DataTable cell is written only when bSetMessage is false, then the database and the
        /// run's list are updated by table id; an unknown id updates neither.
        /// </summary>
        private void WriteBackConfirm(DataTable oTable, bool bConfirm, int row, bool bSetMessage)
        {

            String sLineId = oTable.GetValue("LineId", row).ToString();
            String sType = oTable.GetValue("U_TYPE", row).ToString();
            if (bConfirm && sType.Equals("E"))
            {
                oTable.SetValue("U_CONFIRM", row, "N");
                if (bSetMessage)
                    sboRef.SBO_Application.StatusBar.SetText(sboEntry.GetTranslationMessage("Fehlermeldungen können nicht bestätigt werden."), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Error);
            }
            else
            {
                if (!bSetMessage)
                    oTable.SetValue("U_CONFIRM", row, bConfirm ? "Y" : "N");

                switch (oTable.UniqueID)
                {
                    case "DT_ERRJE":
                        // Placeholders: {0} table, {1} DocEntry, {2} LineId, {3} the 'Y' or 'N'
                        // flag.
                        sboRef.sboDI.SBOExecuteCommand(String.Format(@"UPDATE dbo.[{0}] SET [U_CONFIRM] = '{3}'
              WHERE [DocEntry] = {1} and [LineId] = {2}", "@SAPDATEVERROR", CurrentDatevRun.DocEntry, sLineId, bConfirm ? "Y" : "N"));
                        // The list entry is the one whose DataSourceRow equals this row's LineId;
                        // SetFinishButton reads this flag.
                        CurrentDatevRun.ErrorJournal.FirstOrDefault(j => j.DataSourceRow.Equals(int.Parse(sLineId))).U_CONFIRM = bConfirm;
                        break;
                    case "DT_ERRGL":
                        sboRef.sboDI.SBOExecuteCommand(String.Format(@"UPDATE dbo.[{0}] SET [U_CONFIRM] = '{3}'
              WHERE [DocEntry] = {1} and [LineId] = {2}", "@SAPDATEVERROR2", CurrentDatevRun.DocEntry, sLineId, bConfirm ? "Y" : "N"));
                        CurrentDatevRun.ErrorAccount.FirstOrDefault(j => j.DataSourceRow.Equals(int.Parse(sLineId))).U_CONFIRM = bConfirm;
                        break;
                    // Customer and supplier errors share the @SAPDATEVERROR3 table and the
                    // ErrorPartner list, so both cases take the same branch.
                    case "DT_ERRCU":
                    case "DT_ERRSU":
                        sboRef.sboDI.SBOExecuteCommand(String.Format(@"UPDATE dbo.[{0}] SET [U_CONFIRM] = '{3}'
              WHERE [DocEntry] = {1} and [LineId] = {2}", "@SAPDATEVERROR3", CurrentDatevRun.DocEntry, sLineId, bConfirm ? "Y" : "N"));
                        CurrentDatevRun.ErrorPartner.FirstOrDefault(j => j.DataSourceRow.Equals(int.Parse(sLineId))).U_CONFIRM = bConfirm;
                        break;
                }
            }
        }

        /// <summary>
        /// The caption picks the rule. "&amp;Beenden" enables the button only when all three error
        /// lists are confirmed and calls SetFolders. "&amp;Start" enables it when any expected
        /// count is above zero. Any other caption enables it. Captions are compared with the
        /// translated text.
        /// </summary>
        internal void SetFinishButton(Form oForm)
        {
            Button oButton = (Button)oForm.Items.Item("next").Specific;
            // The caption is read and the button set as one step (the whole if below): the counts,
            // the overview and the step change call this from their own tasks.
            lock (oButton)
            if (oButton.Caption.Equals(sboEntry.GetTranslationValue("&Beenden")))
            {
                // False as soon as one entry is unconfirmed: two entries with one U_CONFIRM false
                // disable the button.
                bool accountErrorsConfirmed = CurrentDatevRun.ErrorAccount.Count == 0 || !CurrentDatevRun.ErrorAccount.Any(j => !j.U_CONFIRM);
                bool journalErrorsConfirmed = CurrentDatevRun.ErrorJournal.Count == 0 || !CurrentDatevRun.ErrorJournal.Any(j => !j.U_CONFIRM);
                bool partnerErrorsConfirmed = CurrentDatevRun.ErrorPartner.Count == 0 || !CurrentDatevRun.ErrorPartner.Any(j => !j.U_CONFIRM);
                oForm.Items.Item("next").Enabled = accountErrorsConfirmed && journalErrorsConfirmed && partnerErrorsConfirmed;
                SetFolders(oForm, true);
            } 
            else if (oButton.Caption.Equals(sboEntry.GetTranslationValue("&Start")))
            {
                // For example 0 partners, 0 journals and 3 accounts gives true.
                bool bCountsExpected = sboEntry.subExternalConnector.iExpectedPartners > 0 || sboEntry.subExternalConnector.iExpectedJournals > 0 || sboEntry.subExternalConnector.iExpectedAccounts > 0;
                oForm.Items.Item("next").Enabled = bCountsExpected;
            }
            else
            {
                oForm.Items.Item("next").Enabled = true;
            }
        }

        /// <summary>
        /// Writes every setting, SetOfBooks included, to the Code '1' row: UPDATE when it exists,
        /// otherwise INSERT with Code and Name both '1'. Numbers go in unquoted and text quoted
        /// after SqlEscape; a null text formats as '' through String.Format.
        /// </summary>
        private void SaveDatevSettings(DatevRun currentDatevRun)
        {
            String sqlCom = "";
            System.Data.DataTable rs = sboRef.sboDI.SBOExecuteCommandDataTable(String.Format("Select * FROM dbo.[{0}] WHERE [Code] = '1'",TableNameDefinition));
            if (rs.Rows.Count > 0)
            {
                sqlCom = String.Format(@"UPDATE dbo.[{0}] SET
                  [U_CONSID] = {1},
                  [U_CONSNAME] = '{2}',
                  [U_CLIENTID] = {3},
                  [U_DFVCODE] = '{4}',
                  [U_GLLENGTH] = {5},
                  [U_INTACC] = '{6}',
                  [U_SETOFBOOKS] = '{7}',
                  [U_COSTDIMENSION] = '{8}'
                  WHERE [Code] = '1'", TableNameDefinition, currentDatevRun.ConsultantId,
                    SqlEscape(currentDatevRun.ConsultantName), currentDatevRun.ClientId,
                    SqlEscape(currentDatevRun.DFVCode), currentDatevRun.GLAccountLength, SqlEscape(currentDatevRun.InterimAccount),
                    SqlEscape(currentDatevRun.SetOfBooks), SqlEscape(currentDatevRun.CostAccountDimension));
            }
            else
            {
                sqlCom = String.Format(@"INSERT INTO dbo.[{0}] ([Code], [Name]
                  , [U_CONSID], [U_CONSNAME], [U_CLIENTID], [U_DFVCODE], [U_GLLENGTH]
                  , [U_INTACC], [U_SETOFBOOKS], [U_COSTDIMENSION]) 
                  VALUES ('1', '1', {1}, '{2}', {3}, '{4}', {5}, '{6}', '{7}', '{8}')", TableNameDefinition, currentDatevRun.ConsultantId, SqlEscape(currentDatevRun.ConsultantName), currentDatevRun.ClientId, 
                    SqlEscape(currentDatevRun.DFVCode), currentDatevRun.GLAccountLength, SqlEscape(currentDatevRun.InterimAccount),
                    SqlEscape(currentDatevRun.SetOfBooks), SqlEscape(currentDatevRun.CostAccountDimension));
            }
            sboRef.sboDI.SBOExecuteCommand(sqlCom);
        }

        /// <summary>
        /// Doubles each single quote, so d'x becomes d''x; null is returned as null.
        /// </summary>
        private static String SqlEscape(String value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
