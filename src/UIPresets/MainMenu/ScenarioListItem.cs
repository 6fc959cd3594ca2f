/*
 * Builds one row of the scenario list: a panel holding an eight-column grid with the row number,
 * the translated name, the high score, three star images and a play button, separated by thin
 * dividers. The constructor fills the columns in order. For a locked scenario it skips the high
 * score and stars, and the play button is disabled. Score data is read from
 * Main.data.Scenario_data by the scenario's name. The panel starts transparent and carries only a
 * close animation; ScenarioListUI sets its open animation and its position.
 */
using STMG.UI;
using STMG.UI.Control;

namespace Sweet_Transit.UIPresets.MainMenu
{
    internal class ScenarioListItem
    {
        //Main
        public const int Height = 100;
        private const int Margin_horizontal = 32;
        private const int Margin_vertical = 8;
        private readonly Entity.ScenarioEntity entity;
        private Panel main_panel;
        private Grid grid;

        public IControl Main_control
        {
            get => main_panel;
        }

        public Entity.ScenarioEntity Entity
        {
            get => entity;
        }

        //Init
        public ScenarioListItem(Entity.ScenarioEntity entity, int id, ScrollPresets scroll)
        {
            this.entity = entity;
            bool locekd = this.entity.Locked();

            GetMainControl();
            GetID(id);
            GetName();

            if (!locekd)
            {
                GetHighscore();
                GetStars();
            }

            GetPlay(locekd, scroll);
        }

        //Main
        private void GetMainControl()
        {
            // Height is 100 - 2 × 8 = 84. With the 8-pixel top and bottom margins set below, each
            // row fills exactly the 100 of Height that ScenarioListUI advances per item.
            main_panel = new(new(0, 0, 0, 100 - Margin_vertical * 2), GraphicsCollection.Panel_dark_grey);
            main_panel.horizontal_alignment = HorizontalAlignment.Stretch;
            main_panel.use_multi_texture = true;
            main_panel.mouse_pass = true;
            main_panel.Opacity = 0;
            // Shifts the tiled texture by the name's hash modulo 1024, so rows of different
            // scenarios show different patches. A negative hash gives a negative offset, so the
            // range is -1023..1023.
            main_panel.multi_texture_offset = new(entity.name.GetHashCode() % 1024);
            main_panel.Margin_local = new(Margin_horizontal, Margin_vertical);

            var animation = AnimationPresets.Opacity(0, 0.2f);
            // Closing fades the row out while moving it back to location zero, which is the top of
            // its category.
            animation.Add(AnimationPresets.Location(Microsoft.Xna.Framework.Vector2.Zero, 0.2f));
            main_panel.SetCloseAnimation(animation);

            // Column widths: 0 row number 100, 1 divider 3, 2 name (relative, takes the remaining
            // space), 3 divider 3, 4 high score 200, 5 stars 150, 6 divider 3, 7 play button 100.
            grid = new(ContentRectangle.Stretched, 8, 1, SizeType.Relative);
            main_panel.TransferContent(grid);
            grid.SetColumn(0, SizeType.Absolute, 100);
            grid.SetColumn(1, SizeType.Absolute, 3);
            grid.SetColumn(3, SizeType.Absolute, 3);
            grid.SetColumn(4, SizeType.Absolute, 200);
            grid.SetColumn(5, SizeType.Absolute, 150);
            grid.SetColumn(6, SizeType.Absolute, 3);
            grid.SetColumn(7, SizeType.Absolute, 100);

            grid.Transfer(SelectionUITemplate.GetInfoSeparator(), 1, 0, 1, 1);
            grid.Transfer(SelectionUITemplate.GetInfoSeparator(), 3, 0, 1, 1);
            grid.Transfer(SelectionUITemplate.GetInfoSeparator(), 6, 0, 1, 1);
        }

        private void GetID(int id)
        {
            var _label = LabelPresets.GetDefaultBoldCenter(id.ToString() + ".", 18);
            _label.Color = LabelPresets.Color_silver;
            grid.Transfer(_label, 0, 0, 1, 1);
        }

        private void GetName()
        {
            var _label = LabelPresets.GetDefaultBoldCenter(entity.Translated_name, 18);
            _label.horizontal_alignment = HorizontalAlignment.Left;
            // The margin is divided by the label's own zoom; with a zoom of 0.5, the local margin
            // becomes 32.
            _label.Margin_local = new(16 / _label.Zoom_local);
            _label.Color = LabelPresets.Color_silver;
            grid.Transfer(_label, 2, 0, 1, 1);
        }

        private void GetHighscore()
        {
            int _score = Main.data.Scenario_data.Get(entity.name).Score;
            // A score of zero or less leaves column 4 empty.
            if(_score <= 0) return;

            // One column and two rows: the caption on top, the gold score below.
            Grid _grid = new Grid(ContentRectangle.Stretched, 1, 2, SizeType.Relative);
            _grid.Margin_local = new(8);
            grid.Transfer(_grid, 4, 0, 1, 1);

            var _label = LabelPresets.GetDefaultCenter(Main.data.Localization.GetGeneral("highscore"), 16);
            _label.Color = LabelPresets.Color_silver;
            _grid.Transfer(_label, 0, 0, 1, 1);

            _label = LabelPresets.GetDefaultBoldCenter(StrConversions.CleanNumber(_score), 18);
            _label.Color = LabelPresets.Color_gold;
            _grid.Transfer(_label, 0, 1, 1, 1);
        }

        private void GetStars()
        {
            int _score = Main.data.Scenario_data.Get(entity.name).Score;
            // Each of the three thresholds in entity.Stars is checked on its own. For example,
            // with thresholds 1000, 2000 and 3000 and a score of 2500, the first two stars are lit
            // and the third shows its off image. Stars must hold at least three entries.
            if(_score >= entity.Stars[0])
            {
                AddStar(-30, GraphicsCollection.Challenge_star_1);
            }
            else
            {
                AddStar(-30, GraphicsCollection.Challenge_star_1_off);
            }

            if(_score >= entity.Stars[1])
            {
                AddStar(0, GraphicsCollection.Challenge_star_2);
            }
            else
            {
                AddStar(0, GraphicsCollection.Challenge_star_2_off);
            }

            if(_score >= entity.Stars[2])
            {
                AddStar(30, GraphicsCollection.Challenge_star_3);
            }
            else
            {
                AddStar(30, GraphicsCollection.Challenge_star_3_off);
            }

            // All three images share column Columns_count - 3, which is column 5. They are
            // centered there and spread by their offset minus 20, giving x positions of -50, -20
            // and 10.
            void AddStar(float offset, STMG.UI.ISpriteUI sprite)
            {
                var _image = new Image(sprite);
                _image.Location_local = new(offset - 20, 0);
                _image.horizontal_alignment = HorizontalAlignment.Center;
                _image.vertical_alignment = VerticalAlignment.Center;
                grid.Transfer(_image, grid.Columns_count - 3, 0, 1, 1);
            }
        }

        private void GetPlay(bool locekd, ScrollPresets scroll)
        {
            var _button = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_test_play);
            // Adds the right button to the buttons this control reacts to. The press handler below
            // still starts the scenario only on a left click.
            _button.button |= STMG.UI.MouseButton.right;
            grid.Transfer(_button, grid.Columns_count - 1, 0, 1, 1);

            // A locked row returns here, so it gets no press, tooltip or scroll handlers.
            if (locekd)
            {
                _button.Enabled = false;
                return;
            }

            _button.OnButtonPress += () =>
            {
                if (Main.ui.Mouse.Button == STMG.UI.MouseButton.left)
                {
                    MainMenu.StartScenario(entity);
                }
            };

            // The tooltip text is looked up once when the row is built and captured by the tooltip
            // handler.
            string _tooltip = Main.data.Localization.GetHUD("tooltip_play");
            _button.OnMouseStillTime += () =>
            {
                Tooltips.TooltipPreset.AttachSimpleRight(_button, _tooltip);
            };
            // Hold and wheel events on the button are passed to the list's scroll, so the list can
            // still be scrolled while the pointer is over the button.
            _button.OnMouseHold += scroll.ScrollVerticalWithMouseObject;
            _button.OnMouseWheel += scroll.ScrollVerticalWithWheel;
        }
    }
}
