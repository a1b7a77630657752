/*
 * Loads and saves the header and seven child tables of the run user-defined object, moving data
 * between the database, the form's header data source and the wizard's shared CurrentDatevRun
 * object. GetAllDatevRuns lists runs straight from SQL without touching the form.
 * GetExistingDatevRun either puts the form into find mode to open a run by DocEntry, or rebuilds
 * CurrentDatevRun from the form's current record and then fills its child lists through the Read*
 * methods. WriteDataSourceValue copies single fields back into the header data source, and
 * ClearChildTables deletes a run's child rows. Every reader writes into
 * sboEntry.subWizardForm.CurrentDatevRun, so that object must exist and must not be replaced while
 * a read is in progress.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using SAPbouiCOM;
using IXRENOR.SBO.DatevExtension.Common;
using SAPbobsCOM;
using Form = SAPbouiCOM.Form;

namespace IXRENOR.SBO.DatevExtension
{
    /// <summary>
    /// Stateless apart from the entry reference: each method reaches the database, the application
    /// and the wizard form through sboEntry.
    /// </summary>
    class UDOConnector
    {
        #region constants
        /// <summary>
        /// Object code of the run user-defined object; TableName is its header table, which the
        /// form binds as a DB data source, and the other tables hold child rows keyed by the
        /// header's DocEntry.
        /// </summary>
        internal const string ObjectName = "SAPDATEVRUN";
        internal const string TableName = "@SAPDATEVRUN";
        /// <summary>
        /// Attachment rows, read by ReadAttachments and deleted by ClearChildTables.
        /// </summary>
        internal const string TableNameAttachments = "@SAPDATEVATTACH";
        /// <summary>
        /// The three error tables hold journal, account and business partner rows in that order,
        /// matching ReadErrorJournals, ReadErrorAccounts and ReadErrorPartner.
        /// </summary>
        internal const string TableNameErrorJounnal = "@SAPDATEVERROR";
        internal const string TableNameErrorGL = "@SAPDATEVERROR2";
        internal const string TableNameErrorBp = "@SAPDATEVERROR3";
        /// <summary>
        /// The three line tables follow the same journal, account and partner split and are read by
        /// the ReadLine* methods.
        /// </summary>
        internal const string TableNameLinesJournal = "@SAPDATEVLINES";
        internal const string TableNameLinesGL = "@SAPDATEVLINES2";
        internal const string TableNameLinesBp = "@SAPDATEVLINES3";
        #endregion

        #region ISBORef Interface
        /// <summary>
        /// Entry object that gives access to the application, the logger, translations and the
        /// wizard form whose CurrentDatevRun this class fills.
        /// </summary>
        private SBOEntry sboEntry;
        /// <summary>
        /// Read on every access, so it always follows whatever sboRef the entry currently holds.
        /// </summary>
        private ISBORef sboRef { get { return sboEntry.sboRef; } }
        #endregion

        #region constructor
        /// <summary>
        /// Only stores the entry; nothing is queried until a method is called.
        /// </summary>
        public UDOConnector(SBOEntry oEntry)
        {
            this.sboEntry = oEntry;
        }
        #endregion

        #region methods
        /// <summary>
        /// Returns a new list of runs built from the header table, independent of any form and of
        /// CurrentDatevRun; child tables are not read.
        /// </summary>
        internal List<DatevRun> GetAllDatevRuns(bool bFinishedOnly)
        {
            var ret = new List<DatevRun>();
            // Canceled runs are excluded; bFinishedOnly true selects U_STATUS '5' (Finished in the
            // mapping used by ReadDataSourceValue), false selects every other status.
            var dt = sboRef.sboDI.SBOExecuteCommandDataTable(string.Format(@"select [DocEntry], [DocNum] ,[Series]
        ,[U_STATUS],[U_DESC],[U_GLACCOUNTS],[U_CUSTOMERS],[U_SUPPLIERS],[U_JOURNALS], [U_ALLTYPES]
        ,[U_SALES],[U_PURCHASE],[U_MANUAL],[U_DATETYPE],[U_START],[U_END],[U_STARTFISCAL]
        from dbo.[{0}] where [Canceled] = 'N' AND [U_STATUS] {1} '5'", TableName, bFinishedOnly ? "=" : "<>"));
            if (dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    // Empty date columns become DateTime.MinValue here, whereas
                    // ReadDataSourceValue stores null for the same case; flags are true only for
                    // an exact "Y", and the status string goes through Enum.Parse, which throws on
                    // a value it cannot parse.
                    ret.Add(new DatevRun
                    {
                        DocEntry = Int32.Parse(dr["DocEntry"].ToString()),
                        Series = dr["Series"].ToString(),
                        RunId = dr["DocNum"].ToString(),
                        Description = dr["U_DESC"].ToString(),
                        Start = !string.IsNullOrEmpty(dr["U_START"].ToString()) ? DateTime.Parse(dr["U_START"].ToString()) : DateTime.MinValue,
                        End = !string.IsNullOrEmpty(dr["U_END"].ToString()) ? DateTime.Parse(dr["U_END"].ToString()) : DateTime.MinValue,
                        FiscalStart = !string.IsNullOrEmpty(dr["U_STARTFISCAL"].ToString()) ? DateTime.Parse(dr["U_STARTFISCAL"].ToString()) : DateTime.MinValue,
                        Status = (DatevRunStatus)Enum.Parse(typeof(DatevRunStatus), dr["U_STATUS"].ToString()),
                        AllJournalEntries = dr["U_ALLTYPES"].ToString().Equals("Y"),
                        ByDocumentDate = dr["U_DATETYPE"].ToString().Equals("Y"),
                        GLAccounts = dr["U_GLACCOUNTS"].ToString().Equals("Y"),
                        Customers = dr["U_CUSTOMERS"].ToString().Equals("Y"),
                        Suppliers = dr["U_SUPPLIERS"].ToString().Equals("Y"),
                        JournalEntries = dr["U_JOURNALS"].ToString().Equals("Y"),
                        JournalSales = dr["U_SALES"].ToString().Equals("Y"),
                        JournalPurchase = dr["U_PURCHASE"].ToString().Equals("Y"),
                        JournalManual = dr["U_MANUAL"].ToString().Equals("Y")
                    });
                }
            }
            return ret;
        }
        /// <summary>
        /// With a DocEntry the method only drives the form to find that run; without one it
        /// rebuilds CurrentDatevRun from the record the form currently shows and loads its child
        /// rows.
        /// </summary>
        internal void GetExistingDatevRun(Form oForm, int iDocEntry = -1)
        {
            #region statusbar
            // Shown before either branch; the second branch clears it again once the header values
            // are read.
            sboRef.SBO_Application.StatusBar.SetText(sboEntry.GetTranslationMessage("Lauf wird geladen ..."), BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Warning);
            #endregion

            // The default of -1 selects the branch that reads the loaded record instead of
            // searching.
            if (iDocEntry != -1)
            {
                try
                {
                    // Freezing stops redraws while the mode and field change; the finally
                    // unfreezes even if an item lookup throws, and exceptions in this branch are
                    // not caught here.
                    oForm.Freeze(true);
                    oForm.Mode = BoFormMode.fm_FIND_MODE;
                    ((EditText)oForm.Items.Item("docentry").Specific).String = iDocEntry.ToString();
                    // In find mode, clicking item "1" runs the search with the DocEntry just typed
                    // in; this branch does not fill CurrentDatevRun itself.
                    oForm.Items.Item("1").Click();
                }
                finally
                {
                    oForm.Freeze(false);
                }
            }
            else
            {
                try
                {
                    oForm.Freeze(true);
                    // Cleared while the run is rebuilt and set back to true on both the success
                    // and the failure path.
                    sboEntry.bValidate = false;

                    #region create new datev run
                    // The run type, export flags and finished entry are carried over from the
                    // previous run object before it is replaced, so loading a run keeps the wizard
                    // in the same mode; with no previous run the type falls back to NewRun.
                    DatevRunType type = sboEntry.subWizardForm.CurrentDatevRun != null && sboEntry.subWizardForm.CurrentDatevRun.RunType.HasValue ?
                        sboEntry.subWizardForm.CurrentDatevRun.RunType.Value :
                        DatevRunType.NewRun;
                    bool bExportDone = sboEntry.subWizardForm.CurrentDatevRun != null ? sboEntry.subWizardForm.CurrentDatevRun.ExportDone : false;
                    int? iFinished = sboEntry.subWizardForm.CurrentDatevRun != null ? sboEntry.subWizardForm.CurrentDatevRun.FinishedDocEntry : null;
                    // The Read* methods call Add on this object's lists without creating them, so
                    // a fresh DatevRun must provide them.
                    sboEntry.subWizardForm.CurrentDatevRun = new DatevRun();
                    sboEntry.subWizardForm.CurrentDatevRun.RunType = type;
                    sboEntry.subWizardForm.CurrentDatevRun.ExportDone = bExportDone;
                    sboEntry.subWizardForm.CurrentDatevRun.ExportForced = false;
                    sboEntry.subWizardForm.CurrentDatevRun.FinishedDocEntry = iFinished;

                    #endregion

                    #region doctorun
                    // All header fields are read before the child readers start, because they take
                    // the DocEntry set here; an empty DocEntry becomes null, so the readers query
                    // with -1 and add nothing.
                    ReadDataSourceValue(oForm, "DocEntry");
                    ReadDataSourceValue(oForm, "DocNum");
                    ReadDataSourceValue(oForm, "Series");
                    ReadDataSourceValue(oForm, "CreateDate");
                    ReadDataSourceValue(oForm, "UpdateDate");
                    ReadDataSourceValue(oForm, "Creator");
                    ReadDataSourceValue(oForm, "U_UPDATER");
                    ReadDataSourceValue(oForm, "U_STATUS");
                    ReadDataSourceValue(oForm, "U_DESC");
                    ReadDataSourceValue(oForm, "U_GLACCOUNTS");
                    ReadDataSourceValue(oForm, "U_SUPPLIERS");
                    ReadDataSourceValue(oForm, "U_CUSTOMERS");
                    ReadDataSourceValue(oForm, "U_JOURNALS");
                    ReadDataSourceValue(oForm, "U_ALLTYPES");
                    ReadDataSourceValue(oForm, "U_MANUAL");
                    ReadDataSourceValue(oForm, "U_PURCHASE");
                    ReadDataSourceValue(oForm, "U_SALES");
                    ReadDataSourceValue(oForm, "U_DATETYPE");
                    ReadDataSourceValue(oForm, "U_START");
                    ReadDataSourceValue(oForm, "U_END");
                    ReadDataSourceValue(oForm, "U_STARTFISCAL");
                    #endregion

                    #region child tables
                    // Applied to the freshly filled run before any child rows are added to it.
                    sboEntry.subWizardForm.FillDefaultDatevSettings(sboEntry.subWizardForm.CurrentDatevRun);
                    // Replaces the loading message with empty text.
                    sboRef.SBO_Application.StatusBar.SetText("", BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_None);
                    // The seven child readers run in parallel and all append to the same
                    // CurrentDatevRun; each writes its own collection, so they do not share a
                    // list, but none of them must replace CurrentDatevRun while they run.
                    // The method returns once all of them have finished, so its callers see the
                    // run's lists complete.
                    var readers = new[] {
                        Task.Factory.StartNew(() => {
                            ReadAttachments(sboEntry.subWizardForm.CurrentDatevRun.DocEntry);
                        }),
                        Task.Factory.StartNew(() => {
                            ReadErrorJournals(sboEntry.subWizardForm.CurrentDatevRun.DocEntry);
                        }),
                        Task.Factory.StartNew(() => {
                            ReadErrorAccounts(sboEntry.subWizardForm.CurrentDatevRun.DocEntry);
                        }),
                        Task.Factory.StartNew(() => {
                            ReadErrorPartner(sboEntry.subWizardForm.CurrentDatevRun.DocEntry);
                        }),
                        Task.Factory.StartNew(() => {
                            ReadLineJournals(sboEntry.subWizardForm.CurrentDatevRun.DocEntry);
                        }),
                        Task.Factory.StartNew(() => {
                            ReadLineAccounts(sboEntry.subWizardForm.CurrentDatevRun.DocEntry);
                        }), 
                        Task.Factory.StartNew(() => {
                            ReadLinePartner(sboEntry.subWizardForm.CurrentDatevRun.DocEntry);
                        }) };
                    // If any reader throws, WaitAll throws an AggregateException, which skips the
                    // continuation and goes to the catch below.
                    Task.WaitAll(readers);
                    // The readers have already finished, so this starts at once; it is scheduled
                    // rather than awaited, so it can complete after the method returns, and its
                    // empty catch keeps a failing unfreeze from stopping bValidate from being
                    // reset.
                    Task.Factory.ContinueWhenAll(readers, (tasks) =>
                    {
                         #region defrost
                         try {
                             oForm.Freeze(false);
                         } catch { }
                         sboEntry.bValidate = true;
                        #endregion
                    });
                    #endregion
                }
                catch (Exception ex)
                {
                    // The exception is logged but not rethrown, so the caller carries on with a
                    // run that may be only partly filled.
                    sboEntry.LogOnly(LogType.Error, "GetExistingDatevRun:"+ex.Message);
                    try
                    {
                        oForm.Freeze(false);
                    } catch { }
                    sboEntry.bValidate = true;
                }
            }
        }

        /// <summary>
        /// Adds one partner line to CurrentDatevRun for each row of the partner lines table with a
        /// non-empty card code, in LineId order; a null DocEntry queries -1 and adds nothing.
        /// </summary>
        internal void ReadLinePartner(int? iDocEntry)
        {
            // The text columns are read as nvarchar(max) through a cast.
            var dt = sboRef.sboDI.SBOExecuteCommandDataTable(string.Format(@"Select [LineId], [U_CARDCODE], [U_CARDNAME], [U_CARDTYPE]
            , cast([U_TEXT] as nvarchar(max)) as [U_TEXT]
            , cast([U_DETAIL] as nvarchar(max)) as [U_DETAIL]
          from dbo.[{0}] WHERE [DocEntry] = {1} order by [LineId]", TableNameLinesBp,
                iDocEntry.HasValue ? iDocEntry.Value.ToString() : "-1"));
            if (dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    var cardcode = dr["U_CARDCODE"].ToString();

                    // Rows without a card code are skipped entirely, so the list can have fewer
                    // entries than the table has rows.
                    if (!String.IsNullOrEmpty(cardcode))
                    {
                        var lineId = dr["LineId"].ToString();
                        var cardname = dr["U_CARDNAME"].ToString();
                        var cardtype = dr["U_CARDTYPE"].ToString();
                        var text = dr["U_TEXT"].ToString();
                        var detail = dr["U_DETAIL"].ToString();
                        // DataSourceRow keeps the row's LineId; a card type of "S" gives Supplier
                        // and any other value, including empty, gives Customer.
                        sboEntry.subWizardForm.CurrentDatevRun.LinePartner.Add(new DatevLinePartner
                        {
                            DataSourceRow = Int32.Parse(lineId),
                            U_DETAIL = detail,
                            U_CARDCODE = cardcode,
                            U_CARDNAME = cardname,
                            U_TEXT = text,
                            U_CARDTYPE = (cardtype.Equals("S") ? DatevCardType.Supplier : DatevCardType.Customer)
                        });
                    }
                }
            }
        }
        /// <summary>
        /// Same pattern as ReadLinePartner for the account lines table: rows with an empty
        /// U_INTACCOUNT are skipped and the others are added to LineAccount in LineId order.
        /// </summary>
        internal void ReadLineAccounts(int? iDocEntry)
        {
            var dt = sboRef.sboDI.SBOExecuteCommandDataTable(string.Format(@"Select [LineId], [U_INTACCOUNT]
            , cast([U_TEXT] as nvarchar(max)) as [U_TEXT]
            , cast([U_DETAIL] as nvarchar(max)) as [U_DETAIL]
          from dbo.[{0}] WHERE [DocEntry] = {1}  order by [LineId]", TableNameLinesGL,
                iDocEntry.HasValue ? iDocEntry.Value.ToString() : "-1"));
            if (dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    var account = dr["U_INTACCOUNT"].ToString();
                    if (!String.IsNullOrEmpty(account))
                    {
                        var lineId = dr["LineId"].ToString();
                        var text = dr["U_TEXT"].ToString();
                        var detail = dr["U_DETAIL"].ToString();
                        sboEntry.subWizardForm.CurrentDatevRun.LineAccount.Add(new DatevLineAccount
                        {
                            DataSourceRow = Int32.Parse(lineId),
                            U_DETAIL = detail,
                            U_INTACCOUNT = account,
                            U_TEXT = text
                        });
                    }
                }
            }
        }
        /// <summary>
        /// Same pattern for the journal lines table; U_JOURNALENTRY is stored as an int, so a
        /// non-numeric value makes Int32.Parse throw and fails the whole load.
        /// </summary>
        internal void ReadLineJournals(int? iDocEntry)
        {
            var dt = sboRef.sboDI.SBOExecuteCommandDataTable(string.Format(@"Select [LineId], [U_JOURNALENTRY]
            , cast([U_TEXT] as nvarchar(max)) as [U_TEXT]
            , cast([U_DETAIL] as nvarchar(max)) as [U_DETAIL]
          from dbo.[{0}] WHERE [DocEntry] = {1} order by [LineId]", TableNameLinesJournal,
                iDocEntry.HasValue ? iDocEntry.Value.ToString() : "-1"));
            if (dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    var jEntry = dr["U_JOURNALENTRY"].ToString();
                    if (!String.IsNullOrEmpty(jEntry))
                    {
                        var lineId = dr["LineId"].ToString();
                        var text = dr["U_TEXT"].ToString();
                        var detail = dr["U_DETAIL"].ToString();
                        sboEntry.subWizardForm.CurrentDatevRun.LineJournal.Add(new DatevLineJournal
                        {
                            DataSourceRow = Int32.Parse(lineId),
                            U_DETAIL = detail,
                            U_JOURNALENTRY = Int32.Parse(jEntry),
                            U_TEXT = text
                        });
                    }
                }
            }
        }
        /// <summary>
        /// Reads the partner error table into ErrorPartner, skipping rows without a card code.
        /// </summary>
        internal void ReadErrorPartner(int? iDocEntry)
        {
            var dt = sboRef.sboDI.SBOExecuteCommandDataTable(string.Format(@"Select [LineId], [U_CARDCODE], [U_CARDNAME], [U_CARDTYPE], [U_CONFIRM]
            , cast([U_TEXT] as nvarchar(max)) as [U_TEXT]
            , cast([U_DETAIL] as nvarchar(max)) as [U_DETAIL], [U_TYPE]
          from dbo.[{0}] WHERE [DocEntry] = {1} order by [LineId]", TableNameErrorBp,
                iDocEntry.HasValue ? iDocEntry.Value.ToString() : "-1"));
            if (dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    var cardcode = dr["U_CARDCODE"].ToString();

                    if (!String.IsNullOrEmpty(cardcode))
                    {
                        var lineId = dr["LineId"].ToString();
                        var cardname = dr["U_CARDNAME"].ToString();
                        var cardtype = dr["U_CARDTYPE"].ToString();
                        var confirm = dr["U_CONFIRM"].ToString();
                        var text = dr["U_TEXT"].ToString();
                        var detail = dr["U_DETAIL"].ToString();
                        var confirmType = dr["U_TYPE"].ToString();
                        // U_CONFIRM is true only for "Y"; U_TYPE "W" gives Warning and any other
                        // value gives Error, so an empty type counts as an error; card type "S"
                        // gives Supplier, anything else Customer.
                        sboEntry.subWizardForm.CurrentDatevRun.ErrorPartner.Add(new DatevErrorPartner
                        {
                            DataSourceRow = Int32.Parse(lineId),
                            U_CONFIRM = confirm.Equals("Y"),
                            U_DETAIL = detail,
                            U_CARDCODE = cardcode,
                            U_CARDNAME = cardname,
                            U_TEXT = text,
                            U_TYPE = (confirmType.Equals("W") ? DatevErrorType.Warning : DatevErrorType.Error),
                            U_CARDTYPE = (cardtype.Equals("S") ? DatevCardType.Supplier : DatevCardType.Customer)
                        });
                    }
                }
            }
        }
        /// <summary>
        /// Reads the account error table into ErrorAccount, skipping rows whose U_INTACCOUNT is
        /// empty; confirm and type are mapped as in ReadErrorPartner.
        /// </summary>
        internal void ReadErrorAccounts(int? iDocEntry)
        {
            var dt = sboRef.sboDI.SBOExecuteCommandDataTable(string.Format(@"Select [LineId], [U_INTACCOUNT], [U_CONFIRM]
            , cast([U_TEXT] as nvarchar(max)) as [U_TEXT]
            , cast([U_DETAIL] as nvarchar(max)) as [U_DETAIL], [U_TYPE]
          from dbo.[{0}] WHERE [DocEntry] = {1} order by [LineId]", TableNameErrorGL,
                iDocEntry.HasValue ? iDocEntry.Value.ToString() : "-1"));
            if (dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    var intaccount = dr["U_INTACCOUNT"].ToString();
                    if (!String.IsNullOrEmpty(intaccount))
                    {
                        var lineId = dr["LineId"].ToString();
                        var confirm = dr["U_CONFIRM"].ToString();
                        var text = dr["U_TEXT"].ToString();
                        var detail = dr["U_DETAIL"].ToString();
                        var confirmType = dr["U_TYPE"].ToString();
                        sboEntry.subWizardForm.CurrentDatevRun.ErrorAccount.Add(new DatevErrorAccount
                        {
                            DataSourceRow = Int32.Parse(lineId),
                            U_CONFIRM = confirm.Equals("Y"),
                            U_DETAIL = detail,
                            U_INTACCOUNT = intaccount,
                            U_TEXT = text,
                            U_TYPE = (confirmType.Equals("W") ? DatevErrorType.Warning : DatevErrorType.Error)
                        });
                    }
                }
            }
        }
        /// <summary>
        /// Reads the journal error table into ErrorJournal, skipping rows without a journal entry
        /// number, which must otherwise parse as an int.
        /// </summary>
        internal void ReadErrorJournals(int? iDocEntry)
        {
            var dt = sboRef.sboDI.SBOExecuteCommandDataTable(string.Format(@"Select [LineId], [U_JOURNALENTRY], [U_CONFIRM]
            , cast([U_TEXT] as nvarchar(max)) as [U_TEXT]
            , cast([U_DETAIL] as nvarchar(max)) as [U_DETAIL], [U_TYPE]
          from dbo.[{0}] WHERE [DocEntry] = {1} order by [LineId]", TableNameErrorJounnal,
                iDocEntry.HasValue ? iDocEntry.Value.ToString() : "-1"));
            if (dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    var jeNumber = dr["U_JOURNALENTRY"].ToString();
                    if (!String.IsNullOrEmpty(jeNumber))
                    {
                        var lineId = dr["LineId"].ToString();
                        var confirm = dr["U_CONFIRM"].ToString();
                        var text = dr["U_TEXT"].ToString();
                        var detail = dr["U_DETAIL"].ToString();
                        var confirmType = dr["U_TYPE"].ToString();
                        sboEntry.subWizardForm.CurrentDatevRun.ErrorJournal.Add(new DatevErrorJournal
                        {
                            DataSourceRow = Int32.Parse(lineId),
                            U_CONFIRM = confirm.Equals("Y"),
                            U_DETAIL = detail,
                            U_JOURNALENTRY = Int32.Parse(jeNumber),
                            U_TEXT = text,
                            U_TYPE = (confirmType.Equals("W") ? DatevErrorType.Warning : DatevErrorType.Error)
                        });
                    }
                }
            }
        }
        /// <summary>
        /// Adds one attachment to CurrentDatevRun per row with a non-empty U_PATH, in LineId order.
        /// </summary>
        internal void ReadAttachments(int? iDocEntry)
        {
            var dt = sboRef.sboDI.SBOExecuteCommandDataTable(string.Format(@"Select [LineId], [U_PATH], cast([U_COMMENT] as nvarchar(max)) as [U_COMMENT],
            [U_CREATED], [U_CREATEDBY], [U_FILENAME], [U_SIZE], [U_TITLE], [U_TYPE]
          from dbo.[{0}] WHERE [DocEntry] = {1} order by [LineId]", TableNameAttachments, 
                iDocEntry.HasValue ? iDocEntry.Value.ToString() : "-1"));
            if (dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    if (!string.IsNullOrEmpty(dr["U_PATH"].ToString()))
                    {
                        var lineId = dr["LineId"].ToString();
                        var comment = dr["U_COMMENT"].ToString();
                        var created = dr["U_CREATED"].ToString();
                        // Stays null when U_CREATED is empty; otherwise it is converted by the
                        // same helper that reads dates from the form's data source.
                        DateTime? datStamp = null;
                        if (!string.IsNullOrEmpty(created))
                            datStamp = sboRef.sboHelp.GetDateFromSBODataSource(created);
                        var createdBy = dr["U_CREATEDBY"].ToString();
                        var filename = dr["U_FILENAME"].ToString();
                        var size = dr["U_SIZE"].ToString();
                        var title = dr["U_TITLE"].ToString();
                        var type = dr["U_TYPE"].ToString();
                        // HeaderFile is the default: an empty type or any string other than the
                        // three named below keeps it, e.g. "CustomersFile" maps to CustomersFile
                        // while "X" stays HeaderFile.
                        var eType = DatevAttachmentType.HeaderFile;
                        if (!string.IsNullOrEmpty(type))
                        {
                            switch (type)
                            {
                                case "JournalEntriesFile":
                                    eType = DatevAttachmentType.JournalEntriesFile;
                                    break;
                                case "CustomersFile":
                                    eType = DatevAttachmentType.CustomersFile;
                                    break;
                                case "GLAccountsFile":
                                    eType = DatevAttachmentType.GLAccountsFile;
                                    break;
                            }
                        }
                        // An empty U_SIZE becomes 0; a non-numeric size or LineId makes
                        // Int32.Parse throw.
                        var newAtt = new DatevAttachments
                        {
                            DataSourceRow = Int32.Parse(lineId),
                            U_COMMENT = comment,
                            U_CREATED = datStamp,
                            U_CREATEDBY = createdBy,
                            U_FILENAME = filename,
                            U_PATH = dr["U_PATH"].ToString(),
                            U_SIZE = !string.IsNullOrEmpty(size) ? Int32.Parse(size) : 0,
                            U_TITLE = title,
                            U_TYPE = eType
                        };
                        sboEntry.subWizardForm.CurrentDatevRun.Attachments.Add(newAtt);
                    }
                }
            }
        }
        /// <summary>
        /// Copies one named field from the current record (the data source's Offset) of the header
        /// data source into CurrentDatevRun; the value is trimmed first, and an unlisted field name
        /// changes nothing.
        /// </summary>
        internal void ReadDataSourceValue(Form oForm, string sDataSourceField)
        {
            var ds = oForm.DataSources.DBDataSources.Item(TableName);
            // After trimming, an all-blank value counts as empty, so the date and DocEntry cases
            // below store null for it.
            string value = ds.GetValue(sDataSourceField, ds.Offset).Trim();
            switch (sDataSourceField)
            {
                case "DocEntry":
                    if (!string.IsNullOrEmpty(value))
                        sboEntry.subWizardForm.CurrentDatevRun.DocEntry = Int32.Parse(value);
                    else
                        sboEntry.subWizardForm.CurrentDatevRun.DocEntry = null;
                    break;
                case "DocNum":
                    sboEntry.subWizardForm.CurrentDatevRun.RunId = value;
                    break;
                case "Series":
                    sboEntry.subWizardForm.CurrentDatevRun.Series = value;
                    break;
                case "CreateDate":
                    if (!string.IsNullOrEmpty(value))
                        sboEntry.subWizardForm.CurrentDatevRun.Created = sboRef.sboHelp.GetDateFromSBODataSource(value);
                    else
                        sboEntry.subWizardForm.CurrentDatevRun.Created = null;
                    break;
                case "UpdateDate":
                    if (!string.IsNullOrEmpty(value))
                        sboEntry.subWizardForm.CurrentDatevRun.Changed = sboRef.sboHelp.GetDateFromSBODataSource(value);
                    else
                        sboEntry.subWizardForm.CurrentDatevRun.Changed = null;
                    break;
                case "Creator":
                    sboEntry.subWizardForm.CurrentDatevRun.CreateUser = value;
                    break;
                case "U_UPDATER":
                    sboEntry.subWizardForm.CurrentDatevRun.ChangeUser = value;
                    break;
                case "U_STATUS":
                    // Only "1" to "5" are mapped; any other value, including empty, leaves Status
                    // as it was, e.g. "5" sets Finished.
                    switch (value)
                    {
                        case "1":
                            sboEntry.subWizardForm.CurrentDatevRun.Status = DatevRunStatus.Activ;
                            break;
                        case "2":
                            sboEntry.subWizardForm.CurrentDatevRun.Status = DatevRunStatus.InPreparation;
                            break;
                        case "3":
                            sboEntry.subWizardForm.CurrentDatevRun.Status = DatevRunStatus.Obsolete;
                            break;
                        case "4":
                            sboEntry.subWizardForm.CurrentDatevRun.Status = DatevRunStatus.InRevision;
                            break;
                        case "5":
                            sboEntry.subWizardForm.CurrentDatevRun.Status = DatevRunStatus.Finished;
                            break;
                    }
                    break;
                case "U_DESC":
                    sboEntry.subWizardForm.CurrentDatevRun.Description = value;
                    break;
                case "U_GLACCOUNTS":
                    // Each flag is true only for an exact "Y", so "N", empty or lower-case "y" all
                    // give false.
                    sboEntry.subWizardForm.CurrentDatevRun.GLAccounts = value.Equals("Y");
                    break;
                case "U_SUPPLIERS":
                    sboEntry.subWizardForm.CurrentDatevRun.Suppliers = value.Equals("Y");
                    break;
                case "U_CUSTOMERS":
                    sboEntry.subWizardForm.CurrentDatevRun.Customers = value.Equals("Y");
                    break;
                case "U_JOURNALS":
                    sboEntry.subWizardForm.CurrentDatevRun.JournalEntries = value.Equals("Y");
                    break;
                case "U_ALLTYPES":
                    sboEntry.subWizardForm.CurrentDatevRun.AllJournalEntries = value.Equals("Y");
                    break;
                case "U_MANUAL":
                    sboEntry.subWizardForm.CurrentDatevRun.JournalManual = value.Equals("Y");
                    break;
                case "U_PURCHASE":
                    sboEntry.subWizardForm.CurrentDatevRun.JournalPurchase = value.Equals("Y");
                    break;
                case "U_SALES":
                    sboEntry.subWizardForm.CurrentDatevRun.JournalSales = value.Equals("Y");
                    break;
                case "U_DATETYPE":
                    sboEntry.subWizardForm.CurrentDatevRun.ByDocumentDate = value.Equals("Y");
                    break;
                case "U_START":
                    if (!string.IsNullOrEmpty(value))
                        sboEntry.subWizardForm.CurrentDatevRun.Start = sboRef.sboHelp.GetDateFromSBODataSource(value);
                    else
                        sboEntry.subWizardForm.CurrentDatevRun.Start = null;
                    break;
                case "U_END":
                    if (!string.IsNullOrEmpty(value))
                        sboEntry.subWizardForm.CurrentDatevRun.End = sboRef.sboHelp.GetDateFromSBODataSource(value);
                    else
                        sboEntry.subWizardForm.CurrentDatevRun.End = null;
                    break;
                case "U_STARTFISCAL":
                    if (!string.IsNullOrEmpty(value))
                        sboEntry.subWizardForm.CurrentDatevRun.FiscalStart = sboRef.sboHelp.GetDateFromSBODataSource(value);
                    else
                        sboEntry.subWizardForm.CurrentDatevRun.FiscalStart = null;
                    break;
            }
        }
        /// <summary>
        /// Copies one named field of CurrentDatevRun into the current record of the header data
        /// source; fields with no case here, such as DocEntry or CreateDate, are ignored.
        /// </summary>
        internal void WriteDataSourceValue(Form oForm, string sDataSourceField)
        {
            // A form in OK mode is switched to update mode first so the change counts as an edit;
            // this happens even for a field name that has no case below.
            if (oForm.Mode == BoFormMode.fm_OK_MODE)
                oForm.Mode = BoFormMode.fm_UPDATE_MODE;
            var ds = oForm.DataSources.DBDataSources.Item(TableName);
            switch (sDataSourceField)
            {
                case "DocNum":
                    ds.SetValue("DocNum", ds.Offset, sboEntry.subWizardForm.CurrentDatevRun.RunId);
                    break;
                case "Series":
                    ds.SetValue("Series", ds.Offset, sboEntry.subWizardForm.CurrentDatevRun.Series);
                    break;
                case "U_STATUS":
                    // Inverse of the mapping in ReadDataSourceValue, e.g. Finished writes "5"; a
                    // status outside the five cases leaves U_STATUS untouched.
                    switch (sboEntry.subWizardForm.CurrentDatevRun.Status)
                    {
                        case DatevRunStatus.Activ:
                            ds.SetValue("U_STATUS", ds.Offset, "1");
                            break;
                        case DatevRunStatus.InPreparation:
                            ds.SetValue("U_STATUS", ds.Offset, "2");
                            break;
                        case DatevRunStatus.Obsolete:
                            ds.SetValue("U_STATUS", ds.Offset, "3");
                            break;
                        case DatevRunStatus.InRevision:
                            ds.SetValue("U_STATUS", ds.Offset, "4");
                            break;
                        case DatevRunStatus.Finished:
                            ds.SetValue("U_STATUS", ds.Offset, "5");
                            break;
                    }
                    break;
                case "U_DESC":
                    ds.SetValue("U_DESC", ds.Offset, sboEntry.subWizardForm.CurrentDatevRun.Description);
                    break;
                case "U_GLACCOUNTS":
                    // Booleans are written as "Y" or "N", which ReadDataSourceValue reads back
                    // through its exact "Y" test.
                    ds.SetValue("U_GLACCOUNTS", ds.Offset, sboEntry.subWizardForm.CurrentDatevRun.GLAccounts ? "Y" : "N");
                    break;
                case "U_SUPPLIERS":
                    ds.SetValue("U_SUPPLIERS", ds.Offset, sboEntry.subWizardForm.CurrentDatevRun.Suppliers ? "Y" : "N");
                    break;
                case "U_CUSTOMERS":
                    ds.SetValue("U_CUSTOMERS", ds.Offset, sboEntry.subWizardForm.CurrentDatevRun.Customers ? "Y" : "N");
                    break;
                case "U_JOURNALS":
                    ds.SetValue("U_JOURNALS", ds.Offset, sboEntry.subWizardForm.CurrentDatevRun.JournalEntries ? "Y" : "N");
                    break;
                case "U_ALLTYPES":
                    ds.SetValue("U_ALLTYPES", ds.Offset, sboEntry.subWizardForm.CurrentDatevRun.AllJournalEntries ? "Y" : "N");
                    break;
                case "U_MANUAL":
                    ds.SetValue("U_MANUAL", ds.Offset, sboEntry.subWizardForm.CurrentDatevRun.JournalManual ? "Y" : "N");
                    break;
                case "U_PURCHASE":
                    ds.SetValue("U_PURCHASE", ds.Offset, sboEntry.subWizardForm.CurrentDatevRun.JournalPurchase ? "Y" : "N");
                    break;
                case "U_SALES":
                    ds.SetValue("U_SALES", ds.Offset, sboEntry.subWizardForm.CurrentDatevRun.JournalSales ? "Y" : "N");
                    break;
                case "U_DATETYPE":
                    ds.SetValue("U_DATETYPE", ds.Offset, sboEntry.subWizardForm.CurrentDatevRun.ByDocumentDate ? "Y" : "N");
                    break;
                case "U_START":
                    // A null date is written as an empty string, which ReadDataSourceValue turns
                    // back into null.
                    ds.SetValue("U_START", ds.Offset, sboEntry.subWizardForm.CurrentDatevRun.Start.HasValue ? sboRef.sboHelp.GetSBODataSourceDate(sboEntry.subWizardForm.CurrentDatevRun.Start.Value) : "");
                    break;
                case "U_END":
                    ds.SetValue("U_END", ds.Offset, sboEntry.subWizardForm.CurrentDatevRun.End.HasValue ? sboRef.sboHelp.GetSBODataSourceDate(sboEntry.subWizardForm.CurrentDatevRun.End.Value) : "");
                    break;
                case "U_STARTFISCAL":
                    ds.SetValue("U_STARTFISCAL", ds.Offset, sboEntry.subWizardForm.CurrentDatevRun.FiscalStart.HasValue ? sboRef.sboHelp.GetSBODataSourceDate(sboEntry.subWizardForm.CurrentDatevRun.FiscalStart.Value) : "");
                    break;
            }
        }
        /// <summary>
        /// Deletes every row of the seven child tables for the given DocEntry, one statement per
        /// table; the header row in TableName is not touched.
        /// </summary>
        internal void ClearChildTables(int value)
        {
            sboRef.sboDI.SBOExecuteCommand(string.Format("DELETE FROM dbo.[{0}] WHERE [DocEntry] = {1}", TableNameAttachments, value));
            sboRef.sboDI.SBOExecuteCommand(string.Format("DELETE FROM dbo.[{0}] WHERE [DocEntry] = {1}", TableNameErrorBp, value));
            sboRef.sboDI.SBOExecuteCommand(string.Format("DELETE FROM dbo.[{0}] WHERE [DocEntry] = {1}", TableNameErrorGL, value));
            sboRef.sboDI.SBOExecuteCommand(string.Format("DELETE FROM dbo.[{0}] WHERE [DocEntry] = {1}", TableNameErrorJounnal, value));
            sboRef.sboDI.SBOExecuteCommand(string.Format("DELETE FROM dbo.[{0}] WHERE [DocEntry] = {1}", TableNameLinesBp, value));
            sboRef.sboDI.SBOExecuteCommand(string.Format("DELETE FROM dbo.[{0}] WHERE [DocEntry] = {1}", TableNameLinesGL, value));
            sboRef.sboDI.SBOExecuteCommand(string.Format("DELETE FROM dbo.[{0}] WHERE [DocEntry] = {1}", TableNameLinesJournal, value));
        }
        #endregion
    }
}
