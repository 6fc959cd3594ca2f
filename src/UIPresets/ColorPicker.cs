/*
 * Shows a popup HSV colour picker made of a hue/saturation wheel, three vertical H/S/V sliders and
 * a grid of saved swatches, and offers static helpers that open it, or a copy/paste dropdown, from
 * a clicked control. The wheel, the sliders and the swatches all write the shared hue, sat and val
 * fields. Each then turns those fields into an RGB colour, moves the wheel marker and raises
 * OnColorChange. The swatch list is static: every constructor reloads it from the app data file,
 * and it is written back when the popup closes.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG;
using STMG.UI;
using STMG.UI.Control;
using STMG.UI.Utility;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.Tooltips;
using UI = STMG.UI;

namespace Sweet_Transit.UIPresets
{
    public class ColorPicker
    {
        /// <summary>
        /// Width and Height size the main grid. Pallete_width is the fixed width of the last
        /// column, and it equals five cells of Pallete_item (5 × 41.8 = 209), so each swatch row
        /// holds exactly five. Wheel_size is the unzoomed radius in pixels at which saturation
        /// reaches 1.
        /// </summary>
        private const int Width = 609;
        private const int Height = 209;
        private const int Pallete_width = 209;
        private const float Wheel_size = 96.5f;
        private const float Pallete_item = 41.8f;

        public IControl Main_control => main_grid;
        private Grid main_grid;
        private Panel color_wheel;
        private ControlContainer color_picker;
        private Panel color_picker_trim;
        private Image color_picker_fill;
        public event Action<Color> OnColorChange;
        /// <summary>
        /// When true, GetColors keeps value at 0.2 or higher and caps saturation for hues outside
        /// 25..200 degrees; OpenColorPicker sets it only after the initial SetColor.
        /// </summary>
        public bool good_colors;
        private float val = 1;

        /// <summary>
        /// Hue is in degrees and sat and val run from 0 to 1; the slider getters read these fields
        /// directly.
        /// </summary>
        private float hue, sat;
        /// <summary>
        /// Values the user last set with a slider, or -1 before that and when the wheel or a palette
        /// swatch was used. SetColor restores them after converting RGB back to HSV, so rounding
        /// cannot shift a slider the user is holding.
        /// </summary>
        private float lhue = -1, lsat = -1, lval = -1;

        /// <summary>
        /// Shared by every picker instance and replaced by each constructor through LoadPalette.
        /// </summary>
        public static GrowArray<Color> palette;

        /// <summary>
        /// Order matters: the palette must be loaded before its swatches are built, and main_grid
        /// must exist before any column content is transferred into it.
        /// </summary>
        public ColorPicker()
        {
            LoadPalette();

            GetMainGrid();
            GetColorPallete();
            GetHSBControls();
            GetColorWheel();
        }

        /// <summary>
        /// Converts RGB to HSV, shows the colour on the marker, notifies listeners and moves the
        /// marker. For example, (255,128,0) gives r=1, g≈0.502, b=0 and delta=1, so hue ≈ 30.1,
        /// sat=1 and val=1. The marker lands at (cos 30°, −sin 30°) × 96.5 ≈ (83.6, −48.3), and y
        /// is negated because screen y grows downward. The listener gets the colour as passed,
        /// without the good_colors limits.
        /// </summary>
        public void SetColor(Color color)
        {
            float r = color.R / 255f, g = color.G / 255f, b = color.B / 255f;
            float max = Math.Max(r, Math.Max(g, b));
            float min = Math.Min(r, Math.Min(g, b));
            float delta = max - min;

            // A grey has delta 0, so hue is set to 0 here and sat becomes 0 below, unless max is
            // also 0.
            if (max == min)
            {
                hue = 0;
            }
            else if (max == r)
            {
                // Adding 360 before the modulo keeps a negative result in range, for example when
                // blue exceeds green with red at maximum.
                hue = (60 * ((g - b) / delta) + 360) % 360;
            }
            else if (max == g)
            {
                hue = (60 * ((b - r) / delta) + 120) % 360;
            }
            else 
            {
                hue = (60 * ((r - g) / delta) + 240) % 360;
            }

            // For pure black max is 0, and sat keeps its previous value.
            if (max > 0)
            {
                sat = delta / max;
            }
            val = max;

            color_picker_fill.Color = color;
            OnColorChange?.Invoke(color);

            float radians = MathHelper.ToRadians(hue);
            var i = new Vector2((float)Math.Cos(radians), -(float)Math.Sin(radians));
            i *= Wheel_size * sat;
            color_picker.Location_local = i;

            // The marker has already been placed from the true RGB; only the stored values go back
            // to what the sliders last set.
            if (lhue >= 0)
            {
                hue = lhue;
            }
            if (lsat >= 0)
            {
                sat = lsat;
            }
            if (lval >= 0)
            {
                val = lval;
            }
        }

        /// <summary>
        /// Writes the limited values back to the fields, so the good_colors limits become the
        /// picker's state and the sliders show them.
        /// </summary>
        public Color GetColor()
        {
            GetColors(out float h, out float s, out float v);
            hue = h;
            sat = s;
            val = v;
            return GetColor(h, s, v);
        }

        /// <summary>
        /// Standard six-sector HSV to RGB conversion with rounding to bytes. For hue 30, sat 1 and
        /// val 1: hue/60 = 0.5, hi=0 and f=0.5, so v=255, p=0 and t=128, giving (255,128,0). Hue
        /// 360 wraps back to sector 0.
        /// </summary>
        public static Color GetColor(float hue, float sat, float val)
        {
            hue /= 60f;
            int hi = (int)hue % 6;
            float f = hue - (int)hue;

            val *= 255f;
            int v = (int)(val + .5f);
            int p = (int)(val * (1 - sat) + .5f);
            int q = (int)(val * (1 - f * sat) + .5f);
            int t = (int)(val * (1 - (1 - f) * sat) + .5f);


            if (hi == 0)
                return new Color(v, t, p);
            if (hi == 1)
                return new Color(q, v, p);
            if (hi == 2)
                return new Color(p, v, t);
            if (hi == 3)
                return new Color(p, q, v);
            if (hi == 4)
                return new Color(t, p, v);
            return new Color(v, p, q);
        }

        /// <summary>
        /// Renders the same angle-to-hue and radius-to-saturation mapping as the interactive wheel
        /// into a square image at full value. Pixels below the centre get 360 minus the angle,
        /// matching the upward hue direction used by SetColor.
        /// </summary>
        public static void ExportColorWheel(string path, int size)
        {
            var image = new STVisual.Image.Texture(size, size);

            float half = size / 2f;

            for (int x = 0; x < size; x++)
            {
                for (int y = 0; y < size; y++)
                {
                    Vector2 vec = new Vector2(x - half, y - half);

                    float range = vec.Length() / half;

                    vec.Normalize();
                    float hue = MathHelper.ToDegrees((float)Math.Acos(Vector2.Dot(vec, Vector2.UnitX) / 1f));

                    if (vec.Y > 0)
                    {
                        hue = 360 - hue;
                    }

                    var color = GetColor(hue, range, 1);

                    image.Colors[x + y * size] = new SixLabors.ImageSharp.PixelFormats.Rgba32(color.R, color.G, color.B);
                }
            }

            image.Save(path);
        }

        #region variable outputs

        /// <summary>
        /// Attaches the localized "color" tooltip to the right of the given control.
        /// </summary>
        public static void GetColorTooltip(IControl parent)
        {
            TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetTrainUI("color"));
        }

        /// <summary>
        /// A left click opens the full picker, and any other button opens the copy/paste dropdown
        /// with the caller's extra options.
        /// </summary>
        public static void PressColor(IControl parent, Color color, Action<Color> on_color_change, IdItem[] options = null, Action<IdItem> option_action = null)
        {
            if (parent.Ui.Mouse.Button == MouseButton.Left)
            {
                OpenColorPicker(parent, color, on_color_change);
                return;
            }

            OpenColorSettings(parent, color, on_color_change, options, option_action);
        }

        /// <summary>
        /// Only exactly six characters are parsed, so text such as "#FF8000" (seven characters)
        /// yields white.
        /// </summary>
        public static Color GetColor(ReadOnlySpan<char> text)
        {
            if (text.Length != 6)
            {
                return Color.White;
            }

            return ColorUtility.GetColorFromHex(text);
        }

        /// <summary>
        /// Ids -2 and -1 are reserved for copy and paste, and the caller's options follow them from
        /// index 2.
        /// </summary>
        private static void OpenColorSettings(IControl parent, Color color, Action<Color> on_color_change, IdItem[] options = null, Action<IdItem> option_action = null)
        {
            var items = new IdItem[2 + (options == null ? 0 : options.Length)];

            items[0] = new IdItem(-2, Main.data.Localization.GetGeneral("copy"));
            items[1] = new IdItem(-1, Main.data.Localization.GetGeneral("paste"));

            if (options != null)
            {
                options.CopyTo(items, 2);
            }

            // The dropdown is as wide as the clicked control and opens below it.
            var dropdown = new SmartTools.Dropdown(parent.Size_local);
            dropdown.SetItems(-1, items);
            dropdown.PlaceBellow(parent);
            dropdown.On_select += (item) => UpdateColor(item, color, on_color_change, option_action);
        }

        /// <summary>
        /// Any id of 0 or more goes to the caller's action. Copy writes the colour captured when
        /// the dropdown opened. Paste sends the clipboard text through GetColor(text), so text that
        /// is not six characters arrives as white.
        /// </summary>
        private static void UpdateColor(IdItem item, Color color, Action<Color> on_color_change, Action<IdItem> action)
        {
            if (item.id >= 0 && action != null)
            {
                action.Invoke(item);
                return;
            }

            try
            {
                switch (item.id)
                {
                    case -2: // copy
                        System.Windows.Forms.Clipboard.SetText(ColorUtility.GetHex(color));
                        break;

                    case -1: // paste
                        var text = System.Windows.Forms.Clipboard.GetText(System.Windows.Forms.TextDataFormat.Text);
                        on_color_change.Invoke(GetColor(text));
                        break;
                }
            }
            catch
            {
                // capture exceptions that occur due to clipboard access timeouts
            }
        }

        /// <summary>
        /// Creates a picker, attaches it to the UI as nested under the clicked control, and
        /// positions it absolutely to the right of that control, centred vertically on it.
        /// </summary>
        private static void OpenColorPicker(IControl parent, Color color, Action<Color> on_color_change)
        {
            var rectangle = parent.GetRectangleGlobal();

            var picker = new ColorPicker();
            Main.ui_tooltip.Transfer(picker.Main_control);
            Main.ui.AddNestedControl(picker.Main_control, parent);

            // The size must be updated before Size.Y is read for the centring.
            picker.Main_control.TryUpdateSize();
            picker.Main_control.Absolute_position = true;

            var tmp = new Vector2(
                rectangle.global.x + rectangle.global.width,
                rectangle.global.y + rectangle.global.height / 2 - picker.Main_control.Size.Y / 2);
            picker.Main_control.Location_local = tmp;

            // SetColor runs before good_colors is enabled and before the caller subscribes, so the
            // starting colour is neither limited nor reported back.
            picker.SetColor(color);

            picker.good_colors = true;
            picker.OnColorChange += on_color_change;

            UI.Utility.ControlPlacement.ClampToScreen(picker.Main_control, Main.window.GWidth, Main.window.GHeight);
        }
        #endregion

        #region init
        /// <summary>
        /// Five columns in one row: the wheel in column 0, the H, S and V sliders in columns 1 to
        /// 3, and the palette in the fixed-width last column. Closing fades the grid out and saves
        /// the palette.
        /// </summary>
        private void GetMainGrid()
        {
            main_grid = new Grid(new ContentRectangle(0, 0, Width, Height, 1f), 5, 1);
            main_grid.Opacity = 0;
            main_grid.SetAnimation(AnimationPresets.Opacity(1f, .15f));
            main_grid.SetCloseAnimation(AnimationPresets.Opacity(0f, .15f));

            main_grid.SetColumn(UI.Control.SizeType.Local, 1f);
            main_grid.SetColumn(0, UI.Control.SizeType.Global, 1);

            main_grid.SetRow(UI.Control.SizeType.Local, 1f);

            main_grid.SetColumn(main_grid.Columns_count - 1, UI.Control.SizeType.Pixel, Pallete_width);

            main_grid.OnClose += SavePalette;
        }

        /// <summary>
        /// Wraps hue by one turn into 0..360 and returns the fields unchanged, unless good_colors
        /// applies the value floor and saturation cap.
        /// </summary>
        private void GetColors(out float hue, out float sat, out float val)
        {
            if (this.hue < 0)
            {
                this.hue += 360;
            }
            else if (this.hue > 360)
            {
                this.hue -= 360;
            }

            hue = this.hue;
            sat = this.sat;
            val = this.val;

            if (!good_colors)
            {
                return;
            }

            if (val < .2f)
            {
                val = .2f;
            }

            // Hues from 25 to 200 keep their full saturation.
            if (hue is >= 25 and <= 200)
            {
                return;
            }

            // y grows with value and with distance from the 25..200 band, and saturation is capped
            // at 1 − y/4. For example, hue 10 with val 1 gives y=1, z=0.4 and y=0.6, so the cap is
            // 0.85. Hue 0 or hue 225 and above with val 1 gives a cap of 0.75, and hue 200 gives
            // no cap.
            float y = val * .5f + .5f;
            float z;
            if (hue < 25)
            {
                z = hue / 25f;
                y *= Math.Min(1 - z, 1);
            }
            else
            {
                z = (hue - 200) / 25f;
                y *= Math.Min(z, 1);
            }

            sat = Math.Min(sat, 1 - y * .25f);
        }

        /// <summary>
        /// The wheel sits centred in a background panel in column 0, shifted 10 px right. Hover and
        /// press animate the marker's zoom, and holding the mouse drives the selection.
        /// </summary>
        private void GetColorWheel()
        {
            var background = new Panel(GraphicsCollection.Panel_color_wheel);
            background.vertical_alignment = UI.Control.VerticalAlignment.Center;
            background.use_multi_texture = true;

            color_wheel = new Panel(GraphicsCollection.Color_wheel);
            color_wheel.horizontal_alignment = UI.Control.HorizontalAlignment.Center;
            color_wheel.vertical_alignment = UI.Control.VerticalAlignment.Center;
            color_wheel.Location_local = new Vector2(10f, 0f);
            background.TransferContent(color_wheel);

            GetColorWheelPicker();
            color_wheel.OnMouseEnter += () => color_picker_trim.SetAnimation(AnimationPresets.Zoom(1.3f, .1f));
            color_wheel.OnMouseLeave += () => color_picker_trim.SetAnimation(AnimationPresets.Zoom(1f, .1f));
            color_wheel.OnMouseRelease += () => color_picker_trim.SetAnimation(AnimationPresets.Zoom(1.3f, .1f));
            color_wheel.OnMousePress += () => color_picker_trim.SetAnimation(AnimationPresets.Zoom(1.15f, .1f));
            color_wheel.OnMouseHold += OnWheelMouseHold;

            main_grid.Transfer(background, 0, 0, 1, 1);
        }

        /// <summary>
        /// The zero-size container is centred on the wheel, so its Location_local is the marker's
        /// offset from the wheel centre. It is kept out of mouse interaction, and the trim frame
        /// holds the fill that shows the current colour.
        /// </summary>
        private void GetColorWheelPicker()
        {
            color_picker = new ControlContainer(ContentRectangle.Zero);
            color_picker.horizontal_alignment = UI.Control.HorizontalAlignment.Center;
            color_picker.vertical_alignment = UI.Control.VerticalAlignment.Center;
            color_picker.Mouse_visible = false;
            color_wheel.TransferContent(color_picker);

            color_picker_trim = new Panel(GraphicsCollection.Picker_trim);
            color_picker_trim.horizontal_alignment = UI.Control.HorizontalAlignment.Center;
            color_picker_trim.vertical_alignment = UI.Control.VerticalAlignment.Center;
            color_picker.TransferContent(color_picker_trim);

            color_picker_fill = new Image(GraphicsCollection.Picker_fill);
            color_picker_fill.horizontal_alignment = UI.Control.HorizontalAlignment.Center;
            color_picker_fill.vertical_alignment = UI.Control.VerticalAlignment.Center;
            color_picker_trim.TransferContent(color_picker_fill);
        }

        /// <summary>
        /// Maps the mouse position to hue and saturation. For example, at zoom 1 with the mouse 50
        /// px right of and 50 px above the centre: dis≈70.7 and the direction is (0.707, −0.707),
        /// so hue=45 and sat=70.7/96.5≈0.73. Value is left unchanged.
        /// </summary>
        private void OnWheelMouseHold()
        {
            // Ignores holds once the wheel is detached or closing.
            if (color_wheel.Ui == null || color_wheel.Closing)
            {
                return;
            }

            var rect = color_wheel.GetRectangleGlobal();
            Vector2 c = rect.global.Center;
            Vector2 p = color_wheel.Ui.Mouse.Position.ToVector2();

            // The distance is clamped to the zoomed radius, so dragging outside the wheel pins the
            // marker to the rim at full saturation.
            float dis = Math.Min(Vector2.Distance(c, p), Wheel_size * color_wheel.Zoom);

            p -= c;
            p.Normalize();
            p *= dis;

            // The offset is in the wheel's scale, so it is divided by the marker's own zoom.
            color_picker.Location_local = p / color_picker.Zoom;
            
            p.Normalize();

            float hue = MathHelper.ToDegrees((float)Math.Acos(Vector2.Dot(p, Vector2.UnitX) / 1f));

            if (p.Y > 0)
            {
                hue = 360 - hue;
            }

            // Wheel input drops the remembered slider values, so later SetColor calls keep the
            // converted HSV.
            lval = -1;
            lhue = -1;
            lsat = -1;

            this.hue = hue;
            sat = dis / Wheel_size / color_wheel.Zoom;

            Color end = GetColor();
            color_picker_fill.Color = end;
            OnColorChange?.Invoke(end);
        }

        /// <summary>
        /// One paper background spans columns 1 to 3. The V slider starts at 0.2, matching the
        /// floor applied when good_colors is set.
        /// </summary>
        private void GetHSBControls()
        {
            var background = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_paper);
            background.use_multi_texture = true;
            main_grid.Transfer(background, 1, 0, 3, 1);

            main_grid.Transfer(GetSlider("H", 0, 360, () => hue, SetHue), 1, 0, 1, 1);
            main_grid.Transfer(GetSlider("S", 0, 1, () => sat, SetSaturation), 2, 0, 1, 1);
            main_grid.Transfer(GetSlider("V", .2f, 1, () => val, SetValue), 3, 0, 1, 1);
        }

        /// <summary>
        /// Each slider setter also records its value, so SetColor can restore it after the RGB
        /// round trip.
        /// </summary>
        private void SetSaturation(float value)
        {
            lsat = sat = value;
        }

        private void SetHue(float value)
        {
            lhue = hue = value;
        }

        private void SetValue(float value)
        {
            lval = val = value;
        }

        /// <summary>
        /// Puts the label at the bottom and raises the slider's bottom margin by the label height
        /// so the two do not overlap. Each slider change stores the value, then
        /// SetColor(GetColor()) limits it, recolours the marker, moves it and notifies listeners.
        /// </summary>
        private IControl GetSlider(string name, float min, float max, Func<float> get, Action<float> set)
        {
            var collection = new ControlCollection(ContentRectangle.Stretched);

            var label = LabelPresets.GetDefaultCenter(name, 16);
            label.Color = LabelPresets.Color_silver;
            label.vertical_alignment = UI.Control.VerticalAlignment.Down;
            label.Margin_local = new FloatSpace(12f);
            collection.Transfer(label);
            label.TryUpdateSize();

            var slider = SliderPresets.GetVertical(min, max, get,
                (float value) =>
                {
                    set.Invoke(value);
                    SetColor(GetColor());
                });
            slider.Margin_local = new FloatSpace(12, 16, 12, label.Size_local_total.Y * label.Zoom_local);
            collection.Transfer(slider);

            return collection;
        }

        /// <summary>
        /// Adds one swatch for each palette entry, then the add button last.
        /// </summary>
        private void GetColorPallete()
        {
            var background = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_paper);
            background.use_multi_texture = true;
            main_grid.Transfer(background, main_grid.Columns_count - 1, 0, 1, 1);

            var pallete = new ControlCollection(ContentRectangle.Stretched);
            background.TransferContent(pallete);

            for (int i = 0; i < palette.Count; i++)
            {
                GetColor(i, pallete);
            }

            GetAddNewColor(pallete);
        }

        /// <summary>
        /// Swatches fill rows of five; id 7 gives column 2, row 1, at (83.6, 41.8). A left press
        /// applies the colour and clears the slider memory. Any other mouse press removes the
        /// button and the first palette entry with the same colour; the add button's per-update
        /// positioning then lays out the rest again.
        /// </summary>
        private IControl GetColor(int id, ControlCollection parent)
        {
            var button = ButtonPresets.EngravingIconGlow(new ContentRectangle(0, 0, Pallete_item, Pallete_item, 1), GraphicsCollection.Panel_empty);
            int x = id % 5;
            int y = id / 5;
            button.Location_local = new Vector2(x * Pallete_item, y * Pallete_item);
            // Lets the middle button press the swatch as well.
            button.button |= MouseButton.Middle;
            parent.Transfer(button);

            button.Content.Color = palette[id];
            button.Content.Margin_local = new FloatSpace(2);

            button.Content.horizontal_alignment = UI.Control.HorizontalAlignment.Stretch;
            button.Content.vertical_alignment = UI.Control.VerticalAlignment.Stretch;

            button.OnButtonPress += () =>
            {
                if (Main.ui.Mouse.Button == MouseButton.Left)
                {
                    lval = -1;
                    lhue = -1;
                    lsat = -1;

                    SetColor(button.Content.Color);
                }
            };

            button.OnMousePress += () =>
            {
                if (Main.ui.Mouse.Button == MouseButton.Left)
                {
                    return;
                }

                parent.Remove(button);
                for (int i = 0; i < palette.Count; i++)
                {
                    if (palette[i] == button.Content.Color)
                    {
                        palette.RemoveAt(i);
                        break;
                    }
                }
            };

            return button;
        }

        /// <summary>
        /// The button is repositioned on every update, so removing a swatch also shifts the grid.
        /// </summary>
        private void GetAddNewColor(ControlCollection collection)
        {
            var add = ButtonPresets.EngravingIconGlow(new ContentRectangle(0, 0, Pallete_item, Pallete_item, 1), GraphicsCollection.Icon_add);

            collection.Transfer(add);
            add.OnUpdate += () => PositionAddNewColor(add, collection);
            PositionAddNewColor(add, collection);
            add.OnMousePress += () =>
            {
                AddNewColor(collection);
                PositionAddNewColor(add, collection);
            };
        }

        /// <summary>
        /// Puts the add button in the slot after the last item, and it re-lays out every other item
        /// by index in the same five-wide grid only when that slot changes.
        /// </summary>
        private void PositionAddNewColor(IControl button, ControlCollection collection)
        {
            float x = (collection.Count - 1) % 5 * Pallete_item;
            float y = (collection.Count - 1) / 5 * Pallete_item;
            if (x != button.Location_local.X || y != button.Location_local.Y)
            {
                button.Location_local = new Vector2(x, y);
                collection.MoveToTop(button);

                for (int i = 0; i < collection.Count - 1; i++)
                {
                    collection[i].Location_local = new Vector2((i % 5) * Pallete_item, (i / 5) * Pallete_item);
                }
            }

            // Hides and disables the button once the collection holds more than 25 items, which
            // lines up with the 25-swatch limit in AddNewColor.
            if (collection.Items.Length > 25)
            {
                button.Mouse_visible = false;
                button.Opacity = 0;
            }
            else
            {
                button.Mouse_visible = true;
                button.Opacity = 1;
            }
        }

        /// <summary>
        /// Adds the current colour as a swatch unless 25 already exist (five full rows) or an
        /// identical colour is present. GetColor applies the good_colors limits, so the stored
        /// colour is the limited one.
        /// </summary>
        private void AddNewColor(ControlCollection collection)
        {
            if (palette.Count >= 25)
            {
                return;
            }

            var color = GetColor();

            for (int i = 0; i < palette.Count; i++)
            {
                if (palette[i] == color)
                {
                    return;
                }
            }

            // item is not yet in the palette
            palette.Add(GetColor());

            GetColor(palette.Count - 1, collection);
        }
        #endregion

        #region saving
        /// <summary>
        /// Replaces the shared palette with the file contents: a count followed by that many
        /// colours. If the file is missing, the palette stays empty.
        /// </summary>
        private static void LoadPalette()
        {
            palette = new GrowArray<Color>(8);

            if (!System.IO.File.Exists(Data.GetAppDataPath() + "d2.dat"))
            {
                return;
            }

            var reader = new ReadingStream(Data.GetAppDataPath() + "d2.dat");
            int length = reader;
            for (int i = 0; i < length; i++)
            {
                palette.Add(reader);
            }
        }

        /// <summary>
        /// Writes the count, then the colours in list order, which is the layout LoadPalette reads,
        /// and overwrites the file.
        /// </summary>
        public static void SavePalette()
        {
            var writer = new SavingStream(16);
            writer += palette.Count;
            for (int i = 0; i < palette.Count; i++)
            {
                writer += palette[i];
            }

            System.IO.File.WriteAllBytes(Data.GetAppDataPath() + "d2.dat", writer.GetBytes());
        }
        #endregion
    }
}
