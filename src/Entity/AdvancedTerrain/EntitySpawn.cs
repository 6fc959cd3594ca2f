/*
 * Spawn entry for a costed entity of type T. The node name becomes an entity reference that is
 * resolved during OnLoadEnd. Get builds one entry per child node and returns an empty array for a
 * null definition.
 */
using Sweet_Transit.GameData.DefReader;
using STVisual.DefReader;
using Sweet_Transit.GameData;

namespace Sweet_Transit.Entity.AdvancedTerrain
{
    /// <summary>
    /// Spawns an item linked to an Entity.
    /// </summary>
    public class EntitySpawn<T> : BaseSpawn where T : EntityWithCost
    {
        public EntityReference<T> Item { get; private set; }

        public EntitySpawn(DefValueArray definition) : base(definition)
        {
            // The child node's own name, not a value inside it, identifies the entity.
            Item = new EntityReference<T>(definition.Name);
        }

        public static EntitySpawn<T>[] Get(DefValueArray definition)
        {
            if (definition == null) return new EntitySpawn<T>[0];
            EntitySpawn<T>[] spawns = new EntitySpawn<T>[definition.Children.Count];
            for (int i = 0; i < spawns.Length; i++)
                spawns[i] = new EntitySpawn<T>(definition.Children[i]);
            return spawns;
        }

        public void OnLoadEnd(Data data)
        {
            Item.Get(data);
        }
    }
}
