/*
 * Collects properties under one localized name so a single value drives all of them, scaled across
 * each member's own bounds.
 */
using STVisual.Utility;

namespace Sweet_Transit.Entity.AdvancedTerrain
{
    /// <summary>
    /// Allows to store multiple CustomProperty but have a single set method.
    /// </summary>
    public class CustomPropertyGroup
    {
        public string Name { get; private set; }
        public CustomProperty[] Items { get; private set; }
        public string Translated_name => Main.data.Localization.GetDescription(Name);
        public string Tooltip => Main.data.Localization.GetDescription(Name + "_info");
        private string tooltip;

        public CustomPropertyGroup(string name, CustomProperty item)
        {
            Name = name;
            Items = new CustomProperty[] { item };
        }

        public void Set(float value)
        {
            // The first item's bounds set the input scale: if it spans 0 to 10, a value of 5 gives
            // relative 0.5, and a member spanning 100 to 200 is set to 150. A zero range sends
            // every member to its Min.
            float range = Items[0].Max - Items[0].Min;
            float relative = range != 0f ? (value - Items[0].Min) / range : 0f;
            for (int i = 0; i < Items.Length; i++)
                Items[i].Set((Items[i].Max - Items[i].Min) * relative + Items[i].Min);
        }

        public void Add(CustomProperty item)
        {
            CustomProperty[] items = new CustomProperty[Items.Length + 1];
            Items.CopyTo(items, 0);
            items[Items.Length] = item;
            Items = items;
        }
    }
}
