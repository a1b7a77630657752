/*
 * Tests of the data layer against the sample company: journal entries are read through GetData,
 * and their tax matching, interim fixes and paid document lists are checked. DATEV Buchungsstapel
 * records are then built from single lines and checked column by column, and finally
 * Export.GetRecords is run on entries changed so that they must be refused. Load is the shared
 * path: it selects the header rows of the given TransIds, wraps each row in a Journal, lets
 * GetJournalLines fill all lines in one call, and fails the test if GetData reported any error.
 */
namespace SAP_Datev_AdddOn.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using SAP_Datev_AdddOn.Configuration;
    using SAP_Datev_AdddOn.Configuration.Types;
    using SAPbobsCOM;
    using Xunit;

    public class DataLayerTests : IClassFixture<SampleCompany>
    {
        private readonly SampleCompany sample;
        /// <summary>
        /// Not readonly because it is passed by ref to GetData and DatevLineBuchungsstapel, and C#
        /// does not allow a readonly field to be passed by ref outside a constructor.
        /// </summary>
        private LogWriter log = new LogWriter("tests", "SAP_Datev_AdddOn.Tests");

        public DataLayerTests(SampleCompany sample)
        {
            this.sample = sample;
        }

        /// <summary>
        /// Returns a fresh B1Values on each call, so a test can change one value, such as
        /// Sachkontennummernlaenge, without touching the others. The interim account 9999 set here
        /// reappears as the contra account in the expected records.
        /// </summary>
        internal static B1Values Settings()
        {
            return new B1Values
            {
                DFVCode = "RE", ConsultantId = 1001, ClientId = 10001, DatevIterim = "9999", UserName = "manager", Description = "Lauf 1",
                Start = new DateTime(2023, 1, 1), End = new DateTime(2024, 12, 31), FiscalStart = new DateTime(2023, 1, 1)
            };
        }

        /// <summary>The journal entries with their lines, as the engine reads them through GetData.</summary>
        private List<Journal> Load(B1Values settings, params int[] transIds)
        {
            // Copied to a local because a property cannot be passed as a ref argument.
            Company company = sample.Company;
            GetData data = new GetData(ref company, ref log, settings);
            List<string> errors = new List<string>();
            // Collected so that the Assert.Empty below turns any reported error into a test
            // failure instead of a journal with missing lines.
            data.ErrorOccurred += (t, m) => errors.Add(m);
            List<Journal> journals = new List<Journal>();
            // The id list is passed as the argument for {0}, so ids 4, 5, 9 give IN (4,5,9).
            // Balance is read as 0, so every loaded entry counts as balanced until a test sets
            // Balance itself.
            Recordset rs = data.LoadSQLData("SELECT [TransId], [TransType], isnull([CreatedBy], 0) AS CreatedBy, isnull([Ref1], '') AS Ref1, [RefDate] AS JDate, 0 AS Balance "
                + "FROM dbo.[OJDT] WHERE [TransId] IN ({0}) ORDER BY [TransId]", new object[] { string.Join(",", transIds) });
            for (rs.MoveFirst(); !rs.EoF; rs.MoveNext())
            {
                journals.Add(new Journal(rs.Fields));
            }
            // The lines of all journals are fetched in one call with the same comma-joined id
            // list.
            data.GetJournalLines(journals, string.Join(",", transIds));
            Assert.Empty(errors);
            return journals;
        }

        /// <summary>
        /// Single throws when the account is missing or occurs twice, so each call also asserts
        /// exactly one line on that account.
        /// </summary>
        private static JournalLine Line(Journal journal, string account)
        {
            return journal.Lines.Single(x => x.Account == account);
        }

        [Fact]
        public void GetData_ReadsLinesMatchesTaxFixesInterimAndFindsPaidDocuments()
        {
            // a tax line of outgoing payment 4: bank entries match tax lines by account
            sample.Company.ExecuteSql("INSERT INTO dbo.[OTAX] VALUES (10, 46, 1, 4, '20230520')");
            sample.Company.ExecuteSql("INSERT INTO dbo.[TAX1] VALUES (10, 0, 0, 1, 'V19', 19, 0, 0, 'D', '1576', '1200')");
            // a second tax line of the interim line of invoice 9
            sample.Company.ExecuteSql("INSERT INTO dbo.[TAX1] VALUES (6, 1, 0, 1, 'V19', 19, 30, 5.7, 'D', '1576', '1590')");

            // ORDER BY TransId fixes the order, so indexes 0 to 4 are entries 4, 5, 9, 11 and 12.
            List<Journal> journals = Load(Settings(), 4, 5, 9, 11, 12);
            Journal payment = journals[0], sale = journals[1], interim = journals[2], receipt = journals[3], reverseCharge = journals[4];

            Assert.Equal("V19", Line(payment, "1200").TAX1.Single().TaxData.TaxSignSAP);
            Assert.Empty(Line(payment, "70000").TAX1);
            // DocEntries holds the paid documents in the order found: the receipt lists 3 before
            // 1.
            Assert.Equal(new[] { "1" }, payment.DocEntries);
            Assert.Equal(new[] { "3", "1" }, receipt.DocEntries);

            // others by source line: two tax codes on two rows of one invoice
            Assert.Equal(3, Line(sale, "8400").TAX1.Single().TaxData.TaxSignDatev);
            Assert.Equal(2, Line(sale, "8300").TAX1.Single().TaxData.TaxSignDatev);
            Assert.Empty(Line(sale, "1776").TAX1);
            // Here the lines keep their source order, unlike the interim entry below.
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, sale.Lines.Select(x => x.Line_ID));
            // The line with an empty account carries an account error that names partner C10002.
            Assert.Contains("C10002", Line(sale, "").AccountError);

            // FIX-LINE: the interim line takes the summed tax base, the next line is moved against it
            Assert.Equal(new[] { 0, 1, 3, 2 }, interim.Lines.Select(x => x.Line_ID));
            Assert.Equal(450m, Line(interim, "1590").Debit);
            JournalLine moved = Line(interim, "3400");
            Assert.True(moved.SetNewAccount);
            Assert.Equal("3400/1590", moved.NewAccount + "/" + moved.NewContraAccount);
            Assert.True(moved.DatevAutoA);

            TaxCode rc = Line(reverseCharge, "3120").TAX1.Single().TaxData;
            // The expected values are DATEV key 94, Sachverhalt 4 and rate 19.
            Assert.Equal("94|4|19", $"{rc.TaxSignDatev}|{rc.SachverhaltLL}|{rc.TaxRate}");
            Assert.Equal("BAU24", Line(reverseCharge, "3120").Project);
        }

        [Fact]
        public void DatevLineBuchungsstapel_SetsAmountAccountsBuKeyAndSachverhalt()
        {
            B1Values settings = Settings();
            Journal journal = Load(settings, 12)[0];
            JournalLine line = Line(journal, "3120");
            TaxCode rc = line.TAX1[0].TaxData;
            // Each call builds an untouched record from the same settings, line and journal, so no
            // scenario sees columns set by another.
            Func<DatevLineBuchungsstapel> record = () => new DatevLineBuchungsstapel(ref log, SingleType.Buchungsstapel, settings, line, journal);

            DatevLineBuchungsstapel semiManual = record();
            semiManual.SetContraValues(line, true);
            semiManual.SetLineAmount('D', 2000m);
            semiManual.SetBU_SachV_FunkE(false, rc);
            // ThisLine is indexed by DATEV column number. Text columns carry their quotes, and
            // numbers do not. The rate 19 appears as 190 in column 44.
            Assert.Equal("2000,00|\"S\"|3120|9999|\"94\"|0803|\"3\"|\"070424\"|\"12 - Rohbauarbeiten Lagerhalle\"||\"BAU24\"|4|190",
                string.Join("|", new[] { 1, 2, 7, 8, 9, 10, 11, 12, 14, 37, 38, 43, 44 }.Select(c => semiManual.ThisLine[c])));

            // semi-manual on a 9999 line: no key, Sachverhalt L+L all the same
            DatevLineBuchungsstapel semi9999 = record();
            // With the third argument false, column 9 stays empty while columns 43 and 44 are
            // still filled.
            semi9999.SetBU_SachV_FunkE(false, rc, false);
            Assert.Equal("|4|190", string.Join("|", semi9999.ThisLine[9], semi9999.ThisLine[43], semi9999.ThisLine[44]));

            // automatic account: DATEV's own tax with a key, 40 (no tax) without
            DatevLineBuchungsstapel automatic = record(), automaticNoTax = record();
            automatic.SetBU_SachV_FunkE(true, rc);
            automaticNoTax.SetBU_SachV_FunkE(true, null);
            Assert.Equal("", automatic.ThisLine[9]);
            // An automatic account with a tax code gets no key, and one without a tax code gets
            // key 40.
            Assert.Equal("\"40\"", automaticNoTax.ThisLine[9]);

            // a negative credit turns to a positive debit
            DatevLineBuchungsstapel negative = record();
            // Credit -50 becomes 50,00 on the debit side (S).
            negative.SetLineAmount('C', -50m);
            Assert.Equal("50,00|\"S\"", negative.ThisLine[1] + "|" + negative.ThisLine[2]);
            // the complete amount is debit minus credit
            Assert.Equal(50m, negative._AmountComplete_WthOutModification);
        }

        [Fact]
        public void SetInfoFields_SpreadsDocumentNumbersOverTheInfoColumns()
        {
            Journal journal = Load(Settings(), 12)[0];
            DatevLineBuchungsstapel record = new DatevLineBuchungsstapel(ref log, SingleType.Buchungsstapel, Settings(), journal.Lines[0], journal);
            record.SetContraValues(journal.Lines[0], true);
            // 9 digits and ';': 21 numbers fill one column of 210 characters; 28 columns take 588
            journal.DocEntries = Enumerable.Range(100000000, 600).Select(x => x.ToString()).ToList();
            record.SetInfoFields(ref journal);

            // The info-kind columns are 21, 23 … 35 (8 of them) and 48, 50 … 86 (20 of them). The
            // content sits one column to the right of each, so column 38 between them keeps the
            // project.
            int[] kinds = Enumerable.Range(0, 8).Select(i => 21 + 2 * i).Concat(Enumerable.Range(0, 20).Select(i => 48 + 2 * i)).ToArray();
            Assert.All(kinds, c => Assert.Equal("\"Belegnummern\"", record.ThisLine[c]));
            // 210 characters of numbers plus the two quotes.
            Assert.Equal(210 + 2, record.ThisLine[22].Length);
            // The second content column starts with the 22nd number, 100000021.
            Assert.StartsWith("\"100000021;100000022;", record.ThisLine[24]);
            // The last content column, 87, ends with the 588th number, 100000587.
            Assert.EndsWith(";100000587;\"", record.ThisLine[87]);
            Assert.Equal("\"BAU24\"", record.ThisLine[38]);
            Assert.Equal(InformationLevel.Warning, journal.Status.Single().Item2);
            Assert.Equal("Es können nur 588 Belegnummern von 600 übergeben werden.", journal.Status.Single().Item1.InnerException.Message);
        }

        [Fact]
        public void GetRecords_RefusesUnbalancedEntriesUnmatchedTaxAndAccountsWithoutFittingNumber()
        {
            Export export = new Export(sample.Company, sample.Folder) { Settings = Settings() };
            // Three separate loads of entry 1, so each change below stays on its own Journal.
            Journal unbalanced = Load(Settings(), 1)[0], untaxed = Load(Settings(), 1)[0], balanced = Load(Settings(), 1)[0];
            unbalanced.Balance = 5m;
            untaxed.Lines[1].TAX1.Clear();
            B1Values length5 = Settings();
            length5.Sachkontennummernlaenge = "5";
            Journal partner = Load(length5, 2)[0];

            // The untouched entry 1 gives two records and no status.
            Assert.Equal(2, export.GetRecords(balanced).Count);
            Assert.Empty(balanced.Status);
            foreach (var (journal, message) in new[] { (unbalanced, "nicht ausgeglichen"), (untaxed, "Steuer der Journalbuchung konnte nicht zugeordnet werden"),
                (partner, "10000 von C10000 passt nicht zur Sachkontennummernlänge 5") })
            {
                Assert.Empty(export.GetRecords(journal));
                Assert.Equal(InformationLevel.Error, journal.Status.Single().Item2);
                // The expected text may sit in the outer or the inner exception, so both messages
                // are joined before searching.
                Assert.Contains(message, journal.Status.Single().Item1.Message + journal.Status.Single().Item1.InnerException.Message);
            }
        }
    }
}
