/*
 * Runs the game as an XNA-style Game subclass and keeps the shared state in static fields that
 * other code reads through Main. The constructor and Initialize set up graphics, window, input, UI
 * and the resize handlers. LoadContent starts the worker threads and queues the standard data load
 * in the background behind a loading screen. Update then drives a state machine from Loading
 * through EndLoad to Menu or InGame, and pauses audio while the window is inactive. Draw renders
 * the world and the UI under a lock on the graphics device, then copies the game_view render
 * target to the back buffer.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using STMG.UI;
using Sweet_Transit.GameData;
using STMG.Utility;
using Sweet_Transit.World;
using Sweet_Transit.UIPresets.MainMenu;
using Sweet_Transit.UIPresets.Debug;
using Sweet_Transit.Threading;
using Sweet_Transit.Helper;
using Sweet_Transit.UIPresets;
using Microsoft.Xna.Framework.Media;
using STMG.Drawing;
using System.Windows.Forms;
using Sweet_Transit.Input;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.CustomGraphics.Shapes;
using STMG.Drawing.FreeType;
using System.IO;
using Sweet_Transit.World.Tutorial;
using STMG.UI.Control;
using STVisual.Threading;
using STVisual.Utility;
using InputKey = Sweet_Transit.Input.InputKey;
using InputMouse = Sweet_Transit.Input.InputMouse;

namespace Sweet_Transit {
	public class Main : Game {
		/// <summary>
		/// Widest width-to-height ratio the GUI spreads over; wider windows get side margins. For
		/// 3840x1080 the aspect is 3.56, max_xsize is 2160, and each side gets a (3840-2160)/2 =
		/// 840 margin.
		/// </summary>
		static float max_aspect = 2f;
		
		/// <summary>
		/// Set first thing in the constructor; UpdateRenderTextures locks this instance's
		/// GraphicsDevice through it.
		/// </summary>
		public static Main main;
		public static GraphicsDeviceManager graphics;

		public static GameWorld World { get { return GameWorld.main; } }

		/// <summary>
		/// Created in LoadGraphicsSettings with one layer per DrawLayers name; its matrix is
		/// rebuilt on each resize and forwarded to data.Effect_matrix.
		/// </summary>
		public static DrawBatchSystem<VertexPositionColorTexture, DrawTexture> batch_system;
		/// <summary>
		/// Screen-space batch used for the cursor and for the final copy of game_view, whose effect
		/// is set to a post filter for that copy only.
		/// </summary>
		static DrawBatchLayer<VertexPositionColorTexture, DrawTexture> local_batch;

		/// <summary>
		/// Holds the loading screen until its close animation ends; EndLoad then sets it to null.
		/// </summary>
		public static IControl control;
		public static WindowControl window;
		public static UIHandler ui;
		public static ControlCollection ui_gui;
		public static ControlCollection ui_tooltip;
		public static InputKey keys;
		public static InputMouse mouse;
		public static PointerControl pointer;
		public static GameSettings settings;
		public static FrameCounter rfps;
		public static FrameCounter ups;
		public static FrameCounter fps;
		/// <summary>
		/// Full-size render target, recreated whenever the preferred back buffer size changes.
		/// </summary>
		public static DrawTexture game_view = null;
		/// <summary>
		/// Built at 1/blurred_downscale_amount per axis, so 1920x1080 with the default of 2 gives
		/// 960x540.
		/// </summary>
		public static DrawTexture game_view_blurred = null;
		public static int blurred_downscale_amount = 2;
		public static ShapeTopBottom miniature_faking;
		public static GameTime Last_time { get; private set; } = null;

		public static Data data;
		//Audio
		public static SoundSystem sound_system;
		public static GameSounds train_sounds;

		public static Helper.Connection connection;
		public static GameState game_state;
		public static bool Active = false;

		/// <summary>
		/// One-shot hook: Update invokes it at the start of the next frame and then clears it, so
		/// each subscriber runs once on the update thread.
		/// </summary>
		public static event Action OnUpdateStart;

		public Main() {
			Program.WriteLog("Creating Main.");
			main = this;
			GraphicsUtility.TryForceHighPerformanceGpu();
			FreeFontSystem.TryLoadFreeType6();
			SteamManager.Initialize();
			ColorController.Initialise();
			graphics = new GraphicsDeviceManager(this);

			pointer = new PointerControl();
			pointer.Set(PointerControl.PointerType.LoadBackground);
			Content.RootDirectory = "Content";

			GameWorld.action_references = new GrowArray<ActionReference>(256);
			rfps = new FrameCounter(60);
			ups = new FrameCounter(24);
			fps = new FrameCounter(24);
			data = new Data("");
			// Just_activated is raised only on an inactive-to-active change, so Update refreshes
			// UI mouse collision once after the window regains focus.
			Activated += (sender, args) => {
				if(!Active) {
					Just_activated = true;
				}
				SetActive(true);
			};
			Deactivated += (sender, args) => {
				SetActive(false);
			};
			Program.WriteLog("Created Main.");
		}

		/// <summary>
		/// Must run before base.Initialize, which in MonoGame calls LoadContent, because
		/// LoadContent needs window, settings and ui to exist.
		/// </summary>
		protected override void Initialize() {
			Program.WriteLog("Initializing.");
			// Runs first because the resize handler below uses batch_system. settings is still
			// null here, since GameSettings.Load runs later.
			LoadGraphicsSettings();
			connection = new Connection();
			SpeedRecord.Initialise();
			window = new WindowControl(graphics, Window);
			window.Minimum_size = new Point(400, 400);
			keys = InputKey.Get();
			keys.InitialiseTyping(this);
			mouse = new InputMouse();
			sound_system = new SoundSystem();
			ui = new UIHandler(graphics.GraphicsDevice, keys);
			ui.SetMultiTextureShader(GameShaders.shader_multiply);
			ui_gui = new ControlCollection(ContentRectangle.Stretched);
			ui_tooltip = new ControlCollection(ContentRectangle.Stretched);
			ui.AddControl(ui_gui);
			ui.AddControl(ui_tooltip);

			window.OnSizeChange += () => {
				// A zero size (minimized window) is ignored so the matrix and zoom never get a
				// zero dimension.
				if(window.GWidth == 0) return;
				if(window.GHeight == 0) return;
				if(World != null) World.rendered = false;
				
				Point new_size = new Point(graphics.PreferredBackBufferWidth, graphics.PreferredBackBufferHeight);
				batch_system.UpdateMatrix(graphics.PreferredBackBufferWidth, graphics.PreferredBackBufferHeight);
				ui.SizeChange(new_size);

				// Zoom is the smaller scale against 1920x1024 (or 1280x800 for compact UI),
				// clamped to 0.5..1. At 1600x900 this gives min(0.833, 0.879) = 0.833; compact
				// gives min(1.25, 1.125), clamped to 1; at 800x600 it gives 0.417, raised to 0.5.
				float target_factor = Math.Min((float)graphics.PreferredBackBufferWidth / 1920, (float)graphics.PreferredBackBufferHeight / 1024);
				if(settings.compact_ui) { 
					target_factor = Math.Min((float)graphics.PreferredBackBufferWidth / 1280, (float)graphics.PreferredBackBufferHeight / 800);
				}
				ui.SetZoom(Math.Max(Math.Min(1f, target_factor), 0.5f));

				float aspect = (float)new_size.X / new_size.Y;
				int max_xsize = (int)(new_size.Y * max_aspect);

				if(aspect > max_aspect) ui_gui.Margin_local = new FloatSpace((new_size.X - max_xsize) / 2, 0);
				else ui_gui.Margin_local = new FloatSpace(0);
			};
			window.OnSizeChange += () => {
				if(World != null) {
					World.camera.SetDirty();
					World.camera.UpdateSizeChange();
					World.rendered = false;
				}
			};
			// Writes the window's fullscreen state back into settings: a zero fullscreen
			// resolution is stored as "Auto", otherwise as "WxH", such as "2560x1440".
			window.OnFullScreenChange += () => {
				if(window.Fullscreen) {
					settings.full_screen = true;
					if(window.Fullscreen_resolution == Point.Zero) {
						settings.resolution = "Auto";
					} else {
						settings.resolution = window.Fullscreen_resolution.X + "x" + window.Fullscreen_resolution.Y;
					}
				} else {
					settings.full_screen = false;
				}
			};
			// Settings must be loaded before UpdateMouseContain, which reads
			// settings.contain_mouse.
			GameSettings.Load();
			UpdateMouseContain();
			base.Initialize();
			ColorController.SetMenuState();
			Program.WriteLog("Initialized.");
		}

		void SetActive(bool active) {
			Active = active;
		}

		protected override void LoadContent() {
			Program.WriteLog("Loading.");
			base.LoadContent();
			// On windows smaller than 1920x1200, the saved base zoom is capped at the menu's
			// maximum and applied to both UI collections.
			if(window.Width < 1920 || window.Height < 1200) {
				if(settings.ui_zoom_base > UIPresets.MainMenu.SettingsUI.GetMaxZoom()) {
					settings.ui_zoom_base = UIPresets.MainMenu.SettingsUI.GetMaxZoom();
					ui_gui.Zoom_local = settings.ui_zoom_base;
					ui_tooltip.Zoom_local = settings.ui_zoom_base;
				}
			}

			Data.GetDataPaths();
			ThreadWorker.Initialise(-1);
			// With 3 or fewer threads one background worker is used; otherwise two are held back,
			// so 8 threads give 6 workers.
			if(ThreadWorker.Threads_in_use <= 3) {
				ThreadWorker.Workers.background_workers = 1;
			} else {
				ThreadWorker.Workers.background_workers = ThreadWorker.Threads_in_use - 2;
			}
			// The same LoadInfo is handed to the loading screen and to the background load.
			LoadInfo _load_info = new LoadInfo();
			control = LoadingUI.Get(_load_info);
			ui_tooltip.Transfer(control);
			Modding.Initialize();
			// Standard data loads on a background task; Update stays in Loading until data.Loaded
			// is set.
			ThreadWorker.Background_tasks.Add(() => {
				Data.LoadStandard(graphics.GraphicsDevice, null, _load_info);
			}, true);
			// Fires the resize handlers once with the current size so the matrix, zoom and margins
			// are set before the first frame.
			window.SizeChanged(null, null);
			GlobalTutorial.Load();
			Program.WriteLog("Main finished loading.");
		}

		/// <summary>
		/// Logs are flushed, the connection is disposed and workers are killed before settings, key
		/// bindings and tutorial state are saved. Any remaining tasks are flushed, and
		/// Environment.Exit then ends the process.
		/// </summary>
		protected override void UnloadContent() {
			Program.WriteLog("Started unloading.");
			Program.SaveLog();
			connection.Dispose();
			ThreadWorker.Kill();
			settings.Save();
			keys.Save();
			GlobalTutorial.Save();
			base.UnloadContent();
			SteamManager.Exit();
			Program.WriteLog("Finished unloading.");
			Program.SaveLog();
			ThreadWorker.Tasks.Flush(true, 0, () => {
				GraphicsWrap.Flush(2, 2);
			});
			ThreadWorker.Background_tasks.Flush(true, 0, () => {
				GraphicsWrap.Flush(2, 2);
			});
			graphics.Dispose();
			Environment.Exit(Environment.ExitCode);
		}

		protected override void Update(GameTime game_time) {
			// A crash reported from elsewhere is checked before any work this frame.
			ErrorHandler.CheckForCrash();
			if(OnUpdateStart != null) {
				OnUpdateStart();
				OnUpdateStart = null;
			}
			Last_time = game_time;

			SteamManager.Update();
			UpdatePowerSaving();
			// Errors from the connection update are swallowed so they never stop the frame.
			try {
				connection.Update();
			} catch {

			}
			if(data.Loaded) {
				data.ReloadShaders();
			}
			// drag_drop_path is set by the DragDrop event and consumed here on the update thread.
			// A valid save loads and switches to InGame, and the path is cleared whether or not it
			// was valid.
			if(drag_drop_path != null) {
				string error_message;
				if(SavingHeader.FileIsValid(drag_drop_path, out error_message)) {
					WorldMaker.Load(drag_drop_path, true);
					game_state = GameState.InGame;
				}
				drag_drop_path = null;
			}
			rfps.Update(game_time.ElapsedGameTime.TotalMilliseconds);
			ups.Start();
			UpdateMouseContain();
			mouse.Update(window.current_bounds, Active);
			// Elapsed time is scaled to 60 fps frames: 16.667 ms gives 1, 33.3 ms gives 2.
			keys.Update(Active && mouse.MouseOnWindow(window.current_bounds, Active), (float)(game_time.ElapsedGameTime.TotalMilliseconds / 16.667f));

			if(Active || settings.run_in_background) {
				if(Just_activated) {
					ui.UpdateMouseCollision();
					mouse.on_ui = ui.Mouse_on;
					Just_activated = false;
				}
				if(last_music_paused) {
					last_music_paused = false;
					sound_system.Song_manager?.Resume();
				}
				switch(game_state) {
					case GameState.Loading: {
						// Leaves Loading only once data is loaded and the loading screen allows
						// closing. It then hooks the pointer and drag-and-drop and loads songs;
						// queued tasks are flushed every Loading frame.
						if(data.Loaded && control != null && LoadingUI.can_close) {
							pointer.SetDefault();
							ui.Mouse.OnEnter += pointer.SetDefault;
							ui.Mouse.OnExit += pointer.SetDefault;
							window.DragEnter += DragEnter;
							window.DragDrop += DragDrop;
							data.LoadSongs();
							game_state = GameState.EndLoad;
						}
						ThreadWorker.Tasks.Flush(5);
					} break;
					case GameState.EndLoad: {
						// The first EndLoad frame starts the close animation; frames while it is
						// closing do nothing. Once the control is detached, it is cleared and the
						// main menu opens.
						if(control.Ui != null && !control.Closing) {
							if(Defaults.show_performance_stats) {
								ui_tooltip.Transfer(DebugDrawInfo.Get());
							}
							ui_tooltip.MoveToTop(control);
							control.CloseWithAnimation(true);
							pointer.Use_graphics = settings.custom_cursor;
						} else if(control.Ui == null) {
							control = null;
							GoToMainMenu(MainMenu.State.Main);
						}
					} break;
					case GameState.Menu:
					case GameState.InGame: {
						if(World != null && World.loaded) {
							World.Update(game_time, true);
						}
						ThreadWorker.Tasks.Flush(false, 0, () => {
							GraphicsWrap.Flush(2, 2);
						});
					}
					break;
					case GameState.NewGame: {
						ThreadWorker.Tasks.Flush(10);
					} break;
				}

				GraphicsWrap.Flush(6, 2);

				// While inactive, or when the mouse is pressed outside the UI, the UI updates
				// without mouse input. Otherwise the UI gets the mouse only if it is unlocked and
				// no world action or hidden HUD claims it; if not, on_ui is forced false so the
				// world keeps the mouse.
				if(!Active || (!mouse.on_ui && mouse.pressed)) {
					lock(ui) {
						ui.Update(mouse, game_time, false);
					}
				} else {
					bool pass_mouse = !mouse.lock_region && (World == null || !World.loaded || (World.Mouse_left_action.Empty && !World.no_hud));
					lock(ui) {
						ui.Update(mouse, game_time, pass_mouse);
					}
					if(pass_mouse) {
						mouse.on_ui = ui.Mouse_on;
					} else {
						mouse.on_ui = false;
					}
				}

				lock(sound_system) {
					sound_system.Update((float)game_time.ElapsedGameTime.TotalMilliseconds / 16.667f);
				}
				// Depends on GameState declaration order: only states from Menu onward update
				// songs.
				if(game_state >= GameState.Menu) {
					SongPlayer.Update();
				}
			} else {
				// Records whether music was playing so it resumes on return, then pauses music and
				// stops ambience and train sounds.
				if(sound_system.Song_manager != null) {
					if(MediaPlayer.State == MediaState.Playing) {
						last_music_paused = true;
					}
					sound_system.Song_manager.Pause();
					for(int i = 0; i < sound_system.Ambience.Count; i++) {
						if(sound_system.Ambience[i].Playing) sound_system.Ambience[i].Stop();
					}
					train_sounds?.Stop();
				}
			}
			InputManager.Update();
			base.Update(game_time);
			ups.End();
		}

		protected override void Draw(GameTime game_time) {
			ErrorHandler.CheckForCrash();
			UpdatePowerSaving();
			// SharpDX device exceptions from drawing are swallowed so base.Draw and fps.End still
			// run.
			try {
				DrawInternal();
			} catch(SharpDX.SharpDXException) {
			}
			
			base.Draw(game_time);
			fps.End();
		}

		public static bool Just_activated = false;
		/// <summary>
		/// avoid_graphics_lock is true for the whole draw. Rendering holds the GraphicsDevice lock,
		/// the same lock taken by EndDraw and UpdateRenderTextures.
		/// </summary>
		void DrawInternal() {
			avoid_graphics_lock = true;
			fps.Start();
			lock(GraphicsDevice) {
				batch_system.PrepareMetrics();
				// Because of else-if, the frame that toggles fullscreen skips the render texture
				// size check; a focused UI control blocks the toggle.
				if(keys.Fullscreen(STMG.Utility.KeyState.InputPress) && ui.Focused == null) {
					window.ToggleFullScreen(settings.borderless);
				} else if(game_view == null || (game_view.Width != graphics.PreferredBackBufferWidth && graphics.PreferredBackBufferWidth > 0) ||
					(game_view.Height != graphics.PreferredBackBufferHeight && graphics.PreferredBackBufferHeight > 0)) {
					UpdateRenderTextures();
				}

				if((Active || settings.run_in_background) && graphics.GraphicsDevice.PresentationParameters.BackBufferWidth > 0) {
					batch_system.SetUpDraw(null, null, settings.World_sampler, null);
					switch(game_state) {
						case GameState.Loading:
						case GameState.NewGame: {
							GraphicsDevice.Clear(Color.Black);
						} break;
						case GameState.EndLoad: {

						} break;
						case GameState.Menu:
						case GameState.InGame: {
							if(World != null) World.Draw(batch_system);
						} break;
					}
					// The back buffer keeps its contents only when drawing goes straight to it;
					// with a render target bound it is discarded.
					if(GraphicsDevice.GetRenderTargets().Length == 0) {
						GraphicsDevice.PresentationParameters.RenderTargetUsage = RenderTargetUsage.PreserveContents;
					} else {
						GraphicsDevice.PresentationParameters.RenderTargetUsage = RenderTargetUsage.DiscardContents;
					}
					batch_system.SetUpDraw(null, null, settings.World_sampler, null);
					batch_system.CalculateMetrics();
					batch_system.Clear();
					if(World == null || !World.no_hud) ui.Draw();

					EffectPassUtility.ApplyIfNew(GameShaders.shader_default.CurrentTechnique.Passes[0]);

					DrawCursor();
					// An unknown filter name resets the setting to "None". Filters marked
					// Apply_before_ui are skipped here; others become the effect for the final
					// game_view copy and are removed again below.
					if(settings.filter != "None" && game_state >= GameState.Menu) {
						var filter = data.Filters[settings.filter];
						if(filter == null) {
							settings.filter = "None";
						} else if(!filter.Apply_before_ui) {
							filter.Load();
							local_batch.effect = filter.Effect;
						}
					}
					// If a render target is still bound, it is unbound and game_view is drawn
					// full-size onto the back buffer.
					if(GraphicsDevice.GetRenderTargets().Length != 0) {
						GraphicsDevice.SetRenderTarget(null);
						DrawBatchHelper.Add(local_batch, game_view, new Vector4(0, 0, game_view.Width, game_view.Height), Color.White);
						local_batch.Draw();
						local_batch.Clear();
					}
					if(settings.filter != "None") {
						local_batch.effect = null;
					}
					// The loop runs unthrottled while drawing, and falls back to the fixed 16 ms
					// step while inactive.
					if(IsFixedTimeStep) {
						IsFixedTimeStep = false;
					}
				} else {
					if(!IsFixedTimeStep) {
						IsFixedTimeStep = true;
					}
				}
			}
			avoid_graphics_lock = false;
		}

		public void DrawCursor() {
			// When the window is inactive, the OS mouse position relative to the window is used
			// instead of the InputMouse position.
			if(settings.custom_cursor && game_state >= GameState.Loading) {
				if(Active) {
					pointer.Draw(local_batch, mouse.mouse_screen, settings.ui_zoom_mouse);
				} else {
					Vector2 cursor = Mouse.GetState(Window).Position.ToVector2();
					pointer.Draw(local_batch, cursor, settings.ui_zoom_mouse);
				}
				local_batch.Draw();
				local_batch.Clear();
			}
		}

		protected override void EndDraw() {
			// Presenting holds the same GraphicsDevice lock as drawing and render texture
			// creation.
			lock(GraphicsDevice) {
				base.EndDraw();
			}
		}

		void UpdatePowerSaving() {
			// Hysteresis: power saving turns off above 6 ms of combined draw and update time, and
			// turns on below 4 ms or whenever the setting is on. At 5 ms the current mode stays.
			if(ThreadWorker.Power_saving && fps.Average_ms + ups.Average_ms > 6f && !settings.power_saving) {
				ThreadWorker.Power_saving = false;
			} else if(!ThreadWorker.Power_saving && fps.Average_ms + ups.Average_ms < 4f || settings.power_saving) {
				ThreadWorker.Power_saving = true;
			}
		}

		public static void GoToMainMenu(MainMenu.State state = MainMenu.State.Main) {
			// Does nothing if already in the menu; an existing world is prepared for the change
			// and detached before the menu opens.
			if(game_state == GameState.Menu) return;
			if(World != null) {
				WorldMaker.PrepareBeforeWorldChange();
				GameWorld.main = null;
			}
			game_state = GameState.Menu;
			MainMenu.Open(state);
		}

		public static void UpdateRenderTextures() {
			// A zero back buffer height (minimized) leaves the existing textures in place.
			if(graphics.GraphicsDevice.PresentationParameters.BackBufferHeight == 0) return;
			lock(main.GraphicsDevice) {
				if(game_view == null || game_view.Width != graphics.PreferredBackBufferWidth || game_view.Height != graphics.PreferredBackBufferHeight) {
					game_view?.Dispose();
					game_view = new DrawTexture(new TextureData(new RenderTarget2D(
						graphics.GraphicsDevice, graphics.PreferredBackBufferWidth, graphics.PreferredBackBufferHeight,
						false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents
					)));
				}
				// Relies on game_view having been sized first in this call. The band size is 20%
				// of the height, so 1080 gives 216, and the last argument is 1/540/2 ≈ 0.000926
				// for a 540-high blurred view.
				if(game_view_blurred == null || game_view_blurred.Width != graphics.PreferredBackBufferWidth / blurred_downscale_amount ||
					game_view_blurred.Height != graphics.PreferredBackBufferHeight / blurred_downscale_amount) {
					game_view_blurred?.Dispose();
					if(miniature_faking == null) {
						miniature_faking = new ShapeTopBottom();
					}
					game_view_blurred = new DrawTexture(new TextureData(new RenderTarget2D(
						graphics.GraphicsDevice, graphics.PreferredBackBufferWidth / blurred_downscale_amount, graphics.PreferredBackBufferHeight / blurred_downscale_amount,
						false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents
					)));
					float size = game_view.Height * 0.2f;
					miniature_faking.Calculate(size, size, Color.White, new Point(game_view.Width, game_view.Height), 1f / game_view_blurred.Height / 2);
				}
			}
		}

		void LoadGraphicsSettings() {
			GraphicsDevice.SamplerStates[0] = SamplerState.PointClamp;
			graphics.PreferMultiSampling = false;
			GraphicsDevice.BlendState = BlendState.AlphaBlend;
			GraphicsDevice.DepthStencilState = DepthStencilState.None;
			TargetElapsedTime = TimeSpan.FromMilliseconds(16);
			IsFixedTimeStep = false;

			// Changes are applied before the device handle is read as a Direct3D 11 device to pick
			// the atlas size for its feature level.
			if(graphics.GraphicsDevice.Adapter.IsProfileSupported(GraphicsProfile.HiDef)) {
				graphics.GraphicsProfile = GraphicsProfile.HiDef;
			} else {
				graphics.GraphicsProfile = GraphicsProfile.Reach;
			}
			graphics.ApplyChanges();
			switch(((SharpDX.Direct3D11.Device)graphics.GraphicsDevice.Handle).FeatureLevel) {
				case SharpDX.Direct3D.FeatureLevel.Level_9_1:
				case SharpDX.Direct3D.FeatureLevel.Level_9_2: {
					AtlasMaker.max_size = 2048;
					// settings may still be null here, since this runs before GameSettings.Load.
					if(settings != null) settings.texture_resolution = TextureResolution.Medium;
				} break;
				case SharpDX.Direct3D.FeatureLevel.Level_9_3: {
					AtlasMaker.max_size = 4096;
				} break;
				case SharpDX.Direct3D.FeatureLevel.Level_10_0:
				case SharpDX.Direct3D.FeatureLevel.Level_10_1: {
					AtlasMaker.max_size = 8192;
				} break;
				default: { //Level 11_0+
					AtlasMaker.max_size = 16384;
				} break;
			}
			GameShaders.Load(Content); 
			batch_system = new DrawBatchSystem<VertexPositionColorTexture, DrawTexture>(Enum.GetNames(typeof(DrawLayers)).Length);
			// Each matrix update is forwarded to data.Effect_matrix.
			batch_system.OnUpdateMatrix += (matrix) => {
				GameData.EffectParameterUtility.Apply(data.Effect_matrix, matrix);
			};
			local_batch = new DrawBatchLayer<VertexPositionColorTexture, DrawTexture>();
			GameShaders.SetDefaultShaders(batch_system);
		}

		public static void DragEnter(object sender, DragEventArgs e) {
			// Only the first dropped path is checked; the Move effect is shown only for an
			// existing, valid save file.
			if(!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
			var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
			string error;
			if(System.IO.File.Exists(paths[0]) && SavingHeader.FileIsValid(paths[0], out error)) {
				e.Effect = DragDropEffects.Move;
			}
		}
		/// <summary>
		/// Only records the path; loading is deferred to Update.
		/// </summary>
		public static void DragDrop(object sender, DragEventArgs e) {
			if(!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
			var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
			drag_drop_path = paths[0];
		}

		static string drag_drop_path = null;
		public static bool avoid_graphics_lock = false;

		void UpdateMouseContain() {
			// Clips the cursor to the window while the setting is on and the game is active; an
			// empty rectangle lifts the clip.
			if(settings.contain_mouse && IsActive) {
				System.Windows.Forms.Cursor.Clip = new System.Drawing.Rectangle(window.current_bounds.X, window.current_bounds.Y, window.current_bounds.Width, window.current_bounds.Height);
			} else {
				System.Windows.Forms.Cursor.Clip = new System.Drawing.Rectangle();
			}
		}

		/// <summary>
		/// Set when music was playing as the window went inactive; Update clears it and resumes
		/// music on return.
		/// </summary>
		private bool last_music_paused = false;
		/// <summary>
		/// Builds minimal state without a graphics device: two worker threads, synchronous standard
		/// data load, and a zero-sized GUI collection.
		/// </summary>
		public static void InitialiseForTests() {
			ThreadWorker.Initialise(2);
			GameSettings.Load();
			keys = InputKey.Get();
			mouse = new InputMouse();
			ui = new UIHandler(null, keys);
			Data.GetDataPaths();
			Modding.Initialize();
			Data.LoadStandard(null, null, new LoadInfo());
			ui_gui = new ControlCollection(ContentRectangle.Zero);
		}
	}

	/// <summary>
	/// Exposes Main.InitialiseForTests through a static class.
	/// </summary>
	public static class MainTest {
		public static void InitialiseForTests() {
            Main.InitialiseForTests();
        }
	}
}
