namespace STMG.UI.Control
{
    /// <summary>
    /// A control's event: handlers are added and removed with += and -=, and, unlike a C# event, it can be
    /// raised and emptied from outside (the game calls Invoke() and Clear() on them).
    /// </summary>
    public class ControlEvent
    {
        Action handlers;

        public bool Empty => handlers == null;

        public static ControlEvent operator +(ControlEvent e, Action handler)
        {
            e ??= new ControlEvent();
            e.handlers += handler;
            return e;
        }

        public static ControlEvent operator -(ControlEvent e, Action handler)
        {
            if (e != null) e.handlers -= handler;
            return e;
        }

        public void Invoke() => handlers?.Invoke();

        public void Clear() => handlers = null;
    }
}
