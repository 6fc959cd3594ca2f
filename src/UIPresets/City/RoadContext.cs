/*
 * Shows an info panel for a selected road or bridge, listing the city services, stations and
 * storage the road is connected to, and highlights the matching buildings in the world and on the
 * map while the player hovers over an entry. GetBody builds the panel, the grid and the labels,
 * then fills them through UpdateData. UpdateData runs again on every panel update and rebuilds a
 * section only when its count on the road user differs from the cached count. Hovering a station
 * or storage label swaps the selection's draw delegates for this class's own draw methods.
 * Hovering a service icon hands the work to RoadVisualization.
 */
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.World.User;
using Sweet_Transit.World;
using Sweet_Transit.Entity;

namespace Sweet_Transit.UIPresets.City
{
    public class RoadContext : ContextTemplate
    {
        /// <summary>
        /// Total panel height in pixels; the service row takes Height - 80 = 80 pixels and the two
        /// label rows split what is left.
        /// </summary>
        private const int Height = 160;

        private IRoadUser user;
        private Panel main_panel;
        private Grid main_grid;
        private ControlCollection collection;
        private Label label_stations, label_storage;
        /// <summary>
        /// Buffer of service buildings filled by PrepareServiceGhost and read by DrawServiceGhost
        /// and DrawServiceGhostMap; GetBody creates it.
        /// </summary>
        private GrowArray<ServiceBuildingUser> additional_draw;

        /// <summary>
        /// Cached counts from the last rebuild. Live counts are never negative, so -1 makes the
        /// first UpdateData rebuild all three sections.
        /// </summary>
        private int services = -1;
        private int stations = -1;
        private int storage = -1;

        public RoadContext(RoadUser road)
        {
            user = road;
            // A plain road passes 1 as the third Construct argument, while a bridge passes its
            // Length.
            Construct(road.Entity.Translated_name, road.Entity, 1);
        }

        public RoadContext(BridgeData bridge)
        {
            // A bridge is represented by its starting ramp, so services, stations and storage are
            // all read from ramp_start.
            user = bridge.ramp_start;
            Construct(bridge.ramp_start.entity.Translated_name, bridge.ramp_start.entity, bridge.Length);
        }

        protected override IControl GetBody()
        {
            additional_draw = new(4);

            // The panel must exist before GetLabels, because the labels are transferred into
            // main_grid; UpdateData comes last because it fills both collection and the labels.
            GetMainPanel();
            GetLabels();

            UpdateData();
            return main_panel;
        }

        private void GetMainPanel()
        {
            main_panel = new Panel(new(0, 0, 0, Height, 1f), GraphicsCollection.Panel_metal_background);
            main_panel.horizontal_alignment = HorizontalAlignment.Stretch;
            main_panel.use_multi_texture = true;

            // One column and three rows: row 0 holds the service icons and rows 1 and 2 hold the
            // station and storage labels.
            main_grid = new Grid(ContentRectangle.Stretched, 1, 3, SizeType.Stretch);
            main_grid.SetRow(0, SizeType.Pixel, Height - 80);
            main_panel.TransferContent(main_grid);

            Panel panel = new(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey_curve);
            panel.use_multi_texture = true;
            main_grid.Transfer(panel, 0, 0);

            collection = new(ContentRectangle.Stretched);
            panel.TransferContent(collection);

            // Hooks UpdateData to the panel's per-update event, so the counts are checked again
            // for as long as the panel lives.
            main_panel.OnUpdate += UpdateData;
        }

        private void GetLabels()
        {
            label_stations = LabelPresets.GetDefaultCenter(Main.data.Localization.GetGeneral("no_stations_connected"), 14f);
            label_stations.Color = LabelPresets.Color_gold;
            label_stations.Mouse_visible = true;
            label_stations.Margin_local = new(20f);
            main_grid.Transfer(label_stations, 0, 1);

            label_stations.OnMouseEnter += () =>
            {
                // While the pointer is over the label, the selection draws every connected station
                // in the world view and on the map; leaving sets both delegates back to null.
                Main.World.selected.additional_draw = DrawStations;
                Main.World.selected.additional_draw_map = DrawStationsMap;
            };
            label_stations.OnMouseLeave += () =>
            {
                Main.World.selected.additional_draw = null;
                Main.World.selected.additional_draw_map = null;
            };

            label_storage = LabelPresets.GetDefaultCenter(Main.data.Localization.GetGeneral("no_storage_connected"), 14f);
            label_storage.Color = LabelPresets.Color_gold;
            label_storage.Mouse_visible = true;
            label_storage.Margin_local = new(20f);
            main_grid.Transfer(label_storage, 0, 2);

            label_storage.OnMouseEnter += () =>
            {
                Main.World.selected.additional_draw = DrawStorage;
                Main.World.selected.additional_draw_map = DrawStorageMap;
            };
            label_storage.OnMouseLeave += () =>
            {
                Main.World.selected.additional_draw = null;
                Main.World.selected.additional_draw_map = null;
            };
        }

        public void UpdateData()
        {
            // Each section is rebuilt only when its count changes, so an update that keeps the
            // same count does not rebuild that section.
            if (services != user.Services.Count)
            {
                GetServices();
            }

            if (stations != user.Stations.Count)
            {
                GetStations();
            }

            if (storage != user.GetStorageCount())
            {
                GetStorage();
            }
        }

        private void GetServices()
        {
            // Drops the icons from the previous build before either the empty-state label or the
            // new icons are added.
            collection.Clear();
            services = user.Services.Count;

            // With no services, a single gold message label replaces the icons and no icon
            // handlers are created.
            if (services == 0)
            {
                Label error = LabelPresets.GetDefaultCenter(Main.data.Localization.GetCityUI("no_services_connected"), 14f);
                error.Color = LabelPresets.Color_gold;
                collection.Transfer(error);
                return;
            }

            GrowArray<ServiceEntity> _services = new(services);

            for (int a = 0; a < services; a++)
            {
                _services.AddSingle(user.Services[a].Service);
            }

            // Icons are ordered alphabetically by translated service name, using the Smaller
            // predicate.
            _services.Sort(Smaller);
            // Spreads the icons evenly across a 400-pixel span centred on the row. With 3
            // services, dist = 400 / 4 = 100, so b = 1, 2, 3 gives x offsets of -100, 0 and 100.
            float dist = 400f / (_services.Count + 1f);

            for (int a = 0, b = 1; a < _services.Count; a++)
            {
                // Copies the loop index for the lambdas below; capturing a directly would make
                // every handler see its final value once the loop ends.
                int i = a;
                Image _service = new(_services[a].Icon);
                _service.horizontal_alignment = HorizontalAlignment.Center;
                _service.vertical_alignment = VerticalAlignment.Center;
                _service.Location_local = new(dist * b - 200, 0);
                collection.Transfer(_service);
                _service.Mouse_visible = true;
                _service.OnMouseStillTime += () =>
                {
                    ResidenceContext.GetServiceTooltip(_service, _services[i]);
                };
                _service.OnMouseEnter += () =>
                {
                    // RoadVisualization records user.Get_user as the owner of this highlight, and
                    // that is the value the leave handler passes to ClearDraw.
                    RoadVisualization.PrepareServiceGhost(_services[i], user);
                };
                _service.OnMouseLeave += () => 
                { 
                    // ClearDraw clears only if this road is still the recorded owner, so a later
                    // highlight started from another control is kept.
                    RoadVisualization.ClearDraw(user.Get_user);
                };

                b++;
            }
        }

        private bool Smaller(ServiceEntity a, ServiceEntity b)
        {
            // string.CompareTo uses culture-sensitive comparison, so the order follows the current
            // culture's sorting of the translated names.
            return a.Translated_name.CompareTo(b.Translated_name) < 0;
        }
        
        /// <summary>
        /// Fills additional_draw with every service building on this road that provides the given
        /// service; a service that appears on several entries adds one building per entry.
        /// </summary>
        private void PrepareServiceGhost(ServiceEntity service)
        {
            additional_draw.Clear();

            for (int a = 0; a < user.Services.Count; a++)
            {
                if (user.Services[a].Service == service)
                {
                    additional_draw.Add(user.Services[a].User);
                }
            }
        }

        private void DrawServiceGhostMap(Camera camera, STMG.Drawing.DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer, Microsoft.Xna.Framework.Color color)
        {
            for (int a = 0; a < additional_draw.Count; a++)
            {
                additional_draw[a].DrawSelectionMap(camera, layer, color);
            }
        }

        private void DrawServiceGhost(Camera camera, CustomGraphics.Drawing.DrawSpriteCollectionLayers layers, Microsoft.Xna.Framework.Color color)
        {
            for (int a = 0; a < additional_draw.Count; a++)
            {
                additional_draw[a].DrawGhost(camera, layers, color);
            }
        }

        private void GetStations()
        {
            // The cache is updated before the text is set, so the next UpdateData skips this
            // section until the count changes again.
            stations = user.Stations.Count;

            if (stations == 0)
            {
                label_stations.Text = Main.data.Localization.GetGeneral("no_stations_connected");
                return;
            }
            // The localized template's {count} placeholder is replaced with the number of
            // stations.
            label_stations.Text = Main.data.Localization.GetGeneral("stations_connected").Replace("{count}", stations.ToString());
        }

        private void GetStorage()
        {
            storage = user.GetStorageCount();

            if (storage == 0)
            {
                label_storage.Text = Main.data.Localization.GetGeneral("no_storage_connected");
                return;
            }
            label_storage.Text = Main.data.Localization.GetGeneral("storage_connected").Replace("{count}", storage.ToString());
        }

        private void DrawStationsMap(Camera camera, STMG.Drawing.DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer, Microsoft.Xna.Framework.Color color)
        {
            // Loops to the cached count rather than user.Stations.Count, so it relies on
            // UpdateData having synced the cache.
            for (int a = 0; a < stations; a++)
            {
                user.Stations[a].User.DrawSelectionMap(camera, layer, color);
            }
        }

        private void DrawStations(Camera camera, CustomGraphics.Drawing.DrawSpriteCollectionLayers layers, Microsoft.Xna.Framework.Color color)
        {
            for (int a = 0; a < stations; a++)
            {
                user.Stations[a].User.DrawGhost(camera, layers, color);
            }
        }

        private void DrawStorageMap(Camera camera, STMG.Drawing.DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer, Microsoft.Xna.Framework.Color color)
        {
            for (int a = 0; a < storage; a++)
            {
                // Only storage with free space above zero is highlighted. On the map every such
                // storage, city halls included, is drawn through StructureUser.DrawSelectionMap.
                if (user.Storage[a].User.Free > 0)
                {
                    ((StructureUser)(object)user.Storage[a].User).DrawSelectionMap(camera, layer, color);
                }
            }
        }

        private void DrawStorage(Camera camera, CustomGraphics.Drawing.DrawSpriteCollectionLayers layers, Microsoft.Xna.Framework.Color color)
        {
            for (int a = 0; a < storage; a++)
            {
                if (user.Storage[a].User.Free > 0)
                {
                    // In the world view a city hall is drawn with DrawGhostSimple; all other
                    // storage is drawn with the StructureUser ghost.
                    if (user.Storage[a].User is CityHallUser city)
                    {
                        city.DrawGhostSimple(camera, layers, color);
                    }
                    else
                    {
                        ((StructureUser)(object)user.Storage[a].User).DrawGhost(camera, layers, color);
                    }                    
                }
            }
        }
    }
}
