/*
 * City decoration type that carries goods storage and tree growth spots. The sized constructor
 * starts both as empty arrays. Load replaces them from the Storage and Trees sections, and
 * OnLoadEnd then resolves each storage container and the tree locations.
 */
using Sweet_Transit.Entity.Goods;
using STVisual.DefReader;

namespace Sweet_Transit.Entity
{
    public class CityDecorationEntity : CityBuildingEntity
    {
        public GoodsContainerEntity[] Storage { get; private set; }
        public TreeGrowLocations[] Growth { get; private set; }

        public CityDecorationEntity() { }

        public CityDecorationEntity(int width, int height) : base(width, height)
        {
            Storage = new GoodsContainerEntity[0];
            Growth = new TreeGrowLocations[0];
        }

        public override void Load(DefValueArray definition, GameData.Data data)
        {
            base.Load(definition, data);

            Storage = GoodsContainerEntity.GetArrayValues(definition.GetChild("Storage"));
            Growth = TreeGrowLocations.Get(definition.GetChild("Trees"));
        }

        public override void OnLoadEnd(GameData.Data data)
        {
            base.OnLoadEnd(data);

            for (int i = 0; i < Storage.Length; i++)
                Storage[i].OnLoadEnd(data);

            TreeGrowLocations.OnLoadEnd(Growth, data);
        }

        /// <summary>
        /// Free only for the first one built when First_is_free is set; removal is free while
        /// exactly one exists in the City_decorations count.
        /// </summary>
        public override bool IsFree()
        {
            return First_is_free && Main.World.threshold.City_decorations[Threshold_id].Built == 0;
        }

        public override bool IsFreeRemove()
        {
            return First_is_free && Main.World.threshold.City_decorations[Threshold_id].Built == 1;
        }
    }
}
