// Stand-in for the ERP client's UI API (SAPbouiCOM): the enums the add-on uses, with the real numbers where the form XML carries them.
namespace SAPbouiCOM
{
    public enum BoEventTypes
    {
        et_ITEM_PRESSED, et_KEY_DOWN, et_GOT_FOCUS, et_LOST_FOCUS, et_COMBO_SELECT, et_CLICK, et_DOUBLE_CLICK,
        et_MATRIX_LINK_PRESSED, et_MATRIX_COLLAPSE_PRESSED, et_VALIDATE, et_FORM_CLOSE, et_FORM_RESIZE,
        et_CHOOSE_FROM_LIST, et_FORM_DATA_ADD, et_FORM_DATA_UPDATE, et_FORM_DATA_LOAD
    }

    public enum BoFormMode { fm_FIND_MODE = 0, fm_OK_MODE = 1, fm_UPDATE_MODE = 2, fm_ADD_MODE = 3 }

    /// <summary>Item types by the numbers of the form XML's "type" attribute.</summary>
    public enum BoFormItemTypes
    {
        it_BUTTON = 4, it_STATIC = 8, it_EDIT = 16, it_FOLDER = 99, it_RECTANGLE = 100, it_COMBO_BOX = 113,
        it_LINKED_BUTTON = 116, it_PICTURE = 117, it_EXTEDIT = 118, it_CHECK_BOX = 121, it_OPTION_BUTTON = 122,
        it_MATRIX = 127, it_GRID = 128
    }

    /// <summary>DataTable column types; the form XML's Column "Type" takes the number or the name.</summary>
    public enum BoFieldsType
    {
        ft_NotDefined = 0, ft_AlphaNumeric = 1, ft_Integer = 2, ft_Text = 3, ft_Date = 4, ft_Float = 5, ft_ShortNumber = 6,
        ft_Quantity = 7, ft_Price = 8, ft_Rate = 9, ft_Measure = 10, ft_Sum = 11, ft_Percent = 12
    }

    public enum BoMessageTime { bmt_Short, bmt_Medium, bmt_Long }

    public enum BoStatusBarMessageType { smt_None, smt_Warning, smt_Error, smt_Success }

    public enum BoSkinStyle { ss_Signature, ss_Fiori }

    public enum BoCellClickType { ct_Regular, ct_Double }

    public enum BoOrderType { ot_RowOrder, ot_SelectionOrder }

    public enum BoSearchKey { psk_Index, psk_ByValue, psk_ByDescription }

    public enum BoSeriesMode { sf_View, sf_Add }

    public enum BoExpandType { et_ValueOnly, et_DescriptionOnly, et_ValueDescription }

    public enum BoGridColumnType { gct_EditText, gct_ComboBox, gct_CheckBox }

    public enum BoComboDisplayType { cdt_Value, cdt_Description, cdt_both }

    /// <summary>Grid selection; the form XML's grid "SelectionMode" takes the number or the name.</summary>
    public enum BoMatrixSelect { ms_None = 0, ms_Single = 1, ms_Auto = 2 }
}
