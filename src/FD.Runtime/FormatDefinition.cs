/*
 * These types are the XmlSerializer model of a format definition file. The root carries a name, a
 * category and repeated input and output tree elements, each with typed attributes and named
 * properties. Everything lives in the one namespace declared on the root. FlowInstance.Load
 * deserializes into it, so field and enum member names are the file's element, attribute and value
 * names.
 */
namespace FD.Runtime
{
    using System.Xml.Serialization;

    /// <summary>
    /// Root of a format definition file
    /// </summary>
    [XmlRoot("formatDefinition", Namespace = formatDefinition.Namespace)]
    [XmlType(Namespace = formatDefinition.Namespace)]
    public class formatDefinition
    {
        /// <summary>
        /// A file whose root element is in another namespace is rejected by the serializer.
        /// </summary>
        public const string Namespace = "urn:SAPBusinessOne:schemas:formatdefinition";

        [XmlAttribute]
        public string name;

        [XmlAttribute]
        public FormatDefinitionCategory category;

        [XmlElement("input")]
        public inputType[] input;

        [XmlElement("output")]
        public outputType[] output;
    }

    public enum FormatDefinitionCategory
    {
        EFM,
        BSP
    }

    [XmlType(Namespace = formatDefinition.Namespace)]
    public class inputType
    {
        [XmlAttribute]
        public string id;

        [XmlAttribute]
        public inputTypeType type;

        [XmlElement("property")]
        public complexPropertyType[] property;
    }

    [XmlType(Namespace = formatDefinition.Namespace)]
    public class outputType
    {
        [XmlAttribute]
        public string id;

        [XmlAttribute]
        public outputTypeType type;

        [XmlElement("property")]
        public complexPropertyType[] property;
    }

    /// <summary>
    /// Attribute values are matched to these members case-sensitively, so "crystal" must stay lower
    /// case.
    /// </summary>
    public enum inputTypeType
    {
        XML,
        crystal,
        csv,
        txt,
        bnk
    }

    public enum outputTypeType
    {
        XML,
        csv,
        txt,
        XBRL,
        json
    }

    /// <summary>
    /// Named property of a tree; its value is the element's text (XML values are held as CDATA)
    /// </summary>
    [XmlType(Namespace = formatDefinition.Namespace)]
    public class complexPropertyType
    {
        [XmlAttribute]
        public string name;

        /// <summary>
        /// CDATA sections read as plain text here.
        /// </summary>
        [XmlText]
        public string InnerText;
    }
}
