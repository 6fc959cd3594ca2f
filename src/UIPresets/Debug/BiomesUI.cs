/*
 * A draggable debug window for biome settings, holding a leather header with a title and close
 * button above a BiomeSelector's control. A static reference to the open window lets Open refuse
 * to create a second copy while one is still attached and not closing, and lets Close dismiss it
 * from anywhere. The constructor has to build the main stack first, because the header and the
 * selector are both placed into it. Dragging works by storing the grab offset when the header is
 * pressed and reapplying it on every hold update.
 */
using STMG.UI.Control;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using STVisual.Utility;
using Sweet_Transit.World;
using Sweet_Transit.UIPresets.TrainAndRoute;

namespace Sweet_Transit.UIPresets.Debug
{
    public class BiomesUI
    {

        private const int Width = 500;
        private const int Header_height = 53;

        /// <summary>
        /// Shared across instances: set when a window is built, cleared by Close, and checked by
        /// Open so that only one window is shown at a time.
        /// </summary>
        private static IControl current;

        private Stack main_stack;
        public IControl Main_control { get { return main_stack; } }

        /// <summary>
        /// The mouse position minus the window location at the moment the header was pressed, in
        /// the parent's unzoomed local units.
        /// </summary>
        private Vector2 drag_offset;




        private BiomesUI()
        {
            GetMainControl();
            GetHeader();
            GetBiomeSelector();
        }



        public static void Open()
        {
            // A window that has been detached from the UI or is already closing does not block a
            // new one.
            if (current != null && current.Ui != null && !current.Closing) return;
            BiomesUI _ui = new();
            Main.ui_tooltip.Transfer(_ui.Main_control);
        }

        public static void Close()
        {
            current?.CloseWithAnimation();
            current = null;
        }



        private void GetMainControl()
        {
            // Assigning current here, during construction, is what Open checks on later calls.
            current = main_stack = new(new ContentRectangle(0, 0, Width, 0, 1f))
            {
                horizontal_alignment = HorizontalAlignment.Middle,
                vertical_alignment = VerticalAlignment.Middle
            };
        }

        private void GetHeader()
        {
            Panel header = new(new ContentRectangle(0, 0, 0, Header_height, 1f), GraphicsCollection.Panel_leather_header)
            {
                horizontal_alignment = HorizontalAlignment.StretchedMiddle,
                use_multi_texture = true
            };

            main_stack.Transfer(header);

            ControlCollection header_content = new(ContentRectangle.Stretched);
            header.TransferContent(header_content);

            Label title = LabelPresets.GetDefaultBoldCenter(Main.data.Localization.GetOther("debug_biomes"), 20);
            title.Color = LabelPresets.Color_gold;
            header_content.Transfer(title);

            //button
            Button _button = ButtonPresets.EngravingIcon(new(0, 0, 42, 32, 1f), GraphicsCollection.Icon_close);
            _button.horizontal_alignment = HorizontalAlignment.Right;
            _button.vertical_alignment = VerticalAlignment.Bottom;
            _button.Margin_local = new FloatSpace(5, 15, 5, 6);

            header_content.Transfer(_button);

            // Close is static, so the button closes whichever window current holds.
            _button.OnButtonPress += Close;
            _button.OnMouseStillTime += () => RoutesUI.GetCloseTooltip(_button);


            header.OnMousePress += StartWindowDrag;
            header.OnMouseHold += WindowDrag;
        }

        private void StartWindowDrag()
        {
            ContentRectangle content_rectangle = Main_control.Parent.GetRectangleGlobal();
            // The mouse position is made relative to the parent and divided by the parent's zoom,
            // so the offset is in the same units as Location_local. Example: mouse at local (300,
            // 120) and window at (250, 100) give an offset of (50, 20).
            drag_offset = (Main_control.Ui.Mouse.Position.ToVector2() - content_rectangle.global.Location) / content_rectangle.global.zoom - Main_control.Location_local;
        }

        private void WindowDrag()
        {
            ContentRectangle content_rectangle = Main_control.Parent.GetRectangleGlobal();
            // The stored offset is subtracted so the window keeps the point that was grabbed under
            // the cursor; with offset (50, 20), moving the mouse to (400, 200) places the window
            // at (350, 180).
            Vector2 location = (Main_control.Ui.Mouse.Position.ToVector2() - content_rectangle.global.Location) / content_rectangle.global.zoom - drag_offset;
            Main_control.Location_local = location;
        }



        private void GetBiomeSelector()
        {
            BiomeSelector biome_selection = new();
            main_stack.Transfer(biome_selection.Main_control);
        }
    }
}
