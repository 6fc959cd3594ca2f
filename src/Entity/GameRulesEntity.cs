/*
 * Holds named references to the game's threshold, day-time and city-name entities: Load reads and
 * trims the three names, and OnLoadEnd resolves them against the loaded data, so the properties
 * only point at entities after OnLoadEnd.
 */
using STVisual.DefReader;
using Sweet_Transit.GameData;

namespace Sweet_Transit.Entity
{
    public class GameRulesEntity : EntityBase
    {
        public EntityReference<ThresholdEntity> Threshold
        {
            get; private set;
        }

        public EntityReference<DayTimeEntity> Day_time
        {
            get; private set;
        }

        public EntityReference<CityNamesEntity> City_names
        {
            get; private set;
        }

        public override void Load(DefValueArray definition, Data data)
        {
            base.Load(definition, data);

            // Missing keys become empty names, and Trim removes surrounding whitespace before the
            // name is looked up.
            Threshold = new EntityReference<ThresholdEntity>(definition.GetString("threshold", "").Trim());
            Day_time = new EntityReference<DayTimeEntity>(definition.GetString("day_time", "").Trim());
            City_names = new EntityReference<CityNamesEntity>(definition.GetString("city_names", "").Trim());
        }

        public override void OnLoadEnd(Data data)
        {
            base.OnLoadEnd(data);

            // Each reference is resolved only now, once all entities have loaded.
            Threshold.Get(data);
            Day_time.Get(data);
            City_names.Get(data);
        }
    }
}
