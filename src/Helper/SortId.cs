using STVisual.DefReader;

namespace Sweet_Transit.Helper
{
    /// <summary>
    /// Place of an entity in ordered lists: the section it is grouped under, then its order
    /// within that section.
    /// </summary>
    public class SortId
    {
        public int ID { get; private set; }
        public int Section { get; private set; }

        public SortId(DefValueArray definition)
        {
            ID = definition.GetInt("sort_id", 0);
            Section = definition.GetInt("sort_section", 0);
        }

        /// <summary>
        /// Orders by section first, then by id within the section.
        /// </summary>
        public static bool SmallerWithSection(SortId a, SortId b)
        {
            if (a.Section != b.Section) return a.Section < b.Section;
            return a.ID < b.ID;
        }
    }
}
