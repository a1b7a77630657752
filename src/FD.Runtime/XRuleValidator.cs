/*
 * Rule-based XML validation. XRuleValidatorCreator.Create reads a rule file into compiled XPath
 * asserts, using the rule file's namespace prefixes. XRuleValidator.Validate runs each assert over
 * every node its context selects. For each failing node it raises BeforeGenerateResultEvent, whose
 * handler may set the assert's TranslatedMessage, and then adds a Message element with severity,
 * name, text and the node's indexed path. Result and the return value describe only the last call.
 */
namespace FD.Runtime.XmlRuleValidator
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.XPath;

    /// <summary>
    /// The handler gets a clone positioned on the failing node, so moving it does not disturb the
    /// iteration, plus the assert so it can set TranslatedMessage.
    /// </summary>
    public delegate void BeforeGenerateResultEventHandler(object source, XPathNavigator p_node, Assert p_assert);

    public class ValidatorException : Exception
    {
        public ValidatorException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// One rule: for every node the context selects, the test must be true, else the message is reported
    /// </summary>
    public class Assert
    {
        internal XPathExpression Context;
        /// <summary>
        /// Both expressions are compiled with the rule file's namespace manager, so prefixes
        /// declared there resolve when evaluated.
        /// </summary>
        internal XPathExpression Test;

        public string Name { get; internal set; }

        public ValidateMessageSeverity Severity { get; internal set; }

        public string TranslationKey { get; internal set; }

        public string Message { get; internal set; }

        /// <summary>
        /// Set by a BeforeGenerateResultEvent handler; replaces Message in the result
        /// </summary>
        public string TranslatedMessage { get; set; }
    }

    /// <summary>
    /// Reads a rule file:
    /// &lt;rules&gt;&lt;namespace prefix="p" uri="..."/&gt;
    /// &lt;assert context="xpath" test="xpath" severity="Error|Warning|Info" name="..." key="translation key"&gt;message&lt;/assert&gt;&lt;/rules&gt;
    /// </summary>
    public static class XRuleValidatorCreator
    {
        public static XRuleValidator Create(Stream rules)
        {
            try
            {
                XElement root = XDocument.Load(rules).Root;
                // All namespace elements are read in their own pass before any assert is compiled,
                // so they may appear anywhere in the rule file.
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
                foreach (XElement ns in root.Elements().Where(e => e.Name.LocalName == "namespace"))
                    nsmgr.AddNamespace((string)ns.Attribute("prefix"), (string)ns.Attribute("uri"));

                List<Assert> asserts = new List<Assert>();
                foreach (XElement a in root.Elements().Where(e => e.Name.LocalName == "assert"))
                {
                    // Wrapping the test in boolean() turns any result into true or false: a node
                    // set is true when non-empty and a number when non-zero. For example,
                    // test="AMT" passes when an AMT child exists. A missing severity means Error,
                    // severity names ignore case, and the message is the trimmed text content of
                    // the assert element.
                    Assert assert = new Assert
                    {
                        Context = XPathExpression.Compile((string)a.Attribute("context"), nsmgr),
                        Test = XPathExpression.Compile(string.Format("boolean({0})", (string)a.Attribute("test")), nsmgr),
                        Name = (string)a.Attribute("name"),
                        Severity = a.Attribute("severity") == null ? ValidateMessageSeverity.Error
                            : (ValidateMessageSeverity)Enum.Parse(typeof(ValidateMessageSeverity), (string)a.Attribute("severity"), true),
                        TranslationKey = (string)a.Attribute("key"),
                        Message = a.Value.Trim()
                    };
                    asserts.Add(assert);
                }
                return new XRuleValidator(asserts);
            }
            catch (Exception e)
            {
                // Any failure while reading is wrapped, with the original exception kept as inner.
                // This covers unreadable XML, an XPath that does not compile and an unknown
                // severity.
                throw new ValidatorException("The validation rules cannot be read: " + e.Message, e);
            }
        }
    }

    public class XRuleValidator
    {
        private readonly List<Assert> asserts;

        internal XRuleValidator(List<Assert> asserts)
        {
            this.asserts = asserts;
        }

        /// <summary>
        /// Raised for each failed assert on a node, before its message is written
        /// </summary>
        public event BeforeGenerateResultEventHandler BeforeGenerateResultEvent;

        /// <summary>
        /// &lt;Messages&gt;&lt;Message severity name&gt;&lt;Content/&gt;&lt;Data/&gt;&lt;/Message&gt;&lt;/Messages&gt; of the last Validate;
        /// Data is the path of the failing node
        /// </summary>
        public string Result { get; private set; }

        /// <summary>
        /// True when every assert holds on every node of its context
        /// </summary>
        public bool Validate(XmlDocument document)
        {
            // A fresh Messages element is built for each call, so earlier results never mix into
            // this one.
            XElement messages = new XElement("Messages");
            try
            {
                foreach (Assert assert in asserts)
                {
                    // Selection starts at the document root, so a context such as "//REC" or
                    // "/Document/REC" yields each matching node in document order.
                    foreach (XPathNavigator node in document.CreateNavigator().Select(assert.Context))
                    {
                        // The cast holds because the compiled test always returns a boolean.
                        if ((bool)node.Evaluate(assert.Test))
                            continue;

                        // TranslatedMessage is not cleared here, so a value set once stays in use
                        // for later nodes and later calls.
                        if (BeforeGenerateResultEvent != null)
                            BeforeGenerateResultEvent(this, node.Clone(), assert);

                        // Severity is written as its integer value, e.g. 2 for Error.
                        messages.Add(new XElement("Message",
                            new XAttribute("severity", (int)assert.Severity),
                            new XAttribute("name", assert.Name ?? string.Empty),
                            new XElement("Content", assert.TranslatedMessage ?? assert.Message),
                            new XElement("Data", GetPath(node))));
                    }
                }
            }
            catch (XPathException e)
            {
                // Only XPath failures are wrapped; a handler's exception passes through unchanged,
                // and in either case Result keeps its previous value.
                throw new ValidatorException("A validation rule cannot be evaluated: " + e.Message, e);
            }
            Result = messages.ToString();
            // The result is true exactly when no Message element was added.
            return !messages.HasElements;
        }

        private static string GetPath(XPathNavigator node)
        {
            XPathNavigator n = node.Clone();
            string path = string.Empty;
            // The path is built from the node up to the root, each step prepended in front of the
            // part already built.
            while (n.NodeType != XPathNodeType.Root)
            {
                // Positions are 1-based and count earlier siblings of the same type and name. For
                // example, the third REC under Document gives "/Document[1]/REC[3]", and an
                // attribute on it adds "/@type".
                int position = 1;
                XPathNavigator sibling = n.Clone();
                while (sibling.MoveToPrevious())
                {
                    if (sibling.NodeType == n.NodeType && sibling.Name == n.Name)
                        position++;
                }
                path = (n.NodeType == XPathNodeType.Attribute ? "/@" + n.Name : string.Format("/{0}[{1}]", n.Name, position)) + path;
                // For an attribute, this moves to its owning element, so the element's step comes
                // before "/@name".
                n.MoveToParent();
            }
            return path;
        }
    }
}
