/*
 * City storage building type with goods containers, an optional upgrade to another storage type, a
 * limit on commercial buildings and a road connection range. OnLoadEnd resolves the upgrade, flags
 * its target as upgradable and resolves each container. CheckIntegrity then requires a road range
 * of at least one and an upgrade with the same footprint.
 */
using Sweet_Transit.GameData;
using Sweet_Transit.Entity.Goods;
using STVisual.DefReader;
using Microsoft.Xna.Framework;
using System;
using System.Text;

namespace Sweet_Transit.Entity
{
    public class CityStorageEntity : CityBuildingEntity
    {
        public EntityReference<CityStorageEntity> Upgrade { get; private set; }

        public GoodsContainerEntity[] Storage { get; private set; }

        public int Commercial_limit { get; private set; }

        /// <summary>
        /// Range where roads are going to be connected to storage.
        /// </summary>
        public int Road_range { get; private set; }

        public CityStorageEntity() { }

        public CityStorageEntity(int width, int height) : base(width, height)
        {
            Storage = new GoodsContainerEntity[0];
        }

        public override void Load(DefValueArray definition, GameData.Data data)
        {
            base.Load(definition, data);

            Upgrade = new EntityReference<CityStorageEntity>(definition.GetString("upgrade"));

            Storage = GoodsContainerEntity.GetArrayValues(definition.GetChild("Storage"));

            // Defaults to one; negative values are clamped to zero.
            Commercial_limit = definition.GetInt("commercial_limit", 1);
            if (Commercial_limit < 0)
                Commercial_limit = 0;

            // Not clamped here; a value below one is rejected in CheckIntegrity.
            Road_range = definition.GetInt("road_range", 1);
        }

        public override void OnLoadEnd(GameData.Data data)
        {
            base.OnLoadEnd(data);

            Upgrade.Get(data);

            if (Upgrade.Entity != null)
                Upgrade.Entity.can_be_upgraded_to = true;

            for (int i = 0; i < Storage.Length; i++)
                Storage[i].OnLoadEnd(data);
        }

        public override void CheckIntegrity()
        {
            base.CheckIntegrity();

            if (Road_range < 1)
                throw new LoadingException(this, "Range cannot be smaller than 1.");

            if (Upgrade.Entity != null)
            {
                // Width and Length must both match, so a 2 by 3 storage can only upgrade to
                // another 2 by 3.
                if (Upgrade.Entity.Width != Width || Upgrade.Entity.Length != Length)
                    throw new LoadingException(this, "Upgrade needs to be the same width and length");
            }
        }

        /// <summary>
        /// The first copy of this storage type is free when First_is_free is set; removal is free
        /// while exactly one exists.
        /// </summary>
        public override bool IsFree()
        {
            return First_is_free && Main.World.threshold.City_storage[Threshold_id].Built == 0;
        }

        public override bool IsFreeRemove()
        {
            return First_is_free && Main.World.threshold.City_storage[Threshold_id].Built == 1;
        }
    }
}
