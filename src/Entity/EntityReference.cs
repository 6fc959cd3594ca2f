/*
 * Stands for an entity by name until it can be resolved against the loaded game data, then caches
 * the resolved object so the lookup runs only once.
 */
using System;
using Microsoft.Xna.Framework;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity.Goods;
namespace Sweet_Transit.Entity
{
    public class EntityReference<T> where T : EntityBase
    {
        readonly string name;
        T entity;

        public T Entity
        {
            get { return entity; }
        }

        public string Name
        {
            get { return name; }
        }

        public EntityReference(string name)
        {
            this.name = name;
        }

        public EntityReference(T entity)
        {
            this.entity = entity;
        }

        /// <summary>
        /// Resolves and caches on the first call. A named reference that cannot be found throws,
        /// while one with a null name and no entity returns null. Entity and the implicit
        /// conversion read only the cache, so they stay null until Get has run.
        /// </summary>
        public T Get(GameData.Data data)
        {
            if (entity == null)
                entity = (T)data.GetByName(name);
            if (entity == null && name != null)
                throw new GameData.LoadingException("Entity was not found:" + name);
            return entity;
        }

        public static EntityReference<T>[] GetReferenceArray(string[] names, int max = 0)
        {
            if (names == null) return null;
            // A max of 0, or one larger than the number of names, takes all names. For example, 5
            // names with max 3 yields references to the first 3, each trimmed.
            if (names.Length < max || max == 0) max = names.Length;//Default is all elements;
            EntityReference<T>[] result = new EntityReference<T>[max];
            for (int i = 0; i < max; i++)
                result[i] = new EntityReference<T>(names[i].Trim());
            return result;
        }

        public static EntityReference<T>[] GetReferenceArray(STVisual.DefReader.DefValueArray parent, int max = 0)
        {
            // Unlike the string overload, a missing block yields an empty array instead of null,
            // so callers can loop without a null check.
            if (parent == null) return Array.Empty<EntityReference<T>>();
            if (parent.Children.Count < max || max == 0) max = parent.Children.Count;//Default is all elements;
            EntityReference<T>[] result = new EntityReference<T>[max];
            for (int i = 0; i < max; i++)
                result[i] = new EntityReference<T>(parent.Children[i].Name.Trim());
            return result;
        }

        public static implicit operator T(EntityReference<T> reference)
        {
            return reference.Entity;
        }
    }
}
