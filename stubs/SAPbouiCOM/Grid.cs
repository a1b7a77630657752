// Stand-in for the ERP client's UI API (SAPbouiCOM): the grid over a form DataTable, with columns, grouping and selected rows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SAPbouiCOM
{
    /// <summary>
    /// A grid shows its DataTable. Its columns follow the table's columns (new column objects, with
    /// default settings, whenever the table gets new columns, e.g. by ExecuteQuery). CollapseLevel
    /// n groups consecutive rows with equal values in the first n columns: the grid rows are, per
    /// group, a group row (not a leaf, DataTable row -1) followed by its rows; groups are always
    /// expanded. Selected rows are grid rows; single selection (Add replaces the selection) unless
    /// SelectionMode is ms_None (Add throws). New table data clears the selection.
    /// </summary>
    public class GridClass : SpecificBase, Grid
    {
        private DataTableClass _table;
        private int _collapse, _columnsVersion = -1, _dataVersion = -1;
        private BoMatrixSelect _selectionMode = BoMatrixSelect.ms_Single;
        private List<GridColumnClass> _columns = new List<GridColumnClass>();
        private readonly List<int> _selected = new List<int>();

        internal GridClass()
        {
            Columns = new GridColumnsClass(this);
            Rows = new GridRowsClass(this);
        }

        internal object Sync => Owner.Form.Sync;
        public GridColumns Columns { get; }
        public GridRows Rows { get; }

        public DataTable DataTable
        {
            get { lock (Sync) return _table; }
            set { lock (Sync) { _table = (DataTableClass)value; _columnsVersion = _dataVersion = -1; } }
        }

        public int CollapseLevel { get { lock (Sync) return _collapse; } set { lock (Sync) _collapse = value; } }
        public BoMatrixSelect SelectionMode { get { lock (Sync) return _selectionMode; } set { lock (Sync) _selectionMode = value; } }

        public int GetDataTableRowIndex(int rowIndex)
        {
            lock (Sync)
            {
                var map = Map();
                return rowIndex >= 0 && rowIndex < map.Count ? map[rowIndex].DataRow : throw Application.Error("Grid - Invalid row " + rowIndex);
            }
        }

        /// <summary>
        /// This stub does nothing here, so column widths stay as they were; in the SAP Business One
        /// UI API this call sizes each column to fit its contents.
        /// </summary>
        public void AutoResizeColumns()
        {
        }

        /// <summary>The columns, renewed when the table has new columns; drops the selection on new data. Caller holds Sync.</summary>
        internal List<GridColumnClass> Cols()
        {
            if (_table == null)
            {
                return new List<GridColumnClass>();
            }
            if (_table.ColumnsVersion != _columnsVersion)
            {
                _columns = _table.Cols.Select(c => new GridColumnClass(this, c.Name)).ToList();
                _columnsVersion = _table.ColumnsVersion;
            }
            if (_table.DataVersion != _dataVersion)
            {
                _selected.Clear();
                _dataVersion = _table.DataVersion;
            }
            return _columns;
        }

        internal struct GridRow
        {
            internal int DataRow;
            internal string Group;
        }

        /// <summary>The grid rows. Caller holds Sync.</summary>
        internal List<GridRow> Map()
        {
            var rows = new List<GridRow>();
            if (Cols().Count > 0)
            {
                AddRows(rows, 0, _table.RowList.Count, 0, Math.Min(_collapse, _table.Cols.Count));
            }
            return rows;
        }

        private void AddRows(List<GridRow> rows, int from, int to, int level, int levels)
        {
            if (level == levels)
            {
                rows.AddRange(Enumerable.Range(from, to - from).Select(r => new GridRow { DataRow = r }));
                return;
            }
            for (int start = from, end; start < to; start = end)
            {
                string key = _table.TextAt(level, start);
                for (end = start + 1; end < to && _table.TextAt(level, end) == key; end++)
                {
                }
                rows.Add(new GridRow { DataRow = -1, Group = new string(' ', 2 * level) + key });
                AddRows(rows, start, end, level + 1, levels);
            }
        }

        internal List<int> Selected()
        {
            Cols();
            return _selected;
        }

        internal bool SelectOnly(int row)
        {
            lock (Sync)
            {
                if (_selectionMode != BoMatrixSelect.ms_None && row < Map().Count)
                {
                    Selected().Clear();
                    _selected.Add(row);
                }
            }
            return true;
        }

        internal GridColumnClass Column(string uid)
        {
            lock (Sync) return Cols().FirstOrDefault(c => c.UniqueID == uid);
        }

        internal bool IsEditableCheckBox(string uid)
        {
            var column = Column(uid);
            return column != null && column.Type == BoGridColumnType.gct_CheckBox && column.Editable;
        }

        /// <summary>The cell of a leaf row flips between "Y" and "N" (as the client does before et_ITEM_PRESSED after).</summary>
        internal bool ToggleCell(int row, string uid)
        {
            lock (Sync)
            {
                var map = Map();
                if (row >= map.Count || map[row].DataRow < 0)
                {
                    return false;
                }
                int dataRow = map[row].DataRow;
                _table.SetValue(uid, dataRow, Convert.ToString(_table.GetValue(uid, dataRow)) == "Y" ? "N" : "Y");
                return true;
            }
        }

        internal string Describe(bool full)
        {
            lock (Sync)
            {
                var map = Map();
                var sb = new StringBuilder(string.Format("grid {0}, {1} rows, selected [{2}]", _table?.UniqueID ?? "(no table)", map.Count, string.Join(", ", Selected())));
                if (!full || _table == null)
                {
                    return sb.ToString();
                }
                var shown = Cols().Select((c, i) => new { c, i }).Where(x => x.c.Visible && x.i >= Math.Min(_collapse, _columns.Count)).ToList();
                sb.Append("\n  columns: ").Append(string.Join(" | ", shown.Select(x => x.c.Caption + (x.c.Type == BoGridColumnType.gct_CheckBox ? " [x]" : ""))));
                for (int r = 0; r < map.Count; r++)
                {
                    sb.AppendFormat("\n  {0}{1} ", _selected.Contains(r) ? "*" : " ", r);
                    sb.Append(map[r].DataRow < 0 ? "> " + map[r].Group : string.Join(" | ", shown.Select(x => x.c.Show(_table.TextAt(x.i, map[r].DataRow)))));
                }
                return sb.ToString();
            }
        }
    }

    public class GridColumnsClass : GridColumns
    {
        private readonly GridClass _grid;

        internal GridColumnsClass(GridClass grid)
        {
            _grid = grid;
        }

        public int Count
        {
            get { lock (_grid.Sync) return _grid.Cols().Count; }
        }

        /// <summary>By uid or index; the object is an EditTextColumn, ComboBoxColumn and CheckBoxColumn at once.</summary>
        public GridColumn Item(object Index)
        {
            lock (_grid.Sync)
            {
                var cols = _grid.Cols();
                return (Index is int i ? cols.ElementAtOrDefault(i) : cols.FirstOrDefault(c => c.UniqueID == Convert.ToString(Index)))
                    ?? throw Application.Error("Grid column - Not found: " + Index);
            }
        }
    }

    public class GridColumnClass : EditTextColumn, ComboBoxColumn, CheckBoxColumn, ColumnTitle
    {
        private readonly GridClass _grid;
        private string _caption, _linked = "";
        private bool _sortable, _editable = true, _visible = true;
        private BoGridColumnType _type = BoGridColumnType.gct_EditText;

        internal GridColumnClass(GridClass grid, string uid)
        {
            _grid = grid;
            UniqueID = _caption = uid;
            ValidValues = new ValidValuesClass(grid.Owner.Form.App, grid.Sync);
        }

        public string UniqueID { get; }
        public ColumnTitle TitleObject => this;
        public ValidValues ValidValues { get; }
        public string Caption { get { lock (_grid.Sync) return _caption; } set { lock (_grid.Sync) _caption = value ?? ""; } }
        public bool Sortable { get { lock (_grid.Sync) return _sortable; } set { lock (_grid.Sync) _sortable = value; } }
        public bool Editable { get { lock (_grid.Sync) return _editable; } set { lock (_grid.Sync) _editable = value; } }
        public bool Visible { get { lock (_grid.Sync) return _visible; } set { lock (_grid.Sync) _visible = value; } }
        public BoGridColumnType Type { get { lock (_grid.Sync) return _type; } set { lock (_grid.Sync) _type = value; } }
        public string LinkedObjectType { get { lock (_grid.Sync) return _linked; } set { lock (_grid.Sync) _linked = value ?? ""; } }
        public BoComboDisplayType DisplayType { get; set; }

        /// <summary>The cell text as the grid shows it: a combo column showing descriptions gives the description.</summary>
        internal string Show(string text)
        {
            if (Type != BoGridColumnType.gct_ComboBox || DisplayType != BoComboDisplayType.cdt_Description)
                return text;
            for (int i = 0; i < ValidValues.Count; i++)
                if (ValidValues.Item(i).Value == text)
                    return ValidValues.Item(i).Description;
            return text;
        }
    }

    public class GridRowsClass : GridRows
    {
        private readonly GridClass _grid;

        internal GridRowsClass(GridClass grid)
        {
            _grid = grid;
            SelectedRows = new SelectedRowsClass(grid);
        }

        /// <summary>The grid rows, group rows included.</summary>
        public int Count
        {
            get { lock (_grid.Sync) return _grid.Map().Count; }
        }

        public SelectedRows SelectedRows { get; }

        public bool IsLeaf(int RowIndex) => _grid.GetDataTableRowIndex(RowIndex) >= 0;
    }

    public class SelectedRowsClass : SelectedRows
    {
        private readonly GridClass _grid;

        internal SelectedRowsClass(GridClass grid)
        {
            _grid = grid;
        }

        public int Count
        {
            get { lock (_grid.Sync) return _grid.Selected().Count; }
        }

        /// <summary>The grid row of the Index-th selected row, in row order or in the order selected.</summary>
        public int Item(object Index, BoOrderType OrderType = BoOrderType.ot_RowOrder)
        {
            lock (_grid.Sync)
            {
                var rows = OrderType == BoOrderType.ot_RowOrder ? _grid.Selected().OrderBy(r => r).ToList() : _grid.Selected();
                int i = Convert.ToInt32(Index);
                return i >= 0 && i < rows.Count ? rows[i] : throw Application.Error("SelectedRows - Invalid index " + i);
            }
        }

        public void Add(int RowIndex)
        {
            lock (_grid.Sync)
            {
                if (_grid.SelectionMode == BoMatrixSelect.ms_None || RowIndex < 0 || RowIndex >= _grid.Map().Count)
                {
                    throw Application.Error("Grid - Row can not be selected: " + RowIndex);
                }
                _grid.SelectOnly(RowIndex);
            }
        }

        public void Clear()
        {
            lock (_grid.Sync) _grid.Selected().Clear();
        }
    }
}
