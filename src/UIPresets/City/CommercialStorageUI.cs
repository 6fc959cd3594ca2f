/*
 * Shows a structure's icon for a storage user, and previewing that structure on the map while
 * hovered. On enter, the icon saves the selection's current additional_draw and
 * additional_draw_map callbacks and substitutes the structure's ghost and selection-map drawing.
 * Leaving restores the saved pair, while pressing clears both callbacks and selects the structure.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.World;
using Sweet_Transit.World.User;
using STMG.Drawing;
using STMG.UI.Control;
using System;

namespace Sweet_Transit.UIPresets.City
{
    public class CommercialStorageUI
    {
        public IControl Main_control => image;
        public StructureUser User { get; private set; }

        private Image image;

        public CommercialStorageUI(IStorageUser user)
        {
            User = user.Get_user as StructureUser;

            GetMainControl();
        }

        private void GetMainControl()
        {
            image = new Image(User.entity.Icon);
            image.horizontal_alignment = HorizontalAlignment.Center;
            image.vertical_alignment = VerticalAlignment.Center;
            image.Mouse_visible = true;
            
            image.OnMouseEnter += () =>
            {
                // The previous callbacks must be saved before being overwritten, or OnMouseLeave
                // would have nothing to restore.
                last = Main.World.selected.additional_draw;
                last_map = Main.World.selected.additional_draw_map;
                Main.World.selected.additional_draw = User.Get_user.DrawGhost;
                Main.World.selected.additional_draw_map = User.Get_user.DrawSelectionMap;
            };

            image.OnMouseLeave += () =>
            {
                Main.World.selected.additional_draw = last;
                Main.World.selected.additional_draw_map = last_map;
            };

            image.OnMousePress += () =>
            {
                // Cleared before selecting so the hover preview does not stay attached to the new
                // selection.
                Main.World.selected.additional_draw = null;
                Main.World.selected.additional_draw_map = null;

                Main.World.selected.Select((ISelectable)User);
            };
        }

        /// <summary>
        /// Callbacks displaced by the hover preview, held until OnMouseLeave puts them back.
        /// </summary>
        Action<Camera, DrawSpriteCollectionLayers, Color> last;
        Action<Camera, DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, DrawTexture>, Color> last_map;
    }
}
