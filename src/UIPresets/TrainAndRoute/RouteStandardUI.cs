/*
 * Builds a vertically scrolling list with one RouteDestinationUI row per node of a TrainRoute,
 * followed by a RouteControlsUI panel. The rows sit inside main_control, which is the content of a
 * ScrollPresets container. Row actions such as remove, drag and swap call back into this class.
 * Each of them changes the route and the Items array together, renumbers the rows, and calls
 * Relocate to animate rows to their new heights and reset the scroll range. A per-frame Update
 * rebuilds the rows whenever the route is changed from elsewhere.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.World.TrainData;
using System;

namespace Sweet_Transit.UIPresets.TrainAndRoute
{
    public class RouteStandardUI
    {
        public GrowArray<RouteDestinationUI> Items { get; private set; }
        private TrainRoute route;

        internal ScrollPresets scroll;
        private ControlCollection main_control;
        private RouteControlsUI route_controls;

        public int Count => Items.Count;
        private int dragging = -1;

        /// <summary>
        /// The calls must run in this order: PopulateRoute transfers rows into the control made by
        /// GetMainControl, and Relocate needs route_controls to exist.
        /// </summary>
        private RouteStandardUI(TrainRoute route)
        {
            this.route = route;

            GetMainControl();
            PopulateRoute();
            GetAddDestination();
            Relocate();

            // Layout and scroll range depend on the viewport size, so they are rebuilt on every
            // resize.
            scroll.Main_control.OnSizeChange += delegate { Relocate(); };
        }
        public void UpdateDestinations()
        {
            for (int i = 0; i < Items.Count; i++)
            {
                Items[i].UpdateDestination();
            }
        }
        /// <summary>
        /// The caller inserts the returned scroll control into its UI and keeps result for later
        /// calls such as UpdateDestinations.
        /// </summary>
        public static IControl Get(TrainRoute route, out RouteStandardUI result)
        {
            result = new RouteStandardUI(route);
            return result.scroll.Main_control;
        }
        /// <summary>
        /// Only trains using this route whose current node id equals id recalculate their path.
        /// </summary>
        public void InvalidateDestination(int id)
        {
            GrowArrayRead<TrainNavigation> in_route = route.Users;
            for (int i = 0; i < in_route.Count; i++)
            {
                if (in_route[i].Current_node_id == id)
                    in_route[i].RecalculatePath();
            }
        }
        /// <summary>
        /// Removal is ignored while a drag is active. Each row after the removed one gets SetId
        /// with its new index so that ids keep matching positions.
        /// </summary>
        public void RemoveNode(int id)
        {
            if (dragging != -1) return;
            RoutesUI.Route.RemoveFromStations();

            Items[id].Main_control.CloseWithAnimation(true);
            route.Remove(Items[id].Node);
            Items.RemoveAt(id);

            TrainUI.ValidateNodes(route);
            for (int i = id; i < Items.Count; i++)
                Items[i].SetId(i);

            Relocate();
            RoutesUI.Route.AddToStations();
        }
        /// <summary>
        /// MoveToTop brings the dragged row's control to the top of main_control's children.
        /// </summary>
        public void BeginDrag(int id)
        {
            dragging = id;
            main_control.MoveToTop(Items[dragging].Main_control);
        }
        public void EndDrag()
        {
            // Relocate(false) also animates the dragged row, so it settles into its slot when the
            // drag ends.
            if (dragging == -1) return;
            Relocate(false);
            dragging = -1;
        }
        /// <summary>
        /// The ids, the Items entries and the route nodes are all swapped, so row i keeps matching
        /// route[i]. The dragged index then follows the row to id.
        /// </summary>
        public void DragSwap(int id)
        {
            if (dragging == -1) return;

            Items[id].SetId(dragging);
            Items[dragging].SetId(id);

            var tmp = Items[id];
            Items[id] = Items[dragging];
            Items[dragging] = tmp;

            route.Swap(dragging, id);
            TrainUI.ValidateNodes(route);

            dragging = id;
            Relocate();
        }
        /// <summary>
        /// When ingore_dragging is true, the dragged row only has its y recorded and gets no
        /// animation. Hidden controls (opacity 0) fade in and are placed at once, while visible
        /// ones slide to their new position.
        /// </summary>
        public void Relocate(bool ingore_dragging = true)
        {
            float pos_y = 0;
            for (int i = 0; i < Items.Count; i++)
            {
                // A row whose node Extends overlaps the next row by 12. For example, rows of
                // height 40 with the first extending put the second row at 28.
                if (Items.Count > 1 && i > 0 && Items[i - 1].Node.Extends)
                    pos_y -= 12;

                if (i == dragging && ingore_dragging)
                {
                    Items[i].y = pos_y;
                    pos_y += Items[i].height;
                    continue;
                }

                if (Items[i].Main_control.Opacity == 0)
                {
                    Items[i].Main_control.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
                    Items[i].Main_control.Location_local = new Vector2(0, pos_y);
                }
                else if (Items[i].Main_control.Location_local.Y != pos_y)
                    Items[i].Main_control.SetAnimation(AnimationPresets.Location(new Vector2(0, pos_y), 0.2f));

                Items[i].y = pos_y;
                pos_y += Items[i].height;
            }

            if (route_controls.Main_control.Opacity == 0)
            {
                route_controls.Main_control.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
                route_controls.Main_control.Location_local = new Vector2(0, pos_y);
            }
            else route_controls.Main_control.SetAnimation(AnimationPresets.Location(new Vector2(0, pos_y), 0.2f));
            pos_y += route_controls.Main_control.Size_local_total.Y;

            if (main_control.Size_local.Y != pos_y)
                main_control.Size_local = new Vector2(0, pos_y);
            if (main_control.Ui == null) return;

            // Suppose visible is 300 and the content is 600 tall. The max scroll is then 300, the
            // thumb is max(50, 0.5*300) = 150, and the content offset is kept at or above -300 so
            // it never scrolls past its bottom.
            float visible = scroll.Main_control.Size.Y / scroll.Main_control.Zoom;
            if (visible < pos_y)
            {
                scroll.SetVerticalMaxScroll((int)(pos_y - visible));
                scroll.SetVerticalScrollSize((int)Math.Max(50, visible / pos_y * visible));
                scroll.ShowScroll();

                pos_y = Math.Max(main_control.Location_local.Y, visible - pos_y);
                main_control.SetAnimation(AnimationPresets.Location(new Vector2(0, pos_y), 0.1f));
            }
            else
            {
                scroll.SetVerticalMaxScroll(0);
                scroll.HideScroll();
                main_control.SetAnimation(AnimationPresets.Location(Vector2.Zero, 0.1f));
            }
        }

        /// <summary>
        /// This runs every frame through OnUpdate. Input and dimming follow route.can_edit, and a
        /// resync is skipped during a drag or when the rows already match the route.
        /// </summary>
        private void Update()
        {
            if (route.can_edit && !main_control.Mouse_visible)
            {
                main_control.Mouse_visible = true;
                main_control.Opacity = 1;
            }
            else if (!route.can_edit && main_control.Mouse_visible)
            {
                main_control.Mouse_visible = false;
                main_control.Opacity = 0.5f;
            }

            if (dragging != -1 || (route.Count == Items.Count && ItemsMatch())) return;
            Repopulate();
            Relocate();
        }
        /// <summary>
        /// Stale rows are removed from the end backwards so the remaining indices stay valid. The
        /// other rows are then renumbered to their route index and sorted. A gap (Id &gt; i) gets a
        /// new row for route[i], and nodes past the last row are appended.
        /// </summary>
        private void Repopulate()
        {
            for (int i = Items.Count - 1; i >= 0; i--)
            {
                if (Find(Items[i].Node) == -1) RemoveNode(i);
            }
            for (int i = 0; i < Items.Count; i++)
                Items[i].SetId(Find(Items[i].Node));

            Items.Sort((a, b) => a.Id < b.Id);
            for (int i = 0; i < Items.Count; i++)
            {
                if (Items[i].Id > i)
                {
                    var item = new RouteDestinationUI(route[i], i, this);
                    Items.Add(item);
                    Items.Sort((a, b) => a.Id < b.Id);
                    main_control.Transfer(item.Main_control);
                }
            }

            if (Items.Count < route.Count)
            {
                for (int i = Items.Count; i < route.Count; i++)
                {
                    var item = new RouteDestinationUI(route[i], i, this);
                    Items.Add(item);
                    main_control.Transfer(item.Main_control);
                }
            }
        }
        /// <summary>
        /// Returns the node's index in the route, or -1 if the node is not there.
        /// </summary>
        private int Find(TrainRouteNode node)
        {
            for (int i = 0; i < route.Count; i++)
                if (route[i] == node) return i;
            return -1;
        }
        /// <summary>
        /// This is only called when the counts are equal, so Items[i] is always in range.
        /// </summary>
        private bool ItemsMatch()
        {
            for (int i = 0; i < route.Count; i++)
                if (route[i] != Items[i].Node) return false;
            return true;
        }

        private void GetMainControl()
        {
            main_control = new(ContentRectangle.Zero);
            main_control.horizontal_alignment = HorizontalAlignment.Right;

            main_control.OnUpdate += Update;
            main_control.draw_only_on_parent = true;

            scroll = ScrollPresets.GetBasicVertical(new FloatSpace(0, 8, 4, 8));
            scroll.SetContent(main_control);
            scroll.HideScroll();

            // Holding the right button on the panel scrolls it, and mouse_pass false keeps that
            // input from going through to controls underneath.
            main_control.button = MouseButton.MIDDLE;
            main_control.mouse_pass = false;

            main_control.OnMouseHold += scroll.ScrollVerticalWithMouseObject;
            main_control.OnMouseWheel += scroll.ScrollVerticalWithWheel;
        }
        private void PopulateRoute()
        {
            // Rows are created in route order, so row i holds route[i] with id i. The route
            // controls are added last and are placed below the rows.
            Items = new(8);
            for (int i = 0; i < route.Count; i++)
            {
                var item = new RouteDestinationUI(route[i], i, this);
                Items.Add(item);
                main_control.Transfer(item.Main_control);
                item.Main_control.UpdateSize();
            }

            route_controls = new(this);
            route_controls.Main_control.SetTag(6);

            main_control.Transfer(route_controls.Main_control);
        }
        private void GetAddDestination()
        {
        }
    }
}
