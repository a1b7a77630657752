namespace SAP_Datev_AdddOn
{
    public class JournalLinesMultiAccount : JLineBase
    {
        private decimal _GrossSum;
        /// <summary>
        /// True if full amount for tax rate is on debit or credit 
        /// </summary>
        private bool _VatCredDebEquals;
        /// <summary>
        /// GrossSum is a gross amount, net plus tax, for the line.
        /// </summary>
        public decimal GrossSum
        {
            get { return _GrossSum; }
            set { _GrossSum = value; }
        }
        public bool VatCredDebEquals
        {
            get { return _VatCredDebEquals; }
            set { _VatCredDebEquals = value; }
        }
    }

}
