/*
 * Holds one input or output tree of a mapping run: its XML content stream, an optional RPT
 * document stream and an optional validation-rule stream, all built from a tree definition. Input
 * data enters through the SetContent methods, which call SetContentByStream; it preprocesses the
 * data by regex or XSL, stores it in XmlContent (which sets Status), then runs mandatory-node,
 * schema and rule checks that produce ValidateMessage lists. For heavy RPT trees, per-placeholder
 * files move through contentList as "_Pre_", "_Interim_" and "_Post_" files. These come from
 * SetContentWithPlaceHolder, ApplyInterimStep1 and PostProcessEx in that order, and
 * CombineFinalOutput splices them back into the output. Clean or the finalizer closes the streams.
 */
namespace FD.Runtime
{
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Reflection;
    using System.Security.Policy;
    using System.Text;
    using System.Linq;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;
    using System.Xml.XPath;
    using System.Xml.Xsl;

    using System.Runtime.InteropServices;
    using System.IO;

    using FD.Runtime.XmlDataAdapter;

    using FD.Data.Translation.Data;
    using FD.Data.Translation.Data.CQ2Enum;
    using FD.Runtime.LegacyBFP;

    /// <summary>
    /// XBRL tree instance classes encapsulates the tree input
    /// and output content.
    /// </summary>
    [ComVisible(true)]
    [Guid("FA04C65C-7D19-48d0-BEBE-91F963D9DF43")]
    [ClassInterface(ClassInterfaceType.None)]
    public class XMLTreeInstance : IXMLTreeInstance
    {
        #region Class Member Data

        /// <summary>
        /// Paths of the per-placeholder intermediate files. Each heavy-data stage replaces this
        /// list with a new one, and each stage parses the file names written by the stage before
        /// it, so the naming pattern is a contract between UpdateContentList, ApplyInterimStep1Ex,
        /// PostProcessEx and CombineFinalOutput.
        /// </summary>
        private List<string> contentList = new List<string>();
        /// <summary>
        /// Placeholder UID mapped to "TreeName\NodePath". It is filled only by the input
        /// constructor for RPT trees that carry a PlaceHolderList.Mappings property, and it is
        /// searched by value in UpdateContentList and by key in the later stages.
        /// </summary>
        private Dictionary<string, string> mappingDic = new Dictionary<string, string>();
        
        /// <summary>
        /// Set once from the definition id. PreProcess runs it through int.Parse on the regex path,
        /// so for BSP CSV/TXT/BNK trees it must be numeric.
        /// </summary>
        private string strId;

        /// <summary>
        /// Type of the XBRL Tree instance
        /// </summary>
        private TreeType type;

        /// <summary>
        /// Tree definition used to create this instance
        /// </summary>
        private inputType inputDefinition;

        /// <summary>
        /// Tree definition used to create this instance
        /// </summary>
        private outputType outputDefinition;

        /// <summary>
        /// Internal condition of this instance. For example if a script is 
        /// designed to run if the input tree is valid, we get a warning.
        /// </summary>
        private TreeInstanceState _status;

        /// <summary>
        /// XMl Content of the tree
        /// </summary>
        private Stream _xmlData;

        /// <summary>
        /// Taken from the definition's "name" property, and null when that property is absent. It
        /// is used in log lines, diagnostic labels, temp folder names and the RPT path lookup.
        /// </summary>
        private string strName;

        /// <summary>
        /// Owning mapping. SetContentByStream, PreProcess, ValidateContentBySchema and the schema
        /// handler all reach through it to FlowInstance, so an instance made by the parameterless
        /// constructor, which leaves this null, cannot load content.
        /// </summary>
        private MappingInstance mappingIns;

        /// <summary>
        /// The user credentials. In case of output instance defines the path where 
        /// output should be saved.
        /// </summary>
        private string parametersXml;

        /// <summary>
        /// For Crystal reports tree instance keeps RPT content
        /// </summary>
        private Stream _docBin;

        /// <summary>
        /// Path of the temp file written by GetRptTempFilePath. A later call overwrites it, and
        /// Clean deletes only the file it points to.
        /// </summary>
        private string rptTempFilePath;
        /// <summary>
        /// The actual storage for Validation rule xml, including script and translation
        /// </summary>
        private Stream _validationRuleXml;

        /// <summary>
        /// Backing delegate for DataRequired. The add and remove accessors replace it with
        /// compare-exchange, and OnDataRequired invokes it.
        /// </summary>
        private ProvideDataEventHandler dataRequiredHandler;

        /// <summary>
        /// Schema validation error messages list for the tree
        /// </summary>
        private List<ValidateMessage> schemaMsgs;

        /// <summary>
        /// Set to true by the input constructor when an RPT definition has
        /// PlaceHolderList.Mappings, and it can be changed through IsHeavyData. It switches on
        /// ApplyInterimStep1Ex and the placeholder part of PostProcessEx.
        /// </summary>
        private bool bHeavyData;

        #endregion

        #region Events

        /// <summary>
        /// Fired if a data required by the mapping algorithm is not provided by XBRL++ Runtime
        /// </summary>
        public event ProvideDataEventHandler DataRequired
        {
            // Lock-free add. The code reads the current delegate, builds the combined one, and
            // installs it only if the field still holds what was read; otherwise it retries with
            // the newer value.
            add
            {
                ProvideDataEventHandler prev;
                ProvideDataEventHandler e = this.dataRequiredHandler;

                do
                {
                    prev = e;
                    ProvideDataEventHandler val = (ProvideDataEventHandler)
                        Delegate.Combine(prev, value);

                    // CompareExchange returns the value it found in the field. When that equals
                    // prev the write took place and the loop ends; when it doesn't, e holds the
                    // other thread's value for the next pass.
                    e = System.Threading.Interlocked.CompareExchange<ProvideDataEventHandler>(ref dataRequiredHandler, val, prev);

                }
                while (e != prev);
            }
            // Mirrors add with Delegate.Remove. Removing a handler that is not attached leaves the
            // list as it was, and removing the last one leaves the field null.
            remove
            {
                ProvideDataEventHandler prev;
                ProvideDataEventHandler e = dataRequiredHandler;

                do
                {
                    prev = e;
                    ProvideDataEventHandler val = (ProvideDataEventHandler)
                        Delegate.Remove(prev, value);

                    e = System.Threading.Interlocked.CompareExchange<ProvideDataEventHandler>(ref dataRequiredHandler, val, prev);

                }
                while (e != prev);
            }
        }

        #endregion

        #region Class Properties

        /// <summary>
        /// Unique ID of this tree instance. The ID is unique in a given XBRL Flow execution
        /// </summary>
        public string Id
        {
            get { return this.strId; }
        }

        /// <summary>
        /// XBRL tree type. Could be either input or output tree
        /// </summary>
        public TreeType Type
        {
            get { return this.type; }
        }

        /// <summary>
        /// Input or output XML content. It could be either an XBRL instance document
        /// or XBRL linkbase document or any other document that could be considered as
        /// XML only.
        /// </summary>
        public Stream XmlContent
        {
            // Every read rewinds the stream to position 0, so each consumer (schema check, rule
            // check, transforms) starts from the beginning. Two readers holding the stream at the
            // same time would still move one shared position.
            get
            {
                if (this._xmlData != null)
                    this._xmlData.Seek(0, SeekOrigin.Begin);

                return this._xmlData;
            }
            // Assigning the same stream again does nothing, so it is not closed. Otherwise the
            // previous stream is flushed and closed, with any error ignored, and Status is
            // recomputed from the new value.
            set
            {
                if (value != this._xmlData)
                {
                    if (this._xmlData != null)
                    {
                        try
                        {
                            this._xmlData.Flush();
                            this._xmlData.Close();
                        }
                        catch
                        {
                        }
                    }

                    this._xmlData = value;
                    if (this._xmlData == null)
                    {
                        this._status = TreeInstanceState.NoData;
                        return;
                    }

                    // Length needs a seekable stream. A zero-length stream is marked NotXML
                    // without being parsed.
                    if (this._xmlData.Length <= 0)
                    {
                        this._status = TreeInstanceState.NotXML;
                        return;
                    }

                    // We have a valid input content 
                    try
                    {
                        // Only the first node is read, so WellFormed means only that parsing could
                        // begin; problems further in show up later in validation or transforms. A
                        // reader over a Stream with default settings leaves the stream open when
                        // it is disposed.
                        using (XmlReader r = XmlReader.Create(this._xmlData))
                        {
                            r.Read();
                            this._status = TreeInstanceState.WellFormed;
                            // Rewinds after the probe so the next consumer sees the whole content.
                            this._xmlData.Seek(0L, SeekOrigin.Begin);
                        }
                    }
                    catch
                    {
                        // Any parse failure marks the content NotXML, but the new stream stays
                        // stored and is not closed.
                        this._status = TreeInstanceState.NotXML;
                    }
                }
            }
        }

        /// <summary>
        /// Gets stored user input credentials
        /// </summary>
        public string ParameterXml
        {
            get { return parametersXml; }
            set { this.parametersXml = value; }
        }

        /// <summary>
        /// Gets tree instance status
        /// </summary>
        public TreeInstanceState Status
        {
            get { return this._status; }
        }

        /// <summary>
        /// For Crystal reports tree instance keeps RPT content
        /// </summary>
        public Stream DocumentContent
        {
            // Rewinds on every read, as XmlContent does. It holds data only for RPT input trees or
            // after the internal setter is used.
            get
            {
                if (this._docBin != null)
                    this._docBin.Seek(0, SeekOrigin.Begin);

                return this._docBin;
            }
            // Same replacement rules as the XmlContent setter, but Status is not touched.
            internal set
            {
                if (this._docBin != value)
                {
                    if (_docBin != null)
                    {
                        try
                        {
                            _docBin.Flush();
                            _docBin.Close();
                        }
                        catch
                        {
                        }
                    }
                    _docBin = value;
                }
            }
        }

        /// <summary>
        /// Gets validation rule package for the tree
        /// </summary>
        public Stream ValidationRuleXml
        {
            // Rewinding here lets ValidateContentByRule read the same rule stream again on a later
            // validation.
            get
            {
                if (this._validationRuleXml != null)
                    this._validationRuleXml.Seek(0, SeekOrigin.Begin);

                return this._validationRuleXml;
            }
            // Used by both constructors when a "validation.rule" property is found. A second such
            // property closes and replaces the first stream.
            internal set
            {
                if (this._validationRuleXml != value)
                {
                    if (_validationRuleXml != null)
                    {
                        try
                        {
                            _validationRuleXml.Flush();
                            _validationRuleXml.Close();
                        }
                        catch
                        {
                        }
                    }
                    _validationRuleXml = value;
                }
            }
        }

        /// <summary>
        /// Gets tree name
        /// </summary>
        public string Name
        {
            get { return this.strName; }
        }

        /// <summary>
        /// Gets/Sets whether tree output should be binary
        /// </summary>
        public bool BinaryOutput { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public XMLTreeInstance()
            : this(String.Empty)
        {
        }

        /// <summary>
        /// Constructs xbrl tree instance from input tree definition
        /// </summary>
        public XMLTreeInstance(inputType input, MappingInstance mappingIns)
            : this(input.id)
        {
            // Stored before anything else because the RPT branch below looks up the report file
            // through mappingIns.FlowInstance.Helper.
            this.mappingIns = mappingIns;
            this.inputDefinition = input;

            // Convert xbrl tree definition category to xbrl tree instance category

            switch (input.type)
            {
                // Translates the definition kind into TreeType. Any other kind throws
                // NotSupportedException, so no half-built instance is returned.
                case inputTypeType.XML:
                    this.type = TreeType.XML;
                    break;
                case inputTypeType.crystal:
                    this.type = TreeType.RPT;
                    break;
                case inputTypeType.csv:
                    this.type = TreeType.CSV;
                    break;
                case inputTypeType.txt:
                    this.type = TreeType.TXT;
                    break;
                case inputTypeType.bnk:
                    this.type = TreeType.BNK;
                    break;
                default:
                    throw new NotSupportedException();
            }

            // Get the tree name
            if (input.property != null)
            {
                // Walks all properties in order: when "name" repeats the last one wins, and
                // "validation.rule" text is UTF-8 encoded into a stream through the
                // ValidationRuleXml setter.
                foreach (complexPropertyType p in input.property)
                {
                    if (p.name.Equals("name"))
                        this.strName = p.InnerText;
                    else if (p.name.Equals("validation.rule"))
                        ValidationRuleXml = StreamHelper.ReadBytes(Encoding.UTF8.GetBytes(p.InnerText));
                }
            }

            // Only crystal inputs have an RPT document. Its path comes from the helper using the
            // mapping id, the tree name and the tree id, so the name loop above has to run first.
            if (input.type == inputTypeType.crystal)
            {
                string reportFile = this.mappingIns.FlowInstance.Helper.GetFilePathForRPT(this.mappingIns.Id.ToString(), Name, Id);
                // When the expected file is missing, the path string is encoded as Windows-1252
                // bytes, those bytes are decoded as UTF-8, and a file found under that second
                // spelling is renamed to the expected path.
                if (!File.Exists(reportFile))
                {
                    //Workround for failing to open non-latin named report file in 32bit.
                    var ansiFileBytes = System.Text.Encoding.GetEncoding("Windows-1252").GetBytes(reportFile);
                    string realFilePath = System.Text.Encoding.UTF8.GetString(ansiFileBytes);
                    if (File.Exists(realFilePath))
                    {
                        File.Move(realFilePath, reportFile);
                    }
                }
                // ReadAllBytes throws FileNotFoundException when neither spelling exists, so
                // construction fails rather than leaving DocumentContent empty.
                DocumentContent = StreamHelper.ReadBytes(File.ReadAllBytes(reportFile));//Process bnary data directly

                //Check whether processing this tree's CR document be heavy
                this.bHeavyData = false;
                // Each PlaceHolderList.Mappings property marks the tree heavy and maps every
                // Mapping element to a path. For example, tree name "Inv" with NodePath
                // "Header\Lines" and UID "U1" gives U1 → "Inv\Header\Lines".
                foreach (complexPropertyType p in input.property)
                {
                    if (p.name == "PlaceHolderList.Mappings")
                    {
                        bHeavyData = true;
                        XmlDocument mappingsDoc = new XmlDocument();
                        mappingsDoc.LoadXml(p.InnerText);                        
                        XmlNamespaceManager nsmgr = new XmlNamespaceManager(mappingsDoc.NameTable);
                        // The Mapping elements must be in this namespace, or the prefixed XPath
                        // finds nothing and the dictionary stays empty.
                        nsmgr.AddNamespace("pl", "urn:SAPBusinessOne:schemas:formatdefinition");
                        XmlNodeList nodeList = mappingsDoc.SelectNodes(string.Format("//pl:{0}", "PlaceHolderList.Mapping"), nsmgr);
                        foreach (XmlNode node in nodeList)
                        {
                            var mappingPath = string.Format("{0}\\{1}", this.Name, node.Attributes["NodePath"].InnerText);
                            // Dictionary.Add throws ArgumentException on a duplicate UID, and a
                            // Mapping without a UID or NodePath attribute throws on the null
                            // attribute.
                            this.mappingDic.Add(node.Attributes["UID"].InnerText, mappingPath);
                        }                        
                    }
                }
            }

        }

        /// <summary>
        /// Constructs xbrl tree instance from output tree definition
        /// </summary>
        public XMLTreeInstance(outputType output, MappingInstance mappingIns)
            : this(output.id)
        {
            // Convert xbrl tree definition category to xbrl tree instance category

            switch (output.type)
            {
                // Output kinds differ from input kinds: XBRL and json are accepted here, while
                // crystal and bnk are not.
                case outputTypeType.XML:
                    this.type = TreeType.XML;
                    break;
                case outputTypeType.csv:
                    this.type = TreeType.CSV;
                    break;
                case outputTypeType.txt:
                    this.type = TreeType.TXT;
                    break;
                case outputTypeType.XBRL:
                    this.type = TreeType.XBRL;
                    break;
                case outputTypeType.json:
                    this.type = TreeType.JSON;
                    break;
                default:
                    throw new NotSupportedException();
            }

            // WARNING: without this statement it this.mappingIns will be null and user connections and 
            // saving files to disk will fail!
            this.mappingIns = mappingIns; //User connection data !!!

            // A non-null outputDefinition is what GetProperty uses to allow the output-only names.
            // GetPropertyByName reads from it only when inputDefinition is null.
            this.outputDefinition = output;
            // Get the tree name
            if (output.property != null)
            {
                // Same name and validation-rule handling as the input constructor. No RPT document
                // or placeholder map is built for outputs.
                foreach (complexPropertyType p in output.property)
                {
                    if (p.name.Equals("name"))
                        this.strName = p.InnerText;
                    else if (p.name.Equals("validation.rule"))
                        ValidationRuleXml = StreamHelper.ReadBytes(Encoding.UTF8.GetBytes(p.InnerText));
                }
            }
        }


        /// <summary>
        /// Base constructor 
        /// </summary>
        /// <param name="id"></param>
        XMLTreeInstance(string id)
        {
            // Every constructor ends up here. Status starts as NoData until XmlContent is
            // assigned.
            strId = id;
            _status = TreeInstanceState.NoData;
            this.schemaMsgs = new List<ValidateMessage>();
        }

        /// <summary>
        /// Runs on the finalizer thread and only closes the three streams; the RPT temp file is
        /// removed only by Clean.
        /// </summary>
        ~XMLTreeInstance()
        {
            ReleaseStreams();
        }

        #endregion

        #region Event Generators

        /// <summary>
        /// Invokes every attached handler with this instance as sender. With none attached the call
        /// does nothing, and e stays as the caller built it.
        /// </summary>
        internal void OnDataRequired(ProvideDataEventArgs e)
        {
            if (dataRequiredHandler != null)
                dataRequiredHandler(this, e);
        }

        #endregion

        #region Class Methods

        /// <summary>
        /// Returns tree instance content type
        /// </summary>
        /// <returns></returns>
        [ComVisible(true)]
        public int GetTreeType()
        {
            // The try/finally pair makes sure the "-" exit line is logged even when the body
            // throws. The enum value is cast to int for COM callers.
            try
            {
                LoggerHelper.GetLogger().Info("+ XMLTreeInstance.GetTreeType()");
                return (int)this.type;
            }
            finally
            {
                LoggerHelper.GetLogger().Info("- XMLTreeInstance.GetTreeType()");
            }
        }
        /// <summary>
        /// Returns tree instance ID
        /// </summary>
        /// <returns></returns>
        [ComVisible(true)]
        public string GetId()
        {
            try
            {
                LoggerHelper.GetLogger().Info("+ XMLTreeInstance.GetId()");
                return Id;
            }
            finally
            {
                LoggerHelper.GetLogger().Info("- XMLTreeInstance.GetId()");
            }
        }
        /// <summary>
        /// Saves the RPT content of the tree to a temporary file
        /// </summary>
        /// <returns>Temporary file path, or null if there is no RPT content</returns>
        [ComVisible(true)]
        public string GetRptTempFilePath()
        {
            try
            {
                LoggerHelper.GetLogger().Info("+ XMLTreeInstance.GetRptTempFilePath()");
                // The stream is rewound before copying, because an earlier reader may have left it
                // at the end.
                if (this._docBin != null)
                {
                    this._docBin.Seek(0L, SeekOrigin.Begin);
                    // GetTempFileName creates an empty file with a unique name, which SaveToFile
                    // then fills with the RPT bytes.
                    string tempFilePath = System.IO.Path.GetTempFileName();

                    StreamHelper.SaveToFile(this._docBin, tempFilePath);
                    this.rptTempFilePath = tempFilePath;
                    LoggerHelper.GetLogger().Info("RPT content for tree Id = {0}, name = {1} is saved as file \"{2}\"", this.Id, this.Name, this.rptTempFilePath);
                    RuntimeDiagnotor.CopyFileToTempFolder(tempFilePath, "XMLTreeInstance_GetRptTempFilePath", string.Format("Id-{0},Name-{1}", this.Id, this.Name), "rpt");
                    return tempFilePath;
                }
                LoggerHelper.GetLogger().Error("RPT content is empty for tree Id = {0}, name = {1}", Id, Name);
                // COM callers receive null when the tree has no RPT content, for example any
                // output tree or a non-crystal input.
                return null;

            }
            finally
            {
                LoggerHelper.GetLogger().Info("- XMLTreeInstance.GetRptTempFilePath()");
            }
        }

        /// <summary>
        /// Sets content of the tree from byte array
        /// </summary>
        /// <param name="XMLfile"></param>
        /// <returns></returns>
        [ComVisible(true)]
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = System.Runtime.InteropServices.VarEnum.VT_UNKNOWN, SafeArrayUserDefinedSubType = typeof(ValidateMessage))]
        public ValidateMessage[] SetContent(byte[] XMLfile)
        {
            // A null array is logged as 0 bytes, but new MemoryStream(null) then throws
            // ArgumentNullException before any processing.
            Stream XMLStream = null;
            try
            {
                LoggerHelper.GetLogger().Info("+ XMLTreeInstance.SetContent()");
                int len = 0;
                if (XMLfile!=null)
                {
                    len = XMLfile.Length;
                }

                LoggerHelper.GetLogger().Info("{0} bytes is passed to tree name = {1} in SetContent()", len, this.Name);
                RuntimeDiagnotor.OutputBytesToTempFolder(XMLfile, "XmlTreeInstance_SetContent", this.Name, "xml");

                ValidateMessage[] messages = null;
                // Ownership of the stream passes to SetContentByStream, which either stores it as
                // XmlContent or closes it after transforming it. Nulling the local afterwards
                // keeps the finally block from closing it; if the call throws, the finally block
                // closes it.
                XMLStream = new MemoryStream(XMLfile);               
                messages = this.SetContentByStream(XMLStream);
                XMLStream = null;
                return messages;
            }
            finally
            {
                if (XMLStream!=null)
                {
                    XMLStream.Close();
                    XMLStream = null;
                }
                LoggerHelper.GetLogger().Info("- XMLTreeInstance.SetContent()");
            }
        }

        [ComVisible(true)]
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = System.Runtime.InteropServices.VarEnum.VT_UNKNOWN, SafeArrayUserDefinedSubType = typeof(ValidateMessage))]
        public ValidateMessage[] SetContentFromFilePath(string XMLfilePath, bool skipInputValidation)
        {
            // Unlike SetContent, this passes useTempFile as true and lets the caller skip the
            // mandatory, schema and rule checks.
            Stream XMLStream = null;

            try
            {
                LoggerHelper.GetLogger().Info("+ XMLTreeInstance.SetContentFromFilePath(XMLfilePath={0},skipInputValidation={1})", XMLfilePath, skipInputValidation);
                ValidateMessage[] messages = null;
                XMLStream = new FileStream(XMLfilePath, FileMode.Open, FileAccess.Read);//File will be deleted after returning back to SAP B1, so open this file as read only mode to avoid generting multiple file resources which are hard to track. 


                messages = this.SetContentByStream(XMLStream, true, skipInputValidation);
                XMLStream = null;
                return messages;
            }
            finally
            {
                if (XMLStream!=null)
                {
                    XMLStream.Close();
                    XMLStream = null;
                }
                LoggerHelper.GetLogger().Info("- XMLTreeInstance.SetContentFromFilePath()");
            }
        }

        /// <summary>
        /// Open failures are logged and rethrown as they are. The file is then read a second time
        /// as text for diagnostics, which both read-sharing handles allow.
        /// </summary>
        [ComVisible(true)]
        public ValidateMessage[] SetContentFilePath(string file)
        {
            Stream XMLStream = null;
            try
            {
                LoggerHelper.GetLogger().Info("+ XMLTreeInstance.SetContentFilePath(), File path \"{0}\" is passed to tree name = {1} in SetContentFilePath()", file, this.Name);
                ValidateMessage[] messages = null;
                try
                {
                    XMLStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                catch (Exception e)
                {
                    LoggerHelper.GetLogger().Warning("Failed to open file {0}, error msg = {1}", file, e.Message);
                    throw;
                }
                // The whole file is loaded as a string here, apart from the stream that is later
                // handed to SetContentByStream with its default of temp-file output and full
                // validation.
                RuntimeDiagnotor.OutputStringToTempFolder(File.ReadAllText(file), "XmlTreeInstance_SetContentFilePath_" + file, this.Name);
                messages = this.SetContentByStream(XMLStream);
                XMLStream = null;
                return messages;
            }
            finally
            {
                if (XMLStream!=null)
                {
                    XMLStream.Close();
                    XMLStream = null;
                }
                LoggerHelper.GetLogger().Info("- XMLTreeInstance.SetContentFilePath()");
            }

        }

        [ComVisible(true)]
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = System.Runtime.InteropServices.VarEnum.VT_UNKNOWN, SafeArrayUserDefinedSubType = typeof(ValidateMessage))]
        public ValidateMessage[] SetContentWithPlaceHolder(string xmlFile)
        {

            try
            {
                LoggerHelper.GetLogger().Info("+ XMLTreeInstance.SetContentWithPlaceHolder(xmlFile={0})", xmlFile);

                // The placeholder folder sits next to the file and has its base name. For example,
                // "C:\d\out.xml" leads to the folder "C:\d\out".
                string dirName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(xmlFile), System.IO.Path.GetFileNameWithoutExtension(xmlFile));
                if (System.IO.Directory.Exists(dirName))
                {
                    System.IO.DirectoryInfo dirInfo = new DirectoryInfo(dirName);
                    // Fills contentList with "_Pre_" files before the main content is loaded, so
                    // the later heavy-data steps have files to work on.
                    this.UpdateContentList(dirInfo);
                }

                return this.SetContentFromFilePath(xmlFile, false);
            }
            finally
            {
                LoggerHelper.GetLogger().Info("- XMLTreeInstance.SetContentWithPlaceHolder()");
            }
        }
        /// <summary>
        /// Recursively build content list
        /// </summary>
        /// <param name="dirInfo"></param>
        private void UpdateContentList(System.IO.DirectoryInfo dirInfo)
        {
            // For each XML file, the code preprocesses it, works out which placeholder it belongs
            // to from its name, and copies it into the per-tree ResultData folder as a "_Pre_"
            // file. Subfolders are then handled recursively, depth first.
            System.IO.FileInfo[] files = dirInfo.GetFiles("*.xml");
            foreach (System.IO.FileInfo file in files)
            {
                // FileInfo.Open with only a mode opens for read/write with no sharing, so the
                // files must not be held open elsewhere.
                using (System.IO.FileStream fs = file.Open(System.IO.FileMode.Open))
                {
                    Stream xmlStream = null;

                    try
                    {
                        bool inputStreamReturned;

                        // PreProcess either returns fs itself or closes fs and returns a new
                        // stream. Both the using block and the finally block may close the same
                        // stream, which streams allow.
                        xmlStream = PreProcess(fs, out inputStreamReturned);
                        using (System.IO.StreamReader reader = new System.IO.StreamReader(xmlStream))
                        {
                            // Under the roaming application-data folder, one directory per tree
                            // name. CreateDirectory does nothing when it already exists.
                            string tempRootPath = string.Format("{0}\\SAP Business One\\FormatDefinition2\\ResultData\\{1}",
                        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), this.Name);
                            System.IO.Directory.CreateDirectory(tempRootPath);

                            // For example, with Name "Inv" and a file "p_Header_Lines_3_2": tree
                            // index "2", page index "3", and the middle "_Header_Lines" becomes
                            // "Inv\Header\Lines". A name without an underscore makes Substring
                            // throw.
                            string tempFileName = System.IO.Path.GetFileNameWithoutExtension(file.FullName);
                            int nIndex = tempFileName.LastIndexOf("_");
                            string tempFilePath = tempFileName.Substring(0, nIndex);
                            string tempTreeIndex = tempFileName.Substring(nIndex + 1);
                            nIndex = tempFilePath.LastIndexOf("_");
                            string tempPageIndex = tempFilePath.Substring(nIndex + 1);
                            int nStart = tempFilePath.IndexOf("_");
                            string treePath = string.Format("{0}{1}", this.Name, tempFilePath.Substring(nStart, nIndex - nStart));
                            // Every underscore is turned into a backslash, including any in the
                            // tree name, so the result has to equal a mappingDic value exactly.
                            treePath = treePath.Replace("_", "\\");
                            string placeHolderId = string.Empty;
                            // This is a reverse lookup by value, and the first key whose path
                            // matches is used. A file with no match is skipped through continue,
                            // and the using and finally blocks still close its streams.
                            foreach (string key in this.mappingDic.Keys)
                            {
                                if (treePath == this.mappingDic[key])
                                {
                                    placeHolderId = key;
                                    break;
                                }
                            }
                            if (String.IsNullOrEmpty(placeHolderId))
                                continue;

                            // For example, this produces "<ResultData>\Inv\U1_Pre_3_2.xml".
                            // ApplyInterimStep1Ex later splits on "_Pre" to get the UID and "3_2".
                            string tempFilePathNew = string.Format("{0}_Pre_{1}_{2}.xml", System.IO.Path.Combine(tempRootPath, placeHolderId), tempPageIndex, tempTreeIndex);

                            using (System.IO.FileStream output = System.IO.File.Create(tempFilePathNew))
                            {
                                using (System.IO.StreamWriter writer = new System.IO.StreamWriter(output))
                                {
                                    // The content is copied in 256-character chunks. StreamReader
                                    // decodes the text and StreamWriter writes it back as UTF-8,
                                    // so the bytes can differ from the source when the source used
                                    // another encoding.
                                    char[] charBuffer = new char[256];
                                    int count = reader.Read(charBuffer, 0, charBuffer.Length);
                                    while (count > 0)
                                    {
                                        writer.Write(charBuffer, 0, count);
                                        count = reader.Read(charBuffer, 0, charBuffer.Length);
                                    }
                                }
                            }

                            // Only files that were written are listed, in directory enumeration
                            // order, with a folder's files before its subfolders.
                            this.contentList.Add(tempFilePathNew);
                        }
                    }
                    finally
                    {
                        if (xmlStream!=null)
                        {
                            xmlStream.Close();
                            xmlStream = null;
                        }
                    }
                }
            }

            foreach (System.IO.DirectoryInfo subDir in dirInfo.GetDirectories())
            {
                this.UpdateContentList(subDir);
            }
        }

        /// <summary>
        /// COM-visible wrapper around IsHeavyData with entry and exit logging.
        /// </summary>
        [ComVisible(true)]
        public bool UseHeavyData()
        {
            try
            {
                LoggerHelper.GetLogger().Info("+ XMLTreeInstance.UseHeavyData()");

                return this.IsHeavyData;
            }
            finally
            {
                LoggerHelper.GetLogger().Info("- XMLTreeInstance.UseHeavyData()");
            }

        }

        /// <summary>
        /// Also settable, so a caller can switch the heavy-data steps on or off after construction.
        /// </summary>
        public bool IsHeavyData
        {
            get { return bHeavyData; }
            set { this.bHeavyData = value; }
        }

        /// <summary>
        /// Returns the live list. ApplyInterimStep1Ex and PostProcessEx replace the field, so a
        /// reference taken earlier keeps the old entries.
        /// </summary>
        public List<string> ContentList
        {
            get { return this.contentList; }
        }

        public Dictionary<string, string> MappingDic
        {
            get { return this.mappingDic; }
        }

        /// <summary>
        /// Only a fixed set of names is answered, chosen by tree type and by whether this is an
        /// output. For example, GetProperty("schema") returns null and logs a warning even when the
        /// definition has that property. An allowed name that is absent also returns null, without
        /// a warning.
        /// </summary>
        [ComVisible(true)]
        public string GetProperty(string name)
        {
            try
            {
                LoggerHelper.GetLogger().Info("+ XMLTreeInstance.GetProperty(name={0})", name);
                // These four names are available only for RPT trees. XML, TXT and XBRL trees add
                // nothing yet and fall through to the checks below.
                if (Type == TreeType.RPT)
                {
                    if (name.Equals("AllowPreview")
                        || name.Equals("validation.rule")
                        || name.Equals("IsMainReport")
                        || name.Equals("MainReportName"))
                        return GetPropertyByName(name);
                }
                else if (Type == TreeType.XML || Type == TreeType.TXT)
                {
                    // Nothing now
                }
                else if (Type == TreeType.XBRL)
                {
                    // Nothing now
                }

                // Below are output tree specific

                if (this.outputDefinition != null)
                {
                    // "filename" and "always_generated" are answered only when the instance was
                    // built from an output definition.
                    if (name.Equals("filename"))
                        return GetPropertyByName(name);
                    else if (name.Equals("always_generated"))
                        return GetPropertyByName(name);
                }

                // General property
                if (name.Equals("name")
                    || name.Equals("description")
                    || name.Equals("version")
                    || name.Equals("encoding")
                    || name.Equals("indent"))
                    return GetPropertyByName(name);

                // Reached for every name outside the allowed sets, whatever the definition
                // contains.
                LoggerHelper.GetLogger().Warning("No property named \"{0}\" is found for tree name = {1}", name, this.Name);
                return null;
            }
            finally
            {
                LoggerHelper.GetLogger().Info("- XMLTreeInstance.GetProperty()");
            }
        }

        
        #endregion

        #region PrivateMethods

        /// <summary>
        /// Set input XML content including validation
        /// </summary>
        [ComVisible(false)]
        public ValidateMessage[] SetContentByStream(Stream XMLStream)
        {
            // Used by SetContent and SetContentFilePath: temp-file output on and all validation
            // run.
            return this.SetContentByStream(XMLStream, true, false);
        }

        /// <summary>
        /// Set input XML content including validation
        /// </summary>
        [ComVisible(false)]
        private ValidateMessage[] SetContentByStream(Stream XMLStream, bool useTempFile, bool skipInputValidation)
        {
            // Preprocesses and stores the content, then, unless skipped, runs the BSP mandatory
            // check, schema validation for XML/XBRL and rule validation. Messages from all checks
            // end up in one list.
            List<ValidateMessage> result = null;
            try
            {
                result = new List<ValidateMessage>();
                bool bInputStreamReturnedByPreProcess = false;
                LoggerHelper.GetLogger().Debug("Calling PreProcess() for input tree #{0}, Name={1}", Id, this.Name);
                // The XmlContent setter closes any earlier content and sets Status from the
                // preprocessed stream. The returned flag is not used afterwards.
                XmlContent = PreProcess(XMLStream, useTempFile, out bInputStreamReturnedByPreProcess);

                //For legacy bfp runtimes check wheter mandatary element exist in the bfp and bfm xbrl document
                if (!skipInputValidation)
                {
                    // The mandatory check applies only to BSP definitions with CSV, TXT or BNK
                    // trees, the same cases that PreProcess sends through RegexConvertor.
                    if (this.mappingIns.FlowInstance.formatDefinition.category == FormatDefinitionCategory.BSP)
                    {
                        if (Type == TreeType.CSV || Type == TreeType.TXT || type == TreeType.BNK)
                        {
                            XmlDocument doc = new XmlDocument();
                            // The getter rewinds the content, and the whole converted document is
                            // loaded into memory for XPath.
                            doc.Load(XmlContent);

                            string ruleProjectContent = GetPropertyByName("rule.project");
                            if (ruleProjectContent != null)
                            {
                                LoggerHelper.GetLogger().Debug("Rule.project exists, content={0}", ruleProjectContent);
                                XmlDocument ruleProject = new XmlDocument();
                                ruleProject.LoadXml(ruleProjectContent);

                                // Each IsMandatory element whose text is exactly "true" stands for
                                // a required child: the sibling NodeID names the child, and the
                                // NodeID three levels up names the parent element.
                                XmlNodeList nodeList = ruleProject.SelectNodes("//IsMandatory[text()='true']");
                                foreach (XmlNode nodeIsMandatory in nodeList)
                                {
                                    XmlNode valueNode = nodeIsMandatory.ParentNode.SelectSingleNode("NodeID");
                                    XmlNode featureCodeNode = null;
                                    if (valueNode != null)
                                    {
                                        // The path is relative to the IsMandatory element: ".." is
                                        // its parent, and "../../.." is three steps up, whose
                                        // NodeID child is read.
                                        featureCodeNode = nodeIsMandatory.SelectSingleNode("../../../NodeID");
                                        if (featureCodeNode != null)
                                        {
                                            string id = valueNode.InnerText.Trim();
                                            string feacureCode = featureCodeNode.InnerText.Trim();

                                            // For example, feature "Payment" and id "Amount" give
                                            // "//Payment[count(Amount)<=0]", which matches Payment
                                            // elements with no Amount child. Values that are not
                                            // valid XPath names make SelectNodes throw, which the
                                            // general catch below wraps.
                                            string xPathExp = string.Format("//{0}[count({1})<=0]", feacureCode, id);
                                            if (doc.SelectNodes(xPathExp).Count > 0)
                                            {
                                                XmlNode nameNode = nodeIsMandatory.ParentNode.SelectSingleNode("Name");
                                                XmlNode referenceIdNode = nodeIsMandatory.ParentNode.SelectSingleNode("ReferenceID");
                                                string name = string.Empty;
                                                if (referenceIdNode != null)
                                                {
                                                    // Builds the label "Name - ReferenceID" when a
                                                    // ReferenceID exists, or the bare Name otherwise.
                                                    name = string.Format("{0} - {1}", nameNode.InnerText, referenceIdNode.InnerText);
                                                }
                                                else
                                                {
                                                    name = nameNode.InnerText;
                                                }
                                                // A warning is added only when ReferenceID exists,
                                                // and only once per mandatory rule however many
                                                // elements lack the child.
                                                if (referenceIdNode != null)
                                                {
                                                    result.Add(new ValidateMessage(string.Format("\"{0}\" not exist.", name), (int)ValidateMessageSeverity.Warning, this.Id));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    LoggerHelper.GetLogger().Debug("Calling ValidateContentBySchema() for input tree #{0}, Name={1}", Id, this.Name);
                    // Schema validation covers only XML and XBRL trees, while rule validation
                    // below runs for every tree type.
                    if (Type == TreeType.XML || Type == TreeType.XBRL)
                    {
                        //XBRL++ xml tree does not have translation requirment.
                        ValidateContentBySchema(result);
                    }

                    LoggerHelper.GetLogger().Debug("Calling ValidateContentByRule() for input tree #{0}", Id);
                    ValidateContentByRule(result);
                }
            }
            catch (Runtime.XmlRuleValidator.ValidatorException ve)
            {
                // The catch order matters: validator errors are wrapped with "@2",
                // FlowRunTimeException passes through unchanged, and any other exception is
                // wrapped with "@3". Whatever content was already stored stays in XmlContent.
                LoggerHelper.GetLogger().Error("EFM XML Validator throws an exception on tree \"{0}\" in function \"SetContentByStream\".\n Details: {1}", Name, LoggerHelper.GetInnerExceptionMessage(ve));
                throw new FlowRunTimeException("@2", ve);
            }
            catch (FlowRunTimeException re)
            {
                LoggerHelper.GetLogger().Error("EFM Run-time throws an exception on tree \"{0}\" in function \"SetContentByStream\".\n Details: {1}", Name, LoggerHelper.GetInnerExceptionMessage(re));
                throw;
            }
            catch (Exception e)
            {
                LoggerHelper.GetLogger().Error("EFM Run-time throws a general exception on tree \"{0}\" in function \"SetContentByStream\".\n Details: {1}", Name, LoggerHelper.GetInnerExceptionMessage(e));
                throw new FlowRunTimeException("@3", e);
            }

            // Warnings and errors are returned together. A tree that fails validation still keeps
            // its content.
            return result.ToArray();

        }

        /// <summary>
        /// Parses/process validation result in XML format and saves messages in the list specified and returns validation results.
        /// </summary>
        /// <param name="result"></param>
        /// <param name="msgList"></param>
        /// <returns></returns>
        private bool GetMessage(string result, ref List<ValidateMessage> msgList)
        {
            // Reads the validator result, expected as /Messages/Message elements with severity and
            // name attributes and Content/Data children. It returns false when any message has
            // Error severity, and every message is appended either way.
            bool bPassed = true;
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(result);

            XmlNodeList nodeList = xmlDoc.SelectNodes("/Messages/Message");

            foreach (XmlNode ndMsg in nodeList)
            {
                XmlNodeList childNodes = ndMsg.ChildNodes;
                String strContent = null;
                String strData = null;
                foreach (XmlNode nd in childNodes)
                {
                    if (nd.Name == "Content")
                        strContent = nd.InnerText;
                    else if (nd.Name == "Data")
                        strData = nd.InnerText;
                }
                // The severity attribute is parsed with invariant culture. A missing or
                // non-numeric attribute throws and stops the loop.
                int nSeverity = Int32.Parse(ndMsg.Attributes["severity"].Value, NumberFormatInfo.InvariantInfo);
                bPassed &= (nSeverity != (int)ValidateMessageSeverity.Error);

                // Content is trimmed, so each Message needs a Content child. Data may be absent
                // and is passed through as null.
                ValidateMessage msg = new ValidateMessage(strContent.Trim(), nSeverity, ndMsg.Attributes["name"].Value, strData, this.Id, this.mappingIns.Id);
                msgList.Add(msg);
            }
            return bPassed;
        }

        /// <summary>
        /// Validate translation and schema of the tree instance
        /// </summary>
        /// <param name="msgList"></param>
        /// <returns></returns>
        public bool ValidateContentBySchema(List<ValidateMessage> msgList)
        {
            // Returns true and leaves Status unchanged when there is no helper or no schema. A
            // schema run that passes is the only place Status becomes Valid.
            bool bPassed = true;

            if (this.mappingIns.FlowInstance.Helper == null)
            {
                //Flow instance helper is not found during setup, so skip validation
                return true;
            }

            // The "schema" property is the fallback. An XSD file found through the helper replaces
            // it.
            String schemaContent = GetPropertyByName("schema");

            string schemaFile = this.mappingIns.FlowInstance.Helper.GetFilePathForXSD(this.mappingIns.Id.ToString(), this.Name, this.Id);
            LoggerHelper.GetLogger().Debug("ValidateContentBySchema:SchemaFile={0}", schemaFile);
            if (File.Exists(schemaFile))
            {
                RuntimeDiagnotor.CopyFileToTempFolder(schemaFile, "ValidateContentSchema", this.Name, "xsd");
                RuntimeDiagnotor.OutputStringToTempFolder(schemaContent, "ValidateContentSchemaSet", this.Name);
                // Reading with BOM detection, so files saved as UTF-8 with a BOM or as UTF-16 are
                // decoded correctly.
                using (StreamReader rdr = new StreamReader(schemaFile, true))
                {
                    schemaContent = rdr.ReadToEnd();
                }
            }

            if (schemaContent != null)
            {
                // The schema text is turned into an XmlSchemaSet by XmlSchemaSetSerializer.
                XmlSchemaSet schemas = XmlSchemaSetSerializer.Deserialize(schemaContent);
                XmlReaderSettings settings = new XmlReaderSettings();

                // Set the validation settings.
                settings.ValidationType = ValidationType.Schema;
                settings.Schemas = schemas;
                // Keeps XmlContent open after the reader is disposed, so ValidateContentByRule can
                // read it again afterwards.
                settings.CloseInput = false;

                // Schema events go to OnSchemaValidationMessage, which fills schemaMsgs. The list
                // is cleared first so messages from an earlier run are not counted again.
                settings.ValidationEventHandler += new ValidationEventHandler(OnSchemaValidationMessage);
                schemaMsgs.Clear();
                try
                {
                    using (XmlReader reader = XmlReader.Create(XmlContent, settings))
                    {
                        // Reading every node is enough to raise the validation events; nothing
                        // else is done with the nodes.
                        while (reader.Read()) //sometimes ReadQunatumM cause out of memory issue, so use this one.
                        {
                        }
                    }
                    // The status becomes Valid only when the handler recorded no schema errors.
                    bPassed = schemaMsgs.Count == 0;
                    if (bPassed)
                        _status = TreeInstanceState.Valid;
                }
                catch (Exception exp)
                {
                    // An exception, such as malformed XML, adds one "@5" error carrying the
                    // exception text. Any schema messages gathered before it are still appended
                    // below.
                    bPassed = false;
                    ValidateMessage msg = new ValidateMessage("@5", (int)ValidateMessageSeverity.Error, null, null, this.Id, this.mappingIns.Id, exp.Message);
                    msgList.Add(msg);
                    LoggerHelper.GetLogger().Error("Xml schema validation error on document {0}.\n Details: {1}", this.Name, exp.Message);
                }
                foreach (ValidateMessage msg in schemaMsgs)
                {
                    msgList.Add(msg);
                }
            }
            return bPassed;
        }

        /// <summary>
        /// Every schema event, warnings included, is recorded with Error severity. When the sender
        /// is the XmlReader, the element's local name and namespace at that point are attached, and
        /// the message is also written to the console.
        /// </summary>
        private void OnSchemaValidationMessage(object o, System.Xml.Schema.ValidationEventArgs e)
        {
            LoggerHelper.GetLogger().Debug("+OnSchemaValidationMessage()");
            Console.WriteLine("[{0}]: {1} \n", e.Severity, e.Message);
            ValidateMessage msg = new ValidateMessage("@5", (int)ValidateMessageSeverity.Error, null, null, this.Id, this.mappingIns.Id, e.Message);
            if (o is XmlReader)
            {
                XmlReader r = o as XmlReader;
                msg.XmlLocalName = r.LocalName;
                msg.XmlNamespaceURI = r.NamespaceURI;
            }
            LoggerHelper.GetLogger().Error("Xml schema validation error on document {0}.\n Details: {1}", this.Name, e.Message);
            this.schemaMsgs.Add(msg);
            LoggerHelper.GetLogger().Debug("-OnSchemaValidationMessage()");
        }


        public bool ValidateContentByRule(List<ValidateMessage> msgList)
        {
            bool bPassed = true;
            // Read through the getter so the rule stream is rewound. Without a rule stream the
            // method returns true.
            Stream strmRule = ValidationRuleXml;
            RuntimeDiagnotor.OutputStreamToTempFolder(strmRule, "ValidateContentByRule", this.Name);
            if (strmRule != null)
            {
                // The handler attached below runs before each assertion result is produced, and it
                // chooses the translated message for that result.
                XmlRuleValidator.XRuleValidator ruleValidator = XmlRuleValidator.XRuleValidatorCreator.Create(strmRule);
                //we don't want ruleValidator to overwrite message, instead, we need translated message from this handler to overwrite ruleValidator msg.
                ruleValidator.BeforeGenerateResultEvent += delegate(object source, System.Xml.XPath.XPathNavigator p_node, XmlRuleValidator.Assert p_assert)
                {
                    // TranslatedMessage is set to null first, so any assertion whose key is
                    // missing or whose base text differs keeps no translation.
                    if (p_assert.TranslationKey != null && ""!=p_assert.TranslationKey&&this.mappingIns!=null&&this.mappingIns.FlowInstance!=null&&this.mappingIns.FlowInstance.TranslationController!=null)
                    {
                        //we don't overwrite message body anymore because key.message is being used in realtime validation
                        p_assert.TranslatedMessage = null;
                        //check itemObj
                        if(!this.mappingIns.FlowInstance.TranslationController.Data.Items.ContainsKey(p_assert.TranslationKey))
                        {
                            LoggerHelper.GetLogger().Error("Handler of BeforeGenerateResultEvent : Failed to find the translation key {0} in the translation items, use the default text", p_assert.TranslationKey);
                        }
                        else
                        {
                            //Overwrite the message text with translated text message
                            try
                            {
                                if (this.mappingIns.FlowInstance.TranslationController.Data.Items.ContainsKey(p_assert.TranslationKey))
                                {
                                    TranslationItem item = this.mappingIns.FlowInstance.TranslationController.Data.Items[p_assert.TranslationKey];
                                    // The translation is used only when the item's base-language
                                    // text equals the assertion text exactly. For example, base
                                    // "Amount missing" against "Amount is missing" logs an error
                                    // and returns without a translation.
                                    if (item.BaseLanguageValue != p_assert.Message)
                                    {
                                        LoggerHelper.GetLogger().Error("Handler of BeforeGenerateResultEvent : translation key {0}'s base language {1} is different with the stored msg text{2}", p_assert.TranslationKey, item.BaseLanguageValue, p_assert.Message);
                                        return;
                                    }
                                    // Picks the value for the flow's DisplayLanguage. Any
                                    // exception from the lookup is logged and leaves
                                    // TranslatedMessage null.
                                    p_assert.TranslatedMessage = item.Values[this.mappingIns.FlowInstance.DisplayLanguage];
                                }
                            }
                            catch (Exception e)
                            {
                                LoggerHelper.GetLogger().Error("Handler of BeforeGenerateResultEvent: Unknown exception happened with key {0}, detail:{1}", p_assert.TranslationKey, e.ToString());
                            }
                        }
                   
                    }

                    else
                    {
                        LoggerHelper.GetLogger().Info("Handler of BeforeGenerateResultEvent: flowinstance is null or translation key is null");
                    }
                };

                // Whitespace is kept so the rule validator sees the text exactly as stored.
                XmlDocument documentToValidate = new XmlDocument(); 
                documentToValidate.PreserveWhitespace = true;
                documentToValidate.Load(XmlContent);
                // When validation fails, the result XML becomes messages, and bPassed turns false
                // only if one of them has Error severity.
                if (!ruleValidator.Validate(documentToValidate))
                    bPassed &= GetMessage(ruleValidator.Result, ref msgList);
                documentToValidate = null;
            }
            strmRule = null;
            GC.Collect();
            return bPassed;
        }


        [ComVisible(false)]
        internal void ApplyInterimStep1()
        {
            // If the definition has no interim_step1.content, the XSL step is skipped and only the
            // heavy-data step may run.
            string xslContent = GetPropertyByName("interim_step1.content");
                
            if (xslContent != null)
            {
                RuntimeDiagnotor.OutputStringToTempFolder(xslContent, "XMLTreeInstance_ApplyInterirmStep1_Rule", Name, "xsl");
                RuntimeDiagnotor.OutputStreamToTempFolder(this.XmlContent, "XMLTreeInstance_ApplyInterirmStep1_Input", this.Name);
                using (StringReader rXslt = new StringReader(xslContent))
                {
                    using (XmlReader reader = XmlReader.Create(this.XmlContent))
                    {
                        // Whitespace is preserved while loading, so the stylesheet sees
                        // significant spaces in the content.
                        XPathDocument wsDoc = new XPathDocument(reader, XmlSpace.Preserve);
                        Stream result;
                        // Passes false to SetOutputToStream, where PreProcessByXSL and PostProcess
                        // pass their useTempFile argument.
                        XsltHelper.BuildHelper(rXslt)
                            .SetInput(wsDoc)
                            .SetOutputToStream(false)
                            .DoTransform()
                            .GetOutput(out result)
                            .Close();
                        RuntimeDiagnotor.OutputStreamToTempFolder(result, "XMLTreeInstance_ApplyInterirmStep1_Output", this.Name);
                        // The setter closes the previous content stream and sets Status from the
                        // result.
                        this.XmlContent = result;
                    }

                }
            }

            //Apply different logic for processing heavy data
            if (this.IsHeavyData)
            {
                // Runs after any XSL step, turning the "_Pre_" files in contentList into
                // "_Interim_" files.
                this.ApplyInterimStep1Ex();
            }
        }

        [ComVisible(false)]
        private void ApplyInterimStep1Ex() //Process residual XSL node and save each xml file seperately
        {
            // The property is wrapped in a root element so several fragments parse as one
            // document. A missing property formats as "<PlaceHolders></PlaceHolders>", which finds
            // no contents and leaves contentList empty.
            string xml_ph = string.Format("<PlaceHolders>{0}</PlaceHolders>", this.GetPropertyByName("interim_step1.placeholders"));
            using (StringReader rPH = new StringReader(xml_ph))
            {
                XPathDocument ph = new XPathDocument(rPH);
                XPathNavigator nav_ph = ph.CreateNavigator();
                XmlNamespaceManager nm = new XmlNamespaceManager(nav_ph.NameTable);
                nm.AddNamespace("fd", "urn:SAPBusinessOne:schemas:formatdefinition");
                // Each placeHolderContent has a placeHolderId attribute, and its inner XML is the
                // stylesheet for that placeholder's files.
                XPathNodeIterator contents = nav_ph.Select("//fd:placeHolderContent", nm);
                List<string> newContentList = new List<string>();
                //Initialize and add a counter for each defined mapping 
                while (contents.MoveNext())
                {
                    string phUID = contents.Current.GetAttribute("placeHolderId", string.Empty);
                    // Placeholders that are not in mappingDic are ignored.
                    if (this.mappingDic.ContainsKey(phUID))
                    {
                        foreach (string xmlFile in ContentList)
                        {
                            String tempFileName = System.IO.Path.GetFileNameWithoutExtension(xmlFile);
                            // This expects the names UpdateContentList gives, "{uid}_Pre_{index}".
                            // The 5 skips "_Pre_", so "U1_Pre_0_2" gives "0_2". An
                            // entry without "_Pre" makes Substring throw.
                            int nIndex = tempFileName.LastIndexOf("_Pre");
                            string tempUid = tempFileName.Substring(0, nIndex);
                            string tempIndex = tempFileName.Substring(nIndex + 5);
                            if (tempUid == phUID)
                            {
                                // For example, "U1_Pre_0_2.xml" becomes "U1_Interim_0_2.xml" in
                                // the same folder.
                                string tempFilePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(xmlFile), string.Format("{0}_Interim_{1}.xml", phUID, tempIndex));
                                using (StringReader rXslt = new StringReader(contents.Current.InnerXml))
                                {
                                    // This is a file-to-file transform, one per matching file,
                                    // with the placeholder's own stylesheet.
                                    XsltHelper.BuildHelper(rXslt)
                                      .SetInput(xmlFile)
                                      .SetOutputFile(tempFilePath)
                                      .DoTransform()
                                      .Close();
                                    newContentList.Add(tempFilePath);
                                }
                            }
                        }
                    }
                }
                // "_Pre_" files that no placeholder matched drop out of the list but stay on disk.
                this.contentList = newContentList;
            }

        }

        [ComVisible(false)]
        public void Clean()
        {
            try
            {
                // File.Exists returns false for a null path, so Clean is also fine when no RPT
                // temp file was ever made. Exceptions from deleting or closing are discarded; the
                // streams are released first, so a failed delete leaves none of them open.
                ReleaseStreams();
                if (File.Exists(rptTempFilePath))
                {
                    File.Delete(rptTempFilePath);
                }
                rptTempFilePath = null;
            }
            catch
            {
            }
        }

        #endregion

        #region PrivateMethods

        /// <summary>
        /// Closes and nulls all underlying streams
        /// </summary>
        private void ReleaseStreams()
        {
            // Closes the streams directly, without flushing and without going through the setters,
            // so Status keeps its last value. The same method serves Clean and the finalizer.
            if (this._xmlData != null)
            {
                this._xmlData.Close();
                this._xmlData = null;
            }

            if (this._docBin != null)
            {
                this._docBin.Close();
                this._docBin = null;
            }

            if (this._validationRuleXml != null)
            {
                this._validationRuleXml.Close();
                this._validationRuleXml = null;
            }
        }

        /// <summary>
        /// The first property with a matching name wins. The input definition is searched whenever
        /// it exists, and the output definition only otherwise. Returns null when nothing matches.
        /// </summary>
        private string GetPropertyByName(string propName)
        {
            if (this.inputDefinition != null)
            {
                foreach (complexPropertyType p in this.inputDefinition.property)
                {
                    if (p.name.Equals(propName))
                        return p.InnerText;
                }
            }
            else if (this.outputDefinition != null)
            {
                foreach (complexPropertyType p in this.outputDefinition.property)
                {
                    if (p.name.Equals(propName))
                        return p.InnerText;
                }
            }
            return null;
        }
        /// <summary>
        /// f we have any preprocesing we should do it
        /// returns pre-processed input stream. Pre-processing is performed using 
        /// property named preprocess.content in the input tree definition
        /// </summary>
        /// <param name="inputStream"></param>
        /// <returns></returns>
        private Stream PreProcess(Stream inputStream, out bool inputStreamReturned)
        {
            // No temp-file output here; UpdateContentList uses this form for the placeholder
            // files.
            return PreProcess(inputStream, false, out inputStreamReturned);
        }

        /// <summary>
        /// BSP definitions with CSV, TXT or BNK trees go through RegexConvertor; every other tree
        /// goes through the XSL preprocessor. Both return the input stream itself, with the flag
        /// set to true, when no preprocess.content is defined.
        /// </summary>
        private Stream PreProcess(Stream inputStream, bool useTempFile, out bool inputStreamReturned)
        {
            Stream result = null;
            try
            {
              
                    result = (this.mappingIns.FlowInstance.formatDefinition.category == FormatDefinitionCategory.BSP && (Type == TreeType.CSV || Type == TreeType.TXT || type == TreeType.BNK))
                        ? PreProcessByRegex(inputStream, useTempFile, int.Parse(Id), this.mappingIns == null ? -1 : this.mappingIns.Id, out inputStreamReturned)
                        : PreProcessByXSL(inputStream, useTempFile, out inputStreamReturned);
            }
            finally
            {
                // The result is handed to diagnostics even when an exception left it null.
                RuntimeDiagnotor.OutputStreamToTempFolder(result, "XmlTreeInstance_PreProcessResult", this.Name);
            }
            return result;
        }

        private Stream PreProcessByRegex(Stream inputStream, bool useTempFile, int treeId, int mappingId, out bool inputStreamReturned)
        {
            // The flag is set to true only on the path that returns inputStream unchanged.
            inputStreamReturned = false;
            string strProcessor = GetPropertyByName("preprocess.content");

            if (strProcessor != null)
            {
                XmlDocument regularExpressionXmlDoc = new XmlDocument();
                regularExpressionXmlDoc.LoadXml(strProcessor);

                string strCodePage = GetPropertyByName("encoding");
                // The "encoding" property must be a numeric code page; a missing or non-numeric
                // value makes int.Parse throw.
                int cp = int.Parse(strCodePage);

                Encoding enc = StreamHelper.GetEncoding(cp);
                using (StreamReader rd = new StreamReader(inputStream, enc))
                {
                    // The whole text input is read into memory before RegexConvertor turns it into
                    // an XmlDocument.
                    string inputCsv = rd.ReadToEnd();
                    XmlDocument xmlDoc = new LegacyBFP.RegexConvertor().Parse(inputCsv, regularExpressionXmlDoc, this.mappingIns.FlowInstance.formatDefinition.name, treeId, mappingId);
                    xmlDoc.PreserveWhitespace = true;

                    if (useTempFile)
                    {
                        // TEMP is used when set and not blank; otherwise the roaming
                        // application-data folder is used. A trailing backslash is added before a
                        // new GUID-based ".tmp" name.
                        String tmp = System.Environment.GetEnvironmentVariable("TEMP");
                        if (tmp == null || tmp.Trim() == "")
                        {
                            tmp = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                        }
                        if (!tmp.EndsWith(@"\"))
                        {
                            tmp += @"\";
                        }
                        tmp += Guid.NewGuid().ToString() + ".tmp";

                        xmlDoc.Save(tmp);
                        xmlDoc = null;
                        GC.Collect();

                        // The input is closed here because the caller receives a new stream. The
                        // returned file stream is read-only.
                        inputStream.Close();
                        inputStream = null;
                        return File.OpenRead(tmp);
                    }
                    else
                    {
                        // Without temp-file output, the converted XML is saved into memory and
                        // rewound before it is returned.
                        MemoryStream converted = new MemoryStream();
                        RuntimeDiagnotor.OutputStringToTempFolder(xmlDoc.OuterXml, "PrepProcessByRegex", this.Name);
                        xmlDoc.Save(converted);
                        converted.Seek(0, SeekOrigin.Begin);

                        inputStream.Close();
                        inputStream = null;
                        return converted;
                    }
                }
            }

            // Without a preprocessor the caller gets its own stream back and keeps ownership of
            // it.
            inputStreamReturned = true;
            return inputStream;
        }

        private Stream PreProcessByXSL(Stream inputStream, bool useTempFile, out bool inputStreamReturned)
        {
            inputStreamReturned = false;
            string preProcessorContent = GetPropertyByName("preprocess.content");


            if (preProcessorContent != null)
            {
                RuntimeDiagnotor.OutputStringToTempFolder(preProcessorContent, "XmlTreeInstance_PreProcessByXSL_Input", this.Name, "xsl");
                RuntimeDiagnotor.OutputStreamToTempFolder(inputStream, "XmlTreeInstance_PreProcessByXSL_Input", this.Name);
                using (StringReader rPP = new StringReader(preProcessorContent))
                {
                    //Some workround to handle BOM issue comes from TXT, which leads to parse error in XmlReader while transforming.
                    inputStream.Seek(0, SeekOrigin.Begin);
                    // With BOM detection on, the reader consumes a leading byte order mark, and a
                    // UTF-16 mark switches the decoding, so the transform starts at the first real
                    // character.
                    using (var sr = new StreamReader(inputStream, Encoding.UTF8, true))
                    {
                        XsltArgumentList args = new XsltArgumentList();
                        // Registers ExtFunctions under this namespace URI so the stylesheet can
                        // call its methods.
                        args.AddExtensionObject("urn:SAPBusinessOne:formatdefinition:extension", new FD.Runtime.Formula.ExtFunctions());
                        Stream result;
                        XsltHelper.BuildHelper(rPP)
                            .SetInput(sr)
                            .SetOutputToStream(useTempFile)
                            .DoTransform(args)
                            .GetOutput(out result)
                            .Close();
                        GC.Collect();
                        RuntimeDiagnotor.OutputStreamToTempFolder(result, "XmlTreeInstance_PreProcessByXSL_Output", this.Name);
                        // Rewound so XmlContent's status probe and later readers start at the
                        // beginning.
                        result.Seek(0, SeekOrigin.Begin);
                        inputStream.Close();
                        inputStream = null;
                        return result;
                    }
                }
            }

            inputStreamReturned = true;
            return inputStream;
        }
        /// <summary>
        /// Copies only the node the reader is on. A non-empty element gets only its start tag, and
        /// the matching end tag is written when the reader reaches EndElement. Node types that are
        /// not listed, such as processing instructions, are dropped.
        /// </summary>
        private static void WriteShallowNode(XmlReader reader, XmlWriter writer, bool bWriteAttr)
        {
            // Copy the original node
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    writer.WriteStartElement(reader.Prefix, reader.LocalName, reader.NamespaceURI);
                    if (bWriteAttr)
                    {
                        // Writes all attributes of the current element, including schema defaults
                        // since the flag is true. The reader stays on the element afterwards.
                        writer.WriteAttributes(reader, true);
                    }

                    if (reader.IsEmptyElement)
                    {
                        writer.WriteEndElement();
                    }
                    break;

                case XmlNodeType.Text:
                    writer.WriteString(reader.Value);
                    break;

                case XmlNodeType.SignificantWhitespace:
                case XmlNodeType.Whitespace:
                    writer.WriteWhitespace(reader.Value);
                    break;

                case XmlNodeType.CDATA:
                    writer.WriteCData(reader.Value);
                    break;

                case XmlNodeType.EntityReference:
                    writer.WriteEntityRef(reader.Name);
                    break;

                case XmlNodeType.DocumentType:
                    writer.WriteDocType(
                        reader.Name,
                        reader.GetAttribute("PUBLIC"),
                        reader.GetAttribute("SYSTEM"),
                        reader.Value);
                    break;

                case XmlNodeType.Comment:
                    writer.WriteComment(reader.Value);
                    break;

                case XmlNodeType.EndElement:
                    writer.WriteFullEndElement();
                    break;
            }
        }

        /// <summary>
        /// Streams the output content into a new file, copying every node except Placeholder start
        /// elements. Each of those is replaced by the inner nodes of the matching "_Post_" file's
        /// Report element, and the result becomes output's content.
        /// </summary>
        private void CombineFinalOutput(XMLTreeInstance output, bool useTempFile)
        {
            string tempRootPath = string.Format("{0}\\SAP Business One\\FormatDefinition2\\ResultData\\{1}",
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), this.Name);
            System.IO.Directory.CreateDirectory(tempRootPath);
            // For example, this gives "<ResultData>\Inv\Inv_final_output_<guid>.xml" for XML/XBRL
            // trees and ".txt" for other types.
            string tempFilePath = string.Format("{0}\\{1}_final_output_{2}.{3}", tempRootPath, PackageHelper.GetValidFileName(this.Name), Guid.NewGuid().ToString(), (Type == TreeType.XML || Type == TreeType.XBRL) ? "xml" : "txt");
            // Counts occurrences per UID starting at 0: the first Placeholder with id "U1" is
            // occurrence 0 and the second is 1.
            Dictionary<string, int> dicOccurrence = new Dictionary<string, int>();
            using (XmlWriter writer = XmlWriter.Create(tempFilePath))
            {
                using (XmlReader reader = XmlReader.Create(output.XmlContent))
                {
                    while (reader.Read())
                    {
                        // Only the start tag is swapped. The loop then moves into any children and
                        // copies them, so placeholders are expected to be empty elements such as
                        // <Placeholder id="U1"/>.
                        if (reader.IsStartElement("Placeholder"))
                        {
                            string phUID = reader.GetAttribute("id");
                            if (dicOccurrence.ContainsKey(phUID))
                            {
                                dicOccurrence[phUID]++;
                            }
                            else
                            {
                                dicOccurrence.Add(phUID, 0);
                            }

                            foreach (string tempFile in this.ContentList)
                            {
                                String tempFileName = System.IO.Path.GetFileNameWithoutExtension(tempFile);
                                // For example, "U1_Post_1_2": UID "U1", key "1_2" after skipping
                                // the six characters "_Post_", occurrence 1. The page index from
                                // the "_Pre_" name is what gets matched against the occurrence
                                // count.
                                int nIndex = tempFileName.LastIndexOf("_Post");
                                string tempUid = tempFileName.Substring(0, nIndex);
                                string tempKey = tempFileName.Substring(nIndex + 6);
                                nIndex = tempKey.LastIndexOf("_");
                                int tempOccurrence = int.Parse(tempKey.Substring(0, nIndex));
                                if (tempUid == phUID && tempOccurrence == dicOccurrence[phUID])
                                {
                                    using (XmlReader readerFile = XmlReader.Create(tempFile))
                                    {
                                        // The root must be Report, and ReadStartElement moves past
                                        // it. Copying stops at the depth-0 end tag, so Report
                                        // itself is not copied and the inner elements lose their
                                        // attributes.
                                        readerFile.ReadStartElement("Report");
                                        do
                                        {
                                            if (readerFile.NodeType == XmlNodeType.EndElement && readerFile.Depth == 0)
                                                break;

                                            WriteShallowNode(readerFile, writer, false);

                                        }
                                        while (readerFile.Read());
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Copy the original node
                            WriteShallowNode(reader, writer, true);
                        }
                    }
                }
            }

            // The combined file is opened read-only as the new content. The setter closes the
            // previous stream and sets Status again.
            output.XmlContent = File.Open(tempFilePath, FileMode.Open, FileAccess.Read);
        }
        /// <summary>
        /// Applies postprocess.content and the null-node removal to output, then, for heavy trees,
        /// turns "_Interim_" files into "_Post_" files and merges them into output. It is expected
        /// after ApplyInterimStep1.
        /// </summary>
        public void PostProcessEx(XMLTreeInstance output, bool useTempFile)
        {
            output.XmlContent = PostProcess(output.XmlContent, useTempFile);


            if (!this.IsHeavyData)
            {
                return;
            }
            // Same wrapping as in ApplyInterimStep1Ex, using postprocess.placeholders. A missing
            // property leaves contentList empty, so no placeholder content is merged.
            string xml_ph = string.Format("<PlaceHolders>{0}</PlaceHolders>", this.GetPropertyByName("postprocess.placeholders"));
            using (StringReader rPH = new StringReader(xml_ph))
            {
                XPathDocument ph = new XPathDocument(rPH);
                XPathNavigator nav_ph = ph.CreateNavigator();
                XmlNamespaceManager nm = new XmlNamespaceManager(nav_ph.NameTable);
                nm.AddNamespace("fd", "urn:SAPBusinessOne:schemas:formatdefinition");
                XPathNodeIterator contents = nav_ph.Select("//fd:placeHolderContent", nm);
                List<string> newContentList = new List<string>();
                //Initialize and add a counter for each defined mapping 
                while (contents.MoveNext())
                {
                    string phUID = contents.Current.GetAttribute("placeHolderId", string.Empty);
                    if (this.mappingDic.ContainsKey(phUID))
                    {
                        foreach (string xmlFile in ContentList)
                        {
                            String tempFileName = System.IO.Path.GetFileNameWithoutExtension(xmlFile);
                            int nIndex = tempFileName.LastIndexOf("_Interim");
                            string tempUid = tempFileName.Substring(0, nIndex);
                            // Skips the nine characters "_Interim_". For example, "U1_Interim_0_2"
                            // gives UID "U1" and index "0_2".
                            string tempIndex = tempFileName.Substring(nIndex + 9);
                            if (tempUid == phUID)
                            {
                                using (StringReader rXslt = new StringReader(contents.Current.InnerXml))
                                {
                                    // For example, this writes "U1_Post_0_2.xml" next to the
                                    // interim file, the name CombineFinalOutput parses.
                                    string tempFilePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(xmlFile), string.Format("{0}_Post_{1}.xml", phUID, tempIndex));
                                    XsltHelper.BuildHelper(rXslt)
                                      .SetInput(xmlFile)
                                      .SetOutputFile(tempFilePath)
                                      .DoTransform()
                                      .Close();
                                    newContentList.Add(tempFilePath);
                                }
                            }
                        }
                    }
                }
                // Combining reads this new list, so it has to be assigned before
                // CombineFinalOutput runs.
                this.contentList = newContentList;

                //Combine output;        
                this.CombineFinalOutput(output, useTempFile);
            }

        }

        /// <summary>
        /// Get final XBRL document from mapping tree
        /// </summary>
        /// <param name="output"></param>
        /// <param name="useTempFile">For Debug</param>
        public void WellformXBRL(XMLTreeInstance output, bool useTempFile)
        {
            // The stylesheet is an embedded resource of this assembly, and a missing resource
            // throws FileNotFoundException before the content is touched.
            using (Stream xsltStream = System.Reflection.Assembly
                        .GetExecutingAssembly()
                        .GetManifestResourceStream("FD.Runtime.ToXbrl.xslt"))
            {
                if (xsltStream == null)
                    throw new FileNotFoundException(String.Format("{0} is not found", "FD.Runtime.ToXbrl.xslt"));

                RuntimeDiagnotor.OutputStreamToTempFolder(xsltStream, "ToXbrlRule", this.Name, "xsl");

                // Reads output's content through the rewinding getter, with BOM detection. The
                // transform result then replaces it through the setter, which closes the old
                // stream.
                using (TextReader rd = new StreamReader(output.XmlContent, System.Text.Encoding.UTF8, true))
                {
                    Stream result;
                    XsltHelper.BuildHelper(xsltStream)
                            .SetInput(rd)
                            .SetOutputToStream(useTempFile)
                            .DoTransform()
                            .GetOutput(out result)
                            .Close();

                    // Release
                    output.XmlContent = result;
                    GC.Collect();
                    RuntimeDiagnotor.OutputStreamToTempFolder(result, "ToXbrl_output", this.Name);
                }
            }
        }

        /// <summary>
        /// If tree definition contains post processing step, apply the step and create outputstream
        /// else retrun raw output stream
        /// </summary>
        /// <param name="rawOutputStream"></param>
        /// <param name="useTempFile">use temp file for debugging</param>
        /// <returns></returns>
        private Stream PostProcess(Stream rawOutputStream, bool useTempFile)
        {
            // This processing is just ignored if the content 
            // is not defined.
            string strProcessor = GetPropertyByName("postprocess.content");
            // The flag records whether this method created postProcessedStream. Only such a stream
            // is closed here; a raw stream passed in is never closed directly.
            Stream postProcessedStream = null;
            bool bPostProcessedStreamCreated = false;


            // Without postprocess.content, the raw stream goes straight to the null-node step.
            if (strProcessor != null)
            {
                RuntimeDiagnotor.OutputStringToTempFolder(strProcessor, "XmlTreeInstance_PostProcess_Rule", this.Name, "xsl");
                RuntimeDiagnotor.OutputStreamToTempFolder(rawOutputStream, "XmlTreeInstance_PostProcess_Input", this.Name);
                XsltArgumentList args = new XsltArgumentList();
                args.AddExtensionObject("urn:SAPBusinessOne:formatdefinition:extension", new FD.Runtime.Formula.ExtFunctions());
                using (StringReader rPP = new StringReader(strProcessor))
                {
                    XsltHelper.BuildHelper(rPP)
                        .SetInput(rawOutputStream)
                        .SetOutputToStream(useTempFile)
                        .DoTransform(args)
                        .GetOutput(out postProcessedStream)
                        .Close();
                    bPostProcessedStreamCreated = true;
                    GC.Collect();
                    RuntimeDiagnotor.OutputStreamToTempFolder(postProcessedStream, "XmlTreeInstance_PostProcess_Output", this.Name, (Type == TreeType.XML || Type == TreeType.XBRL) ? "xml" : "txt");
                }
            }
            else
            {
                postProcessedStream = rawOutputStream;
            }

            // Final removal of nil elements '<nl><t>{$C_7C10_S0_0$|Last Name}</t></nl>'
            Stream finalStream = null;

            // Only XML trees go through the embedded RemoveNULLNode stylesheet; the other types
            // return the post-processed or raw stream as it is.
            if (Type == TreeType.XML)
            {
                using (Stream xsltStream = System.Reflection.Assembly
                            .GetExecutingAssembly()
                            .GetManifestResourceStream("FD.Runtime.RemoveNULLNode.xslt"))
                {
                    // Before throwing for a missing resource, a stream this method created is
                    // closed so it is not left open.
                    if (xsltStream == null)
                    {
                        if (bPostProcessedStreamCreated && postProcessedStream != null)
                        {
                            postProcessedStream.Close();
                            postProcessedStream = null;
                        }

                        throw new FileNotFoundException(String.Format("{0} is not found", "FD.Runtime.RemoveNULLNode.xslt"));
                    }

                    RuntimeDiagnotor.OutputStreamToTempFolder(xsltStream, "XmlTreeInstance_PostProcess_RemoveNullNode_Rule", this.Name, "xsl");
                    // Disposing the StreamReader also closes the stream under it, which is the raw
                    // input when no post-processing ran.
                    using (TextReader rd = new StreamReader(postProcessedStream, System.Text.Encoding.UTF8, true))
                    {
                        XsltHelper.BuildHelper(xsltStream)
                                .SetInput(rd)
                                .SetOutputToStream(useTempFile)
                                .DoTransform()
                                .GetOutput(out finalStream)
                                .Close();
                        GC.Collect();
                        RuntimeDiagnotor.OutputStreamToTempFolder(finalStream, "XmlTreeInstance_PostProcess_RemoveNullNode_Output", this.Name);
                    }
                }
            }

            // Once the null-node result exists, the intermediate post-processed stream is closed
            // if this method created it.
            if (finalStream != null)
            {
                if (bPostProcessedStreamCreated && postProcessedStream != null)
                {
                    postProcessedStream.Close();
                    postProcessedStream = null;
                }
                return finalStream;
            }

            return postProcessedStream;
        }

 
        #endregion
    }
}
