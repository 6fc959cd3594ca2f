/*
 * A panel of live performance figures: refresh rate, draw and update rates, world and UI sprite
 * and batch counts, and the game version. Each cell is a label that calls its text function again
 * on every update, so the numbers stay current without anything else pushing values into them. The
 * static Control property is the single open panel, and Get returns null rather than building a
 * second one while it is open. Callers must therefore check the result of Get before placing it,
 * and call Close to dismiss the panel and clear the reference.
 */
using STMG.UI.Control;
using System;
using Microsoft.Xna.Framework;
using Sweet_Transit.UIPresets.Tooltips;

namespace Sweet_Transit.UIPresets.Debug
{
    public static class DebugDrawInfo
    {
        public static IControl Control { get; private set; }
        /// <summary>
        /// A control that has no UI or is already closing counts as not opened, so Get can build a
        /// new one.
        /// </summary>
        public static bool Opened => Control != null && !Control.Closing && Control.Ui != null;



        public static IControl Get()
        {
            if (Opened) return null;

            Panel panel = new(new(0, 0, 700, 40, 1f), GraphicsCollection.Panel_info_shadow);
            Control = panel;
            // Control is assigned before this call, so the notifications are relocated with the
            // new panel already recorded.
            HudNotifications.HudNotificationsUI.Relocate();

            Grid grid = new(ContentRectangle.Stretched, 6);
            // Only columns 0, 4 and 5 are given percentage widths here; the other three keep the
            // grid's default sizing.
            grid.SetColumn(0, SizeType.Percent, 0.25f);
            grid.SetColumn(4, SizeType.Percent, 0.5f);
            grid.SetColumn(5, SizeType.Percent, 0.5f);

            panel.TransferContent(grid);

            grid.Transfer(GetLabel(GetRFPS, "Frames per second"), 0, 0);
            grid.Transfer(GetLabel(GetFPS, "Draw frames per second"), 1, 0);
            grid.Transfer(GetLabel(GetUPS, "Update frames per second"), 2, 0);
            grid.Transfer(GetLabel(GetWorldDraw, "World sprite count (batch count)"), 3, 0);
            grid.Transfer(GetLabel(GetUIDraw, "UI sprite count (batch count)"), 4, 0);
            grid.Transfer(GetLabelSmall(GetVersion, "Version"), 5, 0);

            return panel;
        }

        public static void Close()
        {
            if (!Opened) return;

            Control.CloseWithAnimation();
            Control = null;
        }



        private static IControl GetLabel(Func<string> text, string tooltip)
        {
            // With mouse_pass off, the container takes the hover itself, which is what triggers
            // the tooltip.
            ControlContainer _container = new(ContentRectangle.Stretched)
            {
                mouse_pass = false
            };

            // The text function is called once to set the initial text and again on every update.
            Label _label = LabelPresets.GetDefaultCenter(text(), 14);
            _label.Color = LabelPresets.Color_gold;
            _label.OnUpdate += () => _label.Text = text();
            _container.TransferContent(_label);

            _container.OnMouseStillTime += () =>
            {
                TooltipPreset.AttachSimpleBellow(_container, tooltip);
            };

            return _container;
        }
        /// <summary>
        /// Identical to GetLabel except that it uses a 13-point font instead of 14.
        /// </summary>
        private static IControl GetLabelSmall(Func<string> text, string tooltip)
        {
            ControlContainer _container = new(ContentRectangle.Stretched)
            {
                mouse_pass = false
            };

            Label _label = LabelPresets.GetDefaultCenter(text(), 13);
            _label.Color = LabelPresets.Color_gold;
            _label.OnUpdate += () => _label.Text = text();
            _container.TransferContent(_label);

            _container.OnMouseStillTime += () =>
            {
                TooltipPreset.AttachSimpleBellow(_container, tooltip);
            };

            return _container;
        }




        /// <summary>
        /// Adds 0.5 and truncates to round to the nearest whole number: 59.6 becomes 60.1 and
        /// prints as 60.
        /// </summary>
        private static string GetRFPS() => ((int)(Main.rfps.Frames_per_second + 0.5f)).ToString();
        /// <summary>
        /// When a frame averages under 0.1 ms, fixed text is shown instead of the very large rate
        /// computed from it.
        /// </summary>
        private static string GetFPS() => Main.fps.Average_ms < 0.1f ? $"fps: >9999(<0.1ms)" : $"fps: {Main.fps.Frames_per_second}({Main.fps.Average_ms}ms)";
        private static string GetUPS() => Main.ups.Average_ms < 0.1f ? $"ups: >9999(<0.1ms)" : $"ups: {Main.ups.Frames_per_second}({Main.ups.Average_ms}ms)";
        private static string GetWorldDraw() => $"{Main.batch_system.metric_sprites.CleanNumber()} ({Main.batch_system.metric_draw_calls})";
        private static string GetUIDraw() => $"{Main.ui.metric_ui_sprites.CleanNumber()} ({Main.ui.metric_ui_draw_calls})";
        private static string GetVersion() => GameData.Defaults.version.ToString();
    }
}
