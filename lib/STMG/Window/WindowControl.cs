using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Utility;

namespace STMG.UI.Control {
	// The game window and its back buffer: windowed size, exclusive or borderless full screen, and the
	// events the game hangs its layout on.
	public partial class WindowControl {
		readonly GraphicsDeviceManager graphics;
		readonly GameWindow window;
		Point minimum_size;
		// Client size restored when leaving full screen.
		Point windowed_size;
		// Counts SizeChanged runs, so a mode change that MonoGame already reported as a resize is
		// not reported twice.
		int size_changes;

		public event Action OnSizeChange;
		public event Action OnFullScreenChange;

		// Hooks the window's file drop to DragEnter/DragDrop (WindowControl.DragDrop.cs).
		partial void InitialiseFileDrop();

		public WindowControl(GraphicsDeviceManager graphics, GameWindow window) {
			this.graphics = graphics;
			this.window = window;
			GraphicsWrap.SetMainThread();
			windowed_size = new Point(graphics.PreferredBackBufferWidth, graphics.PreferredBackBufferHeight);
			window.AllowUserResizing = true;
			window.ClientSizeChanged += SizeChanged;
			InitialiseFileDrop();
		}

		// Client area in desktop coordinates.
		public Rectangle current_bounds {
			get { return window.ClientBounds; }
		}

		public float Width {
			get { return window.ClientBounds.Width; }
		}
		public float Height {
			get { return window.ClientBounds.Height; }
		}

		// Size of the back buffer the game draws into.
		public float GWidth {
			get { return graphics.PreferredBackBufferWidth; }
		}
		public float GHeight {
			get { return graphics.PreferredBackBufferHeight; }
		}

		public bool Fullscreen {
			get { return graphics.IsFullScreen; }
		}

		// Mode asked for in full screen; Point.Zero follows the desktop's mode.
		public Point Fullscreen_resolution { get; private set; }

		// Dots per inch of the display holding the window (96 when the display does not say).
		public float Dpi {
			get {
				float dpi = Sdl.GetWindowDpi(window.Handle);
				return dpi > 0 ? dpi : 96f;
			}
		}

		public Point Minimum_size {
			get { return minimum_size; }
			set {
				minimum_size = value;
				Sdl.SetWindowMinimumSize(window.Handle, value.X, value.Y);
			}
		}

		// Follows the window's client size with the back buffer, then tells the listeners.
		public void SizeChanged(object sender, EventArgs e) {
			size_changes++;
			if(!graphics.IsFullScreen) {
				Rectangle bounds = window.ClientBounds;
				if(bounds.Width > 0 && bounds.Height > 0 && (bounds.Width != graphics.PreferredBackBufferWidth || bounds.Height != graphics.PreferredBackBufferHeight)) {
					graphics.PreferredBackBufferWidth = bounds.Width;
					graphics.PreferredBackBufferHeight = bounds.Height;
					graphics.ApplyChanges();
				}
				if(bounds.Width > 0 && bounds.Height > 0) windowed_size = new Point(bounds.Width, bounds.Height);
			}
			OnSizeChange?.Invoke();
		}

		// Borderless covers the desktop at its own mode; otherwise the display switches to the given
		// resolution, or stays at the desktop's when it is Point.Zero.
		public void SetFullScreen(Point resolution, bool borderless) {
			if(!graphics.IsFullScreen) windowed_size = new Point(graphics.PreferredBackBufferWidth, graphics.PreferredBackBufferHeight);
			Fullscreen_resolution = resolution;
			DisplayMode desktop = graphics.GraphicsDevice.Adapter.CurrentDisplayMode;
			Point size = new Point(desktop.Width, desktop.Height);
			if(!borderless && resolution.X > 0 && resolution.Y > 0) size = resolution;
			graphics.HardwareModeSwitch = !borderless;
			graphics.IsFullScreen = true;
			graphics.PreferredBackBufferWidth = size.X;
			graphics.PreferredBackBufferHeight = size.Y;
			Apply();
			OnFullScreenChange?.Invoke();
		}

		public void SetWindowed() {
			bool was_full_screen = graphics.IsFullScreen;
			graphics.IsFullScreen = false;
			graphics.PreferredBackBufferWidth = windowed_size.X;
			graphics.PreferredBackBufferHeight = windowed_size.Y;
			Apply();
			if(was_full_screen) OnFullScreenChange?.Invoke();
		}

		void Apply() {
			int before = size_changes;
			graphics.ApplyChanges();
			if(size_changes == before) OnSizeChange?.Invoke();
		}

		public void ToggleFullScreen(bool borderless) {
			if(graphics.IsFullScreen) SetWindowed();
			else SetFullScreen(Fullscreen_resolution, borderless);
		}

		// Windowed at the given client size, kept at least Minimum_size.
		public void SetSize(int width, int height) {
			windowed_size = new Point(Math.Max(width, minimum_size.X), Math.Max(height, minimum_size.Y));
			SetWindowed();
		}

		// Windowed at the given share of the desktop, centred on it.
		public void SetSizeOnCenter(float share) {
			DisplayMode desktop = graphics.GraphicsDevice.Adapter.CurrentDisplayMode;
			int width = Math.Max((int)(desktop.Width * share), minimum_size.X);
			int height = Math.Max((int)(desktop.Height * share), minimum_size.Y);
			windowed_size = new Point(width, height);
			SetWindowed();
			window.Position = new Point((desktop.Width - width) / 2, (desktop.Height - height) / 2);
		}
	}
}
