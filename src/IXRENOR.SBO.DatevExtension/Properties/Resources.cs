using System.IO;

namespace IXRENOR.SBO.DatevExtension.Properties
{
    /// <summary>
    /// The plug-in's embedded resources: its data definition and the XML of its two forms.
    /// </summary>
    internal static class Resources
    {
        internal static string DataDefinition => Read("DataDefinition.xml");

        internal static string SAPDATEV => Read("SAPDATEV.xml");

        internal static string SAPDATGOBD => Read("SAPDATGOBD.xml");

        private static string Read(string name)
        {
            using (var reader = new StreamReader(typeof(Resources).Assembly.GetManifestResourceStream("IXRENOR.SBO.DatevExtension.Resources." + name)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
