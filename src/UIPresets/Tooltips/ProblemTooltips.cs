/*
 * Shows one floating problem tooltip beside a world object, with a localized header and body
 * chosen by one of the named wrapper methods. GetTooltip keeps the last object and its anchor in
 * static fields. A new request closes the previous tooltip, and a repeat request for the same
 * object does nothing. The tooltip hangs off an invisible, zero-size anchor placed at the object's
 * screen position. That anchor closes itself during update once the object is no longer hovered
 * and the mouse is not over UI.
 */
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;
using STMG.UI;
using STMG.UI.Control;
using System;
using static Sweet_Transit.UIPresets.GraphicsCollection;
using Color = Microsoft.Xna.Framework.Color;
using Microsoft.Xna.Framework;
using static STVisual.LocationHelp;

namespace Sweet_Transit.UIPresets.Tooltips
{
    public static class ProblemTooltips
    {
        /// <summary>
        /// These two fields track the object and anchor of the open problem tooltip. They are reset
        /// to null together only when that same anchor closes itself.
        /// </summary>
        private static WorldUser last_user;
        private static IControl last_control;

        /// <summary>
        /// Returns early for the user already shown, so calling this on every frame of a hover
        /// builds the tooltip only once.
        /// </summary>
        public static void GetTooltip(WorldUser user, string header, string body)
        {
            if (last_user == user) return;

            // Clearing the old anchor's update handlers stops its close check from running again
            // while it animates out.
            if (last_control != null)
            {
                last_control.OnUpdate.Clear();
                last_control.CloseWithAnimation(true);
            }

            //Create a fake control that anchors the tooltip
            IControl _dummy = new ControlContainer(ContentRectangle.Zero)
            {
                Absolute_position = true,
                Location_local = Main.World.camera.WorldToScreen(user.position) + new Vector2(50, 0),
                Mouse_visible = false
            };
            // The anchor goes into the GUI root and is sized before the tooltip attaches to it.
            // Its screen location is computed once from the camera at creation, 50 pixels to the
            // right of the object, and does not follow later camera moves.
            Main.ui_gui.Transfer(_dummy);
            _dummy.UpdateSize();

            //Destroy
            _dummy.OnUpdate += () =>
            {
                // The anchor stays while the object is still the hover selection or the mouse is
                // over any UI element. Otherwise it closes and removes its own handler, so this
                // check runs only until the first close.
                if (Main.World.selected.Hover == user || Main.mouse.on_ui) return;
                _dummy.CloseWithAnimation(true);
                _dummy.OnUpdate.Clear();

                // The shared fields are cleared only if this anchor is still the current one, so a
                // stale anchor cannot wipe the state of a newer tooltip.
                if (last_control == _dummy)
                {
                    last_control = null;
                    last_user = null;
                }
            };

            //Create a tooltip with only description
            TooltipPreset preset = TooltipPreset.GetAdvanced(header, 0);
            preset.Main_control.Mouse_visible = false; //Stops triggering the mouse hover functions
            preset.as_menu = true;
            preset.menu_check_for_mouse = false;
            preset.AddDescription(body);

            //Attach to the main control
            preset.AddToControlRight(_dummy);

            // Recorded last, after the tooltip is built, so the early return on the next call
            // matches this user.
            last_user = user;
            last_control = _dummy;
        }

        /// <summary>
        /// Basic connection missing message
        /// </summary>
        public static void Connection(WorldUser user)
        {
            GetTooltip(user, Main.data.Localization.GetHUD("problem_connection"), Main.data.Localization.GetHUD("problem_connection_info"));
        }
        /// <summary>
        /// Basic factory connection missing message
        /// </summary>
        public static void Connection(WorldUser user, string name)
        {
            // Fills the {name} placeholder of the factory "requires" text instead of using a fixed
            // info string.
            GetTooltip(user, Main.data.Localization.GetHUD("problem_connection"), Main.data.Localization.GetFactoryUI("requires").Replace("{name}", name));
        }
        public static void People(WorldUser user)
        {
            GetTooltip(user, Main.data.Localization.GetHUD("problem_people"), Main.data.Localization.GetHUD("problem_people_info"));
        }
        public static void DisabledGeneral(WorldUser user)
        {
            GetTooltip(user, Main.data.Localization.GetHUD("problem_disabled_general"), Main.data.Localization.GetHUD("problem_disabled_general_info"));
        }
        public static void PeopleStation(WorldUser user)
        {
            GetTooltip(user, Main.data.Localization.GetHUD("problem_people"), Main.data.Localization.GetHUD("problem_people_station_info"));
        }
        public static void Upkeep(WorldUser user)
        {
            GetTooltip(user, Main.data.Localization.GetHUD("problem_upkeep"), Main.data.Localization.GetHUD("problem_upkeep_info"));
        }
        public static void Tired(WorldUser user)
        {
            GetTooltip(user, Main.data.Localization.GetHUD("problem_tired"), Main.data.Localization.GetHUD("problem_tired_info"));
        }
        public static void StationConnection(WorldUser user)
        {
            GetTooltip(user, Main.data.Localization.GetHUD("problem_station_connection"), Main.data.Localization.GetHUD("problem_station_connection_info"));
        }
        public static void Road(WorldUser user)
        {
            GetTooltip(user, Main.data.Localization.GetHUD("problem_road"), Main.data.Localization.GetHUD("problem_road_info"));
        }
        public static void NoStation(WorldUser user)
        {
            GetTooltip(user, Main.data.Localization.GetHUD("problem_no_station"), Main.data.Localization.GetHUD("problem_no_station_info"));
        }
        public static void Happiness(WorldUser user)
        {
            GetTooltip(user, Main.data.Localization.GetHUD("problem_happiness"), Main.data.Localization.GetHUD("problem_happiness_info"));
        }
        public static void Service(WorldUser user, ServiceEntity entity)
        {
            // Reuses the happiness header and puts the service entity's translated name into
            // {service}.
            GetTooltip(user, Main.data.Localization.GetHUD("problem_happiness"), Main.data.Localization.GetCityUI("service_missing").Replace("{service}", entity.Translated_name));
        }
        public static void Work(WorldUser user)
        {
            GetTooltip(user, Main.data.Localization.GetHUD("problem_work"), Main.data.Localization.GetHUD("problem_work_info"));
        }
        public static void Pollution(WorldUser user)
        {
            GetTooltip(user, Main.data.Localization.GetHUD("problem_pollution"), Main.data.Localization.GetHUD("problem_pollution_info"));
        }
        public static void InhabitantsCapacity(ResidentialBuildingUser user)
        {
            // The inhabitants count and capacity are formatted once when the tooltip is built.
            // Later calls for the same user return early, so the text does not refresh while the
            // tooltip stays open.
            GetTooltip(user, Main.data.Localization.GetCityUI("inhabitants"), user.City.Inhabitants.CleanNumber() + "/" + user.City.Inhabitants_capacity.CleanNumber());
        }
        public static void Storage(WorldUser user)
        {
            GetTooltip(user, Main.data.Localization.GetHUD("problem_storage"), Main.data.Localization.GetHUD("problem_storage_info"));
        }
        public static void NoGoods(WorldUser user)
        {
            GetTooltip(user, Main.data.Localization.GetHUD("problem_no_goods"), Main.data.Localization.GetHUD("problem_no_goods_info"));
        }
        public static void DepotRouteBlocked(WorldUser user)
        {
            GetTooltip(user, Main.data.Localization.GetHUD("problem_depot_route_blocked"), Main.data.Localization.GetHUD("problem_depot_route_blocked_info"));
        }
        public static void Disabled(WorldUser user)
        {
            GetTooltip(user, Main.data.Localization.GetHUD("problem_disabled_trains"), Main.data.Localization.GetHUD("problem_disabled_trains_info"));
        }
        public static void NoRoute(WorldUser user)
        {
            GetTooltip(user, Main.data.Localization.GetHUD("problem_trains_no_route"), Main.data.Localization.GetHUD("problem_trains_no_route_info"));
        }
        public static void EmptyRoute(WorldUser user)
        {
            GetTooltip(user, Main.data.Localization.GetHUD("problem_trains_empty_route"), Main.data.Localization.GetHUD("problem_trains_empty_route_info"));
        }
        public static void NoPath(WorldUser user)
        {
            GetTooltip(user, Main.data.Localization.GetHUD("problem_trains_no_path"), Main.data.Localization.GetHUD("problem_trains_no_path_info"));
        }
        public static void Collision(WorldUser user)
        {
            // Uses the train collision state text as the header, with the disabled-trains
            // description as the body.
            GetTooltip(user, Main.data.Localization.GetTrainUI("state_collision"), Main.data.Localization.GetHUD("problem_disabled_trains_info"));
        }
        public static void Fuel(WorldUser user)
        {
            GetTooltip(user, Main.data.Localization.GetHUD("problem_fuel"), Main.data.Localization.GetHUD("problem_fuel_info"));
        }
    }
}
