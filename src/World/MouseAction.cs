using STVisual.Utility;
using System;

namespace Sweet_Transit.World
{
    /// <summary>
    /// action handler
    /// </summary>
    public class MouseAction
    {
        private GrowArray<ActionReference> actions;

        /// <summary>
        /// True when no action is registered.
        /// </summary>
        public bool Empty => actions.Count == 0;

        public MouseAction()
        {
            actions = new(8);
        }

        /// <summary>
        /// registers an action
        /// </summary>
        /// <param name="sender">sender of the action, used to remove</param>
        /// <param name="action">action to call once activated</param>
        /// <param name="on_clear">optional</param>
        public void Add(object sender, Action action, Action on_clear = null)
        {
            actions.Add(new(sender, action, on_clear));
        }

        /// <summary>
        /// removes an action by sender
        /// </summary>
        public void Remove(object sender)
        {
            // Walks backwards so removal does not skip entries; every action of that sender is
            // removed.
            for (int i = actions.Count - 1; i >= 0; --i)
                if (actions[i].sender == sender)
                    actions.RemoveAt(i);
        }

        /// <summary>
        /// clears and invokes all OnClear actions
        /// </summary>
        public void Clear()
        {
            // All on_clear callbacks run before the list is emptied.
            for (int i = 0; i < actions.Count; ++i)
                actions[i].on_clear?.Invoke();

            actions.Clear();
        }

        /// <summary>
        /// invokes all actions
        /// </summary>
        public void Invoke()
        {
            // Actions stay registered after invoking; only Remove or Clear drops them.
            for (int i = 0; i < actions.Count; ++i)
                actions[i].action();
        }

        private struct ActionReference
        {
            public object sender;
            public Action action;
            public Action on_clear;

            public ActionReference(
                object sender,
                Action action,
                Action on_clear)
            {
                this.sender = sender;
                this.action = action;
                this.on_clear = on_clear;
            }
        }
    }
}
