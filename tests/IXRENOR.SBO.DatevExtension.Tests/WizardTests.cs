/*
 * Drives the four-step run wizard behind the B1DATEV menu through the test Client. Step 1 chooses
 * a new, saved, finished or delta run; step 3 takes the description, period, options and settings;
 * step 4 shows the expected counts and starts the export; folders 6 and 7 show the messages and
 * files of a run. NewRun takes a new run to step 4 and saves it, filling in the settings only
 * while none are stored, so later runs in the same test skip that part. The tests then check the
 * stored rows through SQL and what the form shows through Show.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace IXRENOR.SBO.DatevExtension.Tests
{
    public class WizardTests
    {
        /// <summary>
        /// A new run from the menu to step 4: description, period and (while none are saved) the
        /// default settings; the run is saved when asked.
        /// </summary>
        private static string NewRun(Client client, string from, string to, params string[] step3)
        {
            // The two "click next" pass steps 1 and 2 with their defaults, and the description
            // becomes "Lauf " followed by the start date.
            client.Run("menu B1DATEV", "click next", "click next", "set 3eddesc Lauf " + from, "set 3edstart " + from, "set 3edend " + to);
            // The step3 commands run after the period is set, so they can uncheck options or
            // change the fiscal year.
            client.Run(step3);
            // Only the first run of a test has no settings row, and the missing consultant opens
            // the settings fields; item 3edintacc is set through a choose-from-list with 1360.
            if (Convert.ToInt64(client.Value("SELECT COUNT(*) FROM [@SAPDATEVCONF]")) == 0)
            {
                // The missing consultant opens the settings for editing.
                client.Run("click next", "set 3edcid 1001", "set 3edcname Steuerberater Muster", "set 3edclid 2002", "set 3eddfv SB", "set 3edgllen 4", "cfl 3edintacc CFL_24 1360");
            }
            // "Ja" answers the question of saving the run, which the final click raises.
            client.Answer("Ja");
            return client.Run("click next");
        }

        private static string Count(string sql, Client client) => Convert.ToString(client.Value(sql));

        [Fact]
        public void MenuWarnsOfUngroupedJournalEntriesAndStep2OfDecimals()
        {
            // JeUnGroup 'N' and SumDec 4 cause two separate warnings: one when the menu opens and
            // one at step 2.
            using (var client = new Client(c => c.ExecuteSql("UPDATE [OADM] SET [JeUnGroup] = 'N', [SumDec] = 4")))
            {
                // "Nein" to the menu warning leaves no form open.
                client.Answer("Nein");
                Assert.Contains("Journalbuchung nach Belegzeilen aufteilen", client.Run("menu B1DATEV"));
                Assert.Null(client.Host.Application.ActiveForm);

                client.Answer("Ja");
                client.Run("menu B1DATEV");
                Assert.Contains("pane 1", client.Show());
                Assert.Contains("\"Schritt 1 von 4\"", client.Show("step"));

                client.Answer("Nein");
                Assert.Contains("mehr als zwei Dezimalstellen", client.Run("click next"));
                Assert.Null(client.Host.Application.ActiveForm);

                // Two "Ja" answers, one for each warning, get the wizard to step 2.
                client.Answer("Ja", "Ja");
                client.Run("menu B1DATEV", "click next");
                Assert.Contains("\"Szenario Auswahl\"", client.Show("steptitle"));
                Assert.Contains("pane 2", client.Show());
            }
        }

        [Fact]
        public void NewRunIsCheckedSavedAsUdoAndLoadedBack()
        {
            using (var client = new Client())
            {
                client.Run("menu B1DATEV", "click next", "click next");
                // A new run defaults to status 2, series 1, document number 1, all options and
                // document date selected, and the consultant field disabled.
                string defaults = client.Show("3cbstatus", "3cbseries", "3eddocnum", "3raall", "3radocd", "3chjournal", "3chgl", "3edcid");
                Assert.Contains("3cbstatus: combo \"2\" (In Vorbereitung)", defaults);
                Assert.Contains("3cbseries: combo \"1\" (Primary)", defaults);
                Assert.Contains("3eddocnum: edit \"1\"", defaults);
                Assert.Contains("3raall: option [x]", defaults);
                Assert.Contains("3radocd: option [x]", defaults);
                Assert.Contains("3chjournal: checkbox [x]", defaults);
                Assert.Contains("3edcid: edit \"\" (disabled)", defaults);

                // The checks come in a fixed order: description, then start date, then each
                // setting in turn.
                Assert.Contains("Bitte geben Sie eine Laufbeschreibung ein.", client.Run("click next"));
                client.Run("set 3eddesc Lauf Q1", "set 3edend 31.03.2024");
                Assert.Contains("Bitte geben Sie ein Startdatum ein.", client.Run("click next"));
                // The start date fills the fiscal year; a period over two fiscal years is refused.
                Assert.Contains("Start- und Enddatum liegen in unterschiedlichen Geschäftsjahren.", client.Run("set 3edstart 01.12.2023"));
                Assert.Contains("\"20230101\"", client.Show("3edfiscal"));
                client.Run("set 3edfiscal 01.01.2024", "set 3edstart 01.01.2024");
                // Each click names the first missing setting; filling it in lets the next click
                // move on to the next one.
                foreach (var (item, value, message) in new[]
                {
                    ("3edcid", "1001", "Beraternummer"), ("3edcname", "Steuerberater Muster", "Beraternamen"),
                    ("3edclid", "2002", "Mandantennummern"), ("3eddfv", "SB", "DFV Code"), ("3edgllen", "4", "Länge der Kontennummern"),
                    ("3edintacc", "1360", "Interimskonto")
                })
                {
                    Assert.Contains(message, client.Run("click next"));
                    client.Run(item == "3edintacc" ? "cfl 3edintacc CFL_24 1360" : $"set {item} {value}");
                }

                client.Answer("Ja");
                string saved = client.Run("click next");
                Assert.Contains("Ihre Eingaben werden als neuer Lauf gespeichert.", saved);
                // The run is stored with DocEntry 1, DocNum 1, status 2 and the description, and
                // the settings row with code '1' holds every value entered.
                Assert.Equal("1|1|2|Lauf Q1", string.Join("|", client.Company.ExecuteSql("SELECT [DocEntry], [DocNum], [U_STATUS], [U_DESC] FROM [@SAPDATEVRUN]").Rows[0].ItemArray));
                Assert.Equal("1001|Steuerberater Muster|2002|SB|4|1360", string.Join("|", client.Company.ExecuteSql("SELECT [U_CONSID], [U_CONSNAME], [U_CLIENTID], [U_DFVCODE], [U_GLLENGTH], [U_INTACC] FROM [@SAPDATEVCONF] WHERE [Code] = '1'").Rows[0].ItemArray));
                // Loaded back: the form shows the stored run in OK mode at step 4 with the expected counts.
                string step4 = client.Show("docentry", "4edjour", "4edglacc", "4edcust", "next");
                Assert.Contains("fm_OK_MODE pane 4", client.Show());
                Assert.Contains("docentry: edit \"1\"", step4);
                // The expected counts for the first quarter of 2024 are 7 journal entries, 14
                // accounts and 2 customers.
                Assert.Contains("4edjour: edit \"7\"", step4);
                Assert.Contains("4edglacc: edit \"14\"", step4);
                Assert.Contains("4edcust: edit \"2\"", step4);
                Assert.Contains("next: button \"&Start\"", step4);
                Assert.DoesNotContain("next: button \"&Start\" (disabled)", step4);
            }
        }

        [Fact]
        public void ExistingRunsAreListedGroupedFilteredAndTakenAsBase()
        {
            using (var client = new Client())
            {
                // Two runs are saved, January 2024 first and then the first quarter of 2023, and
                // each wizard is closed before the next.
                NewRun(client, "01.01.2024", "31.01.2024");
                client.Run("close");
                NewRun(client, "01.01.2023", "31.03.2023");
                client.Run("close", "menu B1DATEV", "click next");
                // With a new run selected in step 1, the table of existing runs is hidden.
                Assert.Contains("(hidden)", client.Show("1table"));

                client.Run("click 1rbsaved");
                string list = client.Show("1table");
                Assert.Contains("> In Vorbereitung", list);
                Assert.Contains("Lauf 01.01.2024", list);
                client.Run("select 1cogroup 2");
                list = client.Show("1table");
                // Grouping by option 2 orders the list by year: the 2023 header comes before its
                // run, and that run comes before the 2024 header.
                Assert.True(list.IndexOf("> 2023") < list.IndexOf("Lauf 01.01.2023") && list.IndexOf("Lauf 01.01.2023") < list.IndexOf("> 2024"), list);

                client.Run("set 1edfilter 2024", "key 1edfilter");
                // The filter "2024" keeps the January 2024 run, row 3 of the list, with DocNum 1.
                Assert.Contains("*3 In Vorbereitung | 1 | Lauf 01.01.2024", client.Show("1table"));

                // A double click on the run takes it as the base of a new run.
                client.Run("dblclick 1table 3");
                // A new run based on the old one copies its description and end date, takes
                // document number 3 and has no DocEntry yet, so the form is in add mode.
                string step3 = client.Show("3eddesc", "3edstart", "3edend", "3eddocnum", "docentry");
                Assert.Contains("fm_ADD_MODE pane 3", client.Show());
                Assert.Contains("3eddesc: edit \"Lauf 01.01.2024\"", step3);
                Assert.Contains("3edend: edit \"20240131\"", step3);
                Assert.Contains("3eddocnum: edit \"3\"", step3);
                Assert.Contains("docentry: edit \"\"", step3);

                // Going back and choosing a new run hides the table again.
                client.Run("click prev", "click 1rbnew");
                Assert.Contains("(hidden)", client.Show("1table"));
            }
        }

        [Fact]
        public void FilterPassesOverARunSavedWithoutDates()
        {
            using (var client = new Client())
            {
                // Without journal entries a run needs no period; once saved it is listed at once.
                NewRun(client, "", "", "click 3chjournal");
                client.Run("click prev", "click prev", "click prev", "click next", "click 1rbsaved", "set 1edfilter Lauf", "key 1edfilter");
                // The run without dates still matches the filter "Lauf" and is selected.
                Assert.Contains("selected [1]", client.Show("1table"));
                // A filter that no field matches clears the selection.
                client.Run("set 1edfilter 2099", "key 1edfilter");
                Assert.Contains("selected []", client.Show("1table"));
            }
        }

        [Fact]
        public void StartIsEnabledOnlyWhenSomethingIsExpected()
        {
            using (var client = new Client())
            {
                // Accounts, customers and suppliers are unchecked and the period lies in 2025,
                // where there are no entries: both counts are 0 and Start stays disabled.
                NewRun(client, "01.01.2025", "31.01.2025", "click 3chgl", "click 3chcust", "click 3chsupp", "set 3edfiscal 01.01.2025");
                string step4 = client.Show("4edjour", "4edglacc", "4edcust", "next");
                Assert.Contains("4edjour: edit \"0\"", step4);
                Assert.Contains("4edglacc: edit \"0\"", step4);
                Assert.Contains("next: button \"&Start\" (disabled)", step4);
            }
        }

        [Fact]
        public void StartExportsTheRunStoresItsMessagesAndFilesAndListsThem()
        {
            // "Ja" and "OK" answer the migration question at startup, so the numeric old fields
            // are copied before the run.
            using (var client = new Client(null, "Ja", "OK"))
            {
                NewRun(client, "01.02.2024", "31.03.2024");
                string output = client.Run("click next");
                Assert.Contains("Status (Success): Exportlauf wurde beendet.", output);

                // The files land in subfolder "DATEV/1" of the attachment path.
                string folder = Path.Combine(Convert.ToString(client.Value("SELECT [AttachPath] FROM [OADP]")), "DATEV", "1");
                string[] files = { "EXTF_Buchungsstapel_20240201_20240331.csv", "EXTF_Debitoren_Kreditoren.csv", "EXTF_Kontenbeschriftungen.csv", "Log.txt" };
                // Ordinal sorting puts the uppercase "EXTF" names before "Log.txt".
                Assert.Equal(files, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
                Assert.Contains("Journalbuchung: 13 - Steuerkennzeichen ohne DATEV BU-Schlüssel", File.ReadAllText(Path.Combine(folder, "Log.txt")));
                // One row per message: 6 journal entries written, one with a warning, 15 accounts, 4 partners.
                Assert.Equal("6|1|15|0|4|0|4", string.Join("|", new[] { "LINES", "ERROR", "LINES2", "ERROR2", "LINES3", "ERROR3", "ATTACH" }
                    .Select(t => Count($"SELECT COUNT(*) FROM [@SAPDATEV{t}] WHERE [DocEntry] = 1", client))));

                // The summary shows the run's lines as loaded back.
                string step4 = client.Show("next", "4edjour", "4edglacc", "4edcust", "4chjefile", "5starr1", "6gr1", "7gr");
                Assert.Contains("4edjour: edit \"6\"", step4);
                Assert.Contains("4edglacc: edit \"15\"", step4);
                Assert.Contains("4edcust: edit \"4\"", step4);
                // After the export, the button reads "&Beenden" and is disabled, and the
                // journal-entry file option is checked.
                Assert.Contains("next: button \"&Beenden\" (disabled)", step4);
                Assert.Contains("4chjefile: checkbox [x]", step4);
                Assert.Contains("5starr1: static \"Journalbuchungen (6)\"", step4);
                Assert.Contains("13 | Steuerkennzeichen ohne DATEV BU-Schlüssel | Konto 3120: X0 | Warnung | N", step4);
                Assert.Contains("Log.txt", step4);
            }
        }

        [Fact]
        public void WarningsCanBeConfirmedErrorsCannot()
        {
            using (var client = new Client())
            {
                NewRun(client, "01.02.2024", "31.03.2024");
                // Without the migration the partners lack numbers, so the message grid in folder 6
                // holds errors as well as the warning.
                client.Run("click next", "click folder6");
                // Errors sort before warnings: entries 8, 10 and 11 lack the partner's DATEV number.
                string grid = client.Show("6gr1");
                Assert.Contains("0 8 | Konto ohne gültige DATEV-Kontonummer", grid);
                Assert.Contains("3 13 | Steuerkennzeichen ohne DATEV BU-Schlüssel | Konto 3120: X0 | Warnung | N", grid);

                // Confirming row 3, the warning for entry 13, stores "Y"; trying to confirm row 0,
                // an error, is refused and the row stays "N".
                client.Run("click 6gr1 3 U_CONFIRM");
                Assert.Equal("Y", client.Value("SELECT [U_CONFIRM] FROM [@SAPDATEVERROR] WHERE [U_JOURNALENTRY] = 13"));
                Assert.Contains("Fehlermeldungen können nicht bestätigt werden.", client.Run("click 6gr1 0 U_CONFIRM"));
                Assert.Contains("0 8 | Konto ohne gültige DATEV-Kontonummer | Geschäftspartner C10001 hat keine DATEV-Kontonummer | Fehler | N", client.Show("6gr1"));

                // The column header turns every row to the opposite of the first one, an unconfirmed
                // error: the warning is confirmed again, the errors stay unconfirmed.
                client.Run("click 6gr1 3 U_CONFIRM", "dblclick 6gr1 -1 U_CONFIRM");
                // In LineId order the stored flags read N, N, N, Y: the three errors stay
                // unconfirmed, and the warning is confirmed again.
                Assert.Equal("N|N|N|Y", string.Join("|", client.Company.ExecuteSql("SELECT [U_CONFIRM] FROM [@SAPDATEVERROR] ORDER BY [LineId]").Rows.Cast<System.Data.DataRow>().Select(r => r[0])));
                Assert.Contains("next: button \"&Beenden\" (disabled)", client.Show("next"));
                // While the errors remain, Beenden and the files folder 7 both stay disabled.
                Assert.Contains("folder7: folder [ ] \"Dateien\" (disabled)", client.Show("folder7"));
            }
        }

        [Fact]
        public void AttachmentsTitleAndCommentAreStoredAndTheFilesCopied()
        {
            using (var client = new Client(null, "Ja", "OK"))
            {
                // Only journal entries are exported, for February 2024.
                NewRun(client, "01.02.2024", "29.02.2024", "click 3chgl", "click 3chcust", "click 3chsupp");
                client.Run("click next", "click folder7", "click 7gr 0");
                Assert.Contains("EXTF_Buchungsstapel_20240201_20240229.csv", client.Show("7edfile"));

                client.Run("set 7edtitle Buchungen Februar", "set 7edcomm an die Kanzlei");
                Assert.Equal("Buchungen Februar|an die Kanzlei", string.Join("|", client.Company.ExecuteSql("SELECT [U_TITLE], [U_COMMENT] FROM [@SAPDATEVATTACH] WHERE [LineId] = 1").Rows[0].ItemArray));
                Assert.Contains("Buchungen Februar", client.Show("7gr"));

                string target = Directory.CreateDirectory(Path.Combine(client.Folder, "copy")).FullName;
                client.Answer(target);
                // The queued answer picks the target folder; the batch file and Log.txt are copied
                // there.
                Assert.Contains("Dateien erfolgreich kopiert.", client.Run("click 7copy"));
                Assert.Equal(new[] { "EXTF_Buchungsstapel_20240201_20240229.csv", "Log.txt" }, Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
            }
        }

        [Fact]
        public void FinishedRunIsClosedFlaggedShownReadOnlyAndLeftOutOfADelta()
        {
            using (var client = new Client(null, "Ja", "OK"))
            {
                NewRun(client, "01.02.2024", "31.03.2024");
                // Confirming row 0 leaves DatevFirst of account 3120 still "Y" until the run is
                // finished.
                client.Run("click next", "click folder6", "click 6gr1 0 U_CONFIRM");
                Assert.Equal("Y", client.Value("SELECT [DatevFirst] FROM [OACT] WHERE [AcctCode] = '3120'"));
                // Beenden shows the files first, then asks.
                client.Run("click next");
                Assert.Contains("pane 7", client.Show());
                client.Answer("Ja");
                // After the files are shown, "Ja" closes the run: the form closes and the status
                // becomes 5.
                Assert.Contains("Der Exportlauf wird abgeschlossen", client.Run("click next"));
                Assert.Null(client.Host.Application.ActiveForm);
                Assert.Equal("5", client.Value("SELECT [U_STATUS] FROM [@SAPDATEVRUN] WHERE [DocEntry] = 1"));
                // Every account and partner the run exported is marked as transferred.
                Assert.Equal("N", client.Value("SELECT [DatevFirst] FROM [OACT] WHERE [AcctCode] = '3120'"));
                // Finishing sets DatevFirst to "N" on every account and partner the run exported,
                // so no account keeps "Y".
                Assert.Equal(0, Convert.ToInt32(client.Value("SELECT COUNT(*) FROM [OACT] WHERE [DatevFirst] = 'Y'")));
                Assert.Equal("N", client.Value("SELECT [DatevFirst] FROM [OCRD] WHERE [CardCode] = 'C10001'"));

                // Shown only: the finished run opens read-only.
                client.Answer("Nur Anzeigen");
                client.Run("menu B1DATEV", "click next", "click 1rbfinish", "click 1chfinish", "click 1table 1", "click next");
                string shown = client.Show("3eddesc", "3cbstatus", "next");
                Assert.Contains("3eddesc: edit \"Lauf 01.02.2024\" (disabled)", shown);
                Assert.Contains("3cbstatus: combo \"5\" (Abgeschlossen) ", shown);
                client.Run("click next");
                Assert.Contains("4edjour: edit \"6\" (disabled)", client.Show("4edjour"));

                // A delta run over the same period leaves out what the finished run holds.
                client.Run("close");
                client.Answer("Neuer Lauf", "Ja");
                // "Neuer Lauf" and "Ja" start a delta run based on the finished one; over the same
                // period it expects 0 journal entries.
                client.Run("menu B1DATEV", "click next", "click 1rbdelta", "click 1chfinish", "click 1table 1", "click next", "click next");
                Assert.Contains("4edjour: edit \"0\"", client.Show("4edjour"));
            }
        }
    }
}
