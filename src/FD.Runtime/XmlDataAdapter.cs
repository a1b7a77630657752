/*
 * Groups three kinds of XML helpers: byte arrays and files as streams, an XmlSchemaSet read from
 * XML text, and a fluent wrapper around XslCompiledTransform. XsltHelper needs its calls in order.
 * A BuildHelper overload compiles the stylesheet, then one SetInput and one SetOutput call fill
 * its fields. DoTransform writes the result, GetOutput rewinds that result and hands it to the
 * caller, and Close frees only what the helper still owns.
 */
namespace FD.Runtime.XmlDataAdapter
{
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.XPath;
    using System.Xml.Xsl;

    public static class StreamHelper
    {
        /// <summary>
        /// A seekable stream over the bytes
        /// </summary>
        public static Stream ReadBytes(byte[] content)
        {
            return new MemoryStream(content);
        }

        /// <summary>
        /// Writes the stream from its current position into the file
        /// </summary>
        public static void SaveToFile(Stream content, string filePath)
        {
            // File.Create truncates any existing file at that path. The using block closes the
            // file even when CopyTo throws, and the source stream stays open for the caller.
            using (FileStream file = File.Create(filePath))
            {
                content.CopyTo(file);
            }
        }

        public static Encoding GetEncoding(int codePage)
        {
            return Encoding.GetEncoding(codePage);
        }
    }

    /// <summary>
    /// Reads a schema set from a single xs:schema or from a root element holding several xs:schema
    /// </summary>
    public static class XmlSchemaSetSerializer
    {
        public static XmlSchemaSet Deserialize(string content)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(content);
            XmlElement root = doc.DocumentElement;
            XmlSchemaSet schemas = new XmlSchemaSet();
            // If the document element is itself an xs:schema, it is the only schema read.
            // Otherwise each direct child element in the XML Schema namespace is read, and all
            // other children are skipped. A root with no such children yields an empty compiled
            // set.
            foreach (XmlElement e in IsSchema(root) ? new[] { root } : root.ChildNodes.OfType<XmlElement>().Where(IsSchema))
            {
                using (XmlReader reader = new XmlNodeReader(e))
                {
                    schemas.Add(XmlSchema.Read(reader, null));
                }
            }
            // Compiling only after every schema has been added lets imports and type references
            // between the schemas resolve.
            schemas.Compile();
            return schemas;
        }

        private static bool IsSchema(XmlElement e)
        {
            return e.LocalName == "schema" && e.NamespaceURI == XmlSchema.Namespace;
        }
    }

    /// <summary>
    /// Runs one XSL transformation: BuildHelper(xsl).SetInput(..).SetOutput..(..).DoTransform().GetOutput(out s).Close().
    /// The input given by the caller stays open; an output stream handed out by GetOutput is the caller's.
    /// </summary>
    public sealed class XsltHelper
    {
        private readonly XslCompiledTransform transform = new XslCompiledTransform();
        private IXPathNavigable inputDocument;
        private XmlReader inputReader;
        private Stream output;
        private bool outputHandedOut;

        private XsltHelper(XmlReader stylesheet)
        {
            // The reader built by BuildHelper is disposed once the stylesheet is compiled. The
            // caller's TextReader or Stream beneath it stays open, because XmlReader.Create leaves
            // CloseInput false by default.
            using (stylesheet)
            {
                transform.Load(stylesheet, XsltSettings.Default, null);
            }
        }

        public static XsltHelper BuildHelper(TextReader stylesheet)
        {
            return new XsltHelper(XmlReader.Create(stylesheet));
        }

        public static XsltHelper BuildHelper(Stream stylesheet)
        {
            return new XsltHelper(XmlReader.Create(stylesheet));
        }

        public XsltHelper SetInput(IXPathNavigable document)
        {
            inputDocument = document;
            return this;
        }

        public XsltHelper SetInput(TextReader input)
        {
            inputReader = XmlReader.Create(input);
            return this;
        }

        public XsltHelper SetInput(Stream input)
        {
            inputReader = XmlReader.Create(input);
            return this;
        }

        public XsltHelper SetInput(string inputFile)
        {
            // Here the helper opens the file itself, so CloseInput makes closing the reader
            // release the file handle too.
            inputReader = XmlReader.Create(File.OpenRead(inputFile), new XmlReaderSettings { CloseInput = true });
            return this;
        }

        /// <summary>
        /// The result goes to memory, or to a temp file deleted when the stream is closed
        /// </summary>
        public XsltHelper SetOutputToStream(bool useTempFile)
        {
            output = useTempFile
                ? new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose)
                : (Stream)new MemoryStream();
            return this;
        }

        public XsltHelper SetOutputFile(string outputFile)
        {
            output = File.Create(outputFile);
            return this;
        }

        public XsltHelper DoTransform()
        {
            return DoTransform(null);
        }

        public XsltHelper DoTransform(XsltArgumentList arguments)
        {
            // A document given to SetInput(IXPathNavigable) takes precedence over any reader that
            // was also set. A SetOutput call must come first, since the result is written into the
            // stream that call stored.
            if (inputDocument != null)
                transform.Transform(inputDocument, arguments, output);
            else
                transform.Transform(inputReader, arguments, output);
            // Flushing pushes buffered bytes into the file or temp file before GetOutput rewinds
            // the stream.
            output.Flush();
            return this;
        }

        /// <summary>
        /// The result, rewound to its start
        /// </summary>
        public XsltHelper GetOutput(out Stream result)
        {
            // Both kinds of output are seekable, so the caller reads the result from its first
            // byte.
            output.Seek(0, SeekOrigin.Begin);
            result = output;
            // This marks the stream as the caller's, so Close leaves it open. A temp-file output
            // then lives until the caller closes the stream.
            outputHandedOut = true;
            return this;
        }

        public void Close()
        {
            if (inputReader != null)
                inputReader.Close();
            if (output != null && !outputHandedOut)
                output.Close();
        }
    }
}
