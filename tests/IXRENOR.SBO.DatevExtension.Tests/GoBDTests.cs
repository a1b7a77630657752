/*
 * Drives the GoBD export form through the test Client: the menu opens the form, items 6 and 7 take
 * the date range, item 10 asks for the export folder, and "click run" starts the export. Answers
 * are queued before Run, because the host takes the next queued line each time a question comes
 * up. The first test checks the files and entries selected by posting date and then by document
 * date; the second walks through the checks in the order the form makes them.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace IXRENOR.SBO.DatevExtension.Tests
{
    public class GoBDTests
    {
        [Fact]
        public void ExportThroughTheFormWritesTheTablesOfTheRange()
        {
            using (var client = new Client())
            {
                // Each export gets a folder of its own that already exists; the folder and "OK"
                // are queued, in that order, for the two questions the run raises.
                string folder = Directory.CreateDirectory(Path.Combine(client.Folder, "gobd")).FullName;
                client.Answer(folder, "OK");
                string output = client.Run("menu B1DATGOBD", "set 6 01.01.2024", "set 7 31.03.2024", "click 10", "click run");

                Assert.Contains("Status (Success): Export erfolgreich ausgeführt.", output);
                Assert.Contains("GoBD Export abgeschlossen!", output);
                foreach (string file in new[] { "Buchungen.csv", "Buchungszeilen.csv", "Sachkonten.csv", "Geschaeftspartner.csv", "index.xml" })
                {
                    Assert.Contains(Path.Combine(folder, file), output);
                    Assert.True(File.Exists(Path.Combine(folder, file)), file);
                }
                // The journal entries posted from January to March 2024, after the header row.
                var entries = File.ReadAllLines(Path.Combine(folder, "Buchungen.csv")).Skip(1).Select(l => l.Split(';')[0]);
                // The first column of every row after the header holds the entry number, and
                // entries 6 to 13 fall in the range.
                Assert.Equal(new[] { "6", "7", "8", "9", "10", "11", "12", "13" }, entries);
                // The form closed when the export was started.
                Assert.Null(client.Host.Application.ActiveForm);

                // By document date, entry 6 (posted in January, dated December 2023) is left out.
                folder = Directory.CreateDirectory(Path.Combine(client.Folder, "gobd-taxdate")).FullName;
                client.Answer(folder, "OK");
                // "select 4 T" switches the form to the document date, which changes which entries
                // the same range picks up.
                client.Run("menu B1DATGOBD", "select 4 T", "set 6 01.01.2024", "set 7 31.03.2024", "click 10", "click run");
                entries = File.ReadAllLines(Path.Combine(folder, "Buchungen.csv")).Skip(1).Select(l => l.Split(';')[0]);
                Assert.Equal(new[] { "7", "8", "9", "10", "11", "12", "13" }, entries);
            }
        }

        [Fact]
        public void EachCheckShowsItsErrorAndFocusAndNothingIsWritten()
        {
            using (var client = new Client())
            {
                client.Run("menu B1DATGOBD");
                // With nothing filled in, the first check to fail is the missing start date, and
                // focus moves to item 6.
                Assert.Contains("Status (Error): Bitte geben Sie das Datum von ein.", client.Run("click run"));
                Assert.Contains("focus 6", client.Show());

                client.Run("set 6 01.04.2024", "click 9");
                Assert.Contains("Status (Error): Bitte geben Sie das Datum bis ein.", client.Run("click run"));
                Assert.Contains("focus 7", client.Show());

                client.Run("set 7 31.03.2024", "click 9");
                // An end date before the start date is refused, and focus stays on the end date,
                // item 7.
                Assert.Contains("Status (Error): Datum bis darf nicht kleiner als Datum von sein.", client.Run("click run"));
                Assert.Contains("focus 7", client.Show());

                client.Run("set 7 30.04.2024");
                Assert.Contains("Status (Error): Bitte wählen Sie einen Exportpfad aus.", client.Run("click run"));

                // The dialog answer names a folder that does not exist: the export is refused, the
                // form stays open, and the folder is not created.
                client.Answer(Path.Combine(client.Folder, "missing"));
                Assert.Contains("Status (Error): Exportpfad existiert nicht.", client.Run("click 10", "click run"));
                Assert.NotNull(client.Host.Application.ActiveForm);
                Assert.False(Directory.Exists(Path.Combine(client.Folder, "missing")));
            }
        }
    }
}
