/*
 * Reads the entrance circles, their connections and a variation count from a definition, but only
 * when GameSettings.People_loaded is set.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using STVisual.DefReader;

namespace Sweet_Transit.Entity
{
    public class WalkingNodeEntrances
    {
        public Vector4[] Circles { get; private set; }
        public int[] Connections { get; private set; }
        public int Variations { get; private set; }

        public WalkingNodeEntrances(DefValueArray definition)
        {
            // When it is not set, all three keep their defaults: the arrays stay null and
            // Variations is 0 rather than 1.
            if (!GameSettings.People_loaded)
                return;
            Circles = definition.GetVector4Array("entrances");
            Connections = definition.GetIntArray("entrance_connections");
            Variations = definition.GetInt("entrance_variations", 1);
        }
    }
}
