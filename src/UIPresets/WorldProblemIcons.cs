/*
 * Draws problem marker icons at a world user's screen position on sprite layer 24. Each kind is
 * gated by the player's problem visibility setting and by the world's limitation flags. Icons
 * pulse in opacity with real time.
 */
using System;
using Microsoft.Xna.Framework;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.World;
using Sweet_Transit.World.Tutorial;
using Sweet_Transit.World.User;
namespace Sweet_Transit.UIPresets;
public static class WorldProblemIcons
{
	public static void General(WorldUser user, Camera camera, DrawSpriteCollectionLayers layers)
	{
		// The position is projected before the visibility check, so the projection runs even when
		// nothing is drawn.
		Vector2 rounded = camera.WorldToScreen(user.position);
		if (Main.settings.problems != ProblemVisibility.Off && Main.World.Limitations.Hud_notifications)
		{
			Draw(GraphicsCollection.Icon_problems, rounded, layers);
		}
	}

	public static void Connection(WorldUser user, Camera camera, DrawSpriteCollectionLayers layers)
	{
		Vector2 rounded = camera.WorldToScreen(user.position);
		// Connection icons also appear when city problems are on or the tutorial is a scenario
		// system, not only with HUD notifications.
		if (Main.settings.problems != ProblemVisibility.Off && (Main.World.Limitations.Hud_notifications || Main.World.Limitations.Problem_city || Main.World.Tutorial is ScenarioSystem))
		{
			Draw(GraphicsCollection.Icon_problem_connection, rounded, layers);
		}
	}

	public static void Road(WorldUser user, Camera camera, DrawSpriteCollectionLayers layers)
	{
		Vector2 rounded = camera.WorldToScreen(user.position);
		if (Main.settings.problems != ProblemVisibility.Off && Main.World.Limitations.Problem_city)
		{
			Draw(GraphicsCollection.Icon_problem_road, rounded, layers);
		}
	}

	public static void Storage(WorldUser user, Camera camera, DrawSpriteCollectionLayers layers)
	{
		Vector2 rounded = camera.WorldToScreen(user.position);
		if (Main.settings.problems != ProblemVisibility.Off && Main.World.Limitations.Problem_city)
		{
			Draw(GraphicsCollection.Icon_problem_storage, rounded, layers);
		}
	}

	public static void Efficiency(WorldUser user, Camera camera, DrawSpriteCollectionLayers layers)
	{
		Vector2 rounded = camera.WorldToScreen(user.position);
		// Efficiency, happiness, service and work need visibility All, while every other gated
		// kind only needs visibility other than Off.
		if (Main.settings.problems == ProblemVisibility.All && Main.World.Limitations.Hud_notifications)
		{
			Draw(GraphicsCollection.Icon_problem_efficiency, rounded, layers);
		}
	}

	public static void Fuel(WorldUser user, Camera camera, DrawSpriteCollectionLayers layers)
	{
		Vector2 rounded = camera.WorldToScreen(user.position);
		if (Main.settings.problems != ProblemVisibility.Off && Main.World.Limitations.Hud_notifications)
		{
			Draw(GraphicsCollection.Icon_problem_fuel, rounded, layers);
		}
	}

	public static void Happiness(WorldUser user, Camera camera, DrawSpriteCollectionLayers layers)
	{
		Vector2 rounded = camera.WorldToScreen(user.position);
		if (Main.settings.problems == ProblemVisibility.All && Main.World.Limitations.Problem_city)
		{
			Draw(GraphicsCollection.Icon_problem_happiness, rounded, layers);
		}
	}

	public static void Service(WorldUser user, ServiceEntity entity, Camera camera, DrawSpriteCollectionLayers layers)
	{
		Vector2 rounded = camera.WorldToScreen(user.position);
		// Uses the service entity's own off icon instead of an icon from the shared collection.
		if (Main.settings.problems == ProblemVisibility.All && Main.World.Limitations.Problem_city)
		{
			Draw(entity.Icon_off, rounded, layers);
		}
	}

	public static void People(WorldUser user, Camera camera, DrawSpriteCollectionLayers layers)
	{
		Vector2 rounded = camera.WorldToScreen(user.position);
		// The factory flag gates people and work icons, while road, storage, happiness and service
		// use the city flag.
		if (Main.settings.problems != ProblemVisibility.Off && Main.World.Limitations.Problem_factory)
		{
			Draw(GraphicsCollection.Icon_problem_people, rounded, layers);
		}
	}

	public static void Work(WorldUser user, Camera camera, DrawSpriteCollectionLayers layers)
	{
		Vector2 rounded = camera.WorldToScreen(user.position);
		if (Main.settings.problems == ProblemVisibility.All && Main.World.Limitations.Problem_factory)
		{
			Draw(GraphicsCollection.Icon_problem_work, rounded, layers);
		}
	}

	public static void Upgrade(WorldUser user, Camera camera, DrawSpriteCollectionLayers layers)
	{
		Vector2 rounded = camera.WorldToScreen(user.position);
		// Drawn even when problem visibility is Off and whatever the limitation flags are.
		Draw(GraphicsCollection.Icon_upgrade, rounded, layers);
	}

	private static void Draw(CustomGraphics.SpriteBase sprite, Vector2 position, DrawSpriteCollectionLayers layers)
	{
		// Every icon is scaled by the base UI zoom setting and tinted white at the current pulsing
		// opacity.
		sprite.Draw(layers[24], 0, 0, position, GetColor(), Main.settings.ui_zoom_base, 0);
	}

	public static float GetOpacity()
	{
		// With no world loaded the icons are fully transparent.
		if (Main.World == null)
		{
			return 0f;
		}
		// The sine of three times real time swings opacity around 0.75: a sine of 1 gives 1.0 and
		// a sine of -1 gives 0.5, repeating about every 2.09 time units.
		return (float)Math.Sin((double)(Main.World.Real_time_total * 3f)) * 0.25f + 0.75f;
	}

	public static Color GetColor()
	{
		return Color.White * GetOpacity();
	}
}
