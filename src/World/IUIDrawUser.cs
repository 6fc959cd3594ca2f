/*
 * Contract for world users that draw UI. DrawUI draws in the world view across three batch layers,
 * and DrawUIMap draws on the map with a single layer. Both receive the camera and a
 * PanelCollisionCollection.
 */
using Sweet_Transit.World.Build;
using STMG.Drawing;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using STMG.UI.Control;
using Sweet_Transit.Input;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World
{
    public interface IUIDrawUser
    {
        WorldUser User { get; }

        /// <summary>
        /// The middle layer uses VertexPositionColor2Texture with DrawMultiTexture, unlike the
        /// bottom and top layers, which use single-texture vertices.
        /// </summary>
        void DrawUI(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer_bottom, DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer_middle, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer_top, PanelCollisionCollection collisions);

        void DrawUIMap(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, PanelCollisionCollection collisions);
    }
}
