/*
 * Builds a bottom-anchored selection window: a stack holding a two-row contents grid (info strip
 * and items panel, covered by a trim panel) and a header with a leather name plate and a locate
 * button. Create must run before main_control, items, info or button_locate are used. It builds
 * the stack first because the grid and header are transferred into it. The name plate is either a
 * fixed gold label or, when renaming is allowed, an editable text block; typed changes to it go
 * through OnValidateName and are reported by OnNameChange. The static helpers build info labels,
 * separators, the pencil marker and the locate tooltip for use by other code.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.UIPresets.Tooltips;
using System;

namespace Sweet_Transit.UIPresets
{
    public class SelectionUITemplate
    {
        /// <summary>
        /// Height of the header strip, added to the window offset in GetMainControl; GetHeader
        /// builds the header with the literal 67, so both must change together.
        /// </summary>
        private const int Header_height = 67;

        private const int Header_name_height = 53;

        private const int Header_controls_height = 53;

        /// <summary>
        /// Same value as the default of the height parameters of the constructor and Create.
        /// </summary>
        public const int Contents_height = 300;

        /// <summary>
        /// Added when computing the window offset; inside the grid the info row takes a fixed 40
        /// out of the contents height instead.
        /// </summary>
        private const int Info_height = 40;

        /// <summary>
        /// Null until Create runs.
        /// </summary>
        public Stack main_control;

        /// <summary>
        /// Fills the weighted grid row, next to the 40-unit info row.
        /// </summary>
        public Panel items;

        public Panel info;

        /// <summary>
        /// Only the tooltip is wired here; press handling has to be attached by the user of this
        /// class.
        /// </summary>
        public Button button_locate;

        /// <summary>
        /// Optional check for a proposed name; when null, ValidateName accepts every name.
        /// </summary>
        public Func<string, bool> OnValidateName;

        /// <summary>
        /// Raised only for typed edits that pass validation, with the new name.
        /// </summary>
        public event Action<string> OnNameChange;

        /// <summary>
        /// Raised during Create with the 550×53 name plate collection. The argument constructor
        /// calls Create immediately, so only handlers added to a default-constructed instance
        /// before Create see it.
        /// </summary>
        public event Action<ControlCollection> OnHeaderNameCreate;

        /// <summary>
        /// Builds nothing, so OnValidateName and the events can be set before Create builds the
        /// controls.
        /// </summary>
        public SelectionUITemplate()
        {
        }

        public SelectionUITemplate(string name, int width, bool can_change_name = false, int height = 300)
        {
            Create(name, width, can_change_name, height);
        }

        /// <summary>
        /// Order matters: the stack must exist before the grid and header are transferred into it,
        /// and the contents go in before the header.
        /// </summary>
        public void Create(string name, int width, bool can_change_name = false, int height = 300)
        {
            GetMainControl(width, height);
            GetContents(height);
            GetHeader(name, can_change_name);
        }

        /// <summary>
        /// Vertical engraving with a FloatSpace(0, 5) margin.
        /// </summary>
        public static IControl GetInfoSeparator()
        {
            IControl engravingVertical = SeparatorPresets.GetEngravingVertical();
            engravingVertical.Margin_local = new FloatSpace(0f, 5f);
            return engravingVertical;
        }

        /// <summary>
        /// Returns an icon-plus-label row 20 high. The label starts empty, gold, size 16, and is
        /// handed back through label so the caller can set its text. icon_zoom scales only the
        /// icon.
        /// </summary>
        public static Stack GetInfoLabel(ISpriteUI icon, out Label label, float icon_zoom = 1f)
        {
            Stack stack = new Stack(new ContentRectangle(0f, 0f, 0f, 20f, 1f))
            {
                mouse_pass = false
            };
            stack.Margin_local = new FloatSpace(25f, 5f, 25f, 5f);
            stack.Content_direction = Stack.Direction.Left;
            stack.vertical_alignment = VerticalAlignment.Stretch;
            stack.horizontal_alignment = HorizontalAlignment.Center;
            Image image = new Image(icon);
            image.vertical_alignment = VerticalAlignment.Center;
            image.Zoom_local = icon_zoom;
            stack.Transfer(image);
            label = LabelPresets.GetDefault("", 16f);
            label.vertical_alignment = VerticalAlignment.Center;
            label.Color = LabelPresets.Color_gold;
            stack.Transfer(label);
            return stack;
        }

        /// <summary>
        /// The stack starts with y equal to the full window size, 67 + 300 + 40 + 20 = 427 for the
        /// default height. The open animation then moves it to y 0 over 0.15 s with ease-out.
        /// </summary>
        private void GetMainControl(int width, int height)
        {
            main_control = new Stack(new ContentRectangle(0f, Header_height + height + Info_height + 20, width, 0f, 1f));
            // Compact UI pins the window to the right instead of the center.
            if (Main.settings.compact_ui)
            {
                main_control.horizontal_alignment = HorizontalAlignment.Right;
            }
            else
            {
                main_control.horizontal_alignment = HorizontalAlignment.Center;
            }

            main_control.vertical_alignment = VerticalAlignment.Bottom;
            main_control.Content_direction = Stack.Direction.Up;
            // Any press on the window raises it above the other GUI controls.
            main_control.OnMouseActionPress += delegate
            {
                Main.ui_gui.MoveToTop(main_control);
            };
            main_control.SetTag(0);
            ContentRectangle rectangle = main_control.GetRectangle();
            rectangle.local.y = 0f;
            main_control.SetAnimation(AnimationPresets.Bounds(rectangle, 0.15f, Keyframe.EaseOut));
            // Closing fades opacity to 0 over 0.15 s.
            main_control.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.15f, Keyframe.EaseIn));
        }

        /// <summary>
        /// Row 0 is fixed at 40 for info and row 1 takes the rest for items, so a height of 300
        /// leaves items 260.
        /// </summary>
        private void GetContents(int height)
        {
            Grid grid = new Grid(new ContentRectangle(0f, 0f, 0f, height), 1, 2);
            grid.horizontal_alignment = HorizontalAlignment.Stretch;
            main_control.Transfer(grid);
            grid.SetRow(0, SizeType.Fixed, 40f);
            grid.SetRow(1, SizeType.Weighted, 1f);
            items = new Panel(ContentRectangle.Zero, GraphicsCollection.Panel_metal_background);
            items.horizontal_alignment = HorizontalAlignment.Stretch;
            items.vertical_alignment = VerticalAlignment.Stretch;
            items.use_multi_texture = true;
            grid.Transfer(items, 0, 1, 1, 1);
            info = new Panel(ContentRectangle.Zero, GraphicsCollection.Panel_dark_grey);
            info.horizontal_alignment = HorizontalAlignment.Stretch;
            info.vertical_alignment = VerticalAlignment.Stretch;
            info.Margin_local = new FloatSpace(2f, 0f);
            info.use_multi_texture = true;
            grid.Transfer(info, 0, 0, 1, 1);
            // The trim spans both rows and has Mouse_visible off, keeping it out of mouse handling
            // over items and info.
            Panel panel = new Panel(ContentRectangle.Zero, GraphicsCollection.Panel_trim);
            panel.horizontal_alignment = HorizontalAlignment.Stretch;
            panel.vertical_alignment = VerticalAlignment.Stretch;
            panel.Mouse_visible = false;
            grid.Transfer(panel, 0, 0, 1, 2);
        }

        /// <summary>
        /// The header collection is 67 tall. It holds the 53-tall control panel, then the 550-wide
        /// centered name plate, transferred in that order.
        /// </summary>
        private void GetHeader(string name, bool can_change_name)
        {
            ControlCollection header = new ControlCollection(new ContentRectangle(0f, 0f, 0f, 67f));
            header.horizontal_alignment = HorizontalAlignment.Stretch;
            main_control.Transfer(header);
            header.Transfer(GetHeaderControl());
            header.Transfer(GetHeaderName(name, can_change_name));
        }

        private IControl GetHeaderName(string name, bool can_change_name)
        {
            ControlCollection result = new ControlCollection(new ContentRectangle(0f, 0f, 550f, 53f))
            {
                horizontal_alignment = HorizontalAlignment.Center
            };
            Panel plate = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_leather_header);
            plate.Use_scissors = true;
            plate.use_multi_texture = true;
            plate.SetTag(1);
            result.Transfer(plate);
            Panel panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_leather_header_trim);
            result.Transfer(panel);
            panel.Mouse_visible = false;
            if (can_change_name)
            {
                ControlCollection stretched = new ControlCollection(ContentRectangle.Stretched);
                plate.TransferContent(stretched);
                TextBlock _header_name_text_label = TextBlockPresets.Get(name, 22f, bold: true);
                // Names longer than 50 characters cannot be entered.
                _header_name_text_label.character_limit = 50;
                stretched.Transfer(_header_name_text_label);
                // On each text change the color shows validity (gold valid, red invalid). Zoom
                // shrinks the text to fit 500 wide, capped at 1.2222222: a 250-wide text gets the
                // cap, a 1000-wide text gets 0.5.
                _header_name_text_label.OnTextChange += delegate
                {
                    _header_name_text_label.Color = (ValidateName(_header_name_text_label.Text) ? LabelPresets.Color_gold : LabelPresets.Color_red);
                    _header_name_text_label.Zoom_local = MathHelper.Min(1.2222222f, 500f / _header_name_text_label.Size_local.X);
                };
                // For typed edits, an invalid name is replaced by the last accepted one. A valid
                // one is stored in the captured name parameter, becoming the new fallback, and is
                // then reported.
                _header_name_text_label.OnTypedTextChange += delegate
                {
                    if (!ValidateName(_header_name_text_label.Text))
                    {
                        _header_name_text_label.Text = name;
                    }
                    else
                    {
                        name = _header_name_text_label.Text;
                        this.OnNameChange?.Invoke(name);
                    }
                };
                // Initial fit, since OnTextChange has not fired yet.
                _header_name_text_label.Zoom_local = MathHelper.Min(1.2222222f, 500f / _header_name_text_label.Size_local.X);
                // The pencil may sit at most 160 right of center before it is hidden.
                stretched.Transfer(GetPenControl(_header_name_text_label, 160));
            }
            else
            {
                Label label = LabelPresets.GetDefaultBoldCenter(name, 22f);
                label.Color = LabelPresets.Color_gold;
                plate.TransferContent(label);
                label.Zoom_local = MathHelper.Min(1.2222222f, 500f / label.Size_local.X);
            }

            // Fires for both branches, after the plate has its content.
            this.OnHeaderNameCreate?.Invoke(result);
            return result;
        }

        /// <summary>
        /// Wraps the pencil icon in a centered container sized to the icon and hidden from the
        /// mouse. The text's hover and size events then drive the pencil.
        /// </summary>
        public static IControl GetPenControl(TextBlock text, int max_width)
        {
            Image pen = new Image(GraphicsCollection.Icon_pencil);
            pen.horizontal_alignment = HorizontalAlignment.Center;
            pen.vertical_alignment = VerticalAlignment.Center;
            ControlContainer pen_control = new ControlContainer(pen.GetRectangle());
            pen_control.Mouse_visible = false;
            pen_control.horizontal_alignment = HorizontalAlignment.Center;
            pen_control.vertical_alignment = VerticalAlignment.Center;
            pen_control.TransferContent(pen);
            PrepareTextPen(text, pen_control, pen, max_width);
            return pen_control;
        }

        /// <summary>
        /// Hovering the text zooms the pencil to 1.2, and leaving returns it to 1, over 0.2 s each.
        /// Its position is set now and again on every size change of the text.
        /// </summary>
        private static void PrepareTextPen(TextBlock text, ControlContainer pen_control, Image pen, int max_width)
        {
            text.OnMouseLeave += delegate
            {
                pen.SetAnimation(AnimationPresets.Zoom(1f, 0.2f));
            };
            text.OnMouseEnter += delegate
            {
                pen.SetAnimation(AnimationPresets.Zoom(1.2f, 0.2f));
            };
            MovePenRightOfText(text, pen_control, max_width);
            text.OnSizeChange += delegate
            {
                MovePenRightOfText(text, pen_control, max_width);
            };
        }

        /// <summary>
        /// The container is centered, so x is an offset from the middle: half the text width plus
        /// the pencil width puts it past the text end. With max 160 and a 24-wide pencil, a
        /// 200-wide text gives 124 (shown), while a 300-wide text gives 174, which is clamped to
        /// 160 and made fully transparent.
        /// </summary>
        private static void MovePenRightOfText(TextBlock text, ControlContainer pen_control, int max_width)
        {
            float pen_x = text.GetSizeText.X / 2f + pen_control.Size_local.X;
            pen_control.Location_local = new Vector2(MathHelper.Min(pen_x, max_width), 0f);
            pen_control.Opacity = ((!(pen_x > max_width)) ? 1 : 0);
        }

        /// <summary>
        /// Bottom 53 of the header, with the locate button at the right; the tooltip is attached
        /// when the mouse rests on the button.
        /// </summary>
        private IControl GetHeaderControl()
        {
            Panel panel = new Panel(new ContentRectangle(0f, 0f, 0f, 53f), GraphicsCollection.Panel_leather_header)
            {
                horizontal_alignment = HorizontalAlignment.Stretch,
                vertical_alignment = VerticalAlignment.Bottom,
                use_multi_texture = true
            };
            button_locate = ButtonPresets.EngravingIcon(new ContentRectangle(0f, 0f, 42f, 32f), GraphicsCollection.Icon_locate);
            button_locate.horizontal_alignment = HorizontalAlignment.Right;
            button_locate.vertical_alignment = VerticalAlignment.Bottom;
            button_locate.Margin_local = new FloatSpace(40f, 15f, 5f, 6f);
            panel.TransferContent(button_locate);
            button_locate.OnMouseStillTime += delegate
            {
                GetLocateTooltip(button_locate);
            };
            return panel;
        }

        /// <summary>
        /// Shows the localized general string for the key locate to the right of parent.
        /// </summary>
        public static void GetLocateTooltip(IControl parent)
        {
            TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetGeneral("locate"));
        }

        /// <summary>
        /// Without a validator every name passes.
        /// </summary>
        private bool ValidateName(string name)
        {
            if (OnValidateName == null)
            {
                return true;
            }

            return OnValidateName(name);
        }
    }
}
