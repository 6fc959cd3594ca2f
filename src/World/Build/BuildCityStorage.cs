/*
 * City-building mode for storage. For the first placeable item it builds a dummy CityStorageUser,
 * populates one road info finder from it and keeps another so it can be removed. That kept finder
 * is removed on every Invalidate and before Apply.
 */
using STVisual.Utility;
using Sweet_Transit.Entity;

namespace Sweet_Transit.World.Build
{
    public class BuildCityStorage : BuildCityBuilding
    {
        private CityStorageEntity entity;
        private User.CityStorageUser dummy;
        private RoadInfoFinder remove_info_finder;

        public BuildCityStorage(BuildData build_data, CityStorageEntity entity) : base(build_data, entity)
        {
            this.entity = entity;
        }

        public override void Invalidate()
        {
            base.Invalidate();
            remove_info_finder?.Remove();
            remove_info_finder = null;
        }

        public override void Update()
        {
            if (Main.World.selected.User_parent is not User.CityHallUser city_hall) return;
            base.Update();
            // The preview is only built when the first item can be placed; otherwise the finder
            // from the previous update is left for Invalidate.
            if (!build_data.Items[0].Can_build) return;

            // The dummy uses the first item's tile and direction (cast to byte) and the selected
            // hall's Global_id.
            dummy = new User.CityStorageUser(build_data.Items[0].tile, entity, (byte)build_data.Items[0].direction, city_hall.Global_id);
            dummy.GetFinder(true).PopulateDummy();
            remove_info_finder = dummy.GetFinder(false);
        }

        public override void Apply()
        {
            // Without a parent hall nothing happens; otherwise the preview finder is removed
            // before the real storage is applied.
            if (GetParent() == null) return;
            remove_info_finder?.Remove();
            remove_info_finder = null;
            base.Apply();
        }
    }
}
