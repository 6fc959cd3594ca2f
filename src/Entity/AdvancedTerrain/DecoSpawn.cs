/*
 * Spawn entry for a decoration that is stored by name first and bound to its entity once all data
 * has loaded.
 */
using Sweet_Transit.GameData.DefReader;
using STVisual.DefReader;
using Sweet_Transit.GameData;

namespace Sweet_Transit.Entity.AdvancedTerrain
{
    public class DecoSpawn : BaseSpawn
    {
        private string name;
        public IDecoEntity Item { get; private set; }

        public DecoSpawn(DefValueArray definition) : base(definition)
        {
            name = definition.Name;
        }

        /// <summary>
        /// Built directly from an entity with an empty definition; OnLoadEnd still looks the item
        /// up again through that entity's name.
        /// </summary>
        public DecoSpawn(IDecoEntity item) : base(new DefValueArray())
        {
            name = item.Entity.name;
            Item = item;
        }

        public static DecoSpawn[] Get(DefValueArray definition)
        {
            if (definition == null) return new DecoSpawn[0];
            DecoSpawn[] spawns = new DecoSpawn[definition.Children.Count];
            for (int i = 0; i < spawns.Length; i++)
                spawns[i] = new DecoSpawn(definition.Children[i]);
            return spawns;
        }

        public void SetItem(IDecoEntity item)
        {
            // A null argument leaves the current item in place.
            Item = item ?? Item;
        }

        public void OnLoadEnd(Data data)
        {
            // The cast throws if the named entity exists but is not an IDecoEntity; a missing
            // entity raises the LoadingException below.
            Item = (IDecoEntity)data.GetByName(name);
            if (Item == null)
                throw new LoadingException("Entity was not found:" + name);
        }
    }
}
