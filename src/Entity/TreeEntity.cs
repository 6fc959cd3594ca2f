/*
 * Defines tree entity types and the groups of trees drawn around a structure. TreeEntity reads
 * foliage, water mask, wind, pollution, map colour, ambience sounds and a tile colour state from
 * its definition, calls Get on its ambience references in OnLoadEnd, and adds a TreeUser to a tile
 * through AddUser. TreeGrowLocations pairs a tree reference with sets of position offsets. Its Get
 * builds these from definition children, and the static OnLoadEnd calls Get on each tree
 * reference. Draw, DrawGhost and DrawBuildMode pick an offset set by the structure's variation and
 * draw one tree at each offset for the structure's direction.
 */
using Microsoft.Xna.Framework;
using STVisual.DefReader;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using Sweet_Transit.Native;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.User;

namespace Sweet_Transit.Entity
{
    public class TreeEntity : EntityWithCost, IDecoEntity, ICollisionCheck
    {
        public FoliageEntity Foliage { get; private set; }
        public WaterMaskEntity Water_mask { get; private set; }
        public float Wind_strength { get; private set; }
        public float Wind_speed { get; private set; }
        public float Pollution { get; private set; }
        public CollisionCircle collision;
        public Color Map_color { get; private set; }
        public EntityReference<AmbienceSoundEntity> Ambience_day { get; private set; }
        public EntityReference<AmbienceSoundEntity> Ambience_night { get; private set; }

        /// <summary>
        /// ICollision and the IDecoEntity collision both hand out the same collision field.
        /// </summary>
        public ICollision Collision => collision;
        public ColorState State_tile { get; private set; }
        EntityWithCost IDecoEntity.Entity => this;
        CollisionCircle IDecoEntity.Collision => collision;

        public TreeEntity()
        {
        }

        /// <summary>
        /// With dummy false the constructor leaves every member unset. With true it builds a circle
        /// from 0f and calls PrepareADummy.
        /// </summary>
        public TreeEntity(bool dummy)
        {
            if (!dummy)
                return;
            collision = new(0f);
            PrepareADummy();
        }

        public override void Load(DefValueArray definition, Data data)
        {
            base.Load(definition, data);

            // The collision circle is read from the definition itself.
            collision = new(definition);
            Foliage = new(definition, data, "Graphics:");
            Water_mask = WaterMaskEntity.Get(definition.GetChild("WaterMask"), data);
            // Defaults when absent: wind strength 0.04, wind speed 0.15.
            Wind_strength = definition.GetFloat("wind_strength", 0.04f);
            Wind_speed = definition.GetFloat("wind_speed", 0.15f);
            Pollution = definition.GetFloat("pollution");

            Map_color = DefValueUtility.GetColor(definition, "map_color");
            Ambience_day = new(definition.GetString("ambience_day", null));
            Ambience_night = new(definition.GetString("ambience_night", null));
            State_tile = ColorState.Get(definition.GetString("state_tile"), data);
        }
        public override void OnLoadEnd(Data data)
        {
            base.OnLoadEnd(data);

            Ambience_day.Get(data);
            Ambience_night.Get(data);
        }

        /// <summary>
        /// Trees are never free to place, and likewise never free to remove, whatever the threshold
        /// state.
        /// </summary>
        public override bool IsFree()
        {
            return false;
        }

        public override bool IsFreeRemove()
        {
            return false;
        }

        /// <summary>
        /// Each call wraps the tile and build settings in a new TreeUser and registers it with the
        /// tile.
        /// </summary>
        public void AddUser(TileUser tile, BuildItemSettings settings)
        {
            tile.AddUser(new TreeUser(tile, settings));
        }
    }
    public class TreeGrowLocations
    {
        public EntityReference<TreeEntity> Tree { get; private set; }
        public GrowLocations[] Grow_locations { get; private set; }
        public TreeGrowLocations(DefValueArray definition)
        {
            Tree = new(definition.GetString("tree", null));
            Grow_locations = GetGrowLocations(definition.GetChild("GrowLocations"));
        }

        public static void Draw(TreeGrowLocations[] items, StructureUser user, Camera camera, CustomGraphics.Drawing.DrawSpriteCollectionLayers layers)
        {
            for (int a = 0; a < items.Length; a++)
                items[a].Draw(user, camera, layers);
        }
        public void Draw(StructureUser user, Camera camera, CustomGraphics.Drawing.DrawSpriteCollectionLayers layers)
        {
            // Grow_locations holds alternative layouts and the structure's Variation selects one.
            // For example, variation 5 with 2 layouts picks index 1.
            var locations = Grow_locations[user.Variation % Grow_locations.Length];
            var tree = Tree.Entity;

            for (int a = 0; a < locations.Positions; a++)
            {
                // Locations stores Positions offsets per direction back to back. So with 3
                // positions and Direction 2, the second tree (a = 1) uses index 7.
                var index = a + user.Direction * locations.Positions;

                var position = camera.WorldToScreen(new(user.position.X + locations.Locations[index].X, 0f, user.position.Z + locations.Locations[index].Y));
                // The seed combines structure and tile variation plus the tree's slot, so trees in
                // one layout get different seeds. tree_variation wraps it into 0 to 12; for
                // example, seed 30 gives 4.
                int seed = user.Variation + user.tile.Variation + a;
                int tree_variation = seed % 13;

                TreeUser.DrawTree(camera.Zoom, layers, position, tree, seed, tree_variation, seed);
                
                // When the tile at t_bottom is water, the tree's water mask, if it has one, is
                // drawn on layer 10 with the same seed and variation as the tree.
                if (user.tile[ChunkDrawHelper.t_bottom].Is_water)
                    tree.Water_mask?.Sprite
                        .GetDrawSprite(seed, tree_variation)
                        .Draw(layers[10], position, Color.White, camera.Zoom, ChunkDrawHelper.direction_sprite, 0);
            }
        }

        public static void DrawGhost(TreeGrowLocations[] items, StructureUser user, Camera camera, CustomGraphics.Drawing.DrawSpriteCollectionLayers layers, Color color)
        {
            for (int a = 0; a < items.Length; a++)
                items[a].DrawGhost(user, camera, layers, color);
        }
        public void DrawGhost(StructureUser user, Camera camera, CustomGraphics.Drawing.DrawSpriteCollectionLayers layers, Color color)
        {
            var locations = Grow_locations[user.Variation % Grow_locations.Length];
            var tree = Tree.Entity;

            for (int a = 0; a < locations.Positions; a++)
            {
                var index = a + user.Direction * locations.Positions;

                var position = camera.WorldToScreen(new(user.position.X + locations.Locations[index].X, 0f, user.position.Z + locations.Locations[index].Y));
                int seed = user.Variation + user.tile.Variation + a;
                int tree_variation = seed % 13;

                // Ghost drawing tints the whole tree with color on layer 2. Unlike Draw and
                // DrawBuildMode, it draws no water mask.
                TreeUser.DrawColor(tree, seed, tree_variation, camera, layers[2], color, position, seed);
            }
        }

        public static void DrawBuildMode(TreeGrowLocations[] items, StructureUser user, Camera camera, CustomGraphics.Drawing.DrawSpriteCollectionLayers layers, Color color)
        {
            for (int a = 0; a < items.Length; a++)
                items[a].DrawBuildMode(user, camera, layers, color);
        }
        public void DrawBuildMode(StructureUser user, Camera camera, CustomGraphics.Drawing.DrawSpriteCollectionLayers layers, Color color)
        {
            var locations = Grow_locations[user.Variation % Grow_locations.Length];
            var tree = Tree.Entity;

            for (int a = 0; a < locations.Positions; a++)
            {
                var index = a + user.Direction * locations.Positions;

                var position = camera.WorldToScreen(new(user.position.X + locations.Locations[index].X, 0f, user.position.Z + locations.Locations[index].Y));
                int seed = user.Variation + user.tile.Variation + a;
                int tree_variation = seed % 13;

                // Build mode uses the same tinted drawing on layer 23, then adds the water mask as
                // Draw does.
                TreeUser.DrawColor(tree, seed, tree_variation, camera, layers[23], color, position, seed);

                if (user.tile[ChunkDrawHelper.t_bottom].Is_water)
                    tree.Water_mask?.Sprite
                        .GetDrawSprite(seed, tree_variation)
                        .Draw(layers[10], position, Color.White, camera.Zoom, ChunkDrawHelper.direction_sprite, 0);
            }
        }

        public static TreeGrowLocations[] Get(DefValueArray definition)
        {
            // A missing definition yields an empty array, so the static draw loops do nothing.
            if (definition == null)
                return new TreeGrowLocations[0];

            // One group per child of the definition, in child order.
            var groups = new TreeGrowLocations[definition.Children.Count];
            for (int a = 0; a < groups.Length; a++)
                groups[a] = new(definition.Children[a]);

            return groups;
        }
        public static void OnLoadEnd(TreeGrowLocations[] items, Data data)
        {
            // Calls Get(data) on each group's tree reference, which the constructor built from a
            // name.
            for (int a = 0; a < items.Length; a++)
                items[a].Tree.Get(data);
        }


        public static GrowLocations[] GetGrowLocations(DefValueArray definition)
        {
            if (definition == null)
                return new GrowLocations[0];

            // Each value of the GrowLocations child is read as an array and becomes one layout; a
            // missing child gives none.
            var locations = new GrowLocations[definition.Values.Count];
            for (int a = 0; a < locations.Length; a++)
                locations[a] = new(definition.Values[a].GetArray());

            return locations;
        }
    }
}
