/*
 * Describes one kind of ground decoration for a tile type and draws a random number of its sprites
 * scattered over a tile. Definitions are read only when the foliage setting is on; otherwise Get
 * and GetSingle return null and the tile has no decoration. OnLoadEnd resolves the decoration
 * entity, and CheckIntegrity then requires it to have a sprite. Both Draw methods seed a hash
 * generator from the tile's Variation and draw count, sprite frame, position and colour from it in
 * a fixed order. The first also hides sprites that overlap rails, while the second scales the
 * count by a growth percent.
 */
using System;
using System.Text;
using Microsoft.Xna.Framework;

using STVisual.DefReader;
using STVisual.Utility;

using Sweet_Transit.GameData;
using Sweet_Transit.World;
using Sweet_Transit.World.User;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;

namespace Sweet_Transit.Entity
{
    public class TileDeco
    {
        public EntityReference<DecoEntity> Deco { get; private set; }
        public int Min { get; private set; }
        public int Max { get; private set; }
        public float Chance { get; private set; }

        public TileDeco(DefValueArray definition)
        {
            // The entity name defaults to the definition's own name; min 0, max 1 and chance 1 are
            // used when keys are missing.
            Deco = new EntityReference<DecoEntity>(definition.GetString("name", definition.Name));
            Min = definition.GetInt("min", 0);
            Max = definition.GetInt("max", 1);
            Chance = definition.GetFloat("chance", 1.0f);
        }

        public static TileDeco[] Get(DefValueArray definition)
        {
            // An empty or missing section gives null rather than an empty array, so callers test
            // for null.
            if (definition == null || definition.Children.Count == 0 || !Main.settings.foliage)
            {
                return null;
            }

            TileDeco[] result = new TileDeco[definition.Children.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = new TileDeco(definition.Children[i]);
            }
            return result;
        }

        public static TileDeco GetSingle(DefValueArray definition)
        {
            if (definition == null || !Main.settings.foliage)
            {
                return null;
            }
            return new TileDeco(definition);
        }

        public void OnLoadEnd(Data data)
        {
            Deco.Get(data);
        }

        public void CheckIntegrity(TileEntity tile)
        {
            if (Deco.Entity.Sprite == null)
            {
                throw new LoadingException(tile, 
                    "Tile decoration must have Graphics. GraphicsTop is ignored.");
            }
        }

        public void Draw(Camera camera, DrawSpriteCollectionLayers layers, TileUser tile)
        {
            const float tolerance = 0.2f;
            // Below zoom 0.2 nothing is drawn; the same 0.2 is subtracted when thinning sprites
            // below zoom 1, so the count reaches zero at that zoom.
            if (camera.Zoom < tolerance)
            {
                return;
            }

            // Each NextFloat and NextInt call advances the seeded sequence, so reordering or
            // adding calls changes which value feeds each choice.
            CHash16Bit rng = new CHash16Bit(tile.Variation);
            if (rng.NextFloat() > Chance)
            {
                return;
            }

            ReadOnlySpan<CollisionPosition> collisions =
                Main.World.collisions[1].GetCollisionsChunk(new Vector2(tile.X, tile.Y));

            // Ends at the first rails collision in the chunk, or at collisions.Length if there is
            // none, in which case every rails test below is skipped.
            int rails_collision = 0; //Cache rails position here
            for (; rails_collision < collisions.Length; rails_collision++)
            {
                if (collisions[rails_collision].user is RailsUser)
                {
                    break;
                }
            }

            // The count runs from Min toward Max and is truncated. Example: Min 0, Max 4 and a
            // draw of 0.6 give (int)2.4 = 2.
            int amount = (int)((Max - Min) * rng.NextFloat()) + Min;
            float scaled_offset = 1.0f;
            if (camera.Zoom < 1)
            {
                // Thins the count linearly between zoom 0.2 and 1 and keeps the fraction. Example:
                // 5 sprites at zoom 0.6 give 5 * 0.4 / 0.8 = 2.5, so 2 full sprites plus one drawn
                // at half scale.
                scaled_offset = amount * (camera.Zoom - tolerance) / (1.0f - tolerance);
                amount = (int)(scaled_offset);
                scaled_offset -= amount;
            }

            for (int i = 0; i < amount; i++)
            {
                IDrawSpriteEntity sprite = Deco.Entity.Sprite.GetDrawSprite(
                    rng.NextInt(), rng.NextInt(), ChunkDrawHelper.direction_sprite);

                Vector3 position = new Vector3(tile.X + rng.NextFloat() - 0.5f, 0f, 
                    tile.Y + rng.NextFloat() - 0.5f);

                // Only collisions from the first rails entry onward are tested; a sprite that
                // overlaps rails is skipped and the loop carries on with the next.
                if (rails_collision < collisions.Length &&
                    Collides(rails_collision, collisions, new Vector2(position.X, position.Z)))
                {
                    continue;
                }

                sprite.Draw(layers, camera.WorldToScreen(position), 
                    Deco.Entity.Leaf_colors[rng.NextInt() % Deco.Entity.Leaf_colors.Length],
                    (int)DrawLayers.Doodads, 3, 0, camera.Zoom, 0);
            }

            // The leftover fraction becomes one more sprite scaled down by it, unless the fraction
            // is 0.1 or less.
            if (camera.Zoom < 1.0f && scaled_offset > 0.1f)
            {
                IDrawSpriteEntity sprite = Deco.Entity.Sprite.GetDrawSprite(
                    rng.NextInt(), rng.NextInt(), ChunkDrawHelper.direction_sprite);

                Vector3 position = new Vector3(tile.X + rng.NextFloat() - 0.5f, 0f,
                    tile.Y + rng.NextFloat() - 0.5f);

                if (rails_collision < collisions.Length &&
                    Collides(rails_collision, collisions, new Vector2(position.X, position.Z)))
                {
                    return;
                }

                sprite.Draw(layers, camera.WorldToScreen(position),
                    Deco.Entity.Leaf_colors[rng.NextInt() % Deco.Entity.Leaf_colors.Length],
                    (int)DrawLayers.Doodads, 3, 0, camera.Zoom * scaled_offset, 0);
            }
        }

        /// <summary>
        /// Only rails users with Variation above zero block decoration; other entries are passed
        /// over.
        /// </summary>
        private bool Collides(int start, ReadOnlySpan<CollisionPosition> collisions, Vector2 position)
        {
            for (; start < collisions.Length; start++)
            {
                RailsUser rails = collisions[start].user as RailsUser;
                if (rails != null && rails.Variation > 0 &&
                    CollisionTest.CollidesCircle(Deco.Entity.collision, 
                    collisions[start].collision, position, collisions[start].position))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Growth-driven variant: nothing is drawn until percent reaches Chance, no chance roll is
        /// taken and no rails test is made.
        /// </summary>
        public void Draw(Camera camera, DrawSpriteCollectionLayers layers, 
            TileUser tile, float percent)
        {
            if (percent < Chance)
            {
                return;
            }

            CHash16Bit rng = new CHash16Bit(tile.Variation);
            // This remaps percent into the range 0 to 1. For example, with Chance 0.5 and percent
            // 0.75 the result is 0.5. A Chance of 1 would divide by zero, so in that case the
            // early return above only lets percent 1 through and the result is taken as 1.
            percent = Chance < 1.0f ? (percent - Chance) / (1.0f - Chance) : 1.0f;

            // Example: Min 0, Max 4, a draw of 0.5 and a remapped percent of 0.5 give (int)(2 *
            // 0.5) = 1.
            int amount = (int)((((Max - Min) * rng.NextFloat()) + Min) * percent);
            float scaled_offset = 1.0f;
            if (camera.Zoom < 1)
            {
                // Here zoom scales the count directly, without the 0.2 offset. Example: 1 sprite
                // at zoom 0.5 gives 0.5, so no full sprite and one drawn at half scale.
                scaled_offset = amount * camera.Zoom;
                amount = (int)(scaled_offset);
                scaled_offset -= amount;
            }

            for (int i = 0; i < amount; i++)
            {
                IDrawSpriteEntity sprite = Deco.Entity.Sprite.GetDrawSprite(
                    rng.NextInt(), rng.NextInt(), ChunkDrawHelper.direction_sprite);

                Vector3 position = new Vector3(tile.X + rng.NextFloat() - 0.5f, 0f,
                    tile.Y + rng.NextFloat() - 0.5f);

                sprite.Draw(layers, camera.WorldToScreen(position),
                    Deco.Entity.Leaf_colors[rng.NextInt() % Deco.Entity.Leaf_colors.Length],
                    (int)DrawLayers.Doodads, 3, 0, camera.Zoom, 0);
            }

            if (camera.Zoom < 1.0f && scaled_offset > 0.1f)
            {
                IDrawSpriteEntity sprite = Deco.Entity.Sprite.GetDrawSprite(
                    rng.NextInt(), rng.NextInt(), ChunkDrawHelper.direction_sprite);

                Vector3 position = new Vector3(tile.X + rng.NextFloat() - 0.5f, 0f,
                    tile.Y + rng.NextFloat() - 0.5f);

                sprite.Draw(layers, camera.WorldToScreen(position),
                    Deco.Entity.Leaf_colors[rng.NextInt() % Deco.Entity.Leaf_colors.Length],
                    (int)DrawLayers.Doodads, 3, 0, camera.Zoom * scaled_offset, 0);
            }
        }
    }
}
