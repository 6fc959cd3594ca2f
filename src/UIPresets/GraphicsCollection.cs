/*
 * Caches UI sprites and the two default fonts in static properties, so drawing code can reach them
 * without repeating string lookups into the game data. Initialise fills these properties once
 * Main.data is loaded. Panels, Other and Icons copy the sprite of each named entry from the Panels
 * or UI collections, and Fonts resolves the regular and bold fonts. The font chosen is the one
 * named by the current localization, searched in FreeFonts before Fonts, with fixed default
 * entries as the fallback. ReloadFonts later repeats that resolution and unloads previous font
 * objects that neither property still uses, removing their textures from Main.data.
 */
using STMG.Drawing;
using STMG.Drawing.FreeType;
using STMG.UI;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity;

namespace Sweet_Transit.UIPresets
{
    /// <summary>
    /// All state here is static and shared by every caller. Each property stays at its default
    /// (null) until the method that assigns it has run, so nothing may read these before
    /// Initialise. The private setters mean only the loader methods below ever change a value, and
    /// only the two font properties change again after start-up, through ReloadFonts.
    /// </summary>
    public static class GraphicsCollection
    {
        /// <summary>
        /// The one panel property typed SpriteDirectional rather than ISpriteUI. The declared type
        /// of each property must accept the sprite stored on the entry it is loaded from, so
        /// changing a type here also changes what the matching loader line has to compile against.
        /// </summary>
        public static SpriteDirectional Panel_empty { get; private set; }
        public static ISpriteUI Panel_color_wheel { get; private set; }
        public static ISpriteUI Panel_ach { get; private set; }
        public static ISpriteUI Panel_bar_horizontal { get; private set; }
        public static ISpriteUI Panel_bar_vertical { get; private set; }
        public static ISpriteUI Panel_challenge_bar { get; private set; }
        public static ISpriteUI Panel_challenge_fill { get; private set; }
        public static ISpriteUI Panel_challenge_shadow { get; private set; }
        public static ISpriteUI Panel_dark_grey { get; private set; }
        public static ISpriteUI Panel_dark_grey_curve { get; private set; }
        public static ISpriteUI Panel_dropdown { get; private set; }
        public static ISpriteUI Panel_engraving { get; private set; }
        public static ISpriteUI Panel_float_button { get; private set; }
        public static ISpriteUI Panel_hollow { get; private set; }
        public static ISpriteUI Panel_hollow_name { get; private set; }
        public static ISpriteUI Panel_hollow_name_selected { get; private set; }
        public static ISpriteUI Panel_info { get; private set; }
        public static ISpriteUI Panel_info_hole { get; private set; }
        public static ISpriteUI Panel_info_shadow { get; private set; }
        public static ISpriteUI Panel_info_trim { get; private set; }
        public static ISpriteUI Panel_knob { get; private set; }
        public static ISpriteUI Panel_leather_header { get; private set; }
        public static ISpriteUI Panel_leather_header_trim { get; private set; }
        public static ISpriteUI Panel_main_back { get; private set; }
        public static ISpriteUI Panel_main_front { get; private set; }
        public static ISpriteUI Panel_main_trim { get; private set; }
        public static ISpriteUI Panel_menu_shadow { get; private set; }
        public static ISpriteUI Panel_metal_background { get; private set; }
        public static ISpriteUI Panel_metal_bevel { get; private set; }
        public static ISpriteUI Panel_metal_box { get; private set; }
        public static ISpriteUI Panel_outline { get; private set; }
        public static ISpriteUI Panel_paper { get; private set; }
        public static ISpriteUI Panel_ring { get; private set; }
        public static ISpriteUI Panel_ring_trim { get; private set; }
        public static ISpriteUI Panel_round { get; private set; }
        public static ISpriteUI Panel_round_small { get; private set; }
        public static ISpriteUI Panel_shadow { get; private set; }
        public static ISpriteUI Panel_side_shadow { get; private set; }
        public static ISpriteUI Panel_slider { get; private set; }
        public static ISpriteUI Panel_slider_fill_h_slim { get; private set; }
        public static ISpriteUI Panel_slider_track { get; private set; }
        public static ISpriteUI Panel_slider_track_h_slim { get; private set; }
        public static ISpriteUI Panel_slider_track_slim { get; private set; }
        public static ISpriteUI Panel_storage { get; private set; }
        public static ISpriteUI Panel_storage_fill { get; private set; }
        public static ISpriteUI Panel_storage_unfill { get; private set; }
        public static ISpriteUI Panel_time_button { get; private set; }
        public static ISpriteUI Panel_time_button_pressed { get; private set; }
        public static ISpriteUI Panel_time_trim { get; private set; }
        public static ISpriteUI Panel_trim { get; private set; }
        public static ISpriteUI Panel_trim_full { get; private set; }
        public static ISpriteUI Panel_trim_full_sharp { get; private set; }
        public static ISpriteUI Panel_trim_hang { get; private set; }
        public static ISpriteUI Panel_trim_right { get; private set; }
        public static ISpriteUI Panel_work_fill { get; private set; }
        public static ISpriteUI Panel_work_middle { get; private set; }
        public static ISpriteUI Panel_work_unfill { get; private set; }
        /// <summary>
        /// Properties from here through Logo are filled by Other. Their types alternate between
        /// SpriteDirectional and ISpriteUI entry by entry, so check the declared type before
        /// passing one where the other interface is expected.
        /// </summary>
        public static SpriteDirectional Ach_glow { get; private set; }
        public static SpriteDirectional Arrow { get; private set; }
        public static SpriteDirectional Build_environment { get; private set; }
        public static SpriteDirectional Build_industries { get; private set; }
        public static SpriteDirectional Build_logistics { get; private set; }
        public static SpriteDirectional Challenge_shadow { get; private set; }
        public static SpriteDirectional Challenge_star_1 { get; private set; }
        public static SpriteDirectional Challenge_star_1_off { get; private set; }
        public static SpriteDirectional Challenge_star_2 { get; private set; }
        public static SpriteDirectional Challenge_star_2_off { get; private set; }
        public static SpriteDirectional Challenge_star_3 { get; private set; }
        public static SpriteDirectional Challenge_star_3_off { get; private set; }
        public static SpriteDirectional Challenge_star_shadow { get; private set; }
        public static SpriteDirectional Challenge_star_shadow_off { get; private set; }
        public static SpriteDirectional Color_wheel { get; private set; }
        public static SpriteDirectional Cursor { get; private set; }
        public static SpriteDirectional Cursor_hand { get; private set; }
        public static SpriteDirectional Cursor_text { get; private set; }
        /// <summary>
        /// Although declared among the Other group, Hud_arrow and the properties after it are read
        /// from Main.data.Panels, not Main.data.UI. See the switch in Other.
        /// </summary>
        public static ISpriteUI Hud_arrow { get; private set; }
        public static ISpriteUI Hud_line { get; private set; }
        public static SpriteDirectional Map_arrow { get; private set; }
        public static SpriteDirectional Map_arrow_trim { get; private set; }
        public static ISpriteUI Map_box { get; private set; }
        public static ISpriteUI Map_box_trim { get; private set; }
        public static SpriteDirectional Map_spot { get; private set; }
        public static SpriteDirectional Map_spot_trim { get; private set; }
        public static SpriteDirectional Metal_arrow_up { get; private set; }
        public static SpriteDirectional Panel_bm { get; private set; }
        public static SpriteDirectional Panel_bm_trim { get; private set; }
        public static SpriteDirectional Picker_fill { get; private set; }
        public static SpriteDirectional Picker_trim { get; private set; }
        public static SpriteDirectional Production_gear { get; private set; }
        public static SpriteDirectional Production_time { get; private set; }
        public static SpriteDirectional Selection_arrow { get; private set; }
        public static ISpriteUI Separator_engraving_horizontal { get; private set; }
        public static ISpriteUI Separator_engraving_vertical { get; private set; }
        public static ISpriteUI Separator_main_menu_a { get; private set; }
        public static ISpriteUI Separator_main_menu_b { get; private set; }
        public static ISpriteUI Warehouse_info_trim { get; private set; }
        public static SpriteDirectional Icon_trim { get; private set; }
        public static SpriteDirectional Icon_trim_select { get; private set; }
        public static ISpriteUI Image_info_cities { get; private set; }
        public static ISpriteUI Image_info_factories { get; private set; }
        public static ISpriteUI Image_info_population { get; private set; }
        public static ISpriteUI Image_info_stations { get; private set; }
        public static ISpriteUI Image_info_trains { get; private set; }
        public static ISpriteUI Image_info_wealth { get; private set; }
        public static SpriteDirectional Loading_back { get; private set; }
        public static SpriteDirectional Loading_front { get; private set; }
        public static ISpriteUI Logo { get; private set; }

        /// <summary>
        /// Filled by Icons, always from Main.data.UI. Most are ISpriteUI, but the entrance/exit,
        /// problem, upgrade and map icons are SpriteDirectional.
        /// </summary>
        public static ISpriteUI Icon_add { get; private set; }
        public static ISpriteUI Icon_attractiveness { get; private set; }
        public static ISpriteUI Icon_blueprint { get; private set; }
        public static ISpriteUI Icon_building { get; private set; }
        public static ISpriteUI Icon_close { get; private set; }
        public static ISpriteUI Icon_color { get; private set; }
        public static ISpriteUI Icon_destroy { get; private set; }
        public static ISpriteUI Icon_discord { get; private set; }
        public static ISpriteUI Icon_down { get; private set; }
        public static ISpriteUI Icon_efficiency { get; private set; }
        public static ISpriteUI Icon_electricity { get; private set; }
        public static SpriteDirectional Icon_entrance { get; private set; }
        public static SpriteDirectional Icon_exit { get; private set; }
        public static ISpriteUI Icon_false { get; private set; }
        public static ISpriteUI Icon_file { get; private set; }
        public static ISpriteUI Icon_folder { get; private set; }
        public static ISpriteUI Icon_fuel { get; private set; }
        public static ISpriteUI Icon_gear { get; private set; }
        public static ISpriteUI Icon_graph { get; private set; }
        public static ISpriteUI Icon_grow { get; private set; }
        public static ISpriteUI Icon_happiness_1 { get; private set; }
        public static ISpriteUI Icon_happiness_2 { get; private set; }
        public static ISpriteUI Icon_happiness_3 { get; private set; }
        public static ISpriteUI Icon_happiness_4 { get; private set; }
        public static ISpriteUI Icon_happiness_5 { get; private set; }
        public static ISpriteUI Icon_happiness_6 { get; private set; }
        public static ISpriteUI Icon_happiness_7 { get; private set; }
        public static ISpriteUI Icon_help { get; private set; }
        public static ISpriteUI Icon_income { get; private set; }
        public static ISpriteUI Icon_info { get; private set; }
        public static ISpriteUI Icon_inhabitants { get; private set; }
        public static ISpriteUI Icon_left { get; private set; }
        public static ISpriteUI Icon_lmb { get; private set; }
        public static ISpriteUI Icon_locate { get; private set; }
        public static ISpriteUI Icon_lock { get; private set; }
        public static ISpriteUI Icon_mail { get; private set; }
        public static ISpriteUI Icon_menu { get; private set; }
        public static ISpriteUI Icon_minimize { get; private set; }
        public static ISpriteUI Icon_mmb { get; private set; }
        public static ISpriteUI Icon_music_back { get; private set; }
        public static ISpriteUI Icon_music_next { get; private set; }
        public static ISpriteUI Icon_music_pause { get; private set; }
        public static ISpriteUI Icon_music_play { get; private set; }
        public static ISpriteUI Icon_on { get; private set; }
        public static ISpriteUI Icon_off { get; private set; }
        public static ISpriteUI Icon_pause { get; private set; }
        public static ISpriteUI Icon_pencil { get; private set; }
        public static ISpriteUI Icon_play { get; private set; }
        public static ISpriteUI Icon_play_fast { get; private set; }
        public static ISpriteUI Icon_play_faster { get; private set; }
        public static SpriteDirectional Icon_problem_connection { get; private set; }
        public static SpriteDirectional Icon_problem_efficiency { get; private set; }
        public static SpriteDirectional Icon_problem_fuel { get; private set; }
        public static SpriteDirectional Icon_problem_happiness { get; private set; }
        public static SpriteDirectional Icon_problem_people { get; private set; }
        public static SpriteDirectional Icon_problem_road { get; private set; }
        public static SpriteDirectional Icon_problem_storage { get; private set; }
        public static SpriteDirectional Icon_problem_work { get; private set; }
        public static SpriteDirectional Icon_problems { get; private set; }
        public static ISpriteUI Icon_produce { get; private set; }
        public static ISpriteUI Icon_randomize { get; private set; }
        public static ISpriteUI Icon_range { get; private set; }
        public static ISpriteUI Icon_remove_mode { get; private set; }
        public static ISpriteUI Icon_remove_mode_rails { get; private set; }
        public static ISpriteUI Icon_remove_mode_signals { get; private set; }
        public static ISpriteUI Icon_remove_trains { get; private set; }
        public static ISpriteUI Icon_resize_vertical { get; private set; }
        public static ISpriteUI Icon_revert { get; private set; }
        public static ISpriteUI Icon_right { get; private set; }
        public static ISpriteUI Icon_rmb { get; private set; }
        public static ISpriteUI Icon_routes { get; private set; }
        public static ISpriteUI Icon_select { get; private set; }
        public static ISpriteUI Icon_shrink { get; private set; }
        public static ISpriteUI Icon_shuffle_off { get; private set; }
        public static ISpriteUI Icon_shuffle_on { get; private set; }
        public static ISpriteUI Icon_sort { get; private set; }
        public static ISpriteUI Icon_steam { get; private set; }
        public static ISpriteUI Icon_test_play { get; private set; }
        public static ISpriteUI Icon_time_pointer { get; private set; }
        public static ISpriteUI Icon_traveler { get; private set; }
        public static ISpriteUI Icon_true { get; private set; }
        public static ISpriteUI Icon_unlock { get; private set; }
        public static ISpriteUI Icon_unlocks { get; private set; }
        public static ISpriteUI Icon_up { get; private set; }
        public static SpriteDirectional Icon_upgrade { get; private set; }
        public static SpriteDirectional Icon_upgrade_big { get; private set; }
        public static SpriteDirectional Map_icon_city { get; private set; }
        public static SpriteDirectional Map_icon_station { get; private set; }
        public static SpriteDirectional Map_icon_train_depot { get; private set; }
        public static SpriteDirectional Map_icon_warehouse { get; private set; }
        public static SpriteDirectional Map_icon_entrance { get; private set; }
        public static SpriteDirectional Map_icon_exit { get; private set; }
        /// <summary>
        /// The only properties replaced after start-up. ReloadFonts can swap them and unload the
        /// old objects, so a font reference copied out before a reload may point at an unloaded
        /// font. After the reload, that old object's New property points to the replacement.
        /// </summary>
        public static IFont Font_default { get; private set; }
        public static IFont Font_default_bold { get; private set; }


        /// <summary>
        /// Entry point for filling the cache, and it must run after Main.data holds its Panels, UI,
        /// Fonts, FreeFonts and Localization data. Each lookup uses a fixed string key. If a
        /// collection's indexer throws for a missing key, initialisation stops at that line and
        /// every property assigned later stays null.
        /// </summary>
        public static void Initialise()
        {
            // The four steps set separate properties and do not read each other's results, so
            // their order only decides which properties are already set if a lookup fails partway.
            Panels();
            Other();
            Icons();
            // Runs last and is the only step that depends on Main.data.Localization, because the
            // font names come from the active localization rather than from fixed keys.
            Fonts();
        }

        /// <summary>
        /// Reads only from Main.data.Panels. Keys are the lowercase form of the property name, so
        /// renaming an asset entry means changing the string here too; the compiler will not catch
        /// a mismatch.
        /// </summary>
        private static void Panels()
        {
            // The one key without the "panel_" prefix: the entry is stored as "empty" while the
            // property is Panel_empty.
            Panel_empty = Main.data.Panels["empty"].sprite;
            Panel_color_wheel = Main.data.Panels["panel_color_wheel"].sprite;
            Panel_ach = Main.data.Panels["panel_ach"].sprite;
            Panel_bar_horizontal = Main.data.Panels["panel_bar_horizontal"].sprite;
            Panel_bar_vertical = Main.data.Panels["panel_bar_vertical"].sprite;
            Panel_challenge_bar = Main.data.Panels["panel_challenge_bar"].sprite;
            Panel_challenge_fill = Main.data.Panels["panel_challenge_fill"].sprite;
            Panel_challenge_shadow = Main.data.Panels["panel_challenge_shadow"].sprite;
            Panel_dark_grey = Main.data.Panels["panel_dark_grey"].sprite;
            Panel_dark_grey_curve = Main.data.Panels["panel_dark_grey_curve"].sprite;
            Panel_dropdown = Main.data.Panels["panel_dropdown"].sprite;
            Panel_engraving = Main.data.Panels["panel_engraving"].sprite;
            Panel_float_button = Main.data.Panels["panel_float_button"].sprite;
            Panel_hollow = Main.data.Panels["panel_hollow"].sprite;
            Panel_hollow_name = Main.data.Panels["panel_hollow_name"].sprite;
            Panel_hollow_name_selected = Main.data.Panels["panel_hollow_name_selected"].sprite;
            Panel_info = Main.data.Panels["panel_info"].sprite;
            Panel_info_hole = Main.data.Panels["panel_info_hole"].sprite;
            Panel_info_shadow = Main.data.Panels["panel_info_shadow"].sprite;
            Panel_info_trim = Main.data.Panels["panel_info_trim"].sprite;
            Panel_knob = Main.data.Panels["panel_knob"].sprite;
            Panel_leather_header = Main.data.Panels["panel_leather_header"].sprite;
            Panel_leather_header_trim = Main.data.Panels["panel_leather_header_trim"].sprite;
            Panel_main_back = Main.data.Panels["panel_main_back"].sprite;
            Panel_main_front = Main.data.Panels["panel_main_front"].sprite;
            Panel_main_trim = Main.data.Panels["panel_main_trim"].sprite;
            Panel_menu_shadow = Main.data.Panels["panel_menu_shadow"].sprite;
            Panel_metal_background = Main.data.Panels["panel_metal_background"].sprite;
            Panel_metal_bevel = Main.data.Panels["panel_metal_bevel"].sprite;
            Panel_metal_box = Main.data.Panels["panel_metal_box"].sprite;
            Panel_outline = Main.data.Panels["panel_outline"].sprite;
            Panel_paper = Main.data.Panels["panel_paper"].sprite;
            Panel_ring = Main.data.Panels["panel_ring"].sprite;
            Panel_ring_trim = Main.data.Panels["panel_ring_trim"].sprite;
            Panel_round = Main.data.Panels["panel_round"].sprite;
            Panel_round_small = Main.data.Panels["panel_round_small"].sprite;
            Panel_shadow = Main.data.Panels["panel_shadow"].sprite;
            Panel_side_shadow = Main.data.Panels["panel_side_shadow"].sprite;
            Panel_slider = Main.data.Panels["panel_slider"].sprite;
            Panel_slider_fill_h_slim = Main.data.Panels["panel_slider_fill_h_slim"].sprite;
            Panel_slider_track = Main.data.Panels["panel_slider_track"].sprite;
            Panel_slider_track_h_slim = Main.data.Panels["panel_slider_track_h_slim"].sprite;
            Panel_slider_track_slim = Main.data.Panels["panel_slider_track_slim"].sprite;
            Panel_storage = Main.data.Panels["panel_storage"].sprite;
            Panel_storage_fill = Main.data.Panels["panel_storage_fill"].sprite;
            Panel_storage_unfill = Main.data.Panels["panel_storage_unfill"].sprite;
            Panel_time_button = Main.data.Panels["panel_time_button"].sprite;
            Panel_time_button_pressed = Main.data.Panels["panel_time_button_pressed"].sprite;
            Panel_time_trim = Main.data.Panels["panel_time_trim"].sprite;
            Panel_trim = Main.data.Panels["panel_trim"].sprite;
            Panel_trim_full = Main.data.Panels["panel_trim_full"].sprite;
            Panel_trim_full_sharp = Main.data.Panels["panel_trim_full_sharp"].sprite;
            Panel_trim_hang = Main.data.Panels["panel_trim_hang"].sprite;
            Panel_trim_right = Main.data.Panels["panel_trim_right"].sprite;
            Panel_work_fill = Main.data.Panels["panel_work_fill"].sprite;
            Panel_work_middle = Main.data.Panels["panel_work_middle"].sprite;
            Panel_work_unfill = Main.data.Panels["panel_work_unfill"].sprite;
        }

        /// <summary>
        /// Pulls from two collections. The entries through Cursor_text are looked up in
        /// Main.data.UI, and those from Hud_arrow onward in Main.data.Panels. When adding a sprite
        /// here, use the collection that actually holds its key, not the one used by the
        /// neighbouring line.
        /// </summary>
        private static void Other()
        {
            // Start of the Main.data.UI block, covering achievement glow, build categories,
            // challenge stars, colour wheel and cursors.
            Ach_glow = Main.data.UI["ach_glow"].sprite;
            Arrow = Main.data.UI["arrow"].sprite;
            Build_environment = Main.data.UI["build_environment"].sprite;
            Build_industries = Main.data.UI["build_industries"].sprite;
            Build_logistics = Main.data.UI["build_logistics"].sprite;
            Challenge_shadow = Main.data.UI["challenge_shadow"].sprite;
            Challenge_star_1 = Main.data.UI["challenge_star_1"].sprite;
            Challenge_star_1_off = Main.data.UI["challenge_star_1_off"].sprite;
            Challenge_star_2 = Main.data.UI["challenge_star_2"].sprite;
            Challenge_star_2_off = Main.data.UI["challenge_star_2_off"].sprite;
            Challenge_star_3 = Main.data.UI["challenge_star_3"].sprite;
            Challenge_star_3_off = Main.data.UI["challenge_star_3_off"].sprite;
            Challenge_star_shadow = Main.data.UI["challenge_star_shadow"].sprite;
            Challenge_star_shadow_off = Main.data.UI["challenge_star_shadow_off"].sprite;
            Color_wheel = Main.data.UI["color_wheel"].sprite;
            Cursor = Main.data.UI["cursor"].sprite;
            Cursor_hand = Main.data.UI["cursor_hand"].sprite;
            Cursor_text = Main.data.UI["cursor_text"].sprite;
            // From here to the end of the method the source switches to Main.data.Panels, matching
            // where these keys are stored.
            Hud_arrow = Main.data.Panels["hud_arrow"].sprite;
            Hud_line = Main.data.Panels["hud_line"].sprite;
            Map_arrow = Main.data.Panels["map_arrow"].sprite;
            Map_arrow_trim = Main.data.Panels["map_arrow_trim"].sprite;
            Map_box = Main.data.Panels["map_box"].sprite;
            Map_box_trim = Main.data.Panels["map_box_trim"].sprite;
            Map_spot = Main.data.Panels["map_spot"].sprite;
            Map_spot_trim = Main.data.Panels["map_spot_trim"].sprite;
            Metal_arrow_up = Main.data.Panels["metal_arrow_up"].sprite;
            Panel_bm = Main.data.Panels["panel_bm"].sprite;
            Panel_bm_trim = Main.data.Panels["panel_bm_trim"].sprite;
            Picker_fill = Main.data.Panels["picker_fill"].sprite;
            Picker_trim = Main.data.Panels["picker_trim"].sprite;
            Production_gear = Main.data.Panels["production_gear"].sprite;
            Production_time = Main.data.Panels["production_time"].sprite;
            Selection_arrow = Main.data.Panels["selection_arrow"].sprite;
            Separator_engraving_horizontal = Main.data.Panels["separator_engraving_horizontal"].sprite;
            Separator_engraving_vertical = Main.data.Panels["separator_engraving_vertical"].sprite;
            Separator_main_menu_a = Main.data.Panels["separator_main_menu_a"].sprite;
            Separator_main_menu_b = Main.data.Panels["separator_main_menu_b"].sprite;
            Warehouse_info_trim = Main.data.Panels["warehouse_info_trim"].sprite;
            Icon_trim = Main.data.Panels["icon_trim"].sprite;
            Icon_trim_select = Main.data.Panels["icon_trim_select"].sprite;
            Image_info_cities = Main.data.Panels["image_info_cities"].sprite;
            Image_info_factories = Main.data.Panels["image_info_factories"].sprite;
            Image_info_population = Main.data.Panels["image_info_population"].sprite;
            Image_info_stations = Main.data.Panels["image_info_stations"].sprite;
            Image_info_trains = Main.data.Panels["image_info_trains"].sprite;
            Image_info_wealth = Main.data.Panels["image_info_wealth"].sprite;
            // The loading screen sprites come from the Panels collection like the rest of this
            // block, not from UI.
            Loading_back = Main.data.Panels["loading_back"].sprite;
            Loading_front = Main.data.Panels["loading_front"].sprite;
            Logo = Main.data.Panels["logo"].sprite;
        }

        /// <summary>
        /// Every lookup in this method indexes Main.data.UI with a key equal to the lowercase
        /// property name. Each line is an independent assignment, so adding or reordering lines
        /// affects no other property.
        /// </summary>
        private static void Icons()
        {
            Icon_add = Main.data.UI["icon_add"].sprite;
            Icon_attractiveness = Main.data.UI["icon_attractiveness"].sprite;
            Icon_blueprint = Main.data.UI["icon_blueprint"].sprite;
            Icon_building = Main.data.UI["icon_building"].sprite;
            Icon_close = Main.data.UI["icon_close"].sprite;
            Icon_color = Main.data.UI["icon_color"].sprite;
            Icon_destroy = Main.data.UI["icon_destroy"].sprite;
            Icon_discord = Main.data.UI["icon_discord"].sprite;
            Icon_down = Main.data.UI["icon_down"].sprite;
            Icon_efficiency = Main.data.UI["icon_efficiency"].sprite;
            Icon_electricity = Main.data.UI["icon_electricity"].sprite;
            // Stored as SpriteDirectional while the neighbouring icons are ISpriteUI, matching the
            // property types declared above.
            Icon_entrance = Main.data.UI["icon_entrance"].sprite;
            Icon_exit = Main.data.UI["icon_exit"].sprite;
            Icon_false = Main.data.UI["icon_false"].sprite;
            Icon_file = Main.data.UI["icon_file"].sprite;
            Icon_folder = Main.data.UI["icon_folder"].sprite;
            Icon_fuel = Main.data.UI["icon_fuel"].sprite;
            Icon_gear = Main.data.UI["icon_gear"].sprite;
            Icon_graph = Main.data.UI["icon_graph"].sprite;
            Icon_grow = Main.data.UI["icon_grow"].sprite;
            Icon_happiness_1 = Main.data.UI["icon_happiness_1"].sprite;
            Icon_happiness_2 = Main.data.UI["icon_happiness_2"].sprite;
            Icon_happiness_3 = Main.data.UI["icon_happiness_3"].sprite;
            Icon_happiness_4 = Main.data.UI["icon_happiness_4"].sprite;
            Icon_happiness_5 = Main.data.UI["icon_happiness_5"].sprite;
            Icon_happiness_6 = Main.data.UI["icon_happiness_6"].sprite;
            Icon_happiness_7 = Main.data.UI["icon_happiness_7"].sprite;
            Icon_help = Main.data.UI["icon_help"].sprite;
            Icon_income = Main.data.UI["icon_income"].sprite;
            Icon_info = Main.data.UI["icon_info"].sprite;
            Icon_inhabitants = Main.data.UI["icon_inhabitants"].sprite;
            Icon_left = Main.data.UI["icon_left"].sprite;
            Icon_lmb = Main.data.UI["icon_lmb"].sprite;
            Icon_locate = Main.data.UI["icon_locate"].sprite;
            Icon_lock = Main.data.UI["icon_lock"].sprite;
            Icon_mail = Main.data.UI["icon_mail"].sprite;
            Icon_menu = Main.data.UI["icon_menu"].sprite;
            Icon_minimize = Main.data.UI["icon_minimize"].sprite;
            Icon_mmb = Main.data.UI["icon_mmb"].sprite;
            Icon_music_back = Main.data.UI["icon_music_back"].sprite;
            Icon_music_next = Main.data.UI["icon_music_next"].sprite;
            Icon_music_pause = Main.data.UI["icon_music_pause"].sprite;
            Icon_music_play = Main.data.UI["icon_music_play"].sprite;
            Icon_on = Main.data.UI["icon_on"].sprite;
            Icon_off = Main.data.UI["icon_off"].sprite;
            Icon_pause = Main.data.UI["icon_pause"].sprite;
            Icon_pencil = Main.data.UI["icon_pencil"].sprite;
            Icon_play = Main.data.UI["icon_play"].sprite;
            Icon_play_fast = Main.data.UI["icon_play_fast"].sprite;
            Icon_play_faster = Main.data.UI["icon_play_faster"].sprite;
            Icon_problem_connection = Main.data.UI["icon_problem_connection"].sprite;
            Icon_problem_efficiency = Main.data.UI["icon_problem_efficiency"].sprite;
            Icon_problem_fuel = Main.data.UI["icon_problem_fuel"].sprite;
            Icon_problem_happiness = Main.data.UI["icon_problem_happiness"].sprite;
            Icon_problem_people = Main.data.UI["icon_problem_people"].sprite;
            Icon_problem_road = Main.data.UI["icon_problem_road"].sprite;
            Icon_problem_storage = Main.data.UI["icon_problem_storage"].sprite;
            Icon_problem_work = Main.data.UI["icon_problem_work"].sprite;
            Icon_problems = Main.data.UI["icon_problems"].sprite;
            Icon_produce = Main.data.UI["icon_produce"].sprite;
            Icon_randomize = Main.data.UI["icon_randomize"].sprite;
            Icon_range = Main.data.UI["icon_range"].sprite;
            Icon_remove_mode = Main.data.UI["icon_remove_mode"].sprite;
            Icon_remove_mode_rails = Main.data.UI["icon_remove_mode_rails"].sprite;
            Icon_remove_mode_signals = Main.data.UI["icon_remove_mode_signals"].sprite;
            Icon_remove_trains = Main.data.UI["icon_remove_trains"].sprite;
            Icon_resize_vertical = Main.data.UI["icon_resize_vertical"].sprite;
            Icon_revert = Main.data.UI["icon_revert"].sprite;
            Icon_right = Main.data.UI["icon_right"].sprite;
            Icon_rmb = Main.data.UI["icon_rmb"].sprite;
            Icon_routes = Main.data.UI["icon_routes"].sprite;
            Icon_select = Main.data.UI["icon_select"].sprite;
            Icon_shrink = Main.data.UI["icon_shrink"].sprite;
            Icon_shuffle_off = Main.data.UI["icon_shuffle_off"].sprite;
            Icon_shuffle_on = Main.data.UI["icon_shuffle_on"].sprite;
            Icon_sort = Main.data.UI["icon_sort"].sprite;
            Icon_steam = Main.data.UI["icon_steam"].sprite;
            Icon_test_play = Main.data.UI["icon_test_play"].sprite;
            Icon_time_pointer = Main.data.UI["icon_time_pointer"].sprite;
            Icon_traveler = Main.data.UI["icon_traveler"].sprite;
            Icon_true = Main.data.UI["icon_true"].sprite;
            Icon_unlock = Main.data.UI["icon_unlock"].sprite;
            Icon_unlocks = Main.data.UI["icon_unlocks"].sprite;
            Icon_up = Main.data.UI["icon_up"].sprite;
            Icon_upgrade = Main.data.UI["icon_upgrade"].sprite;
            Icon_upgrade_big = Main.data.UI["icon_upgrade_big"].sprite;
            // The map icons are assigned in a different order from their declarations. The order
            // has no effect because no line reads another property.
            Map_icon_city = Main.data.UI["map_icon_city"].sprite;
            Map_icon_entrance = Main.data.UI["map_icon_entrance"].sprite;
            Map_icon_exit = Main.data.UI["map_icon_exit"].sprite;
            Map_icon_station = Main.data.UI["map_icon_station"].sprite;
            Map_icon_train_depot = Main.data.UI["map_icon_train_depot"].sprite;
            Map_icon_warehouse = Main.data.UI["map_icon_warehouse"].sprite;
        }

        /// <summary>
        /// Resolves each font in two stages. The localization is first asked for a font name under
        /// a fixed key ("font" or "font_bold"), and TryGetFont looks that name up. Only if that
        /// yields null does the code fall back to the fixed default entry in Main.data.Fonts. For
        /// example, if the localization maps "font" to a name present in FreeFonts, that free font
        /// wins; if the name is in neither collection, Font_default becomes the "font_default"
        /// entry's font.
        /// </summary>
        private static void Fonts()
        {
            // The ?? operator only substitutes the default when TryGetFont returns null. A
            // non-null font found under the localized name is always preferred over
            // "font_default".
            Font_default = TryGetFont(Main.data.Localization.GetFont("font")) ?? Main.data.Fonts["font_default"].font;
            Font_default_bold = TryGetFont(Main.data.Localization.GetFont("font_bold")) ?? Main.data.Fonts["font_default_bold"].font;
        }

        /// <summary>
        /// Re-resolves both fonts after the localization may have changed, then releases the old
        /// ones. Old references are captured first, the properties are overwritten next, and
        /// unloading happens last. TryUnloadFont decides whether an old font is still needed by
        /// comparing it against the new property values, so unloading before reassigning would
        /// compare against the fonts being replaced. The method expects Initialise (or Fonts) to
        /// have set both properties already, because the old values are dereferenced when
        /// unloading.
        /// </summary>
        public static void ReloadFonts()
        {
            // Keep the outgoing fonts, because the next two lines overwrite the only other
            // references this class holds to them.
            var oldFont = Font_default;
            var oldFontBold = Font_default_bold;

            // Same resolution as Fonts: localized name through TryGetFont first, then the fixed
            // default entries.
            Font_default = TryGetFont(Main.data.Localization.GetFont("font")) ?? Main.data.Fonts["font_default"].font;
            Font_default_bold = TryGetFont(Main.data.Localization.GetFont("font_bold")) ?? Main.data.Fonts["font_default_bold"].font;

            // If the localization still resolves to the same objects, unloading is skipped. For
            // example, switching between two languages whose "font" entries name the same font
            // gives oldFont == Font_default. The regular and bold cases are checked against both
            // properties, so an old regular font reused as the new bold one is also kept.
            TryUnloadFont(oldFont, Font_default);
            // Any old bold font that neither property uses any more is unloaded, whichever
            // collection it came from, including the default entry in Main.data.Fonts.
            TryUnloadFont(oldFontBold, Font_default_bold);
        }

        /// <summary>
        /// Unloads one outgoing font unless it is still in use, after pointing its New property at
        /// the given replacement. It assumes font is not null, since it reads and writes members of
        /// it.
        /// </summary>
        private static void TryUnloadFont(IFont font, IFont replace)
        {
            // Checks against both current properties, not only the one being replaced, because a
            // single font object can serve as regular in one localization and bold in another.
            // Reference equality is used, so two distinct objects loaded from the same file still
            // count as different fonts.
            if (ReferenceEquals(font, Font_default) || ReferenceEquals(font, Font_default_bold))
            {
                return;
            }

            // Set before the font is torn down, so the old object still records which font
            // replaced it after its texture is gone.
            font.New = replace;

            // A FreeFontSystem keeps its glyphs in an atlas texture. That texture is removed from
            // Main.data before Unload, so the data layer no longer lists a texture belonging to a
            // released font.
            if (font is FreeFontSystem freeFontSystem)
            {
                Main.data.RemoveTexture(freeFontSystem.Atlas);
                freeFontSystem.Unload();
            }
            else
            {
                // Every IFont that is not a FreeFontSystem is cast to Font. Another IFont
                // implementation reaching this line would make the cast throw InvalidCastException
                // after New has already been set.
                var normalFont = (Font)font;
                Main.data.RemoveTexture(normalFont.Texture);
                normalFont.Unload();
            }
        }

        /// <summary>
        /// Maps a font name to a loaded font, or to null if neither font collection yields an
        /// entry. FreeFonts is consulted first, so a name present in both collections always
        /// resolves to the free font.
        /// </summary>
        private static IFont TryGetFont(string name)
        {
            // The null check below relies on this lookup producing null for an unknown name. If
            // the indexer throws instead, the fallback to Fonts is never reached.
            var entity = Main.data.FreeFonts[name];

            if (entity != null)
            {
                // The font is produced by the entity's own GetFont rather than read from a field,
                // unlike the Fonts path below.
                return entity.GetFont();
            }

            var entity2 = Main.data.Fonts[name];
            // A null result here is what lets the callers' ?? fall back to the fixed default font
            // entries.
            return entity2 != null ? entity2.font : null;
        }
    }
}
