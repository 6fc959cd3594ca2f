/*
 * Loads a threshold definition as one start item plus an array of unlockable items, then wires and
 * checks them in stages. Load builds the items from definition children, and OnLoadEnd resolves
 * their icon, entity, service, gift and threshold references. CheckIntegrity then links each
 * unlockable's Opens names to sibling items, validates the items and merges in the contents of any
 * referenced threshold. It finishes by ordering the unlockables so that an item's sort_id is one
 * plus the sort_ids of the items it opens, largest first. CheckIntegrityCity is a separate pass
 * that requires every listed entity to be a city building, bridge or road and every service to
 * resolve.
 */
using System;
using System.Linq;
using System.Text;

using STVisual.DefReader;
using Sweet_Transit.GameData;
using Sweet_Transit.Entity.Goods;

namespace Sweet_Transit.Entity
{
    public class ThresholdEntity : EntityBase
    {
        public ThresholdItem Start { get; private set; }
        public ThresholdItem[] Unlockables { get; private set; }
        public bool Unlocked { get; private set; }

        public override void Load(DefValueArray definition, GameData.Data data)
        {
            base.Load(definition, data);

            Start = new ThresholdItem(definition.GetChild("Start"), data);
            Unlockables = ThresholdItem.GetArray(definition.GetChild("Unlocks"), data);

            // Defaults to false when the key is missing; the private setter means nothing outside
            // this class changes it after loading.
            Unlocked = definition.GetBool("unlocked", false);
        }

        public override void OnLoadEnd(GameData.Data data)
        {
            base.OnLoadEnd(data);
            // Start is never null: the ThresholdItem constructor accepts a missing Start child,
            // and GetArray returns an empty array for a missing Unlocks child, so neither step
            // needs a null check.
            Start.OnLoadEnd(data);

            for (int i = 0; i < Unlockables.Length; i++)
            {
                Unlockables[i].OnLoadEnd(data);
            }
        }

        public override void CheckIntegrity()
        {
            base.CheckIntegrity();

            // Start takes the shorter check, which does not link Opens or test Wealth_capacity,
            // and it is left out of the sorting below.
            Start.CheckIntegrity();
            // Every unlockable must be linked before any sort offset is computed, because
            // CalculateSortOffset follows Opens[i].item, which CheckIfOpens fills in; an unlinked
            // entry still holds a null item.
            for (int i = 0; i < Unlockables.Length; i++)
            {
                Unlockables[i].CheckIntegrity(i, Unlockables);
            }

            // CalculateSortOffset recurses into opened items and stores its result, so any call
            // order gives the same values. Example: C opens nothing (1), B opens C (1 + 1 = 2), A
            // opens B and C (1 + 2 + 1 = 4).
            for (int i = 0; i < Unlockables.Length; i++)
            {
                Unlockables[i].CalculateSortOffset();
            }
            // CompareTo compares the other item's sort_id against this one's, so the sort is
            // descending: with the example values the order becomes A, B, C.
            Array.Sort(Unlockables);
        }

        public void CheckIntegrityCity()
        {
            Start.CheckIntegrityCity();
            for (int i = 0; i < Unlockables.Length; i++)
            {
                Unlockables[i].CheckIntegrityCity();
            }
        }
    }

    /// <summary>
    /// One step of a threshold: what it shows, what it grants (entities, services, goods gifts,
    /// coins, wealth capacity) and which sibling items it opens.
    /// </summary>
    public class ThresholdItem : IComparable
    {
        public EntityReference<EntityWithIcon> Icon { get; protected set; }
        public string Name { get; private set; }
        public string Header { get; private set; }
        public string Info { get; private set; }

        public ThresholdItemLink[] Opens { get; private set; }
        public EntityReference<EntityWithCost>[] Entities { get; private set; }
        public EntityReference<ServiceEntity>[] Services { get; private set; }
        public GoodsCost[] Gifts { get; private set; }
        public ThresholdConditionEntity Condition { get; private set; }

        public int Coins_gift { get; private set; }
        public bool Upkeep { get; private set; }
        public int Wealth_capacity { get; private set; }

        /// <summary>
        /// Mutable state set after loading; sort_id is filled in by CalculateSortOffset, while
        /// unlocked is not assigned anywhere in this class.
        /// </summary>
        public int unlocked;
        public int sort_id;
        /// <summary>
        /// Receives the start item and every unlockable of a referenced threshold, in that order,
        /// as LoadReference merges them.
        /// </summary>
        public STVisual.Utility.GrowArray<ThresholdItem> Past_unlocks { get; private set; }
        /// <summary>
        /// Names another threshold whose items are folded into this one. OnLoadEnd drops it if it
        /// does not resolve, and LoadReference clears it after merging, so the merge runs at most
        /// once per item.
        /// </summary>
        private EntityReference<ThresholdEntity> reference;

        public ThresholdItem(DefValueArray definition, Data data)
        {
            // A missing definition still yields empty Entities, Services and Gifts arrays so callers
            // can loop over them, but Opens, Icon and Past_unlocks stay null.
            if (definition == null)
            {
                Entities = new EntityReference<EntityWithCost>[0];
                Services = new EntityReference<ServiceEntity>[0];
                Gifts = new GoodsCost[0];
                return;
            }

            Icon = new EntityReference<EntityWithIcon>(definition.GetString("icon", null));
            Name = definition.Name;
            Header = definition.GetString("header", null);
            Info = definition.GetString("info", null);

            Entities = EntityReference<EntityWithCost>.GetReferenceArray(definition.GetChild("Entities"));
            Services = EntityReference<ServiceEntity>.GetReferenceArray(definition.GetChild("Services"));
            Gifts = GoodsCost.GetArray(definition.GetChild("Gifts"));
            Wealth_capacity = definition.GetInt("wealth_capacity", 0);
            Coins_gift = definition.GetInt("coins_gift", 0);
            Upkeep = definition.GetBool("upkeep", false);

            DefValueArray opens = definition.GetChild("Opens");
            // A missing Opens child leaves Opens null, which CheckIntegrity and
            // CalculateSortOffset treat as opening nothing. The names are trimmed here and later
            // compared exactly with sibling Name values.
            if (opens != null)
            {
                Opens = new ThresholdItemLink[opens.Children.Count];
                for (int i = 0; i < Opens.Length; i++)
                {
                    Opens[i] = new ThresholdItemLink()
                    {
                        name = opens.Children[i].Name.Trim(),
                    };
                }
            }

            DefValueArray condition = definition.GetChild("Condition");
            if (condition != null)
            {
                Condition = new ThresholdConditionEntity(condition);
            }

            reference = new EntityReference<ThresholdEntity>(
                definition.GetString("reference", null));

            // Starts empty with room for 8 and grows as LoadReference adds source items.
            Past_unlocks = new STVisual.Utility.GrowArray<ThresholdItem>(8);
        }

        public void OnLoadEnd(Data data)
        {
            if (Icon != null) Icon.Get(data);
            for (int i = 0; i < Entities.Length; i++)
            {
                Entities[i].Get(data);
            }
            for (int i = 0; i < Services.Length; i++)
            {
                Services[i].Get(data);
            }
            for (int i = 0; i < Gifts.Length; i++)
            {
                Gifts[i].OnLoadEnd(data);
            }

            // If the named threshold cannot be found, the reference is discarded, so the
            // CheckIntegrity passes skip the merge instead of reading a null entity.
            if (reference != null) reference.Get(data);
            if (reference != null && reference.Entity == null)
            {
                reference = null;
            }
        }

        public void CheckIntegrityCity()
        {
            if (Condition != null)
            {
                Condition.CheckIntegrityCity();
            }

            // An entry whose Entity did not resolve is null, fails every type test in CityEntity
            // and is reported as invalid.
            for (int i = 0; i < Entities.Length; i++)
            {
                if (!CityEntity(Entities[i].Entity))
                {
                    throw new LoadingException(Entities[i].Name + 
                        " is a invalid entity for a city.");
                }
            }

            for (int i = 0; i < Services.Length; i++)
            {
                if (Services[i].Entity == null)
                {
                    throw new LoadingException("Could not found " + 
                        Services[i].Name + ".");
                }
            }
        }

        /// <summary>
        /// Uses type tests, so subclasses of these three types also count as city entities.
        /// </summary>
        private bool CityEntity(EntityWithCost entity)
        {
            if (entity is CityBuildingEntity) return true;
            if (entity is BridgeEntity) return true;
            if (entity is RoadEntity) return true;

            return false;
        }

        /// <summary>
        /// Variant without a sibling list; ThresholdEntity calls it for its start item.
        /// </summary>
        public void CheckIntegrity()
        {
            if (Condition != null)
            {
                Condition.CheckIntegrity();
            }

            if (Coins_gift < 0)
            {
                throw new LoadingException("Coins gift cannot be less than 0.");
            }

            if (reference != null)
            {
                LoadReference();
            }
        }

        /// <summary>
        /// Opens names are looked up in all, the unlockables of the same threshold, so an item can
        /// only open a sibling.
        /// </summary>
        public void CheckIntegrity(int id, ThresholdItem[] all)
        {
            if (Condition != null)
            {
                Condition.CheckIntegrity();
            }

            if (Opens != null)
            {
                for (int i = 0; i < Opens.Length; i++)
                {
                    CheckIfOpens(i, all);
                }
            }

            if (Coins_gift < 0)
            {
                throw new LoadingException("Coins gift cannot be less than 0.");
            }

            if (Wealth_capacity < 0)
            {
                throw new LoadingException("Wealth capacity gift cannot be less than 0.");
            }

            if (reference != null)
            {
                LoadReference();
            }
        }
        
        /// <summary>
        /// A missing Unlocks child gives an empty array rather than null.
        /// </summary>
        public static ThresholdItem[] GetArray(DefValueArray definition, Data data)
        {
            if (definition == null) return new ThresholdItem[0];

            ThresholdItem[] result = new ThresholdItem[definition.Children.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = new ThresholdItem(definition.Children[i], data);
            }
            return result;
        }

        /// <summary>
        /// A sort_id above zero means the value was already computed. Setting it to 1 before
        /// recursing also ends the recursion when two items open each other, because the second
        /// sees 1 and returns at once.
        /// </summary>
        public void CalculateSortOffset()
        {
            if (sort_id > 0)
            {
                return;
            }

            sort_id = 1;
            if (Opens == null)
            {
                return;
            }

            for (int i = 0; i < Opens.Length; i++)
            {
                Opens[i].item.CalculateSortOffset();
                sort_id += Opens[i].item.sort_id;
            }
            // Orders this item's links by the same descending sort_id, so the opened item with the
            // largest sort_id comes first.
            Array.Sort(Opens);
        }

        /// <summary>
        /// Compares the other item's sort_id with this one's, the reverse of the usual order, so
        /// Array.Sort puts higher sort_ids first. Anything that is not a ThresholdItem compares as
        /// equal.
        /// </summary>
        public int CompareTo(Object item)
        {
            ThresholdItem threshold_item = item as ThresholdItem;
            if (threshold_item != null)
            {
                return threshold_item.sort_id.CompareTo(this.sort_id);
            }
            return 0;
        }

        /// <summary>
        /// Starts growable lists from this item's current Entities and Services, or empty with room
        /// for 8, so the referenced threshold's contents are appended after this item's own.
        /// </summary>
        private void LoadReference()
        {
            STVisual.Utility.GrowArray<EntityReference<EntityWithCost>> entities;
            if (Entities.Length == 0)
            {
                entities = new STVisual.Utility.GrowArray<EntityReference<EntityWithCost>>(8);
            }
            else
            {
                entities = new STVisual.Utility.GrowArray<EntityReference<EntityWithCost>>(Entities);
            }

            STVisual.Utility.GrowArray<EntityReference<ServiceEntity>> services;
            if (Services.Length == 0)
            {
                services = new STVisual.Utility.GrowArray<EntityReference<ServiceEntity>>(8);
            }
            else
            {
                services = new STVisual.Utility.GrowArray<EntityReference<ServiceEntity>>(Services);
            }

            // The referenced threshold's start item is transferred first, then each of its
            // unlockables in array order.
            TransferEntities(reference.Entity.Start, entities, services);
            for (int i = 0; i < reference.Entity.Unlockables.Length; i++)
            {
                TransferEntities(reference.Entity.Unlockables[i], entities, services);
            }

            Entities = entities.ToArray();
            Services = services.ToArray();
            // Clearing the reference marks the merge as done, so a later CheckIntegrity call or a
            // transfer from another item does not merge it again.
            reference = null;
        }

        private void TransferEntities(ThresholdItem source, STVisual.Utility.GrowArray<EntityReference<EntityWithCost>> target, 
            STVisual.Utility.GrowArray<EntityReference<ServiceEntity>> services)
        {
            // A source with its own reference is merged first, so a chain of references is
            // flattened before its contents are copied into the lists here.
            if (source.reference != null)
            {
                source.LoadReference();
            }

            for (int i = 0; i < source.Entities.Length; i++)
            {
                target.Add(source.Entities[i]);
            }
            for (int i = 0; i < source.Services.Length; i++)
            {
                services.Add(source.Services[i]);
            }
            Past_unlocks.Add(source);
        }

        /// <summary>
        /// Self-opening is rejected by name before the sibling search.
        /// </summary>
        private void CheckIfOpens(int item, ThresholdItem[] all)
        {
            if (Opens[item].name == Name)
            {
                throw new LoadingException(Name + " can't open itself");
            }

            // The first item with a matching name wins. If no name matches, loading stops.
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].Name == Opens[item].name)
                {
                    Opens[item].item = all[i];
                    return;
                }
            }
            throw new LoadingException("Could not found " + Opens[item].name + ".");
        }

        public struct ThresholdItemLink : IComparable
        {
            public ThresholdItem item;
            public string name;

            /// <summary>
            /// Delegates to the linked items, so Opens can only be sorted after CheckIfOpens has
            /// set every item; a link with a null item would throw here.
            /// </summary>
            public int CompareTo(Object item)
            {
                if (item is ThresholdItemLink)
                {
                    ThresholdItemLink other = (ThresholdItemLink)item;
                    return this.item.CompareTo(other.item);
                }
                return 0;
            }
        }
    }
}
