/*
 * Builds the in-game debug overlay: a scaled panel holding a vertical stack of rows that show
 * frame and draw metrics, camera and mouse readouts, and sliders bound to world time and camera
 * zoom. Each row is a Grid made by LabelDebug or SliderDebug, which hand back the value Label and
 * Slider through out parameters so the caller can attach per-frame OnUpdate handlers that read
 * live state from Main and the world. Sliders are bound both ways: OnValueChange writes the slider
 * value into the game, and OnUpdate copies the game value back into the slider each update.
 * Further builders wire sliders to the draw system's water settings, build a sample scroll panel,
 * and animate a control's rectangle.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;
using static Sweet_Transit.UIPresets.ControlPresets;
using static Sweet_Transit.World.DrawSystem;

namespace Sweet_Transit.UIPresets;

/// <summary>
/// Holds no state of its own; each call to Get builds a fresh control tree with new closures, so
/// the returned window must be attached somewhere for its OnUpdate handlers to run.
/// </summary>
public static class DebugWindow {
    public static IControl Get() {
        // The panel starts 2000 tall, and its size is set to 550 by 1000 only after all rows have
        // been transferred.
        Panel window = GetDefaultPanel(Point.Zero, new Point(550, 2000));
        window.use_multi_texture = true;
        // Scales the whole window and its contents to 70% of their layout size.
        window.Zoom_local = 0.7f;

        // The stack is the panel's single content; Expand makes each row as wide as the panel,
        // which the Fill column in every row grid needs in order to stretch its separator line.
        Stack stack = new Stack(ContentRectangle.Zero);
        stack.horizontal_alignment = HorizontalAlignment.Expand;
        window.TransferContent(stack);

        // Rows appear top to bottom in transfer order, split by SeparatorDebug lines into metrics,
        // time sliders, camera readouts and mouse readouts.
        stack.Transfer(LabelFPS());
        stack.Transfer(LabelUPS());
        stack.Transfer(SeparatorDebug());
        stack.Transfer(LabelWorldSprites());
        stack.Transfer(LabelWorldDrawCalls());
        stack.Transfer(LabelUISprites());
        stack.Transfer(LabelUIDrawCalls());
        stack.Transfer(SeparatorDebug());
        stack.Transfer(SliderTimeFlow());
        stack.Transfer(SliderTimeOfDay());
        stack.Transfer(SliderDayTimeFlow());

        stack.Transfer(SeparatorDebug());
        stack.Transfer(CameraPosition());
        stack.Transfer(CameraRotation());
        stack.Transfer(CameraZoom());

        stack.Transfer(SeparatorDebug());
        stack.Transfer(GetMousePosition());
        stack.Transfer(GetMouseDebugInfo());

        window.Size_local = new Vector2(550f, 1000f);
        return window;
    }

    /// <summary>
    /// Caption label in the default font; multiplying an XNA Color by 0.8 scales all four channels,
    /// so the text is both dimmed and slightly transparent.
    /// </summary>
    static Label LabelDebugStart(string text) {
        Label label = new Label(Main.data.Fonts["font_default"].font) {
            Margin_local = new FloatSpace(6, 6, 12, 6),
            Text = text,
        };
        label.Color *= 0.8f;
        return label;
    }

    /// <summary>
    /// Value label with no text until the caller's OnUpdate handler fills it in; it has the same
    /// font and dimming as the caption but a larger first margin value.
    /// </summary>
    static Label LabelDebugValue() {
        Label label = new Label(Main.data.Fonts["font_default"].font) {
            Margin_local = new FloatSpace(12, 6, 12, 6),
        };
        label.Color *= 0.8f;
        return label;
    }

    /// <summary>
    /// Builds one caption/value row in three columns: caption (sized to content), a thin separator
    /// in the Fill column that stretches across the free width, and the value label (sized to
    /// content) at the right; the value label is returned through the out parameter so callers can
    /// bind it.
    /// </summary>
    static Grid LabelDebug(string text, out Label value) {
        Grid grid = new Grid(ContentRectangle.Zero, 3, 1, SizeType.Content) {
            horizontal_alignment = HorizontalAlignment.Expand,
        };

        grid.SetRow(0, SizeType.Content, 1f);
        grid.SetColumn(0, SizeType.Content, 1f);
        grid.SetColumn(1, SizeType.Fill, 1f);
        grid.SetColumn(2, SizeType.Content, 1f);

        grid.Transfer(LabelDebugStart(text), 0, 0);
        grid.Transfer(SeparatorForValue(), 1, 0);
        value = LabelDebugValue();
        grid.Transfer(value, 2, 0);

        return grid;
    }

    /// <summary>
    /// Like LabelDebug with a fourth content-sized column holding a slider; both the value label
    /// and the slider are returned so the caller can bind them in both directions to game state.
    /// </summary>
    static Grid SliderDebug(string name, out Label value, out Slider slider) {
        Grid grid = new Grid(ContentRectangle.Zero, 4, 1, SizeType.Content) {
            horizontal_alignment = HorizontalAlignment.Expand,
        };

        grid.SetColumn(0, SizeType.Content, 1f);
        grid.SetColumn(1, SizeType.Fill, 1f);
        grid.SetColumn(2, SizeType.Content, 1f);
        grid.SetColumn(3, SizeType.Content, 1f);
        grid.SetRow(0, SizeType.Content, 1f);

        Label label = LabelDebugStart(name);
        label.vertical_alignment = VerticalAlignment.Center;

        grid.Transfer(label, 0, 0);
        grid.Transfer(SeparatorForValue(), 1, 0);
        value = LabelDebugValue();
        // Right alignment keeps the value text pinned next to the slider even when its width
        // changes between updates.
        value.horizontal_alignment = HorizontalAlignment.Right;
        value.vertical_alignment = VerticalAlignment.Center;

        grid.Transfer(value, 2, 0);

        // A 200 by 36 slider built from two panel sprites looked up by key in Main.data.Panels.
        slider = new Slider(
            new(0, 0, 200, 36),
            new(20, 20),
            Main.data.Panels["slider"].sprite,
            Main.data.Panels["test_panel_d"].sprite
        );

        slider.Margin_local = new(6);
        // Heavily faded (a quarter of each color channel, alpha included) so the slider stays in
        // the background of the row.
        slider.Color *= 0.25f;
        slider.horizontal_alignment = HorizontalAlignment.Expand;
        slider.vertical_alignment = VerticalAlignment.Center;

        grid.Transfer(slider, 3, 0);
        return grid;
    }

    /// <summary>
    /// Reuses the section separator but halves its color again (0.25 times 0.5 gives 0.125 of the
    /// base color) and swaps the wide margins for 6, so it sits as a faint line between caption and
    /// value.
    /// </summary>
    static Image SeparatorForValue() {
        Image separator = SeparatorDebug();
        separator.Color *= 0.5f;
        separator.vertical_alignment = VerticalAlignment.Center;
        separator.Margin_local = new(6);
        return separator;
    }

    /// <summary>
    /// A 2-pixel-high strip of the "empty" sprite; width 0 plus Expand lets it take the row width
    /// minus the 128/32 margins.
    /// </summary>
    static Image SeparatorDebug() {
        Image separator = new Image(
            new(0, 0, 0, 2),
            Main.data.Panels["empty"].sprite
        ) {
            horizontal_alignment = HorizontalAlignment.Expand,
            Margin_local = new(128, 32, 128, 32)
        };

        separator.Color *= 0.25f;
        return separator;
    }

    static Grid LabelFPS() {
        Grid grid = LabelDebug("FPS", out Label label);
        // The closure captures the label itself, so each update rewrites its text from the current
        // frame counter.
        label.OnUpdate += () => label.Text = Main.fps.Frames_per_second.ToString();
        return grid;
    }

    static Grid LabelUPS() {
        Grid grid = LabelDebug("UPS", out Label label);
        label.OnUpdate += () => label.Text = Main.fps.Frames_per_second.ToString();
        return grid;
    }

    static Grid LabelWorldSprites() {
        Grid grid = LabelDebug("World sprites", out Label label);
        // The sprite count is passed through StrConversions.CleanNumber, while the draw-call count
        // below uses plain ToString.
        label.OnUpdate += () => label.Text = StrConversions.CleanNumber(Main.batch_system.metric_sprites);
        return grid;
    }

    static Grid LabelWorldDrawCalls() {
        Grid grid = LabelDebug("World draw calls", out Label label);
        label.OnUpdate += () => label.Text = Main.batch_system.metric_draw_calls.ToString();
        return grid;
    }

    static Grid LabelUISprites() {
        Grid grid = LabelDebug("UI Sprites", out Label label);
        // Reads the metric through the label's own Ui reference at update time, so the value comes
        // from whichever UI the label is attached to.
        label.OnUpdate += () => label.Text = label.Ui.metric_ui_sprites.ToString();
        return grid;
    }

    static Grid LabelUIDrawCalls() {
        Grid grid = LabelDebug("UI Draw Calls", out Label label);
        label.OnUpdate += () => label.Text = label.Ui.metric_ui_draw_calls.ToString();
        return grid;
    }

    static Grid SliderTimeOfDay() {
        Grid grid = SliderDebug("Time of day", out Label value, out Slider slider);

        // Converts the 0..1 day fraction into hours and minutes by truncation; for 0.5625 the time
        // is 13.5 hours, minutes are (int)(0.5 * 60) = 30, and the text is "13:30", with minutes
        // below 10 padded, for example 5 becomes "05".
        void UpdateTime() {
            float time = Main.World.time.real_time_of_day * 24;
            int minutes = (int)((time - (int)time) * 60);
            time = (int)time;
            string minutes_text = (minutes < 10 ? "0" : "") + minutes;
            value.Text = time + ":" + minutes_text;
        }

        value.OnUpdate += UpdateTime;
        // The slider writes the day fraction straight into the world, and the OnUpdate line below
        // reads it back each update so the slider follows time that advances on its own.
        slider.OnValueChange += () => Main.World.time.real_time_of_day = slider.Value;
        slider.OnUpdate += () => slider.Value = Main.World.time.real_time_of_day;
        // Keeps the slider just under 1: at 0.999 the label reads 23.976 hours, which shows as
        // "23:58".
        slider.MaxValue = 0.999f;
        return grid;
    }

    static Grid SliderTimeFlow() {
        Grid grid = SliderDebug("Time flow", out Label value, out Slider slider);
        // Shows the speed truncated to two decimals with an "x" suffix, for example 1.5 gives
        // "1.5x" and 2.349 gives "2.34x".
        value.OnUpdate += () => value.Text = (int)(Main.World.time.update_speed * 100) / 100f + "x";
        slider.OnValueChange += () => Main.World.time.update_speed = slider.Value;
        slider.OnUpdate += () => slider.Value = Main.World.time.update_speed;
        slider.MinValue = 0;
        // The upper bound is taken from the HUD's fastest time-speed setting, so the debug slider
        // covers the same range as that HUD speed value.
        slider.MaxValue = UIPresets.HudTime.HudTimeUI.speed_faster;
        slider.precision = 0.05f;
        return grid;
    }

    static Grid SliderDayTimeFlow() {
        Grid grid = SliderDebug("Day time flow", out Label value, out Slider slider);
        // The speed is cast to int before multiplying by 100, so a speed of 2.7 is shown as
        // "200%".
        value.OnUpdate += () => value.Text = (100 * (int)Main.World.time.day_time_speed) + "%";
        slider.OnValueChange += () => Main.World.time.day_time_speed = slider.Value;
        slider.OnUpdate += () => slider.Value = Main.World.time.day_time_speed;
        slider.MinValue = 0;
        slider.MaxValue = 100;
        slider.precision = 0.5f;
        return grid;
    }

    static Grid CameraPosition() {
        Grid grid = LabelDebug("Camera position", out Label label);

        void UpdatePosition() {
            // Both coordinates are truncated toward zero to two decimals, for example 12.3456
            // becomes 12.34 and -2.567 becomes -2.56; the Z component is shown under the "y"
            // caption.
            float x = (int)(Main.World.camera.look_at_position.X * 100) / 100f;
            float z = (int)(Main.World.camera.look_at_position.Z * 100) / 100f;
            label.Text = "x: " + x + "  y: " + z;
        }

        label.OnUpdate += UpdatePosition;
        return grid;
    }

    static Grid CameraRotation() {
        Grid grid = LabelDebug("Camera rotation", out Label label);

        void UpdateRotation() {
            // Shows the camera's Rotation value through its own ToString formatting.
            label.Text = Main.World.camera.Rotation.ToString();
        }

        label.OnUpdate += UpdateRotation;
        return grid;
    }

    static Grid CameraZoom() {
        Grid grid = SliderDebug("Camera zoom", out Label value, out Slider slider);

        void UpdateZoom() {
            // Zoom is shown truncated to two decimals, for example 1.256 gives "1.25".
            value.Text = (int)(Main.World.camera.Zoom * 100) / 100f + "";
        }

        value.OnUpdate += UpdateZoom;
        // The minimum of 0.01 stops the slider from driving the zoom to zero or below.
        slider.MinValue = 0.01f;
        slider.MaxValue = 4f;
        // Value is assigned before OnValueChange is subscribed, so this initial assignment runs no
        // handler of this row and does not change the camera zoom.
        slider.Value = 1f;
        slider.precision = 0.01f;
        slider.OnValueChange += () => Main.World.camera.Zoom = slider.Value;
        // Copies the camera zoom back into the slider each update so zoom changes made elsewhere
        // are reflected here.
        slider.OnUpdate += () => slider.Value = Main.World.camera.Zoom;
        return grid;
    }

    static Grid GetMousePosition() {
        Grid grid = LabelDebug("Mouse position", out Label label);

        void Update() {
            // Same two-decimal truncation as the camera position, applied to the mouse's
            // world-space point, with Z shown as "y".
            float x = (int)(Main.mouse.mouse_world.X * 100) / 100f;
            float z = (int)(Main.mouse.mouse_world.Z * 100) / 100f;
            label.Text = "x: " + x + "  y: " + z;
        }

        label.OnUpdate += Update;
        return grid;
    }

    static Grid GetMouseDebugInfo() {
        Grid grid = LabelDebug("Debug info", out Label label);
        label.OnUpdate += () => label.Text = UpdateMouseDebugInfo();
        return grid;
    }

    /// <summary>
    /// Describes the tile under the mouse: "Not on tile" when no tile user is found, the rail
    /// variation and direction as "v:… d:…" when the tile has rails, and otherwise the tile's
    /// rail-bridge flag as text.
    /// </summary>
    static string UpdateMouseDebugInfo() {
        World.User.TileUser user = Sweet_Transit.World.WorldChunkHandler.GetUser(Main.mouse.mouse_world);
        if (user == null) return "Not on tile";

        if (user.objects.Has_rails) {
            World.User.IRailsUser rails_user = user.GetRailsUser();
            return $"v:{rails_user.Variation} d:{rails_user.Direction}";
        }

        return user.objects.Has_rail_bridge.ToString();
    }

    static IControl GetWaterSpeed() {
        Grid grid = SliderDebug("Water speed", out Label value, out Slider slider);

        // The value label prints the raw float with no rounding, unlike the world sliders above.
        value.OnUpdate += () => value.Text = water_movement_speed + "";
        slider.MinValue = 0;
        slider.MaxValue = 0.5f;
        // Steps is set alongside MinValue and MaxValue before the current value is loaded.
        slider.Steps = 999.99994f;
        slider.precision = 0.1f;
        // The slider starts at the current draw-system setting, and handlers are attached only
        // afterwards, so this first assignment does not run this row's OnValueChange handler.
        slider.Value = water_movement_speed;
        // Writes into the static water setting of the draw system, imported through the using
        // static directive, so the change applies wherever that setting is read.
        slider.OnValueChange += () => water_movement_speed = slider.Value;
        slider.OnUpdate += () => slider.Value = water_movement_speed;
        return grid;
    }

    static IControl GetWaterDistance() {
        Grid grid = SliderDebug("Water distance", out Label value, out Slider slider);

        value.OnUpdate += () => value.Text = water_movement_distance + "";
        slider.MinValue = 0;
        slider.MaxValue = 0.05f;
        slider.Steps = 999.99994f;
        slider.precision = 0.1f;
        slider.Value = water_movement_distance;
        slider.OnValueChange += () => water_movement_distance = slider.Value;
        slider.OnUpdate += () => slider.Value = water_movement_distance;
        return grid;
    }

    static IControl GetWaterSecondaryDistance() {
        Grid grid = SliderDebug("Water fbm distance", out Label value, out Slider slider);

        value.OnUpdate += () => value.Text = water_secondary_movement_distance + "";
        slider.MinValue = 0;
        slider.MaxValue = 0.05f;
        slider.Steps = 10000f;
        slider.precision = 0.1f;
        slider.Value = water_secondary_movement_distance;
        slider.OnValueChange += () => water_secondary_movement_distance = slider.Value;
        slider.OnUpdate += () => slider.Value = water_secondary_movement_distance;
        return grid;
    }

    /// <summary>
    /// Unlike the speed and distance sliders, this and the following water sliders leave precision
    /// at the slider's default and set only Steps and the range.
    /// </summary>
    static IControl GetWaterFBMScale() {
        Grid grid = SliderDebug("Water fbm scale", out Label value, out Slider slider);

        value.OnUpdate += () => value.Text = water_fmb_scale_factor + "";
        slider.MinValue = 0;
        slider.Steps = 10f;
        slider.MaxValue = 10f;
        slider.Value = water_fmb_scale_factor;
        slider.OnValueChange += () => water_fmb_scale_factor = slider.Value;
        slider.OnUpdate += () => slider.Value = water_fmb_scale_factor;
        return grid;
    }

    static IControl GetWaterHighlights() {
        Grid grid = SliderDebug("Water highlights", out Label value, out Slider slider);

        value.OnUpdate += () => value.Text = water_hightlights + "";
        slider.MinValue = 0;
        slider.Steps = 100f;
        slider.MaxValue = 1f;
        slider.Value = water_hightlights;
        slider.OnValueChange += () => water_hightlights = slider.Value;
        slider.OnUpdate += () => slider.Value = water_hightlights;
        return grid;
    }

    static IControl GetWaterDarks() {
        Grid grid = SliderDebug("Water darks", out Label value, out Slider slider);

        value.OnUpdate += () => value.Text = water_darks + "";
        slider.MinValue = 0;
        slider.Steps = 100f;
        slider.MaxValue = 1f;
        slider.Value = water_darks;
        slider.OnValueChange += () => water_darks = slider.Value;
        slider.OnUpdate += () => slider.Value = water_darks;
        return grid;
    }

    static IControl GetWaterCausticsRatio() {
        Grid grid = SliderDebug("Water caustics ratio", out Label value, out Slider slider);

        value.OnUpdate += () => value.Text = water_caustics_ratio + "";
        slider.MinValue = 0;
        slider.Steps = 10f;
        slider.MaxValue = 1f;
        slider.Value = water_caustics_ratio;
        slider.OnValueChange += () => water_caustics_ratio = slider.Value;
        slider.OnUpdate += () => slider.Value = water_caustics_ratio;
        return grid;
    }

    static IControl GetWaterCaustics() {
        Grid grid = SliderDebug("Water caustics", out Label value, out Slider slider);

        value.OnUpdate += () => value.Text = water_caustics + "";
        slider.MinValue = 0;
        slider.Steps = 100f;
        slider.MaxValue = 1f;
        slider.Value = water_caustics;
        slider.OnValueChange += () => water_caustics = slider.Value;
        slider.OnUpdate += () => slider.Value = water_caustics;
        return grid;
    }

    static IControl GetWaterNoise() {
        Grid grid = SliderDebug("Water noise", out Label value, out Slider slider);

        value.OnUpdate += () => value.Text = water_base_noise + "";
        slider.MinValue = 0;
        slider.Steps = 10f;
        slider.MaxValue = 1f;
        slider.Value = water_base_noise;
        slider.OnValueChange += () => water_base_noise = slider.Value;
        slider.OnUpdate += () => slider.Value = water_base_noise;
        return grid;
    }

    static IControl GetWaterFoamMin() {
        Grid grid = SliderDebug("Water foam min", out Label value, out Slider slider);

        value.OnUpdate += () => value.Text = water_foam_min + "";
        slider.MinValue = 0;
        slider.Steps = 100f;
        slider.MaxValue = 1f;
        slider.Value = water_foam_min;
        slider.OnValueChange += () => water_foam_min = slider.Value;
        slider.OnUpdate += () => slider.Value = water_foam_min;
        return grid;
    }

    static IControl GetWaterFoamMax() {
        Grid grid = SliderDebug("Water foam max", out Label value, out Slider slider);

        value.OnUpdate += () => value.Text = water_foam_max + "";
        slider.MinValue = 0;
        slider.Steps = 100f;
        slider.MaxValue = 1f;
        slider.Value = water_foam_max;
        slider.OnValueChange += () => water_foam_max = slider.Value;
        slider.OnUpdate += () => slider.Value = water_foam_max;
        return grid;
    }

    static IControl GetWaterReflectionDistortion() {
        Grid grid = SliderDebug("Water ref dist", out Label value, out Slider slider);

        value.OnUpdate += () => value.Text = water_reflection_distortion + "";
        slider.MinValue = 0;
        slider.Steps = 10f;
        // The reflection distortion range runs 0 to 3, wider than the 0 to 1 range of the other
        // colour-like water settings.
        slider.MaxValue = 3f;
        slider.Value = water_reflection_distortion;
        slider.OnValueChange += () => water_reflection_distortion = slider.Value;
        slider.OnUpdate += () => slider.Value = water_reflection_distortion;
        return grid;
    }

    static IControl GetWaterReflectionMin() {
        Grid grid = SliderDebug("Water ref min", out Label value, out Slider slider);

        value.OnUpdate += () => value.Text = water_reflection_min + "";
        slider.MinValue = 0;
        slider.Steps = 100f;
        slider.MaxValue = 1f;
        slider.Value = water_reflection_min;
        slider.OnValueChange += () => water_reflection_min = slider.Value;
        slider.OnUpdate += () => slider.Value = water_reflection_min;
        return grid;
    }

    static IControl GetWaterReflectionMax() {
        Grid grid = SliderDebug("Water ref max", out Label value, out Slider slider);

        value.OnUpdate += () => value.Text = water_reflection_max + "";
        slider.MinValue = 0;
        slider.Steps = 100f;
        slider.MaxValue = 1f;
        slider.Value = water_reflection_max;
        slider.OnValueChange += () => water_reflection_max = slider.Value;
        slider.OnUpdate += () => slider.Value = water_reflection_max;
        return grid;
    }

    /// <summary>
    /// Builds a 200-high vertical scroll panel over 20 numbered rows; with rows 30 tall plus a
    /// margin of 3 above and below (36 each) the content is 720 tall, and 720 minus the 200-high
    /// view matches the Max_offset of 520.
    /// </summary>
    static IControl GetScrollControl() {
        ScrollPanel panel = new(new(0, 0, 0, 200)) {
            horizontal_alignment = HorizontalAlignment.Expand,
            Max_offset = new(0, 520)
        };
        panel.TransferContent(GetScrollItems());

        // Three plain coloured buttons, red, blue and green, are passed to AddScrollControls
        // together with the value 20 to build the vertical scroll control.
        Button b0 = new(new(0, 0, 36, 36), Main.data.Panels["empty"].sprite);
        b0.Color = Color.Red;

        Button b1 = new(new(0, 0, 36, 36), Main.data.Panels["empty"].sprite);
        b1.Color = Color.Blue;

        Button b2 = new(new(0, 0, 36, 35), Main.data.Panels["empty"].sprite);
        b2.Color = Color.Green;

        panel.AddScrollControls(new(ScrollControl.Direction.Vertical, b0, b1, b2, 20));
        return panel;
    }

    static IControl GetScrollItems() {
        Stack stack = new(ContentRectangle.Zero);
        // Set so the stacked rows draw only in relation to their parent scroll panel, which limits
        // them to its 200-high view.
        stack.draw_only_on_parent = true;
        stack.horizontal_alignment = HorizontalAlignment.Expand;
        for (int i = 0; i < 20; i++) {
            Panel panel = new(new(0, 0, 0, 30), Main.data.Panels["empty"].sprite);
            panel.horizontal_alignment = HorizontalAlignment.Expand;
            panel.Margin_local = new(3);
            panel.Color = Color.Black;

            // Rows are labelled "1" to "20"; the label is inset 10 from the left and centred
            // vertically in its black row panel.
            Label label = LabelPresets.GetDefault(i + 1 + "");
            label.vertical_alignment = VerticalAlignment.Center;
            label.Location_local = new(10, 0);
            panel.TransferContent(label);

            stack.Transfer(panel);
        }
        return stack;
    }

    /// <summary>
    /// Moves a control from start_rectangle to end_rectangle over the given seconds with a
    /// one-keyframe timeline, and fades it in along the way; offset is passed to SetOffsetInSeconds
    /// before the animation is attached, and the same control is returned.
    /// </summary>
    static IControl MoveAnimation(float seconds, ContentRectangle start_rectangle, ContentRectangle end_rectangle, IControl control, float offset = 0) {
        Animation animation = new();
        Timeline timeline = new();

        // Only the end keyframe is added explicitly; the first key comes from GetFirstKey.
        timeline.AddKeyframe(new(end_rectangle), seconds);
        timeline.OnInterpolate = InterpolateRect;
        // The first key is read from the control's rectangle; because OverrideRectangle runs
        // before SetAnimation, that rectangle is start_rectangle at the moment the animation is
        // attached.
        timeline.GetFirstKey = (IControl local_control) => local_control.GetRectangle();
        animation.SetKeyframes(timeline);
        animation.SetOffsetInSeconds(offset);

        control.OverrideRectangle(start_rectangle);
        control.SetAnimation(animation);
        return control;
    }

    /// <summary>
    /// Interpolation callback for the timeline; both keys must be ContentRectangle values or the
    /// casts throw, and percent is expected to run from 0 at the first key to 1 at the end key.
    /// </summary>
    static void InterpolateRect(IControl control, object a, object b, float percent) {
        ContentRectangle a_rect = (ContentRectangle)a;
        ContentRectangle b_rect = (ContentRectangle)b;
        // a_rect is moved toward b_rect by percent and then applied with OverrideRectangle, so the
        // control follows the interpolated rectangle.
        a_rect.Interpolate(b_rect, percent);
        control.OverrideRectangle(a_rect);
        // Opacity follows the same progress value, so the control is fully transparent at the
        // start and fully opaque once the move completes.
        control.Opacity = percent;
    }
}
