/*
 * Builds the context panel for a selected station: a 300-high metal panel holding a one-column,
 * three-row grid. GetBody creates the panel and grid and fills them once. After that, the Update
 * hook calls GetConnection, which clears and rebuilds the grid only when the station's attached
 * transfer point differs from the one cached in last_connection. A rebuild puts a clickable
 * train-count label in row 0. Rows 1 and 2 then show a "not connected" message, a city-hall view
 * with a traveling toggle, or a structure icon with its tooltip. PrepareDrawRange makes the
 * selection draw the station's connection ghost.
 */
namespace Sweet_Transit.UIPresets.Station
{
    public class StationContext : ContextTemplate
    {
        private const int Height = 300;
        private World.User.StationUser user;
        private STMG.UI.Control.Grid main_grid;
        private STMG.UI.Control.Panel panel;
        private STMG.UI.Control.ControlCollection main_collection;

        /// <summary>
        /// Transfer point the grid was last built for, compared by reference. It starts null, so a
        /// station that is unattached when the panel opens is not rebuilt until an attachment
        /// appears.
        /// </summary>
        private World.ITransferPoint last_connection;

        public StationContext(World.User.StationUser user)
        {
            this.user = user;
            Construct(user.entity.Translated_name, user.entity, 1);
            AddRange(PrepareDrawRange);
            // Update runs on each OnUpdate of the main control, which is how the body follows
            // later attachment changes without being reopened.
            Main_control.OnUpdate += Update;
        }
        private void PrepareDrawRange()
        {
            // Hooks the selection's extra draw callbacks to the station's ghost drawing, in both
            // the world and the map view.
            Main.World.selected.additional_draw = user.DrawConnectionGhost;
            Main.World.selected.additional_draw_map = user.DrawConnectionGhostMap;
        }
        private void Update()
        {
            GetConnection();
        }

        protected override STMG.UI.Control.IControl GetBody()
        {
            // Must run first: it creates panel and main_collection, which the grid is transferred
            // into.
            GetMainCollection();
            main_grid = new STMG.UI.Control.Grid(STMG.UI.Control.ContentRectangle.Stretched, 1, 3, STMG.UI.Control.SizeType.Relative);
            // Row 2 gets relative size 2 and holds the icon or traveling toggle; row 1 holds the
            // connected-to panel and row 0 the train count.
            main_grid.SetRow(2, STMG.UI.Control.SizeType.Relative, 2);
            main_collection.Transfer(main_grid);
            // The unattached branch adds only the message and leaves last_connection null, so no
            // train label shows until GetConnection sees an attachment. The attached branch builds
            // everything and caches the connection.
            if (user.GetAttached() == null)
            {
                GetNoConnection();
            }
            else
            {
                GetConnection();
            }
            return panel;
        }
        private void GetMainCollection()
        {
            panel = new STMG.UI.Control.Panel(new STMG.UI.Control.ContentRectangle(0, 0, 0, 300, 1), GraphicsCollection.Panel_metal_background);
            panel.use_multi_texture = true;
            panel.horizontal_alignment = STMG.UI.Control.HorizontalAlignment.Stretched;
            main_collection = new STMG.UI.Control.ControlCollection(STMG.UI.Control.ContentRectangle.Stretched);
            panel.TransferContent(main_collection);
        }

        private void GetConnection()
        {
            // Reference equality with the cache lets the per-update call exit cheaply, so controls
            // are not recreated every frame.
            if (last_connection == user.GetAttached())
            {
                return;
            }
            // Clears before rebuilding so controls from the previous connection do not stack in
            // the same cells.
            main_grid.Clear();
            last_connection = user.GetAttached();

            // The train label is added on every rebuild, including when the connection is lost, so
            // it sits in row 0 above the not-connected message.
            GetTrains();
            if (last_connection == null)
            {
                GetNoConnection();
                return;
            }
            // City halls get the traveling UI; any other attachment is treated as a StructureUser.
            World.User.CityHallUser _hall = last_connection as World.User.CityHallUser;
            if (_hall != null)
            {
                GetCityConnection(_hall);
                return;
            }
            GetSimpleConnection((World.User.StructureUser)last_connection);
        }
        private void GetTrains()
        {
            STMG.UI.Control.Label _label = LabelPresets.GetDefaultCenter(GetTrainsCount(), 16);
            _label.Color = LabelPresets.Color_gold;
            _label.Mouse_visible = true;
            _label.Margin_local = new STVisual.Utility.FloatSpace(1000, 30);
            main_grid.Transfer(_label, 0, 0, 1, 1);

            // Enter, leave, press and release zoom the label between 1, 0.889 and 0.8, so it
            // behaves like a button whose press opens the train dropdown.
            _label.OnMouseEnter += () => 
            {
                GameData.Defaults.sound_button_enter.PlayUI();
                _label.SetAnimation(AnimationPresets.Zoom(1, 0.1f));
            };
            _label.OnMouseLeave += () =>
            {
                _label.SetAnimation(AnimationPresets.Zoom(0.88888888f, 0.1f));
            };
            _label.OnMouseRelease += () =>
            {
                _label.SetAnimation(AnimationPresets.Zoom(1, 0.1f));
            };
            _label.OnMousePress += () =>
            {
                _label.SetAnimation(AnimationPresets.Zoom(0.8f, 0.1f));
                GameData.Defaults.sound_button_press.PlayUI();
                ExpandTrains();
            };
            // Text is recomputed on each update, so the count follows route changes without a
            // rebuild.
            _label.OnUpdate += () =>
            {
                _label.Text = GetTrainsCount();
            };
        }

        /// <summary>
        /// Lists the trains of every route of every user in user.Name.Users. Null routes are
        /// skipped, and a route reached twice, compared by reference, contributes its trains only
        /// once.
        /// </summary>
        private void ExpandTrains()
        {
            STVisual.Utility.GrowArray<World.TrainData.TrainRoute> _train_routes = new STVisual.Utility.GrowArray<World.TrainData.TrainRoute>(8);
            STVisual.Utility.GrowArray<STMG.UI.Utility.IdItem> _train_items = new STVisual.Utility.GrowArray<STMG.UI.Utility.IdItem>(8);

            for (int i = 0; i < user.Name.Users.Length; i++)
            {
                STVisual.Utility.GrowArrayRead<World.TrainData.TrainRoute> _routes = user.Name.Users[i].Routes;
                for (int j = 0; j < _routes.Count; j++)
                {
                    if (_routes[j] == null)
                    {
                        continue;
                    }
                    // The Contains predicate scans the collected routes linearly for each route
                    // checked.
                    if (_train_routes.Contains((World.TrainData.TrainRoute _r) => _r == _routes[j]))
                    {
                        continue;
                    }
                    _train_routes.Add(_routes[j]);
                    var routed_trains = _routes[j].Users;
                    for (int k = 0; k < routed_trains.Count; k++)
                    {
                        // The item id is the train's Global_id; On_select uses it to index
                        // Main.World.trains.
                        _train_items.Add(new STMG.UI.Utility.IdItem(routed_trains[k].Parent.Global_id, GetTrainName(routed_trains[k].Parent)));
                    }
                }
            }

            SmartTools.Dropdown _dropdown = new SmartTools.Dropdown(new Microsoft.Xna.Framework.Vector2(100, 40), 20);
            _dropdown.SetItems(-1, _train_items.ToArray());
            _dropdown.Sort(STMG.UI.Utility.IdItem.Smaller);
            // A search box is added only when more than 10 trains are listed.
            if (_train_items.Count > 10)
            {
                _dropdown.AddSearch();
            }
            _dropdown.PlaceRight(main_grid);
            _dropdown.Main_control.Zoom_local = 0.9f;
            _dropdown.On_select += item => 
            {
                Main.World.selected.SelectAndTrack(Main.World.trains[item.id]);
            };
        }

        /// <summary>
        /// Prefixes the route name when the train has one, so route "North" and train "T1" give
        /// "North - T1", and a train without a route gives just "T1".
        /// </summary>
        private string GetTrainName(World.User.Train train)
        {
            if (train.Navigation.Route == null)
            {
                return train.name;
            }
            return train.Navigation.Route.name + " - " + train.name;
        }

        /// <summary>
        /// Uses the same route deduplication as ExpandTrains but sums each unique route's
        /// Users.Count. For example, route R with 3 trains reached from two users plus route S with
        /// 1 train gives 4.
        /// </summary>
        private string GetTrainsCount()
        {
            STVisual.Utility.GrowArray<World.TrainData.TrainRoute> _routes = new STVisual.Utility.GrowArray<World.TrainData.TrainRoute>(8);
            int _count = 0;
            for (int i = 0; i < user.Name.Users.Length; i++)
            {
                STVisual.Utility.GrowArrayRead<World.TrainData.TrainRoute> _routes_inside = user.Name.Users[i].Routes;
                for (int j = 0; j < _routes_inside.Count; j++)
                {
                    if (_routes_inside[j] == null)
                    {
                        continue;
                    }
                    if (_routes.Contains((World.TrainData.TrainRoute _r) => _r == _routes_inside[j]))
                    {
                        continue;
                    }
                    _routes.Add(_routes_inside[j]);
                    _count += _routes_inside[j].Users.Count;
                }
            }
            // Only a count of exactly 1 uses the singular key; 0 and larger counts use
            // "trains_count".
            if (_count == 1)
            {
                return Main.data.Localization.GetTrainUI("train_count").Replace("{count}", _count.ToString());
            }
            return Main.data.Localization.GetTrainUI("trains_count").Replace("{count}", _count.ToString());
        }

        private void GetNoConnection()
        {
            STMG.UI.Control.Label _label = LabelPresets.GetDefaultBoldCenter(Main.data.Localization.GetStationUI("not_connected"), 22);
            // White at 0.2 gives a dim label. Opacity starts at 0 and animates to 1 over 0.2, and
            // the close animation fades it back out.
            _label.Color = Microsoft.Xna.Framework.Color.White * 0.2f;
            _label.Opacity = 0;
            _label.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
            _label.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
            // Spans every column and rows 1 to the last, leaving row 0 free for the train count.
            main_grid.Transfer(_label, 0, 1, main_grid.Columns_count, main_grid.Rows_count - 1);
        }

        /// <summary>
        /// The parameter is the city hall and shadows the station field user; TravelingEnabled and
        /// the connected-to tooltip still read the field.
        /// </summary>
        private void GetCityConnection(World.User.CityHallUser user)
        {
            STMG.UI.Control.Grid _button_grid = new STMG.UI.Control.Grid(STMG.UI.Control.ContentRectangle.Stretched, 2, 1, STMG.UI.Control.SizeType.Relative);
            // Column 1 is a fixed 60 wide for the toggle icon; column 0 takes the rest for the
            // label.
            _button_grid.SetColumn(1, STMG.UI.Control.SizeType.Absolute, 60);
            _button_grid.Margin_local = new STVisual.Utility.FloatSpace(16);
            // Keeps mouse input on the button grid so its OnMouseStillTime tooltip fires.
            _button_grid.mouse_pass = false;
            main_grid.Transfer(_button_grid, 0, 2, 1, 1);
            _button_grid.OnUpdate += () => 
            {
                // Drawn at half opacity while only one city exists, matching TravelingEnabled,
                // which returns false in that case.
                _button_grid.Opacity = Main.World.cities.count == 1 ? 0.5f : 1;
            };

            STMG.UI.Control.Label _label = LabelPresets.GetDefaultCenter(GetTravelerText(), 16);
            _label.Color = LabelPresets.Color_gold;
            _button_grid.Transfer(_label, 0, 0, 1, 1);
            _label.OnUpdate += () => 
            {
                _label.Text = GetTravelerText();
            };

            STMG.UI.Control.Image _toggle = new STMG.UI.Control.Image(TravelingEnabled() ? GraphicsCollection.Icon_on : GraphicsCollection.Icon_off);
            _toggle.horizontal_alignment = STMG.UI.Control.HorizontalAlignment.Center;
            _toggle.vertical_alignment = STMG.UI.Control.VerticalAlignment.Center;
            _button_grid.Transfer(_toggle, 1, 0, 1, 1);
            _button_grid.OnMouseStillTime += () => GetTravelingTooltip(_button_grid);

            main_grid.Transfer(GetConnectedTo(user), 0, 1, 1, 1);
        }
        /// <summary>
        /// True only when more than one city exists and the station's People_transfer is a
        /// PeopleTransferCity with Visitors_enabled set; every other case is false.
        /// </summary>
        private bool TravelingEnabled()
        {
            if (Main.World.cities.count > 1)
            {
                World.People.PeopleTransferCity _transfer = user.People_transfer as World.People.PeopleTransferCity;
                if (_transfer != null)
                {
                    return _transfer.Visitors_enabled;
                }
            }
            return false;
        }
        private string GetTravelerText()
        {
            if (TravelingEnabled())
            {
                return Main.data.Localization.GetStationUI("traveling_enabled");
            }
            return Main.data.Localization.GetStationUI("traveling_disabled");
        }
        private void GetTravelingTooltip(STMG.UI.Control.IControl control)
        {
            Tooltips.TooltipPreset _tooltip = Tooltips.TooltipPreset.GetAdvanced(Main.data.Localization.GetStationUI("traveling"), 0);
            _tooltip.AddDescription(Main.data.Localization.GetCityUI("travelers_info"));
            // With a single city an extra line is added, matching the dimmed button grid.
            if (Main.World.cities.count == 1)
            {
                _tooltip.AddDescription(Main.data.Localization.GetStationUI("travelers_invalid"));
            }
            _tooltip.AddToControlRight(control);
        }

        private void GetSimpleConnection(World.User.StructureUser user)
        {
            // Stops mouse input from passing through the main grid so its tooltip fires. Clearing
            // OnMouseStillTime first keeps handlers from earlier rebuilds of the same grid from
            // adding extra tooltips.
            main_grid.mouse_pass = false;
            main_grid.OnMouseStillTime.Clear();
            main_grid.OnMouseStillTime += () =>
            {
                Tooltips.EntityTooltip.GetAuto(user.entity).AddToControlRight(main_grid);
            };
            main_grid.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
            main_grid.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));

            STMG.UI.Control.Image _icon = new STMG.UI.Control.Image(user.entity.Icon);
            _icon.horizontal_alignment = STMG.UI.Control.HorizontalAlignment.Center;
            _icon.vertical_alignment = STMG.UI.Control.VerticalAlignment.Center;
            main_grid.Transfer(_icon, 0, 2, 1, 1);

            STMG.UI.Control.Image _trim = new STMG.UI.Control.Image(GraphicsCollection.Warehouse_info_trim);
            _trim.horizontal_alignment = STMG.UI.Control.HorizontalAlignment.Center;
            _trim.vertical_alignment = STMG.UI.Control.VerticalAlignment.Center;
            // Scales the trim by 240/180 ≈ 1.33 and places it in the same row-2 cell as the icon.
            _trim.Zoom_local = 240f / 180;
            main_grid.Transfer(_trim, 0, 2, 1, 1);
            main_grid.Transfer(GetConnectedTo(user), 0, 1, 1, 1);
        }
        /// <summary>
        /// The tooltip is built from the station (this.user), while the text names the connected
        /// structure. A warehouse shows the localized "warehouse", a city hall shows its own name,
        /// and anything else shows its entity's translated name.
        /// </summary>
        private STMG.UI.Control.IControl GetConnectedTo(World.User.StructureUser user)
        {
            STMG.UI.Control.Panel _panel = new STMG.UI.Control.Panel(STMG.UI.Control.ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey_curve);
            _panel.use_multi_texture = true;
            _panel.OnMouseStillTime += () =>
            {
                Tooltips.StationConnectionTooltip.Get(_panel, this.user);
            };
            string _text = Main.data.Localization.GetStationUI("connected_to");
            if (user is World.User.WarehouseUser)
            {
                _text = _text.Replace("{structure}", Main.data.Localization.GetWarehouseUI("warehouse"));
            }
            else
            {
                World.User.CityHallUser _hall_user = user as World.User.CityHallUser;
                if (_hall_user != null)
                {
                    _text = _text.Replace("{structure}", _hall_user.name);
                }
                else
                {
                    _text = _text.Replace("{structure}", user.entity.Translated_name);
                }
            }
            STMG.UI.Control.LongText _label = LabelPresets.GetDefaultText(_text, 16);
            _label.horizontal_alignment = STMG.UI.Control.HorizontalAlignment.Center;
            _label.vertical_alignment = STMG.UI.Control.VerticalAlignment.Center;
            // The width is set in unscaled units from a 400 target: zoom 1 gives 380, and zoom 0.8
            // gives 400/0.8 − 20 = 480.
            _label.Desired_width = (int)(400 / _label.Zoom_local - 20);
            _label.Color = LabelPresets.Color_gold;
            _label.ZoomFitMaxWidth(380);
            _panel.TransferContent(_label);
            return _panel;
        }
    }
}
