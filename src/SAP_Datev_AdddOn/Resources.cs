using System.IO;

namespace SAP_Datev_AdddOn.Properties
{
    /// <summary>
    /// The SQL queries of the engine, embedded from src/Resources (SQL_: SQL Server, HANA_: HANA).
    /// Placeholders {0}, {1}, ... are filled by GetData.LoadSQLData.
    /// </summary>
    internal static class Resources
    {
        private static string Read(string Name)
        {
            using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("SAP_Datev_AdddOn.Properties." + Name + ".sql"))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>Tax codes with DATEV key, Sachverhalt L+L and rate, newest first.</summary>
        internal static string SQL_TaxCodes { get { return Read(nameof(SQL_TaxCodes)); } }
        internal static string HANA_TaxCodes { get { return Read(nameof(HANA_TaxCodes)); } }
        /// <summary>Tax lines of journal entries: {0} TransIds.</summary>
        internal static string SQL_BS_EntryLinesTAX1 { get { return Read(nameof(SQL_BS_EntryLinesTAX1)); } }
        internal static string HANA_BS_EntryLinesTAX1 { get { return Read(nameof(HANA_BS_EntryLinesTAX1)); } }
        /// <summary>Journal lines: {0} dimension column, {1} TransIds, {2} date column.</summary>
        internal static string SQL_BS_EntryLines { get { return Read(nameof(SQL_BS_EntryLines)); } }
        internal static string HANA_BS_EntryLines { get { return Read(nameof(HANA_BS_EntryLines)); } }
        /// <summary>Numbers of the documents a payment settles: {0} RCT or VPM, {1} payment DocEntry.</summary>
        internal static string SQL_BS_Entries_DocEntries_ZL_BL { get { return Read(nameof(SQL_BS_Entries_DocEntries_ZL_BL)); } }
    }
}
