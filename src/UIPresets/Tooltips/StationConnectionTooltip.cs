/*
 * Explains what a station or distribution center is connected to and how to reconnect it. Each
 * private constructor first sets the preset through the matching GetHeader overload, then calls
 * GetHelp, which adds a panel to that preset. The header step must come first, or preset would
 * still be null. Each Get overload builds the tooltip for its user type and attaches it to the
 * right of a parent control.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.World.User;
using STMG.UI;
using STMG.UI.Control;
using System;
using static STMG.UI.Control.ControlContainer;
using static Sweet_Transit.UIPresets.GraphicsCollection;

namespace Sweet_Transit.UIPresets.Tooltips
{
    public class StationConnectionTooltip
    {
        /// <summary>
        /// Assigned only by GetHeader; GetHelp relies on it already being set.
        /// </summary>
        private TooltipPreset preset;

        private StationConnectionTooltip(StationUser user)
        {
            GetHeader(user);
            GetHelp(true);
        }
        private StationConnectionTooltip(DistributionCenterUser user)
        {
            GetHeader(user);
            GetHelp(false);
        }

        public static void Get(IControl parent, StationUser user)
        {
            var tooltip = new StationConnectionTooltip(user);
            tooltip.preset.AddToControlRight(parent);
        }
        public static void Get(IControl parent, DistributionCenterUser user)
        {
            var tooltip = new StationConnectionTooltip(user);
            tooltip.preset.AddToControlRight(parent);
        }

        private void GetHeader(StationUser user)
        {
            string str;
            // An attached city hall is named by its own name field. Any other attachment is cast
            // to StructureUser and named by its entity's translated name.
            if (user.GetAttached() != null)
            {
                str = Main.data.Localization.GetStationUI("connected_to");
                if (user.GetAttached() is CityHallUser user2)
                {
                    str = str.Replace("{structure}", user2.name);
                }
                else
                {
                    str = str.Replace("{structure}", ((StructureUser)user.GetAttached()).entity.Translated_name);
                }
            }
            else
            {
                str = Main.data.Localization.GetStationUI("not_connected");
            }

            preset = TooltipPreset.GetAdvanced(str, 0);
        }

        private void GetHeader(DistributionCenterUser user)
        {
            string str;
            if (user.Factories.Count > 0)
            {
                // Several factories are summarized by their count, unless the center is limited to
                // one type. In that case, as with a single factory, the first factory is named and
                // {count} is filled as well.
                if (user.Factories.Count > 1 && !user.Entity.Limit_to_same_type)
                {
                    str = Main.data.Localization.GetStationUI("connected_to_general");
                    str = str.Replace("{count}", user.Factories.Count.ToString());
                }
                else
                {
                    str = Main.data.Localization.GetStationUI("connected_to");
                    str = str.Replace("{structure}", user.Factories[0].entity.Translated_name);
                    str = str.Replace("{count}", user.Factories.Count.ToString());
                }
            }
            else
            {
                str = Main.data.Localization.GetStationUI("not_connected");
            }

            preset = TooltipPreset.GetAdvanced(str, 0);
        }

        private void GetHelp(bool station)
        {
            Panel panel = new(GraphicsCollection.Panel_paper)
            {
                use_multi_texture = true
            };
            //Add items
            ControlCollection collection = new(ContentRectangle.Stretched)
            {
                Margin_local = new STVisual.Utility.FloatSpace(16, 0)
            };
            panel.TransferContent(collection);

            // AddText moves this position by reference, and the value left after both texts
            // becomes the panel size.
            Vector2 position = new Vector2(300, 8);

            // Stations and distribution centers differ only in the first paragraph; both end with
            // the reconnect hint.
            if (station) TooltipPreset.AddText(collection, ref position, Main.data.Localization.GetStationUI("connection_info"));
            else TooltipPreset.AddText(collection, ref position, Main.data.Localization.GetStationUI("connection_distribution"));

            TooltipPreset.AddText(collection, ref position, Main.data.Localization.GetStationUI("reconnect_info"));
            panel.Size_local = position;

            preset.AddControl(panel);
        }
    }
}
