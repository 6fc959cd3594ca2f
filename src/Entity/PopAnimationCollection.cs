/*
 * Groups the pop animations of a structure and draws up to Limit of them for each user. Each
 * user's Variation value spreads the choice of item, worker, facing and animation phase. Items
 * load only when a definition exists and people are loaded; otherwise the array is empty and Draw
 * returns at once.
 */
using STVisual.DefReader;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.GameData;
using Sweet_Transit.World;
using Sweet_Transit.World.User;
using Sweet_Transit.CustomGraphics;

namespace Sweet_Transit.Entity
{
	public class PopAnimationCollection
	{
		public PopAnimation[] Items { get; private set; }

		public int Priority { get; private set; }
		public byte Limit { get; private set; }
		public float Chance { get; private set; }
		public int Variations { get; private set; }

		public PopAnimationCollection(DefValueArray definition)
		{
			Items = Get(definition);
			// On this early return Priority, Limit, Chance and Variations keep 0, so Draw would
			// show nothing even when items exist.
			if(definition == null || !GameSettings.People_loaded) return;

			Priority = definition.GetInt("priority", 0);
			Limit = (byte)definition.GetInt("limit", 0);
			Chance = definition.GetFloat("chance", 1);
			Variations = definition.GetInt("variations", 1);

			// A limit larger than the number of items is reset to 0.
			if(Limit < 0 || Limit > Items.Length) Limit = 0;
		}

		public void Draw(Camera camera, DrawSpriteCollectionLayers layers, StructureUser user, byte count)
		{
			if(Items.Length == 0) return;
			// Caps the requested count at Limit; with count 5 and Limit 3, three workers are
			// drawn.
			if(Limit < count) count = Limit;

			// The user's variation shifts the animation clock, so users with different variation
			// values play out of step.
			float time = Main.World.time.Second_gametime + Main.World.time.Second_gametime_factor + user.Variation * 0.266f;
			for(byte i = 0; i < count; i++)
			{
				// Picks the item by worker index plus a variation shift; with three items, i 1,
				// Variation 2 and Variations 1, the result is (1 + 2) % 3 = 0.
				int actual = (i + user.Variation * Variations) % Items.Length;
				// Picks the worker by (i + Variation) modulo the item's worker count, so repeated
				// workers rotate through the list.
				SpriteEntity sprite = Items[actual].Workers[(i + user.Variation) % Items[actual].Workers.Length].Entity.Animation;

				int direction = user.Direction + Items[actual].Direction;

				// Per-user and per-worker phase offsets keep workers of one structure from
				// animating in lockstep.
				int frame = sprite.Sprite.GetAnimationFrame(time % sprite.Animation_loop + user.Variation * 1.24f + i * 0.751f);

				// The sprite is placed at the user position plus the offset stored for the user's
				// direction modulo 4.
				sprite.GetDrawSprite(frame, direction +
					(Items[actual].Random_worker_direction ? user.Variation + i : 0),
					ChunkDrawHelper.direction_sprite)
						.Draw(layers, camera.WorldToScreen(user.position + Items[actual].Offset[user.Direction % 4]), Microsoft.Xna.Framework.Color.White, 23, 8, 5, camera.Zoom, Items[actual].Sort_offset * camera.Zoom);
			}
		}

		public static PopAnimation[] Get(DefValueArray definition)
		{
			if(definition == null || !GameSettings.People_loaded) return new PopAnimation[0];

			PopAnimation[] item = new PopAnimation[definition.Children.Count];
			for(int j = 0; j < item.Length; j++)
				item[j] = new PopAnimation(definition.Children[j]);
			return item;
		}

		public void OnLoadEnd(Data data)
		{
			for(int j = 0; j < Items.Length; j++)
				Items[j].OnLoadEnd(data);
		}
	}
}
