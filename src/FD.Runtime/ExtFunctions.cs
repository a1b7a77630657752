namespace FD.Runtime.Formula
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Extension object of the pre- and post-processing XSL (the "ext" functions of the format definitions)
    /// </summary>
    public class ExtFunctions
    {
        /// <summary>
        /// Re-formats a date, e.g. FormatDate('20240131', 'yyyyMMdd', 'dd.MM.yyyy')
        /// </summary>
        public string FormatDate(string value, string inputFormat, string outputFormat)
        {
            return DateTime.ParseExact(value.Trim(), inputFormat, CultureInfo.InvariantCulture).ToString(outputFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Formats a number with a .NET format in a culture, e.g. FormatNumber(1234.5, 'N2', 'de-DE')
        /// </summary>
        public string FormatNumber(double value, string format, string culture)
        {
            return value.ToString(format, CultureInfo.GetCultureInfo(culture));
        }

        /// <summary>
        /// Parses a number written in a culture, e.g. ParseNumber('1.234,50', 'de-DE') = 1234.5
        /// </summary>
        public double ParseNumber(string value, string culture)
        {
            return double.Parse(value.Trim(), NumberStyles.Number, CultureInfo.GetCultureInfo(culture));
        }

        public string Replace(string value, string oldValue, string newValue)
        {
            return value.Replace(oldValue, newValue);
        }
    }
}
