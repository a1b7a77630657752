using System;
using System.Collections.Generic;
using IXRENOR.SBO.DatevExtension.Common;

namespace IXRENOR.SBO.DatevExtension
{
    /// <summary>
    /// One DATEV run: the header row of the UDO SAPDATEVRUN, its default settings from @SAPDATEVCONF
    /// and the rows of its child tables.
    /// </summary>
    internal class DatevRun
    {
        public int? DocEntry { get; set; }
        public string RunId { get; set; }
        public string Series { get; set; }
        public string Description { get; set; }
        public DatevRunStatus Status { get; set; }
        public DatevRunType? RunType { get; set; }
        /// <summary>
        /// The finished run a complete or delta run is based on.
        /// </summary>
        public int? FinishedDocEntry { get; set; }
        /// <summary>
        /// Row of this run in the DataTable of the runs grid.
        /// </summary>
        public int FrontEndTableRow { get; set; } = -1;

        public DateTime? Start { get; set; }
        public DateTime? End { get; set; }
        public DateTime? FiscalStart { get; set; }
        public DateTime? Created { get; set; }
        public DateTime? Changed { get; set; }
        public string CreateUser { get; set; } = "";
        public string ChangeUser { get; set; } = "";

        public bool GLAccounts { get; set; }
        public bool Customers { get; set; }
        public bool Suppliers { get; set; }
        public bool JournalEntries { get; set; }
        public bool AllJournalEntries { get; set; }
        public bool JournalSales { get; set; }
        public bool JournalPurchase { get; set; }
        public bool JournalManual { get; set; }
        public bool ByDocumentDate { get; set; }

        public bool ExportDone { get; set; }
        public bool ExportForced { get; set; }

        #region default settings (@SAPDATEVCONF)
        public int? ConsultantId { get; set; }
        public string ConsultantName { get; set; }
        public int? ClientId { get; set; }
        public string DFVCode { get; set; }
        public int? GLAccountLength { get; set; }
        public string InterimAccount { get; set; }
        public string CostAccountDimension { get; set; }
        public string SetOfBooks { get; set; }
        public bool DefaultSettingsChanged { get; set; }
        #endregion

        public List<DatevLineJournal> LineJournal { get; } = new List<DatevLineJournal>();
        public List<DatevLineAccount> LineAccount { get; } = new List<DatevLineAccount>();
        public List<DatevLinePartner> LinePartner { get; } = new List<DatevLinePartner>();
        public List<DatevErrorJournal> ErrorJournal { get; } = new List<DatevErrorJournal>();
        public List<DatevErrorAccount> ErrorAccount { get; } = new List<DatevErrorAccount>();
        public List<DatevErrorPartner> ErrorPartner { get; } = new List<DatevErrorPartner>();
        public List<DatevAttachments> Attachments { get; } = new List<DatevAttachments>();
    }

    /// <summary>
    /// A file of a run (@SAPDATEVATTACH).
    /// </summary>
    internal class DatevAttachments
    {
        public int DataSourceRow { get; set; }
        public string U_TITLE { get; set; }
        public string U_COMMENT { get; set; }
        public DateTime? U_CREATED { get; set; }
        public string U_CREATEDBY { get; set; }
        public string U_FILENAME { get; set; }
        public string U_PATH { get; set; }
        public int U_SIZE { get; set; }
        public DatevAttachmentType U_TYPE { get; set; }
    }
}

namespace IXRENOR.SBO.DatevExtension.Common
{
    /// <summary>
    /// A message row of a run's child table: exported lines (@SAPDATEVLINES, 2, 3).
    /// </summary>
    internal class DatevRunLine
    {
        /// <summary>
        /// LineId of the row in its table.
        /// </summary>
        public int DataSourceRow { get; set; }
        public string U_TEXT { get; set; }
        public string U_DETAIL { get; set; }
    }

    /// <summary>
    /// An error or warning row (@SAPDATEVERROR, 2, 3); a warning can be confirmed.
    /// </summary>
    internal class DatevRunError : DatevRunLine
    {
        public bool U_CONFIRM { get; set; }
        public DatevErrorType U_TYPE { get; set; }
    }

    internal class DatevLineJournal : DatevRunLine
    {
        public int U_JOURNALENTRY { get; set; }
    }

    internal class DatevLineAccount : DatevRunLine
    {
        public string U_INTACCOUNT { get; set; }
    }

    internal class DatevLinePartner : DatevRunLine
    {
        public string U_CARDCODE { get; set; }
        public string U_CARDNAME { get; set; }
        public DatevCardType U_CARDTYPE { get; set; }
    }

    internal class DatevErrorJournal : DatevRunError
    {
        public int U_JOURNALENTRY { get; set; }
    }

    internal class DatevErrorAccount : DatevRunError
    {
        public string U_INTACCOUNT { get; set; }
    }

    internal class DatevErrorPartner : DatevRunError
    {
        public string U_CARDCODE { get; set; }
        public string U_CARDNAME { get; set; }
        public DatevCardType U_CARDTYPE { get; set; }
    }
}
