/*
 * Writes a GoBD data export. Four fixed table definitions each pair a SQL query with typed column
 * specs. One pass fills each query with the date range and date column, turns every row into a
 * semicolon-separated line and writes the CSV to the export folder. After the tables, it writes an
 * index.xml built from the same definitions. Each path lands in one shared GoBD_ReturnObject, as
 * created or not created, and that object goes to SendEndOfWork at the end. An error that GetData
 * reports during a query ends the run before the later files and the index.
 */
using SAP_Datev_AdddOn.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace SAP_Datev_AdddOn
{
    public partial class Export
    {
        /// <summary>
        /// A table of the GoBD export. Columns as "Name:Kind": A text, N0/N2 number with that many
        /// decimals, D date; the first Keys columns are the primary key.
        /// </summary>
        private class GoBDTable
        {
            /// <summary>
            /// File is both the CSV name in the export folder and the URL in the index. References
            /// names the table whose TransId the rows point to, and it is written as a ForeignKey.
            /// </summary>
            internal string File, Name, Description, Query, References;
            /// <summary>
            /// Counts columns from the front that become VariablePrimaryKey in the index; 2 on the
            /// lines table makes TransId and Line_ID the key.
            /// </summary>
            internal int Keys;
            /// <summary>
            /// When true, the table's index entry gets a Validity range holding the export dates.
            /// </summary>
            internal bool Dated;
            internal string[] Columns;
        }

        // {0}/{1} date range, {2} its date column (RefDate posting date, TaxDate document date)
        private static readonly GoBDTable[] GoBDTables = new[]
        {
            new GoBDTable() { File = "Buchungen.csv", Name = "Buchungen", Description = "Journalbuchungen", Keys = 1, Dated = true,
                Columns = new[] { "TransId:N0", "Number:N0", "TransType:A", "RefDate:D", "TaxDate:D", "DueDate:D", "Ref1:A", "Ref2:A", "Memo:A", "LocTotal:N2" },
                Query = @"SELECT T0.[TransId], T0.[Number], T0.[TransType], T0.[RefDate], T0.[TaxDate], T0.[DueDate], T0.[Ref1], T0.[Ref2], T0.[Memo], T0.[LocTotal]
FROM dbo.[OJDT] T0 WHERE T0.[{2}] BETWEEN '{0}' AND '{1}' ORDER BY T0.[TransId]" },
            new GoBDTable() { File = "Buchungszeilen.csv", Name = "Buchungszeilen", Description = "Zeilen der Journalbuchungen", Keys = 2, Dated = true, References = "Buchungen",
                Columns = new[] { "TransId:N0", "Line_ID:N0", "Account:A", "ShortName:A", "ContraAct:A", "Debit:N2", "Credit:N2", "VatGroup:A", "LineMemo:A", "ProfitCode:A", "Project:A" },
                Query = @"SELECT T1.[TransId], T1.[Line_ID], T1.[Account], T1.[ShortName], T1.[ContraAct], T1.[Debit], T1.[Credit], T1.[VatGroup], T1.[LineMemo], T1.[ProfitCode], T1.[Project]
FROM dbo.[JDT1] T1 INNER JOIN dbo.[OJDT] T0 ON T0.[TransId] = T1.[TransId] WHERE T0.[{2}] BETWEEN '{0}' AND '{1}' ORDER BY T1.[TransId], T1.[Line_ID]" },
            new GoBDTable() { File = "Sachkonten.csv", Name = "Sachkonten", Description = "Sachkonten", Keys = 1,
                Columns = new[] { "AcctCode:A", "AcctName:A", "ActType:A", "DatevAcct:A" },
                Query = @"SELECT T0.[AcctCode], T0.[AcctName], T0.[ActType], isnull(cast(T0.[DatevAcct] as nvarchar(max)), '') AS DatevAcct FROM dbo.[OACT] T0 ORDER BY T0.[AcctCode]" },
            new GoBDTable() { File = "Geschaeftspartner.csv", Name = "Geschaeftspartner", Description = "Geschäftspartner", Keys = 1,
                Columns = new[] { "CardCode:A", "CardName:A", "CardType:A", "Address:A", "ZipCode:A", "City:A", "Country:A", "LicTradNum:A", "DatevAcct:A" },
                Query = @"SELECT T0.[CardCode], T0.[CardName], T0.[CardType], T0.[Address], T0.[ZipCode], T0.[City], T0.[Country], T0.[LicTradNum],
  isnull(cast(T0.[DatevAcct] as nvarchar(max)), '') AS DatevAcct FROM dbo.[OCRD] T0 ORDER BY T0.[CardCode]" }
        };

        /// <summary>
        /// GoBD data export: the journal entries of the range with their lines, the G/L accounts
        /// and the business partners as CSV tables with a GDPdU index.xml in the export folder.
        /// withHeader: each table starts with a row of column names. UseThread: the work and the
        /// calls of the delegates run on a worker task.
        /// </summary>
        public void DoExportGoBD(bool withHeader, bool DoExecute, bool UseThread, DateTime dtFrom, DateTime dtTo, GoBD_EventHandler SendEndOfWork, GoBD_ErrorOccurred ErrorOccured)
        {
            // With DoExecute false nothing runs and neither delegate is called.
            if (!DoExecute)
            {
                return;
            }
            // As a delegate, the same steps run inline or on a worker task. The catch inside hands
            // exceptions to ErrorOccured, since nothing observes the started task.
            Action Work = () =>
            {
                try
                {
                    GoBD_ReturnObject Result = new GoBD_ReturnObject();
                    // Set by the ErrorOccurred handler below, captured by this closure and checked
                    // after each query.
                    bool bFailed = false;
                    SAPbobsCOM.Company COMP = _COMP;
                    GetData Data = new GetData(ref COMP, ref _Log, Settings);
                    Data.ErrorOccurred += (Type, Message) => { bFailed = true; ErrorOccured?.Invoke(Type, Message); };
                    // Fills the placeholders {0} to {2}. The dates use yyyyMMdd with the invariant
                    // culture, so the literal doesn't depend on the UI culture. The date column is
                    // TaxDate when the settings choose the document date, otherwise RefDate.
                    object[] Range = new object[] { dtFrom.ToString("yyyyMMdd", CultureInfo.InvariantCulture), dtTo.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                        Settings.ExportDatumstyp == ExportDateType.Belegdatum ? "TaxDate" : "RefDate" };

                    foreach (GoBDTable Table in GoBDTables)
                    {
                        SAPbobsCOM.Recordset rs = Data.LoadSQLData(Table.Query, Range);
                        // Returning here leaves the remaining tables and the index unwritten and
                        // skips SendEndOfWork; the handler has already passed the error on.
                        if (bFailed)
                        {
                            return;
                        }
                        StringBuilder sb = new StringBuilder();
                        if (withHeader)
                        {
                            // The header holds only the name part in quotes, e.g. "TransId:N0"
                            // gives "TransId".
                            sb.Append(string.Join(";", Table.Columns.Select(x => "\"" + x.Split(':')[0] + "\""))).Append("\r\n");
                        }
                        for (rs.MoveFirst(); !rs.EoF; rs.MoveNext())
                        {
                            // Field i is formatted with column spec i, so Columns must follow the
                            // order of the SELECT list. Rows end in CRLF, as the index's
                            // RecordDelimiter declares.
                            sb.Append(string.Join(";", Table.Columns.Select((x, i) => GoBDValue(rs.Fields.Item(i).Value, x.Split(':')[1])))).Append("\r\n");
                        }
                        // The recordset is released once all its rows are in the builder.
                        new Functions().ReleaseCOM(ref rs);
                        // The write goes in as a delegate, so a failing file is logged and
                        // recorded and the loop goes on with the next table.
                        WriteGoBDFile(Table.File, Result, x => File.WriteAllText(x, sb.ToString(), Ansi));
                    }

                    // Entitize keeps the carriage return of the RecordDelimiter element as a
                    // character reference, so a reader doesn't normalise it away. The index is
                    // UTF-8 without a byte order mark.
                    XmlWriterSettings XmlSettings = new XmlWriterSettings() { Indent = true, NewLineHandling = NewLineHandling.Entitize, Encoding = new UTF8Encoding(false) };
                    // The company query of GoBDIndex runs inside the write delegate, so its
                    // failure puts index.xml into FilesNotCreated instead of reaching the outer
                    // catch.
                    WriteGoBDFile("index.xml", Result, x => { using (XmlWriter Writer = XmlWriter.Create(x, XmlSettings)) { GoBDIndex(Data, withHeader, dtFrom, dtTo).Save(Writer); } });
                    // Also called when some files failed; the caller must check FilesNotCreated.
                    SendEndOfWork?.Invoke(Result);
                }
                catch (Exception ex)
                {
                    _Log.WriteError(ex, GetType().Name);
                    ErrorOccured?.Invoke(ErrorType.ProgramFail, ex.Message);
                }
            };

            // With UseThread the method returns at once, and both delegates are called on the
            // worker thread.
            if (UseThread)
            {
                Task.Factory.StartNew(Work, TaskCreationOptions.LongRunning);
            }
            else
            {
                Work();
            }
        }

        private void WriteGoBDFile(string FileName, GoBD_ReturnObject Result, Action<string> Write)
        {
            string strPath = Path.Combine(_ExportPath, FileName);
            try
            {
                // A path counts as created only when Write returns. An exception is logged and
                // recorded, not rethrown.
                Write(strPath);
                Result.FilesCreated.Add(strPath);
            }
            catch (Exception ex)
            {
                _Log.WriteError(ex, GetType().Name);
                Result.FilesNotCreated.Add(strPath);
            }
        }

        /// <summary>
        /// A value as the index describes it: text in quotes, numbers with decimal comma, dates
        /// DD.MM.YYYY (the DI API's empty date 1899-12-30 stays empty).
        /// </summary>
        private static string GoBDValue(object Value, string Kind)
        {
            // Kind is the part after the colon. Any kind other than A and D is formatted as a
            // number: N0 with no decimals, anything else with two.
            switch (Kind)
            {
                case "A":
                    // Inner quotes are doubled, e.g. a"b becomes "a""b".
                    return "\"" + Convert.ToString(Value).Replace("\"", "\"\"") + "\"";
                case "D":
                    DateTime Date = Convert.ToDateTime(Value);
                    // 1899-12-30 gives an empty field; any other date keeps only its day, e.g. the
                    // 5th of March of a year gives 05.03.yyyy.
                    return Date == new DateTime(1899, 12, 30) ? string.Empty : Date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
                default:
                    // The number is formatted invariantly and the point is then swapped, e.g.
                    // 1234.5 with N2 gives 1234,50 and with N0 gives 1235. No grouping separator
                    // is written.
                    return Convert.ToDecimal(Value).ToString(Kind == "N0" ? "0" : "0.00", CultureInfo.InvariantCulture).Replace('.', ',');
            }
        }

        /// <summary>
        /// index.xml after the GDPdU description standard (gdpdu-01-08-2002.dtd).
        /// </summary>
        private XDocument GoBDIndex(GetData Data, bool withHeader, DateTime dtFrom, DateTime dtTo)
        {
            // Only the current row is read for the data supplier's name and location.
            SAPbobsCOM.Recordset rs = Data.LoadSQLData("SELECT T0.[CompnyName], T0.[CompnyAddr] FROM dbo.[OADM] T0");
            object Name = rs.Fields.Item("CompnyName").Value, Location = rs.Fields.Item("CompnyAddr").Value;
            new Functions().ReleaseCOM(ref rs);
            Func<DateTime, string> Date = x => x.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            // Tables and columns are generated from GoBDTables, so the index matches the CSVs in
            // order and types. Null children such as a missing Validity, Range or ForeignKey are
            // left out by XElement. With a header row, Range From 2 tells the reader that the data
            // starts on the second line. N2 columns carry Accuracy 2, other numeric columns none.
            return new XDocument(
                new XDocumentType("DataSet", null, "gdpdu-01-08-2002.dtd", null),
                new XElement("DataSet",
                    new XElement("Version", "1.0"),
                    new XElement("DataSupplier",
                        new XElement("Name", Name),
                        new XElement("Location", Location),
                        new XElement("Comment", $"GoBD-Datenexport {Date(dtFrom)} - {Date(dtTo)}")),
                    new XElement("Media",
                        new XElement("Name", "GoBD-Datenexport"),
                        GoBDTables.Select(Table => new XElement("Table",
                            new XElement("URL", Table.File),
                            new XElement("Name", Table.Name),
                            new XElement("Description", Table.Description),
                            Table.Dated ? new XElement("Validity", new XElement("Range", new XElement("From", Date(dtFrom)), new XElement("To", Date(dtTo))), new XElement("Format", "DD.MM.YYYY")) : null,
                            new XElement("DecimalSymbol", ","),
                            new XElement("DigitGroupingSymbol", "."),
                            withHeader ? new XElement("Range", new XElement("From", 2)) : null,
                            new XElement("VariableLength",
                                new XElement("ColumnDelimiter", ";"),
                                new XElement("RecordDelimiter", "\r\n"),
                                new XElement("TextEncapsulator", "\""),
                                Table.Columns.Select((x, i) => new XElement(i < Table.Keys ? "VariablePrimaryKey" : "VariableColumn",
                                    new XElement("Name", x.Split(':')[0]),
                                    x.EndsWith(":A") ? new XElement("AlphaNumeric")
                                    : x.EndsWith(":D") ? new XElement("Date", new XElement("Format", "DD.MM.YYYY"))
                                    : new XElement("Numeric", x.EndsWith(":N2") ? new XElement("Accuracy", 2) : null))),
                                Table.References == null ? null : new XElement("ForeignKey", new XElement("Name", "TransId"), new XElement("References", Table.References))))))));
        }
    }
}
