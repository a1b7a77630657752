// Stand-in for the ERP client's UI API (SAPbouiCOM): the event objects handed to the add-on's handlers.
namespace SAPbouiCOM
{
    /// <summary>An item event; a choose-from-list event is the same object, cast to ChooseFromListEvent.</summary>
    public class ItemEventClass : ChooseFromListEvent
    {
        public string FormUID { get; internal set; }
        public string FormTypeEx { get; internal set; }
        public string ItemUID { get; internal set; } = "";
        public string ColUID { get; internal set; } = "";
        public int Row { get; internal set; } = -1;
        public BoEventTypes EventType { get; internal set; }
        public bool BeforeAction { get; internal set; }
        public bool ActionSuccess { get; internal set; }
        public string ChooseFromListUID { get; internal set; } = "";
        public DataTable SelectedObjects { get; internal set; }

        /// <summary>
        /// A shallow copy with only the two flags changed, so an after-event carries the same item,
        /// row, column and SelectedObjects as the before-event it came from.
        /// </summary>
        internal ItemEventClass Clone(bool before, bool success)
        {
            var e = (ItemEventClass)MemberwiseClone();
            e.BeforeAction = before;
            e.ActionSuccess = success;
            return e;
        }
    }

    public class MenuEventClass : MenuEvent
    {
        public string MenuUID { get; internal set; }
        public bool BeforeAction { get; internal set; }
    }

    public class BusinessObjectInfoClass : BusinessObjectInfo
    {
        public string FormUID { get; internal set; }
        public string FormTypeEx { get; internal set; }
        public BoEventTypes EventType { get; internal set; }
        public bool BeforeAction { get; internal set; }
        public bool ActionSuccess { get; internal set; }
        public string ObjectKey { get; internal set; } = "";
    }
}
