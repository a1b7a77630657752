using System;
using System.Collections.Generic;
using System.Linq;

namespace SAP_Datev_AdddOn.Configuration
{
    /// <summary>
    /// Kostenstellen-Dimension, die als KOST1 exportiert wird.
    /// </summary>
    public enum Dimensions
    {
        Dimension1,
        Dimension2,
        Dimension3,
        Dimension4,
        Dimension5
    }

    /// <summary>
    /// Datum, nach dem die Journalbuchungen gewählt und als Belegdatum exportiert werden.
    /// </summary>
    public enum ExportDateType
    {
        Buchungsdatum,
        Belegdatum
    }

    /// <summary>
    /// New: the period of the run; Complete: exactly the journal entries of the finished run
    /// (FinishedDocEntry); Delta: the period without journal entries of finished runs.
    /// </summary>
    public enum RunType
    {
        New,
        Complete,
        Delta
    }

    /// <summary>
    /// Die Einstellungen eines DATEV-Laufs.
    /// </summary>
    public class B1Values
    {
        public int ConsultantId { get; set; }
        public int ClientId { get; set; }
        /// <summary>DFV-Kennzeichen (Herkunft), 2 Zeichen.</summary>
        public string DFVCode { get; set; } = "";
        /// <summary>Sachkontennummernlänge as text, e.g. "4".</summary>
        public string Sachkontennummernlaenge { get; set; } = "4";
        /// <summary>DATEV account of the interim postings (contra account of entries with more than two lines).</summary>
        public string DatevIterim { get; set; } = "";
        public Dimensions ExportDimension { get; set; } = Dimensions.Dimension1;
        public ExportDateType ExportDatumstyp { get; set; } = ExportDateType.Buchungsdatum;
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public DateTime FiscalStart { get; set; }
        public string Description { get; set; } = "";
        /// <summary>Exportiert von.</summary>
        public string UserName { get; set; } = "";
        public bool JournalEntries { get; set; }
        public bool GLAccounts { get; set; }
        public bool Customers { get; set; }
        public bool Suppliers { get; set; }
        public bool AllJournalEntries { get; set; } = true;
        /// <summary>Ausgangsrechnungen und -gutschriften (13, 14).</summary>
        public bool JournalSales { get; set; }
        /// <summary>Eingangsrechnungen und -gutschriften (18, 19).</summary>
        public bool JournalPurchase { get; set; }
        /// <summary>Manuelle Buchungen (30).</summary>
        public bool JournalManual { get; set; }
        public RunType RunType { get; set; } = RunType.New;
        /// <summary>The finished run a complete or delta run is based on.</summary>
        public int? FinishedDocEntry { get; set; }
        /// <summary>DocEntry of this run (@SAPDATEVRUN).</summary>
        public int? DocEntry { get; set; }
    }
}

namespace SAP_Datev_AdddOn.Configuration.Types
{
    /// <summary>
    /// One DATEV file kind: EXTF category, format name and version, and its columns (index 1 is
    /// column 1). Text columns are written in quotes and cut to their length.
    /// </summary>
    internal class SingleType
    {
        internal class Column
        {
            internal string Title;
            internal bool IsText;
            internal int Length;
        }

        internal int Category { get; private set; }
        internal string FormatName { get; private set; }
        internal int FormatVersion { get; private set; }
        internal List<Column> Columns { get; private set; } = new List<Column>() { null };

        private SingleType(int Category, string FormatName, int FormatVersion, IEnumerable<string> Titles, Func<int, int> TextLength)
        {
            this.Category = Category;
            this.FormatName = FormatName;
            this.FormatVersion = FormatVersion;
            foreach (string title in Titles)
            {
                int length = TextLength(Columns.Count);
                Columns.Add(new Column() { Title = title, IsText = length > 0, Length = length });
            }
        }

        private static IEnumerable<string> Pairs(string Kind, string Content, int Count)
        {
            return Enumerable.Range(1, Count).SelectMany(i => new[] { $"{Kind} {i}", $"{Content} {i}" });
        }

        private static readonly Dictionary<int, int> BSTextLengths = new Dictionary<int, int>()
        {
            { 2, 1 }, { 3, 3 }, { 9, 4 }, { 11, 36 }, { 12, 12 }, { 14, 60 }, { 37, 36 }, { 38, 36 }
        };

        /// <summary>EXTF Buchungsstapel, format version 13 (125 columns).</summary>
        internal static readonly SingleType Buchungsstapel = new SingleType(21, "Buchungsstapel", 13,
            new[] { "Umsatz (ohne Soll/Haben-Kz)", "Soll/Haben-Kennzeichen", "WKZ Umsatz", "Kurs", "Basis-Umsatz", "WKZ Basis-Umsatz", "Konto",
                "Gegenkonto (ohne BU-Schlüssel)", "BU-Schlüssel", "Belegdatum", "Belegfeld 1", "Belegfeld 2", "Skonto", "Buchungstext", "Postensperre",
                "Diverse Adressnummer", "Geschäftspartnerbank", "Sachverhalt", "Zinssperre", "Beleglink" }
            .Concat(Pairs("Beleginfo - Art", "Beleginfo - Inhalt", 8))
            .Concat(new[] { "KOST1 - Kostenstelle", "KOST2 - Kostenstelle", "Kost-Menge", "EU-Land u. UStID", "EU-Steuersatz", "Abw. Versteuerungsart",
                "Sachverhalt L+L", "Funktionsergänzung L+L", "BU 49 Hauptfunktionstyp", "BU 49 Hauptfunktionsnummer", "BU 49 Funktionsergänzung" })
            .Concat(Pairs("Zusatzinformation - Art", "Zusatzinformation - Inhalt", 20))
            .Concat(new[] { "Stück", "Gewicht", "Zahlweise", "Forderungsart", "Veranlagungsjahr", "Zugeordnete Fälligkeit", "Skontotyp", "Auftragsnummer",
                "Buchungstyp", "USt-Schlüssel (Anzahlungen)", "EU-Land (Anzahlungen)", "Sachverhalt L+L (Anzahlungen)", "EU-Steuersatz (Anzahlungen)",
                "Erlöskonto (Anzahlungen)", "Herkunft-Kz", "Buchungs GUID", "KOST-Datum", "SEPA-Mandatsreferenz", "Skontosperre", "Gesellschaftername",
                "Beteiligtennummer", "Identifikationsnummer", "Zeichnernummer", "Postensperre bis", "Bezeichnung SoBil-Sachverhalt", "Kennzeichen SoBil-Buchung",
                "Festschreibung", "Leistungsdatum", "Datum Zuord. Steuerperiode", "Fälligkeit", "Generalumkehr (GU)", "Steuersatz", "Land",
                "Abrechnungsreferenz", "BVV-Position", "EU-Mitgliedstaat u. UStID (Ursprung)", "EU-Steuersatz (Ursprung)", "Abw. Skontokonto" }),
            // Beleginfo 21-36: Art odd, Inhalt even; Zusatzinformation 48-87: Art even, Inhalt odd.
            c => BSTextLengths.ContainsKey(c) ? BSTextLengths[c]
                : c >= 21 && c <= 36 ? (c % 2 == 1 ? 20 : 210)
                : c >= 48 && c <= 87 ? (c % 2 == 0 ? 20 : 210) : 0);

        /// <summary>EXTF Kontenbeschriftungen, format version 3.</summary>
        internal static readonly SingleType Kontenbeschriftungen = new SingleType(20, "Kontenbeschriftungen", 3,
            new[] { "Konto", "Kontenbeschriftung", "Sprach-ID", "Kontenbeschriftung lang" },
            c => new[] { 0, 0, 40, 5, 300 }[c]);

        /// <summary>EXTF Debitoren/Kreditoren, format version 5 (the address columns up to Internet).</summary>
        internal static readonly SingleType DebitorenKreditoren = new SingleType(16, "Debitoren/Kreditoren", 5,
            new[] { "Konto", "Name (Adressattyp Unternehmen)", "Unternehmensgegenstand", "Name (Adressattyp natürl. Person)", "Vorname (Adressattyp natürl. Person)",
                "Name (Adressattyp keine Angabe)", "Adressattyp", "Kurzbezeichnung", "EU-Land", "EU-UStID", "Anrede", "Titel/Akad. Grad", "Adelstitel",
                "Namensvorsatz", "Adressart", "Straße", "Postfach", "Postleitzahl", "Ort", "Land", "Versandzusatz", "Adresszusatz", "Abweichende Anrede",
                "Abw. Zustellbezeichnung 1", "Abw. Zustellbezeichnung 2", "Kennz. Korrespondenzadresse", "Adresse Gültig von", "Adresse Gültig bis",
                "Telefon", "Bemerkung (Telefon)", "Telefon GL", "Bemerkung (Telefon GL)", "E-Mail", "Bemerkung (E-Mail)", "Internet" },
            c => new[] { 0, 0, 50, 50, 30, 30, 50, 1, 15, 2, 13, 30, 25, 15, 14, 3, 36, 10, 10, 30, 2, 50, 36, 100, 50, 50, 1, 0, 0, 60, 40, 60, 40, 60, 40, 60 }[c]);
    }
}
