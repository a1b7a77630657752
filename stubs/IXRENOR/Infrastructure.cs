// Stand-in for the add-on framework that loads the plug-in into the ERP client: the loader and the helpers.
using System;
using System.Collections.Generic;
using System.Globalization;
using SAPbouiCOM;

namespace IXRENOR.Infrastructure
{
    /// <summary>
    /// Loads a plug-in as the framework does: hands it the client and the company, installs its data
    /// definition, starts it, keeps its user rights, routes the client's events to it and disposes
    /// it at the end.
    /// </summary>
    public class AddOnLoader : ISBORef
    {
        private PluginBase plugin;

        public AddOnLoader(SAPbouiCOM.Application application, SAPbobsCOM.Company company)
        {
            SBO_Application = application;
            SBO_Company = company;
            sboUI = new SBOLib.UIHelper(application);
            sboDI = new Databaseinterface.DatabaseInterface(company);
            sboHelp = new SBOHelper();
        }

        public SAPbouiCOM.Application SBO_Application { get; }
        public SAPbobsCOM.Company SBO_Company { get; }
        public SBOLib.UIHelper sboUI { get; }
        public Databaseinterface.DatabaseInterface sboDI { get; }
        public SBOHelper sboHelp { get; }

        /// <summary>The rights the plug-in registered.</summary>
        public List<string> UserRights { get; } = new List<string>();

        public void Load(PluginBase addOn)
        {
            plugin = addOn;
            plugin.sboRef = this;
            new UDOConnector.DataDefinitionInstaller(SBO_Company).Install(plugin.GetDatadefinition());
            plugin.Initialize();
            plugin.InitializeFinal();
            UserRights.AddRange(plugin.GetUserRights());
            SBO_Application.ItemEvent += OnItemEvent;
            SBO_Application.MenuEvent += OnMenuEvent;
            SBO_Application.FormDataEvent += OnFormDataEvent;
        }

        public void Unload()
        {
            SBO_Application.ItemEvent -= OnItemEvent;
            SBO_Application.MenuEvent -= OnMenuEvent;
            SBO_Application.FormDataEvent -= OnFormDataEvent;
            plugin.Dispose();
        }

        private void OnItemEvent(string FormUID, ref ItemEvent pVal, out bool BubbleEvent)
        {
            BubbleEvent = plugin.sboApp_ItemEvent(FormUID, ref pVal);
        }

        private void OnMenuEvent(ref MenuEvent pVal, out bool BubbleEvent)
        {
            BubbleEvent = plugin.sboApp_MenuEvent(ref pVal);
        }

        private void OnFormDataEvent(ref BusinessObjectInfo pVal, out bool BubbleEvent)
        {
            BubbleEvent = plugin.sboApp_FormDataEvent(ref pVal);
        }
    }

    /// <summary>
    /// Small helpers of the framework. Dates in data sources are yyyyMMdd.
    /// </summary>
    public class SBOHelper
    {
        /// <summary>
        /// Host: asks the user for a folder (gets the start folder, returns the chosen folder or an
        /// empty text when the user cancels).
        /// </summary>
        public Func<string, string> DirectoryQuestion { get; set; }

        public string GetDirectoryPath(string startPath)
        {
            return DirectoryQuestion?.Invoke(startPath) ?? "";
        }

        /// <summary>A data-source date (yyyyMMdd) or the date text of a database row.</summary>
        public DateTime GetDateFromSBODataSource(string value)
        {
            DateTime date;
            if (DateTime.TryParseExact(value.Trim(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return date;
            return DateTime.Parse(value, CultureInfo.CurrentCulture);
        }

        public string GetSBODataSourceDate(DateTime value)
        {
            return value.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }

        public string GetSBODataSourceDecimal(decimal value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The text between the first start mark and the next end mark, or an empty text.</summary>
        public string GetSubstringBetween(string start, string end, string text)
        {
            int from = text == null ? -1 : text.IndexOf(start, StringComparison.Ordinal);
            if (from < 0)
                return "";
            from += start.Length;
            int to = text.IndexOf(end, from, StringComparison.Ordinal);
            return to < 0 ? "" : text.Substring(from, to - from);
        }
    }
}
