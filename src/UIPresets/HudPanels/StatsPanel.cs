using Sweet_Transit.World;
using STMG.UI.Control;
using STVisual.Utility;
using System;
using System.Linq;

namespace Sweet_Transit.UIPresets.HudPanels {
    internal class StatsPanel : IHudPanel {
        /// <summary>
        /// Public required interface
        /// </summary>        
        public override IControl Main_control => scroll.Main_control;

        /// <summary>
        /// Private UI access
        /// </summary>
        private ScrollPresets scroll;
        private ControlCollection main_collection;

        /// <summary>
        /// Other fields
        /// </summary>
        private IStatsPanel[] stats;

        /// <summary>
        /// Gets the total height of this panel
        /// </summary>
        private static int Height => HudPanel.Height - 53 - 60;

        /// <summary>
        /// Constructor method
        /// </summary>
        public StatsPanel() {
            GetMainControl();
            GetItems();
        }

        /// <summary>
        /// Gets the main control that represents the panel
        /// </summary>
        private void GetMainControl() {
            this.scroll = ScrollPresets.GetBasicVertical(null);

            this.main_collection = new(new(0, 0, 0, Height));
            this.main_collection.horizontal_alignment = STMG.UI.Control.HorizontalAlignment.Right;
            this.main_collection.OnUpdate += this.Update;
            this.scroll.SetContent(this.main_collection);

            this.Main_control.Opacity = 0;
            this.Main_control.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
            this.Main_control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));

            this.ValidateScroll();
        }

        /// <summary>
        /// Forwards the per-frame update to each stats item.
        /// </summary>
        private void Update() {
            for(int i = 0; i < stats.Length; i++) {
                stats[i].Update();
            }
        }

        /// <summary>
        /// Validates the scroll size
        /// </summary>
        private void ValidateScroll() {
            float content = this.main_collection.Size_local.Y;
            if(Height < content) {
                // The thumb length is proportional to the visible share of the content, kept
                // between 50 and 90% of the track. Example: Height 500 and content 1000 give 250.
                this.scroll.SetVerticalScrollSize((int)Math.Clamp(Height / content * Height, 50, Height * 0.9f));
                this.scroll.SetVerticalMaxScroll((int)(content - Height));
                this.scroll.ShowScroll();
                // Content is moved up if the current offset would leave empty space below the
                // bottom of the now shorter content; it never moves below its current location.
                content = Math.Max(this.main_collection.Location_local.Y, Height - content);
                this.main_collection.SetAnimation(AnimationPresets.Location(new(0, content), 0.1f));
            } else {
                this.scroll.SetVerticalMaxScroll(0);
                this.scroll.HideScroll();
                this.main_collection.SetAnimation(AnimationPresets.Location(Microsoft.Xna.Framework.Vector2.Zero, 0.1f));
            }
        }

        /// <summary>
        /// Gets all the stats items
        /// </summary>
        private void GetItems() {
            this.stats = new IStatsPanel[] {
                new GoodsStatsPanel(this),
                new PeopleStatsPanel(this)
            };

            var pos = this.GetPositions();
            for(int i = 0; i < stats.Length; i++) {
                this.main_collection.Transfer(stats[i].Main_control);
                stats[i].Main_control.Location_local = pos[i];
            }
        }

        /// <summary>
        /// When one stat item is clicked, expand it and hide the others
        /// </summary>
        internal void Expand(IStatsPanel panel) {
            // The expanded panel is brought in front so it draws over the ones being hidden.
            this.main_collection.MoveToTop(panel.Main_control);
            for(int i = 0; i < stats.Length; i++) {
                if(stats[i] != panel) {
                    stats[i].Hide();
                }
            }
        }

        /// <summary>
        /// When a panel shrinks, show all the other panels
        /// </summary>
        internal Microsoft.Xna.Framework.Vector2 Collapse(IStatsPanel panel) {
            this.main_collection.MoveToTop(panel.Main_control);
            var pos = GetPositions();
            for (int i = 0; i < stats.Length; i++) {
                if (stats[i] != panel) {
                    stats[i].Show(pos[i]);
                }
            }
            // Gives the collapsing panel its resting position; an unknown panel falls back to slot
            // 0.
            return pos[GetID(panel)];
        }

        /// <summary>
        /// Gets the id of a panel
        /// </summary>        
        private int GetID(IStatsPanel panel) {
            for (int i = 0; i < stats.Length; i++) {
                if (stats[i] == panel) {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Gets the position of all the stat panels
        /// </summary>
        private Microsoft.Xna.Framework.Vector2[] GetPositions() {
            var result = new Microsoft.Xna.Framework.Vector2[this.stats.Length];
            // Positions are fixed for exactly two items, the top half and the bottom half; adding
            // a third stats item needs another entry here.
            result[0] = new(32, 32);
            result[1] = new(32, Height / 2 + 16);
            return result;
        }

    }
}
