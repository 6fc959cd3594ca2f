/*
 * Upgrade contract: Calculate takes UpgradeValues and an efficiency factor, and OnLoadEnd receives
 * the loaded data.
 */
using Sweet_Transit.GameData;

namespace Sweet_Transit.Entity.Upgrades
{
    public interface IUpgrade
    {
        void Calculate(UpgradeValues values, float efficiency);
        void OnLoadEnd(Data data);
    }
}
