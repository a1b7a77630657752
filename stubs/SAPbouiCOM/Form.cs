// Stand-in for the ERP client's UI API (SAPbouiCOM): a form, its UDO actions (button "1") and the user's actions on it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SAPbouiCOM
{
    /// <summary>
    /// A form built by FormXml. One lock (Sync) guards the state of the form, its items and data
    /// sources; it is never held while an event goes to the add-on. A form bound to a UDO (form
    /// attribute ObjectType) opens in add mode with an empty record; setting add or find mode
    /// empties the record. Button "1" adds, finds or updates the record (DBDataSourceClass), "1"
    /// in OK mode and "2" close the form. A value changed through an item (by the user or by
    /// code) in OK mode turns the form to update mode when the item affects the form mode; a
    /// data source written directly does not.
    /// </summary>
    public class FormClass : Form
    {
        internal readonly object Sync = new object();
        internal readonly Application App;
        internal readonly List<ItemClass> ItemList = new List<ItemClass>();
        internal readonly List<UserDataSourceClass> UserSources = new List<UserDataSourceClass>();
        internal readonly List<DBDataSourceClass> DbSources = new List<DBDataSourceClass>();
        internal readonly List<DataTableClass> Tables = new List<DataTableClass>();
        internal readonly Dictionary<string, string> ChooseFromLists = new Dictionary<string, string>();
        private string _title = "";
        private BoFormMode _mode = BoFormMode.fm_OK_MODE;
        private int _pane = 1, _width, _height;
        /// <summary>The item the last click put the focus on.</summary>
        private string _focus = "";

        internal FormClass(Application app, string uid, string type, string objectType)
        {
            App = app;
            UniqueID = uid;
            TypeEx = type;
            BusinessObjectType = objectType ?? "";
            Items = new ItemsClass(this);
            DataSources = new DataSourcesClass(this);
        }

        public string UniqueID { get; }
        public string TypeEx { get; }
        public string BusinessObjectType { get; }
        public Items Items { get; }
        public DataSources DataSources { get; }

        public string Title { get { lock (Sync) return _title; } set { lock (Sync) _title = value ?? ""; } }
        public int Width { get { lock (Sync) return _width; } set { lock (Sync) _width = value; } }
        public int Height { get { lock (Sync) return _height; } set { lock (Sync) _height = value; } }
        public int PaneLevel { get { lock (Sync) return _pane; } set { lock (Sync) _pane = value; } }

        public BoFormMode Mode
        {
            get { lock (Sync) return _mode; }
            set
            {
                lock (Sync)
                {
                    if (value == BoFormMode.fm_ADD_MODE || value == BoFormMode.fm_FIND_MODE)
                    {
                        Header?.Clear();
                    }
                    _mode = value;
                }
            }
        }

        /// <summary>The UDO's header table: the form's first DB data source, when the form has an ObjectType.</summary>
        internal DBDataSourceClass Header => BusinessObjectType.Length > 0 ? DbSources.FirstOrDefault() : null;

        /// <summary>Nothing to do: the stand-in draws nothing.</summary>
        public void Freeze(bool newVal)
        {
        }

        public void Select() => App.SetActive(this);

        /// <summary>Raises et_FORM_CLOSE before (cancellable), removes the form, raises it after.</summary>
        public void Close()
        {
            if (!App.FormList().Contains(this) || !App.RaiseItem(Event(BoEventTypes.et_FORM_CLOSE, "")))
            {
                return;
            }
            App.RemoveForm(this);
            App.RaiseItem(Event(BoEventTypes.et_FORM_CLOSE, "").Clone(false, true));
        }

        // ---- Host: the user's actions (each raises the events of the real client, before and after) ----

        /// <summary>
        /// Host: a click. Button, check box, option button and folder: et_ITEM_PRESSED (the box
        /// toggles, the option or folder is chosen, between before and after). Grid: et_CLICK on
        /// the cell (row, column), on the row header when no column is given (which selects the
        /// row) or on the title row (row -1); on an editable check box column the cell toggles
        /// and et_ITEM_PRESSED follows. Any other item: et_CLICK. A disabled or hidden item does nothing.
        /// </summary>
        public void UserClick(string itemUid, int row = -1, string colUid = null) => Click(Find(itemUid), row, colUid, true);

        /// <summary>Host: a double click (et_DOUBLE_CLICK); for a grid on a row (-1: the title row) and column.</summary>
        public void UserDoubleClick(string itemUid, int row = -1, string colUid = null)
        {
            var it = Find(itemUid);
            if (Usable(it))
            {
                Act(Event(BoEventTypes.et_DOUBLE_CLICK, itemUid, row, colUid ?? (row >= 0 ? "RowsHeader" : "")));
            }
        }

        /// <summary>
        /// Host: types a value into an edit: the value goes to the item (dates typed as yyyyMMdd,
        /// dd.MM.yyyy or yyyy-MM-dd are kept as yyyyMMdd), then et_VALIDATE before (a cancel restores
        /// the old value) and after.
        /// </summary>
        public void UserSet(string itemUid, string value)
        {
            var it = Find(itemUid);
            if (!(it.Spec is EditTextClass))
            {
                App.Output("Not an edit field: " + itemUid);
            }
            if (!(it.Spec is EditTextClass) || !Usable(it))
            {
                return;
            }
            value = it.IsDate ? NormalDate(value) : value;
            string old = ValueOf(it);
            Write(it, value);
            Validate(it, old != value, () => Write(it, old));
        }

        /// <summary>Host: picks a combo value (by value, else by description): et_COMBO_SELECT before, the value set, after.</summary>
        public void UserSelect(string itemUid, string value)
        {
            var it = Find(itemUid);
            var valid = Usable(it) && it.Spec is ComboBoxClass combo ? combo.Values.Find(value) : null;
            if (valid == null)
            {
                App.Output("No such combo value: " + itemUid + " " + value);
                return;
            }
            Select(it, valid);
        }

        /// <summary>Host: a key pressed in an item (et_KEY_DOWN).</summary>
        public void UserKey(string itemUid)
        {
            var it = Find(itemUid);
            if (Usable(it))
            {
                Act(Event(BoEventTypes.et_KEY_DOWN, itemUid));
            }
        }

        /// <summary>
        /// Host: picks the record of key value in a choose-from-list of the form (object 1: OACT by
        /// AcctCode): et_CHOOSE_FROM_LIST before, then after with
        /// SelectedObjects (null when no record has that key); an edit then gets et_VALIDATE.
        /// </summary>
        public void UserChooseFromList(string itemUid, string cflUid, string value)
        {
            var it = Find(itemUid);
            string objectType;
            lock (Sync)
            {
                ChooseFromLists.TryGetValue(cflUid ?? "", out objectType);
            }
            if (!Usable(it) || objectType == null)
            {
                App.Output("No choose-from-list " + cflUid + " on this form");
                return;
            }
            var e = Event(BoEventTypes.et_CHOOSE_FROM_LIST, itemUid);
            e.ChooseFromListUID = cflUid;
            if (!App.RaiseItem(e))
            {
                return;
            }
            e.SelectedObjects = DataTableClass.ForChoice(App, objectType, value);
            App.RaiseItem(e.Clone(false, e.SelectedObjects != null));
            if (e.SelectedObjects != null && it.Spec is EditTextClass)
            {
                Validate(it, true, null);
            }
        }

        /// <summary>Host: closes the form as the user does (same as Close).</summary>
        public void UserClose() => Close();

        /// <summary>
        /// Host: a readable dump: without uids the form and every item shown on its pane, one line
        /// each; with uids those items, a grid with its columns and rows.
        /// </summary>
        public string Describe(params string[] itemUids)
        {
            var sb = new StringBuilder();
            if (itemUids == null || itemUids.Length == 0)
            {
                sb.AppendLine(string.Format("Form {0} \"{1}\" {2} pane {3} focus {4}", UniqueID, Title, Mode, PaneLevel, _focus));
                foreach (var it in ItemList.Where(i => i.Shown))
                {
                    sb.AppendLine("  " + it.Describe(false));
                }
            }
            foreach (string uid in itemUids ?? new string[0])
            {
                sb.AppendLine(Find(uid).Describe(true));
            }
            return sb.ToString().TrimEnd();
        }

        // ---- the actions behind the events ----

        internal void Select(ItemClass it, ValidValue valid) => Act(Event(BoEventTypes.et_COMBO_SELECT, it.UniqueID), () => WriteAndMarkChanged(it, valid.Value));

        /// <summary>The user's click needs the item shown and enabled, the code's (Item.Click) enabled only.</summary>
        internal void Click(ItemClass it, int row, string colUid, bool byUser)
        {
            if (byUser ? !Usable(it) : !it.Enabled)
            {
                return;
            }
            string uid = it.UniqueID;
            switch (it.Type)
            {
                case BoFormItemTypes.it_BUTTON:
                    bool close = uid == "2";
                    if (Act(Event(BoEventTypes.et_ITEM_PRESSED, uid), () => uid != "1" || PressOk(ref close)) && close)
                    {
                        Close();
                    }
                    break;
                case BoFormItemTypes.it_CHECK_BOX:
                    var box = (ChoiceClass)it.Spec;
                    Act(Event(BoEventTypes.et_ITEM_PRESSED, uid), () => WriteAndMarkChanged(it, box.Checked ? box.ValOff : box.ValOn));
                    break;
                case BoFormItemTypes.it_OPTION_BUTTON:
                case BoFormItemTypes.it_FOLDER:
                    Act(Event(BoEventTypes.et_ITEM_PRESSED, uid), () => Choose(it));
                    break;
                case BoFormItemTypes.it_GRID:
                    var grid = (GridClass)it.Spec;
                    string col = colUid ?? (row >= 0 ? "RowsHeader" : "");
                    if (!Act(Event(BoEventTypes.et_CLICK, uid, row, col), () => col != "RowsHeader" || row < 0 || grid.SelectOnly(row)))
                    {
                        return;
                    }
                    if (row >= 0 && grid.IsEditableCheckBox(col))
                    {
                        Act(Event(BoEventTypes.et_ITEM_PRESSED, uid, row, col), () => grid.ToggleCell(row, col));
                    }
                    break;
                default:
                    // A click puts the focus on the item (edit, combo, ...).
                    Act(Event(BoEventTypes.et_CLICK, uid, row, colUid ?? ""), () => { lock (Sync) _focus = uid; return true; });
                    break;
            }
        }

        /// <summary>Option buttons bound to one data source (and the unbound ones of a type) form a group; a folder may switch the pane.</summary>
        internal bool Choose(ItemClass it)
        {
            lock (Sync)
            {
                if (it.BindAlias == null)
                {
                    ItemList.Where(o => o.Type == it.Type && o.BindAlias == null).ToList().ForEach(o => o.OwnValue = "");
                }
                WriteAndMarkChanged(it, ((ChoiceClass)it.Spec).ValOn);
                if (it.AutoPane > 0)
                {
                    _pane = it.AutoPane;
                }
            }
            return true;
        }

        private bool PressOk(ref bool close)
        {
            var header = Header;
            BoFormMode mode = Mode;
            close = mode == BoFormMode.fm_OK_MODE;
            if (header == null || close)
            {
                return true;
            }
            if (mode == BoFormMode.fm_FIND_MODE)
            {
                return FindRecord(header);
            }
            bool add = mode == BoFormMode.fm_ADD_MODE;
            var type = add ? BoEventTypes.et_FORM_DATA_ADD : BoEventTypes.et_FORM_DATA_UPDATE;
            string key = header.Get("DocEntry");
            if (!App.RaiseData(DataEvent(type, true, false, key)))
            {
                return false;
            }
            try
            {
                key = add ? header.Add(BusinessObjectType) : header.Update();
            }
            catch (Exception ex)
            {
                App.StatusBar.SetText(ex.Message);
                key = null;
            }
            App.RaiseData(DataEvent(type, false, key != null, key ?? ""));
            if (key != null)
            {
                Mode = add ? BoFormMode.fm_ADD_MODE : BoFormMode.fm_OK_MODE;
            }
            return key != null;
        }

        private bool FindRecord(DBDataSourceClass header)
        {
            List<string> bound;
            lock (Sync)
            {
                bound = ItemList.Where(i => i.BindTable == header.TableName).Select(i => i.BindAlias).ToList();
            }
            var record = header.FindRecord(bound);
            if (record == null)
            {
                App.StatusBar.SetText("Keine übereinstimmenden Datensätze gefunden", BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Warning);
                return false;
            }
            string key = DBDataSourceClass.Text(record["DocEntry"]);
            if (!App.RaiseData(DataEvent(BoEventTypes.et_FORM_DATA_LOAD, true, false, key)))
            {
                return false;
            }
            header.Load(record);
            Mode = BoFormMode.fm_OK_MODE;
            App.RaiseData(DataEvent(BoEventTypes.et_FORM_DATA_LOAD, false, true, key));
            return true;
        }

        private BusinessObjectInfoClass DataEvent(BoEventTypes type, bool before, bool success, string docEntry) => new BusinessObjectInfoClass
        {
            FormUID = UniqueID,
            FormTypeEx = TypeEx,
            EventType = type,
            BeforeAction = before,
            ActionSuccess = success,
            ObjectKey = string.IsNullOrEmpty(docEntry) ? "" : "<?xml version=\"1.0\" encoding=\"UTF-16\" ?><DocumentParams><DocEntry>" + docEntry + "</DocEntry></DocumentParams>"
        };

        internal ItemEventClass Event(BoEventTypes type, string itemUid, int row = -1, string colUid = "") => new ItemEventClass
        {
            FormUID = UniqueID,
            FormTypeEx = TypeEx,
            EventType = type,
            ItemUID = itemUid,
            Row = row,
            ColUID = colUid ?? "",
            BeforeAction = true
        };

        /// <summary>Raises the before-event, does the action, raises the after-event; false when a before-handler cancelled.</summary>
        private bool Act(ItemEventClass e, Func<bool> action = null)
        {
            if (!App.RaiseItem(e))
            {
                return false;
            }
            bool success = action == null || action();
            App.RaiseItem(e.Clone(false, success));
            return true;
        }

        private void Validate(ItemClass it, bool changed, Action undo)
        {
            var e = Event(BoEventTypes.et_VALIDATE, it.UniqueID);
            if (!App.RaiseItem(e))
            {
                undo?.Invoke();
                return;
            }
            if (changed)
            {
                MarkChanged(it);
            }
            App.RaiseItem(e.Clone(false, true));
        }

        private ItemClass Find(string uid) => (ItemClass)Items.Item(uid);

        private bool Usable(ItemClass it)
        {
            bool shown = it.Shown, usable = shown && it.Enabled;
            if (!usable)
            {
                App.Output(string.Format("Item {0} is {1}", it.UniqueID, shown ? "disabled" : "not shown"));
            }
            return usable;
        }

        private static string NormalDate(string value)
        {
            string[] formats = { "yyyyMMdd", "dd.MM.yyyy", "d.M.yyyy", "dd.MM.yy", "yyyy-MM-dd" };
            return DateTime.TryParseExact((value ?? "").Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d)
                ? d.ToString("yyyyMMdd", CultureInfo.InvariantCulture) : value;
        }

        // ---- item values: the bound data source, or the item's own value ----

        internal string ValueOf(ItemClass it)
        {
            lock (Sync)
            {
                return it.BindAlias == null ? it.OwnValue
                    : string.IsNullOrEmpty(it.BindTable) ? UserSource(it.BindAlias).ValueEx : DbSource(it.BindTable).Get(it.BindAlias);
            }
        }

        private bool Write(ItemClass it, string value)
        {
            lock (Sync)
            {
                string old = ValueOf(it);
                if (it.BindAlias == null)
                {
                    it.OwnValue = value ?? "";
                }
                else if (string.IsNullOrEmpty(it.BindTable))
                {
                    UserSource(it.BindAlias).ValueEx = value;
                }
                else
                {
                    DbSource(it.BindTable).Set(it.BindAlias, value);
                }
                return old != ValueOf(it);
            }
        }

        /// <summary>Writes a value through the item as the user or the code does; see the class comment for the form mode.</summary>
        internal bool WriteAndMarkChanged(ItemClass it, string value)
        {
            if (Write(it, value))
            {
                MarkChanged(it);
            }
            return true;
        }

        private void MarkChanged(ItemClass it)
        {
            lock (Sync)
            {
                if (_mode == BoFormMode.fm_OK_MODE && it.AffectsFormMode)
                {
                    _mode = BoFormMode.fm_UPDATE_MODE;
                }
            }
        }

        internal UserDataSourceClass UserSource(string uid) => (UserDataSourceClass)DataSources.UserDataSources.Item(uid);

        internal DBDataSourceClass DbSource(string table) => (DBDataSourceClass)DataSources.DBDataSources.Item(table);

        /// <summary>An element by index (int) or by its exact name, under the form's lock; a missing one throws.</summary>
        internal T Pick<T>(List<T> list, object index, Func<T, string> name, string what) where T : class
        {
            lock (Sync)
            {
                var found = index is int i ? list.ElementAtOrDefault(i)
                    : list.FirstOrDefault(x => name(x) == Convert.ToString(index));
                return found ?? throw Application.Error(what + " - Not found: " + index + " (form " + UniqueID + ")");
            }
        }
    }

    public class ItemsClass : Items
    {
        private readonly FormClass _form;

        internal ItemsClass(FormClass form)
        {
            _form = form;
        }

        public Item Item(object Index) => _form.Pick(_form.ItemList, Index, i => i.UniqueID, "Item");

        public IEnumerator GetEnumerator()
        {
            lock (_form.Sync) return _form.ItemList.ToList().GetEnumerator();
        }
    }

    public class DataSourcesClass : DataSources, UserDataSources, DBDataSources, DataTables
    {
        private readonly FormClass _form;

        internal DataSourcesClass(FormClass form)
        {
            _form = form;
        }

        public UserDataSources UserDataSources => this;
        public DBDataSources DBDataSources => this;
        public DataTables DataTables => this;

        UserDataSource UserDataSources.Item(object Index) => _form.Pick(_form.UserSources, Index, s => s.UID, "UserDataSource");
        DBDataSource DBDataSources.Item(object Index) => _form.Pick(_form.DbSources, Index, s => s.TableName, "DBDataSource");
        DataTable DataTables.Item(object Index) => _form.Pick(_form.Tables, Index, t => t.UniqueID, "DataTable");

        public DataTable Add(string UID)
        {
            lock (_form.Sync)
            {
                if (_form.Tables.Any(t => t.UniqueID == UID))
                {
                    throw Application.Error("DataTable - Already exists: " + UID);
                }
                var table = new DataTableClass(_form.App, _form.Sync, UID);
                _form.Tables.Add(table);
                return table;
            }
        }
    }

    public class UserDataSourceClass : UserDataSource
    {
        private readonly object _sync;
        private string _value = "";

        internal UserDataSourceClass(object sync, string uid, bool isDate)
        {
            _sync = sync;
            UID = uid;
            IsDate = isDate;
        }

        public string UID { get; }
        internal bool IsDate { get; }
        /// <summary>Dates as yyyyMMdd, numbers invariant; nothing is raised when it is written.</summary>
        public string ValueEx { get { lock (_sync) return _value; } set { lock (_sync) _value = value ?? ""; } }
    }
}
