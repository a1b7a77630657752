namespace FD.Runtime.LegacyBFP
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Xml;

    /// <summary>
    /// Turns a flat file (CSV, TXT, bank file) into XML by regular expressions:
    /// &lt;RegexRules root="Document"&gt;&lt;Record name="REC" regex="^(?'DATE'\d{8});(?'AMT'[^;]*)$"/&gt;...&lt;/RegexRules&gt;.
    /// Each line gives one element named by the first record rule whose expression matches it, with one
    /// child per named group that matched a non-empty value; lines that match no rule are left out.
    /// </summary>
    public class RegexConvertor
    {
        public XmlDocument Parse(string text, XmlDocument rules, string formatName, int treeId, int mappingId)
        {
            List<KeyValuePair<string, Regex>> records = rules.DocumentElement.SelectNodes("Record").Cast<XmlElement>()
                .Select(r => new KeyValuePair<string, Regex>(r.GetAttribute("name"), new Regex(r.GetAttribute("regex"))))
                .ToList();

            XmlDocument doc = new XmlDocument();
            string rootName = rules.DocumentElement.GetAttribute("root");
            XmlElement root = doc.CreateElement(rootName.Length > 0 ? rootName : "Document");
            root.SetAttribute("format", formatName);
            root.SetAttribute("tree", treeId.ToString(CultureInfo.InvariantCulture));
            root.SetAttribute("mapping", mappingId.ToString(CultureInfo.InvariantCulture));
            doc.AppendChild(root);

            foreach (string line in Regex.Split(text, "\r\n|\n|\r"))
            {
                foreach (KeyValuePair<string, Regex> record in records)
                {
                    Match match = record.Value.Match(line);
                    if (!match.Success)
                        continue;

                    XmlElement element = doc.CreateElement(record.Key);
                    foreach (string name in record.Value.GetGroupNames().Where(n => !char.IsDigit(n[0])))
                    {
                        Group group = match.Groups[name];
                        if (group.Success && group.Value.Length > 0)
                            element.AppendChild(doc.CreateElement(name)).InnerText = group.Value;
                    }
                    root.AppendChild(element);
                    break;
                }
            }
            return doc;
        }
    }
}
