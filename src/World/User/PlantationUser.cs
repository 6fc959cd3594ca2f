/*
 * Places a plantation piece of a factory expansion and draws its crops, fence and tile decorations
 * on top of the base drawing. When a non-dummy plantation is created, it may spawn animals and
 * adds one to a built counter in the world's shared Plantations threshold array. Destroying a
 * non-dummy plantation removes one from that same counter, so each create must be paired with a
 * destroy. All drawing and creation paths read entity_plantation, which is set by the full
 * constructor or reassigned after loading. Saving writes a type byte ahead of the base data, and
 * loading consumes one byte before passing the stream to the base.
 */
using System;
using Microsoft.Xna.Framework;
using STMG.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.World.Build;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.UIPresets.Factory;
using Sweet_Transit.CustomGraphics.Drawing;
using STMG.Drawing;

namespace Sweet_Transit.World.User
{
    public class PlantationUser : FactoryExpansionUser
    {
        /// <summary>
        /// Cached PlantationEntity view of the settings entity. The parameterless constructor
        /// leaves it unset, so SetData assigns it again from the loaded base entity.
        /// </summary>
        PlantationEntity entity_plantation;
        /// <summary>
        /// Updated by CalculateFence through Mark. DoDraw skips the fence while it reports Masked.
        /// </summary>
        FenceMark fence_mask;

        public PlantationUser () { }
        public PlantationUser (TileUser tile, BuildItemSettings settings, int id_factory, int id_expansion)
            : base (tile, settings, id_factory, id_expansion)
        { entity_plantation = settings.entity as PlantationEntity; }

        protected override void DoDraw (Camera camera, DrawSpriteCollectionLayers layers)
        {
            base.DoDraw (camera, layers);
            // Growth is only drawn when the entity defines at least one grow location. The same
            // test guards the ghost and build-mode paths.
            if (entity_plantation.Growth.Grow_locations.Length != 0) entity_plantation.Growth.Draw (this, camera, layers);
            if (entity_plantation.Has_fence && !fence_mask.Masked) fence_mask.Draw (this, entity_plantation, camera, layers);
            // Tile decorations are drawn only when the entity asks for them, and a null decoration
            // collection is skipped.
            if (entity_plantation.Draw_tile_decorations && tile.Visual_entity.Decoration != null) foreach (var deco in tile.Visual_entity.Decoration) deco.Draw (camera, layers, tile);
        }

        public override void DrawGhost (Camera camera, DrawSpriteCollectionLayers layers, Color color)
        {
            base.DrawGhost (camera, layers, color);
            var plantation = (PlantationEntity) entity;
            // With no sprite of its own, the ghost is drawn as frame 0 of the first animal's idle
            // animation, so Animals must hold at least one entry here.
            if (entity.Sprite == null && plantation.Animals != null) plantation.Animals[0].Entity.Idle.GetDrawSprite (0, 0, 0).Draw (layers[(int) DrawLayers.ShadowsRailsMiddle], camera.WorldToScreen (position), color, camera.Zoom);
            if (entity_plantation.Growth.Grow_locations.Length != 0) entity_plantation.Growth.DrawGhost (this, camera, layers, color);
        }

        protected override void DoDrawBuildMode (Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
        {
            // The base helper picks the tint from the owning factory, the build id and this user.
            var color = GetBuildModeColor (Factory, build_id, this);
            var plantation = (PlantationEntity) entity;
            if (entity.Sprite != null) entity.Sprite.GetDrawSprite (Variation, Direction, ChunkDrawHelper.direction_sprite).Draw (layers[(int) DrawLayers.EntityMiddle], camera.WorldToScreen (position), color, camera.Zoom);
            else if (plantation.Animals != null) plantation.Animals[0].Entity.Idle.GetDrawSprite (0, 0, 0).Draw (layers[(int) DrawLayers.EntityMiddle], camera.WorldToScreen (position), color, camera.Zoom);
            if (entity_plantation.Growth.Grow_locations.Length != 0) entity_plantation.Growth.DrawBuildMode (this, camera, layers, color);
            // Shows the connection problem icon over any plantation that reports it is not
            // connected.
            if (!Connects) UIPresets.WorldProblemIcons.Connection (this, camera, layers);
        }

        // ----------------------------------

        public override void OnCreate (TileUser tile)
        {
            base.OnCreate (tile);
            // Dummy entities get no animals and are left out of the threshold count.
            if (entity.Dummy) return;
            // Seed taken from position, so the same spot always gives the same result. Example:
            // X=10, Z=5 gives 32+7=39, then 39*21%48=3, and 3/48=0.0625. That beats an
            // Animals_chance of 0.5, so CreateAnimal gets 39, 40 and so on, once per animal.
            int random = (int) (position.X * 3.2 + position.Z * 1.4);
            if (entity_plantation.Animals_chance > 0 && (random * 21 % 48) / 48f < entity_plantation.Animals_chance) for (int i = 0; i < entity_plantation.Animals_count; i++) CreateAnimal (random ++);
            // The Plantations array is shared world state, so the increment is made under a lock
            // on it. DoDestroy undoes it the same way.
            lock (Main.World.threshold.Plantations) Main.World.threshold.Plantations[entity.Threshold_id].Built ++;
        }

        /// <summary>
        /// Places an animal within ±0.4 of the plantation on X and Z and picks its type from random
        /// modulo the number of animals. Example: random=39 gives 39*17%58=25, so X moves by
        /// 25/58*0.8-0.4≈-0.055. It also gives 39*12%38=12, so Z moves by ≈-0.147.
        /// </summary>
        public void CreateAnimal (int random = 0)
        {
            // Animals are stored on the factory, so a plantation without one creates nothing.
            if (Factory == null) return;
            var pos = position + new Vector3 ((random * 17 % 58) / 58f * 0.8f - 0.4f, 0f, (random * 12 % 38) / 38f * 0.8f - 0.4f);
            var animal_entity = entity_plantation.Animals[random % entity_plantation.Animals.Length].Entity;
            var animal = new AnimalUser (pos, animal_entity, this);
            // The list is created lazily under a lock on the factory, so two threads cannot each
            // create one. It starts with capacity 8.
            lock (Factory) { if (Factory.animals == null) Factory.animals = new ThreadSafeUserArray<AnimalUser> (8); }
            Factory.animals.Add (animal);
        }

        // ----------------------------------

        protected override void DoDestroy ()
        {
            base.DoDestroy ();
            if (entity.Dummy) return;
            lock (Main.World.threshold.Plantations) Main.World.threshold.Plantations[entity.Threshold_id].Built --;
        }

        // ----------------------------------

        public void CalculateFence ()
        {
            // Only fenced plantations compute the mask, using the tile and the factory.
            if (entity_plantation.Has_fence) fence_mask.Mark (tile, Factory);
        }

        // ----------------------------------

        public override UIPresets.ContextTemplate GetContextControl () => new FactoryExpansionContext (this);

        /// <summary>
        /// Ctrl+Q gives every plantation expansion of this factory, this one included, the current
        /// direction before base control handling runs.
        /// </summary>
        public override void UpdateControl ()
        {
            // Copy by direction from same factory type
            if (Main.keys.GetKey (Microsoft.Xna.Framework.Input.Keys.Q, KeyState.Pressed) && Main.keys.Ctrl)
                for (int i = 0; i < Factory.Settings.Expansion.Count; i ++)
                    if (Factory.Settings.Expansion[i] is PlantationUser plantation)
                        plantation.Direction = Direction;

            base.UpdateControl ();
        }

        // ----------------------------------

        protected override Type GetEntityType ()
            => typeof (PlantationEntity);

        // ----------------------------------

        public override void GetData (SavingHeader header, SavingStream stream)
        {
            // The type tag is written before the base data.
            stream += (byte) UserID.Plantation;

            base.GetData (header, stream);
        }

        public override void SetData (SavingHeader header, ReadingStream stream)
        {
            // Reads one byte ahead of the base data and does not use it.
            byte variation = stream;

            base.SetData (header, stream);
            
            // Restores the cached cast, which the parameterless constructor left unset.
            entity_plantation = entity as PlantationEntity;
        }
    }
}
