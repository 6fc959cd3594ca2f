/*
 * Pairs a byte id with a named biome reference. The name is resolved in OnLoadEnd, and CompareTo
 * orders links by id, so Array.Sort leaves them in ascending id order.
 */
using System;
using Sweet_Transit.GameData;
using STVisual.Utility;

namespace Sweet_Transit.Entity.AdvancedTerrain
{
    /// <summary>
    /// Holds a link to a threshold id and a biome entity.
    /// </summary>
    internal struct BiomeLink : IComparable<BiomeLink>
    {
        public byte id;
        public EntityReference<BiomeEntity> link;

        public BiomeLink(string id, string name)
        {
            // The parsed number must fit 0 to 255 to survive the byte cast.
            this.id = (byte)EquationParser.GetInt(id);
            link = new EntityReference<BiomeEntity>(name);
        }

        public void OnLoadEnd(Data data)
        {
            link.Get(data);
        }

        public int CompareTo(BiomeLink item)
        {
            return id.CompareTo(item.id);
        }
    }
}
