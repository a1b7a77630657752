namespace FD.Runtime
{
    using System.IO;
    using System.Xml.Serialization;

    using FD.Data.Translation.Data;
    using FD.Data.Translation.Data.CQ2Enum;

    /// <summary>
    /// One run of a format definition: the definition, its files and its translations
    /// </summary>
    public class FlowInstance
    {
        public formatDefinition formatDefinition { get; set; }

        public FlowInstanceHelper Helper { get; set; }

        public TranslationController TranslationController { get; set; }

        public Language DisplayLanguage { get; set; }

        /// <summary>
        /// Loads a format definition file; its RPT and XSD files are looked up in its folder
        /// </summary>
        public static FlowInstance Load(string formatDefinitionFile, Language displayLanguage)
        {
            FlowInstance flow = new FlowInstance();
            using (Stream s = File.OpenRead(formatDefinitionFile))
            {
                flow.formatDefinition = (formatDefinition)new XmlSerializer(typeof(formatDefinition)).Deserialize(s);
            }
            flow.Helper = new FlowInstanceHelper(Path.GetDirectoryName(Path.GetFullPath(formatDefinitionFile)));
            flow.TranslationController = new TranslationController();
            flow.TranslationController.Load(formatDefinitionFile);
            flow.DisplayLanguage = displayLanguage;
            return flow;
        }
    }

    /// <summary>
    /// Paths of the files that belong to the trees of a flow: "{mappingId}_{treeId}_{treeName}.rpt/.xsd"
    /// </summary>
    public class FlowInstanceHelper
    {
        private readonly string folder;

        public FlowInstanceHelper(string folder)
        {
            this.folder = folder;
        }

        public string GetFilePathForRPT(string mappingId, string treeName, string treeId)
        {
            return GetFilePath(mappingId, treeName, treeId, "rpt");
        }

        public string GetFilePathForXSD(string mappingId, string treeName, string treeId)
        {
            return GetFilePath(mappingId, treeName, treeId, "xsd");
        }

        private string GetFilePath(string mappingId, string treeName, string treeId, string extension)
        {
            return Path.Combine(folder, string.Format("{0}_{1}_{2}.{3}", mappingId, treeId, PackageHelper.GetValidFileName(treeName), extension));
        }
    }

    /// <summary>
    /// A mapping of a flow; its trees take their files and translations from the flow
    /// </summary>
    public class MappingInstance
    {
        public MappingInstance(int id, FlowInstance flowInstance)
        {
            Id = id;
            FlowInstance = flowInstance;
        }

        public int Id { get; private set; }

        public FlowInstance FlowInstance { get; private set; }
    }
}
