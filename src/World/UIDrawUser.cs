/*
 * Pairs a UI-drawable object with a sort key; Smaller orders two entries by ascending key.
 */
namespace Sweet_Transit.World
{
    public struct UIDrawUser
    {
        public IUIDrawUser user;
        public float sort;

        public UIDrawUser(IUIDrawUser user, float sort) 
        {
            this.user = user;
            this.sort = sort;
        }
        public static bool Smaller(UIDrawUser a, UIDrawUser b) => a.sort < b.sort;
    }
}
