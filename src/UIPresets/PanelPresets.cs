/*
 * Factory helpers for panels: one sized to its sprite, one stretched in both directions, and one
 * with a blurred game-view background that refreshes itself.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;

namespace Sweet_Transit.UIPresets;

public static class PanelPresets
{
    public static Panel Panel(ISpriteUI sprite)
    {
        return new Panel(new ContentRectangle(0, 0, sprite.Width, sprite.Height), sprite);
    }

    public static Panel Stretch(ISpriteUI sprite)
    {
        return new Panel(ContentRectangle.Zero, sprite)
        {
            horizontal_alignment = HorizontalAlignment.Middle,
            vertical_alignment = VerticalAlignment.Middle,
        };
    }

    public static void AttachGameViewBlurGraphics(Panel panel)
    {
        BlurSprite _sprite = new BlurSprite();
        panel.Graphics = _sprite;
        panel.OnUpdate += () =>
        {
            UpdateGameViewBlurGraphics(_sprite);
        };
    }

    private static void UpdateGameViewBlurGraphics(BlurSprite sprite)
    {
        // Keeps the current atlas while its texture is alive; a new TextureData is built from
        // Main.game_view_blurred only after disposal, and this is checked on every update of the
        // panel.
        if (!sprite.Atlas.Texture_safe.IsDisposed)
        {
            return;
        }

        sprite.Atlas = new TextureData(Main.game_view_blurred.Texture);
    }
}
