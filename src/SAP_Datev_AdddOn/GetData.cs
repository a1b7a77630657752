/*
 * Reads journal lines and their tax lines from SAP Business One for a set of transaction IDs, and
 * attaches them to the Journal headers the caller passes in. Each query is taken from the
 * resources in a HANA or SQL Server version, chosen by the company's server type, and filled in
 * with string.Format. The constructor stores the company, log and GUI settings, loads the tax
 * codes into _Taxes and picks the dimension column. GetJournalLines depends on both being set
 * first. Every method catches its own exceptions and passes them to ProgramError, which raises
 * ErrorOccurred and logs them, so callers can get partial results or a null recordset rather than
 * an exception.
 */
using SAP_Datev_AdddOn.Configuration;
using SAPbobsCOM;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SAP_Datev_AdddOn
{
    internal class GetData
    {
        // SYSTEM FUNCTIONS

        #region INITIALIZE

        public GetData(ref SAPbobsCOM.Company COMP, ref LogWriter Log, B1Values _GUI_Values)
        {
            try
            {
                _Log = Log;
                _COMP = COMP;
                _GUI = _GUI_Values;
                // If this conversion throws, control jumps to the catch, so the tax list is not
                // loaded and ExDimension stays empty.
                _Sachkontennummernlaenge = Convert.ToInt32(_GUI.Sachkontennummernlaenge);

                if (_Log != null)
                {
                    _Log.Write("Start", this.GetType().Name);
                }

                // Must run before GetJournalLines, whose tax-code lookups read _Taxes.
                FillTaxList();

                // export Dimension PLEASE NOTE, Datev supports only 1fold Dimension export
                switch (_GUI.ExportDimension)
                {
                    // ExDimension is a column name that fills placeholder {0} of the line query;
                    // if no case matches, it stays an empty string.
                    case Dimensions.Dimension1:
                        ExDimension = "ProfitCode";
                        break;
                    case Dimensions.Dimension2:
                        ExDimension = "OcrCode2";
                        break;
                    case Dimensions.Dimension3:
                        ExDimension = "OcrCode3";
                        break;
                    case Dimensions.Dimension4:
                        ExDimension = "OcrCode4";
                        break;
                    case Dimensions.Dimension5:
                        ExDimension = "OcrCode5";
                        break;
                }
            }
            catch (Exception ex)
            {
                ProgramError(ex);
            }
        }

        #endregion

        #region FIELD - PROPERTIES

        private LogWriter _Log = null;
        private SAPbobsCOM.Company _COMP = null;
        /// <summary>
        /// Transaction types treated as bank entries: their tax lines are matched by account, and
        /// their origin document numbers are read ("24" with "RCT", "46" with "VPM").
        /// </summary>
        private List<string> TransTypes_Bank = new List<string>() { "24", "46" };

        /// <summary>
        /// Raised by ProgramError with ErrorType.ProgramFail and the text "class - method, Msg:
        /// exception".
        /// </summary>
        internal event Action<ErrorType, string> ErrorOccurred;
        private string ExDimension = string.Empty;

        // Sachkontonummerlänge
        private int _Sachkontennummernlaenge = 0;
        private B1Values _GUI = null;

        #endregion

        // DATA FUNCTIONS

        #region READ TAXDATA

        private List<TaxCode> _Taxes = null;

        /// <summary>
        /// Each row of the tax-code query becomes one TaxCode, kept in the row order the query
        /// returns. That order matters later, because lookups take the first matching code.
        /// </summary>
        private void FillTaxList()
        {
            try
            {
                // The list is created before the query runs, so if the query fails, later lookups
                // see an empty list rather than null.
                _Taxes = new List<TaxCode>();

                string TaxQuery = string.Empty;
                if (_COMP.DbServerType == BoDataServerTypes.dst_HANADB)
                {
                    TaxQuery = Properties.Resources.HANA_TaxCodes;
                }
                else
                {
                    TaxQuery = Properties.Resources.SQL_TaxCodes;
                }

                SAPbobsCOM.Recordset rs = LoadSQLData(TaxQuery);

                // RecordCount is checked before MoveFirst, so an empty result leaves the list
                // empty.
                if (rs.RecordCount > 0)
                {
                    rs.MoveFirst();
                    while (!rs.EoF)
                    {
                        _Taxes.Add(new TaxCode(rs.Fields));
                        rs.MoveNext();
                    }
                }

                new Functions().ReleaseCOM(ref rs);
            }
            catch (Exception ex)
            {
                ProgramError(ex);
            }
        }

        #endregion

        #region GET DATA

        /// <summary>
        /// Param1 values fill the {n} placeholders of Query; for example, "... IN ({0})" with {
        /// "5,7" } becomes "... IN (5,7)". The query is logged before it runs. Null is returned
        /// when the query is empty or whitespace, and when anything throws.
        /// </summary>
        public SAPbobsCOM.Recordset LoadSQLData(string Query, object[] Param1 = null)
        {
            SAPbobsCOM.Recordset rs = null;
            try
            {
                if (Param1 != null)
                {
                    Query = string.Format(Query, Param1);
                }
                if (!string.IsNullOrWhiteSpace(Query))
                {
                    _Log.WriteQuery(Query, "LoadSQLData");
                    rs = new Functions().GetRecordset(ref _COMP, Query);
                }
            }
            catch (Exception ex)
            {
                ProgramError(ex);
            }
            return rs;
        }

        #endregion

        #region GET JOURNALENTRYS FROM TRANSID

        /// <summary>
        /// Runs three steps in order. First it reads all tax lines for TransIDs, then all journal
        /// lines. Then, for each header, it assigns the lines with the same TransId, attaches tax
        /// lines and tax codes to them, adjusts interim lines, collects bank document numbers, and
        /// finally stores and re-sorts the lines on the header.
        /// </summary>
        public void GetJournalLines(List<Journal> HeaderList, string TransIDs)
        {
            try
            {
                #region GET JOURNALLINES TAX 1st TIME

                // zusätzlich Lines1 lesen, da Sap wird userdefined Tax gesetzt, braucht nicht immer die richtigen TAX-Codes
                List<JournalLineTax> TaxLines = new List<JournalLineTax>();

                // if SQL and at least 1 default tax, search to non default taxes first in SQL-Statement.
                string TaxLinesQuery = string.Empty;

                if (_COMP.DbServerType == BoDataServerTypes.dst_HANADB)
                {
                    TaxLinesQuery = Properties.Resources.HANA_BS_EntryLinesTAX1;
                }
                else
                {
                    TaxLinesQuery = Properties.Resources.SQL_BS_EntryLinesTAX1;
                }

                // TransIDs fills placeholder {0} of the tax-line query.
                SAPbobsCOM.Recordset rs_Tax = LoadSQLData(TaxLinesQuery, new object[] { TransIDs });

                if (rs_Tax.RecordCount > 0)
                {
                    rs_Tax.MoveFirst();
                    while (!rs_Tax.EoF)
                    {
                        TaxLines.Add(new JournalLineTax(rs_Tax.Fields));
                        rs_Tax.MoveNext();
                    }
                }
                new Functions().ReleaseCOM(ref rs_Tax);

                #endregion

                #region FIND JOURNALLINES

                List<JournalLine> JEntryLines = new List<JournalLine>();

                string EntriesQuery = string.Empty;
                // TaxDate is the default date column; the Buchungsdatum export type switches it to
                // RefDate. The chosen column fills placeholder {2}.
                string strDateField = "TaxDate";

                if (_GUI.ExportDatumstyp == ExportDateType.Buchungsdatum)
                {
                    strDateField = "RefDate";
                }

                if (_COMP.DbServerType == BoDataServerTypes.dst_HANADB)
                {
                    EntriesQuery = Properties.Resources.HANA_BS_EntryLines;
                }
                else
                {
                    EntriesQuery = Properties.Resources.SQL_BS_EntryLines;
                }
                
                SAPbobsCOM.Recordset rs = LoadSQLData(EntriesQuery, new object[] { ExDimension, TransIDs, strDateField });

                if (rs.RecordCount > 0)
                {
                    rs.MoveFirst();
                    while (!rs.EoF)
                    {
                        // Each line is built with the configured account number length.
                        JEntryLines.Add(new JournalLine(rs.Fields, _Sachkontennummernlaenge));
                        rs.MoveNext();
                    }
                }
                new Functions().ReleaseCOM(ref rs);
                #endregion

                #region MATCH TAX TO LINES

                // Pro HeaderList-Eintrag
                foreach (var Header in HeaderList)
                {
                    #region FIND TAXLINES TO JOURNAL

                    // gleiche TransId aus List mit Taxlines raussuchen vorher
                    List<JournalLineTax> HeaderTaxLines = new List<JournalLineTax>();

                    // Each header works on its own copy of the tax lines, so removing matched tax
                    // lines below does not affect other headers.
                    HeaderTaxLines.AddRange(TaxLines.Where(x => x.TransId == Header.TransId));

                    // alles mit richtigen TransId 
                    List<JournalLine> TempLines = new List<JournalLine>(JEntryLines.Where(x => x.TransId == Header.TransId));

                    foreach (JournalLineTax TLine in HeaderTaxLines)
                    {
                        // Collects the journal lines that come from the same source line and array
                        // type as this tax line, leaving out VAT lines and interim type 1 lines.
                        List<JournalLine> SameSrcLdLine = TempLines.Where(x => x.DocLine == TLine.SrcLineNum && x.DocArr == TLine.SrcArrType && !x.VatLine && x.InterimType != 1).ToList();

                        if (SameSrcLdLine.Count() > 1)
                        {
                            // The sum is taken on the tax line's side only. For example, a 'C' tax
                            // line with BaseSum 100 and two matching credit lines of 60 and 40
                            // flags both lines; with BaseSum 90, neither is flagged.
                            if ((TLine.CrditDebit == 'C' && SameSrcLdLine.Where(x => x.DebCred == 'C').Sum(y => y.Credit) == TLine.BaseSum) ||
                                (TLine.CrditDebit == 'D' && SameSrcLdLine.Where(x => x.DebCred == 'D').Sum(y => y.Debit) == TLine.BaseSum))
                            {
                                // goto 9999 to be sure and dif amount on vatline
                                foreach (var temp in SameSrcLdLine)
                                {
                                    temp.GoTo9999 = true;
                                }
                            }
                        }
                    }
                    #endregion FIND TAXLINES TO JOURNAL

                    #region SORT/SET TAIX 1st TIME
                    // pro JEntries-Line + TAX-Code
                    for (int i = 0; i < TempLines.Count; i++)
                    {
                        // beim bank Testwer er schon zu weit
                        if (TransTypes_Bank.Contains(Header.TransType))
                        {
                            // For bank transactions, tax lines are attached by account. Except
                            // then removes them from HeaderTaxLines, so each tax line goes only to
                            // the first line that claims it.
                            TempLines[i].TAX1 = HeaderTaxLines.Where(x => x.TransAcct == TempLines[i].Account).ToList();
                            HeaderTaxLines = HeaderTaxLines.Except(TempLines[i].TAX1).ToList<JournalLineTax>();

                            // Taxdaten setzen zu Lines
                            foreach (JournalLineTax jlt in TempLines[i].TAX1)
                            {
                                // Takes the first tax code with the same SAP sign whose EffecDate
                                // is on or before the line's TaxDate. When no code matches,
                                // TaxData is null.
                                jlt.TaxData = _Taxes.FirstOrDefault(x => x.TaxSignSAP == jlt.TaxCodeSAP && x.EffecDate <= TempLines[i].TaxDate );
                            }
                        }
                        // immer wenn TAX Code gesetzt wurde - immer ?!
                        if (TempLines[i].DocLine != null)
                        {
                            // immer wenn noch nicht gesetzt wurde - kann man machen, wird nach Interim setzen ohnehin nicht mehr gebraucht. Interim eventuell auch null?
                            if (TempLines[i].SourceLine == null)
                            {
                                // This reassigns TAX1, so for a bank line that also has a DocLine
                                // and no SourceLine, the account match above is replaced by a
                                // source-line match. That match is drawn from the tax lines still
                                // left after earlier lines took theirs.
                                TempLines[i].TAX1 = HeaderTaxLines.Where(x => x.SrcLineNum == TempLines[i].DocLine && x.SrcArrType == TempLines[i].DocArr).ToList();
                                HeaderTaxLines = HeaderTaxLines.Except(TempLines[i].TAX1).ToList<JournalLineTax>();

                                // Taxdaten setzen zu Lines
                                foreach (JournalLineTax jlt in TempLines[i].TAX1)
                                {
                                    jlt.TaxData = _Taxes.FirstOrDefault(x => x.TaxSignSAP == jlt.TaxCodeSAP && x.EffecDate <= TempLines[i].TaxDate);
                                }
                            }
                        }
                        #endregion SORT/SET TAIX 1st TIME

                        #region FIX-LINE
                        // fix to calc tax correctly if empty and net amounts given and line type is 1 = interim
                        // and next line is normal, so it must be one change
                        // see lines 7-9 SAP Aggressive Interim Accounting Training Manual, San José, Costa Rica, October 2010 - 2.5.2 Purchase Cycle with Interim Accounts
                        try
                        {
                            // Applies only to an interim type 1 line that has tax lines and is
                            // followed by a type 0 line; the count check comes before the i + 1
                            // index. Any exception in this block is swallowed, and the loop moves
                            // on to the next line.
                            if (TempLines[i].InterimType == 1 && TempLines[i].TAX1 != null && TempLines[i].TAX1.Count() > 0  && TempLines.Count > i + 1 && TempLines[i + 1].InterimType == 0)
                            {
                                // For example, a credit interim line of 119 with tax BaseSum 100
                                // gets Credit 100. The next line then keeps its own account as
                                // NewAccount, takes the interim account as NewContraAccount, and
                                // is flagged with SetNewAccount.
                                if (TempLines[i].Amount != TempLines[i].TAX1.Sum(x => x.BaseSum))
                                {
                                    if (TempLines[i].DebCred == 'C')
                                    {
                                        // The amount is set to the summed BaseSum of all its
                                        // tax lines.
                                        TempLines[i].Credit = TempLines[i].TAX1.Sum(x => x.BaseSum);
                                    }
                                    else
                                    {
                                        TempLines[i].Debit = TempLines[i].TAX1.Sum(x => x.BaseSum);
                                    }
                                    TempLines[i + 1].NewAccount = TempLines[i + 1].Account;
                                    TempLines[i + 1].NewContraAccount = TempLines[i].Account;
                                    TempLines[i + 1].SetNewAccount = true;
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                        #endregion FIX-LINE
                    }
                    #region BANKLINES

                    // if not found, check other DocEntries-Sources
                    if (TransTypes_Bank.Contains(Header.TransType))
                    {
                        EntriesQuery = Properties.Resources.SQL_BS_Entries_DocEntries_ZL_BL;
                        // This recordset is released when the result of LoadSQLData replaces it.
                        SAPbobsCOM.Recordset rsDocuments = (SAPbobsCOM.Recordset)_COMP.GetBusinessObject(BoObjectTypes.BoRecordset);

                        switch (Header.TransType)
                        {
                            case "24":
                                new Functions().ReleaseCOM(ref rsDocuments);
                                // "RCT" or "VPM" fills {0} and the header's CreatedBy fills {1}.
                                rsDocuments = LoadSQLData(EntriesQuery, new object[] { "RCT", Header.CreatedBy });
                                break;
                            case "46":
                                new Functions().ReleaseCOM(ref rsDocuments);
                                rsDocuments = LoadSQLData(EntriesQuery, new object[] { "VPM", Header.CreatedBy });
                                break;
                        }

                        if (rsDocuments.RecordCount > 0)
                        {
                            rsDocuments.MoveFirst();
                            while (!rsDocuments.EoF)
                            {
                                // Every returned origin number is appended as text, duplicates
                                // included, to what DocEntries already holds.
                                Header.DocEntries.Add(Convert.ToString(rsDocuments.Fields.Item("OriginDocNum").Value));
                                rsDocuments.MoveNext();
                            }
                        }
                        new Functions().ReleaseCOM(ref rsDocuments);
                    }

                    #endregion

                    // A new list holding the same JournalLine objects; ResortJournalEntrys then
                    // reorders it on the header.
                    Header.Lines = new List<JournalLine>(TempLines);
                    Header.ResortJournalEntrys();
                }
                #endregion

            }
            catch (Exception ex)
            {
                ProgramError(ex);
            }
        }

        #endregion GET JOURNALENTRYS FROM TRANSID

        #region EVENTHANDLER

        /// <summary>
        /// Called from a catch block. Frame 2 here skips GetCurrentFunctionName and ProgramError
        /// and names the method that caught the exception. WriteError gets frame 3 because it adds
        /// one more frame of its own.
        /// </summary>
        private void ProgramError(Exception ex)
        {
            if (ErrorOccurred != null)
            {
                string strFunctionName = new Functions().GetCurrentFunctionName(2);
                ErrorOccurred(ErrorType.ProgramFail, string.Format("{0} - {1}, Msg: {2}", this.GetType().Name, strFunctionName, ex.ToString()));
            }

            if (_Log != null)
            {
                _Log.WriteError(ex, this.GetType().Name, 3);
            }
        }

        #endregion
    }
}
