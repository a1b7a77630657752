/*
 * Tests how an XMLTreeInstance takes input bytes or files, turns them into XML content with a
 * status, checks that content against the schema and rules of a format definition, and
 * post-processes mapped output. Sample format definitions are read through FlowInstance.Load into
 * a MappingInstance, and each test builds trees from the first input or output of that definition.
 * Tree builds a bare flow with the EFM category and a temp-folder helper, so rule properties can
 * be tried without any definition file. SetContent and SetContentFromFilePath return their
 * messages, and the tests compare those messages field by field.
 */
namespace FD.Runtime.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;

    using FD.Data.Translation.Data.CQ2Enum;
    using Xunit;

    public class XMLTreeInstanceTests
    {
        /// <summary>
        /// Resolves a file in the "samples" folder beside the test assembly, so the samples must be
        /// copied into the build output for every test here.
        /// </summary>
        private static string Sample(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samples", name);
        }

        /// <summary>
        /// The language goes to FlowInstance.Load and decides which text the rule messages carry,
        /// as the German case of the first theory shows.
        /// </summary>
        private static MappingInstance Load(string formatDefinitionFile, Language language = Language.English)
        {
            return new MappingInstance(1, FlowInstance.Load(Sample(formatDefinitionFile), language));
        }

        /// <summary>
        /// The given properties come first and a "name" property with the text "T" is always
        /// appended, so callers pass only the properties under test; with none given, the input has
        /// no schema and no rules.
        /// </summary>
        private static XMLTreeInstance Tree(params complexPropertyType[] properties)
        {
            FlowInstance flow = new FlowInstance
            {
                formatDefinition = new formatDefinition { category = FormatDefinitionCategory.EFM },
                Helper = new FlowInstanceHelper(Path.GetTempPath())
            };
            inputType input = new inputType { id = "1", type = inputTypeType.XML, property = properties.Concat(new[] { P("name", "T") }).ToArray() };
            return new XMLTreeInstance(input, new MappingInstance(1, flow));
        }

        private static complexPropertyType P(string name, string text)
        {
            return new complexPropertyType { name = name, InnerText = text };
        }

        private static byte[] Bytes(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        /// <summary>
        /// XmlDocument.Load reads from the stream's current position, so the content streams passed
        /// here are read from wherever they stand.
        /// </summary>
        private static XmlDocument Xml(Stream content)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(content);
            return doc;
        }

        /// <summary>
        /// The same two invoice files run once per language, and only the text of the rule message
        /// changes between the cases.
        /// </summary>
        [Theory]
        [InlineData(Language.German, "Der Zeilenbetrag muss größer als null sein")]
        [InlineData(Language.English, "Line amount must be greater than zero")] // no English text: the rule's own text stays
        public void InputXml_IsPreprocessedThenCheckedBySchemaAndRules(Language language, string ruleText)
        {
            MappingInstance mapping = Load("invoice.fd.xml", language);
            XMLTreeInstance valid = new XMLTreeInstance(mapping.FlowInstance.formatDefinition.input[0], mapping);
            // The valid file yields no messages and reaches Valid, and its content is read back
            // through XmlContent after preprocessing.
            Assert.Empty(valid.SetContentFromFilePath(Sample("invoice-valid.xml"), false));
            Assert.Equal(TreeInstanceState.Valid, valid.Status);
            Assert.Equal("2024-01-31", Xml(valid.XmlContent).SelectSingleNode("/Invoice/Date").InnerText);

            XMLTreeInstance invalid = new XMLTreeInstance(mapping.FlowInstance.formatDefinition.input[0], mapping);
            // The invalid file comes in as bytes and only reaches WellFormed, with two messages:
            // the schema message "@5" first, on the Line element, whose detail names 'Customer',
            // and then the rule message.
            ValidateMessage[] messages = invalid.SetContent(File.ReadAllBytes(Sample("invoice-invalid.xml")));
            Assert.Equal(2, messages.Length);
            Assert.Equal(TreeInstanceState.WellFormed, invalid.Status);
            Assert.Equal("@5", messages[0].Message);
            Assert.Equal("Line", messages[0].XmlLocalName);
            Assert.Contains("'Customer'", messages[0].Detail);
            // Message, severity, name and data are compared as one array: the rule PositiveAmount
            // reports severity 2 and the XPath of the first Line in the first Invoice.
            Assert.Equal(new object[] { ruleText, 2, "PositiveAmount", "/Invoice[1]/Line[1]" },
                new object[] { messages[1].Message, messages[1].Severity, messages[1].Name, messages[1].Data });
        }

        [Fact]
        public void Status_FollowsTheContent()
        {
            // A new tree is NoData; "<a/>" makes it WellFormed and "no xml" makes it NotXML, and
            // since this tree has no schema or rules, neither call returns messages.
            XMLTreeInstance tree = Tree();
            Assert.Equal(TreeInstanceState.NoData, tree.Status);
            Assert.Empty(tree.SetContent(Bytes("<a/>")));
            Assert.Equal(TreeInstanceState.WellFormed, tree.Status);
            Assert.Empty(tree.SetContent(Bytes("no xml")));
            Assert.Equal(TreeInstanceState.NotXML, tree.Status);
        }

        [Fact]
        public void Rules_ReportEachFailingNode_AndABrokenRuleFailsTheRun()
        {
            // The test attribute escapes "<" as "&lt;", so the rule asks each v node for a value
            // under 10: 5 passes, while 12 and 30 fail, giving two messages with positional
            // XPaths.
            XMLTreeInstance tree = Tree(P("validation.rule", "<rules><assert context='//v' test='. &lt; 10' severity='Warning' name='Small'>Too big</assert></rules>"));
            ValidateMessage[] messages = tree.SetContent(Bytes("<r><v>5</v><v>12</v><v>30</v></r>"));
            Assert.Equal(new[] { "/r[1]/v[2]", "/r[1]/v[3]" }, messages.Select(m => m.Data));
            // Severity 1 is what the Warning attribute turns into here, followed by the rule's
            // name and its text.
            Assert.All(messages, m => Assert.Equal("1 Small Too big", m.Severity + " " + m.Name + " " + m.Message));

            // The rule test "count(" cannot be compiled, so SetContent throws FlowRunTimeException
            // with the message "@2" instead of returning messages, even though the document has no
            // v node.
            XMLTreeInstance broken = Tree(P("validation.rule", "<rules><assert context='//v' test='count(' name='X'>x</assert></rules>"));
            FlowRunTimeException e = Assert.Throws<FlowRunTimeException>(() => broken.SetContent(Bytes("<r/>")));
            Assert.Equal("@2", e.Message);
        }

        [Fact]
        public void BspCsv_IsConvertedByRegex_AndAMissingMandatoryFieldWarns()
        {
            // The bank definition turns the CSV into XML through regular expressions; one record
            // lacks an amount, which yields the single warning of severity 1 naming "Amount - 61".
            MappingInstance mapping = Load("bank.fd.xml");
            XMLTreeInstance tree = new XMLTreeInstance(mapping.FlowInstance.formatDefinition.input[0], mapping);
            ValidateMessage message = Assert.Single(tree.SetContentFromFilePath(Sample("bank.csv"), false));
            Assert.Equal("1 \"Amount - 61\" not exist.", message.Severity + " " + message.Message);
            XmlDocument doc = Xml(tree.XmlContent);
            // Three REC elements result, and the one without AMT keeps the text "Gebühr", so the
            // non-ASCII character survives the conversion.
            Assert.Equal(3, doc.SelectNodes("/Statement/REC").Count);
            Assert.Equal("Gebühr", doc.SelectSingleNode("//REC[not(AMT)]/TEXT").InnerText);

            // Loading the same file again with true as the second argument returns no messages at
            // all.
            Assert.Empty(tree.SetContentFromFilePath(Sample("bank.csv"), true));
        }

        [Fact]
        public void HeavyData_PlaceholderFilesReachTheXbrlOutput()
        {
            // The report definition's input uses heavy data: SetContentWithPlaceHolder puts the
            // content in one file, named U1_Pre_0_0.xml, in ContentList.
            MappingInstance mapping = Load("report.fd.xml");
            XMLTreeInstance input = new XMLTreeInstance(mapping.FlowInstance.formatDefinition.input[0], mapping);
            XMLTreeInstance output = new XMLTreeInstance(mapping.FlowInstance.formatDefinition.output[0], mapping);
            Assert.True(input.UseHeavyData());
            Assert.Empty(input.SetContentWithPlaceHolder(Sample("report.xml")));
            Assert.Equal("U1_Pre_0_0.xml", Path.GetFileName(Assert.Single(input.ContentList)));

            input.ApplyInterimStep1();
            // CopyTo leaves the copy positioned at its end, so Position is set back to 0 before
            // the output reads it as its content.
            MemoryStream mapped = new MemoryStream();
            input.XmlContent.CopyTo(mapped);
            mapped.Position = 0;
            output.XmlContent = mapped;
            // PostProcessEx on the input is handed the output, and WellformXBRL then runs on the
            // output; after both, the root element is xbrl in the XBRL instance namespace.
            input.PostProcessEx(output, false);
            output.WellformXBRL(output, false);

            XmlDocument doc = Xml(output.XmlContent);
            Assert.Equal("{http://www.xbrl.org/2003/instance}xbrl", "{" + doc.DocumentElement.NamespaceURI + "}" + doc.DocumentElement.LocalName);
            // The three revenue values end up in the output in document order, and no Placeholder
            // element remains in it.
            Assert.Equal(new[] { "150.50", "8400100.50", "830050" },
                doc.SelectNodes("/*/*[local-name()='Revenue' or local-name()='RevenueByAccount']").Cast<XmlNode>().Select(n => n.InnerText));
            Assert.Null(doc.SelectSingleNode("//Placeholder"));
        }

        /// <summary>
        /// A Customer with text gives a Partner with the same text; an empty Customer element
        /// leaves no Partner node at all, so the lookup yields null.
        /// </summary>
        [Theory]
        [InlineData("<Customer>C1</Customer>", "C1")]
        [InlineData("<Customer/>", null)]
        public void OutputXml_IsPostProcessed_AndNilNodesRemoved(string customer, string partner)
        {
            MappingInstance mapping = Load("invoice.fd.xml");
            XMLTreeInstance output = new XMLTreeInstance(mapping.FlowInstance.formatDefinition.output[0], mapping);
            output.XmlContent = new MemoryStream(Bytes("<Invoice><Number>R1</Number><Date>2024-01-31</Date>" + customer
                + "<Line><Amount>2</Amount></Line><Line><Amount>3</Amount></Line></Invoice>"));
            // The output post-processes itself: Total becomes 5, the sum of the line amounts 2 and
            // 3, and no element named nl remains.
            output.PostProcessEx(output, false);

            XmlDocument doc = Xml(output.XmlContent);
            Assert.Equal("5", doc.SelectSingleNode("/Booking/Total").InnerText);
            Assert.Equal(partner, doc.SelectSingleNode("/Booking/Partner")?.InnerText);
            Assert.Null(doc.SelectSingleNode("//nl"));
        }

        [Fact]
        public void Crystal_RptIsReadAtConstruction_WrittenToATempFile_AndCleaned()
        {
            MappingInstance mapping = Load("report.fd.xml");
            XMLTreeInstance input = new XMLTreeInstance(mapping.FlowInstance.formatDefinition.input[0], mapping);
            XMLTreeInstance output = new XMLTreeInstance(mapping.FlowInstance.formatDefinition.output[0], mapping);
            // The rpt file is read when the tree is built and written to a temp path, and its
            // bytes must equal the sample 1_1_Report.rpt.
            string rptFile = input.GetRptTempFilePath();
            Assert.Equal(File.ReadAllBytes(Sample("1_1_Report.rpt")), File.ReadAllBytes(rptFile));

            // GetProperty reads from the definition: the input has AllowPreview "true" and name
            // "Report" but no filename, and the output's filename is "revenue.xbrl"; a tree built
            // by Tree returns null for AllowPreview even though it sets it.
            Assert.Equal("true Report", input.GetProperty("AllowPreview") + " " + input.GetProperty("name"));
            Assert.Null(input.GetProperty("filename"));
            Assert.Equal("revenue.xbrl", output.GetProperty("filename"));
            Assert.Null(Tree(P("AllowPreview", "true")).GetProperty("AllowPreview"));

            // Clean deletes the temporary rpt file written at construction.
            input.Clean();
            Assert.False(File.Exists(rptFile));
        }
    }
}
