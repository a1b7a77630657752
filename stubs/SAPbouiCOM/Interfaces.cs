// Stand-in for the ERP client's UI API (SAPbouiCOM): the interfaces as the add-on uses them, and the event delegates.
using System.Collections;

namespace SAPbouiCOM
{
    public delegate void _IApplicationEvents_ItemEventEventHandler(string FormUID, ref ItemEvent pVal, out bool BubbleEvent);
    public delegate void _IApplicationEvents_MenuEventEventHandler(ref MenuEvent pVal, out bool BubbleEvent);
    public delegate void _IApplicationEvents_FormDataEventEventHandler(ref BusinessObjectInfo BusinessObjectInfo, out bool BubbleEvent);

    /// <summary>
    /// These interfaces declare only the members this add-on uses; the SAP Business One UI API
    /// interfaces have many more (its Form, for example, also has Title, Visible and Refresh), so
    /// code that calls other members will not compile against this stub.
    /// </summary>
    public interface Forms
    {
        Form Item(object Index);
    }

    public interface StatusBar
    {
        void SetText(string Text, BoMessageTime Seconds = BoMessageTime.bmt_Short, BoStatusBarMessageType Type = BoStatusBarMessageType.smt_Error);
    }

    public interface Menus
    {
        bool Exists(string UniqueID);
        void RemoveEx(string UniqueID);
    }

    public interface Form
    {
        string UniqueID { get; }
        string TypeEx { get; }
        BoFormMode Mode { get; set; }
        int PaneLevel { get; set; }
        int Width { get; set; }
        int Height { get; set; }
        Items Items { get; }
        DataSources DataSources { get; }
        void Freeze(bool newVal);
        void Close();
        void Select();
    }

    public interface Items : IEnumerable
    {
        Item Item(object Index);
    }

    public interface Item
    {
        string UniqueID { get; }
        BoFormItemTypes Type { get; }
        dynamic Specific { get; }
        int Left { get; set; }
        int Top { get; set; }
        int Width { get; set; }
        int Height { get; set; }
        bool Visible { get; set; }
        bool Enabled { get; set; }
        bool AffectsFormMode { get; set; }
        void Click(BoCellClickType ClickType = BoCellClickType.ct_Regular);
    }

    public interface EditText
    {
        string String { get; set; }
    }

    public interface StaticText { string Caption { get; set; } }

    public interface Button { string Caption { get; set; } }

    public interface Folder
    {
        void Select();
    }

    public interface CheckBox
    {
        bool Checked { get; set; }
    }

    public interface PictureBox { string Picture { get; set; } }

    public interface ComboBox
    {
        ValidValues ValidValues { get; }
        BoExpandType ExpandType { get; set; }
    }

    public interface ValidValues
    {
        int Count { get; }
        ValidValue Item(object Index);
        ValidValue Add(string Value, string Description);
        void Remove(object Index, BoSearchKey SearchKey = BoSearchKey.psk_Index);
        void LoadSeries(string ObjectCode, BoSeriesMode Mode);
    }

    public interface ValidValue
    {
        string Value { get; }
        string Description { get; }
    }

    /// <summary>
    /// The SAP Business One UI API Grid also exposes DataTable and SelectionMode through this
    /// interface; in this stub they are declared only on GridClass, so a caller holding a Grid must
    /// cast to GridClass to reach them.
    /// </summary>
    public interface Grid
    {
        GridColumns Columns { get; }
        GridRows Rows { get; }
        int CollapseLevel { get; set; }
        int GetDataTableRowIndex(int rowIndex);
        void AutoResizeColumns();
    }

    public interface GridColumns
    {
        int Count { get; }
        GridColumn Item(object Index);
    }

    public interface GridColumn
    {
        string UniqueID { get; }
        BoGridColumnType Type { get; set; }
        ColumnTitle TitleObject { get; }
        bool Editable { get; set; }
        bool Visible { get; set; }
    }

    public interface EditTextColumn : GridColumn { string LinkedObjectType { get; set; } }

    public interface ComboBoxColumn : GridColumn { ValidValues ValidValues { get; } BoComboDisplayType DisplayType { get; set; } }

    public interface CheckBoxColumn : GridColumn { }

    public interface ColumnTitle
    {
        string Caption { get; set; }
        bool Sortable { get; set; }
    }

    public interface GridRows
    {
        int Count { get; }
        SelectedRows SelectedRows { get; }
        bool IsLeaf(int RowIndex);
    }

    public interface SelectedRows
    {
        int Count { get; }
        int Item(object Index, BoOrderType OrderType = BoOrderType.ot_RowOrder);
        void Add(int RowIndex);
        void Clear();
    }

    public interface DataSources
    {
        UserDataSources UserDataSources { get; }
        DBDataSources DBDataSources { get; }
        DataTables DataTables { get; }
    }

    public interface UserDataSources
    {
        UserDataSource Item(object Index);
    }

    public interface UserDataSource
    {
        string ValueEx { get; set; }
    }

    public interface DBDataSources
    {
        DBDataSource Item(object Index);
    }

    public interface DBDataSource
    {
        int Offset { get; set; }
        string GetValue(object Index, int RecordNumber);
        void SetValue(object Index, int RecordNumber, string NewVal);
    }

    public interface DataTables
    {
        DataTable Item(object Index);
    }

    public interface DataTable
    {
        string UniqueID { get; }
        DataColumns Columns { get; }
        DataRows Rows { get; }
        void ExecuteQuery(string QueryStr);
        object GetValue(object Column, int rowIndex);
        void SetValue(object Column, int rowIndex, object Value);
    }

    public interface DataColumns
    {
        int Count { get; }
    }

    public interface DataRows
    {
        int Count { get; }
        void Add(int Count = 1);
        void Remove(int RowIndex);
    }

    public interface ItemEvent
    {
        string FormUID { get; }
        string FormTypeEx { get; }
        string ItemUID { get; }
        string ColUID { get; }
        int Row { get; }
        BoEventTypes EventType { get; }
        bool BeforeAction { get; }
        bool ActionSuccess { get; }
    }

    public interface ChooseFromListEvent : ItemEvent
    {
        string ChooseFromListUID { get; }
        DataTable SelectedObjects { get; }
    }

    public interface MenuEvent
    {
        string MenuUID { get; }
        bool BeforeAction { get; }
    }

    public interface BusinessObjectInfo
    {
        string FormUID { get; }
        string FormTypeEx { get; }
        BoEventTypes EventType { get; }
        bool BeforeAction { get; }
        bool ActionSuccess { get; }
        string ObjectKey { get; }
    }
}
