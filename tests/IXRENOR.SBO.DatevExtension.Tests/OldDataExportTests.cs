/*
 * Checks the export of old data from the B1DATOLD menu. ClientWithSettings writes the settings row
 * before any menu is used: consultant 1001, client 2002, code SB, account length 4 and interim
 * account 9999. Answering "Ja" writes one batch file per fiscal year into the attachment path read
 * from OADP, while answering "Nein" writes nothing there.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace IXRENOR.SBO.DatevExtension.Tests
{
    public class OldDataExportTests
    {
        private static Client ClientWithSettings()
        {
            var client = new Client();
            // Settings row with code '1', inserted directly so that no settings form has to be
            // filled in.
            client.Company.ExecuteSql("INSERT INTO [@SAPDATEVCONF] ([Code], [Name], [U_CONSID], [U_CONSNAME], [U_CLIENTID], [U_DFVCODE], [U_GLLENGTH], [U_INTACC]) VALUES ('1', '1', 1001, 'Berater', 2002, 'SB', 4, '9999')");
            return client;
        }

        [Fact]
        public void ExportWritesOneBuchungsstapelPerFiscalYearWithTheLinesOfItsJournalEntries()
        {
            using (var client = ClientWithSettings())
            {
                // "Ja" and "OK" answer the two questions the export raises, in that order.
                client.Answer("Ja", "OK");
                string output = client.Run("menu B1DATOLD");

                string folder = Convert.ToString(client.Value("SELECT [AttachPath] FROM [OADP]"));
                string[] files = { "EXTF_Buchungsstapel_20230101_20231231.csv", "EXTF_Buchungsstapel_20240101_20241231.csv" };
                Assert.Contains("DATEV Export (Altdaten) abgeschlossen: 13 Journalbuchungen.", output);
                foreach (string file in files)
                    Assert.Contains(Path.Combine(folder, file), output);
                Assert.Equal(files, Directory.GetFiles(folder, "*.csv").Select(Path.GetFileName).OrderBy(f => f));

                foreach (string file in files)
                {
                    string[] lines = File.ReadAllLines(Path.Combine(folder, file), Encoding.GetEncoding(1252));
                    // Every file starts with the same header fields, and the first line also
                    // carries the code SB, the user and the numbers 1001 and 2002 from the
                    // settings.
                    Assert.StartsWith("\"EXTF\";700;21;\"Buchungsstapel\";13;", lines[0]);
                    Assert.Contains(";\"SB\";\"manager\";;1001;2002;", lines[0]);
                    // The year is read from the file name: 20 characters of "EXTF_Buchungsstapel_"
                    // come first, so "EXTF_Buchungsstapel_20240101_20241231.csv" gives 2024.
                    int year = int.Parse(file.Substring(20, 4));
                    // Each record names its journal entry in the booking text ("TransId - memo"), and
                    // that entry was posted in the file's fiscal year.
                    foreach (string record in lines.Skip(2))
                    {
                        // Field 13 holds the booking text, whose first space-separated word is the
                        // TransId that is then looked up in OJDT.
                        string transId = record.Split(';')[13].Trim('"').Split(' ')[0];
                        var posted = (DateTime)client.Value("SELECT [RefDate] FROM [OJDT] WHERE [TransId] = " + int.Parse(transId));
                        Assert.Equal(year, posted.Year);
                    }
                }
            }
        }

        [Fact]
        public void AnsweredNeinNothingIsWritten()
        {
            using (var client = ClientWithSettings())
            {
                client.Answer("Nein");
                string output = client.Run("menu B1DATOLD");
                Assert.DoesNotContain("abgeschlossen", output);
                // No file at all may appear in the attachment folder.
                Assert.Empty(Directory.GetFiles(Convert.ToString(client.Value("SELECT [AttachPath] FROM [OADP]"))));
            }
        }
    }
}
