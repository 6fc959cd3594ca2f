/*
 * Holds game-wide defaults as static fields: entity references, shaders, zoom and simulation
 * tuning numbers, colours, particles and sounds. Load walks the mods in Modding.Order and reads
 * each enabled mod's "Defaults" def file. A later mod overrides only the keys it sets. A missing
 * key or an entity name that does not resolve keeps the value an earlier mod left, through
 * GetEntity and the fallback arguments of the getters. A few properties pick between paired fields
 * on every read based on Main.settings, so toggling dark mode or far map zoom needs no reload.
 * Entity names are looked up in data, so the entities they name must already be registered there
 * when Load runs.
 */
using Microsoft.Xna.Framework;
using STMG.Utility;
using STVisual.DefReader;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData.DefReader;
using System;
using System.IO;

namespace Sweet_Transit.GameData
{
	public static class Defaults
	{
		/// <summary>
		/// Hard-coded here and not read from any Defaults file.
		/// </summary>
		public static STVisual.Utility.Version version = new(0, 4, 15);

		/// <summary>
		/// Taken from the World section's "tile" key.
		/// </summary>
		public static TileEntity tile;
		/// <summary>
		/// The light and dark variants are both loaded from the World section, and callers normally
		/// read them through Out_of_map.
		/// </summary>
		public static OutOfMapEntity out_of_map;
		public static OutOfMapEntity out_of_map_dark;
		/// <summary>
		/// Evaluated on every access, so switching Main.settings.dark_mode takes effect immediately
		/// without calling Load again.
		/// </summary>
		public static OutOfMapEntity Out_of_map
        {
			get
            {
				return Main.settings.dark_mode ? out_of_map_dark : out_of_map;
            }
        }

		/// <summary>
		/// Filled from the WorldUI section; each key matches the field name.
		/// </summary>
		public static RailsUIEntity rails_ui;
		public static UIEntity arrow_start;
		public static UIEntity arrow_end;
		public static UIEntity arrow_all;
		public static UIEntity arrow_one_direction;
		public static UIEntity arrow_multi_direction;
		public static UIEntity arrow_one_direction_a;
		public static UIEntity arrow_one_direction_a_inv;
		public static UIEntity arrow_multi_direction_a;
		public static UIEntity arrow_one_direction_b;
		public static UIEntity arrow_one_direction_b_inv;
		public static UIEntity arrow_multi_direction_b;
		public static UIEntity no_connection;
		/// <summary>
		/// A TextureEntity rather than a UIEntity. After loading, its underlying Texture2D gets
		/// tagged with SpriteLayer.LightShape.
		/// </summary>
		public static TextureEntity cursor_light;
		public static UIEntity grid_border;

		/// <summary>
		/// Normal and far pairs of zoom limits. The three properties below choose the far value
		/// when Main.settings.map_zoom_far is set.
		/// </summary>
		public static float map_zoom_threshold;
		public static float map_zoom_fade_threshold;
		public static float map_zoom_ui_change;
		public static float map_zoom_threshold_far;
		public static float map_zoom_fade_threshold_far;
		public static float map_zoom_ui_change_far;
		/// <summary>
		/// Recomputed on each read from the current map_zoom_far setting.
		/// </summary>
		public static float Map_zoom_threshold
        {
			get
            {
				return Main.settings.map_zoom_far ? map_zoom_threshold_far : map_zoom_threshold;
            }
        }
		/// <summary>
		/// Load clamps both fade values so they never exceed the matching threshold, so this getter
		/// never returns more than Map_zoom_threshold.
		/// </summary>
		public static float Map_zoom_fade_threshold
        {
			get
            {
				return Main.settings.map_zoom_far ? map_zoom_fade_threshold_far : map_zoom_fade_threshold;
            }
        }
		/// <summary>
		/// Same normal and far selection as the two properties above.
		/// </summary>
		public static float Map_zoom_ui_change
        {
			get
            {
				return Main.settings.map_zoom_far ? map_zoom_ui_change_far : map_zoom_ui_change;
            }
        }
		public static float map_zoom_ui_scale_until;
		public static float map_ui_fade_start;
		public static float map_ui_fade_end;
		public static float map_blur_start;
		public static float map_blur_strength;
		public static float camera_sensitivity;
		/// <summary>
		/// Replaced as a whole array when a mod sets "zoom_levels"; its entries are not merged with
		/// an earlier mod's entries.
		/// </summary>
		public static float[] zoom_levels;
		public static float tree_sway_zoom;
		public static float people_draw_zoom;

		/// <summary>
		/// Filled from the Debug section.
		/// </summary>
		public static UIEntity debug_center;
		public static UIEntity collision_circle;
		public static UIEntity collision_rectangle;

		public static RailsEntity fallback_rails;
		public static RailSignalEntity fallback_rail_signal;
		/// <summary>
		/// fallback_tile and fallback_mountain come from the Fallback section's "tile" and
		/// "mountain" keys.
		/// </summary>
		public static TileEntity fallback_tile;
		public static MountainEntity fallback_mountain;

		/// <summary>
		/// Shader keys in the Shaders section drop the "shader_" prefix. shader_to_shadow_map is
		/// read from the key "shape_to_shadow_map".
		/// </summary>
		public static ShaderEntity shader_default;
		public static ShaderEntity shader_default_sampled;
		public static ShaderEntity shader_multiply;
		public static ShaderEntity shader_masked;
		public static ShaderEntity shader_shadow;
		public static ShaderEntity shader_to_shadow_map;
		public static ShaderEntity shader_shadow_to_shadow_map;
		public static ShaderEntity shader_blur;
		public static ShaderEntity shader_grayscale;
		public static ShaderEntity shader_grayscale_map;
		public static ShaderEntity shader_grayscale_no_tint;
		public static ShaderEntity shader_alpha;
		public static ShaderEntity shader_color;
		public static ShaderEntity shader_lerp;
		public static ShaderEntity shader_clouds;
		public static ShaderEntity shader_selection;
		public static ShaderEntity shader_water;
		/// <summary>
		/// Read without a fallback argument. Unlike the other settings, it is reassigned by every
		/// mod whose file has a Shaders section instead of being kept from an earlier mod.
		/// </summary>
		public static bool reload_shaders;

		/// <summary>
		/// Time and day-cycle tuning read from the Settings section.
		/// </summary>
		public static float bells_time;
		public static float day_speed;
		public static float time_speed_fast;
		public static float time_speed_faster;
		public static bool show_performance_stats;

		/// <summary>
		/// Happiness and attractiveness tuning from the Settings section.
		/// </summary>
		public static float most_attractivness_happiness;
		public static float attractivness_happiness;
		public static float attractivness_happiness_max;
		public static float attractivness_happiness_min;
		public static float travel_positive_happiness;
		public static float travel_negative_happiness;
		/// <summary>
		/// Read with GetInt, unlike the float happiness values around it.
		/// </summary>
		public static int travel_negative_threshold;
		public static float grow_unhappy;
		public static float no_work_happiness;
		public static float no_work_threshold;
		public static float walk_speed;
		public static float specialization_bonus;
		public static int specialization_bonus_max_count;
		public static float pollution_debuff;
		/// <summary>
		/// stamps_cost and stamps_cost_limit are integers, while stamps_cost_step is a float.
		/// </summary>
		public static int stamps_cost;
		public static float stamps_cost_step;
		public static int stamps_cost_limit;
		public static float stamps_depot;
		public static float stamps_population;
		public static float stamps_attractiveness;
		public static float stamps_storage_warehouse;
		public static float stamps_storage_settlement;
		public static float stamps_storage_production;
		public static float stamps_range_warehouse;
		public static float stamps_range_settlement;
		public static float stamps_range_production;

		/// <summary>
		/// Clamped in Load to the range 16 to 512 after it is read.
		/// </summary>
		public static int max_world_size;
		public static int max_path_rail_connections;
		/// <summary>
		/// Capped at 65533 in Load, whatever the file asks for.
		/// </summary>
		public static int max_path_rail_sections;
		public static bool train_collision;
		public static int build_history;

		/// <summary>
		/// All colours here are read from the BuildMode section.
		/// </summary>
		public static Color color_selection;
		public static Color color_hover;
		public static Color color_selection_help;
		public static Color color_helpers;
		public static Color color_connection;
		public static Color color_train_path_map;
		public static Color color_item_build;
		public static Color color_item_invalid;
		public static Color color_item_remove;

		public static Color color_ui_build;
		public static Color color_ui_remove;

		public static Color color_world_not_important;
		public static Color color_world_can_destroy;
		public static Color color_world_collision;
		public static Color color_world_selection;
		public static Color color_world_influence_positive;
		public static Color color_world_influence_negative;
		public static Color color_world_mountain;
		public static Color color_world_cant_build;
		public static Color color_world_water;
		public static Color color_world_water_build;
		/// <summary>
		/// Raw colour read from the key "color_world_water_reflection". The field name ends in "_c"
		/// and the key does not.
		/// </summary>
		public static Color color_world_water_reflection_c;
		/// <summary>
		/// Derived from color_world_water_reflection_c through Color.ToVector3, which gives each
		/// channel in the 0 to 1 range. For example, a channel of 255 becomes 1.0 and 51 becomes
		/// 0.2.
		/// </summary>
		public static Vector3 color_world_water_reflection;

		public static Color color_text_main;
		public static Color color_text_secondary;
		public static Color color_text_tertiary;
		public static Color color_text_negative;
		public static Color color_text_selection;
		public static Color color_text_selection_text;
		public static Color color_bm_map;
		public static Color color_map_icon_back;
		public static Color color_entrance_icon;
		public static Color color_exit_icon;

		/// <summary>
		/// Particle entities, also read from the BuildMode section.
		/// </summary>
		public static ParticleEntity particle_build;
		public static ParticleEntity particle_remove;
		public static ParticleEntity particle_build_small;
		public static ParticleEntity particle_remove_small;

		/// <summary>
		/// Filled from the Sounds section; each key matches the field name.
		/// </summary>
		public static SoundEntity sound_ach;
		public static SoundEntity sound_bm_toggle;
		public static SoundEntity sound_rotate;
		public static SoundEntity sound_speed_up;
		public static SoundEntity sound_speed_down;
		public static SoundEntity sound_button_press;
		public static SoundEntity sound_button_enter;
		public static SoundEntity sound_menu_press;
		public static SoundEntity sound_menu_enter;
		public static SoundEntity sound_select;
		public static SoundEntity sound_track;
		public static SoundEntity sound_build;
		public static SoundEntity sound_sell;
		public static SoundEntity sound_place;
		public static SoundEntity sound_error;
		public static SoundEntity sound_open_ui_soft;
		public static SoundEntity sound_open_ui_main;
		public static SoundEntity sound_open_ui_main_half;
		/// <summary>
		/// Uses its own entity type; the cast inside GetEntity needs the named entity to be an
		/// AmbienceSoundEntity.
		/// </summary>
		public static AmbienceSoundEntity ambience_move;
		public static SoundEntity sound_train_tracks;
		public static SoundEntity sound_train_braking;
		public static SoundEntity sound_bells;

		/// <summary>
		/// Applies each mod's Defaults file over the current static values. Order sets precedence:
		/// with mods A then B, a key set by both ends as B's value, and a key set only by A stays
		/// A's.
		/// </summary>
		public static void Load(Data data)
		{
			foreach (ModItem c in Modding.Order)
			{
				// The file is named "Defaults" with no extension and sits directly in the mod's
				// folder, joined with the Data.Sp separator.
				string path = c.Path + Data.Sp + "Defaults";

				// Registers a quoted "<name>.default" constant for every mod in the order, before
				// the checks below. Mods that are disabled or have no Defaults file are registered
				// too.
				data.constants.Add("\"" + c.Name.Trim() + ".default\"");

				// The file must exist and the mod must be marked to load; otherwise the mod
				// contributes nothing beyond the constant above.
				if (File.Exists(path) && c.load)
				{
					DefValueArray input = DefValueParser.Get(path, true);

					// Every section is optional. A null child means this mod leaves that whole
					// group untouched.
					DefValueArray p = input.GetChild("World");
					if (p != null)
					{
						// GetEntity returns the current value when the key is absent or the name
						// does not resolve, so a partial file only overrides what it names.
						tile = GetEntity(p.GetString("tile"), data, tile);
						out_of_map = GetEntity(p.GetString("out_of_map"), data, out_of_map);
						out_of_map_dark = GetEntity(p.GetString("out_of_map_dark"), data, out_of_map_dark);
					}

					p = input.GetChild("WorldUI");
					if (p != null)
					{
						rails_ui = GetEntity(p.GetString("rails_ui"), data, rails_ui);
						arrow_start = GetEntity(p.GetString("arrow_start"), data, arrow_start);
						arrow_end = GetEntity(p.GetString("arrow_end"), data, arrow_end);
						arrow_all = GetEntity(p.GetString("arrow_all"), data, arrow_all);
						arrow_one_direction = GetEntity(p.GetString("arrow_one_direction"), data, arrow_one_direction);
						arrow_multi_direction = GetEntity(p.GetString("arrow_multi_direction"), data, arrow_multi_direction);
						arrow_one_direction_a = GetEntity(p.GetString("arrow_one_direction_a"), data, arrow_one_direction_a);
						arrow_one_direction_a_inv = GetEntity(p.GetString("arrow_one_direction_a_inv"), data, arrow_one_direction_a_inv);
						arrow_multi_direction_a = GetEntity(p.GetString("arrow_multi_direction_a"), data, arrow_multi_direction_a);
						arrow_one_direction_b = GetEntity(p.GetString("arrow_one_direction_b"), data, arrow_one_direction_b);
						arrow_one_direction_b_inv = GetEntity(p.GetString("arrow_one_direction_b_inv"), data, arrow_one_direction_b_inv);
						arrow_multi_direction_b = GetEntity(p.GetString("arrow_multi_direction_b"), data, arrow_multi_direction_b);
						no_connection = GetEntity(p.GetString("no_connection"), data, no_connection);
						cursor_light = GetEntity(p.GetString("cursor_light"), data, cursor_light);
						grid_border = GetEntity(p.GetString("grid_border"), data, grid_border);
						// The tag is only applied when a graphics device exists. It is reapplied
						// each time a mod supplies a WorldUI section, even if cursor_light did not
						// change.
						if (Main.graphics != null)
						{
							// Tags the texture under cursor_light, fetched for the current
							// graphics device, with SpriteLayer.LightShape. cursor_light is
							// dereferenced here, so it must be set by this mod or an earlier one.
							cursor_light.Sprite.Atlas.texture.GetTexture2D(Main.graphics.GraphicsDevice).Tag = Sweet_Transit.CustomGraphics.SpriteLayer.LightShape;
						}
					}

					p = input.GetChild("Debug");
					if (p != null)
					{
						debug_center = GetEntity(p.GetString("debug_center"), data, debug_center);
						collision_circle = GetEntity(p.GetString("collision_circle"), data, collision_circle);
						collision_rectangle = GetEntity(p.GetString("collision_rectangle"), data, collision_rectangle);
					}

					p = input.GetChild("Fallback");
					if (p != null)
					{
						fallback_tile = GetEntity(p.GetString("tile"), data, fallback_tile);
						fallback_mountain = GetEntity(p.GetString("mountain"), data, fallback_mountain);
					}

					p = input.GetChild("Shaders");
					if (p != null)
					{
						shader_default = GetEntity(p.GetString("default"), data, shader_default);
						shader_default_sampled = GetEntity(p.GetString("default_sampled"), data, shader_default_sampled);
						shader_multiply = GetEntity(p.GetString("multiply"), data, shader_multiply);
						shader_masked = GetEntity(p.GetString("masked"), data, shader_masked);
						shader_shadow = GetEntity(p.GetString("shadow"), data, shader_shadow);
						shader_to_shadow_map = GetEntity(p.GetString("shape_to_shadow_map"), data, shader_to_shadow_map);
						shader_shadow_to_shadow_map = GetEntity(p.GetString("shadow_to_shadow_map"), data, shader_shadow_to_shadow_map);
						shader_blur = GetEntity(p.GetString("blur"), data, shader_blur);
						shader_grayscale = GetEntity(p.GetString("grayscale"), data, shader_grayscale);
						shader_grayscale_map = GetEntity(p.GetString("grayscale_map"), data, shader_grayscale_map);
						shader_grayscale_no_tint = GetEntity(p.GetString("grayscale_no_tint"), data, shader_grayscale_no_tint);
						shader_alpha = GetEntity(p.GetString("alpha"), data, shader_alpha);
						shader_color = GetEntity(p.GetString("color"), data, shader_color);
						shader_lerp = GetEntity(p.GetString("lerp"), data, shader_lerp);
						shader_clouds = GetEntity(p.GetString("clouds"), data, shader_clouds);
						shader_water = GetEntity(p.GetString("water"), data, shader_water);
						reload_shaders = p.GetBool("reload_shaders");
					}

					p = input.GetChild("Settings");
					if (p != null)
					{
						// Each getter is passed the field's present value as its fallback. If the
						// base game sets camera_sensitivity to 1.0 and a later mod omits the key,
						// it stays 1.0.
						camera_sensitivity = p.GetFloat("camera_sensitivity", camera_sensitivity);
						// When the key is missing, the existing array reference is kept.
						zoom_levels = p.GetFloatArray("zoom_levels", zoom_levels);
						map_zoom_threshold = p.GetFloat("map_zoom_threshold", map_zoom_threshold);
						map_zoom_fade_threshold = p.GetFloat("map_zoom_fade_threshold", map_zoom_fade_threshold);
						map_zoom_ui_change = p.GetFloat("map_zoom_ui_change", map_zoom_ui_change);
						map_zoom_threshold_far = p.GetFloat("map_zoom_threshold_far", map_zoom_threshold_far);
						map_zoom_fade_threshold_far = p.GetFloat("map_zoom_fade_threshold_far", map_zoom_fade_threshold_far);
						map_zoom_ui_change_far = p.GetFloat("map_zoom_ui_change_far", map_zoom_ui_change_far);
						map_zoom_ui_scale_until = p.GetFloat("map_zoom_ui_scale_until", map_zoom_ui_scale_until);
						map_ui_fade_start = p.GetFloat("map_ui_fade_start", map_ui_fade_start);
						map_ui_fade_end = p.GetFloat("map_ui_fade_end", map_ui_fade_end);
						map_blur_start = p.GetFloat("map_blur_start", map_blur_start);
						map_blur_strength = p.GetFloat("map_blur_strength", map_blur_strength);
						tree_sway_zoom = p.GetFloat("tree_sway_zoom", tree_sway_zoom);
						people_draw_zoom = p.GetFloat("people_draw_zoom", people_draw_zoom);

						bells_time = p.GetFloat("bells_time", bells_time);
						day_speed = p.GetFloat("day_speed", day_speed);
						time_speed_fast = p.GetFloat("time_speed_fast", time_speed_fast);
						time_speed_faster = p.GetFloat("time_speed_faster", time_speed_faster);
						show_performance_stats = p.GetBool("show_performance_stats", show_performance_stats);

						most_attractivness_happiness = p.GetFloat("most_attractivness_happiness", most_attractivness_happiness);
						attractivness_happiness = p.GetFloat("attractivness_happiness", attractivness_happiness);
						attractivness_happiness_max = p.GetFloat("attractivness_happiness_max", attractivness_happiness_max);
						attractivness_happiness_min = p.GetFloat("attractivness_happiness_min", attractivness_happiness_min);

						travel_positive_happiness = p.GetFloat("travel_positive_happiness", travel_positive_happiness);
						travel_negative_happiness = p.GetFloat("travel_negative_happiness", travel_negative_happiness);
						travel_negative_threshold = p.GetInt("travel_negative_threshold", travel_negative_threshold);
						grow_unhappy = p.GetFloat("grow_unhappy", grow_unhappy);
						no_work_happiness = p.GetFloat("no_work_happiness", no_work_happiness);
						no_work_threshold = p.GetFloat("no_work_threshold", no_work_threshold);
						walk_speed = p.GetFloat("walk_speed", walk_speed);
						specialization_bonus = p.GetFloat("specialization_bonus", specialization_bonus);
						specialization_bonus_max_count = p.GetInt("specialization_bonus_max_count", specialization_bonus_max_count);

						pollution_debuff = p.GetFloat("pollution_debuff", pollution_debuff);

						stamps_cost = p.GetInt("stamps_cost", stamps_cost);
						stamps_cost_step = p.GetFloat("stamps_cost_step", stamps_cost_step);
						stamps_cost_limit = p.GetInt("stamps_cost_limit", stamps_cost_limit);

						stamps_depot = p.GetFloat("stamps_depot", stamps_depot);
						stamps_population = p.GetFloat("stamps_population", stamps_population);
						stamps_attractiveness = p.GetFloat("stamps_attractiveness", stamps_attractiveness);

						stamps_storage_warehouse = p.GetFloat("stamps_storage_warehouse", stamps_storage_warehouse);
						stamps_storage_settlement = p.GetFloat("stamps_storage_settlement", stamps_storage_settlement);
						stamps_storage_production = p.GetFloat("stamps_storage_production", stamps_storage_production);

						stamps_range_warehouse = p.GetFloat("stamps_range_warehouse", stamps_range_warehouse);
						stamps_range_settlement = p.GetFloat("stamps_range_settlement", stamps_range_settlement);
						stamps_range_production = p.GetFloat("stamps_range_production", stamps_range_production);

						max_world_size = p.GetInt("max_world_size", max_world_size);
						max_path_rail_connections = p.GetInt("max_path_rail_connections", max_path_rail_connections);
						// Takes the smaller of the file's value and 65533. A file value of 70000
						// becomes 65533, while 2000 stays 2000.
						max_path_rail_sections = MathHelper.Min(p.GetInt("max_path_rail_sections", max_path_rail_sections), 65533);
						train_collision = p.GetBool("train_collision", train_collision);
						build_history = p.GetInt("build_history", build_history);
						// Writes straight into SongManager rather than into a field of this class.
						// The current fade speed is the fallback.
						SongManager.Fade_speed = p.GetFloat("song_fade_speed", SongManager.Fade_speed);

						// Clamps the world size into the range 16 to 512. A file value of 1000
						// becomes 512, and 8 becomes 16. It runs only when this mod's file has a
						// Settings section, but the clamped value carries over to later mods.
						if (max_world_size > 512)
                        {
							max_world_size = 512;
                        }
						else if(max_world_size < 16)
                        {
							max_world_size = 16;
                        }

						// Keeps the fade threshold at or below the zoom threshold. With a
						// threshold of 0.5 and a fade threshold of 0.7, the fade threshold becomes
						// 0.5. Only the fade value is lowered; the threshold itself is never
						// raised.
						if (map_zoom_fade_threshold > map_zoom_threshold)
							map_zoom_fade_threshold = map_zoom_threshold;

						// Same clamp for the far pair that Map_zoom_fade_threshold returns when
						// far zoom is on.
						if (map_zoom_fade_threshold_far > map_zoom_threshold_far)
							map_zoom_fade_threshold_far = map_zoom_threshold_far;
					}

					// Despite its name, this section also supplies text, map and icon colours and
					// the build and remove particles.
					p = input.GetChild("BuildMode");
					if (p != null)
					{
						color_selection = p.GetColor("color_selection", color_selection);
						color_hover = p.GetColor("color_hover", color_hover);
						color_selection_help = p.GetColor("color_selection_help", color_selection_help);
						color_helpers = p.GetColor("color_helpers", color_helpers);
						color_connection = p.GetColor("color_connection", color_connection);
						color_train_path_map = p.GetColor("color_train_path_map", color_train_path_map);
						color_item_build = p.GetColor("color_item_build", color_item_build);
						color_item_invalid = p.GetColor("color_item_invalid", color_item_invalid);
						color_item_remove = p.GetColor("color_item_remove", color_item_remove);

						color_ui_build = p.GetColor("color_ui_build", color_ui_build);
						color_ui_remove = p.GetColor("color_ui_remove", color_ui_remove);

						color_world_not_important = p.GetColor("color_world_not_important", color_world_not_important);
						color_world_can_destroy = p.GetColor("color_world_can_destroy", color_world_can_destroy);
						color_world_collision = p.GetColor("color_world_collision", color_world_collision);
						color_world_selection = p.GetColor("color_world_selection", color_world_selection);
						color_world_influence_positive = p.GetColor("color_world_influence_positive", color_world_influence_positive);
						color_world_influence_negative = p.GetColor("color_world_influence_negative", color_world_influence_negative);
						color_world_mountain = p.GetColor("color_world_mountain", color_world_mountain);
						color_world_cant_build = p.GetColor("color_world_cant_build", color_world_cant_build);
						color_world_water = p.GetColor("color_world_water", color_world_water);
						color_world_water_build = p.GetColor("color_world_water_build", color_world_water_build);
						// Reads the key "color_world_water_reflection" into the "_c" field. Its
						// Vector3 form is derived at the end of this block.
						color_world_water_reflection_c = p.GetColor("color_world_water_reflection", color_world_water_reflection_c);

						color_text_main = p.GetColor("color_text_main", color_text_main);
						color_text_secondary = p.GetColor("color_text_secondary", color_text_secondary);
						color_text_tertiary = p.GetColor("color_text_tertiary", color_text_tertiary);
						color_text_negative = p.GetColor("color_text_negative", color_text_negative);
						color_text_selection = p.GetColor("color_text_selection", color_text_selection);
						color_text_selection_text = p.GetColor("color_text_selection_text", color_text_selection_text);
						color_bm_map = p.GetColor("color_bm_map", color_bm_map);
						color_map_icon_back = p.GetColor("color_map_icon_back", color_map_icon_back);
						color_entrance_icon = p.GetColor("color_entrance_icon", color_entrance_icon);
						color_exit_icon = p.GetColor("color_exit_icon", color_exit_icon);

						// Particles are entity lookups, so they go through GetEntity rather than
						// GetColor.
						particle_build = GetEntity(p.GetString("particle_build"), data, particle_build);
						particle_remove = GetEntity(p.GetString("particle_remove"), data, particle_remove);
						particle_build_small = GetEntity(p.GetString("particle_build_small"), data, particle_build_small);
						particle_remove_small = GetEntity(p.GetString("particle_remove_small"), data, particle_remove_small);

						// Recomputed every time a BuildMode section is read, so the Vector3 always
						// matches the latest colour, including one inherited from an earlier mod.
						color_world_water_reflection = color_world_water_reflection_c.ToVector3();
					}

					p = input.GetChild("Sounds");
					if (p != null)
					{
						sound_ach = GetEntity(p.GetString("sound_ach"), data, sound_ach);
						sound_bm_toggle = GetEntity(p.GetString("sound_bm_toggle"), data, sound_bm_toggle);
						sound_rotate = GetEntity(p.GetString("sound_rotate"), data, sound_rotate);
						sound_speed_up = GetEntity(p.GetString("sound_speed_up"), data, sound_speed_up);
						sound_speed_down = GetEntity(p.GetString("sound_speed_down"), data, sound_speed_down);
						sound_button_press = GetEntity(p.GetString("sound_button_press"), data, sound_button_press);
						sound_button_enter = GetEntity(p.GetString("sound_button_enter"), data, sound_button_enter);
						sound_menu_press = GetEntity(p.GetString("sound_menu_press"), data, sound_menu_press);
						sound_menu_enter = GetEntity(p.GetString("sound_menu_enter"), data, sound_menu_enter);
						sound_select = GetEntity(p.GetString("sound_select"), data, sound_select);
						sound_track = GetEntity(p.GetString("sound_track"), data, sound_track);
						sound_build = GetEntity(p.GetString("sound_build"), data, sound_build);
						sound_sell = GetEntity(p.GetString("sound_sell"), data, sound_sell);
						sound_place = GetEntity(p.GetString("sound_place"), data, sound_place);
						sound_error = GetEntity(p.GetString("sound_error"), data, sound_error);
						sound_open_ui_soft = GetEntity(p.GetString("sound_open_ui_soft"), data, sound_open_ui_soft);
						sound_open_ui_main = GetEntity(p.GetString("sound_open_ui_main"), data, sound_open_ui_main);
						sound_open_ui_main_half = GetEntity(p.GetString("sound_open_ui_main_half"), data, sound_open_ui_main_half);

						// Resolved through GetEntity as an AmbienceSoundEntity; the remaining
						// entries are plain SoundEntity values.
						ambience_move = GetEntity(p.GetString("ambience_move"), data, ambience_move);
						sound_train_tracks = GetEntity(p.GetString("sound_train_tracks"), data, sound_train_tracks);
						sound_train_braking = GetEntity(p.GetString("sound_train_braking"), data, sound_train_braking);
						sound_bells = GetEntity(p.GetString("sound_bells"), data, sound_bells);
					}
				}
			}
		}

		/// <summary>
		/// Looks up an entity by name in data and casts it to T. It falls back to current when the
		/// name is null or the lookup returns null. A found entity of another type fails the cast
		/// and throws instead of falling back.
		/// </summary>
		private static T GetEntity<T>(string name, Data data, T current) where T : EntityBase
		{
			// A null name means the key was absent from the section, so the earlier value is kept.
			if (name == null)
				return current;

			T index = (T)data.GetByName(name);
			// An unknown name keeps the previous entity rather than clearing the field to null.
			if (index == null)
				index = current;

			return index;
		}
	}
}
