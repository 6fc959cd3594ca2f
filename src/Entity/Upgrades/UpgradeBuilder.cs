/*
 * Turns an upgrade definition into an IUpgrade object, choosing the class from the definition's
 * name.
 */
using STVisual.DefReader;

namespace Sweet_Transit.Entity.Upgrades
{
    public static class UpgradeBuilder
    {
        public static IUpgrade Get(DefValueArray definition)
        {
            // An unknown name returns null, so callers must handle a missing upgrade.
            return definition.Name switch
            {
                "Speed" => new Speed(definition),
                "Capacity" => new Capacity(definition),
                "Amount" => new Amount(definition),
                "Workforce" => new Workforce(definition),
                "RestSpeed" => new RestSpeed(definition),
                "Electricity" => new Electricity(definition),
                "Bonus" => new Bonus(definition),
                _ => null,
            };
        }
    }
}
