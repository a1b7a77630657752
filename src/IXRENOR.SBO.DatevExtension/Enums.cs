/*
 * Defines the integer-coded states and categories for runs, run types, attachments, card types,
 * errors and executions. Every member starts at 1, so an unset (zero) value matches no named
 * member.
 */
namespace IXRENOR.SBO.DatevExtension
{
    public enum DatevRunStatus
    {
        Activ = 1,
        InPreparation = 2,
        Obsolete = 3,
        InRevision = 4,
        Finished = 5
    }

    public enum DatevRunType
    {
        NewRun = 1,
        NewRunBasedOnExisting = 2,
        ExitingRunComplete = 3,
        ExistingRunDelta = 4
    }

    public enum DatevAttachmentType
    {
        HeaderFile = 1,
        JournalEntriesFile = 2,
        GLAccountsFile = 3,
        CustomersFile = 4,
        LogFile = 5
    }

    public enum DatevCardType
    {
        Supplier = 1,
        Customer = 2
    }

    public enum DatevErrorType
    {
        Error = 1,
        Warning = 2
    }

    public enum DatevExecutionStatus
    {
        Open = 1,
        Finished = 2,
        Error = 3,
    }
}
