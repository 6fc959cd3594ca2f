/*
 * Places service buildings, but only while a city hall is selected. After the base preview, a
 * buildable first item gets a dummy service building whose finder is populated as a preview. A
 * second finder from the dummy is kept, and Invalidate and Apply call Remove on it and drop it.
 */
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;
namespace Sweet_Transit.World.Build;

public class BuildServiceBuilding : BuildCityBuilding
{
    private ServiceBuildingEntity entity;
    private ServiceBuildingUser dummy;
    private RoadInfoFinder remove_info_finder;
    public BuildServiceBuilding(BuildData build_data, ServiceBuildingEntity entity) : base(build_data, entity)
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
        if (Main.World.selected.User_parent is not CityHallUser isCityHall)
            return;
        base.Update();
        if (!build_data.Items[0].Can_build)
            return;
        dummy = new ServiceBuildingUser(build_data.Items[0].tile, entity, (byte)build_data.Items[0].direction, isCityHall.Global_id);
        dummy.GetFinder(true).PopulateDummy();
        remove_info_finder = dummy.GetFinder(false);
    }
    public override void Apply()
    {
        // Without a parent, Apply returns before removing the kept finder.
        if (GetParent() == null)
            return;
        remove_info_finder?.Remove();
        remove_info_finder = null;
        base.Apply();
    }
}
