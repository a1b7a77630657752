// Stand-in for the ERP's DI API (SAPbobsCOM): the company database is one SQLite file.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using Mono.Data.Sqlite;

namespace SAPbobsCOM
{
    public enum BoObjectTypes
    {
        BoRecordset = 300
    }

    public enum BoDataServerTypes
    {
        dst_HANADB = 9,
        dst_MSSQL2016 = 10
    }

    /// <summary>
    /// The only export type the project compares with; it is the stand-in's default, so the GoBD
    /// tables are written with their header row.
    /// </summary>
    public enum BoDiExportXmlEnum
    {
        edp_SAPHeader
    }

    public class Company
    {
        /// <summary>
        /// The given code releases every DI object with Marshal.ReleaseComObject, which throws for
        /// a managed object. Both release calls skip their original for such objects; COM objects
        /// keep the runtime's behaviour.
        /// </summary>
        static Company()
        {
            var harmony = new Harmony("stubs.SAPbobsCOM.release");
            var prefix = new HarmonyMethod(typeof(Company).GetMethod(nameof(SkipRelease), BindingFlags.NonPublic | BindingFlags.Static));
            harmony.Patch(typeof(Marshal).GetMethod("ReleaseComObject", new[] { typeof(object) }), prefix);
            harmony.Patch(typeof(Marshal).GetMethod("FinalReleaseComObject", new[] { typeof(object) }), prefix);
            SqlDialect.RegisterFunctions();
        }

        private static bool SkipRelease(object __0, ref int __result)
        {
            if (__0 == null || Marshal.IsComObject(__0))
            {
                return true;
            }
            __result = 0;
            return false;
        }

        private readonly object _lock = new object();
        private SqliteConnection _connection;

        public string UserName { get; set; } = "manager";
        /// <summary>The company's database name.</summary>
        public string CompanyDB { get; set; }
        /// <summary>The stand-in's own: path of the company's SQLite file.</summary>
        public string DatabaseFile { get; set; }
        public BoDataServerTypes DbServerType { get; set; } = BoDataServerTypes.dst_MSSQL2016;
        public BoDiExportXmlEnum XmlExportType { get; set; } = BoDiExportXmlEnum.edp_SAPHeader;

        /// <summary>Opens the SQLite file named by DatabaseFile; returns 0. A missing file throws.</summary>
        public int Connect()
        {
            if (!File.Exists(DatabaseFile))
            {
                throw new COMException("Company database not found: " + DatabaseFile);
            }
            Open();
            return 0;
        }

        public void Disconnect()
        {
            lock (_lock)
            {
                _connection?.Dispose();
                _connection = null;
            }
        }

        public object GetBusinessObject(BoObjectTypes Object)
        {
            if (Object != BoObjectTypes.BoRecordset)
            {
                throw new COMException("Business object not supported by the stand-in: " + Object);
            }
            return new Recordset(this);
        }

        /// <summary>
        /// The stand-in's own plumbing for the host side (UI and add-on framework stand-ins): runs
        /// SQL of the SQL Server dialect through the same path as Recordset.DoQuery, with the values
        /// bound as @p0, @p1, ... A SELECT gives its rows (NULL as DBNull, date columns as
        /// DateTime); any other statement gives an empty table.
        /// </summary>
        public DataTable ExecuteSql(string sql, params object[] values)
        {
            var result = Run(sql, values);
            var table = new DataTable();
            for (int i = 0; i < result.Names.Length; i++)
            {
                string name = result.Names[i];
                for (int n = 1; table.Columns.Contains(name); n++)
                {
                    name = result.Names[i] + n;
                }
                table.Columns.Add(name, SqlDialect.ClrType(result.Kinds[i]));
            }
            foreach (object[] row in result.Rows)
            {
                table.Rows.Add(Array.ConvertAll(row, v => v ?? DBNull.Value));
            }
            return table;
        }

        /// <summary>
        /// Creates the company database file from the seed script (replacing an existing file);
        /// without a script the seed/company.sql beside this assembly is used. The attachments
        /// folder (OADP.AttachPath) is set to a writable folder beside the file.
        /// </summary>
        public static void CreateDatabase(string dbFile, string seedSqlFile = null)
        {
            // CodeBase, not Location: test runners load a shadow copy without the seed beside it.
            seedSqlFile = seedSqlFile ?? Path.Combine(Path.GetDirectoryName(new Uri(typeof(Company).Assembly.CodeBase).LocalPath), "seed", "company.sql");
            string script = File.ReadAllText(seedSqlFile);
            if (File.Exists(dbFile))
            {
                File.Delete(dbFile);
            }
            string attachPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dbFile)), Path.GetFileNameWithoutExtension(dbFile) + "_Attachments") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(attachPath);
            var company = new Company { DatabaseFile = dbFile };
            try
            {
                company.Open();
                company.Run(script, null);
                company.Run("UPDATE dbo.[OADP] SET [AttachPath] = @p0", new object[] { attachPath });
            }
            finally
            {
                company.Disconnect();
            }
        }

        private void Open()
        {
            lock (_lock)
            {
                if (_connection == null)
                {
                    var connection = new SqliteConnection("Data Source=" + DatabaseFile + ";Version=3;Default Timeout=30");
                    connection.Open();
                    _connection = connection;
                }
            }
        }

        internal class Result
        {
            internal string[] Names;
            internal SqlDialect.Kind[] Kinds;
            internal int[] Scales;
            internal List<object[]> Rows = new List<object[]>();
        }

        /// <summary>
        /// The one query path: adapts the statement, runs it under the connection's lock and reads
        /// every row at once. Errors come back as COMException, as from the DI API.
        /// </summary>
        internal Result Run(string sql, object[] values)
        {
            string adapted = SqlDialect.Adapt(sql);
            var result = new Result();
            lock (_lock)
            {
                if (_connection == null)
                {
                    throw new COMException("Not connected to a company");
                }
                try
                {
                    using (var command = _connection.CreateCommand())
                    {
                        command.CommandText = adapted;
                        for (int i = 0; values != null && i < values.Length; i++)
                        {
                            command.Parameters.AddWithValue("@p" + i, SqlDialect.ToParameter(values[i]));
                        }
                        using (var reader = command.ExecuteReader())
                        {
                            result.Names = new string[reader.FieldCount];
                            result.Kinds = new SqlDialect.Kind[reader.FieldCount];
                            result.Scales = new int[reader.FieldCount];
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                result.Names[i] = reader.GetName(i);
                                result.Kinds[i] = SqlDialect.KindOf(reader.GetDataTypeName(i));
                                result.Scales[i] = SqlDialect.ScaleOf(reader.GetDataTypeName(i));
                            }
                            while (reader.Read())
                            {
                                var row = new object[reader.FieldCount];
                                for (int i = 0; i < row.Length; i++)
                                {
                                    row[i] = SqlDialect.FromDb(reader.GetValue(i), result.Kinds[i], result.Scales[i]);
                                }
                                result.Rows.Add(row);
                            }
                        }
                    }
                    SqlDialect.InferKinds(result.Kinds, result.Rows, MinMaxOfDates(adapted, result.Kinds));
                }
                catch (SqliteException ex)
                {
                    throw new COMException(ex.Message + " [" + adapted + "]", ex);
                }
            }
            return result;
        }

        /// <summary>Which result columns without a declared type are MIN or MAX of a date column.</summary>
        private bool[] MinMaxOfDates(string sql, SqlDialect.Kind[] kinds)
        {
            var dates = new bool[kinds.Length];
            if (!kinds.Contains(SqlDialect.Kind.Other))
            {
                return dates;
            }
            string[] columns = SqlDialect.MinMaxColumns(sql, out List<string> tables);
            for (int i = 0; i < dates.Length && i < columns.Length; i++)
            {
                dates[i] = kinds[i] == SqlDialect.Kind.Other && columns[i] != null && tables.Any(table =>
                {
                    using (var command = _connection.CreateCommand())
                    {
                        command.CommandText = "PRAGMA table_info([" + table + "])";
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                if (string.Equals(reader.GetString(1), columns[i], StringComparison.OrdinalIgnoreCase))
                                {
                                    return SqlDialect.KindOf(reader.GetString(2)) == SqlDialect.Kind.Date;
                                }
                            }
                        }
                    }
                    return false;
                });
            }
            return dates;
        }
    }
}
