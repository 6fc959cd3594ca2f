/*
 * Ordered draw layers. Their values double as byte indices into layer collections, as
 * DrawSpriteEntity does with ShadowsHalo.
 */
namespace Sweet_Transit.CustomGraphics.Drawing
{
	public enum DrawLayers
	{
		ShadowsGround,
		ShadowsRailsGround,
		ShadowsRailsMiddle,
		ShadowsDoodads,
		ShadowsRailsTop,
		ShadowsGroundEntity,
		ShadowsGroundLight,
		ShadowsEntityBottom,
		ShadowsEntityMiddle,
		ShadowsHalo,
		WaterInfo,
		Water,
		Shore,
		Ground,
		Decals,
		RailsGround,
		RailsMiddle,
		Doodads,
		GroundTop,
		DecalsTop,
		RailsTop,
		OutOfMap,
		EntityBottom,
		EntityMiddle,
		EntityUI,
	}
}
