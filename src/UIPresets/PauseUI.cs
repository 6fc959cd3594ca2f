/*
 * Builds the pause banner: a shadowed panel centred horizontally at a y of 100 or 200 depending on
 * compact_ui, with the localized label over a trim image. Its opacity follows the world's pause
 * state on every update.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.World;

namespace Sweet_Transit.UIPresets;

public class PauseUI
{
    public static IControl Get()
    {
        float move = Main.settings.compact_ui ? 100 : 200;
        Panel _panel = new Panel(new ContentRectangle(0, move, 0, 0), GraphicsCollection.Panel_menu_shadow);
        _panel.Mouse_visible = false;
        _panel.horizontal_alignment = HorizontalAlignment.Center;

        ControlCollection container = new ControlCollection(ContentRectangle.Stretched);
        _panel.TransferContent(container);

        Label label_pause = LabelPresets.GetDefaultBoldCenter(Main.data.Localization.GetHUD("paused"), 18f);
        label_pause.Color = LabelPresets.Color_gold;
        container.Transfer(label_pause);

        Image panel_main = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_main_trim);
        container.Transfer(panel_main);

        Vector2 size = label_pause.GetSizeText;
        // Pads the text by 64 by 32, so a 120 by 24 label gives a 184 by 56 panel.
        size.X += 64;
        size.Y += 32;
        _panel.Size_local = size;

        _panel.OnUpdate += () =>
        {
            // With no world loaded, the opacity keeps its last value.
            if (Main.World is not null)
            {
                _panel.Opacity = Main.World.state == GameWorld.State.Pause ? 1f : 0f;
            }
        };

        return _panel;
    }
}
