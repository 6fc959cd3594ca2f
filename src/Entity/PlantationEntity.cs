/*
 * Extends a factory expansion with plantation features: tree-growth locations, optional animals,
 * fence sprites and a tile-decoration flag, all read in Load. OnLoadEnd resolves the tree and
 * animal references once the data is loaded. IsFree reads the world's plantation threshold so that
 * only the first one built can be free.
 */
using STVisual.DefReader;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.GameData;
using Sweet_Transit.World;

namespace Sweet_Transit.Entity
{
	public class PlantationEntity : FactoryExpansionEntity
	{
		public TreeGrowLocations Growth;
		public EntityReference<AnimalEntity>[] Animals;
		public float Animals_chance;
		public int Animals_count;

		public SpriteEntity Fence_straight_a { get; private set; }
		public SpriteEntity Fence_straight_b { get; private set; }
		public SpriteEntity Fence_corner_a { get; private set; }
		public SpriteEntity Fence_corner_b { get; private set; }
		public SpriteEntity Fence_end { get; private set; }
		/// <summary>
		/// Whether a fence exists depends only on the StraightA sprite; the other fence pieces are
		/// not checked.
		/// </summary>
		public bool Has_fence => Fence_straight_a != null;

		public bool Draw_tile_decorations { get; private set; }

		public PlantationEntity() { }
		public PlantationEntity(int width, int height) : base(width, height) { }

		public override void Load(DefValueArray definition, Data data)
		{
			base.Load(definition, data);

			Growth = new TreeGrowLocations(definition);

			// Animal chance and count are read only when an animal array comes back. Otherwise
			// both keep their default of 0.
			Animals = EntityReference<AnimalEntity>.GetReferenceArray(definition.GetArray("animals", null));
			if(Animals != null)
			{
				Animals_chance = definition.GetFloat("animals_chance", 0);
				Animals_count = definition.GetInt("animals_count", 0);
			}

			// All fence pieces share the entity and shape layers, so they sort with the
			// plantation's other entity sprites.
			Fence_straight_a = SpriteEntity.Get(definition.GetChild("Fence:StraightA"), data, SpriteLayer.Entity, SpriteLayer.Shape);
			Fence_straight_b = SpriteEntity.Get(definition.GetChild("Fence:StraightB"), data, SpriteLayer.Entity, SpriteLayer.Shape);
			Fence_corner_a = SpriteEntity.Get(definition.GetChild("Fence:CornerA"), data, SpriteLayer.Entity, SpriteLayer.Shape);
			Fence_corner_b = SpriteEntity.Get(definition.GetChild("Fence:CornerB"), data, SpriteLayer.Entity, SpriteLayer.Shape);
			Fence_end = SpriteEntity.Get(definition.GetChild("Fence:End"), data, SpriteLayer.Entity, SpriteLayer.Shape);

			Draw_tile_decorations = definition.GetBool("draw_tile_decorations");
		}

		public override void OnLoadEnd(Data data)
		{
			base.OnLoadEnd(data);

			// The tree reference inside the growth locations is resolved here, together with each
			// animal reference when any exist.
			Growth.Tree.Get(data);
			if(Animals != null) for(int i = 0; i < Animals.Length; i++)
					Animals[i].Get(data);
		}

		/// <summary>
		/// Free only when First_is_free is set and this plantation type's threshold entry shows
		/// zero built.
		/// </summary>
		public override bool IsFree()
		{
			return First_is_free && Main.World.threshold.Plantations[Threshold_id].Built == 0;
		}
	}
}
