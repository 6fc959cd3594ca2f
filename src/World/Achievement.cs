/*
 * Tracks one achievement: a code, a condition delegate checked by Update, and an unlocked flag.
 * When the condition passes, Unlock marks it, runs the on_unlock hook, shows a HUD toast if
 * graphics exist, and drops the condition, hook and data. Display text comes from localization
 * keys, with placeholders filled from SetCount or SetProduction.
 */
using STVisual;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets;
using HudNotifications = Sweet_Transit.UIPresets.HudNotifications;

namespace Sweet_Transit.World {
    public class Achievement {
        public string Icon { get; private set; }
        public byte Disablement { get; private set; } = 0;

        /// <summary>
        /// Context for the condition, which receives the achievement itself. SetProduction sets it
        /// to the goods, and unlocking clears it.
        /// </summary>
        internal object data = null;

        string code = null;
        string name = null;
        public bool unlocked = false;
        Func<Achievement, bool> condition = null;
        public Action on_unlock = null;
        TextReplace[] replaces = null;

        public string Code { get { return code; } }
        public string Name { get { return GetText(name); } }
        public string Info { get { return GetText(name + "_info"); } }
        
        public Achievement(string code, Func<Achievement, bool> condition, byte disablement = 0) {
            this.code = code;
            name = code;
            Disablement = disablement;
            this.condition = condition;
            // Looks for a .png icon first and falls back to .rsu when that lookup returns null.
            Icon = Loading.GetValidFile($"Base\\Graphics\\UI\\Ach\\icon_{code}.png") ?? Loading.GetValidFile($"Base\\Graphics\\UI\\Ach\\icon_{code}.rsu");
        }
        #region Functions

        /// <summary>
        /// Returns false if tutorial or cheated
        /// </summary>
        public bool Update() {
            // Blocked in cheated worlds, in the tutorial for every code except ach_tutorial, once
            // unlocked, and after Invalidate has removed the condition.
            if (Main.World.cheated || Main.World.tutorial && code != "ach_tutorial" || unlocked || condition is null || !condition.Invoke(this))
                return false;
            Unlock();
            return true;
        }
        public void Unlock()
        {
            // The guard keeps the hook and toast from running twice; the flag is set before the
            // hook runs.
            if (unlocked)
                return;
            unlocked = true;
            on_unlock?.Invoke();
            GeneratePrompt();
            Invalidate();
        }
        public void Invalidate() {
            data = null;
            condition = null;
            on_unlock = null;
        }
        void GeneratePrompt() {
            // A run without graphics (the headless start) has no HUD to show the toast on.
            if (Main.graphics != null)
                HudNotifications.AchievementUI.Show(this);
        }
        #endregion
        #region Set
        /// <summary>
        /// Switches the localization key used by Name and Info (Info appends _info) and fills {id}
        /// and {count}; an id of 3 replaces {id} with "3".
        /// </summary>
        public Achievement SetCount(string name, int id, int amount) {
            this.name = name;
            replaces = new TextReplace[]{
                new TextReplace("{id}", id.ToString()),
                new TextReplace("{count}", amount.CleanNumber())
            };
            return this;
        }
        public Achievement SetProduction(string name, int id, int amount, GoodsEntity goods) {
            // Without goods the achievement keeps its key, data and placeholders unchanged.
            if (goods is null)
                return this;
            data = goods;
            this.name = name;
            replaces = new TextReplace[]{
                new TextReplace("{id}", id.ToString()),
                new TextReplace("{count}", amount.CleanNumber()),
                new TextReplace("{goods}", goods.Translated_name)
            };
            return this;
        }
        #endregion
        #region Helper
        string GetText(string text) {
            text = Main.data.Localization.GetAchievement(text);
            if(replaces is null) 
                return text;
            for(int i = 0; i < replaces.Length; i++)
                text = text.Replace(replaces[i].Text, replaces[i].Replace);
            return text;
        }
        struct TextReplace {
            public readonly string Text, Replace;
            public TextReplace(string text, string replace) {
                Text = text;
                Replace = replace;
            }
        }
        #endregion
    }
}
