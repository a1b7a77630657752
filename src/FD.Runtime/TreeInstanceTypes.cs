/*
 * These types are shared by tree instances and exposed to COM: the dual interface that callers use
 * to fill and inspect a tree, enums for tree kind, content state and message severity, the
 * validation message and the run-time exception. The enum members carry explicit numbers because
 * COM clients see integers. ValidateMessage.Severity is an int that callers cast to
 * ValidateMessageSeverity, as the example program does.
 */
namespace FD.Runtime
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// COM interface of a tree instance
    /// </summary>
    [ComVisible(true)]
    [Guid("5B0E7C2A-3D4F-4E61-9A8B-1C2D3E4F5A6B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IXMLTreeInstance
    {
        int GetTreeType();

        string GetId();

        string GetRptTempFilePath();

        /// <summary>
        /// The messages reach COM callers as a SAFEARRAY of IUnknown pointers to ValidateMessage
        /// objects.
        /// </summary>
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UNKNOWN, SafeArrayUserDefinedSubType = typeof(ValidateMessage))]
        ValidateMessage[] SetContent(byte[] XMLfile);

        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UNKNOWN, SafeArrayUserDefinedSubType = typeof(ValidateMessage))]
        ValidateMessage[] SetContentFromFilePath(string XMLfilePath, bool skipInputValidation);

        ValidateMessage[] SetContentFilePath(string file);

        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UNKNOWN, SafeArrayUserDefinedSubType = typeof(ValidateMessage))]
        ValidateMessage[] SetContentWithPlaceHolder(string xmlFile);

        bool UseHeavyData();

        string GetProperty(string name);
    }

    /// <summary>
    /// Content type of a tree instance
    /// </summary>
    [ComVisible(true)]
    public enum TreeType
    {
        /// <summary>
        /// COM clients store these integers, so renumbering or reordering members changes what
        /// existing clients read.
        /// </summary>
        XML = 0,
        XBRL = 1,
        RPT = 2,
        CSV = 3,
        TXT = 4,
        BNK = 5,
        JSON = 6
    }

    /// <summary>
    /// Condition of the content of a tree instance
    /// </summary>
    [ComVisible(true)]
    public enum TreeInstanceState
    {
        NoData = 0,
        NotXML = 1,
        WellFormed = 2,
        Valid = 3
    }

    [ComVisible(true)]
    public enum ValidateMessageSeverity
    {
        Info = 0,
        Warning = 1,
        Error = 2
    }

    public delegate void ProvideDataEventHandler(object sender, ProvideDataEventArgs e);

    public class ProvideDataEventArgs : EventArgs
    {
    }

    /// <summary>
    /// One message of the validation of a tree instance
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ValidateMessage
    {
        /// <summary>
        /// This short form leaves name, data and detail null and sets the mapping id to -1.
        /// </summary>
        public ValidateMessage(string message, int severity, string treeId)
            : this(message, severity, null, null, treeId, -1, null)
        {
        }

        public ValidateMessage(string message, int severity, string name, string data, string treeId, int mappingId)
            : this(message, severity, name, data, treeId, mappingId, null)
        {
        }

        /// <summary>
        /// Both shorter constructors chain here; every value except the two XML name properties is
        /// fixed after construction.
        /// </summary>
        public ValidateMessage(string message, int severity, string name, string data, string treeId, int mappingId, string detail)
        {
            Message = message;
            Severity = severity;
            Name = name;
            Data = data;
            TreeId = treeId;
            MappingId = mappingId;
            Detail = detail;
        }

        public string Message { get; private set; }

        public int Severity { get; private set; }

        public string Name { get; private set; }

        public string Data { get; private set; }

        public string TreeId { get; private set; }

        public int MappingId { get; private set; }

        public string Detail { get; private set; }

        /// <summary>
        /// XmlLocalName and XmlNamespaceURI can be set after construction, unlike the other
        /// properties.
        /// </summary>
        public string XmlLocalName { get; set; }

        public string XmlNamespaceURI { get; set; }
    }

    /// <summary>
    /// Error of the flow run-time; the message is a message code
    /// </summary>
    public class FlowRunTimeException : Exception
    {
        /// <summary>
        /// The message is a message code; the cause travels in innerException, which the example
        /// program prints as a chain.
        /// </summary>
        public FlowRunTimeException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
