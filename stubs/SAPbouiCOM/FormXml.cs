// Stand-in for the ERP client's UI API (SAPbouiCOM): builds forms from the client's form XML (the subset below).
//
// Supported form XML (element and attribute names as written; names are matched ignoring case;
// anything else is ignored; numbers are integers; booleans are "1"/"0"):
//
// <Application><forms><action type="add">
//   <form uid="U" FormType="T" title="..." width height
//         pane="1"                       initial PaneLevel (default 1)
//         ObjectType="SAPDATEVRUN">      optional: the form is bound to this UDO; its first
//                                        dbdatasource is the UDO's header table. Such a form opens
//                                        in add mode, any other in OK mode.
//     <datasources>
//       <dbdatasources><action type="add"><datasource tablename="@SAPDATEVRUN"/></action></dbdatasources>
//                                        the table must exist; its columns come from the database
//       <userdatasources><action type="add">
//         <datasource uid="U" type="dt_SHORT_TEXT" size="254"/>
//                                        value kept as a string; type "dt_DATE" (or 10) marks a
//                                        date: values typed by the user are kept as yyyyMMdd
//       </action></userdatasources>
//       <DataTables>
//         <DataTable Uid="DT_X"><Columns><Column Uid="C" Type="ft_AlphaNumeric"/></Columns></DataTable>
//                                        Column Type: BoFieldsType number (1 text, 2 integer, 4 date,
//                                        5 float, 11 sum, ...) or name; the table starts with no row
//       </DataTables>
//     </datasources>
//     <ChooseFromListCollection><action type="add">
//       <ChooseFromList UniqueID="CFL_24" ObjectType="1"/>   object 1 (OACT by AcctCode)
//     </action></ChooseFromListCollection>
//     <items><action type="add">
//       <item uid="I" type="16" left top width height
//                                        uid and type required; type: 4 button, 8 static, 16 edit,
//                                        99 folder, 100 rectangle, 113 combo, 116 linked button,
//                                        117 picture, 118 extended edit, 121 check box, 122 option
//                                        button, 128 grid; any other: caption only. Button "1"
//                                        adds/finds/updates a UDO form's record or closes the form
//                                        in OK mode, "2" closes it (see FormClass)
//             visible="1" enabled="1"     (defaults 1)
//             from_pane="0" to_pane="0"   shown while PaneLevel lies in [from, to]; 0/0: every pane
//             AffectsFormMode="1">        (default 1; may also stand on specific)
//         <specific
//             caption="..."               static 8, button 4, folder 99, rectangle 100, linked
//                                         button 116, check box 121, option button 122, and any
//                                         other type (caption only)
//             val_on="Y" val_off="N"      check box (defaults Y/N); option button and folder
//                                         (val_on defaults to the item uid): option buttons bound to
//                                         one data source are one group, clicking one sets the
//                                         source to its val_on; unbound folders of a form are one group
//             pane="4" AutoPaneSelection="1"  folder: clicking it sets PaneLevel to pane
//             picture="path"              picture 117
//             DataTable="DT_X" CollapseLevel="0" SelectionMode="1"   grid 128 (SelectionMode:
//                                         BoMatrixSelect number or name, default ms_Single)
//         >
//           <ValidValues><action type="add"><ValidValue value="1" description="..."/></action></ValidValues>   combo 113
//           <databind databound="1" table="" alias="UDS"/>   table empty: the user data source
//                                         alias; else a field (alias) of that dbdatasource table
//         </specific>
//       </item>
//     </action></items>
//   </form>
// </action></forms></Application>
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SAPbouiCOM
{
    internal static class FormXml
    {
        internal static List<FormClass> Load(Application app, string xml)
        {
            var forms = new List<FormClass>();
            foreach (XElement f in Named(XDocument.Parse(xml).Root, "form"))
            {
                var form = new FormClass(app, Attr(f, "uid"), Attr(f, "FormType", Attr(f, "uid")), Attr(f, "ObjectType", ""))
                {
                    Title = Attr(f, "title", ""), Width = IntAttr(f, "width"), Height = IntAttr(f, "height"), PaneLevel = IntAttr(f, "pane", 1)
                };
                foreach (XElement ds in Named(f, "dbdatasources").SelectMany(e => Named(e, "datasource")))
                {
                    form.DbSources.Add(new DBDataSourceClass(form, Attr(ds, "tablename")));
                }
                foreach (XElement ds in Named(f, "userdatasources").SelectMany(e => Named(e, "datasource")))
                {
                    string type = Attr(ds, "type", "");
                    form.UserSources.Add(new UserDataSourceClass(form.Sync, Attr(ds, "uid"), type == "10" || type.Equals("dt_DATE", StringComparison.OrdinalIgnoreCase)));
                }
                foreach (XElement dt in Named(f, "DataTable"))
                {
                    var table = (DataTableClass)((DataSourcesClass)form.DataSources).Add(Attr(dt, "Uid"));
                    foreach (XElement c in Named(dt, "Column"))
                    {
                        ((DataColumnsClass)table.Columns).Add(Attr(c, "Uid"), ParseEnum<BoFieldsType>(Attr(c, "Type", "1")));
                    }
                }
                foreach (XElement cfl in Named(f, "ChooseFromList"))
                {
                    form.ChooseFromLists[Attr(cfl, "UniqueID")] = Attr(cfl, "ObjectType");
                }
                foreach (XElement i in Named(f, "item"))
                {
                    form.ItemList.Add(Item(form, i));
                }
                form.Mode = form.Header != null ? BoFormMode.fm_ADD_MODE : BoFormMode.fm_OK_MODE;
                forms.Add(form);
            }
            return forms;
        }

        private static ItemClass Item(FormClass form, XElement i)
        {
            string uid = Attr(i, "uid");
            var type = (BoFormItemTypes)IntAttr(i, "type");
            XElement sp = Named(i, "specific").FirstOrDefault() ?? new XElement("specific");
            var it = new ItemClass(form, uid, type)
            {
                Left = IntAttr(i, "left"), Top = IntAttr(i, "top"), Width = IntAttr(i, "width"), Height = IntAttr(i, "height"), FromPane = IntAttr(i, "from_pane"), ToPane = IntAttr(i, "to_pane"),
                Visible = Attr(i, "visible", "1") != "0", Enabled = Attr(i, "enabled", "1") != "0", AffectsFormMode = Attr(i, "AffectsFormMode", Attr(sp, "AffectsFormMode", "1")) != "0"
            };
            XElement bind = Named(sp, "databind").FirstOrDefault();
            if (bind != null && Attr(bind, "databound", "0") == "1")
            {
                it.BindTable = Attr(bind, "table", "");
                it.BindAlias = Attr(bind, "alias");
                form.ValueOf(it); // the bound source must exist
            }
            switch (type)
            {
                case BoFormItemTypes.it_EDIT:
                case BoFormItemTypes.it_EXTEDIT:
                    it.Spec = new EditTextClass();
                    break;
                case BoFormItemTypes.it_CHECK_BOX:
                case BoFormItemTypes.it_OPTION_BUTTON:
                case BoFormItemTypes.it_FOLDER:
                    bool box = type == BoFormItemTypes.it_CHECK_BOX;
                    it.Spec = new ChoiceClass { ValOn = Attr(sp, "val_on", box ? "Y" : uid), ValOff = Attr(sp, "val_off", box ? "N" : "") };
                    it.AutoPane = Attr(sp, "AutoPaneSelection", "0") == "1" ? IntAttr(sp, "pane") : 0;
                    break;
                case BoFormItemTypes.it_COMBO_BOX:
                    var values = new ValidValuesClass(form.App, form.Sync);
                    foreach (XElement v in Named(sp, "ValidValue"))
                    {
                        values.Add(Attr(v, "value"), Attr(v, "description", ""));
                    }
                    it.Spec = new ComboBoxClass { Values = values };
                    break;
                case BoFormItemTypes.it_PICTURE:
                    it.Spec = new PictureBoxClass();
                    break;
                case BoFormItemTypes.it_GRID:
                    it.Spec = new GridClass();
                    break;
                default:
                    it.Spec = new CaptionClass();
                    break;
            }
            ((SpecificBase)it.Spec).Owner = it;
            switch (it.Spec)
            {
                case CaptionClass c:
                    c.Caption = Attr(sp, "caption", "");
                    break;
                case PictureBoxClass p:
                    p.Picture = Attr(sp, "picture", "");
                    break;
                case GridClass g:
                    g.DataTable = Attr(sp, "DataTable", "") == "" ? null : form.DataSources.DataTables.Item(Attr(sp, "DataTable"));
                    g.CollapseLevel = IntAttr(sp, "CollapseLevel");
                    g.SelectionMode = ParseEnum<BoMatrixSelect>(Attr(sp, "SelectionMode", "1"));
                    break;
            }
            return it;
        }

        private static IEnumerable<XElement> Named(XElement e, string name) =>
            e.Descendants().Where(d => string.Equals(d.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>An attribute (name ignoring case); without a fallback a missing one is an error of the form XML.</summary>
        private static string Attr(XElement e, string name, string fallback = null)
        {
            string value = e.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, name, StringComparison.OrdinalIgnoreCase))?.Value ?? fallback;
            return value ?? throw new FormatException(string.Format("Form XML: <{0}> lacks the attribute {1}", e.Name.LocalName, name));
        }

        private static int IntAttr(XElement e, string name, int fallback = 0) => int.Parse(Attr(e, name, fallback.ToString()));

        private static T ParseEnum<T>(string text) where T : struct => (T)System.Enum.Parse(typeof(T), text, true);
    }
}
