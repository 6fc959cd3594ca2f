/*
 * Builds and runs one draggable, resizable window for editing train routes, and keeps the route
 * being edited in static state so it stays selected after the window closes. Open chooses a route
 * and calls the private constructor. The constructor closes any earlier window, builds the grid's
 * header, top and body rows, and creates a RouteTracer; Open then attaches the grid to the GUI.
 * The static helpers check Opened or main before they reach the instance. While the window is
 * open, per-frame hooks refresh labels, button states and the tracer. Ctrl right-clicks in the
 * world add route points or assign trains.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STMG.UI;
using STMG.UI.Control;
using STMG.UI.Utility;
using STVisual.Utility;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.SmartTools;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.UIPresets.TrainDepot;
using Sweet_Transit.World;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using System;

namespace Sweet_Transit.UIPresets.TrainAndRoute
{
    /// <summary>
    /// Static members hold one window at a time: main, main_grid and Route are shared by every
    /// instance, and the constructor replaces main with itself after closing the previous grid.
    /// </summary>
    public class RoutesUI
    {
        //static
        public const int Width = 600;
        /// <summary>
        /// Lower bound for the window height, used by both GetMainControl and WindowResize; in
        /// each, the upper screen limit is applied after this bound, so a small screen can still
        /// produce a shorter window.
        /// </summary>
        private const int Min_height = 600;
        /// <summary>
        /// Same value as the absolute height GetMainControl gives grid row 0, the header row.
        /// </summary>
        public const int Header_height = 53;
        private const int Info_height = 40;
        /// <summary>
        /// Absolute height of grid row 1, which holds the route count, name editor and train count.
        /// </summary>
        private const int Top_height = 200;

        /// <summary>
        /// Window height remembered between openings; 0 or anything above the current screen limit
        /// makes GetMainControl use the screen limit instead.
        /// </summary>
        private static int Height;
        /// <summary>
        /// Window location remembered between openings and updated while dragging; Vector2.Zero is
        /// treated as unset and becomes (0, 50).
        /// </summary>
        private static Vector2 last_position = Vector2.Zero;

        /// <summary>
        /// Current instance, used by static helpers to reach instance fields; Close leaves it set
        /// and only InvalidateBeforeLoad clears it.
        /// </summary>
        private static RoutesUI main;
        private static Grid main_grid;

        /// <summary>
        /// Route shown in the window; it is kept after Close and can be changed through SelectRoute
        /// even while no window exists.
        /// </summary>
        public static TrainRoute Route { get; private set; }

        //instance---------
        //general
        public RouteTracer Tracer { get; private set; }

        //sub
        private Panel name_panel;
        /// <summary>
        /// Its content image switches between the down and up icons while the route dropdown is
        /// open.
        /// </summary>
        private Button button_dropdown;

        private TextBlock name;
        /// <summary>
        /// Shared by dragging and resizing: a drag writes both axes, while a resize writes only Y.
        /// </summary>
        private Vector2 drag_offset;
        /// <summary>
        /// Body content holder whose children GetStandard replaces on every route change.
        /// </summary>
        private ControlCollection body_container;

        /// <summary>
        /// Filled through the out parameter of RouteStandardUI.Get and used by UpdateDestinations.
        /// </summary>
        private RouteStandardUI route_ui;

        //setup

        public static IControl Main_control
        {
            get
            {
                return main_grid;
            }
        }

        /// <summary>
        /// True only when a grid exists and has a UI; Close nulls main_grid, so it turns false as
        /// soon as closing starts.
        /// </summary>
        public static bool Opened
        {
            get
            {
                return main_grid != null && main_grid.Ui != null;
            }
        }

        /// <summary>
        /// Route choice when none is given: keep the static Route if one is set. Otherwise take the
        /// first non-null slot of the world's routes, or create a new TrainRoute(true) when the
        /// world has none.
        /// </summary>
        private RoutesUI(TrainRoute route)
        {
            // Closes any window already open so its grid animates out before main_grid is replaced
            // by the new one.
            Close();

            main = this;
            if (route == null)
            {
                if (RoutesUI.Route != null)
                {
                    route = RoutesUI.Route;
                }
                else
                {
                    if (Main.World.routes.Count > 0)
                    {
                        // Scans the full capacity and skips null slots, because the route store
                        // can hold gaps between live routes.
                        for (int i = 0; i < Main.World.routes.Capacity; i++)
                        {
                            if (Main.World.routes[i] != null)
                            {
                                RoutesUI.Route = Main.World.routes[i];
                                break;
                            }
                        }
                    }
                    else
                    {
                        RoutesUI.Route = new TrainRoute(true);
                    }
                }
            }
            else
            {
                RoutesUI.Route = route;
            }

            // Order matters: the grid must exist before the parts are transferred into it. GetBody
            // needs Route already set, and GetTop creates name and name_panel, which
            // ValidateNameChange uses.
            GetMainControl();
            GetBody();
            GetTop();
            GetBorder();
            GetHeader();

            // Runs once on the initial text, so a duplicate name is shown in red right away and
            // the text is fitted to the panel width.
            ValidateNameChange();

            Tracer = new RouteTracer(Route);

            // Keeps the window on screen after any size change; the header's mouse release invokes
            // this too, so a finished drag is also clamped.
            main_grid.OnSizeChange += () =>
            {
                ControlPlacement.ClampToScreen(main_grid, Main.window.GWidth, Main.window.GHeight);
            };
        }

        /// <summary>
        /// Drops the window, the instance and the route, so the next Open picks a route from the
        /// current world instead of reusing the old static Route.
        /// </summary>
        public static void InvalidateBeforeLoad()
        {
            if (main_grid != null)
            {
                main_grid.Close(false);
            }
            main_grid = null;
            main = null;
            Route = null;
        }

        /// <summary>
        /// Starts the close animation and forgets the grid at once; main and Route are left in
        /// place.
        /// </summary>
        public static void Close()
        {
            if (!Opened)
            {
                return;
            }
            main_grid.CloseWithAnimation(true);
            main_grid = null;
        }

        /// <summary>
        /// Ends any running animation immediately and recomputes the grid size.
        /// </summary>
        public static void FinishAnimation()
        {
            if (!Opened)
            {
                return;
            }
            main_grid.ClearAnimation();
            main_grid.TryUpdateSize();
        }

        /// <summary>
        /// Does nothing when the world's limitations turn routes off. With no route given, the
        /// selected train's route takes priority, and after that the constructor's fallback chain
        /// applies.
        /// </summary>
        public static void Open(TrainRoute route, bool play_sound = true)
        {
            if (!Main.World.Limitations.Routes)
            {
                return;
            }

            if (route == null)
            {
                if (Main.World.selected.User_parent is Train train && train.Navigation.Route != null)
                {
                    new RoutesUI(train.Navigation.Route);
                }
                else
                {
                    new RoutesUI(route);
                }
            }
            else
            {
                new RoutesUI(route);
            }
            if (play_sound)
            {
                Defaults.sound_open_ui_soft.PlayUI();
            }

            // The constructor only builds the grid; this transfer puts it into the GUI layer.
            Main.ui_gui.Transfer(Main_control);
        }

        /// <summary>
        /// Returns early only when no instance exists and the route is unchanged. Otherwise it
        /// stores the route and, if an instance exists, updates the name text and rebuilds the body
        /// for the new route.
        /// </summary>
        public static void SelectRoute(TrainRoute route)
        {
            if (main == null && RoutesUI.Route == route)
            {
                return;
            }

            RoutesUI.Route = route;
            if (main == null)
            {
                return;
            }
            main.name.Text = route.name;
            main.GetStandard();
        }

        public static void UpdateDestinations()
        {
            if (!Opened)
            {
                return;
            }
            // Forwards to the body's RouteStandardUI, which is rebuilt on every route switch.
            main?.route_ui.UpdateDestinations();
        }

        /// <summary>
        /// Places tooltips 32 units right of the window and 64 down. While the window is still
        /// animating its location is moving, so a fixed spot is used instead: at zoom 1 that is
        /// (632, 114).
        /// </summary>
        public static Vector2 GetTooltipPosition()
        {
            if (!Opened)
            {
                return Vector2.Zero;
            }

            if (main_grid.Current_animation == null)
            {
                return main_grid.Location + new Vector2(main_grid.Size.X + 32, 64);
            }
            else
            {
                return new Vector2(RoutesUI.Width * Main.ui_gui.Zoom + 32, 114);
            }
        }

        /// <summary>
        /// Destroys the tracer's current state; the same Tracer object stays and keeps receiving
        /// Update calls.
        /// </summary>
        public static void InvalidateTracer()
        {
            if (Opened)
            {
                main.Tracer.Destroy();
            }
        }

        public static void DrawTracerMap(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture>[] layers)
        {
            if (Opened)
            {
                main.Tracer.DrawMap(camera, layers);
            }
        }

        /// <summary>
        /// Height is clamped to the screen limit (window height minus 100, divided by the GUI
        /// zoom). Example: window 1080 at zoom 1.2 gives 816, so a Height of 0 becomes 816, 700
        /// stays 700, and 500 is raised to 600.
        /// </summary>
        private void GetMainControl()
        {
            if (last_position == Vector2.Zero)
            {
                last_position = new Vector2(0, 50);
            }

            int max_height = (int)((Main.window.Height - 100) / Main.ui_gui.Zoom);
            if (Height <= 0 || Height > max_height)
            {
                Height = max_height;
            }
            else
            {
                if (Height < Min_height)
                {
                    Height = Min_height;
                }
            }

            // The start rectangle lies Width+20 to the left of the stored X, so the window slides
            // in from off screen to final.local.x while it fades in; with last_position (0, 50) it
            // moves from x = -620 to x = 0.
            ContentRectangle rectangle = new ContentRectangle(-RoutesUI.Width - 20 + last_position.X, last_position.Y, RoutesUI.Width, Height, 1f);
            // In compact mode the window stretches to the full height of its parent.
            if (Main.settings.compact_ui)
            {
                rectangle.vertical_alignment = VerticalAlignment.Stretch;
            }
            ContentRectangle final = rectangle;
            final.local.x = last_position.X;

            // One column and three rows: header, top section and body.
            main_grid = new Grid(rectangle, 1, 3);
            main_grid.Opacity = 0;

            Animation animation = AnimationPresets.Opacity(1f, 0.08F, Keyframe.EaseIn);
            animation.Add(AnimationPresets.Bounds(final, 0.08f, Keyframe.EaseIn));
            main_grid.SetAnimation(animation);
            main_grid.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.1F, Keyframe.EaseIn));

            // All rows expand by default; the two fixed rows below leave row 2, the body, to take
            // the remaining height.
            main_grid.SetRow(SizeType.Expand, 1f);
            main_grid.SetRow(0, SizeType.Absolute, 53);
            main_grid.SetRow(1, SizeType.Absolute, Top_height);
            main_grid.SetColumn(SizeType.Expand, 1f);

            main_grid.OnUpdate += Update;

            Panel panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_metal_background);
            panel.use_multi_texture = true;
            // The background spans rows 1 and 2, under the top section and the body but not the
            // header.
            main_grid.Transfer(panel, 0, 1, 1, 2);

            // Captured locally because by the time OnClose runs, the static main_grid may already
            // be null or belong to a newer window.
            IControl _control = main_grid;
            Main.World.Mouse_right_action.Add(_control, RightClick);
            main_grid.OnClose += () =>
            {
                CloseUpdate(_control);
            };
            // Any mouse press on the window raises it above other GUI controls.
            main_grid.OnMouseActionPress += () =>
            {
                Main.ui_gui.MoveToTop(main_grid);
            };
        }

        /// <summary>
        /// Skips frames while the grid is gone, closing or detached, so the tracer stops updating
        /// during the close animation.
        /// </summary>
        private void Update()
        {
            if (main_grid == null || main_grid.Closing || main_grid.Ui == null)
            {
                return;
            }
            Tracer.Update(Route);
        }

        /// <summary>
        /// Unregisters the right-click handler and destroys the tracer; it is skipped when the
        /// world no longer exists.
        /// </summary>
        private void CloseUpdate(IControl control)
        {
            if (Main.World != null)
            {
                Main.World.Mouse_right_action.Remove(control);
                Tracer.Destroy();
            }
        }

        /// <summary>
        /// World right-clicks act only with Ctrl held and an editable route: with Shift they assign
        /// a train, without Shift they add a route point.
        /// </summary>
        private void RightClick()
        {
            if (!Main.keys.Ctrl || !Route.can_edit)
            {
                return;
            }

            if (Main.keys.Shift)
            {
                AddTrainByClick();
            }
            else
            {
                AddRouteByClick();
            }
        }

        /// <summary>
        /// Assigns the hovered train to the route only when Route.Id is 0 or more; a negative Id
        /// plays the error sound and leaves the train unchanged.
        /// </summary>
        internal static void AddTrainByClick()
        {
            if (Main.World.selected.Hover == null || !(Main.World.selected.Hover.Get_select_user is Train train))
            {
                return;
            }

            if (Route.Id >= 0)
            {
                train.Navigation.SetRoute(Route);
                Defaults.sound_select.PlayUI();
            }
            else
            {
                Defaults.sound_error.PlayUI();
            }
        }

        /// <summary>
        /// Tries targets in this order: the hovered station, then the connected station closest to
        /// the mouse for a hovered building, then rails on the tile under the mouse as a Pass node.
        /// Only when all of these fail does it play the error sound.
        /// </summary>
        internal static void AddRouteByClick()
        {
            if (Main.World.selected.Hover != null)
            {
                if (Main.World.selected.Hover.Get_select_user is StationUser station)
                {
                    StationGuessing.AddSmartRoutePoint(station, Route);

                    // Revalidates the route's nodes after each change, so train UI data matches
                    // the new point list.
                    TrainUI.ValidateNodes(Route);
                    Defaults.sound_select.PlayUI();
                    return;
                }
                else
                {
                    StationUser station_user = GetClosestHover();
                    if (station_user != null)
                    {
                        StationGuessing.AddSmartRoutePoint(station_user, Route);

                        TrainUI.ValidateNodes(Route);
                        Defaults.sound_select.PlayUI();
                        return;
                    }
                }
            }

            // Also reached when something is hovered but no station could be found for it.
            TileUser tile = WorldChunkHandler.GetUser(Main.mouse.mouse_world);
            if (tile.objects.Has_rails)
            {
                Route.AddRoutePoint(tile.GetRailsUser(), null, TrainRouteNode.Action.Pass);
                TrainUI.ValidateNodes(Route);
                Defaults.sound_select.PlayUI();
            }
            else
            {
                Defaults.sound_error.PlayUI();
            }
        }

        /// <summary>
        /// Needs a non-null hover, since it reads Get_select_user directly. It returns null for any
        /// other hover type, or when the building has no connected stations.
        /// </summary>
        public static StationUser GetClosestHover()
        {
            GrowArrayRead<StationUser> stations = null;

            if (Main.World.selected.Hover.Get_select_user is CityHallUser city_hall)
            {
                stations = city_hall.Connected_stations;
            }
            else
            {
                if (Main.World.selected.Hover.Get_select_user is FactoryUser factory)
                {
                    stations = factory.Connected_stations;
                }
                else
                {
                    if (Main.World.selected.Hover.Get_select_user is WarehouseUser warehouse)
                    {
                        stations = warehouse.Connected_stations;
                    }
                    else
                    {
                        if (Main.World.selected.Hover.Get_select_user is DistributionCenterUser distribution_center)
                        {
                            stations = distribution_center.Connected_stations;
                        }
                    }
                }
            }

            if (stations != null && stations.Count > 0)
            {
                int index = 0;
                Vector3 mouse = Main.mouse.mouse_world;
                // Linear search for the station nearest the mouse; the strict comparison keeps the
                // earlier station on ties, so distances 5, 3, 3 give index 1.
                for (int i = 1; i < stations.Count; i++)
                {
                    if (Vector3.Distance(stations[index].position, mouse) > Vector3.Distance(stations[i].position, mouse))
                    {
                        index = i;
                    }
                }
                return stations[index];
            }

            return null;
        }

        /// <summary>
        /// Builds the header row with the title, a close button and a help button to its left
        /// (offset -47 = 42 width + 5). Dragging is wired only outside compact mode.
        /// </summary>
        private void GetHeader()
        {
            Panel panel_header = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_leather_header);
            panel_header.use_multi_texture = true;
            main_grid.Transfer(panel_header, 0, 0, 1, 1);

            ControlCollection center_header = new ControlCollection(ContentRectangle.Stretched);
            panel_header.TransferContent(center_header);

            Label header_text = LabelPresets.GetDefaultBoldCenter(Main.data.Localization.GetTrainUI("routes"), 20);
            header_text.Color = LabelPresets.Color_gold;
            center_header.Transfer(header_text);

            Button button_close = ButtonPresets.EngravingIcon(new ContentRectangle(0, 0, 42, 32), GraphicsCollection.Icon_close);
            button_close.horizontal_alignment = HorizontalAlignment.Right;
            button_close.vertical_alignment = VerticalAlignment.Bottom;
            button_close.Margin_local = new FloatSpace(5, 15, 5, 6);
            center_header.Transfer(button_close);

            Button button_help = ButtonPresets.EngravingIcon(new ContentRectangle(-47, 0, 42, 32), GraphicsCollection.Icon_help);
            button_help.horizontal_alignment = HorizontalAlignment.Right;
            button_help.vertical_alignment = VerticalAlignment.Bottom;
            button_help.Margin_local = new FloatSpace(5, 15, 5, 6);
            center_header.Transfer(button_help);

            button_close.OnButtonPress += Close;
            button_close.OnMouseStillTime += () =>
            {
                GetCloseTooltip(button_close);
            };

            // Help appears both on a click and when the mouse rests on the button.
            button_help.OnButtonPress += () =>
            {
                GetHelp(button_help);
            };
            button_help.OnMouseStillTime += () =>
            {
                GetHelp(button_help);
            };

            if (Main.settings.compact_ui)
            {
                return;
            }

            panel_header.OnMousePress += StartWindowDrag;
            panel_header.OnMouseHold += WindowDrag;
            // Triggers the size-change handler on release, so the screen clamp runs once the drag
            // ends.
            panel_header.OnMouseRelease += () =>
            {
                main_grid.OnSizeChange.Invoke();
            };
        }

        /// <summary>
        /// Stores where the mouse grabbed the window, in parent-local units: (mouse - parent
        /// location) / parent zoom - local location. With the parent at (0,0), zoom 2, the mouse at
        /// (400,200) and the window at (100,50), the offset is (100,50).
        /// </summary>
        private void StartWindowDrag()
        {
            ContentRectangle parent = Main_control.Parent.GetRectangleGlobal();
            drag_offset = (Main_control.Ui.Mouse.Position.ToVector2() - parent.global.Location) / parent.global.zoom - Main_control.Location_local;
        }

        /// <summary>
        /// Applies the same formula with the stored offset, so the grabbed point stays under the
        /// cursor; the position is saved for the next opening.
        /// </summary>
        private void WindowDrag()
        {
            ContentRectangle parent = Main_control.Parent.GetRectangleGlobal();
            Vector2 point = (Main_control.Ui.Mouse.Position.ToVector2() - parent.global.Location) / parent.global.zoom - drag_offset;
            Main_control.Location_local = point;
            last_position = point;
        }

        public static void GetCloseTooltip(IControl parent)
        {
            TooltipPreset.AttachSimpleBellow(parent, Main.data.Localization.GetGeneral("close"));
        }

        /// <summary>
        /// Static, but it reads the static Route, adding a third description line when Route.Id is
        /// -1.
        /// </summary>
        public static void GetHelp(IControl parent)
        {
            TooltipPreset tooltip = TooltipPreset.GetAdvanced(Main.data.Localization.GetGeneral("help"));

            tooltip.AddDescription(Main.data.Localization.GetTrainUI("routes_ui_goal"));
            tooltip.AddDescription(Main.data.Localization.GetTrainUI("routes_ui_usage"));
            if (Route.Id == -1)
            {
                tooltip.AddDescription(Main.data.Localization.GetTrainUI("routes_ui_local"));
            }

            tooltip.AddToControlRight(parent);
        }

        /// <summary>
        /// Trim image over rows 1 and 2, matching the background's span.
        /// </summary>
        private void GetBorder()
        {
            Image border = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_trim);
            main_grid.Transfer(border, 0, 1, 1, 2);
        }

        /// <summary>
        /// Inner grid of three rows with only row 1 expanding: row 0 holds the 40-high route-count
        /// panel, and row 1 holds the name editor and the train-count stack.
        /// </summary>
        private void GetTop()
        {
            Grid top = new Grid(ContentRectangle.Stretched, 1, 3);
            top.SetRow(1, SizeType.Expand, 1f);
            top.SetColumn(SizeType.Expand, 1f);
            main_grid.Transfer(top, 0, 1, 1, 1);

            Panel info = new Panel(new ContentRectangle(0, 0, 0, 40), GraphicsCollection.Panel_dark_grey);
            info.horizontal_alignment = HorizontalAlignment.Stretch;
            info.Margin_local = new FloatSpace(2, 0, 2, 0);
            info.use_multi_texture = true;
            top.Transfer(info, 0, 0, 1, 1);

            Label routes_total = LabelPresets.GetDefaultCenter(GetRoutesInTotal());
            routes_total.Color = LabelPresets.Color_gold;
            // Recounted every frame, so the totals follow routes and trains as they are added or
            // removed.
            routes_total.OnUpdate += () =>
            {
                routes_total.Text = GetRoutesInTotal();
            };
            info.TransferContent(routes_total);

            ControlCollection container_main = new ControlCollection(ContentRectangle.Stretched);
            top.Transfer(container_main, 0, 1, 1, 1);

            container_main.Transfer(GetNameEdit());
            container_main.Transfer(GetTrains());
        }

        /// <summary>
        /// A selected button uses the selected panel graphics and a bold 18 label; an unselected
        /// one switches to the plain panel and the default label.
        /// </summary>
        private Button GetRouteTypeButton(int x, string text, bool selected)
        {
            Button button = new Button(new ContentRectangle(x, 0, 150, 40), GraphicsCollection.Panel_hollow_name_selected);
            button.horizontal_alignment = HorizontalAlignment.Center;
            button.vertical_alignment = VerticalAlignment.Bottom;
            button.use_multi_texture = true;

            Label label;
            if (selected)
            {
                label = LabelPresets.GetDefaultBoldCenter(text, 18);
            }
            else
            {
                button.Graphics = GraphicsCollection.Panel_hollow_name;
                label = LabelPresets.GetDefaultCenter(text);
            }
            label.Color = LabelPresets.Color_gold;
            button.TransferContent(label);

            return button;
        }

        /// <summary>
        /// Name row with four columns: column 0 has zero width, column 1 expands to hold the name
        /// panel, and columns 2 and 3 hold the 30-wide add and remove buttons.
        /// </summary>
        private IControl GetNameEdit()
        {
            Grid grid_name = new Grid(new ContentRectangle(0, 15, 0, 50), 4, 1)
            {
                Margin_local = new FloatSpace(15, 15, 15, 15),
                horizontal_alignment = HorizontalAlignment.Stretch
            };
            grid_name.SetRow(SizeType.Expand, 1f);
            grid_name.SetColumn(0, SizeType.Absolute, 0f);
            grid_name.SetColumn(1, SizeType.Expand, 1f);
            grid_name.SetColumn(2, SizeType.Absolute, 30);
            grid_name.SetColumn(3, SizeType.Absolute, 30);

            name_panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_engraving);
            name_panel.Margin_local = new FloatSpace(0, 0, 15, 0);
            name_panel.Use_scissors = true;
            grid_name.Transfer(name_panel, 1, 0, 1, 1);

            ControlCollection name_collection = new ControlCollection(ContentRectangle.Stretched);
            name_collection.SetTag(5);
            name_panel.TransferContent(name_collection);

            ControlContainer name_text_container = new ControlContainer(ContentRectangle.Stretched);
            name_text_container.Margin_local = new FloatSpace(0, 0, 30, 0);
            name_collection.Transfer(name_text_container);

            // Names are capped at 50 characters; the text block accepts the mouse only while the
            // route is editable, which is checked every frame.
            name = TextBlockPresets.Get(Route.name, 18);
            name.character_limit = 50;
            name_text_container.TransferContent(name);
            name.OnUpdate += () =>
            {
                name.Mouse_visible = Route.can_edit;
            };

            name_collection.Transfer(SelectionUITemplate.GetPenControl(name, 150));

            // Every text change goes through ValidateNameChange. Typed changes also call
            // Route.MakeGlobal unless the text equals the localized "local_route" string.
            name.OnTextChange += ValidateNameChange;
            name.OnTypedTextChange += () =>
            {
                if (name.Text != Main.data.Localization.GetTrainUI("local_route"))
                {
                    Route.MakeGlobal();
                }
            };

            button_dropdown = ButtonPresets.Icon(new ContentRectangle(0, 0, 50, 0), GraphicsCollection.Icon_down);
            button_dropdown.horizontal_alignment = HorizontalAlignment.Right;
            button_dropdown.vertical_alignment = VerticalAlignment.Stretch;
            name_collection.Transfer(button_dropdown);
            // Outlines the name panel while the dropdown button is hovered, showing that the whole
            // panel is its target.
            button_dropdown.OnMouseEnter += () =>
            {
                name_panel.Graphics = GraphicsCollection.Panel_outline;
            };
            button_dropdown.OnMouseLeave += () =>
            {
                name_panel.Graphics = GraphicsCollection.Panel_engraving;
            };


            Button button_add = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_add);
            button_add.SetTag(4);
            // The Action button is added so AddNewRoute can see it and copy the current route
            // instead of creating an empty one.
            button_add.button |= MouseButton.Action;
            grid_name.Transfer(button_add, 2, 0, 1, 1);

            Button button_remove = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_destroy);
            grid_name.Transfer(button_remove, 3, 0, 1, 1);

            button_dropdown.OnButtonPress += ExpandNameDropdown;
            button_dropdown.OnMouseStillTime += () =>
            {
                GetSelectTooltipSimple(button_dropdown);
            };

            button_add.OnButtonPress += AddNewRoute;
            button_add.OnMouseStillTime += () =>
            {
                GetAddTooltip(button_add);
            };

            button_remove.OnButtonPress += RemoveRoute;
            button_remove.OnMouseStillTime += () =>
            {
                GetRemoveTooltip(button_remove);
            };

            // Toggles the dropdown button: with more routes than one and a non-negative Id, or an
            // Id of -1, it is enabled; one route with an Id other than -1 disables it. Which check
            // runs depends on the remove button's current state.
            button_dropdown.OnUpdate += () =>
            {
                if (button_remove.Enabled)
                {
                    if (Main.World.routes.Count == 1 && Route.Id != -1)
                    {
                        button_dropdown.Enabled = false;
                    }
                }
                else
                {
                    if (Main.World.routes.Count > 1 && Route.Id >= 0 || Route.Id == -1)
                    {
                        button_dropdown.Enabled = true;
                    }
                }
            };

            // Switches state only when the condition flips. Disabled for the last remaining route
            // (unless its Id is -1) or a non-editable route; enabled again when more routes exist
            // with an Id of 0 or more, or the Id is -1, and the route is editable.
            button_remove.OnUpdate += () =>
            {
                if (button_remove.Enabled)
                {
                    if (Main.World.routes.Count == 1 && Route.Id != -1 || !Route.can_edit)
                    {
                        button_remove.Enabled = false;
                    }
                }
                else
                {
                    if (Main.World.routes.Count > 1 && Route.Id >= 0 || Route.Id == -1)
                    {
                        if (Route.can_edit)
                        {
                            button_remove.Enabled = true;
                        }
                    }
                }
            };

            return grid_name;
        }

        private void ValidateNameChange()
        {
            // Counts only non-null slots, and stops once it has seen as many as routes.Count, so
            // gaps in the store are passed over without reading beyond the last live route.
            int i = 0;
            int count = 0;
            while (count < Main.World.routes.Count)
            {
                if (Main.World.routes[i] != null)
                {
                    count++;
                    // A match counts as a duplicate only on a different route object. On a match
                    // the colors turn red and Route.name keeps its previous value.
                    if (Main.World.routes[i].name == name.Text && Route != Main.World.routes[i])
                    {
                        name_panel.Color = LabelPresets.Color_red;
                        name.Color = LabelPresets.Color_red;
                        return;
                    }
                }
                i++;
            }
            name_panel.Color = Color.White;
            name.Color = LabelPresets.Color_gold;
            Route.name = name.Text;
            // Shrinks the text to fit 440 units: a text 550 wide gets zoom 0.8, while one 300 wide
            // stays at 1.
            name.Zoom_local = MathHelper.Min(1f, 440 / name.GetSizeTextAbs.X);
        }

        /// <summary>
        /// Returns when there is a single route with a non-negative Id. A second press closes the
        /// open list, because RemoveNestedControlsByParent reports that it removed one.
        /// </summary>
        private void ExpandNameDropdown()
        {
            if (Main.World.routes.Count <= 1 && Route.Id >= 0)
            {
                return;
            }

            if (Main.ui.RemoveNestedControlsByParent(name_panel))
            {
                return;
            }

            GrowArray<IdItem> routes = new GrowArray<IdItem>(8);
            // Item ids are world slot indexes, so SelectRoute(IdItem) can index routes directly.
            // Routes without trains get the "inactive" suffix and red text.
            for (int i = 0; i < Main.World.routes.Capacity; i++)
            {
                if (Main.World.routes[i] != null)
                {
                    if (Main.World.routes[i].Train_count > 0)
                    {
                        routes.Add(new IdItem(i, Main.World.routes[i].name));
                    }
                    else
                    {
                        routes.Add(new IdItem(i, Main.World.routes[i].name + Main.data.Localization.GetTrainUI("inactive")) { color = LabelPresets.Color_red });
                    }
                }
            }

            Dropdown dropdown = new Dropdown(name_panel.Size_local, 10);
            // Route.Id is passed as the selected id, while each item id is the route's slot index.
            dropdown.SetItems(Route.Id, routes.ToArray());
            dropdown.Sort(IdItem.Smaller);
            // A search field is added only when there are more than 10 routes, the dropdown's
            // visible row count.
            if (routes.Count > 10)
            {
                dropdown.AddSearch();
            }
            dropdown.PlaceBellow(name_panel);

            dropdown.On_select += SelectRoute;
            dropdown.On_close += () =>
            {
                ((Image)button_dropdown.Content).Graphics = GraphicsCollection.Icon_down;
            };
            ((Image)button_dropdown.Content).Graphics = GraphicsCollection.Icon_up;
        }

        private void SelectRoute(IdItem item)
        {
            SelectRoute(Main.World.routes[item.id]);
        }

        /// <summary>
        /// With Ctrl held, or the Action mouse button, the window switches to a copy of the current
        /// route; otherwise it switches to a new TrainRoute(true). Either way SelectRoute rebuilds
        /// the body.
        /// </summary>
        private void AddNewRoute()
        {
            if (Main.keys.Ctrl || Main.ui.Mouse.Button == MouseButton.Action)
            {
                SelectRoute(Route.GetCopy());
            }
            else
            {
                SelectRoute(new TrainRoute(true));
            }
        }

        /// <summary>
        /// Refuses to remove the only route. Otherwise it asks for confirmation, where cancel does
        /// nothing and accept runs RemoveRouteAction.
        /// </summary>
        private void RemoveRoute()
        {
            if (Main.World.routes.Count == 1)
            {
                return;
            }

            IControl control = AknowledgeUI.Get(
                Main.data.Localization.GetTrainUI("remove_route_action"), null,
                () => { },
                RemoveRouteAction
                );

            Main.ui_tooltip.Transfer(control);
        }

        /// <summary>
        /// After destroying the route and revalidating nodes, it selects the first non-null slot.
        /// If none is found, Route stays on the destroyed route.
        /// </summary>
        private void RemoveRouteAction()
        {
            Route.Destroy();
            TrainUI.ValidateNodes(Route);

            for (int i = 0; i < Main.World.routes.Capacity; i++)
            {
                if (Main.World.routes[i] != null)
                {
                    SelectRoute(Main.World.routes[i]);
                    return;
                }
            }
        }

        public static void GetSelectTooltipSimple(IControl parent)
        {
            TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetTrainUI("select_route"));
        }

        public static void GetSelectTooltip(IControl parent)
        {
            string text = Main.data.Localization.GetTrainUI("route_key");
            // Fills the {keys} placeholder with the name GetKey returns for code 17.
            text = text.Replace("{keys}", Main.keys.GetKey(17));

            TooltipPreset tooltip = TooltipPreset.GetAdvanced(Main.data.Localization.GetTrainUI("select_route"));
            tooltip.AddDescription(text);
            tooltip.AddToControlRight(parent);
        }

        public static void GetAddTooltip(IControl parent)
        {
            TooltipPreset tooltip = TooltipPreset.GetAdvanced(Main.data.Localization.GetTrainUI("add_new_route"));
            tooltip.AddDescription(Main.data.Localization.GetTrainUI("add_new_route_ctrl"));
            tooltip.AddToControlRight(parent);
        }

        public static void GetRemoveTooltip(IControl parent)
        {
            TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetTrainUI("destroy_route"));
        }

        /// <summary>
        /// Stack laid out leftwards, placed 100 units down in the top section, with the train-count
        /// label and the route color button.
        /// </summary>
        private IControl GetTrains()
        {
            Stack _stack = new Stack(new ContentRectangle(0, 40 + 60, 0, 40));
            _stack.Content_direction = Stack.Direction.Leftwards;
            _stack.horizontal_alignment = HorizontalAlignment.Center;

            Label _label = LabelPresets.GetDefaultCenter(GetTrainsCount());
            _label.Color = LabelPresets.Color_gold;
            _label.Mouse_visible = true;
            // Left click lists the route's trains, while the other accepted button (Action) opens
            // the bulk settings; neither does anything when the route has no users.
            _label.button = MouseButton.Left | MouseButton.Action;
            _stack.Transfer(_label);
            _label.OnMouseStillTime += () =>
            {
                GetTrainsTooltip(_stack);
            };
            _label.OnMouseEnter += () =>
            {
                Defaults.sound_button_enter.PlayUI();
                // Label zoom goes to 1 on hover, 0.888 on leave, 0.8 on press and back to 1 on
                // release.
                _label.SetAnimation(AnimationPresets.Zoom(1.0f));
            };
            _label.OnMouseLeave += () =>
            {
                _label.SetAnimation(AnimationPresets.Zoom(0.8888889f));
            };
            _label.OnMouseRelease += () =>
            {
                _label.SetAnimation(AnimationPresets.Zoom(1.0f));
            };
            _label.OnMousePress += () =>
            {
                _label.SetAnimation(AnimationPresets.Zoom(0.8f));
                Defaults.sound_button_press.PlayUI();

                if (Route.Users.Count == 0)
                {
                    return;
                }

                if (_label.Ui.Mouse.Button == MouseButton.Left)
                {
                    ExpandTrains(_stack);
                }
                else
                {
                    OpenTrainSettings(_stack);
                }
            };
            _label.OnUpdate += () =>
            {
                _label.Text = GetTrainsCount();
            };

            ControlContainer container = new ControlContainer(new ContentRectangle(0, 0, 40, 40));
            container.vertical_alignment = VerticalAlignment.Center;
            _stack.Transfer(container);
            Button _button = new Button(ContentRectangle.Zero, GraphicsCollection.Icon_color);
            _button.horizontal_alignment = HorizontalAlignment.Center;
            _button.vertical_alignment = VerticalAlignment.Center;
            _button.Size_local = new Vector2(_button.Graphics.Width, _button.Graphics.Height);
            _button.button = MouseButton.Left | MouseButton.Action;
            container.TransferContent(_button);
            // Runs every frame: it shows the route color, and for a non-editable route it dims
            // both the color button and the label to half opacity and blocks their mouse input.
            _button.OnUpdate += () =>
            {
                _button.Color = Route.color;
                if (Route.can_edit)
                {
                    _button.Opacity = 1f;
                    _button.Mouse_visible = true;
                    _label.Opacity = 1f;
                    _label.Mouse_visible = true;
                }
                else
                {
                    _button.Opacity = 0.5f;
                    _button.Mouse_visible = false;
                    _label.Opacity = 0.5f;
                    _label.Mouse_visible = false;
                }
            };
            _button.OnButtonPress += () =>
            {
                // Opens the color picker with one extra option, item 0 "apply_to_trains", which is
                // handled by ApplyRouteColorToTrains; the chosen color goes to ChangeRouteColor.
                ColorPicker.PressColor(_button, Route.color, ChangeRouteColor, new IdItem[] { new IdItem(0, Main.data.Localization.GetTrainUI("apply_to_trains")) }, ApplyRouteColorToTrains);
            };
            _button.OnMouseStillTime += () =>
            {
                ColorPicker.GetColorTooltip(_button);
            };
            _button.button_press_on_release = false;

            _button.OnMouseEnter += () =>
            {
                Defaults.sound_button_enter.PlayUI();
                _button.SetAnimation(AnimationPresets.Zoom(1.15f, 0.15f));
            };
            _button.OnMouseLeave += () =>
            {
                _button.SetAnimation(AnimationPresets.Zoom(1f, 0.15f));
            };
            _button.OnMousePress += () =>
            {
                Defaults.sound_button_press.PlayUI();
                _button.SetAnimation(AnimationPresets.Zoom(0.9f, 0.15f));
            };
            _button.OnMouseRelease += () =>
            {
                _button.SetAnimation(AnimationPresets.Zoom(1.15f, 0.15f));
            };

            return _stack;
        }

        public static void GetTrainsTooltip(IControl parent)
        {
            TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetTrainUI("train_count_tooltip"));
        }

        /// <summary>
        /// Sets every train on the route to the route color, whatever its current tint; the item
        /// argument is not read.
        /// </summary>
        private void ApplyRouteColorToTrains(IdItem item)
        {
            GrowArrayRead<TrainNavigation> users = Route.Users;
            for (int i = 0; i < users.Count; i++)
            {
                users[i].Parent.tint = Route.color;
            }
        }

        /// <summary>
        /// Only trains whose tint still matches the old route color follow the change, so custom
        /// tints survive. The route color is updated after the loop because the loop compares
        /// against the old color. Example: with a red route, red train A and blue train B, choosing
        /// green makes A green and leaves B blue.
        /// </summary>
        private void ChangeRouteColor(Color color)
        {
            GrowArrayRead<TrainNavigation> users = Route.Users;
            for (int i = 0; i < users.Count; i++)
            {
                if (users[i].Parent.tint == Route.color)
                {
                    users[i].Parent.tint = color;
                }
            }
            Route.color = color;
        }

        /// <summary>
        /// The singular key is used only for exactly one train; zero and counts above one use the
        /// plural key.
        /// </summary>
        private string GetTrainsCount()
        {
            if (Route.Train_count == 1)
            {
                return Main.data.Localization.GetTrainUI("train_count").Replace("{count}", Route.Train_count.ToString());
            }
            else
            {
                return Main.data.Localization.GetTrainUI("trains_count").Replace("{count}", Route.Train_count.ToString());
            }
        }

        private void ExpandTrains(IControl parent)
        {
            if (Route.Train_count == 0)
            {
                return;
            }

            // Item ids are positions in Route.Users, so after sorting by name the selected id
            // still maps back to the right navigation.
            IdItem[] items = new IdItem[Route.Users.Count];
            GrowArrayRead<TrainNavigation> _navigations = Route.Users;
            for (int i = 0; i < _navigations.Count; i++)
            {
                items[i] = new IdItem(i, _navigations[i].Parent.name);
            }

            Dropdown dropdown = new Dropdown(new Vector2(100, 40), 20);
            dropdown.SetItems(-1, items);
            dropdown.Sort(IdItem.Smaller);
            if (items.Length > 10)
            {
                dropdown.AddSearch();
            }
            dropdown.PlaceBellow(parent);
            dropdown.Main_control.Zoom_local = 0.9f;
            dropdown.On_select += (IdItem item) =>
            {
                // Selects the chosen train and makes the view follow it.
                Main.World.selected.SelectAndTrack(_navigations[item.id].Parent);
            };
        }

        private void OpenTrainSettings(IControl parent)
        {
            // Fixed ids 0 to 3, matched by the switch in OnTrainSettingsSelect.
            IdItem[] items = new IdItem[]
            {
                new IdItem(0, Main.data.Localization.GetTrainUI("enable_all")),
                new IdItem(1, Main.data.Localization.GetTrainUI("disable_all")),
                new IdItem(2, Main.data.Localization.GetTrainUI("sell_all")),
                new IdItem(3, Main.data.Localization.GetBuildMode("upgrade"))
            };

            Dropdown dropdown = new Dropdown(new Vector2(parent.Size_local.X, 40), 10);
            dropdown.SetItems(-1, items);
            dropdown.PlaceBellow(parent);

            dropdown.On_select += OnTrainSettingsSelect;
        }

        private void OnTrainSettingsSelect(IdItem item)
        {
            GrowArrayRead<TrainNavigation> _navigations = Route.Users;
            switch (item.id)
            {
                case 0:
                    {
                        // Re-enables every train except those whose last problem was a collision.
                        for (int i = 0; i < _navigations.Count; i++)
                        {
                            if (_navigations[i].Last_problem != TrainNavigation.Problem.Collision)
                            {
                                _navigations[i].Enable(true);
                            }
                        }
                        break;
                    }
                case 1:
                    {
                        for (int i = 0; i < _navigations.Count; i++)
                        {
                            _navigations[i].Enable(false);
                        }
                        break;
                    }
                case 2:
                    {
                        // Walks from the end, so if Destroy removes the entry from Users, the
                        // entries still to be visited keep their indexes; trains whose CanDestroy
                        // returns false are skipped.
                        for (int i = _navigations.Count - 1; i >= 0; i--)
                        {
                            if (_navigations[i].Parent.CanDestroy())
                            {
                                _navigations[i].Parent.Destroy();
                            }
                        }
                        break;
                    }
                case 3:
                    {
                        TrainUpgradeUI.Open(Route, null);
                        break;
                    }
            }
        }

        /// <summary>
        /// Builds a row for one train that moves a shared selection highlight. The highlight is
        /// placed over the row on enter and on release, hidden on right press and on leave, and a
        /// left press selects the train's first wagon.
        /// </summary>
        private IControl GetTrainTooltip(Train train, int height, IControl selection)
        {
            ControlCollection _collection = new ControlCollection(new ContentRectangle(0, 0, 0, height));
            _collection.horizontal_alignment = HorizontalAlignment.Stretch;
            _collection.mouse_pass = false;

            Image panel = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_shadow);
            panel.Opacity = 0.6f;
            panel.Zoom_local = 0.75f;
            _collection.Transfer(panel);

            Label label = LabelPresets.GetDefaultCenter(train.name, 14);
            label.horizontal_alignment = HorizontalAlignment.Left;
            label.Color = LabelPresets.Color_silver;
            label.Margin_local = new FloatSpace(10, 0);
            _collection.Transfer(label);

            _collection.OnMouseEnter += () =>
            {
                selection.Opacity = 1f;
                ContentRectangle zoomed_rect = _collection.GetRectangleGlobal();
                // Dividing by the highlight's own zoom makes its drawn size equal the row's global
                // size.
                selection.Size_local = zoomed_rect.global.Size / selection.Zoom;
                selection.Location_local = zoomed_rect.global.Location;
            };
            _collection.OnMousePress += () =>
            {
                if (_collection.Ui.Mouse.Button == MouseButton.Right)
                {
                    selection.Opacity = 0f;
                }

                if (_collection.Ui.Mouse.Button == MouseButton.Left)
                {
                    Main.World.selected.Select(train.wagons[0]);
                }
            };
            _collection.OnMouseRelease += () =>
            {
                ContentRectangle zoomed_rect = _collection.GetRectangleGlobal();
                selection.Location_local = zoomed_rect.global.Location;
                selection.Opacity = 1f;
            };
            _collection.OnMouseLeave += () =>
            {
                selection.Opacity = 0f;
            };

            return _collection;
        }

        /// <summary>
        /// Orders trains by name with the same comparison the dropdowns use for sorting.
        /// </summary>
        private static bool TrainsSort(Train a, Train b)
        {
            return IdItem.Smaller(a.name, b.name);
        }

        /// <summary>
        /// Active means the route has at least one train. Example: 5 routes, 3 with trains, gives
        /// {active}=3 and {count}=5.
        /// </summary>
        private string GetRoutesInTotal()
        {
            int active_count = 0;
            Main.World.routes.Invoke((TrainRoute route) =>
            {
                active_count += route.Train_count > 0 ? 1 : 0;
            });

            return Main.data.Localization.GetTrainUI("routes_total").Replace("{active}", StrConversions.CleanNumber(active_count)).Replace("{count}", StrConversions.CleanNumber(Main.World.routes.Count));
        }

        private void GetBody()
        {
            ControlCollection body_view = new ControlCollection(ContentRectangle.Stretched);
            main_grid.Transfer(body_view, 0, 2, 1, 1);

            ControlContainer body_clip = new ControlContainer(ContentRectangle.Stretched);
            // The bottom margin of 69 keeps scrolled content clear of the 70-high clear and resize
            // buttons aligned to the bottom; scissors clip anything outside.
            body_clip.Margin_local = new FloatSpace(12, 19, 12, 69);
            body_clip.Use_scissors = true;
            body_view.Transfer(body_clip);

            body_container = new ControlCollection(ContentRectangle.Stretched);
            body_clip.TransferContent(body_container);

            // Fills the body before the hollow frame and buttons are transferred on top of it.
            GetStandard();

            Panel panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_hollow);
            panel.Mouse_visible = false;
            panel.use_multi_texture = true;
            body_view.Transfer(panel);


            Button _button_clear = new Button(new ContentRectangle(0, 0, 200, 70));
            _button_clear.horizontal_alignment = HorizontalAlignment.Center;
            _button_clear.vertical_alignment = VerticalAlignment.Bottom;
            body_view.Transfer(_button_clear);

            Label _label_clear = LabelPresets.GetDefaultBoldCenter(Main.data.Localization.GetTrainUI("clear"), 16);
            _label_clear.Color = LabelPresets.Color_gold;
            _button_clear.TransferContent(_label_clear);

            // The clear button is dimmed and ignores the mouse while the route is empty or not
            // editable.
            _button_clear.OnUpdate += () =>
            {
                if (Route.Count == 0 || !Route.can_edit)
                {
                    _label_clear.Opacity = 0.5f;
                    _button_clear.Mouse_visible = false;
                }
                else
                {
                    _label_clear.Opacity = 1f;
                    _button_clear.Mouse_visible = true;
                }
            };

            _button_clear.OnMouseEnter += () =>
            {
                _label_clear.SetAnimation(AnimationPresets.Zoom(1.0f));
            };
            _button_clear.OnMouseLeave += () =>
            {
                _label_clear.SetAnimation(AnimationPresets.Zoom(0.8888889f));
            };
            _button_clear.OnMousePress += () =>
            {
                _label_clear.SetAnimation(AnimationPresets.Zoom(0.8f));
            };
            _button_clear.OnMouseRelease += () =>
            {
                _label_clear.SetAnimation(AnimationPresets.Zoom(1.0f));
            };
            _button_clear.OnButtonPress += Clear;

            // No resize handle in compact mode, where the window's height stretches with its
            // parent.
            if (Main.settings.compact_ui)
            {
                return;
            }

            Button _resize = ButtonPresets.Icon(new ContentRectangle(0, 0, 100, 70, 2), GraphicsCollection.Icon_resize_vertical);
            _resize.vertical_alignment = VerticalAlignment.Bottom;
            _resize.horizontal_alignment = HorizontalAlignment.Right;
            body_view.Transfer(_resize);
            _resize.OnMousePress += StartWindowResize;
            _resize.OnMouseHold += WindowResize;
            _resize.SetAnimation(AnimationPresets.Zoom(1, 0.6f, Keyframe.EaseOut));
        }

        /// <summary>
        /// Removes the previous route's content with an animation and builds a fresh
        /// RouteStandardUI for the current Route, storing its handle in route_ui.
        /// </summary>
        private void GetStandard()
        {
            body_container.ClearWithAnimation();
            body_container.Transfer(RouteStandardUI.Get(Route, out route_ui));
        }

        /// <summary>
        /// Asks for confirmation; only the accept action clears the route's points.
        /// </summary>
        private void Clear()
        {
            IControl control = AknowledgeUI.Get(
                Main.data.Localization.GetTrainUI("clear_route"), null,
                () => { },
                ClearRouteAction
                );

            Main.ui_tooltip.Transfer(control);
        }

        private void ClearRouteAction()
        {
            Route.Clear();
        }

        private void StartWindowResize()
        {
            // Stores how far the mouse is below the window's bottom edge, so the edge does not
            // jump to the cursor when the resize starts.
            drag_offset.Y = Main.ui.Mouse.Position.Y - Main_control.Location.Y - Main_control.Size.Y;
        }

        /// <summary>
        /// New height = (mouse Y - window top - offset) / zoom, raised to 600 first and then capped
        /// at the screen limit. With a 900-high window at zoom 1 the limit is 800, so 850 becomes
        /// 800 and 400 becomes 600. The result is kept in Height for the next opening.
        /// </summary>
        private void WindowResize()
        {
            int max_height = (int)((Main.window.Height - 100) / Main.ui_gui.Zoom);

            float y = (Main.ui.Mouse.Position.Y - Main_control.Location.Y - drag_offset.Y) / Main_control.Zoom;
            if (y < Min_height)
            {
                y = Min_height;
            }

            if (y > max_height)
            {
                y = max_height;
            }

            Height = (int)y;
            Main_control.Size_local = new Vector2(Main_control.Size_local.X, y);
        }
    }
}
