/*
 * Entry point of a SAP Business One plug-in for DATEV export. Initialize builds the sub-handlers
 * and registers three menu entries, then offers to migrate fields from an older add-on if it finds
 * that add-on's fields. InitializeFinal seeds the @DATEV_SACHVERHALTE table on a background task.
 * SAP hands its item, menu and form-data events to this one class, which routes them to the
 * wizard, the GoBD handler or the old-data export by form type or menu UID. All routing is skipped
 * while bValidate is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using SAPbobsCOM;
using SAPbouiCOM;
using System.Data;
using IXRENOR.SBO.DatevExtension.Properties;

namespace IXRENOR.SBO.DatevExtension
{
    #region Startup/Initialisation
    public class SBOEntry : PluginBase
    {
        /// <summary>
        /// Passed to the base class as DatadefinitionVersion in the constructor; GetDatadefinition
        /// supplies the matching definition text.
        /// </summary>
        private const int DataVersion = 12;
        #region Constants
        /// <summary>
        /// Initialize registers these UIDs and sboApp_MenuEvent switches on them, so a change here
        /// must keep both in step.
        /// </summary>
        internal const string MenuUid = "B1DATEV"; //Everything except characters, numbers, and underscore
        internal const string MenuUidGoBD = "B1DATGOBD";
        internal const string MenuUidOldData = "B1DATOLD";
        #endregion

        #region Properties
        /// <summary>
        /// These handlers stay null until Initialize runs, and the event handlers call into them
        /// without a null check.
        /// </summary>
        internal WizardForm subWizardForm;
        internal GoBD subGoBD;
        internal UDOConnector subUDOConnector;
        internal ExternalConnector subExternalConnector;

        /// <summary>
        /// While false, every event handler returns true at once and routes nothing. Nothing in
        /// this class sets it to false.
        /// </summary>
        internal bool bValidate = true;
        #endregion

        #region Constructors
        public SBOEntry()
        {
            this.PluginCode = "SAPDATEV";
            this.PluginID = "SAP Datev Addon";
            this.DatadefinitionVersion = DataVersion;
        }
        #endregion

        #region Methods
        /// <summary>
        /// The DATEV engine for the company, writing into the given folder.
        /// </summary>
        internal SAP_Datev_AdddOn.Export InitDll(string path)
        {
            // Each call builds a new export engine from the current company connection, so callers
            // get no shared state between runs.
            return new SAP_Datev_AdddOn.Export(sboRef.SBO_Company, path);
        }

        /// <summary>
        /// Asks the user, and on consent copies the old add-on's account numbers into the standard
        /// DATEV fields through SetDatevAccounts. It then reports the business-partner result as
        /// {0} and the account result as {1}. Any exception, including from the message boxes, is
        /// swallowed, so startup goes on.
        /// </summary>
        void MoveDatevAcct()
        {
            try
            {
                int iRet = sboRef.SBO_Application.MessageBox("Initialisierung DATEV AddOn v2:\n" +
                    "Wollen Sie die Felder aus dem alten DATEV AddOn übernehmen?",
                    1, "Ja", "Nein");

                // MessageBox returns the 1-based index of the pressed button, so 1 is "Ja".
                if (iRet == 1)
                {
                    string sOCRD = string.Empty;
                    string sOACT = string.Empty;

                    //DatevAcct  und DatevFirst  <- BD_Datev, BD_Erst
                    //DatevAutoA und AutoAccAc   <-            BD_IsAut
                    //DatevAutoB und AutoAccBp   <-            neu
                    //DatevSEBPD = -1            <-            neu
                    //DatevAutoT = Y             <-            neu
                    SetDatevAccounts(out sOACT, out sOCRD);

                    sboRef.SBO_Application.MessageBox(String.Format(
                        "Datenübernahme DATEV AddOn v2:\n\n" +
                        "Geschäftspartnerfelder: {0}\n" +
                        "Kontenfelder: {1}\n\n" +
                        "Bitte überprüfen Sie die weitere Konfiguration des neuen DATEV AddOn v2:\n" +
                        "- Detaildefinition der Steuerkennzeichen für das DATEV-Kennzeichen / Sachverhalte L+L\n" +
                        "- DATEV-Kennzeichen der Projekte und Kostenstellen\n" +
                        "- Belegeinstellungen > Journalbuchung nach Belegzeilen aufteilen: \"Aufgeteilt\"\n\n" +
                        "Mehr Informationen: SAP Note 2527459\n"
                        ,
                    sOCRD, sOACT));
                }
            }
            catch { }
        }
        /// <summary>
        /// Counts the user-defined fields on OCRD and OACT whose alias starts with BD. It returns
        /// true only when the count is exactly five: four or six fields yield false. A failing
        /// query also yields false.
        /// </summary>
        bool OldDatevInstalled()
        {
            bool bReturnValue = false;
            try
            {
                string sQuery = "SELECT COUNT('A') FROM \"CUFD\" WHERE (\"TableID\" = 'OCRD' OR \"TableID\" = 'OACT') AND \"AliasID\" LIKE 'BD%'";
                SAPbobsCOM.Recordset oLocalRecordset = (SAPbobsCOM.Recordset)sboRef.SBO_Company.GetBusinessObject(BoObjectTypes.BoRecordset);
                oLocalRecordset.DoQuery(sQuery);
                oLocalRecordset.MoveFirst();
                // The single row holds the count. It is compared as an integer, so the driver's
                // numeric type does not matter.
                if (Convert.ToInt32(oLocalRecordset.Fields.Item(0).Value) == 5)
                {
                    bReturnValue = true;
                }
                //SAP Note 1860450 - COM-Errorhandling: Distributed COM-Fehler (80010108) bei Forms
                //Um eine fehlerfreie Ausführung auch in der Konfiguration Standalone-Server<->Windows Client innerhalb der DI-Api
                //zu garantieren, muss das COM-Objekt in seiner Lebensdauer explizit gesteuert werden.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(oLocalRecordset);
            }
            catch { }
            return bReturnValue;
        }


        /// <summary>
        /// Both outputs start as "Fehler" and switch to "Erfolgreich" only when their UPDATE runs
        /// without throwing. Each update has its own try, so a failure on one table does not stop
        /// the other. The business-partner update runs first on the shared recordset.
        /// </summary>
        void SetDatevAccounts(out string ResultOACT, out string ResultOCRD)
        {
            ResultOACT = "Fehler";
            ResultOCRD = "Fehler";

            try
            {
                // On SQL Server, NOT LIKE '%[^0-9]%' keeps only values made of digits, and the
                // length limit keeps the CAST to INT in range. For example, '12345' is copied but
                // '12A4' is skipped. Accounts allow at most 8 digits and business partners at most
                // 9.
                string sOACT = "UPDATE \"OACT\" SET \"DatevAcct\" = CAST(\"U_BD_Datev\" AS INT), \"DatevFirst\" = \"U_BD_Erst\", \"DatevAutoA\" = \"U_BD_IsAut\" WHERE \"U_BD_Datev\" NOT LIKE '%[^0-9]%' AND LEN(\"U_BD_Datev\") < 9";
                string sOCRD = "UPDATE \"OCRD\" SET \"DatevAcct\" = CAST(\"U_BD_Datev\" AS INT), \"DatevFirst\" = 'Y' WHERE \"U_BD_Datev\" NOT LIKE '%[^0-9]%' AND LEN(\"U_BD_Datev\") < 10";

                // HANA names the length function LENGTH. The plain text replace is enough because
                // "LEN" occurs in each statement only as that function name.
                if (sboRef.SBO_Company.DbServerType == BoDataServerTypes.dst_HANADB)
                {
                    sOACT = sOACT.Replace("LEN", "LENGTH");
                    sOCRD = sOCRD.Replace("LEN", "LENGTH");
                }

                SAPbobsCOM.Recordset oLocalRecordset = (SAPbobsCOM.Recordset)sboRef.SBO_Company.GetBusinessObject(BoObjectTypes.BoRecordset);
                try
                {
                    // Runs the business-partner update, which also sets DatevFirst to 'Y' for
                    // every matched row.
                    oLocalRecordset.DoQuery(sOCRD);
                    ResultOCRD = "Erfolgreich";
                }
                catch { };

                try
                {
                    oLocalRecordset.DoQuery(sOACT);
                    ResultOACT = "Erfolgreich";
                }
                catch { };

                //SAP Note 1860450 - COM-Errorhandling: Distributed COM-Fehler (80010108) bei Forms
                //Um eine fehlerfreie Ausführung auch in der Konfiguration Standalone-Server<->Windows Client innerhalb der DI-Api
                //zu garantieren, muss das COM-Objekt in seiner Lebensdauer explizit gesteuert werden.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(oLocalRecordset);
            }
            catch { }
        }
        #endregion

        #region Interface Implementations
        //IDisposable
        public override void Dispose()
        {
            try
            {
                // Only the main "Datev Lauf ausführen" entry is removed here; the GoBD and
                // old-data entries are left in place.
                this.sboRef.sboUI.RemoveMenueItem(SBOEntry.MenuUid);
            }
            catch { }
        }

        //IPlugin
        /// <summary>
        /// The plug-in's start: its parts, its three menus, and the migration of the old add-on's
        /// fields when that add-on was installed.
        /// </summary>
        public override void Initialize()
        {
            // The handlers are created before the menus are added, so a menu click can never reach
            // a handler that is still null.
            this.subWizardForm = new WizardForm(this);
            this.subGoBD = new GoBD(this, sboRef.SBO_Company, sboRef.SBO_Application);
            this.subUDOConnector = new UDOConnector(this);
            this.subExternalConnector = new ExternalConnector(this);

            this.sboRef.sboUI.AddMenueItem(SBOEntry.MenuUid, this.GetTranslationValue("Datev Lauf ausführen"));
            this.sboRef.sboUI.AddMenueItem(SBOEntry.MenuUidGoBD, this.GetTranslationValue("GoBD Export"));
            this.sboRef.sboUI.AddMenueItem(SBOEntry.MenuUidOldData, this.GetTranslationValue("DATEV Export (Altdaten)"));

            // The migration prompt comes last, after the menus exist, and only when exactly five
            // of the old add-on's fields were found.
            if (OldDatevInstalled())
            {
                MoveDatevAcct();
            }
        }

        public override string GetDatadefinition()
        {
            // Translates the embedded data-definition resource before the base class uses it.
            return this.GetTranslationDataDefinition(Resources.DataDefinition);
        }

        public override void InitializeFinal()
        {
            // Maps the codes stored in @DATEV_SACHVERHALTE to translated labels. The codes are not
            // contiguous: 6, 14, 15 and 17–100 are absent.
            Dictionary<string, string> oValues = new Dictionary<string, string>();
            oValues.Add("1", this.GetTranslationMessage("Bezogene Leistungen von im Ausland ansässigem Unternehmer(Nr. 1)"));
            oValues.Add("2", this.GetTranslationMessage("Lieferung sicherungsübereigneter Gegenstände(Nr. 2)"));
            oValues.Add("3", this.GetTranslationMessage("Umsätze, die unter das Grunderwerbsteuergesetz fallen(Nr. 3)"));
            oValues.Add("4", this.GetTranslationMessage("Bauleistungen eines im Inland ansässigen Unternehmers (Nr. 4)"));
            oValues.Add("5", this.GetTranslationMessage("Lieferung von Gas und Elektrizität von im Ausland ansässigem Unternehmer (Nr. 5)"));

            oValues.Add("7", this.GetTranslationMessage("Im Inland steuerpflichtige sonst. Leistungen"));
            oValues.Add("8", this.GetTranslationMessage("Treibhausgasemissionszertifikate(Nr. 6)(gültig ab 01.07.2010)"));
            oValues.Add("9", this.GetTranslationMessage("Altmetall / Schrott / Plastikabfälle o.ä. (Nr. 7., Anlage 3)(gültig ab 01.01.2011)"));
            oValues.Add("10", this.GetTranslationMessage("Gebäudereinigung(Nr. 8)(gültig ab 01.01.2011)"));
            oValues.Add("11", this.GetTranslationMessage("Lieferungen von Gold(Nr. 9)(gültig ab 01.01.2011)"));
            oValues.Add("12", this.GetTranslationMessage("Lieferungen von Mobilfunkgeräten sowie von integr. Schaltkreisen(Nr. 10)(gültig ab 01.07.2011)"));

            oValues.Add("13", this.GetTranslationMessage("Lieferungen von Gas / Elektrizität / Wärme / Kälte eines im Inland ansässigen Unternehmers"));
            oValues.Add("16", this.GetTranslationMessage("Lieferungen der in Anlage 4 bezeichneten Gegenstände"));

            oValues.Add("101", this.GetTranslationMessage("Übrige steuerpflichtige Umsätze nach § 13b Abs. 1 und 2 UStG"));
            oValues.Add("102", this.GetTranslationMessage("Steuerpflichtige Lieferungen von Mobilfunkgeräten/ Schaltkreisen, § 13b Abs. 2 Nr. 10 UStG"));

            // The seeding runs on a worker task, so InitializeFinal returns before the table is
            // filled.
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                // Loads the existing rows once and checks each code against this snapshot, not
                // against the database.
                System.Data.DataTable oDatev_SACHVERHALTE = this.sboRef.sboDI.SBOExecuteCommandDataTable(string.Format("Select [Code], [Name] from dbo.[@DATEV_SACHVERHALTE]"));
                bool bFilled = false;
                if (oDatev_SACHVERHALTE.Rows.Count > 0)
                {
                    bFilled = true;
                }
                foreach (string key in oValues.Keys)
                {
                    // An empty table gets every code. Otherwise only missing codes are inserted
                    // and existing names are left unchanged. For example, if codes 1–5 are
                    // present, only 7 through 102 are added.
                    if (!bFilled || oDatev_SACHVERHALTE.Select(string.Format("Code = '{0}'", key)).Length <= 0)
                    {
                        // Doubles single quotes so the translated text fits inside the SQL
                        // literal. For example, "d'x" becomes "d''x".
                        string sName = oValues[key] == null ? null : oValues[key].Replace("'", "''");
                        this.sboRef.sboDI.SBOExecuteCommand(string.Format("INSERT INTO dbo.[@DATEV_SACHVERHALTE] ([Code], [Name]) VALUES ('{0}', '{1}')", key, sName));
                    }
                }
            });
        }

        public override List<string> GetUserRights()
        {
            // The rights use the same translated labels as the three menu entries in Initialize.
            return new List<string>()
            {
                this.GetTranslationValue("Datev Lauf ausführen"),
                this.GetTranslationValue("GoBD Export"),
                this.GetTranslationValue("DATEV Export (Altdaten)")
            };
        }

        //Sap Give us just one EventHandler, me must fire the individual Eventhandler of Sub classes.
        //Thats the reason for one event handler in the class SBOEntry ;-)
        #region SAP Eventhandlers
        public override bool sboApp_ItemEvent(string FormUID, ref ItemEvent pVal)
        {
            if (!bValidate)
            {
                return true;
            }

            bool bRetVal = true;
            // Routes by the extended form type: "SAPDATEV" goes to the wizard and "SAPDATGOBD"
            // goes to GoBD. Any other form returns true, so SAP goes on with its own handling.
            switch (pVal.FormTypeEx)
            {
                case "SAPDATEV":
                    bRetVal = this.subWizardForm.ItemEvent(FormUID, ref pVal);
                    break;
                case "SAPDATGOBD":
                    bRetVal = this.subGoBD.ItemEvent(FormUID, ref pVal);
                    break;
                default:
                    //No action because of no code
                    break;
            }

            return bRetVal;
        }

        public override bool sboApp_MenuEvent(ref MenuEvent pVal)
        {
            if (!bValidate)
            {
                return true;
            }

            bool bRetVal = true;
            switch (pVal.MenuUID)
            {
                case SBOEntry.MenuUid:
                    // Acts only in the after-action pass, so the wizard opens once per click
                    // rather than twice.
                    if (pVal.BeforeAction == false)
                    {
                        int iRet;
                        // Keeps an empty string if OADM returns no row. That value is not "S", so
                        // the warning below is shown.
                        object oJeUnGroup = string.Empty;
                        SAPbobsCOM.Recordset oLocalRecordset = (SAPbobsCOM.Recordset)sboRef.SBO_Company.GetBusinessObject(BoObjectTypes.BoRecordset);
                        // Reads the company-wide JeUnGroup setting, which the prompt below ties to
                        // "Journalbuchung nach Belegzeilen aufteilen".
                        oLocalRecordset.DoQuery("SELECT \"JeUnGroup\" FROM \"OADM\"");
                        if (oLocalRecordset.RecordCount > 0)
                        {
                            oLocalRecordset.MoveFirst();
                            oJeUnGroup = Convert.ToString(oLocalRecordset.Fields.Item(0).Value);
                        }

                        //SAP Note 1860450 - COM-Errorhandling: Distributed COM-Fehler (80010108) bei Forms
                        //Um eine fehlerfreie Ausführung auch in der Konfiguration Standalone-Server<->Windows Client innerhalb der DI-Api
                        //zu garantieren, muss das COM-Objekt in seiner Lebensdauer explizit gesteuert werden.
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(oLocalRecordset);

                        // The value is trimmed and upper-cased, so "s" or " S" also count as the
                        // required setting and skip the prompt.
                        if (oJeUnGroup.ToString().Trim().ToUpper() != "S")
                        {
                            iRet = sboRef.SBO_Application.MessageBox("Für eine optimierte Übergabe der Belegdaten im DATEV-Format, " +
                                                          "ist die Belegeinstellung \"Journalbuchung nach Belegzeilen aufteilen\" notwendig.\nTrotzdem Fortfahren?",
                                                          1, "Ja", "Nein");

                            // The wizard opens only if the user chooses "Ja". Either way the
                            // method returns here, so the OpenForm call below is not reached a
                            // second time.
                            if (iRet == 1)
                            {
                                this.subWizardForm.OpenForm();
                            }
                            // Dont go any further with the original single document screen.
                            return bRetVal;
                        }

                        this.subWizardForm.OpenForm();
                    }
                    break;
                case SBOEntry.MenuUidGoBD:
                    if (pVal.BeforeAction == false)
                    {
                        // GoBD opens with no settings check, in the after-action pass only.
                        this.subGoBD.OpenForm();
                    }
                    break;
                case SBOEntry.MenuUidOldData:
                    if (!pVal.BeforeAction)
                    {
                        // Asks before starting because the old-data export is described to the
                        // user as long-running, with a notice at the end.
                        int iRet = this.sboRef.SBO_Application.MessageBox("Die Daten werden im neuen Format gespeichert. Dies kann einige Zeit in Anspruch nehmen. " +
                            "Nach Abschluss des Exports werden Sie benachrichtigt.\n\n" +
                            "Export durchführen?", 1, "Ja", "Nein");
                        if (iRet == 1)
                        {
                            // Creating the object is the whole action here; no reference to it is
                            // kept.
                            new OldDataExport(this.sboRef.SBO_Application, this.sboRef.SBO_Company);
                        }
                    }
                    break;
                default:
                    //No action because of no code
                    break;
            }

            return bRetVal;
        }

        public override bool sboApp_FormDataEvent(ref BusinessObjectInfo pVal)
        {
            if (!bValidate)
            {
                return true;
            }

            bool bRetVal = true;
            // Only the wizard form receives form-data events. Every other form type returns true
            // unchanged.
            switch (pVal.FormTypeEx)
            {
                case "SAPDATEV":
                    bRetVal = this.subWizardForm.DataEvent(ref pVal);
                    break;
                default:
                    //No action because of no code
                    break;
            }

            return bRetVal;
        }
        #endregion

        private void CheckPictures()
        {
        }
        #endregion
    }
    #endregion
}
