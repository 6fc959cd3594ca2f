using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.UIPresets.TrainDepot;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Tutorial
{
    /// <summary>
    /// Controls a tutorial.
    /// </summary>
    public abstract class TutorialSystem : ITutorialSystem
    {
        public CuratedBuild Curation { get; protected set; }
        public bool Enabled { get; protected set; }

        protected ILinearTutorial current;

        /// <summary>
        /// The main update method. It checks if the current step was completed and update it.
        /// </summary>
        public abstract void Update();

        /// <summary>
        /// Prepare the tutorial for this iteration. Should be called before any initialization.
        /// </summary>
        public abstract void Prepare();

        /// <summary>
        /// Get tutorial data.
        /// </summary>
        public abstract void GetData(SavingHeader header, STMG.Utility.SavingStream stream);

        /// <summary>
        /// Read tutorial data.
        /// </summary>
        public abstract void SetData(SavingHeader header, STMG.Utility.ReadingStream stream);

        //----------------------------

        /// <summary>
        /// Disable the tutorial and close the current step. This method does not end the tutorial.
        /// </summary>
        public void Disable()
        {
            if (!Enabled)
            {
                return;
            }

            Enabled = false;
            current?.Close();
            current = null;

            // The tutorial-wide limits are lifted here. This is skipped while the in-game main
            // menu is open.
            TrainPresetUI.can_build = null;

            if (Main.World != null && !UIPresets.MainMenu.InGameMainMenu.Opened)
            {
                Main.World.build_data.limitation = null;
                // This restores all limitations and route editing, and puts back the default
                // threshold so normal play is unlocked again.
                Main.World.Limitations.Set(true);
                
                Main.World.routes.Invoke(_route => _route.can_edit = true);
                Main.World.threshold.Change(Main.data.Thresholds["threshold_default"]);
                BuildHud.OnUnlock();
                // The warehouse may be absent, so the call is guarded.
                Main.World.warehouse?.SetInfinite(false);
            }
        }

        /// <summary>
        /// Enable the tutorial and open the current step. This method assumes the data was already loaded.
        /// </summary>
        public void Enable()
        {
            if (!Enabled)
            {
                Prepare();
            }
        }
    }
}
