/*
 * Loads a worker's animation sprite and walking speed. A missing or non-positive speed is replaced
 * with the global default once loading ends.
 */
using STVisual.DefReader;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.GameData;

namespace Sweet_Transit.Entity
{
	public class PopWorkerEntity : EntityBase
	{
		public SpriteEntity Animation { get; private set; }
		public float Walk_speed { get; private set; }

		public override void Load(DefValueArray definition, Data data)
		{
			base.Load(definition, data);

			Animation = SpriteEntity.Get(definition.GetChild("Graphics"), data, SpriteLayer.Entity, SpriteLayer.Shape);
			Walk_speed = definition.GetFloat("walk_speed");
		}

		public override void OnLoadEnd(Data data)
		{
			base.OnLoadEnd(data);
			// Zero or negative speeds, including an absent walk_speed key, fall back to
			// Defaults.walk_speed.
			if(Walk_speed <= 0) Walk_speed = Defaults.walk_speed;
		}
	}
}
