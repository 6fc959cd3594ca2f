/*
 * Tile graphics contract: it holds a TileEntity, draws the tile normally or for a given BuildID,
 * writes into a map color buffer, and sets its entity and sprites.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.Input;
using Sweet_Transit.World.Build;
using STVisual.Utility;

namespace Sweet_Transit.World.User.Tile
{
    public interface ITileGraphics
    {
        TileEntity Entity { get;}

        void DoDraw(Camera camera, DrawSpriteCollectionLayers layers, TileUser tile);
        void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id, TileUser tile);

        /// <summary>
        /// DrawMap takes a Color buffer with an offset and a length. The build-mode variant adds
        /// the BuildID.
        /// </summary>
        void DrawMap(Color[] buffer, int offset, int length, TileUser tile);
        void DrawMapBuildMode(Color[] buffer, int offset, int length, BuildID build_id, TileUser tile);

        void SetEntity(TileEntity tile);
        void SetSprites(TileUser tile);
    }
}
