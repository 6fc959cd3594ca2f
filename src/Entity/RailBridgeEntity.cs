/*
 * Defines a rail bridge type: four graphics sets, ramp and visualization sprites, a ramp water
 * mask, collision boxes, length limits and a bridge style. Load fills everything from a
 * definition. The variation constructor builds a bare instance with only collision, style and an
 * empty tile-replace reference. Lookups choose graphics by variation and collision by direction
 * parity. The cost checks read the world's rail-bridge threshold counts.
 */
using Microsoft.Xna.Framework;
using STVisual.DefReader;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;

namespace Sweet_Transit.Entity
{
	public class RailBridgeEntity : EntityWithCost
	{
		/// <summary>
		/// A ramp spans three tiles; the collision rectangles are sized from this.
		/// </summary>
		public const int Ramp_length = 3;

		/// <summary>
		/// Variation codes; ramps use 4, and the three bridge styles use 5 to 7.
		/// </summary>
		public const int Variation_ramp = 4;
		public const int Variation_bridge_beam = 5;
		public const int Variation_bridge_arch = 6;
		public const int Variation_bridge_trestle = 7;

		public RailBridgeGraphicsEntity Cross { get; private set; }
		public RailBridgeGraphicsEntity Diagonal { get; private set; }
		public RailBridgeGraphicsEntity Corner_a { get; private set; }
		public RailBridgeGraphicsEntity Corner_b { get; private set; }

		public SpriteEntity Ramp_bottom { get; private set; }
		public SpriteEntity Ramp_middle { get; private set; }
		public SpriteEntity Ramp_top { get; private set; }

		public SpriteDirectional Visualization_ramp_bottom { get; private set; }
		public SpriteEntity Visualization_ramp_middle { get; private set; }
		public SpriteEntity Visualization_ramp_top { get; private set; }
		public SpriteDirectional Visualization_ramp_map { get; private set; }

		public WaterMaskEntity Ramp_water_mask { get; private set; }

		public EntityReference<TileEntity> Tile_replace { get; private set; }

		public CollisionRectangle Collision_a { get; private set; }
		public CollisionRectangle Collision_b { get; private set; }

		public Color Map_color { get; private set; }

		public int Max_length { get; private set; }
		public int Min_length { get; private set; }

		public int Bridge_variation { get; private set; }

		public bool Straight { get; private set; }

		public RailBridgeEntity() { }

		public RailBridgeEntity(int variation)
		{
			// Rectangles stay just under whole tiles: 2.999 by 0.999 along one axis and 0.999 by
			// 2.999 along the other.
			Collision_a = new CollisionRectangle(new VectorRectangle(Ramp_length - 0.001f, 0.999f));
			Collision_b = new CollisionRectangle(new VectorRectangle(0.999f, Ramp_length - 0.001f));

			Bridge_variation = variation;
			// An empty name stands in for tile_replace, since this instance has no definition.
			Tile_replace = new EntityReference<TileEntity>("");

			PrepareADummy();
		}

		public override void Load(DefValueArray definition, Data data)
		{
			base.Load(definition, data);

			Cross = RailBridgeGraphicsEntity.Get(definition.GetChild("Graphics:Bridge"), definition.GetChild("Graphics:Support"), data);
			Diagonal = RailBridgeGraphicsEntity.Get(definition.GetChild("Graphics:Diagonal"), definition.GetChild("Graphics:SupportDiagonal"), data);
			Corner_a = RailBridgeGraphicsEntity.Get(definition.GetChild("Graphics:CornerA"), definition.GetChild("Graphics:SupportCornerA"), data);
			Corner_b = RailBridgeGraphicsEntity.Get(definition.GetChild("Graphics:CornerB"), definition.GetChild("Graphics:SupportCornerB"), data);

			Ramp_bottom = SpriteEntity.Get(definition.GetChild("Graphics:Ramp:Bottom"), data, SpriteLayer.Background, SpriteLayer.ShapeBackground);
			Ramp_middle = SpriteEntity.Get(definition.GetChild("Graphics:Ramp:Middle"), data, SpriteLayer.Entity, SpriteLayer.Shape);
			Ramp_top = SpriteEntity.Get(definition.GetChild("Graphics:Ramp:Top"), data, SpriteLayer.Entity, SpriteLayer.Shape);

			Ramp_water_mask = WaterMaskEntity.Get(definition.GetChild("WaterMask:Ramp"), data);

			Visualization_ramp_bottom = SpriteDirectional.Get(SpriteLayer.Entity, definition.GetChild("Graphics:Ramp:Visualization:Bottom"), data);
			Visualization_ramp_middle = SpriteEntity.Get(definition.GetChild("Graphics:Ramp:Visualization:Middle"), data, SpriteLayer.Entity, SpriteLayer.Shape);
			Visualization_ramp_top = SpriteEntity.Get(definition.GetChild("Graphics:Ramp:Visualization:Top"), data, SpriteLayer.Entity, SpriteLayer.Shape);
			Visualization_ramp_map = SpriteDirectional.Get(SpriteLayer.Background, definition.GetChild("Graphics:Ramp:VisualizationMap"), data);

			// The name is null when tile_replace is absent; OnLoadEnd still resolves this
			// reference.
			Tile_replace = new EntityReference<TileEntity>(definition.GetString("tile_replace", null));

			Collision_a = new CollisionRectangle(new VectorRectangle(Ramp_length - 0.001f, 0.999f));
			Collision_b = new CollisionRectangle(new VectorRectangle(0.999f, Ramp_length - 0.001f));

			Map_color = DefValueUtility.GetColor(definition, "map_color");

			// With no max_length key the upper limit is int.MaxValue, so length is bounded only by
			// min_length.
			Max_length = definition.GetInt("max_length", int.MaxValue);
			Min_length = definition.GetInt("min_length");

			// A missing bridge_type reads as an empty string and falls through to the beam style.
			Bridge_variation = GetBridgeVariation(definition.GetString("bridge_type", ""));

			Straight = definition.GetBool("straight", true);
		}

		/// <summary>
		/// Even directions use the long-along-X box, odd ones the other; direction 3 gives
		/// Collision_b.
		/// </summary>
		public CollisionRectangle GetCollision(int direction)
		{
			if(direction % 2 == 0) return Collision_a;
			return Collision_b;
		}

		/// <summary>
		/// 0 is Cross, 1 Diagonal, 2 Corner_a, and any other value Corner_b. Any of these is null
		/// when its Graphics child was absent.
		/// </summary>
		public RailBridgeGraphicsEntity GetGraphics(int variation)
		{
			if(variation == 0) return Cross;
			else if(variation == 1) return Diagonal;
			else if(variation == 2) return Corner_a;
			return Corner_b;
		}

		public override void OnLoadEnd(Data data)
		{
			base.OnLoadEnd(data);

			Tile_replace.Get(data);
		}

		/// <summary>
		/// "arch" gives 6, "trestle" 7, and every other name, including an empty one, gives beam
		/// (5).
		/// </summary>
		private int GetBridgeVariation(string name)
		{
			if(name == "arch") return Variation_bridge_arch;
			if(name == "trestle") return Variation_bridge_trestle;
			return Variation_bridge_beam;
		}

		/// <summary>
		/// The first bridge of this type is free only when First_is_free is set and none are built
		/// yet.
		/// </summary>
		public override bool IsFree()
		{
			return First_is_free && Main.World.threshold.Rail_bridges[Threshold_id].Built == 0;
		}

		/// <summary>
		/// Removing counts as free only when First_is_free is set and exactly one bridge of this
		/// type is built.
		/// </summary>
		public override bool IsFreeRemove()
		{
			return First_is_free && Main.World.threshold.Rail_bridges[Threshold_id].Built == 1;
		}
	}
}
