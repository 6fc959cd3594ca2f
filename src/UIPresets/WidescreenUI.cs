/*
 * Builds a small right-aligned paper panel, 80 pixels wide and as tall as the time HUD, with a
 * trim image stretched across it. The constructor is private and Get returns only the panel, so
 * each call builds a fresh one.
 */
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.GameData;
using STMG.UI;
using STMG.UI.Control;
using Sweet_Transit.UIPresets.HudTime;

namespace Sweet_Transit.UIPresets
{
    public class WidescreenUI
    {
        const int Width = 80;
        static int Height => HudTimeUI.Height;

        Panel main_panel;
        Grid main_grid;

        private WidescreenUI()
        {
            GetMainControl();

            GetTrim();
        }
        public static IControl Get()
        {
            return new WidescreenUI().main_panel;
        }

        void GetMainControl()
        {
            main_panel = new(new(Width, 0, Width, Height), GraphicsCollection.Panel_paper);
            main_panel.horizontal_alignment = HorizontalAlignment.Right;
            main_panel.use_multi_texture = true;

            main_grid = new Grid(ContentRectangle.Stretched, 2, 1);
            main_panel.TransferContent(main_grid);
        }
        void GetTrim()
        {
            Image image = new(ContentRectangle.Stretched, GraphicsCollection.Panel_trim_full);
            // The trim spans both grid columns.
            main_grid.Transfer(image, 0, 0, 2, 1);
        }
    }
}
