using System.Collections.Generic;

namespace SAP_Datev_AdddOn
{
    /// <summary>
    /// The kinds of DATEV export; Customers stands for all business partners.
    /// </summary>
    public enum ExportType
    {
        Journals,
        Customers,
        GLAccounts
    }

    public enum TaskState
    {
        Started,
        Running,
        Finished
    }

    public enum InformationLevel
    {
        Info,
        Warning,
        Error
    }

    public enum ErrorType
    {
        ProgramFail,
        Export,
        noEntries,
        Directory
    }

    /// <summary>
    /// What happened to one exported record: Id is the TransId, AcctCode or CardCode.
    /// </summary>
    public class ProcessInformation
    {
        public string Id { get; set; }
        public string Msg { get; set; }
        public string InnerMsg { get; set; }
        public InformationLevel Level { get; set; }
    }

    public delegate void GoBD_EventHandler(GoBD_ReturnObject ReturnObject);

    public delegate void GoBD_ErrorOccurred(ErrorType Type, string Message);

    public class GoBD_ReturnObject
    {
        public List<string> FilesCreated { get; } = new List<string>();
        public List<string> FilesNotCreated { get; } = new List<string>();
    }
}
