using System;
using System.Globalization;
using System.Linq;
using SAP_Datev_AdddOn.Configuration.Types;

namespace SAP_Datev_AdddOn
{
    /// <summary>
    /// One record of a DATEV file. ThisLine[0] stays empty, the columns start with 1.
    /// </summary>
    internal class DatevLine
    {
        internal LogWriter _Log;
        internal Configuration.B1Values _VarGUI;
        internal SingleType _SConf;
        internal string[] ThisLine;

        internal DatevLine(ref LogWriter Log, SingleType SConf, Configuration.B1Values VarGUI)
        {
            _Log = Log;
            _SConf = SConf;
            _VarGUI = VarGUI;
            ThisLine = Enumerable.Repeat(string.Empty, SConf.Columns.Count).ToArray();
        }

        /// <summary>
        /// Text columns are quoted and cut to the column's length (quotes inside become
        /// apostrophes, line breaks blanks); an empty value leaves the column empty.
        /// </summary>
        internal void SetValue(string Value, int Column)
        {
            string strValue = (Value ?? string.Empty).Replace('"', '\'').Replace('\r', ' ').Replace('\n', ' ').Trim();
            SingleType.Column column = _SConf.Columns[Column];
            if (column.IsText && strValue.Length > 0)
            {
                strValue = "\"" + new Functions().CutString(strValue, column.Length).TrimEnd() + "\"";
            }
            ThisLine[Column] = strValue;
        }

        /// <summary>
        /// Betrag mit Dezimalkomma und zwei Nachkommastellen, z. B. 1190,00.
        /// </summary>
        internal void SetValue(decimal Value, int Column)
        {
            SetValue(Value.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ','), Column);
        }

        internal void SetValue(long Value, int Column)
        {
            SetValue(Value.ToString(CultureInfo.InvariantCulture), Column);
        }

        /// <summary>
        /// Belegdatum als TTMM.
        /// </summary>
        internal void SetValue(DateTime Value, int Column)
        {
            SetValue(Value.ToString("ddMM", CultureInfo.InvariantCulture), Column);
        }

        internal string Line
        {
            get { return String.Join(";", ThisLine, 1, ThisLine.Length - 1); }
        }
    }
}

namespace DatevHeadersV6.DatevTypes
{
    /// <summary>
    /// Column numbers of the Buchungsstapel.
    /// </summary>
    internal enum Column2
    {
        BU_SchlussselDesKontoInhabers = 9,
        Sachverhalt_EU_ImWarenverkehr = 43,
        EU_Funktion_Steuersatz = 44
    }
}

namespace DatevHeadersV6.DatevExceptions
{
    /// <summary>
    /// A message about a journal entry: Message names the matter, InnerException gives the detail.
    /// </summary>
    public class DatevMainException : Exception
    {
        public DatevMainException(string Message, Exception Inner) : base(Message, Inner)
        {
        }
    }

    public class DatevReceiptNumbersException : Exception
    {
        public DatevReceiptNumbersException(string Message) : base(Message)
        {
        }
    }
}
