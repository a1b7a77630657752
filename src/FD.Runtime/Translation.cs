/*
 * This is an in-memory store of a format definition's translations. Load scans every element named
 * translation at any depth and in any namespace. It files one TranslationItem per key, holding the
 * base text and one value per Language. A repeated key or language overwrites the earlier entry.
 */
namespace FD.Data.Translation.Data
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;

    using FD.Data.Translation.Data.CQ2Enum;

    /// <summary>
    /// Translations of a format definition: its "translation" elements
    /// (key, base = base-language text, "value" children per language)
    /// </summary>
    public class TranslationController
    {
        public TranslationController()
        {
            Data = new TranslationData();
        }

        public TranslationData Data { get; private set; }

        public void Load(string file)
        {
            // Elements are matched by local name only, so namespace prefixes in the file make no
            // difference.
            foreach (XElement e in XDocument.Load(file).Descendants().Where(x => x.Name.LocalName == "translation"))
            {
                TranslationItem item = new TranslationItem { BaseLanguageValue = (string)e.Attribute("base") };
                foreach (XElement v in e.Elements().Where(x => x.Name.LocalName == "value"))
                    item.Values[(Language)Enum.Parse(typeof(Language), (string)v.Attribute("language"), true)] = v.Value;
                // A missing key attribute gives a null key, which the dictionary rejects with an
                // exception.
                Data.Items[(string)e.Attribute("key")] = item;
            }
        }
    }

    public class TranslationData
    {
        public TranslationData()
        {
            Items = new Dictionary<string, TranslationItem>();
        }

        public Dictionary<string, TranslationItem> Items { get; private set; }
    }

    public class TranslationItem
    {
        public TranslationItem()
        {
            Values = new Dictionary<Language, string>();
        }

        public string BaseLanguageValue { get; set; }

        public Dictionary<Language, string> Values { get; private set; }
    }
}

namespace FD.Data.Translation.Data.CQ2Enum
{
    public enum Language
    {
        English,
        German,
        French,
        Spanish,
        Italian
    }
}
