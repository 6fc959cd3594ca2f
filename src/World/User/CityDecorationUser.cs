/*
 * Represents a city building that needs no connection and draws no problem icons, and shows tree
 * grow locations in every draw mode. Once attached to a city, it raises the built counters in both
 * the world and city thresholds, adds its storage capacity to the city's goods, and sets its
 * worker figures to the entity limit. DoDestroy reverses the counters and the capacity before the
 * base cleanup runs.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.Entity;
using Sweet_Transit.World.Build;
using Sweet_Transit.UIPresets;
using Sweet_Transit.CustomGraphics.Drawing;
using STMG.Utility;
using STMG.Drawing;

namespace Sweet_Transit.World.User
{
    public class CityDecorationUser : CityBuildingUser
    {
        /// <summary>
        /// Typed view of entity; set in the constructor and again in SetData, because the
        /// parameterless constructor leaves it unset.
        /// </summary>
        CityDecorationEntity Entity;

        public override bool Needs_connection => false;

        public CityDecorationUser() { }
        public CityDecorationUser(TileUser tile, BuildItemSettings settings, int id_city)
            : base(tile, settings, id_city)
        {
            Entity = (CityDecorationEntity)settings.entity;
        }
        
        protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
        {
            base.DoDraw(camera, layers);

            TreeGrowLocations.Draw(Entity.Growth, this, camera, layers);
        }
        protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
        {
            Color build_mode = GetBuildModeColor(build_id);

            DrawBuildMode(camera, layers, build_mode);
            DrawProblems(camera, layers);
            TreeGrowLocations.DrawBuildMode(Entity.Growth, this, camera, layers, build_mode);
        }
        public override void DrawGhost(Camera camera, DrawSpriteCollectionLayers layers, Color color)
        {
            base.DrawGhost(camera, layers, color);
            TreeGrowLocations.DrawGhost(Entity.Growth, this, camera, layers, color);
        }

        protected override void DrawProblems(Camera camera, DrawSpriteCollectionLayers layers)
        { }

        protected override void AfterCityAdded()
        {
            base.AfterCityAdded();

            // The world lock guards both the world counter and the city counter.
            lock (Main.World.threshold.City_decorations)
            {
                Main.World.threshold.City_decorations[entity.Threshold_id].Built++;
                City.Threshold.City_decorations[entity.Threshold_id].Built++;
            }

            for (int i = 0; i < Entity.Storage.Length; i++)
                City.AddGoodsCapacity((GoodsEntity)Entity.Storage[i].Goods, Entity.Storage[i].Capacity);

            // Decorations always show their full worker limit as figures, without looking for
            // workers.
            workers = entity.Workers.Limit;
        }
        protected override void DoDestroy()
        {
            // Capacity is removed only while the city exists and is not destroyed. Everything here
            // runs before base.DoDestroy, which sets Id_city to -1 and so stops City from
            // resolving.
            if (City != null && City.destroyed == false)
                for (int i = 0; i < Entity.Storage.Length; i++)
                    City.AddGoodsCapacity((GoodsEntity)Entity.Storage[i].Goods, -Entity.Storage[i].Capacity);

            lock (Main.World.threshold.City_decorations)
            {
                Main.World.threshold.City_decorations[entity.Threshold_id].Built--;
                if (City != null)
                    City.Threshold.City_decorations[entity.Threshold_id].Built--;
            }

            base.DoDestroy();
        }

        public override ContextTemplate GetContextControl()
        {
            return new ContextTemplate().Construct(entity.Translated_name, entity, 1);
        }

        protected override Type GetEntityType()
        {
            return typeof(CityDecorationEntity);
        }

        /// <summary>
        /// Adds each storage entry's capacity to the city, the same amount AfterCityAdded adds.
        /// </summary>
        public override void RecalculateStorage()
        {
            for (int i = 0; i < Entity.Storage.Length; i++)
                City.AddGoodsCapacity((GoodsEntity)Entity.Storage[i].Goods, Entity.Storage[i].Capacity);
        }

        public override void GetData(SavingHeader header, SavingStream stream)
        {
            stream += (byte)SavingIdentifier.CityDecoration;

            base.GetData(header, stream);
        }

        public override void SetData(SavingHeader header, ReadingStream stream)
        {
            // Consumes the CityDecoration tag byte written by GetData before the base data.
            _ = (byte)stream;

            base.SetData(header, stream);

            Entity = (CityDecorationEntity)entity;
        }
    }
}
