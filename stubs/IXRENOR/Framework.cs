// Stand-in for the add-on framework that loads the plug-in into the ERP client: its UI and database helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace SBOLib
{
    /// <summary>The framework's UI helper: forms from form XML, menus and the scaling of positions.</summary>
    public class UIHelper
    {
        private readonly SAPbouiCOM.Application application;

        public UIHelper(SAPbouiCOM.Application application)
        {
            this.application = application;
        }

        /// <summary>Creates the form of the form XML with the form type as its unique id.</summary>
        public SAPbouiCOM.Form CreateFormDynamic(string xml, string formType)
        {
            var document = new XmlDocument();
            document.LoadXml(xml);
            var form = (XmlElement)document.SelectSingleNode("//form");
            form.SetAttribute("uid", formType);
            form.SetAttribute("FormType", formType);
            string batch = document.OuterXml;
            application.LoadBatchActions(ref batch);
            return application.Forms.Item(formType);
        }

        /// <summary>The same; the flags (centre, modal, ...) change nothing in the stand-in.</summary>
        public SAPbouiCOM.Form CreateFormDynamic(string xml, string formType, bool flag1, bool flag2, bool flag3, bool flag4)
        {
            return CreateFormDynamic(xml, formType);
        }

        public void AddMenueItem(string uid, string caption)
        {
            application.AddMenu(uid, caption);
        }

        public void RemoveMenueItem(string uid)
        {
            application.Menus.RemoveEx(uid);
        }

        // The client draws at 100 %: design units are pixels.
        public int GetDynamicWidth(int value) => value;
        public int GetDynamicHeight(int value) => value;
        public int GetDynamicLeftPosition(int value) => value;
        public int GetDynamicTopPosition(int value) => value;
    }
}

namespace Databaseinterface
{
    /// <summary>The framework's database interface: runs SQL on the company database.</summary>
    public class DatabaseInterface
    {
        private readonly SAPbobsCOM.Company company;

        public DatabaseInterface(SAPbobsCOM.Company company)
        {
            this.company = company;
        }

        public void SBOExecuteCommand(string sql)
        {
            company.ExecuteSql(ConvertCommandToHana(sql));
        }

        public System.Data.DataTable SBOExecuteCommandDataTable(string sql)
        {
            return company.ExecuteSql(ConvertCommandToHana(sql));
        }

        /// <summary>The first column of the first row, or null.</summary>
        public object SBOExecuteCommandSingleValue(string sql)
        {
            var table = SBOExecuteCommandDataTable(sql);
            return table.Rows.Count == 0 || table.Columns.Count == 0 ? null : table.Rows[0][0];
        }

        /// <summary>
        /// SQL Server's dialect to HANA's, only when the company is on HANA: dbo.[T] and [col] become
        /// "T" and "col", isnull becomes IFNULL.
        /// </summary>
        public string ConvertCommandToHana(string sql)
        {
            if (company.DbServerType != SAPbobsCOM.BoDataServerTypes.dst_HANADB)
                return sql;
            sql = Regex.Replace(sql, @"dbo\.", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\[([^\]]+)\]", "\"$1\"");
            return Regex.Replace(sql, @"\bisnull\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
        }
    }
}

namespace IXRENOR.UDOConnector
{
    /// <summary>
    /// Installs a plug-in's data definition: user tables (with the system columns of their type),
    /// their fields, and the UDO registered in OUDO/UDO1. Tables, fields and the UDO that exist are
    /// kept, so a plug-in can start any number of times.
    /// </summary>
    public class DataDefinitionInstaller
    {
        private readonly SAPbobsCOM.Company company;

        public DataDefinitionInstaller(SAPbobsCOM.Company company)
        {
            this.company = company;
        }

        private static readonly Dictionary<string, string> SystemColumns = new Dictionary<string, string>
        {
            ["Document"] = "[DocEntry] int PRIMARY KEY, [DocNum] int, [Series] int, [Object] nvarchar(20), [Canceled] nvarchar(1) DEFAULT 'N', [Status] nvarchar(1) DEFAULT 'O', [CreateDate] datetime, [UpdateDate] datetime, [Creator] nvarchar(50)",
            ["DocumentLines"] = "[DocEntry] int, [LineId] int, [VisOrder] int, [Object] nvarchar(20), PRIMARY KEY ([DocEntry], [LineId])",
            ["NoObject"] = "[Code] nvarchar(50) PRIMARY KEY, [Name] nvarchar(100)"
        };

        public void Install(string dataDefinition)
        {
            if (string.IsNullOrEmpty(dataDefinition))
                return;
            var document = new XmlDocument();
            document.LoadXml(dataDefinition);
            foreach (XmlElement table in document.SelectNodes("/DataDefinition/Table"))
            {
                string name = "@" + table.GetAttribute("Name");
                company.ExecuteSql(string.Format("CREATE TABLE IF NOT EXISTS [{0}] ({1})", name, SystemColumns[table.GetAttribute("Type")]));
                var columns = new HashSet<string>(company.ExecuteSql(string.Format("SELECT * FROM [{0}] WHERE 1 = 0", name)).Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName), StringComparer.OrdinalIgnoreCase);
                foreach (XmlElement field in table.SelectNodes("Field"))
                {
                    string column = "U_" + field.GetAttribute("Name");
                    if (!columns.Contains(column))
                        company.ExecuteSql(string.Format("ALTER TABLE [{0}] ADD [{1}] {2}", name, column, ColumnType(field)));
                }
            }
            company.ExecuteSql("CREATE TABLE IF NOT EXISTS [OUDO] ([Code] nvarchar(20) PRIMARY KEY, [Name] nvarchar(100), [TableName] nvarchar(20), [TYPE] nvarchar(1))");
            company.ExecuteSql("CREATE TABLE IF NOT EXISTS [UDO1] ([Code] nvarchar(20), [SonNum] int, [TableName] nvarchar(20))");
            foreach (XmlElement udo in document.SelectNodes("/DataDefinition/UDO"))
            {
                var definition = new UDODefinition { Code = udo.GetAttribute("Code"), Name = udo.GetAttribute("Name"), TableName = udo.GetAttribute("Table") };
                definition.ChildTables.AddRange(udo.SelectNodes("Child").Cast<XmlElement>().Select(c => c.GetAttribute("Table")));
                Register(definition);
            }
        }

        private void Register(UDODefinition udo)
        {
            if (company.ExecuteSql("SELECT [Code] FROM [OUDO] WHERE [Code] = @p0", udo.Code).Rows.Count > 0)
                return;
            company.ExecuteSql("INSERT INTO [OUDO] ([Code], [Name], [TableName], [TYPE]) VALUES (@p0, @p1, @p2, '3')", udo.Code, udo.Name, udo.TableName);
            for (int i = 0; i < udo.ChildTables.Count; i++)
                company.ExecuteSql("INSERT INTO [UDO1] ([Code], [SonNum], [TableName]) VALUES (@p0, @p1, @p2)", udo.Code, i + 1, udo.ChildTables[i]);
        }

        private static string ColumnType(XmlElement field)
        {
            switch (field.GetAttribute("Type"))
            {
                case "Alpha": return string.Format("nvarchar({0})", field.GetAttribute("Size"));
                case "Numeric": return "int";
                case "Date": return "datetime";
                default: return "ntext";
            }
        }
    }
}
