// Stand-in for the ERP client's UI API (SAPbouiCOM): items of a form and their specifics (edit, captions, check/option/folder, combo, picture).
using System;
using System.Collections.Generic;
using System.Linq;

namespace SAPbouiCOM
{
    /// <summary>
    /// An item. It is shown when Visible is set and the form's PaneLevel lies in
    /// [from_pane, to_pane] (0/0: every pane). Its value is its bound data source (a user data source,
    /// or a field of a DB data source) or, unbound, its own.
    /// </summary>
    public class ItemClass : Item
    {
        internal readonly FormClass Form;
        internal string BindTable, BindAlias, OwnValue = "";
        internal int AutoPane;
        internal object Spec;
        internal int FromPane, ToPane;
        private int _left, _top, _width, _height;
        private bool _visible = true, _enabled = true, _affects = true;

        internal ItemClass(FormClass form, string uid, BoFormItemTypes type)
        {
            Form = form;
            UniqueID = uid;
            Type = type;
        }

        public string UniqueID { get; }
        public BoFormItemTypes Type { get; }
        public dynamic Specific => Spec;
        public int Left { get { lock (Form.Sync) return _left; } set { lock (Form.Sync) _left = value; } }
        public int Top { get { lock (Form.Sync) return _top; } set { lock (Form.Sync) _top = value; } }
        public int Width { get { lock (Form.Sync) return _width; } set { lock (Form.Sync) _width = value; } }
        public int Height { get { lock (Form.Sync) return _height; } set { lock (Form.Sync) _height = value; } }
        public bool Visible { get { lock (Form.Sync) return _visible; } set { lock (Form.Sync) _visible = value; } }
        public bool Enabled { get { lock (Form.Sync) return _enabled; } set { lock (Form.Sync) _enabled = value; } }
        public bool AffectsFormMode { get { lock (Form.Sync) return _affects; } set { lock (Form.Sync) _affects = value; } }

        internal bool Shown
        {
            get
            {
                lock (Form.Sync)
                {
                    int pane = Form.PaneLevel;
                    return _visible && ((FromPane == 0 && ToPane == 0) || (pane >= FromPane && pane <= ToPane));
                }
            }
        }

        internal bool IsDate
        {
            get
            {
                lock (Form.Sync)
                {
                    return BindAlias != null && (string.IsNullOrEmpty(BindTable) ? Form.UserSource(BindAlias).IsDate : Form.DbSource(BindTable).IsDate(BindAlias));
                }
            }
        }

        /// <summary>As the user's click (FormClass.UserClick), with no row; a disabled item does nothing, a hidden one is clicked.</summary>
        public void Click(BoCellClickType ClickType = BoCellClickType.ct_Regular)
        {
            if (ClickType == BoCellClickType.ct_Double)
            {
                Form.UserDoubleClick(UniqueID);
            }
            else
            {
                Form.Click(this, -1, null, false);
            }
        }

        internal string Describe(bool full)
        {
            string text;
            string value = Form.ValueOf(this);
            switch (Spec)
            {
                case EditTextClass _:
                    text = "edit \"" + value + "\"";
                    break;
                case ChoiceClass c:
                    text = string.Format("{0} {1} \"{2}\"", Type == BoFormItemTypes.it_FOLDER ? "folder" : Type == BoFormItemTypes.it_CHECK_BOX ? "checkbox" : "option",
                        c.Checked ? "[x]" : "[ ]", c.Caption);
                    break;
                case ComboBoxClass c:
                    text = string.Format("combo \"{0}\" ({1}) values: {2}", value, c.Values.Find(value, false)?.Description ?? "", c.Values.Describe());
                    break;
                case PictureBoxClass p:
                    text = "picture " + p.Picture;
                    break;
                case GridClass g:
                    text = g.Describe(full);
                    break;
                default:
                    text = Type.ToString().Replace("it_", "").ToLowerInvariant() + " \"" + ((CaptionClass)Spec).Caption + "\"";
                    break;
            }
            return UniqueID + ": " + text + (!Visible ? " (hidden)" : !Shown ? " (not on this pane)" : !Enabled ? " (disabled)" : "");
        }
    }

    public abstract class SpecificBase
    {
        internal ItemClass Owner;
        internal string OwnerValue => Owner.Form.ValueOf(Owner);
    }

    /// <summary>Edit and extended edit; String gives and takes the value (written as by the user, no events).</summary>
    public class EditTextClass : SpecificBase, EditText
    {
        public string String { get => OwnerValue; set => Owner.Form.WriteAndMarkChanged(Owner, value); }
    }

    /// <summary>Static text, button, rectangle, linked button and any other item type: a caption only.</summary>
    public class CaptionClass : SpecificBase, StaticText, Button
    {
        private string _caption = "";
        public string Caption { get { lock (Owner.Form.Sync) return _caption; } set { lock (Owner.Form.Sync) _caption = value ?? ""; } }
    }

    /// <summary>Check box, option button and folder: checked / selected while the value is ValOn.</summary>
    public class ChoiceClass : CaptionClass, CheckBox, Folder
    {
        public string ValOn { get; set; }
        public string ValOff { get; set; }
        public bool Checked { get => OwnerValue == ValOn; set => Owner.Form.WriteAndMarkChanged(Owner, value ? ValOn : ValOff); }
        public void Select() => Owner.Form.Choose(Owner);
    }

    public class PictureBoxClass : SpecificBase, PictureBox
    {
        private string _picture = "";
        public string Picture { get { lock (Owner.Form.Sync) return _picture; } set { lock (Owner.Form.Sync) _picture = value ?? ""; } }
    }

    public class ComboBoxClass : SpecificBase, ComboBox
    {
        internal ValidValuesClass Values;
        private BoExpandType _expand = BoExpandType.et_ValueOnly;

        public ValidValues ValidValues => Values;
        public BoExpandType ExpandType { get { lock (Owner.Form.Sync) return _expand; } set { lock (Owner.Form.Sync) _expand = value; } }
    }

    public class ValidValueClass : ValidValue
    {
        public string Value { get; internal set; }
        public string Description { get; internal set; }
    }

    /// <summary>The valid values of a combo box or a grid's combo column.</summary>
    public class ValidValuesClass : ValidValues
    {
        private readonly object _sync;
        private readonly Application _app;
        private readonly List<ValidValueClass> _list = new List<ValidValueClass>();

        internal ValidValuesClass(Application app, object sync)
        {
            _app = app;
            _sync = sync;
        }

        public int Count
        {
            get { lock (_sync) return _list.Count; }
        }

        public ValidValue Item(object Index) => Pick(Index, Index is int ? BoSearchKey.psk_Index : BoSearchKey.psk_ByValue);

        /// <summary>Adds a value; a value that exists already takes the new description.</summary>
        public ValidValue Add(string Value, string Description)
        {
            lock (_sync)
            {
                var valid = _list.FirstOrDefault(v => v.Value == Value);
                if (valid == null)
                {
                    _list.Add(valid = new ValidValueClass { Value = Value ?? "" });
                }
                valid.Description = Description ?? "";
                return valid;
            }
        }

        public void Remove(object Index, BoSearchKey SearchKey = BoSearchKey.psk_Index)
        {
            lock (_sync) _list.Remove((ValidValueClass)Pick(Index, SearchKey));
        }

        /// <summary>The number series of the object in NNM1: value Series, description SeriesName.</summary>
        public void LoadSeries(string ObjectCode, BoSeriesMode Mode)
        {
            var series = _app.DiCompany.ExecuteSql("SELECT [Series], [SeriesName] FROM [NNM1] WHERE [ObjectCode] = @p0 ORDER BY [Series]", ObjectCode);
            foreach (System.Data.DataRow row in series.Rows)
            {
                Add(DBDataSourceClass.Text(row[0]), DBDataSourceClass.Text(row[1]));
            }
        }

        internal ValidValue Pick(object index, BoSearchKey key)
        {
            lock (_sync)
            {
                string text = Convert.ToString(index);
                var valid = key == BoSearchKey.psk_Index ? _list.ElementAtOrDefault(Convert.ToInt32(index))
                    : _list.FirstOrDefault(v => (key == BoSearchKey.psk_ByValue ? v.Value : v.Description) == text);
                return valid ?? throw Application.Error("ValidValues - Not found: " + index);
            }
        }

        /// <summary>By value, or (byDescription) else by description; null when none.</summary>
        internal ValidValue Find(string text, bool byDescription = true)
        {
            lock (_sync) return _list.FirstOrDefault(v => v.Value == text) ?? (byDescription ? _list.FirstOrDefault(v => v.Description == text) : null);
        }

        internal string Describe()
        {
            lock (_sync) return string.Join("; ", _list.Select(v => v.Value + "=" + v.Description));
        }
    }
}
