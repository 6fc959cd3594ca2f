/*
 * Loads a rail type: directional sprites for the diagonal, cross and two corner shapes, a
 * replacement tile, a map color and overgrowth settings. Static collision shapes are shared by
 * every rail type, and GetCollision picks one by rail variation and direction. OnLoadEnd resolves
 * the tile reference once the entities have loaded.
 */
using Microsoft.Xna.Framework;


using STVisual.DefReader;
using STVisual.Utility;

using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;

namespace Sweet_Transit.Entity;

public class RailsEntity : EntityWithCost {
	/// <summary>
	/// Default collision shape, built from 0.99. It is also the base part of every corner shape.
	/// </summary>
	public static readonly ICollision collision = new CollisionRectangle(new VectorRectangle(0.99f));
	/// <summary>
	/// Two rectangles rotated by -45 and 45 degrees, indexed by direction % 2, so directions 0 and
	/// 2 share the first entry.
	/// </summary>
	public static readonly ICollision[] collision_cross = new ICollision[] {
		new CollisionRectangleRotated(new VectorRectangle(0.95f, 1.41f), -45), new CollisionRectangleRotated(new VectorRectangle(0.95f, 1.41f), 45)
	};
	/// <summary>
	/// Each corner joins the base rectangle with an offset rotated rectangle. corner_b holds the
	/// same four angles in a different order, so direction 0 gives 225 degrees here and 45 degrees
	/// there.
	/// </summary>
	public static readonly ICollision[] collision_corner_a = new ICollision[] {
		new CollisionMulti(collision, new CollisionRectangleRotated(new VectorRectangle(0.95f, 0.6f).Offset(0, 0.4f), 225)),
		new CollisionMulti(collision, new CollisionRectangleRotated(new VectorRectangle(0.95f, 0.6f).Offset(0, 0.4f), 135)),
		new CollisionMulti(collision, new CollisionRectangleRotated(new VectorRectangle(0.95f, 0.6f).Offset(0, 0.4f), 45)),
		new CollisionMulti(collision, new CollisionRectangleRotated(new VectorRectangle(0.95f, 0.6f).Offset(0, 0.4f), 315)),
	};
	public static readonly ICollision[] collision_corner_b = new ICollision[] {
		new CollisionMulti(collision, new CollisionRectangleRotated(new VectorRectangle(0.95f, 0.6f).Offset(0, 0.4f), 45)),
		new CollisionMulti(collision, new CollisionRectangleRotated(new VectorRectangle(0.95f, 0.6f).Offset(0, 0.4f), 315)),
		new CollisionMulti(collision, new CollisionRectangleRotated(new VectorRectangle(0.95f, 0.6f).Offset(0, 0.4f), 225)),
		new CollisionMulti(collision, new CollisionRectangleRotated(new VectorRectangle(0.95f, 0.6f).Offset(0, 0.4f), 135)),
	};
	public static readonly CollisionCircle collision_connection = new CollisionCircle(0.1f);
	public EntityReference<TileEntity> Tile_replace { get; private set; }
	public Color Map_color { get; private set; }
	public RailSpriteEntity diagonal;
	public RailSpriteEntity cross;
	public RailSpriteEntity corner_a;
	public RailSpriteEntity corner_b;
	public float Overgrow_rate { get; private set; }
	public byte Overgrow_trim_step { get; private set; }

	public override void Load(DefValueArray definition, Data data) {
		base.Load(definition, data);
		diagonal = new RailSpriteEntity(definition.GetChild("Graphics:Diagonal"), data, 0);
		cross = new RailSpriteEntity(definition.GetChild("Graphics:Cross"), data, 0);
		corner_a = new RailSpriteEntity(definition.GetChild("Graphics:CornerA"), data, 0);
		corner_b = new RailSpriteEntity(definition.GetChild("Graphics:CornerB"), data, 0);
		Tile_replace = new EntityReference<TileEntity>(definition.GetString("tile_replace"));
		Map_color = DefValueUtility.GetColor(definition, "map_color", Color.White);
		Overgrow_rate = definition.GetFloat("overgrow_rate", 1);
		// The integer is cast to byte, so values outside 0 to 255 wrap around.
		Overgrow_trim_step = (byte)definition.GetInt("overgrow_trim_step", 10);
	}

	/// <summary>
	/// Variation 1 is the cross and 2 and 3 are the corner sets; any other value, including 0,
	/// falls back to the plain shape. Example: variation 2 with direction 5 gives
	/// collision_corner_a[1], the 135-degree shape.
	/// </summary>
	public static ICollision GetCollision(int rail_variation, int direction) {
		switch(rail_variation) {
			case 1: return collision_cross[direction % 2];
			case 2: return collision_corner_a[direction % 4];
			case 3: return collision_corner_b[direction % 4];
		}
		return collision;
	}

	public override void OnLoadEnd(Data data) {
		base.OnLoadEnd(data);
		Tile_replace.Get(data);
	}

	public override bool IsFree() {
		return First_is_free && Main.World.threshold.Rails[Threshold_id].Built == 0;
	}

	public override bool IsFreeRemove() {
		return First_is_free && Main.World.threshold.Rails[Threshold_id].Built == 1;
	}
}
