/*
 * Renders a second view of the world into an offscreen target that serves as a panel's graphics,
 * using its own camera on a track. On each UI draw-begin event, BeforeDraw draws the world into
 * that target and then restores the previous target and the main view's batch matrix. Closing the
 * panel unhooks that handler and disposes the draw system.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.UI;
using STMG.UI.Control;
using STMG.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.World;
namespace Sweet_Transit.UIPresets;
public class WorldDrawPanel
{
	private readonly ICameraTrack track;

	private DrawSystem draw_system;

	private RenderTarget2D render_target;

	private ISpriteUI sprite;

	public bool draw = true;

	public Panel Panel { get; private set; }

	public Camera Camera { get; private set; }

	/// <summary>
	/// Rounds the panel size to the nearest pixel, so 99.6 becomes 100.
	/// </summary>
	public int Width => (int)(Panel.DrawRectangle.Width + 0.5f);

	public int Height => (int)(Panel.DrawRectangle.Height + 0.5f);

	public WorldDrawPanel(ContentRectangle rectangle, ICameraTrack track)
	{
		this.track = track;
		Panel = new Panel(rectangle);
		Panel.snaps_to_pixel = true;
		GetCamera();
		GetDrawSystem();
	}

	public void StartResizing()
	{
		draw = false;
	}

	/// <summary>
	/// Size changes were ignored while draw was false, so the target is rebuilt here at the final
	/// size.
	/// </summary>
	public void StopResizing()
	{
		draw = true;
		Camera.SetDirty();
		GetRenderTarget();
	}

	private void GetCamera()
	{
		Camera = new Camera();
		Camera.tracking = track;
		Camera.Zoom = 0.5f;
		Camera.Rotation = Main.World.camera.Rotation;
		Panel.OnUpdate += delegate
		{
			Camera.UpdateSimple(Panel.Size);
		};
	}

	private void GetDrawSystem()
	{
		draw_system = new DrawSystem();
		Panel.OnSizeChange += GetRenderTarget;
		Main.ui.OnDrawBegin += BeforeDraw;
		Panel.OnClose += delegate
		{
			Main.ui.OnDrawBegin -= BeforeDraw;
			draw_system.Dispose();
		};
	}

	public void GetRenderTarget()
	{
		// Keeps a target that already matches the size, and does nothing while resizing. Otherwise
		// the old target is disposed before a new one is built.
		if ((render_target != null && Width == render_target.Width && Height == render_target.Height) || !draw)
		{
			return;
		}
		if (render_target != null)
		{
			GraphicsWrap.Dispose(render_target);
		}
		// A zero or negative size leaves no target, which makes BeforeDraw skip drawing.
		if (Width <= 0 || Height <= 0)
		{
			render_target = null;
			return;
		}
		render_target = new RenderTarget2D(Main.graphics.GraphicsDevice, Width, Height, mipMap: false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
		sprite = new CustomGraphics.SpriteDirectional(render_target);
		Panel.Graphics = sprite;
	}

	private void BeforeDraw()
	{
		if (render_target == null || !draw)
		{
			return;
		}
		if (Main.settings.filter != "None" && Main.data.Loaded)
		{
			FilterEntity filterEntity = Main.data.Filters[Main.settings.filter];
			// A filter lookup that yields null resets the setting to None and clears the panel
			// effect.
			if (filterEntity == null)
			{
				Main.settings.filter = "None";
				Panel.Effect = null;
			}
			else if (filterEntity.Apply_before_ui)
			{
				filterEntity.Load();
				Panel.Effect = filterEntity.Effect;
			}
		}
		GameData.EffectParameterUtility.Apply(Main.data.Effect_atmosphere_color, Main.World.day_time.GetAtmoshpereColor(Main.World.time.Time_of_day, Camera.Zoom).ToVector4());
		// Saves the current first render target so the device can be pointed back at it after this
		// panel's target has been drawn.
		RenderTarget2D previous_target = null;
		if (Main.graphics.GraphicsDevice.RenderTargetCount > 0)
		{
			previous_target = (RenderTarget2D)Main.graphics.GraphicsDevice.GetRenderTargets()[0].RenderTarget;
		}
		// In build mode the default shaders are used for this view, and the build mode shaders are
		// put back once drawing ends.
		if (Main.World.DrawBuildMode())
		{
			GameData.GameShaders.SetDefaultShaders(Main.batch_system);
		}
		Main.batch_system.UpdateMatrix(Width, Height);
		draw_system.PrepareDraw(Main.batch_system, Camera, Width, Height, render_target);
		draw_system.Draw();
		if (Main.World.DrawBuildMode())
		{
			GameData.GameShaders.SetBuildModeShaders(Main.batch_system);
		}
		Main.batch_system.Clear();
		Main.batch_system.UpdateMatrix(Main.game_view.Width, Main.game_view.Height);
		Main.graphics.GraphicsDevice.SetRenderTarget(previous_target);
	}
}
