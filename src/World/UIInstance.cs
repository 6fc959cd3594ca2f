/*
 * Opens and closes one UI control for a world object, building the control lazily through the
 * supplied factory. Open does nothing while a control exists, and Close does nothing when none
 * does. CloseAndClear also removes the instance from the world and raises OnClear.
 */
using STMG.UI.Control;
using Sweet_Transit.World.User;
using System;

namespace Sweet_Transit.World
{
    public class UIInstance
    {
        private readonly Func<UIInstance, IControl> creation_action;
        public readonly WorldUser parent;

        private IControl control;

        public IControl Main_control {
            get => control;
        }

        public UIInstance(Func<UIInstance, IControl> creation_action, WorldUser parent) 
        {
            this.creation_action = creation_action;
            this.parent = parent;
        }
        public void Reopen() 
        {
            Close(false);
            Open();
        }
        public void Open() 
        {
            if (control != null)
                return;
            
            control = creation_action(this);

            Main.ui_gui.Transfer(control);
        }
        public void Close(bool with_animation) 
        {
            if (control == null)
                return;
            if (with_animation)
                control.CloseWithAnimation(true);
            else
                control.Close(false);

            // Cleared after either close path, so the next Open builds a new control instead of
            // reusing the closed one.
            control = null;
        }
        public void CloseAndClear() 
        {
            Close(true);
            Main.World.UIRemove(this);
            InvokeOnClear();
        }
        public void InvokeOnClear() => OnClear?.Invoke();
        /// <summary>
        /// Reference comparison against the owning world object.
        /// </summary>
        public bool CompareParent(object obj) => obj == parent;

        public event Action OnClear;
    }
}
