/*
 * Plays a fixed set of particle emitters at one world position and then removes itself.
 * ParticleCollectionItem pairs a ParticleEntity with one DynamicParticleUser per emitter and
 * passes Draw, Update and seeding to each, using the entity's emitter settings at the same index.
 * ParticleCollectionUser adds itself to its tile's dynamic list, converts the item's spawn and
 * life times into timer units by multiplying by 60, and counts both down while drawing. Emitters
 * spawn at full strength while the spawn timer is positive, and the object queues its own
 * destruction once the total timer runs out.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using STMG.Utility;
using Sweet_Transit.Entity;
using STMG.Drawing;
using Sweet_Transit.World.Build;

namespace Sweet_Transit.World.User
{
    public struct ParticleCollectionItem
    {
        private ParticleEntity entity;
        private DynamicParticleUser[] particles;
        public ParticleCollectionItem(ParticleEntity entity)
        {
            this.entity = entity;
            // A null Particles array gives an empty collection, so every loop below does nothing.
            particles = new DynamicParticleUser[entity.Particles == null ? 0 : entity.Particles.Length];
            
            for(int a = 0; a < particles.Length; a++)
            {
                particles[a] = new DynamicParticleUser(entity.Particles[a], 0);
            }
        }
        public void Draw(Camera camera, DrawSpriteCollectionLayers layers, byte layer_offset)
        {
            for(int a = 0; a < particles.Length; a++)
            {
                // Layers are 22 and 7 shifted by layer_offset, so an offset of 1 draws on 23 and
                // 8.
                particles[a].Draw(camera, layers, entity.Particles[a], (byte)(22 + layer_offset), (byte)(7 + layer_offset), 0f, DrawFlag.None, 1f);
            }
        }
        public void Update(Vector3 position, float strength)
        {
            for (int a = 0; a < particles.Length; a++)
            {
                particles[a].Update(entity.Particles[a], position, 0f, strength ,0f);
            }
        }
        public void SetSeed(int seed)
        {
            for(int a = 0; a < particles.Length; a++)
            { 
                // Each emitter gets a consecutive seed wrapped to a byte, so seed 255 gives 255,
                // 0, 1 for three emitters.
                particles[a].seed = (byte)((seed + a) % 256);
            }
        }
        public float GetLife()
        {
            float max = 0;
            for(int a = 0; a <  particles.Length; a++)
            {
                max = Max(max, entity.Particles[a].life);
            }
            return max;
        }
        public float GetSpawm()
        {
            float max = 0;
            for(int a = 0; a < particles.Length; a++)
            {
                // For each emitter the spawn span is max_emission_time times count / spawn_count,
                // and the longest span is returned.
                max = Max(max, entity.Particles[a].max_emission_time * (entity.Particles[a].count / entity.Particles[a].spawn_count)); 
            }
            return max;
        }
        private float Max(float a, float b)
        {
            return a > b ? a : b;
        }
    }
    class ParticleCollectionUser : WorldUser
    {
        //Tile
        private int tile_id;

        //Update
        private float timer, spawn_timer;

        //Draw
        readonly ParticleCollectionItem particles;
        byte layer_offset;

        public override EntityWithCost Cost_entity => null;

        private ParticleCollectionUser(Vector3 position, TileUser tile, ParticleCollectionItem particles, float timer_offset = 0, byte layer_offset = 0) : base(position, tile)
        {
            // OnCreate runs before the fields are set, because it only touches the tile's dynamic
            // list.
            OnCreate(tile);
            this.particles = particles;
            this.layer_offset = layer_offset;
            // Example: spawn 1 and life 2 with no offset give spawn_timer 60 and timer 180, so
            // emission stops at 60 and removal comes at 180.
            spawn_timer = GetSpawn() + timer_offset;
            timer = GetLife() + spawn_timer;
            // Emitter seeds are derived from the tile's variation.
            particles.SetSeed(tile.Variation);
        }
        public static ParticleCollectionUser Create(Vector3 position, TileUser tile, ParticleCollectionItem particles, float timer_offset = 0, byte layer_offset = 0)
        {
            return new ParticleCollectionUser(position, tile, particles, timer_offset, layer_offset);
        }

        protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
        {
           DrawInternal(camera, layers);
        }
        protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
        {
            DrawInternal(camera, layers);
        }
        private void DrawInternal(Camera camera, DrawSpriteCollectionLayers layers)
        {
            // Both timers advance by the world's frame speed inside drawing, so they only run
            // while the collection is drawn.
            timer -= Main.World.time.Frame_speed;
            spawn_timer -= Main.World.time.Frame_speed;
            if(timer <= 0)
            {
                Main.World.remove_tasks.Add(DoDestroy, true);
                return;
            }

            // particles is a readonly struct field, so methods are called on a local copy, which
            // refers to the same particle array.
            ParticleCollectionItem item_main = particles;
            item_main.Draw(camera, layers, layer_offset);
            
            item_main = particles;
            // Strength is 1 while spawn_timer is positive and 0 after it runs out.
            float spawn_strength = spawn_timer > 0f ? 1f : 0f;
            item_main.Update(position, spawn_strength);
        }

        private float GetLife()
        {
            return particles.GetLife() * 60;
        }
        private float GetSpawn()
        {
            return particles.GetSpawm() * 60;
        }
        private float Max(float a, float b)
        {
            return a > b ? a : b;
        }
        public override void OnCreate(TileUser tile)
        {
            base.OnCreate(tile);
            tile_id = tile.dynamic_objects.Add(this);
        }
        protected override void DoDestroy()
        {
            // Guards against a second removal, because after the first call tile_id is -1.
            if (tile_id == -1)
                return;
            tile.dynamic_objects.RemoveAt(tile_id);
            tile_id = -1;
        }
        public override bool CheckIfValid()
        {
            return true;
        }
        public override void SetData(SavingHeader header, ReadingStream stream)
        {

        }
        public override void GetData(SavingHeader header, SavingStream stream)
        {

        }
    }
}
