/*
 * Shows a small "saving" notice while a save runs, then switches it to "saved", runs a callback
 * and fades it out. The constructor builds the controls and hands the outer control to the game
 * GUI. From then on the per-frame Update handler polls the save's ActionReference together with an
 * accumulated timer. When the in-game main menu is open, the notice sits centered over a dimming
 * overlay. Otherwise it is tucked into the top-right corner below the time HUD.
 */
using STMG.UI;
using STMG.UI.Control;
using STVisual.Threading;
using STVisual.Utility;
using System;
using Color = Microsoft.Xna.Framework.Color;
using Vector2 = Microsoft.Xna.Framework.Vector2;

namespace Sweet_Transit.UIPresets.MainMenu;

public class SavingUI
{
    //Main
    public const int Width = 200;
    public const int Height = 80;

    //Control
    private Panel main_control;
    private Action after_save;
    private Label label;

    //Save
    private ActionReference reference;
    /// <summary>
    /// Sum of Main.rfps.Last over the update ticks; the notice stays up until this reaches 300,
    /// even if the save finished earlier.
    /// </summary>
    private float time_passed;

    public SavingUI(Action after_save, ActionReference reference, GameData.LoadInfo load_info)
    {
        this.after_save = after_save;
        this.reference = reference;

        GetControls(load_info);
        Main.ui_gui.Transfer(main_control);
    }

    //Controls
    private void GetControls(GameData.LoadInfo load_info)
    {
        //Label
        label = LabelPresets.GetDefaultBoldCenter(Main.data.Localization.GetGeneral("saving"), 18);
        label.Color = LabelPresets.Color_gold;

        //Panel
        Panel panel = new(new(0, 0, label.GetSizeText.X + 120, Height), GraphicsCollection.Panel_dark_grey);
        panel.horizontal_alignment = HorizontalAlignment.Center;
        panel.vertical_alignment = VerticalAlignment.Center;
        panel.use_multi_texture = true;

        //Main
        if (InGameMainMenu.Opened)
        {
            // Full-screen overlay tinted black at half strength, placed behind the centered panel.
            main_control = new(ContentRectangle.Stretched, GraphicsCollection.Panel_empty);
            main_control.Color = Color.Black * 0.5f;

            main_control.TransferContent(panel);
        }
        else
        {
            // Without the menu, the centered alignment set above is overridden so the panel hangs
            // at the top right, pushed down by the time HUD's height.
            panel.horizontal_alignment = HorizontalAlignment.Right;
            panel.vertical_alignment = VerticalAlignment.Top;
            panel.Location_local = new Vector2(0, HudTime.HudTimeUI.Height);

            main_control = panel;
        }
        // Hooked to main_control rather than to panel, so polling runs in both layouts.
        main_control.OnUpdate += Update;

        //Grid
        Grid grid = new(ContentRectangle.Stretched, 2, 1, SizeType.Relative);
        // Column 0 is a fixed 80 wide for the indicator; column 1 takes the rest for the label.
        grid.SetColumn(0, SizeType.Absolute, 80);
        panel.TransferContent(grid);

        //Indicator
        IControl indicator = LoadingUI.GetIndicator(GraphicsCollection.Loading_back, GraphicsCollection.Loading_front, null, load_info);
        indicator.horizontal_alignment = HorizontalAlignment.Center;
        indicator.vertical_alignment = VerticalAlignment.Center;
        indicator.ClearAnimation();
        grid.Transfer(indicator, 0, 0, 1, 1);

        grid.Transfer(label, 1, 0, 1, 1);

        //Trim
        Panel trim = new(ContentRectangle.Stretched, GraphicsCollection.Panel_main_trim);
        // The trim spans both columns and is added after the indicator and label.
        grid.Transfer(trim, 0, 0, 2, 1);
    }

    //Update
    private void Update()
    {
        time_passed += (float)Main.rfps.Last;

        //After time
        if (!reference.Finished || time_passed < 300) return;
        main_control.OnUpdate -= Update;

        // Set just before the fade, so "saved" is the text that shows while the panel disappears.
        label.Text = Main.data.Localization.GetGeneral("saved");
        // Runs once; the update handler is detached above before the close animation starts.
        after_save?.Invoke();

        //Animation
        main_control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
        main_control.CloseWithAnimation(true);
    }
}
