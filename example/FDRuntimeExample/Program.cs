/*
 * Loads a format definition, fills its first input tree from a file, and prints the validation
 * messages and the tree's XML. When the definition has output trees, it copies that XML into the
 * first output tree and prints the post-processed result. Both trees share one MappingInstance
 * with id 1, which links them to the loaded flow. The program returns 1 when arguments are
 * missing, 2 on a FlowRunTimeException and 0 otherwise. Once the try block is entered, both trees
 * are cleaned even if an exception escapes.
 */
namespace FDRuntimeExample
{
    using System;
    using System.IO;

    using FD.Data.Translation.Data.CQ2Enum;
    using FD.Runtime;

    /// <summary>
    /// Runs the first input tree and the first output tree of a format definition on an input file:
    /// FDRuntimeExample &lt;format definition file&gt; &lt;input file&gt; [display language]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: FDRuntimeExample <format definition file> <input file> [display language]");
                return 1;
            }

            // The name is parsed ignoring case, so "german" selects German; an unknown name throws
            // before anything is loaded.
            Language language = args.Length > 2 ? (Language)Enum.Parse(typeof(Language), args[2], true) : Language.English;
            FlowInstance flow = FlowInstance.Load(args[0], language);
            MappingInstance mapping = new MappingInstance(1, flow);
            // Indexing [0] requires the format definition to contain at least one input element.
            XMLTreeInstance input = new XMLTreeInstance(flow.formatDefinition.input[0], mapping);
            // A definition without output elements leaves the output tree null, and the whole
            // output stage below is skipped.
            XMLTreeInstance output = flow.formatDefinition.output == null ? null : new XMLTreeInstance(flow.formatDefinition.output[0], mapping);
            try
            {
                Console.WriteLine("Format definition \"{0}\" ({1}), input tree #{2} \"{3}\" ({4})",
                    flow.formatDefinition.name, flow.formatDefinition.category, input.Id, input.Name, input.Type);
                // Only an RPT input tree has a report temp file, so its size and properties are
                // printed for that type alone.
                if (input.Type == TreeType.RPT)
                {
                    string rptFile = input.GetRptTempFilePath();
                    Console.WriteLine("RPT temp file: {0} ({1} bytes)", rptFile, new FileInfo(rptFile).Length);
                    foreach (string name in new[] { "AllowPreview", "IsMainReport", "MainReportName", "filename" })
                        Console.WriteLine("Property {0} = {1}", name, input.GetProperty(name) ?? "(none)");
                }

                // UseHeavyData picks the loading path. With placeholders, ContentList then names
                // the placeholder files printed below. Otherwise the file is read directly from
                // its path, and passing false keeps input validation on.
                bool heavyData = input.UseHeavyData();
                ValidateMessage[] messages = heavyData ? input.SetContentWithPlaceHolder(args[1]) : input.SetContentFromFilePath(args[1], false);
                Console.WriteLine("Messages: {0}", messages.Length);
                foreach (ValidateMessage m in messages)
                {
                    // Severity is held as an int and cast for printing; null name, detail or data
                    // parts are dropped, e.g. "[Error] AMT: missing at /Document[1]/REC[2]".
                    Console.WriteLine("  [{0}] {1}{2}{3}{4}", (ValidateMessageSeverity)m.Severity, m.Name == null ? "" : m.Name + ": ", m.Message,
                        m.Detail == null ? "" : " " + m.Detail, m.Data == null ? "" : " at " + m.Data);
                }
                Console.WriteLine("Status: {0}", input.Status);
                if (heavyData)
                    Console.WriteLine("Placeholder files: {0}", string.Join(", ", input.ContentList.ConvertAll(Path.GetFileName)));

                input.ApplyInterimStep1();
                Console.WriteLine("Input tree XML:");
                Console.WriteLine(new StreamReader(input.XmlContent).ReadToEnd());

                if (output != null)
                {
                    // The mapping itself is not part of the library: the input tree's XML stands for its result.
                    MemoryStream mapped = new MemoryStream();
                    input.XmlContent.CopyTo(mapped);
                    // The copy is rewound so that the output tree reads it from the first byte.
                    mapped.Position = 0;
                    output.XmlContent = mapped;

                    (heavyData ? input : output).PostProcessEx(output, false);
                    // Only XBRL output gets the extra WellformXBRL pass after post-processing.
                    if (output.Type == TreeType.XBRL)
                        output.WellformXBRL(output, false);

                    Console.WriteLine("Output tree #{0} \"{1}\" ({2}), file name {3}:", output.Id, output.Name, output.Type, output.GetProperty("filename"));
                    Console.WriteLine(new StreamReader(output.XmlContent).ReadToEnd());
                }
                return 0;
            }
            catch (FlowRunTimeException e)
            {
                // The message is a message code; the inner chain is printed as "Type: text --->
                // Type: text".
                Console.WriteLine("Run-time error {0}: {1}", e.Message, LoggerHelper.GetInnerExceptionMessage(e.InnerException));
                return 2;
            }
            finally
            {
                input.Clean();
                if (output != null)
                    output.Clean();
            }
        }
    }
}
