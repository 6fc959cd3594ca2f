/*
 * Declares a seeded terrain generator, with a name, a local id, a size and offsets for water and
 * mountains. Its steps are Reset, Load with a progress value updated through ref, per-tile queries
 * for the ground tile, users and deposits, and saving and placing deposits. Unload closes it out,
 * and it also exposes custom property groups and a TerrainData buffer.
 */
using System;
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity.AdvancedTerrain;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.World;
using Sweet_Transit.World.User;
using STVisual.Utility;

namespace Sweet_Transit.Entity
{
    public interface ITerrainGenerationEntity
    {
        string Name { get; }
        int Local_id { get; }

        int Width { get; }
        int Length { get; }

        float Water_offset { get; }
        float Mountains_offset { get; }

        void Reset();

        /// <summary>
        /// Progress is passed by ref, so the implementation can change the caller's value while
        /// loading.
        /// </summary>
        void Load(uint seed, NewWorldSettings settings, ref float progress);
        TileEntity GetGroundTile(uint seed, TileUser tile);
        void GetUsers(CollisionCollectionLayers collisions, uint seed, TileUser tile, CHash16Bit random);

        /// <summary>
        /// The deposits argument is an array of Vector2 lists, the same shape that SaveDeposits
        /// takes together with an id.
        /// </summary>
        void GetDeposits(uint seed, TileUser tile, CHash16Bit random, GrowArray<Vector2>[] deposits);
        void SaveDeposits(int id, GrowArray<Vector2>[] deposits);
        void PlaceDeposits(CHash16Bit random, NewWorldSettings settings);

        void Unload();

        ReadOnlySpan<CustomPropertyGroup> GetProperties();
        TerrainData GetBuffer();
    }
}
