// Stand-in for the add-on framework that loads the plug-in into the ERP client: the plug-in's base class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SAPbouiCOM;

namespace IXRENOR
{
    public enum LogType
    {
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// What the client hands a plug-in: the client, the company and the framework's helpers.
    /// </summary>
    public interface ISBORef
    {
        SAPbouiCOM.Application SBO_Application { get; }
        SAPbobsCOM.Company SBO_Company { get; }
        SBOLib.UIHelper sboUI { get; }
        Databaseinterface.DatabaseInterface sboDI { get; }
        Infrastructure.SBOHelper sboHelp { get; }
    }

    /// <summary>
    /// A user-defined object of a data definition: its header table and child tables.
    /// </summary>
    public class UDODefinition
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string TableName { get; set; }
        public List<string> ChildTables { get; } = new List<string>();
    }

    /// <summary>
    /// Base of a plug-in. The loader (Infrastructure.AddOnLoader) sets sboRef, installs the data
    /// definition, calls Initialize and InitializeFinal, routes the client's events to the sboApp_
    /// handlers and calls Dispose at the end. Translation is the identity: the plug-in's texts are
    /// the base language; the { } marks of forms and data definitions are dropped.
    /// </summary>
    public abstract class PluginBase : IDisposable
    {
        public string PluginCode { get; set; }
        public string PluginID { get; set; }
        public int DatadefinitionVersion { get; set; }
        public ISBORef sboRef { get; set; }

        /// <summary>The plug-in's start: it creates its parts and adds its menus.</summary>
        public abstract void Initialize();

        public virtual void InitializeFinal()
        {
        }

        public virtual string GetDatadefinition()
        {
            return null;
        }

        public virtual List<string> GetUserRights()
        {
            return new List<string>();
        }

        public virtual bool sboApp_ItemEvent(string FormUID, ref ItemEvent pVal)
        {
            return true;
        }

        public virtual bool sboApp_MenuEvent(ref MenuEvent pVal)
        {
            return true;
        }

        public virtual bool sboApp_FormDataEvent(ref BusinessObjectInfo pVal)
        {
            return true;
        }

        public virtual void Dispose()
        {
        }

        public string GetTranslationMessage(string text)
        {
            return text;
        }

        public string GetTranslationValue(string text)
        {
            return text;
        }

        public string GetTranslationForm(string text)
        {
            return text == null ? null : Regex.Replace(text, @"\{([^{}]*)\}", "$1");
        }

        public string GetTranslationDataDefinition(string text)
        {
            return GetTranslationForm(text);
        }

        /// <summary>
        /// The form XML of that name from the plug-in's embedded resources ("...{name}.xml").
        /// </summary>
        public string GetTranslationFormByName(string name)
        {
            var assembly = GetType().Assembly;
            string resource = assembly.GetManifestResourceNames().First(r => r.EndsWith("." + name + ".xml", StringComparison.OrdinalIgnoreCase));
            using (var reader = new StreamReader(assembly.GetManifestResourceStream(resource)))
            {
                return GetTranslationForm(reader.ReadToEnd());
            }
        }

        private static readonly object LogLock = new object();

        /// <summary>Writes a line to the framework's log file (beside the company database).</summary>
        public void LogOnly(LogType type, string message)
        {
            string file = Path.ChangeExtension(sboRef?.SBO_Company?.DatabaseFile ?? Path.Combine(Path.GetTempPath(), "addon"), ".log");
            lock (LogLock)
            {
                File.AppendAllText(file, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} [{2}] {3}{4}", DateTime.Now, PluginCode, type, message, Environment.NewLine));
            }
        }
    }
}
