using System;
using System.Collections.Generic;
using System.Linq;
using DatevHeadersV6.DatevTypes;
using DatevHeadersV6.DatevExceptions;

namespace SAP_Datev_AdddOn
{
    internal class DatevLineBuchungsstapel : DatevLine
    {
        /// <summary>
        /// Soll oder Haben, anhand der Rechnung S oder H. Datev-Konventionen füllen! Werte "S" oder "H".
        /// </summary>
        internal char _DebCred;

        internal decimal _AmountCreditor = 0, _AmountDebitor = 0, _VatCreditor = 0, _VatDebitor = 0;

        private decimal _LineAmount = 0;

        /// <summary>
        /// Positive Buchungszeilenbeträge, auch für Gutschriften. Austrianized!
        /// </summary>
        internal decimal _AmountCreditor_WhtOutModification { get; private set; }

        /// <summary>
        /// Positive Buchungszeilenbeträge, auch für Gutschriften. Austrianized!
        /// </summary>
        internal decimal _AmountDebitor_WhtOutModification { get; private set; }

        /// <summary>
        /// _AmountDebitor and _AmountCreditor WhtOutModification complete amount, we need to compare it with the _AmountDebitor and _AmountCreditor. If not equal we add the difference to the specific account! _AmountComplete_WthOutModification = (_AmountDebitor_WhtOutModification - _AmountCreditor_WhtOutModification)
        /// </summary>
        internal decimal _AmountComplete_WthOutModification { get; private set; }

        internal int _StartLine_ID;

        internal DatevLineBuchungsstapel(ref LogWriter Log, Configuration.Types.SingleType SConf, Configuration.B1Values VarGUI, JournalLine JLine, Journal JEntry) : base (ref Log, SConf, VarGUI)
        {
            // Any failure is only logged when a log exists. The object is still created, with the
            // columns set before the error.
            try
            {
                _DebCred = JLine.DebCred;
                _StartLine_ID = JLine.Line_ID;
                _AmountCreditor_WhtOutModification = 0;
                _AmountDebitor_WhtOutModification = 0;

                //* Fix content that we need
                SetValue(JLine.Account, 7); // account
                SetValue(JLine.TaxDate, 10); // Datum
                SetValue(JEntry.CuttedRef1, 11); // Buchungsfeld 1 = Beleg-1
                // The due date is written as ddMMyy, for example 310124.
                SetValue(JLine.DueDate.ToString("ddMMyy"), 12); // Faelligkeit
                // The booking text is formed as "TransId - LineMemo".
                SetValue($"{ JLine.TransId} - {JLine.LineMemo}", 14); // Buchungstext
            }
            catch (Exception e)
            {
                if (_Log != null)
                    _Log.WriteError(e, GetType().Name, 2);
            }
        }

        /// <summary>
        /// Set HaberBuchungsstapel or DebebBuchungsstapel infos
        /// </summary>
        /// <param name="JLine"></param>
        /// <param name="Is9999"></param>
        internal void SetContraValues(JLineBase JLine, bool Is9999 = false)
        {
            try
            {
                // A 9999 line always gets the interim account from the configuration as its contra
                // account, ignoring the account on JLine.
                if (!Is9999)
                {
                    // With SetNewAccount both account (7) and contra account (8) are replaced.
                    // Otherwise only column 8 is set and column 7 keeps the constructor's value.
                    if (JLine.SetNewAccount)
                    {
                        SetValue(JLine.NewAccount, 7);
                        SetValue(JLine.NewContraAccount, 8);
                    }
                    else
                    {
                        SetValue(JLine.Account, 8); // Gegenkonto
                    }
                }
                else
                {
                    SetValue(_VarGUI.DatevIterim, 8);
                }
                //* Optional fields only when filled!
                SetValue(JLine.ProfitCode, 37);
                SetValue(JLine.Project, 38);
            }
            catch (Exception e)
            {
                if (_Log != null)
                    _Log.WriteError(e, GetType().Name, 2);
            }
        }

        /// <summary>
        /// Add to creditor or debitor amount -> when we get line for add data
        /// </summary>
        /// <param name="JLine"></param>
        /// <param name="GrossAmount"></param>
        internal void AddAmount(JLineBase JLine, bool GrossAmount = false)
        {
            try
            {
                // Only 'C' counts as credit, and any other DebCred value adds to the debit side.
                // With GrossAmount the multi-account line's GrossSum is used instead of Credit or Debit.
                if (JLine.DebCred == 'C') //S 
                {
                    if (!GrossAmount)
                        _AmountCreditor += JLine.Credit;
                    else
                        _AmountCreditor += ((JournalLinesMultiAccount)JLine).GrossSum;
                }
                else
                {
                    if (!GrossAmount)
                        _AmountDebitor += JLine.Debit;
                    else
                        _AmountDebitor += ((JournalLinesMultiAccount)JLine).GrossSum;
                }
            }
            catch (Exception e)
            {
                if (_Log != null)
                    _Log.WriteError(e, GetType().Name, 2);
            }
        }

        /// <summary>
        /// For EU Taxes, e.g. USt paid in another country.
        /// </summary>
        /// <param name="JLine"></param>
        internal void AddVat(JournalLine JLine)
        {
            try
            {
                // Only VAT lines change the VAT totals. Other lines pass through without effect.
                if (JLine.VatLine)
                {
                    if (JLine.DebCred == 'C') // S
                    {
                        _VatCreditor += JLine.Credit;
                    }
                    else
                    {
                        _VatDebitor += JLine.Debit;
                    }
                }
                
            }
            catch (Exception e)
            {
                if (_Log != null)
                    _Log.WriteError(e, GetType().Name, 2);
            }
        }

        /// <summary>
        /// Line amount / Buchungszeilenbetrag. Positive amounts also for credit notes! 
        /// </summary>
        internal decimal LineAmount { get { return _LineAmount; } set { _LineAmount = value; SetValue(value, 1); } }

        /// <summary>
        /// Add to complete amount
        /// </summary>
        /// <param name="DebCred">S oder H</param>
        /// <param name="Amount"></param>
        internal void SetLineAmount(char DebCred, decimal Amount)
        {
            try
            {
                // 'C' lines are booked as "H" and other lines as "S". A negative amount flips the
                // sign so column 1 stays positive. For example, a credit of -50 gives 50 with "S".
                if (DebCred == 'C') //S
                {
                    // The signed amount is added to the running totals before the sign flip, so
                    // the totals keep the sign.
                    _AmountCreditor_WhtOutModification += Amount;
                    if (Amount < 0)
                    {
                        // Setting the property also writes the amount to column 1.
                        LineAmount = Amount * -1;
                        SetValue("S", 2);
                    }
                    else
                    {
                        LineAmount = Amount;
                        SetValue("H", 2);
                    }
                }
                else
                {
                    _AmountDebitor_WhtOutModification += Amount;
                    if (Amount < 0)
                    {
                        LineAmount = Amount * -1;
                        SetValue("H", 2);
                    }
                    else
                    {
                        LineAmount = Amount;
                        SetValue("S", 2);
                    }
                }
                // This total is debit minus credit of all calls.
                _AmountComplete_WthOutModification = _AmountDebitor_WhtOutModification - _AmountCreditor_WhtOutModification;
            }
            catch (Exception e)
            {
                if (_Log != null)
                    _Log.WriteError(e, GetType().Name, 2);
            }
        }

        internal string ContraAccount
        {
            get
            {
                return ThisLine[8];
            }
        }

        /// <summary>
        /// Parts of optimizer key
        /// </summary>
        internal string OptimizerKey
        {
            get
            {
                //* Beginning with 1 -> remove first empty element.
                return String.Join("", ThisLine, 1, ThisLine.Count() - 1);
            }
        }

        /// <summary>
        /// Test if Debit and Credit are the same. False or True.
        /// </summary>
        internal bool CheckAmount()
        {
            bool returnValue = false;
            try
            {
                // This compares the AddAmount totals only, not the SetLineAmount totals.
                if(_AmountDebitor == _AmountCreditor)
                {
                    returnValue = true;
                }
            }
            catch(Exception e)
            {
                if (_Log != null)
                    _Log.WriteError(e, GetType().Name, 2);
            }
            return returnValue;
        }

        /// <summary>
        /// If not correct, we must destroy the BL through some code increment in another field via optimizer key.
        /// </summary>
        internal bool CheckVat()
        {
            bool returnValue = false;
            try
            {
                // Both totals start at 0, so a line that never received VAT lines passes this
                // check.
                if(_VatCreditor == _VatDebitor)
                {
                    returnValue = true;
                }
            }
            catch (Exception e)
            {
                if (_Log != null)
                    _Log.WriteError(e, GetType().Name, 2);
            }
            return returnValue;
        }

        internal void SetInfoFields(ref Journal JEntry)
        {
            // The reference is written again here only for exactly one document. For more
            // documents, column 11 keeps the value set in the constructor.
            if (JEntry.DocEntries.Count == 1)
            {
                SetValue(JEntry.CuttedRef1, 11);  // Buchungsfeld 1 = Beleg-1
            }
            
            //* 2.12. 
            if (JEntry.DocEntries.Count > 0)
            {
                // There are at most 28 segments. Only segment 0 is created up front; later ones
                // are created when the previous one would pass 209 characters.
                List<string>[] billedDocNumbersSegmented = new List<string>[28];
                int segment = 0;

                billedDocNumbersSegmented[0] = new List<string>();

                for (int i = 0; i < JEntry.DocEntries.Count; i++)
                {
                    string documentList = String.Join("", billedDocNumbersSegmented[segment]);
                    int newLength = documentList.Length + JEntry.DocEntries[i].Length;

                    // The check adds the raw number length to the joined segment, and the length
                    // of the appended ";" is not counted. When the limit is reached, the number
                    // starts the next segment.
                    if (newLength > 209) // 210 column total sum = 30 * 7 Spaltenteile
                    {
                        segment++;

                        // Once all 28 segments are used, a warning records how many numbers fit
                        // (i), and the rest are dropped.
                        if (segment == billedDocNumbersSegmented.Count())
                        {
                            JEntry.AddStatus(new DatevMainException("ReceiptNumbers", new DatevReceiptNumbersException($"Es können nur {i} Belegnummern von {JEntry.DocEntries.Count} übergeben werden.")), InformationLevel.Warning);
                            break;
                        }

                        billedDocNumbersSegmented[segment] = new List<string>();
                        billedDocNumbersSegmented[segment].Add(JEntry.DocEntries[i] + ";");
                    } else
                    {
                        billedDocNumbersSegmented[segment].Add(JEntry.DocEntries[i] + ";");
                    }
                }

                int SpalteArt = 21;
                int SpalteInhalt = 22;

                // Each filled segment goes into a pair of columns: the label "Belegnummern" in the
                // first and the joined numbers in the second. Filling stops at the first segment
                // that is null or empty.
                for (int i = 0; i < billedDocNumbersSegmented.Count(); i++)
                {
                    if (billedDocNumbersSegmented[i] != null && billedDocNumbersSegmented[i].Count > 0)
                    {
                        SetValue("Belegnummern", SpalteArt);
                        SetValue(String.Join("", billedDocNumbersSegmented[i]), SpalteInhalt);

                        SpalteArt += 2;
                        SpalteInhalt += 2;

                        // After the eighth segment (i == 7) the pair has already moved on to
                        // 37/38, which hold ProfitCode and Project from SetContraValues. The pair
                        // therefore jumps to 48/49. Segments 8 to 27 then fill 48/49 up to 86/87.
                        if (i == 7) //* 27. 
                        {
                            SpalteArt = 48;
                            SpalteInhalt = 49;
                        }
                    }
                    else
                    {
                        break;
                    }
                }

            }
        }

        /// <summary>
        /// Standard false - automatic Datev. True if the user has enabled semi-manual
        /// </summary>
        internal void SetBU_SachV_FunkE(bool DatevAutoA, TaxCode TaxData, bool IsNot9999 = true)
        {
            /// SachverhaltLL is set for all lines, hence containing value for 9999 too
            if (!DatevAutoA)
            {
                // Semi-manual mode writes the posting key only when the tax code has one and the
                // line is not a 9999 line.
                if (TaxData != null && TaxData.TaxSignDatev.HasValue && IsNot9999)
                {
                    SetValue(TaxData.TaxSignDatev.Value, (int)Column2.BU_SchlussselDesKontoInhabers);
                }
            }
            else
            {
                // Automatic mode writes key 40 only when no Datev tax sign is present. Otherwise
                // the key column is left as it is.
                if (TaxData == null || !TaxData.TaxSignDatev.HasValue)
                {
                    SetValue(40, (int)Column2.BU_SchlussselDesKontoInhabers);
                }
            }

            // SachverhaltLL and the rate are written whatever the mode or the 9999 flag.
            if(TaxData != null && !String.IsNullOrWhiteSpace(TaxData.SachverhaltLL))
            {
                SetValue(TaxData.SachverhaltLL, (int)Column2.Sachverhalt_EU_ImWarenverkehr);
                if (TaxData.TaxRate.HasValue)
                {
                    // The tax rate is scaled by 10 into a short. For example, 19 becomes 190 and
                    // 7.7 becomes 77; any remaining fraction is cut off. This method has no
                    // try/catch, so an OverflowException from a rate above 3276.7 reaches the
                    // caller.
                    short SteuersatzL = Decimal.ToInt16(((decimal)TaxData.TaxRate.Value *  10));
                    SetValue(SteuersatzL, (int)Column2.EU_Funktion_Steuersatz);
                }
            } 
        }
    }

}
