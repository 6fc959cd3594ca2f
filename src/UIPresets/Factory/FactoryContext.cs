/*
 * Shows a factory's context menu whose body is an empty container. The container only drives a
 * road visualization: on each update it compares the factory's city connections with a saved copy.
 * When any city or storage differs, it redraws a storage ghost for each connection, together with
 * the roads linking the factory to that city. Closing the body clears the drawing for this user.
 */
using Sweet_Transit.Entity;
using STMG.UI.Control;
using STVisual.Utility;
using STMG.UI;
using Sweet_Transit.World.User;
using Sweet_Transit.World;
using Sweet_Transit.UIPresets.City;

namespace Sweet_Transit.UIPresets.Factory
{
    /// <summary>
    /// Context menu preset for factory user type.
    /// </summary>
    public class FactoryContext : ContextTemplate
    {
        /// <summary>
        /// User reference.
        /// </summary>
        private FactoryUser user;
        /// <summary>
        /// Copy of cities to test change.
        /// </summary>
        private GrowArray<CityConnection> last_cities;

        /// <summary>
        /// Construct preset.
        /// </summary>
        /// <param name="user">Reference to user.</param>
        public FactoryContext(FactoryUser user)
        {
            this.user = user;
            Construct(user.entity.Translated_name, user.entity, 1);
        }

        /// <summary>
        /// Get context body.
        /// </summary>
        /// <returns>Body.</returns>
        protected override IControl GetBody()
        {
            // ContentRectangle.Zero gives a body with no visible size. It exists for its OnUpdate
            // and OnClose handlers.
            IControl control = new ControlContainer(ContentRectangle.Zero);
            control.OnUpdate += PrepareVisualization;
            control.OnClose += delegate
            {
                RoadVisualization.ClearDraw(user);
            };
            return control;
        }

        /// <summary>
        /// Prepare visualization.
        /// </summary>
        private void PrepareVisualization()
        {
            // Nothing is drawn while the UI is closing or missing, or before the world is loaded.
            if (Main_control.Closing || Main_control.Ui == null) return;
            if (!Main.World.loaded) return;
            GrowArrayRead<CityConnection> cities = user.Cities;
            // On the first call the snapshot is created empty and the code falls through to a full
            // redraw. If the counts differ, for example 2 saved against 3 now, it also redraws
            // without comparing.
            if (last_cities == null) // First time.
                last_cities = new GrowArray<CityConnection>(8);
            else if (last_cities.Count == cities.Count) // Equal count, check same cities.
            {
                bool same = true;
                for (int i = 0; i < cities.Count; i++)
                {
                    // Entries are compared pairwise by position in the list, by City and storage
                    // reference. Any mismatch, including a reordering, triggers a redraw.
                    if (cities[i].City != last_cities[i].City || cities[i].storage != last_cities[i].storage)
                    {
                        same = false;
                        break;
                    }
                }
                if (same) return;
            }
            // The snapshot stores new CityConnection copies holding only City and storage, so
            // later comparisons use these saved values.
            last_cities.Clear();
            for (int i = 0; i < cities.Count; i++)
            {
                CityConnection copy = new CityConnection(cities[i].City);
                copy.storage = cities[i].storage;
                last_cities.Add(copy);
            }
            // The old drawing is cleared first. lock_clear stays set while the ghosts are prepared
            // and is reset after the loop.
            RoadVisualization.ForceClearDraw();
            RoadVisualization.lock_clear = true;
            for (int i = 0; i < cities.Count; i++)
            {
                // Only connections with a storage are drawn. A connection without a city gets an
                // empty road list.
                if (cities[i].storage != null) // Draw storage.
                {
                    GrowArray<IRoadUser> roads = new GrowArray<IRoadUser>(8);
                    if (cities[i].City != null)
                    {
                        roads = user.GetRoads(cities[i].City);
                        // The list from GetRoads is extended with roads on the four neighbouring
                        // tiles of each configured road that belong to this city. Road slots are
                        // scanned up to Capacity, so empty slots are skipped.
                        if (user.Settings.Roads.count > 0)
                        {
                            for (int r = 0; r < user.Settings.Roads.Capacity; r++)
                            {
                                if (user.Settings.Roads[r] != null)
                                {
                                    AddRoads(roads, user.Settings.Roads[r].tile.ConnectionLeft, cities[i].City);
                                    AddRoads(roads, user.Settings.Roads[r].tile.ConnectionTop, cities[i].City);
                                    AddRoads(roads, user.Settings.Roads[r].tile.ConnectionRight, cities[i].City);
                                    AddRoads(roads, user.Settings.Roads[r].tile.ConnectionBottom, cities[i].City);
                                }
                            }
                        }
                    }
                    RoadVisualization.PrepareStorageGhost(cities[i].storage, user, roads);
                }
            }
            RoadVisualization.lock_clear = false;
        }

        /// <summary>
        /// Add roads if connected to city hall.
        /// </summary>
        /// <param name="roads">List of roads.</param>
        /// <param name="tile">Tile with road.</param>
        /// <param name="city">City hall.</param>
        private void AddRoads(GrowArray<IRoadUser> roads, TileUser tile, CityHallUser city)
        {
            RoadUser road = tile.GetUser<RoadUser>();
            // A road is added only when its selected user is this same city hall.
            if (road != null && road.Get_select_user == city) roads.Add(road);
        }
    }
}
