/*
 * Builds a context panel for a man-made decor entity, titled with its translated name, with no
 * further content.
 */
using STMG.UI.Control;
using Sweet_Transit.World.User;

namespace Sweet_Transit.UIPresets.Station
{
	internal class ManMadeDecorContext : ContextTemplate
	{
		private ManMadeDecorUser user;
		public ManMadeDecorContext(ManMadeDecorUser user)
        {
			this.user = user;
			Construct(user.Entity.Translated_name, user.Entity);
        }
	}
}
