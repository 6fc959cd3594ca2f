/*
 * Builds a loading overlay: a half-transparent black layer over the whole screen with a centred
 * box holding a header, a loading indicator and a status label. Callers place Main_control in the
 * UI, then send text through UpdateLabel and progress through UpdateProgress. The indicator is
 * built with the shared LoadInfo, and Completed becomes true once progress reaches 1.
 */
using Sweet_Transit.GameData;
using STMG.UI.Control;
using System;
using STVisual.Utility;
using Microsoft.Xna.Framework;
using STMG;
using STMG.UI;

namespace Sweet_Transit.UIPresets
{
    public class WaitUI
    {
        ControlCollection main_control;
        Label label_progress;
        LoadInfo load_info;

        public IControl Main_control => main_control;
        /// <summary>
        /// A progress of 1 or more counts as done.
        /// </summary>
        public bool Completed => load_info.Progress >= 1f;

        public WaitUI(string header)
        {
            load_info = new();

            // GetMainControl must run first, because GetPanel transfers the box into main_control.
            GetMainControl();
            GetPanel(header);
        }

        public void UpdateLabel(string text) => label_progress.Text = text;
        /// <summary>
        /// Only increases are forwarded, so progress never goes back: 0.4 followed by 0.3 stays at
        /// 0.4.
        /// </summary>
        public void UpdateProgress(float percent)
        {
            if (percent > load_info.Progress) load_info.SetProgressDone(percent);
        }

        void GetMainControl()
        {
            // Main control
            main_control = new ControlCollection(ContentRectangle.Stretched);

            Panel overlay = new(ContentRectangle.Stretched, GraphicsCollection.Panel_empty);
            overlay.Color = Color.Black * 0.5f;

            main_control.Transfer(overlay);
        }
        void GetPanel(string header)
        {            
            // A 300 by 130 box made of a 50-pixel header and an 80-pixel main panel starting at y
            // 50, both stretched across its width.
            ControlCollection base_control = new(new ContentRectangle(0, 0, 300, 130));
            base_control.horizontal_alignment = HorizontalAlignment.Middle;
            base_control.vertical_alignment = VerticalAlignment.Middle;
            main_control.Transfer(base_control);

            // Header
            Panel panel_header = new(new ContentRectangle(0, 0, 0, 50), GraphicsCollection.Panel_dark_grey);
            panel_header.horizontal_alignment = HorizontalAlignment.Stretch;
            panel_header.use_multi_texture = true;

            Label logo = LabelPresets.GetDefaultBoldCenter(header, 16);
            logo.Color = LabelPresets.Color_gold;
            panel_header.TransferContent(logo);

            // Main
            Panel panel_main = new(new ContentRectangle(0, 50, 0, 80), GraphicsCollection.Panel_paper);
            panel_main.horizontal_alignment = HorizontalAlignment.Stretch;
            panel_main.use_multi_texture = true;

            base_control.Transfer(panel_main);
            base_control.Transfer(panel_header);


            // Split it in two with grid
            Grid grid = new(ContentRectangle.Stretched, 2, 1);
            // Column 0 is fixed at 80 pixels for the indicator, and column 1 takes the label.
            grid.SetColumn(0, SizeType.Pixel, 80);

            panel_main.TransferContent(grid);


            // Loading
            IControl indicator = LoadingUI.GetIndicator
            (
                GraphicsCollection.Loading_back, 
                GraphicsCollection.Loading_front, 
                null, load_info
            );
            // load_info is handed to the indicator, so the same object that UpdateProgress
            // advances is the one it receives.
            indicator.horizontal_alignment = HorizontalAlignment.Middle;
            indicator.vertical_alignment = VerticalAlignment.Middle;

            indicator.ClearAnimation();
            grid.Transfer(indicator, 0, 0);

            // The placeholder text stays until UpdateLabel replaces it.
            label_progress = LabelPresets.GetDefault("Progress");
            label_progress.vertical_alignment = VerticalAlignment.Middle;
            label_progress.Margin_local = new FloatSpace(16f);
            label_progress.Color = LabelPresets.Color_silver;
            
            grid.Transfer(label_progress, 1, 0);
        }
    }
}
