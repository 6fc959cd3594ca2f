using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.UI.Control;
using STVisual.IO;
using STVisual.Utility;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.MainMenu;
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace Sweet_Transit
{
	public class GameSettings
	{
		/*Graphics*/
		public string resolution = "Auto";
		public TextureResolution texture_resolution = TextureResolution.High;
		public TextureCompression texture_compression = TextureCompression.Off;
		public ShadowsResolution shadows = ShadowsResolution.Low;
		public ShadowsResolution lights = ShadowsResolution.Low;
		public bool clouds = true;
        public bool map_zoom_far;
        public bool dark_mode;
        public bool power_saving;
        /*Window*/
        public bool full_screen;
        public bool run_in_background = true;
        public bool borderless = true;
		public bool v_sync = true;
		public bool dynamic_sprites = true;
		public bool blur = true;
		public bool particles = true;
        public bool foliage = true;
        public bool custom_cursor = true;
        public bool contain_mouse;
		public float mouse_sensitivity = 1;
        public bool people = true;
        public string filter = "filter_vignette";
		/*Audio*/
		public float volume = 1;
        public float volume_interface = 1;
        public float ambience = 1;
		public float music = 1;
        /*UI*/
        public float ui_zoom_base = 0.75f;
        public float ui_zoom_map = 1;
		public float ui_zoom_mouse = 0.75f;
        public bool compact_ui;
        public bool map_station_names;
        public bool map_city_names;
		public string language = "en";
        public int autosaves = 4;
        public float autosave_interval = 5 * 60;
        public bool advisor = true;
        public ProblemVisibility problems;
        public bool fast_start;
        public MousePan mouse_pan;
        public LoadSaveUI.SortOptions sort;
        public LoadSaveUI.SortOptions sort_blueprints = LoadSaveUI.SortOptions.Name;
        public bool scenario_tips = true;
        /*Modding*/
        public string[] mods_alternative_path = new string[] { };
        /*static*/
        private static string default_language;
        public static bool Shadows_loaded { get; private set; }
        public static TextureResolution Texture_resolution_loaded { get; private set; }
        public static bool Lights_loaded { get; private set; }
        public static bool People_loaded { get; private set; }
        public bool Draw_shadows { get { return shadows != ShadowsResolution.Off && Shadows_loaded; } }
        public SamplerState World_sampler
        {
            get
            {
                return Texture_resolution_loaded == TextureResolution.Low ? SamplerState.PointWrap : SamplerState.LinearWrap;
            }
        }

        /// <summary>
        /// Marks features as loaded only at startup; the static flags are only ever set to true
        /// here, so turning a feature on later does not count as loaded until the next start.
        /// </summary>
        private void ApplyLoad()
		{
			if (shadows != ShadowsResolution.Off)
				Shadows_loaded = true;
            if (Shadows_loaded && lights != ShadowsResolution.Off)
                Lights_loaded = true;
            if (people)
				People_loaded = true;
			if (Main.graphics == null)
				return;
			Main.graphics.ApplyChanges();
			// The Reach profile gets Medium textures instead of High, and this runs before
			// Texture_resolution_loaded is captured in Load.
			if (Main.graphics.GraphicsProfile == GraphicsProfile.Reach && texture_resolution == TextureResolution.High)
				texture_resolution = TextureResolution.Medium;
            // Apply sets the window type once, then the branch below sets it again, either to full
            // screen or to a centred window at 0.75 of the screen.
            Apply();
            /*Resolution is applied incorrectly with Apply();*/
			if (full_screen)
                SetWindowType(full_screen);
            else
				Main.window.SetSizeOnCenter(0.75f);
        }

        /// <summary>
        /// Needs Main.graphics, the UI, the window and the pointer to exist. Load only reaches this
        /// through ApplyLoad when graphics is set.
        /// </summary>
        public void Apply()
        {
            Main.ui_gui.Zoom_local = ui_zoom_base;
            Main.ui_tooltip.Zoom_local = ui_zoom_base;
            Main.UpdateRenderTextures();
            // A 20 ms sleep while inactive slows the game when it is not running in the
            // background; an empty span removes the throttle.
            if (!run_in_background)
                Main.main.InactiveSleepTime = new TimeSpan(0, 0, 0, 0, 20);
            else
                Main.main.InactiveSleepTime = new TimeSpan();
            Main.main.TargetElapsedTime = TimeSpan.FromSeconds(1f / 60);
            Main.main.IsFixedTimeStep = false;
            Main.graphics.SynchronizeWithVerticalRetrace = v_sync;
            SetWindowType(full_screen);
            Main.pointer.Use_graphics = custom_cursor;
            // Music is scaled by the master volume, so 0.5 music at 0.8 volume gives a maximum of
            // 0.4.
            if (Main.sound_system.Song_manager != null)
                Main.sound_system.Song_manager.max_volume = music * volume;
        }

        /// <summary>
        /// Stores the flag before touching the window, so the setting follows the request even when
        /// no window change is needed.
        /// </summary>
        public void SetWindowType(bool full_screen, bool force = false)
        {
            this.full_screen = full_screen;
            if (full_screen)
            {
                var resolution = Point.Zero;
                // Resolution is parsed as "WIDTHxHEIGHT", so "1280x800" gives (1280, 800). A
                // malformed string is ignored and leaves Point.Zero, which is what "Auto" passes
                // too.
                if (this.resolution != "Auto")
                {
                    try
                    {
                        resolution = new Point(EquationParser.GetInt(this.resolution.Split('x')[0]), EquationParser.GetInt(this.resolution.Split('x')[1]));
                    }
                    catch { }
                }
                // A non-short-circuit OR; force re-enters full screen even when already in it.
                if (!Main.graphics.IsFullScreen | force)
                    Main.window.SetFullScreen(resolution, borderless);
                else
                {
                    // Already in full screen, so the mode is switched again only when the
                    // requested size differs from the back buffer.
                    if (resolution.X != Main.graphics.PreferredBackBufferWidth || resolution.Y != Main.graphics.PreferredBackBufferHeight)
                        Main.window.SetFullScreen(resolution, borderless);
                }
            }
            else
            {
                if (Main.graphics.IsFullScreen | force)
                    Main.window.SetWindowed();
            }
        }

        /// <summary>
        /// Replaces Main.settings with defaults first, then with the file's values if one exists.
        /// First-run tweaks apply only when there is no file.
        /// </summary>
        public static void Load()
		{
			Main.settings = new GameSettings();
			string path = Data.GetAppDataPath() + "Settings.ini";
			if (File.Exists(path))
				Main.settings = LoadIni(path);
			else
				Main.settings.ApplyFirstTimeSettings();
			Main.settings.ApplyLoad();
			// Captures the texture resolution after ApplyLoad may have lowered it. World_sampler
			// keeps using this value until the next load.
			Texture_resolution_loaded = Main.settings.texture_resolution;
        }

		/// <summary>
		/// Relies on TryGetLanguage having set default_language beforehand; otherwise the language
		/// stays null here.
		/// </summary>
		public void ApplyFirstTimeSettings()
		{
			TryGetAutoZoom();
			language = default_language;
			if (SteamManager.Steam_deck)
			{
				ui_zoom_base = 0.84f;
				ui_zoom_map = ui_zoom_mouse = 1f;
				// The Steam Deck defaults to its native 1280x800 in exclusive full screen with a
				// compact dark UI.
				resolution = "1280x800";
				full_screen = true;
				borderless = false;
				map_zoom_far = true;
				dark_mode = true;
				compact_ui = true;
			}
		}

        private void TryGetAutoZoom()
        {
            /*windows: scaling*/
            float zoom = 0.75f;
            // Only a Dpi above 100 raises the zoom, to Dpi / 100. For example, 150 gives 1.5,
            // which the clamp then limits to 1.3.
            if (Main.window != null && Main.window.Dpi > 100)
                zoom = Math.Max(zoom, Main.window.Dpi / 100f);

            zoom = Math.Clamp(zoom, 0.55f, 1.3f);
            ui_zoom_base = ui_zoom_map = ui_zoom_mouse = zoom;
        }

        public static void TryGetLanguage()
        {
            // Chinese maps to "zhs", which is how the localization names it; other languages use
            // the two-letter ISO code.
            default_language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
            if (default_language == "zh")
                default_language = "zhs"; /*chinese*/
        }

        /// <summary>
        /// Any language not in Localization.Language_list falls back to "en".
        /// </summary>
        public void ValidateLanguage()
		{
            for (int i = 0; i < Localization.Language_list.Length; i++)
            {
                if (Localization.Language_list[i] == language)
                    return;
            }
            language = "en";
        }

		private static GameSettings LoadIni(string path)
		{
			return LoadIni(new IniIO(path));
		}

        /// <summary>
        /// A missing key takes the default shown; some of these differ from the field initializers,
        /// for example Advisor is false and Fullscreen is true.
        /// </summary>
        public static GameSettings LoadIni(IniIO ini)
        {
            var settings = new GameSettings();
            /*General*/
            settings.run_in_background = ini.ReadBool("RunInBackground", true, "General");
            settings.ui_zoom_base = ini.ReadFloat("UIZoomBase", 0.75f, "General");
            settings.ui_zoom_map = ini.ReadFloat("UIZoomMap", 1, "General");
            settings.custom_cursor = ini.ReadBool("CustomCursor", true, "General");
            settings.ui_zoom_mouse = ini.ReadFloat("UIZoomCursor", 0.75f, "General");
            settings.compact_ui = ini.ReadBool("CompactUI", false, "General");
            settings.contain_mouse = ini.ReadBool("ContainMouse", false, "General");
            settings.mouse_sensitivity = ini.ReadFloat("MouseSensitivity", 1, "General");
            settings.map_station_names = ini.ReadBool("MapStationNames", false, "General");
            settings.map_city_names = ini.ReadBool("MapCityNames", false, "General");
            settings.language = ini.ReadString("Language", default_language, "General");
            settings.autosaves = ini.ReadInt("Autosaves", 4, "General");
            settings.autosave_interval = ini.ReadFloat("AutosaveInterval", 5f * 60, "General");
            settings.advisor = ini.ReadBool("Advisor", false, "General");
            settings.problems = (ProblemVisibility)ini.ReadEnum(typeof(ProblemVisibility), "Problems", ProblemVisibility.All, "General");
            settings.fast_start = ini.ReadBool("FastStart", false, "General");
            settings.mouse_pan = (MousePan)ini.ReadEnum(typeof(MousePan), "MousePan", MousePan.Grab, "General");
            settings.sort = (LoadSaveUI.SortOptions)ini.ReadEnum(typeof(LoadSaveUI.SortOptions), "Sort", LoadSaveUI.SortOptions.Date, "General");
            settings.sort_blueprints = (LoadSaveUI.SortOptions)ini.ReadEnum(typeof(LoadSaveUI.SortOptions), "SortBlueprints", LoadSaveUI.SortOptions.Name, "General");
            settings.scenario_tips = ini.ReadBool("ScenarioTips", true, "General");
            /*Graphics*/
            settings.full_screen = ini.ReadBool("Fullscreen", true, "Graphics");
            settings.borderless = ini.ReadBool("Borderless", true, "Graphics");
            settings.resolution = ini.ReadString("Resolution", "Auto", "Graphics");   
            settings.v_sync = ini.ReadBool("VSync", true, "Graphics");
            settings.dynamic_sprites = ini.ReadBool("DynamicSprites", true, "Graphics");
            settings.texture_resolution = (TextureResolution)ini.ReadEnum(typeof(TextureResolution), "TextureResolution", TextureResolution.High, "Graphics");
            settings.texture_compression = (TextureCompression)ini.ReadEnum(typeof(TextureCompression), "TextureCompression", TextureCompression.Off, "Graphics");
            settings.map_zoom_far = ini.ReadBool("MapZoomFar", false, "Graphics");
            settings.shadows = (ShadowsResolution)ini.ReadEnum(typeof(ShadowsResolution), "Shadows", ShadowsResolution.Low, "Graphics");
            settings.clouds = ini.ReadBool("Clouds", true, "Graphics");
            settings.lights = (ShadowsResolution)ini.ReadEnum(typeof(ShadowsResolution), "Lights", ShadowsResolution.Low, "Graphics");
            settings.blur = ini.ReadBool("Blur", true, "Graphics");
            settings.particles = ini.ReadBool("Particles", true, "Graphics");
            settings.foliage = ini.ReadBool("Foliage", true, "Graphics");
            settings.filter = ini.ReadString("Filter", "filter_vignette", "Graphics");
            settings.dark_mode = ini.ReadBool("DarkMode", false, "Graphics");
            settings.power_saving = ini.ReadBool("PowerSaving", false, "Graphics");
            // People is written to the file but never read back, so it is always true after
            // loading.
            settings.people = true;
            /*Audio*/
            settings.volume = ini.ReadFloat("Volume", 1, "Audio");
            settings.volume_interface = ini.ReadFloat("VolumeInterface", 1, "Audio");
            settings.ambience = ini.ReadFloat("Ambience", 1, "Audio");
            settings.music = ini.ReadFloat("Music", 1, "Audio");
            /*Modding*/
            settings.mods_alternative_path = ini.ReadStringArray("AlternativePath", settings.mods_alternative_path, "Modding");
            return settings;
        }

		/// <summary>
		/// Creates the app-data folder first, because saving the file would fail if it does not
		/// exist.
		/// </summary>
		public void Save()
		{
            Directory.CreateDirectory(Data.GetAppDataPath());
            SaveIni(Data.GetAppDataPath() + "Settings.ini");
		}

		private void SaveIni(string path)
		{
            var ini = GetINI();
            ini.Save(path);
        }

		public IniIO GetINI()
		{
            var ini = new IniIO();
            ini.WriteSection("General");
			ini.WriteKey("RunInBackground", run_in_background);
            ini.WriteKey("UIZoomBase", ui_zoom_base);
			ini.WriteKey("UIZoomMap", ui_zoom_map);
			ini.WriteKey("CustomCursor", custom_cursor);
			ini.WriteKey("UIZoomCursor", ui_zoom_mouse);
			ini.WriteKey("CompactUI", compact_ui);
			ini.WriteKey("ContainMouse", contain_mouse);
			ini.WriteKey("MouseSensitivity", mouse_sensitivity);
			ini.WriteKey("MapStationNames", map_station_names);
			ini.WriteKey("MapCityNames", map_city_names);
			ini.WriteKey("Language", language);
            ini.WriteKey("Autosaves", autosaves);
            ini.WriteKey("AutosaveInterval", autosave_interval);
            ini.WriteKey("Advisor", advisor);
            ini.WriteKey("Problems", problems);
            ini.WriteKey("FastStart", fast_start);
            ini.WriteKey("MousePan", mouse_pan);
            ini.WriteKey("Sort", sort);
            ini.WriteKey("SortBlueprints", sort_blueprints);
			ini.WriteKey("ScenarioTips", scenario_tips);
            ini.WriteBlank();
            ini.WriteSection("Graphics");
			ini.WriteKey("Fullscreen", full_screen);
			ini.WriteKey("Borderless", borderless);
			ini.WriteKey("Resolution", resolution);
			ini.WriteKey("VSync", v_sync);
			ini.WriteKey("DynamicSprites", dynamic_sprites);
			ini.WriteKey("TextureResolution", texture_resolution);
			ini.WriteKey("TextureCompression", texture_compression);
			ini.WriteKey("MapZoomFar", map_zoom_far);
			ini.WriteKey("Shadows", shadows);
			ini.WriteKey("Clouds", clouds);
			ini.WriteKey("Lights", lights);
			ini.WriteKey("Blur", blur);
			ini.WriteKey("Particles", particles);
			ini.WriteKey("Foliage", foliage);
			ini.WriteKey("Filter", filter);
            ini.WriteKey("DarkMode", dark_mode);
            ini.WriteKey("PowerSaving", power_saving);
			ini.WriteKey("People", people);
			ini.WriteBlank();
			ini.WriteSection("Audio");
			ini.WriteKey("Volume", volume);
            ini.WriteKey("VolumeInterface", volume_interface);
			ini.WriteKey("Ambience", ambience);
			ini.WriteKey("Music", music);
			ini.WriteBlank();
            ini.WriteSection("Modding");
            ini.WriteKey("AlternativePath", mods_alternative_path);
            return ini;
		}

		public GameSettings Copy()
		{
			return new GameSettings()
			{
				full_screen = full_screen,
				resolution = resolution,
				v_sync = v_sync,
				borderless = borderless,
                dynamic_sprites = dynamic_sprites,
                run_in_background = run_in_background, 
				sort = sort,
				sort_blueprints = sort_blueprints,
				scenario_tips = scenario_tips,
                texture_resolution = texture_resolution,
                texture_compression = texture_compression,
                map_zoom_far = map_zoom_far,
                shadows = shadows,
                lights = lights,
                clouds = clouds,
                blur = blur,
                filter = filter,
                dark_mode = dark_mode,
				particles = particles,
				foliage = foliage,
				power_saving = power_saving,
				people = people,
				volume = volume,
				volume_interface = volume_interface,
                ambience = ambience,
                music = music,
				ui_zoom_base = ui_zoom_base,
				ui_zoom_map = ui_zoom_map,
				ui_zoom_mouse = ui_zoom_mouse,
				compact_ui = compact_ui,
				map_station_names = map_station_names,
				map_city_names = map_city_names,
				custom_cursor = custom_cursor,
				contain_mouse = contain_mouse,
				mouse_sensitivity = mouse_sensitivity,
				language = language,
				autosaves = autosaves,
				autosave_interval = autosave_interval,
                advisor = advisor,
                problems = problems,
                fast_start = fast_start,
                mouse_pan = mouse_pan,
                mods_alternative_path = mods_alternative_path
            };
		}

		/// <summary>
		/// Compares values rather than references. Compare reads fields directly, so a null operand
		/// throws, and mods_alternative_path is not compared.
		/// </summary>
		public static bool operator ==(GameSettings a, GameSettings b) => Compare(a, b);
		public static bool operator !=(GameSettings a, GameSettings b) => !Compare(a, b);

		private static bool Compare(GameSettings a, GameSettings b)
		{
			return a.full_screen == b.full_screen &&
				a.resolution == b.resolution &&
				a.v_sync == b.v_sync &&
				a.borderless == b.borderless &&
				a.dynamic_sprites == b.dynamic_sprites &&
                a.run_in_background == b.run_in_background &&
                a.texture_resolution == b.texture_resolution &&
				a.texture_compression == b.texture_compression &&
				a.sort == b.sort &&
				a.sort_blueprints == b.sort_blueprints &&
                a.scenario_tips == b.scenario_tips &&
				a.map_zoom_far == b.map_zoom_far &&
				a.shadows == b.shadows &&
				a.clouds == b.clouds &&
				a.lights == b.lights &&
				a.blur == b.blur &&
                a.filter == b.filter &&
                a.power_saving == b.power_saving &&
                a.people == b.people &&
				a.particles == b.particles &&
				a.foliage == b.foliage &&
				a.ui_zoom_base == b.ui_zoom_base &&
                a.ui_zoom_map == b.ui_zoom_map &&
				a.ui_zoom_mouse == b.ui_zoom_mouse &&
				a.compact_ui == b.compact_ui &&
				a.custom_cursor == b.custom_cursor &&
				a.contain_mouse == b.contain_mouse &&
				a.dark_mode == b.dark_mode &&
                a.advisor == b.advisor && 
                a.problems == b.problems &&
                a.fast_start == b.fast_start &&
                a.mouse_pan == b.mouse_pan &&
                a.mouse_sensitivity == b.mouse_sensitivity &&
                a.map_station_names == b.map_station_names &&
                a.map_city_names == b.map_city_names &&
                a.music == b.music &&
                a.volume == b.volume &&
                a.volume_interface == b.volume_interface &&
                a.ambience == b.ambience &&
                a.language == b.language &&
                a.autosaves == b.autosaves &&
				a.autosave_interval == b.autosave_interval;
		}
    }
}
