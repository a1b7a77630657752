/*
 * Loads the result grids of a wizard form with the rows stored for the current run: one set for
 * exported journal entries, accounts, customers and suppliers, and one set for errors.
 * FillExportedDataTables and FillErrorDataTables each start one task per fill method, so the grids
 * are filled in parallel. Each fill method builds a query keyed on CurrentDatevRun.DocEntry, runs
 * it into a named form data table while the form is frozen, and drops a trailing row whose key is
 * empty or "0". It then sets translated captions, link types and sorting on the grid's columns,
 * resizes them, and writes the row count into a label. The error methods also make every data
 * column read-only except the confirmation checkbox, and they wait for their column tasks before
 * resizing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IXRENOR.SBO.DatevExtension
{
    /// <summary>
    /// Extend WizardForm
    /// </summary>
    partial class WizardForm
    {
        /// <summary>
        /// Fill exproted data tables
        /// </summary>
        internal void FillExportedDataTables(SAPbouiCOM.Form oForm)
        {
            // Starts four tasks, one for each exported grid. Each task touches its own data table,
            // grid and label, and all of them share oForm and CurrentDatevRun.
            var tasks = new List<Task>()
            {
                Task.Factory.StartNew(() => { FillExportedJournals(oForm); }),
                Task.Factory.StartNew(() => { FillExportedAccounts(oForm); }),
                Task.Factory.StartNew(() => { FillExportedCustomers(oForm); }),
                Task.Factory.StartNew(() => { FillExportedSuppliers(oForm); })
            };
        }
        /// <summary>
        /// Fill exported journals
        /// </summary>
        void FillExportedJournals(SAPbouiCOM.Form oForm)
        {
            // This is the name of the form data table that receives the query result. It must
            // already exist on the form, because DataTables.Item only looks it up.
            var dtName = "DT_EXPJE";
            // A null DocEntry is written as -1, so the text stays valid SQL, for example "WHERE
            // [DocEntry] = -1". isnull(..., -1) <> -1 leaves out rows whose journal entry is null
            // or is -1 itself.
            string sql = string.Format(@"SELECT [U_JOURNALENTRY], [U_TEXT]
            , [U_DETAIL] 
          from dbo.[{0}] WHERE [DocEntry] = {1} and isnull(U_JOURNALENTRY, -1) <> -1 order by [LineId]", "@SAPDATEVLINES", (CurrentDatevRun.DocEntry ?? -1).ToString());

            try
            {
                // Redraw stays frozen for the whole fill. The finally block unfreezes the form
                // even when the query, a lookup or a cast throws.
                oForm.Freeze(true);
                var oDataTable = oForm.DataSources.DataTables.Item(dtName);
                // The query text goes through ConvertCommandToHana before ExecuteQuery. The
                // table's columns are then the selected columns, U_JOURNALENTRY, U_TEXT and
                // U_DETAIL, which the grid lookups below use by name.
                oDataTable.ExecuteQuery(sboRef.sboDI.ConvertCommandToHana(sql));
                //delete last empty row
                var lastJournal = oDataTable.GetValue("U_JOURNALENTRY", oDataTable.Rows.Count - 1);
                // A null value skips the removal. Only a last row whose key prints as empty or "0"
                // is dropped.
                if (lastJournal != null)
                {
                    // For example, with 5 rows and a last key of "0", row index 4 is removed and
                    // the label below shows 4.
                    if (string.IsNullOrEmpty(lastJournal.ToString()) || lastJournal.ToString().Equals("0"))
                    {
                        oDataTable.Rows.Remove(oDataTable.Rows.Count - 1);
                    }
                }
                //set column description
                var oGrid = (SAPbouiCOM.Grid)oForm.Items.Item("5gr1").Specific;
                oGrid.Columns.Item("U_JOURNALENTRY").TitleObject.Caption = sboEntry.GetTranslationValue("Journalbuchung");
                var oJECol = (SAPbouiCOM.EditTextColumn)oGrid.Columns.Item("U_JOURNALENTRY");
                // This makes the journal-entry cells link to the object type given by this code
                // string. The accounts, customers and suppliers grids use their own codes.
                oJECol.LinkedObjectType = "30";
                oGrid.Columns.Item("U_TEXT").TitleObject.Caption = sboEntry.GetTranslationValue("Meldung");
                oGrid.Columns.Item("U_DETAIL").TitleObject.Caption = sboEntry.GetTranslationValue("Details");
                // Resizing runs after every caption is set, so the widths take the translated
                // titles into account.
                oGrid.AutoResizeColumns();
                var oStaticText = (SAPbouiCOM.StaticText)oForm.Items.Item("5starr1").Specific;
                // The label reads the translated group title followed by the row count, taken
                // after the trailing row may have been removed, for example "Journalbuchungen
                // (12)" when no translation differs.
                oStaticText.Caption = string.Format("{0} ({1})", sboEntry.GetTranslationForm("{Journalbuchungen}"), oDataTable.Rows.Count);
            }
            finally
            {
                // This runs on success and on failure alike, so the form is never left frozen by
                // this method.
                oForm.Freeze(false);
            }
        }
        /// <summary>
        /// Fill exported accounts
        /// </summary>
        void FillExportedAccounts(SAPbouiCOM.Form oForm)
        {
            var dtName = "DT_EXPGL";
            // The query reads a separate table from the journal grid. An account code that is null
            // or empty is filtered out through isnull(..., '') <> ''.
            string sql = string.Format(@"SELECT [U_INTACCOUNT], [U_TEXT]
            , [U_DETAIL] 
          from dbo.[{0}] WHERE [DocEntry] = {1} and isnull(U_INTACCOUNT, '') <> ''  order by [LineId]",
           "@SAPDATEVLINES2", (CurrentDatevRun.DocEntry ?? -1).ToString());

            try
            {
                oForm.Freeze(true);
                var oDataTable = oForm.DataSources.DataTables.Item(dtName);
                oDataTable.ExecuteQuery(sboRef.sboDI.ConvertCommandToHana(sql));
                //delete last empty row
                var lastAcount = oDataTable.GetValue("U_INTACCOUNT", oDataTable.Rows.Count - 1);
                if (lastAcount != null)
                {
                    if (string.IsNullOrEmpty(lastAcount.ToString()) || lastAcount.ToString().Equals("0"))
                    {
                        oDataTable.Rows.Remove(oDataTable.Rows.Count - 1);
                    }
                }
                //set column description
                var oGrid = (SAPbouiCOM.Grid)oForm.Items.Item("5gr2").Specific;
                // Marking each column sortable runs on its own task while the captions below are
                // set on this thread. This method does not wait for it, unlike the error methods.
                var tasks = new List<Task>() { Task.Factory.StartNew(() =>
                {
                    // The loop walks the column indexes from 0 to Columns.Count - 1, so every
                    // column the query produced becomes sortable.
                    for (var i = 0; i < oGrid.Columns.Count; i++)
                    {
                        oGrid.Columns.Item(i).TitleObject.Sortable  = true;
                    }
                })};
                oGrid.Columns.Item("U_INTACCOUNT").TitleObject.Caption = sboEntry.GetTranslationValue("Konto");
                var oIAccount = (SAPbouiCOM.EditTextColumn)oGrid.Columns.Item("U_INTACCOUNT");
                oIAccount.LinkedObjectType = "1";
                oGrid.Columns.Item("U_TEXT").TitleObject.Caption = sboEntry.GetTranslationValue("Meldung");
                oGrid.Columns.Item("U_DETAIL").TitleObject.Caption = sboEntry.GetTranslationValue("Details");
                oGrid.AutoResizeColumns();
                var oStaticText = (SAPbouiCOM.StaticText)oForm.Items.Item("5starr2").Specific;
                oStaticText.Caption = string.Format("{0} ({1})", sboEntry.GetTranslationForm("{Konten}"), oDataTable.Rows.Count);
            }
            finally
            {
                oForm.Freeze(false);
            }
        }
        /// <summary>
        /// Fill exported customers
        /// </summary>
        void FillExportedCustomers(SAPbouiCOM.Form oForm)
        {
            var dtName = "DT_EXPCU";
            // Customers and suppliers come from the same table and differ only in the filter
            // U_CARDTYPE = 'C' here versus 'S' in FillExportedSuppliers. Rows with an empty or
            // null card code are excluded.
            string sql = string.Format(@"SELECT [U_CARDCODE], [U_CARDNAME], [U_TEXT]
                  , [U_DETAIL] 
                from dbo.[{0}] WHERE [DocEntry] = {1} and [U_CARDTYPE] = 'C' and isnull(U_CARDCODE, '') <> '' 
                order by [LineId]", "@SAPDATEVLINES3", (CurrentDatevRun.DocEntry ?? -1).ToString());
            try
            {

                oForm.Freeze(true);
                var oDataTable = oForm.DataSources.DataTables.Item(dtName);
                oDataTable.ExecuteQuery(sboRef.sboDI.ConvertCommandToHana(sql));
                //delete last empty row
                var lastCustomer = oDataTable.GetValue("U_CARDCODE", oDataTable.Rows.Count - 1);
                if (lastCustomer != null)
                {
                    // The trailing-row check looks only at U_CARDCODE. A row with a name but an
                    // empty code counts as empty.
                    if (string.IsNullOrEmpty(lastCustomer.ToString()) || lastCustomer.ToString().Equals("0"))
                    {
                        oDataTable.Rows.Remove(oDataTable.Rows.Count - 1);
                    }
                }
                //set column description
                var oGrid = (SAPbouiCOM.Grid)oForm.Items.Item("5gr3").Specific;
                var tasks = new List<Task>() { Task.Factory.StartNew(() =>
                {
                    for (var i = 0; i < oGrid.Columns.Count; i++)
                    {
                        oGrid.Columns.Item(i).TitleObject.Sortable  = true;
                    }
                })};
                // The customer grid shows both the code and the name. Only the code column gets a
                // link type, "2", which the suppliers grid uses too.
                oGrid.Columns.Item("U_CARDCODE").TitleObject.Caption = sboEntry.GetTranslationValue("Kundennummer");
                var oIAccount = (SAPbouiCOM.EditTextColumn)oGrid.Columns.Item("U_CARDCODE");
                oIAccount.LinkedObjectType = "2";
                oGrid.Columns.Item("U_CARDNAME").TitleObject.Caption = sboEntry.GetTranslationValue("Kundenname");
                oGrid.Columns.Item("U_TEXT").TitleObject.Caption = sboEntry.GetTranslationValue("Meldung");
                oGrid.Columns.Item("U_DETAIL").TitleObject.Caption = sboEntry.GetTranslationValue("Details");
                oGrid.AutoResizeColumns();
                var oStaticText = (SAPbouiCOM.StaticText)oForm.Items.Item("5starr3").Specific;
                oStaticText.Caption = string.Format("{0} ({1})", sboEntry.GetTranslationForm("{Kunden}"), oDataTable.Rows.Count);
            }
            finally
            {
                oForm.Freeze(false);

            }
        }
        /// <summary>
        /// Fill exported suppliers
        /// </summary>
        void FillExportedSuppliers(SAPbouiCOM.Form oForm)
        {
            var dtName = "DT_EXPSU";

            // This is the same query as for customers but restricted to U_CARDTYPE = 'S', so both
            // grids split one table without overlap.
            string sql = string.Format(@"SELECT [U_CARDCODE], [U_CARDNAME], [U_TEXT]
                        , [U_DETAIL] 
                      from dbo.[{0}] WHERE [DocEntry] = {1} and [U_CARDTYPE] = 'S' and isnull(U_CARDCODE, '') <> '' 
                      order by [LineId]", "@SAPDATEVLINES3", (CurrentDatevRun.DocEntry ?? -1).ToString());
            try
            {
                oForm.Freeze(true);
                var oDataTable = oForm.DataSources.DataTables.Item(dtName);
                oDataTable.ExecuteQuery(sboRef.sboDI.ConvertCommandToHana(sql));
                //delete last empty row
                var lastSupplier = oDataTable.GetValue("U_CARDCODE", oDataTable.Rows.Count - 1);
                if (lastSupplier != null)
                {
                    if (string.IsNullOrEmpty(lastSupplier.ToString()) || lastSupplier.ToString().Equals("0"))
                    {
                        oDataTable.Rows.Remove(oDataTable.Rows.Count - 1);
                    }
                }
                //set column description
                var oGrid = (SAPbouiCOM.Grid)oForm.Items.Item("5gr4").Specific;
                var tasks = new List<Task>() { Task.Factory.StartNew(() =>
                {
                    for (var i = 0; i < oGrid.Columns.Count; i++)
                    {
                        oGrid.Columns.Item(i).TitleObject.Sortable  = true;
                    }
                })};
                // Only the captions differ from the customer grid. Both use link type "2" on
                // U_CARDCODE.
                oGrid.Columns.Item("U_CARDCODE").TitleObject.Caption = sboEntry.GetTranslationValue("Lieferantennummer");
                var oIAccount = (SAPbouiCOM.EditTextColumn)oGrid.Columns.Item("U_CARDCODE");
                oIAccount.LinkedObjectType = "2";
                oGrid.Columns.Item("U_CARDNAME").TitleObject.Caption = sboEntry.GetTranslationValue("Lieferantenname");
                oGrid.Columns.Item("U_TEXT").TitleObject.Caption = sboEntry.GetTranslationValue("Meldung");
                oGrid.Columns.Item("U_DETAIL").TitleObject.Caption = sboEntry.GetTranslationValue("Details");
                oGrid.AutoResizeColumns();
                var oStaticText = (SAPbouiCOM.StaticText)oForm.Items.Item("5starr4").Specific;
                oStaticText.Caption = string.Format("{0} ({1})", sboEntry.GetTranslationForm("{Lieferanten}"), oDataTable.Rows.Count);
            }
            finally
            {
                oForm.Freeze(false);
            }
        }
        /// <summary>
        /// Fill error data tables
        /// </summary>
        internal void FillErrorDataTables(SAPbouiCOM.Form oForm)
        {
            // Starts four tasks, one per error grid, in the same way as FillExportedDataTables.
            // Each fill method waits for its own column tasks but not for the others.
            var tasks = new List<Task>()
            {
                Task.Factory.StartNew(() => { FillErrorJournal(oForm); }),
                Task.Factory.StartNew(() => { FillErrorAccount(oForm); }),
                Task.Factory.StartNew(() => { FillErrorCustomers(oForm); }),
                Task.Factory.StartNew(() => { FillErrorSuppliers(oForm); })
            };
        }
        /// <summary>
        /// Fill journal errors
        /// </summary>
        void FillErrorJournal(SAPbouiCOM.Form oForm)
        {
            var dtName = "DT_ERRJE";
            // Besides the message columns, the query returns U_TYPE, U_CONFIRM and LineId. Sorting
            // by U_TYPE first groups the rows of each error type, and LineId keeps the stored
            // order within a group.
            string sql = string.Format(@"SELECT [U_JOURNALENTRY], [U_TEXT]
              , [U_DETAIL], [U_TYPE], [U_CONFIRM], [LineId]
            from dbo.[{0}] WHERE [DocEntry] = {1} and isnull(U_JOURNALENTRY, -1) <> -1 
            order by [U_TYPE], [LineId]", "@SAPDATEVERROR", (CurrentDatevRun.DocEntry ?? -1).ToString());

            try
            {
                oForm.Freeze(true);
                var oDataTable = oForm.DataSources.DataTables.Item(dtName);
                oDataTable.ExecuteQuery(sboRef.sboDI.ConvertCommandToHana(sql));
                //delete last empty row
                var lastJournal = oDataTable.GetValue("U_JOURNALENTRY", oDataTable.Rows.Count - 1);
                if (lastJournal != null)
                {
                    if (string.IsNullOrEmpty(lastJournal.ToString()) || lastJournal.ToString().Equals("0"))
                    {
                        oDataTable.Rows.Remove(oDataTable.Rows.Count - 1);
                    }
                }
                //set column description
                var oGrid = (SAPbouiCOM.Grid)oForm.Items.Item("6gr1").Specific;
                var tasks = new List<Task>() { Task.Factory.StartNew(() =>
                {
                    for (var i = 0; i < oGrid.Columns.Count; i++)
                    {
                        oGrid.Columns.Item(i).TitleObject.Sortable  = true;
                    }
                })};

                oGrid.Columns.Item("U_JOURNALENTRY").TitleObject.Caption = sboEntry.GetTranslationValue("Journalbuchung");
                // Every data column of an error grid is made read-only. Only U_CONFIRM may be
                // changed by the user.
                oGrid.Columns.Item("U_JOURNALENTRY").Editable = false;
                var oJECol = (SAPbouiCOM.EditTextColumn)oGrid.Columns.Item("U_JOURNALENTRY");
                oJECol.LinkedObjectType = "30";

                oGrid.Columns.Item("U_TEXT").TitleObject.Caption = sboEntry.GetTranslationValue("Meldung");
                oGrid.Columns.Item("U_TEXT").Editable = false;
                oGrid.Columns.Item("U_DETAIL").TitleObject.Caption = sboEntry.GetTranslationValue("Details");
                oGrid.Columns.Item("U_DETAIL").Editable = false;
                // The error type column is set up on its own task. Its place in the order differs
                // between the error methods; every column task ends before AutoResizeColumns.
                tasks.Add(Task.Factory.StartNew(() => SetErrorTypeColumn(oForm, oGrid)));
                // U_CONFIRM is shown as a checkbox, so the user can mark an error as confirmed.
                oGrid.Columns.Item("U_CONFIRM").TitleObject.Caption = sboEntry.GetTranslationValue("Bestätigt");
                oGrid.Columns.Item("U_CONFIRM").Type = SAPbouiCOM.BoGridColumnType.gct_CheckBox;
                // Confirming is allowed only while the run has not reached
                // DatevRunStatus.Finished. Once it has, the checkbox column is read-only.
                oGrid.Columns.Item("U_CONFIRM").Editable = CurrentDatevRun.Status != DatevRunStatus.Finished;
                // LineId is selected so that each row keeps its stored line number, but the column
                // is hidden from the user.
                oGrid.Columns.Item("LineId").Visible = false;
                // This blocks until the sortable loop and SetErrorTypeColumn have both finished,
                // so AutoResizeColumns sizes the columns in their final state.
                Task.WaitAll(tasks.ToArray());
                oGrid.AutoResizeColumns();
                var oStaticText = (SAPbouiCOM.StaticText)oForm.Items.Item("6starr1").Specific;
                oStaticText.Caption = string.Format("{0} ({1})", sboEntry.GetTranslationForm("{Journalbuchungen}"), oDataTable.Rows.Count);
            }
            finally
            {
                oForm.Freeze(false);
            }
        }
        /// <summary>
        /// Fill account errors
        /// </summary>
        void FillErrorAccount(SAPbouiCOM.Form oForm)
        {
            var dtName = "DT_ERRGL";
            // The query reads the account error table with the same extra columns as the journal
            // errors and the same ordering by type, then line.
            string sql = string.Format(@"SELECT [U_INTACCOUNT], [U_TEXT]
              , [U_DETAIL], [U_TYPE], [U_CONFIRM], [LineId]
            from dbo.[{0}] WHERE [DocEntry] = {1} and isnull(U_INTACCOUNT, '') <> '' 
            order by [U_TYPE], [LineId]", "@SAPDATEVERROR2", (CurrentDatevRun.DocEntry ?? -1).ToString());
            try
            {
                oForm.Freeze(true);
                var oDataTable = oForm.DataSources.DataTables.Item(dtName);
                oDataTable.ExecuteQuery(sboRef.sboDI.ConvertCommandToHana(sql));
                //delete last empty row
                var lastAcount = oDataTable.GetValue("U_INTACCOUNT", oDataTable.Rows.Count - 1);
                if (lastAcount != null)
                {
                    if (string.IsNullOrEmpty(lastAcount.ToString()) || lastAcount.ToString().Equals("0"))
                    {
                        oDataTable.Rows.Remove(oDataTable.Rows.Count - 1);
                    }
                }
                //set column description
                var oGrid = (SAPbouiCOM.Grid)oForm.Items.Item("6gr2").Specific;
                var tasks = new List<Task>() { Task.Factory.StartNew(() =>
                {
                    for (var i = 0; i < oGrid.Columns.Count; i++)
                    {
                        oGrid.Columns.Item(i).TitleObject.Sortable  = true;
                    }
                })};

                oGrid.Columns.Item("U_INTACCOUNT").TitleObject.Caption = sboEntry.GetTranslationValue("Konto");
                oGrid.Columns.Item("U_INTACCOUNT").Editable = false;
                var oIAccount = (SAPbouiCOM.EditTextColumn)oGrid.Columns.Item("U_INTACCOUNT");
                oIAccount.LinkedObjectType = "1";
                oGrid.Columns.Item("U_TEXT").TitleObject.Caption = sboEntry.GetTranslationValue("Meldung");
                oGrid.Columns.Item("U_TEXT").Editable = false;
                oGrid.Columns.Item("U_DETAIL").TitleObject.Caption = sboEntry.GetTranslationValue("Details");
                oGrid.Columns.Item("U_DETAIL").Editable = false;
                // Confirmation and the hidden LineId are set up before the error type task starts.
                // In FillErrorJournal that task starts earlier, but WaitAll makes the order meet
                // again before the resize.
                oGrid.Columns.Item("U_CONFIRM").TitleObject.Caption = sboEntry.GetTranslationValue("Bestätigt");
                oGrid.Columns.Item("U_CONFIRM").Type = SAPbouiCOM.BoGridColumnType.gct_CheckBox;
                oGrid.Columns.Item("U_CONFIRM").Editable = CurrentDatevRun.Status != DatevRunStatus.Finished;
                oGrid.Columns.Item("LineId").Visible = false;
                // The error type task is added to the same list as the sortable task, so the
                // single WaitAll below covers both.
                tasks.Add(Task.Factory.StartNew(() => SetErrorTypeColumn(oForm, oGrid)));
                Task.WaitAll(tasks.ToArray());
                oGrid.AutoResizeColumns();
                var oStaticText = (SAPbouiCOM.StaticText)oForm.Items.Item("6starr2").Specific;
                oStaticText.Caption = string.Format("{0} ({1})", sboEntry.GetTranslationForm("{Konten}"), oDataTable.Rows.Count);
            }
            finally
            {
                oForm.Freeze(false);
            }
        }
        /// <summary>
        /// Fill customer errors
        /// </summary>
        void FillErrorCustomers(SAPbouiCOM.Form oForm)
        {
            var dtName = "DT_ERRCU";
            // Customer errors use their own table, filtered on U_CARDTYPE = 'C' and a non-empty
            // card code, and are ordered by type, then line, like the other error grids.
            string sql = string.Format(@"SELECT [U_CARDCODE], [U_CARDNAME], [U_TEXT]
              , [U_DETAIL], [U_TYPE], [U_CONFIRM], [LineId]
            from dbo.[{0}] WHERE [DocEntry] = {1} and [U_CARDTYPE] = 'C' and isnull(U_CARDCODE, '') <> '' 
            order by [U_TYPE], [LineId]", "@SAPDATEVERROR3", (CurrentDatevRun.DocEntry ?? -1).ToString());

            try
            {
                oForm.Freeze(true);
                var oDataTable = oForm.DataSources.DataTables.Item(dtName);
                oDataTable.ExecuteQuery(sboRef.sboDI.ConvertCommandToHana(sql));
                //delete last empty row
                var lastCustomer = oDataTable.GetValue("U_CARDCODE", oDataTable.Rows.Count - 1);
                if (lastCustomer != null)
                {
                    if (string.IsNullOrEmpty(lastCustomer.ToString()) || lastCustomer.ToString().Equals("0"))
                    {
                        oDataTable.Rows.Remove(oDataTable.Rows.Count - 1);
                    }
                }
                //set column description
                var oGrid = (SAPbouiCOM.Grid)oForm.Items.Item("6gr3").Specific;
                var tasks = new List<Task>() { Task.Factory.StartNew(() =>
                {
                    for (var i = 0; i < oGrid.Columns.Count; i++)
                    {
                        oGrid.Columns.Item(i).TitleObject.Sortable  = true;
                    }
                })};
                // The code and name columns are locked together with the message columns. Only
                // U_CONFIRM can stay editable.
                oGrid.Columns.Item("U_CARDCODE").TitleObject.Caption = sboEntry.GetTranslationValue("Kundennummer");
                oGrid.Columns.Item("U_CARDCODE").Editable = false;
                var oIAccount = (SAPbouiCOM.EditTextColumn)oGrid.Columns.Item("U_CARDCODE");
                oIAccount.LinkedObjectType = "2";
                oGrid.Columns.Item("U_CARDNAME").TitleObject.Caption = sboEntry.GetTranslationValue("Kundenname");
                oGrid.Columns.Item("U_CARDNAME").Editable = false;
                oGrid.Columns.Item("U_TEXT").TitleObject.Caption = sboEntry.GetTranslationValue("Meldung");
                oGrid.Columns.Item("U_TEXT").Editable = false;
                oGrid.Columns.Item("U_DETAIL").TitleObject.Caption = sboEntry.GetTranslationValue("Details");
                oGrid.Columns.Item("U_DETAIL").Editable = false;
                oGrid.Columns.Item("U_CONFIRM").TitleObject.Caption = sboEntry.GetTranslationValue("Bestätigt");
                oGrid.Columns.Item("U_CONFIRM").Type = SAPbouiCOM.BoGridColumnType.gct_CheckBox;
                oGrid.Columns.Item("U_CONFIRM").Editable = CurrentDatevRun.Status != DatevRunStatus.Finished;
                // Here the error type task starts before LineId is hidden. The shared WaitAll
                // still finishes both tasks before the columns are resized.
                tasks.Add(Task.Factory.StartNew(() => SetErrorTypeColumn(oForm, oGrid)));
                oGrid.Columns.Item("LineId").Visible = false;
                // The method waits for both column tasks before resizing and before writing the
                // count label.
                Task.WaitAll(tasks.ToArray());
                oGrid.AutoResizeColumns();
                var oStaticText = (SAPbouiCOM.StaticText)oForm.Items.Item("6starr3").Specific;
                // The count is taken after the trailing-row check, for example "Kunden (3)" for
                // three customer error rows.
                oStaticText.Caption = string.Format("{0} ({1})", sboEntry.GetTranslationForm("{Kunden}"), oDataTable.Rows.Count);
            }
            finally
            {
                // Unfreezing in finally keeps the form usable when the query or a grid lookup
                // fails partway through.
                oForm.Freeze(false);
            }
        }
    }
}
