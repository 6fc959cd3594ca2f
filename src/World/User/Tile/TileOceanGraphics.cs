/*
 * Draws ocean tiles as one textured water quad each, and writes their minimap pixels, through a
 * single shared instance. Initialize has to run before Get, which otherwise returns null. In the
 * normal view, each quad corner gets its own colour mixed from the neighbour connections at that
 * corner. In build mode, all four corners share one build-mode colour. No per-tile state is kept,
 * so SetEntity and SetSprites do nothing and Entity is always null.
 */
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.World.Build;

namespace Sweet_Transit.World.User.Tile
{
    public class TileOceanGraphics : ITileGraphics
    {
        /// <summary>
        /// The one instance that every caller of Get shares. It is created by Initialize.
        /// </summary>
        private static TileOceanGraphics instance;

        public TileEntity Entity { get => null; }

        private TileOceanGraphics()
        {

        }
        public static void Initialize()
        {
            instance = new TileOceanGraphics();
        }
        public static TileOceanGraphics Get()
        {
            return instance;
        }
        public void DoDraw(Camera camera, DrawSpriteCollectionLayers layers, TileUser tile)
        {
            // Claims the next sprite slot in the water layer and fills it in place. The water
            // texture is read from the day-time state on every draw.
            DrawSpriteSettings<VertexPositionColorTexture, DrawTexture> sprite = layers[(int)DrawLayers.Water].GetNext();
            sprite.texture = Main.World.day_time.Water;
            // Each vertex is offset half a tile from the tile position and takes texture
            // coordinates from X..X+1 and Y..Y+1, so adjacent ocean tiles line up.
            sprite.vert_lt = SpriteDirectional.GetVert(camera, tile.Position, -0.5f, -0.5f, GetColor0(tile), tile.X, tile.Y);
            sprite.vert_rt = SpriteDirectional.GetVert(camera, tile.Position, 0.5f, -0.5f, GetColor1(tile), tile.X + 1, tile.Y);
            sprite.vert_lb = SpriteDirectional.GetVert(camera, tile.Position, -0.5f, 0.5f, GetColor2(tile), tile.X, tile.Y + 1);
            sprite.vert_rb = SpriteDirectional.GetVert(camera, tile.Position, 0.5f, 0.5f, GetColor3(tile), tile.X + 1, tile.Y + 1);

            // Adds 10 to the water state sample. Build mode counts under the separate build-mode
            // water id.
            layers.state_samples[layers.state_water_id] += 10;
        }
        private Microsoft.Xna.Framework.Color GetColor0(TileUser tile)
        {
            return TileWaterGraphics.ReturnMix(tile.ConnectionTopLeft, tile.ConnectionTop, tile.ConnectionLeft, tile);
        }
        private Microsoft.Xna.Framework.Color GetColor1(TileUser tile)
        {
            return TileWaterGraphics.ReturnMix(tile.ConnectionBottomLeft, tile.ConnectionBottom, tile.ConnectionLeft, tile);
        }
        private Microsoft.Xna.Framework.Color GetColor2(TileUser tile)
        {
            return TileWaterGraphics.ReturnMix(tile.ConnectionTopRight, tile.ConnectionTop, tile.ConnectionRight, tile);
        }
        private Microsoft.Xna.Framework.Color GetColor3(TileUser tile)
        {
            return TileWaterGraphics.ReturnMix(tile.ConnectionBottomRight, tile.ConnectionBottom, tile.ConnectionRight, tile);
        }
        public void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id, TileUser tile)
        {
            DrawSpriteSettings<VertexPositionColorTexture, DrawTexture> sprite = layers[(int)DrawLayers.Water].GetNext();
            // One colour is computed once and applied to all four vertices, so the build-mode tint
            // is flat across the tile.
            Microsoft.Xna.Framework.Color color = TileWaterGraphics.GetBuildModeColor(build_id, tile);
            sprite.texture = Main.World.day_time.Water;
            sprite.vert_lt = SpriteDirectional.GetVert(camera, tile.Position, -0.5f, -0.5f, color, tile.X, tile.Y);
            sprite.vert_rt = SpriteDirectional.GetVert(camera, tile.Position, 0.5f, -0.5f, color, tile.X + 1, tile.Y);
            sprite.vert_lb = SpriteDirectional.GetVert(camera, tile.Position, -0.5f, 0.5f, color, tile.X, tile.Y + 1);
            sprite.vert_rb = SpriteDirectional.GetVert(camera, tile.Position, 0.5f, 0.5f, color, tile.X + 1, tile.Y + 1);

            layers.state_samples[layers.state_water_bm_id] += 10;
        }
        public void SetEntity(TileEntity tile)
        {

        }
        public void SetSprites(TileUser tile)
        {

        }
        public void DrawMap(Microsoft.Xna.Framework.Color[] buffer, int offset, int length, TileUser tile)
        {
            // Writing the map pixels is handed entirely to the shared water routine.
            TileWaterGraphics.DrawWaterMap(buffer, offset, length, tile);
        }
        public void DrawMapBuildMode(Microsoft.Xna.Framework.Color[] buffer, int offset, int length, BuildID build_id, TileUser tile)
        {
            Microsoft.Xna.Framework.Color color = TileWaterGraphics.GetBuildModeColor(build_id, tile);
            // Writes the same 2x2 block pattern as the ground tiles, with length as the row
            // stride.
            buffer[offset] = color;
            buffer[offset + 1] = color;
            buffer[offset + length] = color;
            buffer[offset + length + 1] = color;
        }
    }
}
