/*
 * Builds the context panel for a station platform. When the platform entity has storage, each
 * storage entry is wrapped in a Capacity and listed under a fuel-storage heading through the
 * warehouse expansion tooltip helper. With no storage, the base body is returned unchanged.
 */
namespace Sweet_Transit.UIPresets.Station
{
    internal class StationPlatformContext : ContextTemplate
    {
        private World.User.StationPlatformUser user;
        public StationPlatformContext(World.User.StationPlatformUser user)
        {
            this.user = user;
            Construct(user.Entity.Translated_name, user.Entity, 1);
        }

        protected override STMG.UI.Control.IControl GetBody()
        {
            if (user.Entity.Storage.Length == 0)
            {
                return base.GetBody();
            }
            ContextList _list = new ContextList();
            Entity.Upgrades.Capacity[] _capacities = new Entity.Upgrades.Capacity[user.Entity.Storage.Length];
            for (int i = 0; i < _capacities.Length; i++)
            {
                _capacities[i] = new Entity.Upgrades.Capacity(user.Entity.Storage[i]);
            }
            Tooltips.WarehouseExpansionTooltip.GetStorage(_list, _capacities, LabelPresets.Color_gold, 0, -1, Main.data.Localization.GetGeneral("fuel_storage"));
            return _list.GetControl();
        }
    }
}
