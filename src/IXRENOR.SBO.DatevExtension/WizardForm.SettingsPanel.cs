/*
 * Drives the wizard's settings pane: it builds a new run from a chosen one, fills connection
 * settings into user data sources, enables and lays out the pane's items, and copies edited values
 * back. GetCurrentRunBasedOnExisting replaces CurrentDatevRun and then calls
 * FillDefaultDatevSettings. EnableSettingsPanel runs EnableSettingsPanelSettingsItems,
 * SetSettingsPanelJournalTypesVisible and the per-item enable steps on tasks and waits for them.
 * WriteBackPane3Data is the return path, keyed by item UID. The methods share CurrentDatevRun,
 * iCurrentStep, sSetFocusUid and the oPane3Items and oPane3SettingItems key sets.
 */
using SAPbouiCOM;
using Databaseinterface;
using System;
using System.Threading.Tasks;

namespace IXRENOR.SBO.DatevExtension
{
	internal partial class WizardForm
	{
		#region private functions

		/// <summary>
		/// Creates a fresh run in add mode that copies the selected run's description, object
		/// selection, journal filter, date type and date range. The copy starts unexported, with a
		/// forced export, in preparation, and has RunType NewRunBasedOnExisting. Connection
		/// settings are not copied from oSelectedRun; FillDefaultDatevSettings supplies them
		/// afterwards. The finally block unfreezes the form even when a step throws.
		/// </summary>
		private void GetCurrentRunBasedOnExisting(Form oForm, DatevRun oSelectedRun)
		{
			try
			{
				oForm.Freeze(true);
				oForm.Mode = BoFormMode.fm_ADD_MODE;
				CurrentDatevRun = new DatevRun();
				CurrentDatevRun.ExportDone = false;
				CurrentDatevRun.ExportForced = true;
				CurrentDatevRun.Status = DatevRunStatus.InPreparation;
				// Each property is set before its data-source write starts, so the task sees the
				// new value. The writes are waited on before the defaults are read and the form is
				// unfrozen.
				var oWrites = new System.Collections.Generic.List<Task>();
				oWrites.Add(Task.Factory.StartNew(() => sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_STATUS")));
				CurrentDatevRun.Description = oSelectedRun.Description;
				oWrites.Add(Task.Factory.StartNew(() => sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_DESC")));
				CurrentDatevRun.GLAccounts = oSelectedRun.GLAccounts;
				oWrites.Add(Task.Factory.StartNew(() => sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_GLACCOUNTS")));
				CurrentDatevRun.Customers = oSelectedRun.Customers;
				oWrites.Add(Task.Factory.StartNew(() => sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_CUSTOMERS")));
				CurrentDatevRun.Suppliers = oSelectedRun.Suppliers;
				oWrites.Add(Task.Factory.StartNew(() => sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_SUPPLIERS")));
				CurrentDatevRun.JournalEntries = oSelectedRun.JournalEntries;
				oWrites.Add(Task.Factory.StartNew(() => sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_JOURNALS")));
				CurrentDatevRun.AllJournalEntries = oSelectedRun.AllJournalEntries;
				oWrites.Add(Task.Factory.StartNew(() => sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_ALLTYPES")));
				CurrentDatevRun.ByDocumentDate = oSelectedRun.ByDocumentDate;
				oWrites.Add(Task.Factory.StartNew(() => sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_DATETYPE")));
				CurrentDatevRun.Start = oSelectedRun.Start;
				oWrites.Add(Task.Factory.StartNew(() => sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_START")));
				CurrentDatevRun.End = oSelectedRun.End;
				oWrites.Add(Task.Factory.StartNew(() => sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_END")));
				CurrentDatevRun.FiscalStart = oSelectedRun.FiscalStart;
				oWrites.Add(Task.Factory.StartNew(() => sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_STARTFISCAL")));
				CurrentDatevRun.JournalSales = oSelectedRun.JournalSales;
				oWrites.Add(Task.Factory.StartNew(() => sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_SALES")));
				CurrentDatevRun.JournalPurchase = oSelectedRun.JournalPurchase;
				oWrites.Add(Task.Factory.StartNew(() => sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_PURCHASE")));
				CurrentDatevRun.JournalManual = oSelectedRun.JournalManual;
				oWrites.Add(Task.Factory.StartNew(() => sboEntry.subUDOConnector.WriteDataSourceValue(oForm, "U_MANUAL")));
				// RunType has no data-source write here; it is set on the object only.
				CurrentDatevRun.RunType = DatevRunType.NewRunBasedOnExisting;
				// If any write task throws, WaitAll raises an AggregateException, so
				// FillDefaultDatevSettings is skipped while the form is still unfrozen.
				Task.WaitAll(oWrites.ToArray());

				FillDefaultDatevSettings(CurrentDatevRun);
			}
			finally
			{
				oForm.Freeze(false);
			}
		}

		/// <summary>
		/// Starts one task per connection setting and returns without waiting, so the data sources
		/// may not be filled yet when this method returns. The Type argument selects the formatting
		/// branch in FillSettingsPanelField.
		/// </summary>
		private void FillSettingsPanelFields(Form oForm, DatevRun currentDatevRun)
		{
			Task.Factory.StartNew(() => FillSettingsPanelField(oForm, "3books", currentDatevRun.SetOfBooks, typeof(string)));
			Task.Factory.StartNew(() => FillSettingsPanelField(oForm, "3conid", currentDatevRun.ConsultantId, typeof(int)));
			Task.Factory.StartNew(() => FillSettingsPanelField(oForm, "3cname", currentDatevRun.ConsultantName, typeof(string)));
			Task.Factory.StartNew(() => FillSettingsPanelField(oForm, "3clid", currentDatevRun.ClientId, typeof(int)));
			Task.Factory.StartNew(() => FillSettingsPanelField(oForm, "3gllen", currentDatevRun.GLAccountLength, typeof(int)));
			Task.Factory.StartNew(() => FillSettingsPanelField(oForm, "3intacc", currentDatevRun.InterimAccount, typeof(string)));
			Task.Factory.StartNew(() => FillSettingsPanelField(oForm, "3dim", currentDatevRun.CostAccountDimension, typeof(string)));
		}

		/// <summary>
		/// Writes one value into a user data source, formatted by oType. A null value or an empty
		/// string returns at once, so the data source keeps its current content. typeof(int).Name
		/// is "Int32", which lowercases to "int32" and takes the plain ToString path. A type name
		/// with no case writes nothing.
		/// </summary>
		private void FillSettingsPanelField(Form oForm, string DataSourceField, object oValue, Type oType)
		{
			if (oValue is null || string.IsNullOrEmpty(oValue.ToString())) return;
			switch (oType.Name.ToLower())
			{
				case "int":
				case "int16":
				case "int32":
				case "string":
					oForm.DataSources.UserDataSources.Item(DataSourceField).ValueEx = oValue is null ? "" : oValue.ToString();
					return;

				case "decimal":
					// The decimal is parsed back from its own string form before sboHelp formats
					// it for the data source.
					oForm.DataSources.UserDataSources.Item(DataSourceField).ValueEx = oValue is null ? "" : sboRef.sboHelp.GetSBODataSourceDecimal(decimal.Parse(oValue.ToString()));
					return;

				case "datetime":
					// DateTime.MinValue counts as "no date" and becomes an empty string rather
					// than a formatted date.
					oForm.DataSources.UserDataSources.Item(DataSourceField).ValueEx = oValue is null || DateTime.Parse(oValue.ToString()) == DateTime.MinValue ? "" : sboRef.sboHelp.GetSBODataSourceDate(DateTime.Parse(oValue.ToString()));
					return;

				case "bool":
				case "boolean":
					// A true value becomes "True" through ToString, parses back to true, and is
					// stored as "Y"; false is stored as "N".
					oForm.DataSources.UserDataSources.Item(DataSourceField).ValueEx = oValue is null ? "N" : bool.Parse(oValue.ToString()) ? "Y" : "N";
					return;
			}
		}

		/// <summary>
		/// Every item in oPane3Items except the series combo is enabled only while the run is not
		/// finished. The series combo is enabled only while DocEntry is null, whatever the status.
		/// </summary>
		private void EnableSettingsPanel(Form oForm)
		{
			bool bEnableAll = CurrentDatevRun.Status != DatevRunStatus.Finished;

			// Focus moves to "dummy" first, so no item being enabled or disabled holds the focus;
			// the settings items take a pending focus only after that.
			oForm.Items.Item("dummy").Click();
			var oTasks = new System.Collections.Generic.List<Task>();
			oTasks.Add(Task.Factory.StartNew(() => EnableSettingsPanelSettingsItems(oForm)));
			oTasks.Add(Task.Factory.StartNew(() => SetSettingsPanelJournalTypesVisible(oForm)));
			foreach (string ItemUid in oPane3Items.Keys)
			{
				if (ItemUid.Equals("3cbseries")) continue;
				// ItemUid is the foreach variable, so each lambda captures its own UID rather than
				// the last one.
				oTasks.Add(Task.Factory.StartNew(() => oForm.Items.Item(ItemUid).Enabled = bEnableAll));
			}
			oForm.Items.Item("3cbseries").Enabled = CurrentDatevRun.DocEntry is null;
			// Returns only after the settings-item, layout and per-item tasks have all ended.
			Task.WaitAll(oTasks.ToArray());
		}

		/// <summary>
		/// Settings items are editable only when the run is not finished and the "3edit" data
		/// source holds "Y"; a finished run disables them whatever "3edit" holds. sSetFocusUid
		/// names an item that should receive focus. That item is clicked after its Enabled flag is
		/// set, and then the field is cleared, so the focus request is used once. A UID that
		/// matches no settings item stays pending.
		/// </summary>
		private void EnableSettingsPanelSettingsItems(Form oForm)
		{
			bool bEnableAll = CurrentDatevRun.Status != DatevRunStatus.Finished;
			bool bEdit = oForm.DataSources.UserDataSources.Item("3edit").ValueEx.Equals("Y");
			oForm.Items.Item("dummy").Click();
			foreach (string ItemUid in oPane3SettingItems.Keys)
			{
				oForm.Items.Item(ItemUid).Enabled = bEnableAll ? bEdit : false;
				if (sSetFocusUid.Equals(ItemUid))
				{
					oForm.Items.Item(ItemUid).Click();
					sSetFocusUid = "";
				}
			}
		}

		/// <summary>
		/// Stacks the journal-filter and date items below "3stselec". The sales, purchase and
		/// manual checkboxes are shown only on step 3 when journals are selected and not all
		/// journal types are chosen. Otherwise they are hidden at Top -400 and take no rows. For
		/// example, with "3stselec" at Top 100 and Height 14, iHeight is 15. "3raall" and "3stmode"
		/// go to 120, "3ratype" to 135, and the checkboxes to 150, 165 and 180. The date block then
		/// starts at 200, and the fiscal row sits at 245.
		/// </summary>
		private void SetSettingsPanelJournalTypesVisible(Form oForm)
		{
			bool bByType = CurrentDatevRun is not null && !CurrentDatevRun.AllJournalEntries && iCurrentStep.Equals(3);
			bool bByJournal = CurrentDatevRun is not null && CurrentDatevRun.JournalEntries && iCurrentStep.Equals(3);
			try
			{
				oForm.Freeze(true);
				Item oItem2 = oForm.Items.Item("3stselec");
				int iTop = oItem2.Top;
				int iHeight = oItem2.Height + 1;
				iTop += iHeight + 5;
				oItem2 = oForm.Items.Item("3raall");
				oItem2.Top = iTop;
				int iWidth = oItem2.Width;
				int iLeft = oItem2.Left;

				oItem2 = oForm.Items.Item("3stmode");
				oItem2.Top = iTop;
				iTop += iHeight;
				oItem2 = oForm.Items.Item("3ratype");
				oItem2.Top = iTop;
				iTop += iHeight;
				oItem2 = oForm.Items.Item("3cbsales");
				oItem2.Visible = bByType && bByJournal;
				if (!bByType || !bByJournal)
					oItem2.Top = -400;
				else
					oItem2.Top = iTop;
				// The checkboxes take the width of "3raall" and sit 10 to the right of it, whether
				// they are shown or hidden.
				oItem2.Width = iWidth;
				oItem2.Left = iLeft + 10;
				oItem2.Height = iHeight;
				if (bByType)
				{
					if (bByJournal)
						iTop += iHeight;
				}
				oItem2 = oForm.Items.Item("3cbpurch");
				oItem2.Visible = bByType && bByJournal;
				if (!bByType || !bByJournal)
					oItem2.Top = -400;
				else
					oItem2.Top = iTop;
				oItem2.Width = iWidth;
				oItem2.Left = iLeft + 10;
				oItem2.Height = iHeight;
				if (bByType)
				{
					if (bByJournal)
						iTop += iHeight;
				}
				oItem2 = oForm.Items.Item("3cbmanual");
				oItem2.Visible = bByType && bByJournal;
				if (!bByType || !bByJournal)
					oItem2.Top = -400;
				else
					oItem2.Top = iTop;
				oItem2.Width = iWidth;
				oItem2.Left = iLeft + 10;
				oItem2.Height = iHeight;
				if (bByType)
				{
					if (bByJournal)
						iTop += iHeight;
				}

				// Without journals, focus moves to the description field before the journal and
				// date items are hidden. iTop then restarts one row below "3stselec", so the
				// hidden date items are still repositioned.
				if (!bByJournal)
				{
					oForm.Items.Item("3eddesc").Click();
					oForm.Items.Item("3stmode").Visible = false;
					oForm.Items.Item("3raall").Visible = false;
					oForm.Items.Item("3ratype").Visible = false;
					oForm.Items.Item("3stselec").Visible = false;
					oForm.Items.Item("3stdate").Visible = false;
					oForm.Items.Item("3radocd").Visible = false;
					oForm.Items.Item("3rapost").Visible = false;
					oForm.Items.Item("3stdafrto").Visible = false;
					oForm.Items.Item("3edstart").Visible = false;
					oForm.Items.Item("3sepp").Visible = false;
					oForm.Items.Item("3edend").Visible = false;
					oForm.Items.Item("3stfiscal").Visible = false;
					oForm.Items.Item("3edfiscal").Visible = false;
					iTop = oForm.Items.Item("3stselec").Top + iHeight;
				}
				else
				{
					oForm.Items.Item("3stmode").Visible = true;
					oForm.Items.Item("3raall").Visible = true;
					oForm.Items.Item("3ratype").Visible = true;
					oForm.Items.Item("3stselec").Visible = true;
					oForm.Items.Item("3stdate").Visible = true;
					oForm.Items.Item("3radocd").Visible = true;
					oForm.Items.Item("3rapost").Visible = true;
					oForm.Items.Item("3stdafrto").Visible = true;
					oForm.Items.Item("3edstart").Visible = true;
					oForm.Items.Item("3sepp").Visible = true;
					oForm.Items.Item("3edend").Visible = true;
					oForm.Items.Item("3stfiscal").Visible = true;
					oForm.Items.Item("3edfiscal").Visible = true;
				}
				iTop += 5;
				oItem2 = oForm.Items.Item("3stdate");
				oItem2.Top = iTop;
				oItem2 = oForm.Items.Item("3radocd");
				oItem2.Top = iTop;
				iTop += iHeight;
				oItem2 = oForm.Items.Item("3rapost");
				oItem2.Top = iTop;
				iTop += iHeight;
				oItem2 = oForm.Items.Item("3stdafrto");
				oItem2.Top = iTop;
				oItem2 = oForm.Items.Item("3edstart");
				oItem2.Top = iTop;
				oItem2 = oForm.Items.Item("3sepp");
				oItem2.Top = iTop;
				oItem2 = oForm.Items.Item("3edend");
				oItem2.Top = iTop;
				iTop += iHeight;
				oItem2 = oForm.Items.Item("3stfiscal");
				oItem2.Top = iTop;
				oItem2 = oForm.Items.Item("3edfiscal");
				oItem2.Top = iTop;
			}
			finally
			{
				// SetButtons is started on a task and not waited on, so it can still be running
				// after the form unfreezes.
				Task.Factory.StartNew(() => SetButtons(oForm, true));
				oForm.Freeze(false);
			}
		}

		/// <summary>
		/// Copies one edited pane item back, chosen by its UID. Items bound to UDO fields go
		/// through ReadDataSourceValue with that field. Connection settings read their user data
		/// source directly into CurrentDatevRun and set DefaultSettingsChanged. An unlisted UID
		/// does nothing.
		/// </summary>
		private void WriteBackPane3Data(Form oForm, string ItemUid)
		{
			switch (ItemUid)
			{
				case "3cbstatus":
					sboEntry.subUDOConnector.ReadDataSourceValue(oForm, "U_STATUS");
					return;

				case "3eddesc":
					sboEntry.subUDOConnector.ReadDataSourceValue(oForm, "U_DESC");
					return;

				case "3edbooks":
					CurrentDatevRun.SetOfBooks = oForm.DataSources.UserDataSources.Item("3books").ValueEx;
					return;

				case "3chgl":
					sboEntry.subUDOConnector.ReadDataSourceValue(oForm, "U_GLACCOUNTS");
					return;

				case "3chcust":
					sboEntry.subUDOConnector.ReadDataSourceValue(oForm, "U_CUSTOMERS");
					return;

				case "3chsupp":
					sboEntry.subUDOConnector.ReadDataSourceValue(oForm, "U_SUPPLIERS");
					return;

				case "3chjournal":
					sboEntry.subUDOConnector.ReadDataSourceValue(oForm, "U_JOURNALS");
					// SetSettingsPanelJournalTypesVisible reads CurrentDatevRun.JournalEntries, so
					// the layout is rebuilt after the journals field is read back.
					Task.Factory.StartNew(() => SetSettingsPanelJournalTypesVisible(oForm));
					return;

				// Both radio buttons of the pair share one field, so either UID reads U_ALLTYPES.
				case "3raall":
				case "3ratype":
					sboEntry.subUDOConnector.ReadDataSourceValue(oForm, "U_ALLTYPES");
					return;

				case "3radocd":
				case "3rapost":
					sboEntry.subUDOConnector.ReadDataSourceValue(oForm, "U_DATETYPE");
					return;

				case "3cbsales":
					sboEntry.subUDOConnector.ReadDataSourceValue(oForm, "U_SALES");
					return;

				case "3cbpurch":
					sboEntry.subUDOConnector.ReadDataSourceValue(oForm, "U_PURCHASE");
					return;

				case "3cbmanual":
					sboEntry.subUDOConnector.ReadDataSourceValue(oForm, "U_MANUAL");
					return;

				case "3edstart":
					sboEntry.subUDOConnector.ReadDataSourceValue(oForm, "U_START");
					// CheckFiscalValues runs only after the start date has been read back, and not
					// for the end date or fiscal date.
					CheckFiscalValues(oForm);
					return;

				case "3edend":
					sboEntry.subUDOConnector.ReadDataSourceValue(oForm, "U_END");
					return;

				case "3edfiscal":
					sboEntry.subUDOConnector.ReadDataSourceValue(oForm, "U_STARTFISCAL");
					return;

				case "3edcid":
					// Empty text stores 0. Other text goes through int.Parse, which throws on
					// non-numeric input before DefaultSettingsChanged is set.
					string cid = oForm.DataSources.UserDataSources.Item("3conid").ValueEx;
					if (string.IsNullOrEmpty(cid))
						CurrentDatevRun.ConsultantId = 0;
					else
						CurrentDatevRun.ConsultantId = int.Parse(cid);
					CurrentDatevRun.DefaultSettingsChanged = true;
					return;

				case "3edcname":
					CurrentDatevRun.ConsultantName = oForm.DataSources.UserDataSources.Item("3cname").ValueEx;
					CurrentDatevRun.DefaultSettingsChanged = true;
					return;

				case "3edclid":
					string clid = oForm.DataSources.UserDataSources.Item("3clid").ValueEx;
					if (string.IsNullOrEmpty(clid))
						CurrentDatevRun.ClientId = 0;
					else
						CurrentDatevRun.ClientId = int.Parse(clid);
					CurrentDatevRun.DefaultSettingsChanged = true;
					return;

				case "3eddfv":
					CurrentDatevRun.DFVCode = oForm.DataSources.UserDataSources.Item("3dfv").ValueEx;
					CurrentDatevRun.DefaultSettingsChanged = true;
					return;

				case "3edgllen":
					string stlen = oForm.DataSources.UserDataSources.Item("3gllen").ValueEx;
					if (string.IsNullOrEmpty(stlen))
						CurrentDatevRun.GLAccountLength = 0;
					else
						CurrentDatevRun.GLAccountLength = int.Parse(stlen);
					CurrentDatevRun.DefaultSettingsChanged = true;
					return;

				case "3edintacc":
					CurrentDatevRun.InterimAccount = oForm.DataSources.UserDataSources.Item("3intacc").ValueEx;
					CurrentDatevRun.DefaultSettingsChanged = true;
					return;

				case "3eddim":
					CurrentDatevRun.CostAccountDimension = oForm.DataSources.UserDataSources.Item("3dim").ValueEx;
					CurrentDatevRun.DefaultSettingsChanged = true;
					return;
			}
		}

		#endregion private functions
	}
}
