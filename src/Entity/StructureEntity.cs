/*
 * Base definition for buildings that occupy a Width × Length tile footprint. It loads sprites, a
 * ground patch, a water mask, particles, map colours, ambience, pollution, workers, walkers and
 * entrances, and builds one collision rectangle per orientation. References are resolved in
 * OnLoadEnd, which throws if a listed walker can't be found, and CheckIntegrity rejects
 * non-positive sizes. The (width, length) constructor creates a dummy with zero-size collision.
 */
using Microsoft.Xna.Framework;
using STVisual.DefReader;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using Sweet_Transit.Threading;
using Sweet_Transit.World;

namespace Sweet_Transit.Entity
{
    public abstract class StructureEntity : EntityWithCost, ICollisionCheck
    {
        public SpriteEntity Sprite { get; private set; }
        public DynamicSprite Ground_patch { get; private set; }
        public WaterMaskEntity Water_mask { get; private set; }
        public StaticParticleEntity[] Particles { get; private set; }

        /// <summary>
        /// Tiles width.
        /// </summary>
        public int Width { get; private set; }

        /// <summary>
        /// Tiles length.
        /// </summary>
        public int Length { get; private set; }

        /// <summary>
        /// Use direction instead of random rotation.
        /// </summary>
        public int Lock_rotation { get; private set; }

        /// <summary>
        /// Randomize rotation on dummy map
        /// </summary>
        public bool Random_rotation { get; private set; }

        /// <summary>
        /// Use random variation in engine.
        /// </summary>
        public bool Random_variation { get; private set; }
        public Color Map_color { get; private set; }
        public Color Map_color_edge { get; private set; }
        public EntityReference<AmbienceSoundEntity> Ambience_day { get; private set; }
        public EntityReference<AmbienceSoundEntity> Ambience_night { get; private set; }
        public float Ambience_strength { get; private set; }
        public bool Ground_patch_above { get; private set; }
        public float Pollution { get; private set; }
        public EntityReference<TileEntity> Tile_replace { get; private set; }

        public PopAnimationCollection Workers { get; private set; }
        public EntityReference<PopWorkerEntity>[] Walkers { get; private set; }
        public WalkingNodeEntrances Entrances { get; private set; }


        /// <summary>
        /// One CollisionRectangle per rotation
        /// </summary>
        public CollisionRectangle[] Collision { get; protected set; }

        /// <summary>
        /// Through the interface only the unrotated rectangle is exposed.
        /// </summary>
        ICollision ICollisionCheck.Collision => Collision[0];


        public StructureEntity() { }
        /// <summary>
        /// Dummy constructor: workers with no definition, an empty tile reference, two zero-size
        /// rectangles and no entrances.
        /// </summary>
        public StructureEntity(int width, int length)
        {
            Width = width;
            Length = length;
            Workers = new(null);
            PrepareADummy();
            Tile_replace = new("");
            Collision = new CollisionRectangle[]
            {
                new(new VectorRectangle(0f, 0f)),
                new(new VectorRectangle(0f, 0f))
            };
            Entrances = new(new());
        }

        /// <summary>
        /// Load the specified entity definition.
        /// </summary>
        public override void Load(DefValueArray definition, Data data)
        {
            base.Load(definition, data);
            // Ground_patch is assigned by the task queued on ThreadWorker, not by this line
            // directly, so readers can't assume it is set until that task has run.
            ThreadWorker.Tasks.Add(() => Ground_patch = DynamicSprite.Get(SpriteLayer.Background, definition.GetChild("GroundPatch"), data), true);
            Sprite = SpriteEntity.Get(definition.GetChild("Graphics"), data, SpriteLayer.Entity, SpriteLayer.Shape);
            Water_mask = WaterMaskEntity.Get(definition.GetChild("WaterMask"), data);
            Particles = StaticParticleEntity.LoadArray(definition.GetChild("Particles"), data);

            Width = definition.GetInt("width", 1);
            Length = definition.GetInt("length", 1);
            Lock_rotation = definition.GetInt("lock_rotation", -1);
            // Only square footprints read random_rotation; non-square ones keep false, since a 90°
            // turn would change their footprint.
            if (Width == Length)
                Random_rotation = definition.GetBool("random_rotation", false);
            Random_variation = definition.GetBool("random_variation", true);

            Map_color = definition.GetColor("map_color", new(255, 255, 255));
            // The edge colour defaults to the main map colour.
            Map_color_edge = definition.GetColor("map_color_edge", Map_color);
            Ambience_day = new(definition.GetString("ambience_day"));
            Ambience_night = new(definition.GetString("ambience_night"));
            // Strength scales with the footprint: 1.5 on a 2 × 3 building gives 9.
            Ambience_strength = definition.GetFloat("ambience_strength", 1f) * Width * Length;
            Ground_patch_above = definition.GetBool("ground_patch_above");
            Pollution = definition.GetFloat("pollution");
            Tile_replace = new(definition.GetString("tile_replace"));
            Workers = new(definition.GetChild("Workers"));
            Entrances = new(definition);

            // Walkers stay null unless people data is loaded, and OnLoadEnd checks for that.
            if (GameSettings.People_loaded)
            {
                Walkers = EntityReference<PopWorkerEntity>.GetReferenceArray(definition.GetArray("walkers"));
            }

            // Index 0 is the unrotated footprint and index 1 the turned one with sides swapped,
            // each 0.05 short of whole tiles. A 2 × 3 building gives 1.95 × 2.95 and 2.95 × 1.95.
            Collision = new CollisionRectangle[]
            {
                new(new VectorRectangle(Width - 0.05f, Length - 0.05f)),
                new(new VectorRectangle(Length - 0.05f, Width - 0.05f))
            };
        }

        public override void OnLoadEnd(Data data)
        {
            base.OnLoadEnd(data);
            Tile_replace.Get(data);
            Workers.OnLoadEnd(data);
            Ambience_day.Get(data);
            Ambience_night.Get(data);
            if (Walkers != null)
                for (int i = 0; i < Walkers.Length; i++)
                {
                    Walkers[i].Get(data);
                    // A walker name that doesn't resolve fails the whole load.
                    if (Walkers[i].Entity == null) throw new LoadingException(this, "Walker was not found.");
                }
        }

        public override void CheckIntegrity()
        {
            base.CheckIntegrity();
            // A zero or negative width or length from the definition is rejected here.
            if (Width <= 0) throw new LoadingException(this, "Structure width must be > 0.");
            if (Length <= 0) throw new LoadingException(this, "Structure length must be > 0.");
        }
    }
}
