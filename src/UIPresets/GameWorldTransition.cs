/*
 * Opens the game world: a black cover over a blurred screen panel hides the main GUI until the
 * game state reaches InGame, then both fade out and the GUI reappears.
 */
namespace Sweet_Transit.UIPresets;

using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;

public static class GameWorldTransition
{
    public static void GetOpen()
    {
        Panel _black = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_empty);
        _black.Color = Color.Black;
        IControl _screen = GetScreen();

        _black.SetCloseAnimation(AnimationPresets.Opacity(0f, 3f, Keyframe.EaseInOut));
        Animation screen_close_animation = AnimationPresets.Opacity(0f, 2f, Keyframe.EaseInOut);
        // The screen fade starts one second in and lasts two, so it ends with the three-second
        // black fade.
        screen_close_animation.SetOffsetInSeconds(1f);
        _screen.SetCloseAnimation(screen_close_animation);

        Main.ui_tooltip.Transfer(_screen);
        Main.ui_tooltip.Transfer(_black);

        Main.ui_gui.Opacity = 0f;
        _black.OnUpdate += delegate
        {
            if (Main.game_state != GameState.InGame) return;

            Main.ui_gui.Opacity = 1f;
            _screen.CloseWithAnimation(true);
            _black.CloseWithAnimation(true);
            // Clearing the handlers stops this check from rerunning and closing the panels twice.
            _black.OnUpdate.Clear();
        };
    }

    private static IControl GetScreen()
    {
        Color[] color = new Color[] { Color.White, Color.White, Color.White, Color.White };
        Panel _panel = new Panel(ContentRectangle.Stretched, new BlurPanelUI(color));
        _panel.OnUpdate += delegate
        {
            // Re-reads the selected filter on each update so a settings change applies at once; a
            // null entry removes the effect.
            var filter = Main.data.Filters[Main.settings.filter];
            if (filter == null) { _panel.Effect = null; return; }
            _panel.Effect = filter.Effect;
        };

        return _panel;
    }
}
