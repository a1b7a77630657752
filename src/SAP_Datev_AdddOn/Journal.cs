using System;
using System.Collections.Generic;
using System.Linq;

namespace SAP_Datev_AdddOn
{
    /// <summary>
    /// Header of one journal entry (OJDT) with its lines and the messages of its export.
    /// </summary>
    internal class Journal
    {
        internal int TransId { get; set; }
        internal string TransType { get; set; } = string.Empty;
        /// <summary>DocEntry of the source document, e.g. of the payment.</summary>
        internal int CreatedBy { get; set; }
        internal string Ref1 { get; set; } = string.Empty;
        /// <summary>Posting or document date, as the run selects.</summary>
        internal DateTime Date { get; set; }
        /// <summary>Sum of debit minus sum of credit of the lines as stored.</summary>
        internal decimal Balance { get; set; }

        /// <summary>Ref1 cut to the 36 characters of Belegfeld 1.</summary>
        internal string CuttedRef1
        {
            get { return new Functions().CutString(Ref1, 36); }
        }

        /// <summary>Numbers of the documents a payment settles.</summary>
        internal List<string> DocEntries { get; set; } = new List<string>();
        internal List<JournalLine> Lines { get; set; } = new List<JournalLine>();
        internal List<Tuple<Exception, InformationLevel>> Status { get; } = new List<Tuple<Exception, InformationLevel>>();

        internal Journal(SAPbobsCOM.Fields Fields)
        {
            TransId = Convert.ToInt32(Fields.Item("TransId").Value);
            TransType = Convert.ToString(Fields.Item("TransType").Value);
            CreatedBy = Convert.ToInt32(Fields.Item("CreatedBy").Value);
            Ref1 = Convert.ToString(Fields.Item("Ref1").Value);
            Date = Convert.ToDateTime(Fields.Item("JDate").Value);
            Balance = Convert.ToDecimal(Fields.Item("Balance").Value);
        }

        /// <summary>
        /// Lines in the order of the entry, the VAT lines after the others.
        /// </summary>
        internal void ResortJournalEntrys()
        {
            Lines = Lines.OrderBy(x => x.VatLine).ThenBy(x => x.Line_ID).ToList();
        }

        internal void AddStatus(Exception Status, InformationLevel Level)
        {
            this.Status.Add(Tuple.Create(Status, Level));
        }
    }

    public class JLineBase
    {
        /// <summary>DATEV account number of the line (partner's number on partner lines).</summary>
        public string Account { get; set; } = string.Empty;
        public bool SetNewAccount { get; set; }
        public string NewAccount { get; set; } = string.Empty;
        public string NewContraAccount { get; set; } = string.Empty;
        /// <summary>Cost centre of the exported dimension (KOST1).</summary>
        public string ProfitCode { get; set; } = string.Empty;
        /// <summary>Project (KOST2).</summary>
        public string Project { get; set; } = string.Empty;
        /// <summary>'D' or 'C'.</summary>
        public char DebCred { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }

        public decimal Amount
        {
            get { return DebCred == 'C' ? Credit : Debit; }
        }
    }

    /// <summary>
    /// One line of a journal entry (JDT1) as SQL_BS_EntryLines reads it.
    /// </summary>
    internal class JournalLine : JLineBase
    {
        internal int TransId { get; set; }
        internal int Line_ID { get; set; }
        /// <summary>G/L account or business partner code of the line.</summary>
        internal string ShortName { get; set; }
        internal bool IsPartner { get; set; }
        internal bool VatLine { get; set; }
        internal string LineMemo { get; set; }
        internal int? SourceLine { get; set; }
        internal int? DocArr { get; set; }
        internal int? DocLine { get; set; }
        /// <summary>1 = line of an interim account.</summary>
        internal int InterimType { get; set; }
        internal DateTime TaxDate { get; set; }
        internal DateTime DueDate { get; set; }
        /// <summary>The account is a DATEV automatic account.</summary>
        internal bool DatevAutoA { get; set; }
        internal bool GoTo9999 { get; set; }
        internal List<JournalLineTax> TAX1 { get; set; } = new List<JournalLineTax>();
        /// <summary>Why the line's DATEV account can't be exported; null when it can.</summary>
        internal string AccountError { get; set; }

        internal JournalLine(SAPbobsCOM.Fields Fields, int Sachkontennummernlaenge)
        {
            TransId = Convert.ToInt32(Fields.Item("TransId").Value);
            Line_ID = Convert.ToInt32(Fields.Item("Line_ID").Value);
            ShortName = Convert.ToString(Fields.Item("ShortName").Value);
            IsPartner = Convert.ToString(Fields.Item("IsPartner").Value) == "Y";
            Account = Convert.ToString(Fields.Item("DatevAccount").Value);
            Debit = Convert.ToDecimal(Fields.Item("Debit").Value);
            Credit = Convert.ToDecimal(Fields.Item("Credit").Value);
            DebCred = Convert.ToChar(Fields.Item("DebCred").Value);
            VatLine = Convert.ToString(Fields.Item("VatLine").Value) == "Y";
            LineMemo = Convert.ToString(Fields.Item("LineMemo").Value);
            ProfitCode = Convert.ToString(Fields.Item("ProfitCode").Value);
            Project = Convert.ToString(Fields.Item("Project").Value);
            SourceLine = NullIfNegative(Fields.Item("SourceLine").Value);
            DocArr = NullIfNegative(Fields.Item("DocArr").Value);
            DocLine = NullIfNegative(Fields.Item("DocLine").Value);
            InterimType = Convert.ToInt32(Fields.Item("InterimTyp").Value);
            TaxDate = Convert.ToDateTime(Fields.Item("TaxDate").Value);
            DueDate = Convert.ToDateTime(Fields.Item("DueDate").Value);
            DatevAutoA = Convert.ToString(Fields.Item("DatevAutoA").Value) == "Y";
            AccountError = CheckDatevAccount(Account, ShortName, IsPartner, Sachkontennummernlaenge);
        }

        internal static int? NullIfNegative(object Value)
        {
            int iValue = Convert.ToInt32(Value);
            return iValue < 0 ? (int?)null : iValue;
        }

        /// <summary>
        /// A G/L account needs a DATEV number of at most the G/L account length, a partner one
        /// digit more (Debitoren/Kreditoren); null when the number fits.
        /// </summary>
        internal static string CheckDatevAccount(string DatevAccount, string Code, bool IsPartner, int Sachkontennummernlaenge)
        {
            if (string.IsNullOrWhiteSpace(DatevAccount))
            {
                return $"{(IsPartner ? "Geschäftspartner" : "Konto")} {Code} hat keine DATEV-Kontonummer";
            }
            if (IsPartner ? DatevAccount.Length != Sachkontennummernlaenge + 1 : DatevAccount.Length > Sachkontennummernlaenge)
            {
                return $"DATEV-Kontonummer {DatevAccount} von {Code} passt nicht zur Sachkontennummernlänge {Sachkontennummernlaenge}";
            }
            return null;
        }
    }

    /// <summary>
    /// One tax line (TAX1) of a journal entry's tax document, as SQL_BS_EntryLinesTAX1 reads it.
    /// </summary>
    internal class JournalLineTax
    {
        internal int TransId { get; set; }
        internal int? SrcLineNum { get; set; }
        internal int? SrcArrType { get; set; }
        internal string TaxCodeSAP { get; set; }
        internal decimal BaseSum { get; set; }
        internal decimal TaxSum { get; set; }
        internal char CrditDebit { get; set; }
        /// <summary>DATEV number of the tax base's account.</summary>
        internal string TransAcct { get; set; }
        internal TaxCode TaxData { get; set; }

        internal JournalLineTax(SAPbobsCOM.Fields Fields)
        {
            TransId = Convert.ToInt32(Fields.Item("TransId").Value);
            SrcLineNum = JournalLine.NullIfNegative(Fields.Item("SrcLineNum").Value);
            SrcArrType = JournalLine.NullIfNegative(Fields.Item("SrcArrType").Value);
            TaxCodeSAP = Convert.ToString(Fields.Item("TaxCode").Value);
            BaseSum = Convert.ToDecimal(Fields.Item("BaseSum").Value);
            TaxSum = Convert.ToDecimal(Fields.Item("TaxSum").Value);
            CrditDebit = Convert.ToChar(Fields.Item("CrditDebit").Value);
            TransAcct = Convert.ToString(Fields.Item("TransAcct").Value);
        }
    }

    /// <summary>
    /// A tax code (OVTG) with its DATEV tax key and Sachverhalt L+L.
    /// </summary>
    internal class TaxCode
    {
        internal string TaxSignSAP { get; set; }
        internal DateTime EffecDate { get; set; }
        /// <summary>DATEV BU-Schlüssel.</summary>
        internal int? TaxSignDatev { get; set; }
        internal string SachverhaltLL { get; set; }
        internal double? TaxRate { get; set; }

        internal TaxCode(SAPbobsCOM.Fields Fields)
        {
            TaxSignSAP = Convert.ToString(Fields.Item("TaxSignSAP").Value);
            EffecDate = Convert.ToDateTime(Fields.Item("EffecDate").Value);
            TaxSignDatev = JournalLine.NullIfNegative(Fields.Item("TaxSignDatev").Value);
            SachverhaltLL = Convert.ToString(Fields.Item("SachverhaltLL").Value);
            double rate = Convert.ToDouble(Fields.Item("TaxRate").Value);
            TaxRate = rate < 0 ? (double?)null : rate;
        }
    }
}
