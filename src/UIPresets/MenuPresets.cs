/*
 * Builds pop-up option menus as one ControlCollection of 40-pixel rows stacked top to bottom, as
 * wide as the widest label plus padding. Instances come only from the static factories, each of
 * which runs one Populate method that stores the finished root in main_control. Each row plays a
 * sound and invokes its option's action with the row control. One shared outline Image moves onto
 * whichever row the mouse enters and hides when it leaves. Closing a row hands main_control to
 * Main.ui.RemoveNestedControls.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.UI;
using STMG.UI.Control;
using STMG.UI.Utility;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.GameData;
using Sweet_Transit.World;
using Sweet_Transit.World.User;
using System;

namespace Sweet_Transit.UIPresets
{
    public class MenuPresets
    {
        /// <summary>
        /// Root control built by a Populate method and absolutely positioned; every row's close
        /// handler passes it to Main.ui.RemoveNestedControls.
        /// </summary>
        public IControl main_control;

        /// <summary>
        /// Private so menus come only from the factories, which always fill main_control.
        /// </summary>
        private MenuPresets() { }
        
        /// <summary>
        /// Generates a default options menu to choose in the middle of the screen
        /// </summary>
        public static MenuPresets EngravingMenu(GrowArray<MenuItem> options)
        {
            MenuPresets m = new MenuPresets();
            m.PopulateEngravingOptions(options);
            return m;
        }

        /// <summary>
        /// Generates a default options menu to choose by mouse interaction pressing on the ground
        /// </summary>
        public static MenuPresets ShadowMenu(GrowArray<MenuItem> options)
        {
            MenuPresets m = new MenuPresets();
            m.PopulateShadowOptions(options);
            return m;
        }

        /// <summary>
        /// Generates a default options menu to choose by pressing on the ground
        /// </summary>
        public static MenuPresets ShadowMenu(GrowArray<MenuIconItem> options)
        {
            MenuPresets m = new MenuPresets();
            m.PopulateShadowOptions(options);
            return m;
        }

        /// <summary>
        /// Populates the Engraving menu with its buttons
        /// </summary>
        private void PopulateEngravingOptions(GrowArray<MenuItem> options)
        {
            // Width floor is 50, else the widest label plus 40; labels 60 and 100 pixels wide give
            // 140.
            float width = 50;

            for (int i = 0; i < options.Count; i++)
            {
                width = Math.Max(width, GraphicsCollection.Font_default.MeasureString(options[i].name).X + 40);
            }

            ContentRectangle button_rect = new ContentRectangle(0, 0, width, 40);
            // Height is count times the 40-pixel row height; an empty list gives zero height
            // holding only the shadow and the outline.
            ControlCollection collection = new ControlCollection(new ContentRectangle(0, 0, width, options.Count * button_rect.local.height));

            // One outline shared by every row, hidden at opacity 0 until a row is entered.
            Image _selection = new Image(default(ContentRectangle), GraphicsCollection.Panel_outline) { Opacity = 0 };
            for (int i = 0; i < options.Count; i++)
            {
                // Per-iteration copy for the lambdas: a for loop shares one i, so capturing it
                // would read options.Count at press time and index past the end.
                int _i = i;
                Button _option = new Button(button_rect, GraphicsCollection.Panel_dropdown);
                Label text = LabelPresets.GetDefaultCenter(options[i].name, 16);
                text.Color = LabelPresets.Color_gold;
                _option.TransferContent(text);
                // The press sound plays before the option's action, which receives the pressed
                // button.
                _option.OnButtonPress += () => { Defaults.sound_button_press.PlayUI(); options[_i].action.Invoke(_option); };
                _option.OnMouseEnter += () =>
                {
                    Defaults.sound_button_enter.PlayUI();
                    _selection.Opacity = 1;
                    _selection.SetRectangle(_option.GetRectangle());
                };
                _option.OnMouseLeave += () => { _selection.Opacity = 0; };
                _option.OnClose += () => { Main.ui.RemoveNestedControls(main_control); };
                collection.Transfer(_option);
                // Moves the shared rectangle down one row height for the next button.
                button_rect.local.Offset(0, button_rect.local.Size.Y);
            }

            Image shadow = new Image(GraphicsCollection.Panel_shadow);
            shadow.horizontal_alignment = HorizontalAlignment.Stretched;
            shadow.vertical_alignment = VerticalAlignment.Stretched;
            shadow.Margin_local = new FloatSpace(1, 0, 1, 1);

            // Here the shadow is added after the buttons, whereas the shadow menus add it first;
            // the outline is added last in all three.
            collection.Transfer(shadow);
            collection.Transfer(_selection);
            main_control = collection; main_control.Absolute_position = true;
        }

        private void PopulateShadowOptions(GrowArray<MenuItem> options)
        {
            float width = 50;
            
            for (int i = 0; i < options.Count; i++)
            {
                // Padding is 80 rather than 40 to fit the label's 20-pixel left margin; a
                // 100-pixel label gives 180.
                width = Math.Max(width, GraphicsCollection.Font_default.MeasureString(options[i].name).X + 80);
            }

            ContentRectangle button_rect = new ContentRectangle(0, 0, width, 40);
            ControlCollection collection = new ControlCollection(new ContentRectangle(0, 0, width, options.Count * button_rect.local.height));

            Image shadow = new Image(GraphicsCollection.Panel_menu_shadow);
            shadow.horizontal_alignment = HorizontalAlignment.Stretched;
            shadow.vertical_alignment = VerticalAlignment.Stretched;
            collection.Transfer(shadow);

            Image _selection = new Image(default(ContentRectangle), GraphicsCollection.Panel_outline) { Opacity = 0 };
            for (int i = 0; i < options.Count; i++)
            {
                int _i = i;
                // Rows are plain containers reacting to OnMousePress instead of Buttons, with
                // mouse_pass turned off.
                ControlContainer _option = new ControlContainer(button_rect);
                _option.mouse_pass = false;
                Label text = LabelPresets.GetDefault(options[i].name, 16);
                text.vertical_alignment = VerticalAlignment.Middle;
                text.Margin_local = new FloatSpace(20, 0, 0, 0);
                text.Color = LabelPresets.Color_gold;

                _option.TransferContent(text);

                _option.OnMousePress += () => { Defaults.sound_menu_press.PlayUI(); options[_i].action.Invoke(_option); };
                _option.OnMouseEnter += () =>
                {
                    Defaults.sound_menu_enter.PlayUI();
                    _selection.Opacity = 1;
                    _selection.SetRectangle(_option.GetRectangle());
                };
                _option.OnMouseLeave += () => { _selection.Opacity = 0; };
                _option.OnClose += () => { Main.ui.RemoveNestedControls(main_control); };
                collection.Transfer(_option);
                button_rect.local.Offset(0, button_rect.local.Size.Y);
            }
            collection.Transfer(_selection);
            main_control = collection; main_control.Absolute_position = true;
        }
        private void PopulateShadowOptions(GrowArray<MenuIconItem> options)
        {
            float width = 50;

            for (int i = 0; i < options.Count; i++)
            {
                width = Math.Max(width, GraphicsCollection.Font_default.MeasureString(options[i].name).X + 80);
            }

            ContentRectangle button_rect = new ContentRectangle(0, 0, width, 40);
            ControlCollection collection = new ControlCollection(new ContentRectangle(0, 0, width, options.Count * button_rect.local.height));

            Image shadow = new Image(GraphicsCollection.Panel_menu_shadow);
            shadow.horizontal_alignment = HorizontalAlignment.Stretched;
            shadow.vertical_alignment = VerticalAlignment.Stretched;
            collection.Transfer(shadow);

            Image _selection = new Image(default(ContentRectangle), GraphicsCollection.Panel_outline) { Opacity = 0 };
            for (int i = 0; i < options.Count; i++)
            {
                int _i = i;
                // Two columns, a fixed 40-pixel one for the icon and the rest for the label, in
                // one row filling the height.
                Grid _option = new Grid(button_rect, 2, 1);
                _option.SetColumn(0, SizeType.Absolute, 40);
                _option.SetColumn(1, SizeType.Relative, 1);
                _option.SetRow(SizeType.Relative, 1);
                _option.mouse_pass = false;

                Image image = new Image(new ContentRectangle(0, 0, 40, 40), options[i].icon);
                image.horizontal_alignment = HorizontalAlignment.Middle;
                image.vertical_alignment = VerticalAlignment.Middle;

                _option.Transfer(image, 0, 0, 1, 1);

                // Shrinks one side of the 40x40 image to the icon's aspect: a 20x40 icon (ratio
                // 0.5) gets 20x40, an 80x40 icon (ratio 2) gets 40x20.
                float ratio = options[i].icon.Width / (float)options[i].icon.Height;
                if(ratio < 1) image.Size_local = new Vector2(image.Size_local.X * ratio, image.Size_local.Y);
                else image.Size_local = new Vector2(image.Size_local.X, image.Size_local.Y / ratio);

                Label text = LabelPresets.GetDefault(options[i].name, 16);
                text.vertical_alignment = VerticalAlignment.Middle;
                text.Margin_local = new FloatSpace(20, 0, 0, 0);
                text.Color = LabelPresets.Color_gold;
                _option.Transfer(text, 1, 0, 1, 1);

                _option.OnMousePress += () => { Defaults.sound_menu_press.PlayUI(); options[_i].action.Invoke(_option); };
                _option.OnMouseEnter += () =>
                {
                    Defaults.sound_menu_enter.PlayUI();
                    _selection.Opacity = 1;
                    _selection.SetRectangle(_option.GetRectangle());
                };
                _option.OnMouseLeave += () => { _selection.Opacity = 0; };
                _option.OnClose += () => { Main.ui.RemoveNestedControls(main_control); };
                collection.Transfer(_option);
                button_rect.local.Offset(0, button_rect.local.Size.Y);
            }
            // The outline is added after every row.
            collection.Transfer(_selection);
            main_control = collection; main_control.Absolute_position = true;
        }
    }
}
