// The test classes run one after another: Mono's runtime can crash when several threads resolve an
// assembly's references for the first time at once, as test classes starting in parallel do.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SAP_Datev_AdddOn.Tests
{
    using System;
    using System.IO;
    using SAPbobsCOM;

    /// <summary>
    /// A fresh sample company in a temp folder, with the plug-in's user tables the engine reads.
    /// </summary>
    public class SampleCompany : IDisposable
    {
        private const string Document = "[DocEntry] int, [DocNum] int, [Series] int, [Object] nvarchar(20), [Canceled] nvarchar(1), [CreateDate] datetime, [UpdateDate] datetime, [Creator] nvarchar(50)";
        private const string Lines = "[DocEntry] int, [LineId] int, [VisOrder] int, [Object] nvarchar(20), [U_TEXT] nvarchar(max), [U_DETAIL] nvarchar(max)";

        public SampleCompany()
        {
            Folder = Path.Combine(Path.GetTempPath(), "datev_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            string db = Path.Combine(Folder, "company.db");
            Company.CreateDatabase(db);
            Company = new Company { DatabaseFile = db };
            Company.Connect();
            Company.ExecuteSql($"CREATE TABLE dbo.[@SAPDATEVRUN] ({Document}, [U_STATUS] nvarchar(1), [U_DESC] nvarchar(100), [U_GLACCOUNTS] nvarchar(1), [U_CUSTOMERS] nvarchar(1), "
                + "[U_SUPPLIERS] nvarchar(1), [U_JOURNALS] nvarchar(1), [U_ALLTYPES] nvarchar(1), [U_SALES] nvarchar(1), [U_PURCHASE] nvarchar(1), [U_MANUAL] nvarchar(1), "
                + "[U_DATETYPE] nvarchar(1), [U_START] datetime, [U_END] datetime, [U_STARTFISCAL] datetime, [U_UPDATER] nvarchar(50))");
            Company.ExecuteSql($"CREATE TABLE dbo.[@SAPDATEVLINES] ({Lines}, [U_JOURNALENTRY] int)");
            Company.ExecuteSql($"CREATE TABLE dbo.[@SAPDATEVERROR] ({Lines}, [U_JOURNALENTRY] int, [U_TYPE] nvarchar(1))");
            Company.ExecuteSql($"CREATE TABLE dbo.[@SAPDATEVLINES2] ({Lines}, [U_INTACCOUNT] nvarchar(15))");
            Company.ExecuteSql($"CREATE TABLE dbo.[@SAPDATEVLINES3] ({Lines}, [U_CARDCODE] nvarchar(15), [U_CARDNAME] nvarchar(100), [U_CARDTYPE] nvarchar(1))");
        }

        public string Folder { get; }

        public Company Company { get; }

        public void Dispose()
        {
            Company.Disconnect();
            Directory.Delete(Folder, true);
        }
    }
}
