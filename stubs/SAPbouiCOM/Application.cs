// Stand-in for the ERP client's UI API (SAPbouiCOM): the application object, its forms, menus, status bar and events.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace SAPbouiCOM
{
    /// <summary>
    /// The client application. The host creates it over the company of the DI stand-in, hands it to
    /// the add-on framework, and plays the user through the host-side members (marked "Host:"):
    /// MessageBoxAnswer, TakeOutput, AddMenu, ActiveForm and the User* actions of FormClass.
    /// Events are raised synchronously on the caller's thread; a before-handler that sets
    /// BubbleEvent to false cancels the action. An exception thrown by a handler is written to the
    /// output and counts as BubbleEvent = true.
    /// </summary>
    public class Application
    {
        private readonly object _sync = new object();
        private readonly object _boxLock = new object();
        private readonly List<FormClass> _forms = new List<FormClass>();
        private readonly ConcurrentQueue<string> _output = new ConcurrentQueue<string>();
        private readonly MenusClass _menus = new MenusClass();
        private FormClass _active;

        /// <summary>Serialises the writes of UDO records (DocEntry, series numbers).</summary>
        internal readonly object UdoLock = new object();

        public Application(SAPbobsCOM.Company company)
        {
            DiCompany = company;
            Forms = new FormsClass(this);
            StatusBar = new StatusBarClass(this);
        }

        public Forms Forms { get; }
        public Menus Menus => _menus;
        public StatusBar StatusBar { get; }
        public BoSkinStyle SkinStyle { get; set; } = BoSkinStyle.ss_Fiori;

        public event _IApplicationEvents_ItemEventEventHandler ItemEvent;
        public event _IApplicationEvents_MenuEventEventHandler MenuEvent;
        public event _IApplicationEvents_FormDataEventEventHandler FormDataEvent;

        /// <summary>Host: the company database the data tables, series and UDO records go through.</summary>
        public SAPbobsCOM.Company DiCompany { get; }

        /// <summary>
        /// Host: answers a message box: gets the text and the button captions, returns the number of
        /// the chosen button (1-based). Unset, or out of range, the default button is taken.
        /// </summary>
        public Func<string, string[], int> MessageBoxAnswer { get; set; }

        /// <summary>Host: the form the user works on (the last one opened or selected and still open), or null.</summary>
        public FormClass ActiveForm
        {
            get { lock (_sync) return _active; }
        }

        /// <summary>Host: the status bar texts and message boxes (and add-on errors) since the last call.</summary>
        public List<string> TakeOutput()
        {
            var lines = new List<string>();
            while (_output.TryDequeue(out string line))
            {
                lines.Add(line);
            }
            return lines;
        }

        /// <summary>Host (framework): adds a menu entry that ActivateMenuItem can raise.</summary>
        public void AddMenu(string UniqueID, string Caption) => _menus.Add(UniqueID, Caption);

        public int MessageBox(string Text, int DefaultBtn = 1, string Btn1Caption = "Ok", string Btn2Caption = "", string Btn3Caption = "")
        {
            string[] buttons = new[] { Btn1Caption, Btn2Caption, Btn3Caption }.Where(b => !string.IsNullOrEmpty(b)).ToArray();
            if (buttons.Length == 0)
            {
                buttons = new[] { "OK" };
            }
            int answer;
            lock (_boxLock)
            {
                var hook = MessageBoxAnswer;
                answer = hook == null ? DefaultBtn : hook(Text, buttons);
                if (answer < 1 || answer > buttons.Length)
                {
                    answer = Math.Min(Math.Max(DefaultBtn, 1), buttons.Length);
                }
            }
            Output(string.Format("MessageBox: {0} [{1}] -> {2}", Text, string.Join(" | ", buttons.Select((b, i) => (i + 1) + " " + b)), answer));
            return answer;
        }

        /// <summary>Raises the menu event before and after; throws for a menu that was not added.</summary>
        public void ActivateMenuItem(string MenuUID)
        {
            if (!_menus.Exists(MenuUID))
            {
                throw Error("Menu - Not found: " + MenuUID);
            }
            if (RaiseMenu(new MenuEventClass { MenuUID = MenuUID, BeforeAction = true }))
            {
                RaiseMenu(new MenuEventClass { MenuUID = MenuUID, BeforeAction = false });
            }
        }

        /// <summary>Creates the forms of the form XML (see FormXml.cs); a form whose uid is open already throws.</summary>
        public void LoadBatchActions(ref string Sxml)
        {
            var forms = FormXml.Load(this, Sxml);
            lock (_sync)
            {
                foreach (var form in forms)
                {
                    if (_forms.Any(f => f.UniqueID == form.UniqueID))
                    {
                        throw Error("Form - Already exists: " + form.UniqueID);
                    }
                }
                _forms.AddRange(forms);
                _active = forms.LastOrDefault() ?? _active;
            }
        }

        internal List<FormClass> FormList()
        {
            lock (_sync) return _forms.ToList();
        }

        internal void SetActive(FormClass form)
        {
            lock (_sync)
            {
                if (_forms.Contains(form))
                {
                    _active = form;
                }
            }
        }

        internal void RemoveForm(FormClass form)
        {
            lock (_sync)
            {
                _forms.Remove(form);
                if (_active == form)
                {
                    _active = _forms.LastOrDefault();
                }
            }
        }

        internal void Output(string line) => _output.Enqueue(line);

        internal static COMException Error(string message) => new COMException(message, unchecked((int)0x80004005));

        internal bool RaiseItem(ItemEventClass e) => Raise(ItemEvent, e.BeforeAction, e.EventType.ToString(), h =>
        {
            SAPbouiCOM.ItemEvent p = e;
            ((_IApplicationEvents_ItemEventEventHandler)h)(e.FormUID, ref p, out bool bubble);
            return bubble;
        });

        internal bool RaiseMenu(MenuEventClass e) => Raise(MenuEvent, e.BeforeAction, "menu " + e.MenuUID, h =>
        {
            SAPbouiCOM.MenuEvent p = e;
            ((_IApplicationEvents_MenuEventEventHandler)h)(ref p, out bool bubble);
            return bubble;
        });

        internal bool RaiseData(BusinessObjectInfoClass e) => Raise(FormDataEvent, e.BeforeAction, e.EventType.ToString(), h =>
        {
            BusinessObjectInfo p = e;
            ((_IApplicationEvents_FormDataEventEventHandler)h)(ref p, out bool bubble);
            return bubble;
        });

        private bool Raise(Delegate handlers, bool before, string what, Func<Delegate, bool> invoke)
        {
            bool bubble = true;
            foreach (Delegate h in handlers?.GetInvocationList() ?? new Delegate[0])
            {
                try
                {
                    bubble &= invoke(h);
                }
                catch (Exception ex)
                {
                    Exception inner = ex.GetBaseException();
                    Output(string.Format("Add-on error ({0}): {1}: {2}", what, inner.GetType().Name, inner.Message));
                }
            }
            return bubble || !before;
        }
    }

    public class FormsClass : Forms
    {
        private readonly Application _app;

        internal FormsClass(Application app)
        {
            _app = app;
        }

        /// <summary>A form by uid or by index; throws when no such form is open.</summary>
        public Form Item(object Index)
        {
            var forms = _app.FormList();
            if (Index is int i)
            {
                return i >= 0 && i < forms.Count ? forms[i] : throw Application.Error("Form - Invalid index " + i);
            }
            string uid = Convert.ToString(Index);
            return forms.FirstOrDefault(f => f.UniqueID == uid) ?? throw Application.Error("Form - Invalid Form: " + uid);
        }
    }

    public class StatusBarClass : StatusBar
    {
        private readonly Application _app;

        internal StatusBarClass(Application app)
        {
            _app = app;
        }

        /// <summary>Kept for the host as "Status (Type): text"; an empty text (clearing the bar) is not kept.</summary>
        public void SetText(string Text, BoMessageTime Seconds = BoMessageTime.bmt_Short, BoStatusBarMessageType Type = BoStatusBarMessageType.smt_Error)
        {
            if (!string.IsNullOrEmpty(Text))
            {
                _app.Output(string.Format("Status ({0}): {1}", Type.ToString().Substring(4), Text));
            }
        }
    }

    public class MenusClass : Menus
    {
        private readonly Dictionary<string, string> _items = new Dictionary<string, string>();

        public bool Exists(string UniqueID)
        {
            lock (_items) return _items.ContainsKey(UniqueID);
        }

        /// <summary>Host: the menus added, as "UID (caption)".</summary>
        public List<string> Entries()
        {
            lock (_items) return _items.Select(i => i.Key + " (" + i.Value + ")").ToList();
        }

        public void RemoveEx(string UniqueID)
        {
            lock (_items)
            {
                if (!_items.Remove(UniqueID))
                {
                    throw Application.Error("Menu - Not found: " + UniqueID);
                }
            }
        }

        internal void Add(string uid, string caption)
        {
            lock (_items)
            {
                if (_items.ContainsKey(uid))
                {
                    throw Application.Error("Menu - Already exists: " + uid);
                }
                _items.Add(uid, caption);
            }
        }
    }
}
