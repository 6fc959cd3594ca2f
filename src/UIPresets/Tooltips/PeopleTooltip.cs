/*
 * Builds tooltips for people types. The plain form is the entity tooltip with stamps per tile.
 * Other forms list travelers, visitors and indirect trips grouped by city name with a count per
 * city, or show live counts of workers and rest. Grouping is a linear search over the rows
 * gathered so far, matching on city name, so cities with equal names share one row. The list
 * builders call SendBackHome on any valid entry whose destination index is out of range or names a
 * null city, so building a tooltip can change those entries.
 */
using STMG.UI.Control;
using Sweet_Transit.Entity;
using Sweet_Transit.World;
using Sweet_Transit.World.User;
using Sweet_Transit.World.People;
using System;

namespace Sweet_Transit.UIPresets.Tooltips
{
    public static class PeopleTooltip
    {
        public static void Get(IControl parent, PeopleEntity entity)
        {
            TooltipPreset preset = Get(entity);
            preset.AddToControlRight(parent); 
        }

        public static void GetTravelers(IControl parent, PeopleEntity entity, PeopleTransferCity transfer)
        {
            TooltipPreset preset = TooltipPreset.GetAdvanced(entity.Translated_name, 0);
            preset.AddDescription(Main.data.Localization.GetCityUI("travelers_info")); 
            GoodsTooltip.AttachStamps(preset, entity.Stamps_per_tile);

            // All three lists are read while holding the lock on transfer.visitors, so other code
            // that locks the same object can't run in between; the lock is released before the
            // tooltip is placed.
            lock (transfer.visitors)
            {
                // Travelers come from the slot at this people type's Type_id, while visitors and
                // indirect entries are filtered by type inside their loops.
                AddTravelers(preset, transfer.travelers[entity.Type_id]);
                AddVisitors(preset, entity.Type_id, transfer.visitors);
                AddIndirect(preset, entity.Type_id, transfer.indirect); 
            }

            preset.AddToControlRight(parent);
        }

        /// <summary>
        /// Returns the tooltip without placing it: travelers of this type grouped by city, then the
        /// live worker and rest rows.
        /// </summary>
        public static TooltipPreset GetPassengerTravelers(PeopleEntity entity, DPersonLinkContainer container)
        {
            TooltipPreset preset = TooltipPreset.GetAdvanced(entity.Translated_name, 0);
            preset.AddDescription(Main.data.Localization.GetCityUI("travelers_info"));
            GoodsTooltip.AttachStamps(preset, entity.Stamps_per_tile);

            AddTravelers(preset, entity.Type_id, container);
            AddWorkersInfo(preset, entity.Type_id, container);
            return preset; 
        }

        public static TooltipPreset Get(PeopleEntity entity)
        {
            TooltipPreset tooltip = EntityTooltip.Get(entity);
            GoodsTooltip.AttachStamps(tooltip, entity.Stamps_per_tile);
            return tooltip;
        }

        public static TooltipPreset Get(PeopleEntity entity, DPersonLinkContainer container)
        {
            TooltipPreset tooltip = EntityTooltip.Get(entity);
            GoodsTooltip.AttachStamps(tooltip, entity.Stamps_per_tile);

            AddWorkersInfo(tooltip, entity.Type_id, container);
            return tooltip;
        }

        private static void AddTravelers(TooltipPreset tooltip, PersonLinkContainer container)
        {
            STVisual.Utility.GrowArray<TooltipListItem> items = new STVisual.Utility.GrowArray<TooltipListItem>(8);

            // Walks every slot up to Capacity and skips invalid ones; unlike the visitor and
            // indirect lists it has no type filter, since the container passed in is already the
            // slot for one type.
            for (int i = 0; i < container.Capacity; i++)
                if (container[i].Valid)
                {
                    // An entry whose destination index is past the city array, or whose city is
                    // null, is sent home and left out of the counts.
                    if (container[i].Destination >= Main.World.cities.Capacity || Main.World.cities[container[i].Destination] == null)
                    {
                        container[i].SendBackHome();
                        continue; 
                    }
                        

                    bool added = false;
                    for (int j = 0; j < items.Count; j++)
                        if (items[j].name == Main.World.cities[container[i].Destination].name)
                        {
                            items[j].count++;
                            added = true;
                            break;
                        }

                    if (!added) items.Add(new TooltipListItem(Main.World.cities[container[i].Destination].name, 'x', 1));
                }

            // The total row is always added, so the travelers section always appears; its value is
            // recomputed as Count/Capacity on each refresh, e.g. 7/20.
            TooltipListItem item = new TooltipListItem(Main.data.Localization.GetGeneral("total"), 'x', 1);
            item.update = true;
            item.value = () => $"{container.Count}/{container.Capacity}";
            items.Add(item);

            if (items.Count > 0) tooltip.AddStats(Main.data.Localization.GetCityUI("travelers"),
                items.Count, items.Items);
        }

        private static void AddTravelers(TooltipPreset tooltip, byte type, DPersonLinkContainer container)
        {
            STVisual.Utility.GrowArray<TooltipListItem> items = new STVisual.Utility.GrowArray<TooltipListItem>(8);

            // Loops to Count rather than Capacity, and groups entries of this type under their own
            // City's name when Visiting is 0, otherwise under the destination city's name.
            for (int i = 0; i < container.Count; i++)
                if (container[i].Valid)
                    if(container[i].Type == type)
                    {
                        if (container[i].Destination >= Main.World.cities.Capacity || Main.World.cities[container[i].Destination] == null)
                        {
                            container[i].SendBackHome();
                            continue; 
                        }
                            
                        string text = (container[i].Visiting == 0)? container[i].City.name : Main.World.cities[container[i].Destination].name;

                        bool added = false;
                        for (int j = 0; j < items.Count; j++)
                            if (items[j].name == text)
                            {
                                items[j].count++;
                                added = true;
                                break;
                            }

                        if (!added) items.Add(new TooltipListItem(text, 'x', 1));
                    }

            // This list has no total row, so nothing is added when no valid entry of this type
            // remains.
            if (items.Count > 0) tooltip.AddStats(Main.data.Localization.GetCityUI("travelers"), 
                items.Count, items.Items);
        }

        private static void AddVisitors(TooltipPreset tooltip, byte type, PersonLinkContainer container)
        {
            STVisual.Utility.GrowArray<TooltipListItem> items = new STVisual.Utility.GrowArray<TooltipListItem>(8);

            for (int i = 0; i < container.Capacity; i++)
                if (container[i].Valid)
                    if (container[i].Type == type)
                    {
                        if (container[i].Destination >= Main.World.cities.Capacity || Main.World.cities[container[i].Destination] == null)
                        {
                            container[i].SendBackHome();
                            continue;
                        }

                        // Visitors are grouped by their own City's name, though the destination
                        // check above still sends home entries with an invalid destination.
                        bool added = false;

                        for (int j = 0; j < items.Count; j++)
                            if (items[j].name == container[i].City.name)
                            {
                                items[j].count++;
                                added = true;
                                break;
                            }

                        if (!added) items.Add(new TooltipListItem(container[i].City.name, 'x', 1));
                    }

            TooltipListItem item = new TooltipListItem(Main.data.Localization.GetGeneral("total"), 'x', 1);
            item.update = true;
            item.value = () => $"{container.Count}/{container.Capacity}";
            items.Add(item);

            if (items.Count > 0) tooltip.AddStats(Main.data.Localization.GetCityUI("visitors"),
                items.Count, items.Items);
        }

        private static void AddIndirect(TooltipPreset tooltip, byte type, PersonLinkContainer container)
        {
            STVisual.Utility.GrowArray<TooltipListItem> items = new STVisual.Utility.GrowArray<TooltipListItem>(8);

            for (int i = 0; i < container.Capacity; i++)
                if (container[i].Valid)
                    if (container[i].Type == type)
                    {
                        if (container[i].Destination >= Main.World.cities.Capacity || Main.World.cities[container[i].Destination] == null)
                        {
                            container[i].SendBackHome();
                            continue;
                        }

                        // Same as the visitor list, but entries are grouped by destination city
                        // name.
                        bool added = false;
                        for (int j = 0; j < items.Count; j++)
                            if (items[j].name == Main.World.cities[container[i].Destination].name)
                            {
                                items[j].count++;
                                added = true;
                                break;
                            }

                        if (!added) items.Add(new TooltipListItem(Main.World.cities[container[i].Destination].name, 'x', 1));
                    }

            TooltipListItem item = new TooltipListItem(Main.data.Localization.GetGeneral("total"), 'x', 1);
            item.update = true;
            item.value = () => $"{container.Count}/{container.Capacity}";
            items.Add(item);

            if (items.Count > 0) tooltip.AddStats(Main.data.Localization.GetCityUI("indirect"),
                items.Count, items.Items);
        }

        /// <summary>
        /// Both rows take getters and are marked to update, so the working count and rest are
        /// recomputed from the container on each refresh.
        /// </summary>
        private static void AddWorkersInfo(TooltipPreset tooltip, byte type, DPersonLinkContainer container)
        {
            TooltipListItem[] items = new TooltipListItem[]
            {
                new TooltipListItem(Main.data.Localization.GetCityUI("can_work"), () => GetWorking(container, type), true),
                new TooltipListItem(Main.data.Localization.GetCityUI("rested_at"), () => GetRest(container), true)
            };

            tooltip.AddStats(0, items);
        }

        private static string GetRest(DPersonLinkContainer container)
        {
            // An empty container shows 0% without calling GetRest; otherwise the value is scaled
            // by 100 and truncated, so 0.876 shows as 87%. Rest covers the whole container, not
            // just this type.
            if (container.Count == 0) return "0%";
            return ((int)(container.GetRest() * 100f)).ToString() + "%"; 
        }

        /// <summary>
        /// Counts valid entries of the given type whose Rest equals 255 and that are not travelers;
        /// 4 such entries show as x4.
        /// </summary>
        private static string GetWorking(DPersonLinkContainer container, byte type)
        {
            int count = 0; 

            for (int i = 0; i < container.Count; i++)
                if (container[i].Valid)
                    if (container[i].Rest == 255)
                        if (container[i].Type == type)
                            if (!container[i].Traveler)
                                count++; 

            return "x" + count.ToString();
        }
    }
}
