/*
 * Defines a train depot entity type. Load reads front, middle and end sprites, the rails and
 * optional replacement tile names, length settings and map colours from a definition, and
 * OnLoadEnd then calls Get on the two entity references. Whether placing or removing a depot
 * counts as free depends on how many depots the world has built under this entity's threshold
 * slot. One static pair of collision rectangles is shared by every instance.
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
    public class TrainDepotEntity : EntityWithCost {
        /// <summary>
        /// Shared by all depots: one 0.99 by 2.99 rectangle and its swapped 2.99 by 0.99
        /// counterpart.
        /// </summary>
        public static CollisionRectangle[] Collision = new CollisionRectangle[] {
            new(new STVisual.Utility.VectorRectangle(0.99f, 2.99f)),
            new(new STVisual.Utility.VectorRectangle(2.99f, 0.99f)),
        };

        public SpriteEntity Front { get; private set; }
        public SpriteEntity Middle { get; private set; }
        public SpriteEntity End { get; private set; }
        public EntityReference<RailsEntity> rails;
        public EntityReference<TileEntity> Tile_replace { get; private set; }
        public int Max_length { get; private set; }
        public float Length_factor { get; private set; }

        public Color Map_color { get; private set; }
        public Color Map_color_edge { get; private set; }
        public Color Map_color_icon_back { get; private set; }
        public Color Map_color_icon_trim { get; private set; }
        public Color Map_color_icon { get; private set; }
        public override void Load(DefValueArray definition, Data data) {
            base.Load(definition, data);

            Front = SpriteEntity.Get(definition.GetChild("Graphics:Front"), data);
            Middle = SpriteEntity.Get(definition.GetChild("Graphics:Middle"), data);
            End = SpriteEntity.Get(definition.GetChild("Graphics:End"), data);
            rails = new(definition.GetString("rails"));
            // tile_replace may be absent, in which case the reference is built from null.
            Tile_replace = new(definition.GetString("tile_replace", null));
            // A missing max_length leaves the limit at int.MaxValue, and a missing length_factor
            // gives 1.
            Max_length = definition.GetInt("max_length", int.MaxValue);
            Length_factor = definition.GetFloat("length_factor", 1f);

            Map_color = DefValueUtility.GetColor(definition, "map_color");
            // Falls back to Map_color, so map_color has to be read first, as it is on the line
            // above.
            Map_color_edge = DefValueUtility.GetColor(definition, "map_color_edge", Map_color);
            Map_color_icon_back = DefValueUtility.GetColor(definition, "map_color_icon_back");
            Map_color_icon_trim = DefValueUtility.GetColor(definition, "map_color_icon_trim");
            Map_color_icon = DefValueUtility.GetColor(definition, "map_color_icon");
        }

        public override void OnLoadEnd(Data data) {
            base.OnLoadEnd(data);
            // Both references are only constructed from names in Load, and Get(data) is called on
            // them here, after loading.
            rails.Get(data);
            Tile_replace.Get(data);
        }

        public override bool IsFree() {
            // Placing is free only while First_is_free holds and the world has built zero depots
            // under this Threshold_id. Once one is built, this returns false.
            return First_is_free && Main.World.threshold.Train_depots[Threshold_id].Built == 0;
        }

        public override bool IsFreeRemove() {
            // Counterpart of IsFree: removal counts as free only when exactly one is built. With
            // two built, neither check passes.
            return First_is_free && Main.World.threshold.Train_depots[Threshold_id].Built == 1;
        }
    }
}
