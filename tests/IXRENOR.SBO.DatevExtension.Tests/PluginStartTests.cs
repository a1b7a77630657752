/*
 * Checks what starting the plug-in on a fresh company does. It reports the menus and rights it
 * installs, registers the SAPDATEVRUN object with seven child rows, leaves the settings table
 * empty and seeds 15 Sachverhalte. A second host on the same database must add none of these
 * again. The migration tests pass start answers to Client, whose default answer is "Nein", and one
 * test removes the old add-on's field before starting.
 */
using System;
using System.Linq;
using B1Client;
using Xunit;

namespace IXRENOR.SBO.DatevExtension.Tests
{
    public class PluginStartTests
    {
        [Fact]
        public void StartInstallsTablesMenusRightsAndSeedsTheSachverhalteOnce()
        {
            using (var client = new Client())
            {
                // Output already holds everything the start wrote while Client was being
                // constructed.
                string output = string.Join("\n", client.Output);
                Assert.Contains("Menüs: B1DATEV (Datev Lauf ausführen), B1DATGOBD (GoBD Export), B1DATOLD (DATEV Export (Altdaten))", output);
                Assert.Contains("Benutzerrechte: Datev Lauf ausführen, GoBD Export, DATEV Export (Altdaten)", output);
                Assert.Equal("SAPDATEVRUN", client.Value("SELECT [TableName] FROM [OUDO] WHERE [Code] = 'SAPDATEVRUN'"));
                // Seven UDO1 rows belong to the SAPDATEVRUN object.
                Assert.Equal(7L, Convert.ToInt64(client.Value("SELECT COUNT(*) FROM [UDO1] WHERE [Code] = 'SAPDATEVRUN'")));
                Assert.Equal(0L, Convert.ToInt64(client.Value("SELECT COUNT(*) FROM [@SAPDATEVCONF]")));
                Assert.Equal(15L, Convert.ToInt64(client.Value("SELECT COUNT(*) FROM [@DATEV_SACHVERHALTE]")));

                // A second start on the same company finds the tables, the UDO and every Sachverhalt.
                using (var again = new ClientHost(client.Company.DatabaseFile, () => "Nein", _ => { }))
                {
                }
                // After the second host is created and disposed, the counts are unchanged: still
                // 15 Sachverhalte and a single OUDO row.
                Assert.Equal(15L, Convert.ToInt64(client.Value("SELECT COUNT(*) FROM [@DATEV_SACHVERHALTE]")));
                Assert.Equal(1L, Convert.ToInt64(client.Value("SELECT COUNT(*) FROM [OUDO]")));
            }
        }

        [Fact]
        public void MigrationAnsweredJaCopiesTheNumericOldFields()
        {
            // "Ja" accepts the migration of the old fields, and "OK" answers the question that
            // follows.
            using (var client = new Client(null, "Ja", "OK"))
            {
                string output = string.Join("\n", client.Output);
                Assert.Contains("Geschäftspartnerfelder: Erfolgreich", output);
                Assert.Contains("Kontenfelder: Erfolgreich", output);
                // Account 4930 has a numeric old value, so it gets 4930 as its number and
                // DatevFirst "Y"; account 4980 does not, so it stays DBNull.
                Assert.Equal(4930, client.Value("SELECT [DatevAcct] FROM [OACT] WHERE [AcctCode] = '4930'"));
                Assert.Equal("Y", client.Value("SELECT [DatevFirst] FROM [OACT] WHERE [AcctCode] = '4930'"));
                // Not numeric: left without a DATEV number.
                Assert.Equal(DBNull.Value, client.Value("SELECT [DatevAcct] FROM [OACT] WHERE [AcctCode] = '4980'"));
                Assert.Equal(10001, client.Value("SELECT [DatevAcct] FROM [OCRD] WHERE [CardCode] = 'C10001'"));
                Assert.Equal("Y", client.Value("SELECT [DatevFirst] FROM [OCRD] WHERE [CardCode] = 'C10001'"));
            }
        }

        [Fact]
        public void MigrationAnsweredNeinChangesNothing()
        {
            using (var client = new Client(null, "Nein"))
            {
                Assert.DoesNotContain(client.Output, o => o.Contains("Datenübernahme"));
                Assert.Equal(DBNull.Value, client.Value("SELECT [DatevAcct] FROM [OACT] WHERE [AcctCode] = '4930'"));
                Assert.Equal(DBNull.Value, client.Value("SELECT [DatevAcct] FROM [OCRD] WHERE [CardCode] = 'C10001'"));
            }
        }

        [Fact]
        public void WithoutTheOldAddOnNoQuestionIsAsked()
        {
            // Deleting the BD_IsAut field from CUFD before the start means the question is never
            // asked: the queued "Ja" goes unused and nothing is migrated.
            using (var client = new Client(c => c.ExecuteSql("DELETE FROM [CUFD] WHERE [AliasID] = 'BD_IsAut'"), "Ja"))
            {
                Assert.DoesNotContain(client.Output, o => o.Contains("alten DATEV AddOn"));
                Assert.Equal(DBNull.Value, client.Value("SELECT [DatevAcct] FROM [OACT] WHERE [AcctCode] = '4930'"));
            }
        }

        [Fact]
        public void DisposeRemovesTheMainMenu()
        {
            // Client.Dispose is not used here: the host is disposed by hand, so the company is
            // disconnected at the end and the client folder is left behind.
            var client = new Client();
            var menus = client.Host.Application.Menus;
            client.Host.Dispose();
            // Disposing removes only the B1DATEV menu; B1DATGOBD stays in place.
            Assert.False(menus.Exists("B1DATEV"));
            Assert.True(menus.Exists("B1DATGOBD"));
            client.Company.Disconnect();
        }
    }
}
