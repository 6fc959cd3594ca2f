/*
 * Builds and keeps up one row of a train's upcoming-route list: a panel showing a one-based index,
 * a localized line describing what the train does at that route node, and locate and go-to
 * buttons. The constructor creates the panel first, then the labels, then the buttons, because the
 * later steps add into the collection the first one creates. Id is both the displayed position and
 * the sort weight, and Smaller orders rows so the list starts at the navigation's current node and
 * wraps. The button handlers read Node and the parent's train navigation when clicked.
 */
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using System;

namespace Sweet_Transit.UIPresets.TrainAndRoute
{
    // This class only handles the train route items.
    public class TrainRouteNext : IWeightSort
    {
        // Variables and properties.
        public int Id { get; private set; }
        public TrainRouteNode Node { get; private set; }
        public IControl Main_control => main_control;
        /// <summary>
        /// Rows sort by route position, so changing Id through SetId also changes where the row
        /// sorts.
        /// </summary>
        float IWeightSort.Weight => Id;

        private TrainUI parent;
        private Panel main_control;
        private ControlCollection collection;

        private Label label_id;
        private Label label_name;

        // Constructor and inserting items in the UI.
        public TrainRouteNext(int id, TrainRouteNode node, TrainUI parent)
        {
            Id = id;
            Node = node;
            this.parent = parent;

            // Order matters: GetInfo and GetButtons both transfer into collection, which is only
            // created in GetMainControl.
            GetMainControl();
            GetInfo();
            GetButtons();
        }
        public void SetId(int id)
        {
            Id = id;
            // The index is shown one-based, so Id 0 displays "1.".
            label_id.Text = (Id + 1).ToString() + ".";
        }
        public void InvalidateName()
        {
            // Re-reads Node and re-fits the label width, so changes to the node's station, rails
            // or action show up without rebuilding the row.
            SetName();
        }

        // Some static stuff.
        public static bool Smaller(TrainNavigation navigation, TrainRouteNext a, TrainRouteNext b)
        {
            // Ids before the current node are pushed past the end of the route. With
            // Current_node_id 3 and Route_count 5, Id 1 becomes 6 and Id 4 stays 4, so node 4
            // sorts before node 1.
            int _a = a.Id < navigation.Current_node_id ? a.Id + navigation.Route_count : a.Id;
            int _b = b.Id < navigation.Current_node_id ? b.Id + navigation.Route_count : b.Id;
            return _a < _b;
        }
        private void GetMainControl()
        {
            main_control = new Panel(new ContentRectangle(0f, 0f, 0f, 42f, 1f), GraphicsCollection.Panel_dark_grey);
            main_control.horizontal_alignment = HorizontalAlignment.Stretched;
            main_control.Margin_local = new FloatSpace(8, 4f);
            main_control.use_multi_texture = true;
            main_control.Opacity = 0;
            // The panel reacts to the right button, and holding it or using the wheel scrolls the
            // parent's scroll_next list instead of only this row.
            main_control.button = MouseButton.Right;
            main_control.OnMouseHold += parent.scroll_next.ScrollVerticalWithMouseObject;
            main_control.OnMouseWheel += parent.scroll_next.ScrollVerticalWithWheel;
            main_control.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.2f));

            collection = new ControlCollection(ContentRectangle.Stretched);
            main_control.TransferContent(collection);
        }
        private void GetInfo()
        {
            ControlContainer _cont_id = new ControlContainer(new ContentRectangle(0f, 0f, 50f, 0f, 1f));
            _cont_id.mouse_pass = true;
            _cont_id.vertical_alignment = VerticalAlignment.Stretched;
            collection.Transfer(_cont_id);

            label_id = LabelPresets.GetDefaultCenter((Id + 1).ToString() + ".", 15);
            label_id.Color = LabelPresets.Color_gold;
            _cont_id.TransferContent(label_id);

            ControlContainer _container = new ControlContainer(ContentRectangle.Stretched);
            // Indents the name so it starts to the right of the index column.
            _container.Margin_local = new FloatSpace(40, 0, 0, 0);
            collection.Transfer(_container);

            label_name = LabelPresets.GetDefault("", 15);
            label_name.vertical_alignment = VerticalAlignment.Center;
            label_name.Color = LabelPresets.Color_gold;
            _container.TransferContent(label_name);

            // Called last, since SetName needs label_name to exist.
            SetName();
        }
        private void SetName()
        {
            label_name.Text = GetName(Node);
            // Shrinks long names to fit about 420 units. A text 600 wide gets zoom 0.7, while a
            // text 300 wide would give 1.4 and is capped at 0.8333333.
            label_name.Zoom_local = Microsoft.Xna.Framework.MathHelper.Min(0.8333333f, 420f / label_name.GetSizeTextAbs.X);
        }
        internal static string GetName(TrainRouteNode node)
        {
            // Special case for when the route node's rails are a train depot.
            if (node.Rails != null && node.Rails is TrainDepotUser _TrainDepotUser)
            {
                // A depot is checked before Station and reuses the visit-station text, filled with
                // the depot's own name.
                return Main.data.Localization.GetTrainUI("action_visit_station").Replace("{station}", _TrainDepotUser.Data.name);
            }

            if (node.Station != null)
            {
                // Each listed action puts the station name into its own localized template,
                // replacing "{station}".
                switch (node.Destination_action)
                {
                    case TrainRouteNode.Action.Pass:            return Main.data.Localization.GetTrainUI("action_pass_station").Replace("{station}", node.Station.Name);
                    case TrainRouteNode.Action.Visit:           return Main.data.Localization.GetTrainUI("action_visit_station").Replace("{station}", node.Station.Name);
                    case TrainRouteNode.Action.Load:            return Main.data.Localization.GetTrainUI("action_load_station").Replace("{station}", node.Station.Name);
                    case TrainRouteNode.Action.Unload:          return Main.data.Localization.GetTrainUI("action_unload_station").Replace("{station}", node.Station.Name);
                    case TrainRouteNode.Action.Swap:            return Main.data.Localization.GetTrainUI("action_swap_station").Replace("{station}", node.Station.Name);
                    case TrainRouteNode.Action.SwapTravelers:   return Main.data.Localization.GetTrainUI("action_swap_travelers_station").Replace("{station}", node.Station.Name);
                }
            }
            else
            {
                // Without a station, only Visit has its own text, and every other action reads as
                // passing the rail.
                switch (node.Destination_action)
                {
                    case TrainRouteNode.Action.Visit: return Main.data.Localization.GetTrainUI("action_visit_rail");
                    default: return Main.data.Localization.GetTrainUI("action_pass_rail");
                }
            }

            // Reached only when a station is set and its action matches none of the cases above.
            return "";
        }
        private void GetButtons()
        {
            // Locate button.
            Button _button_locate = ButtonPresets.Icon(new ContentRectangle(-5, 0, 30, 40, 1), GraphicsCollection.Icon_locate);
            _button_locate.horizontal_alignment = HorizontalAlignment.Right;
            _button_locate.vertical_alignment = VerticalAlignment.Stretched;
            _button_locate.button = MouseButton.Left | MouseButton.Right;
            collection.Transfer(_button_locate);

            _button_locate.OnMouseStillTime += delegate { SelectionUITemplate.GetLocateTooltip(_button_locate); };

            // The action of the locate button.
            _button_locate.OnButtonPress += delegate
            {
                // Right presses are accepted so right-hold scrolling works over the button, but
                // they must not move the camera.
                if (Main.ui.Mouse.Button == MouseButton.Right) return;

                // Rails take priority over Station when both are set.
                if (Node.Rails != null)
                {
                    Main.World.camera.look_at_position = Node.Rails.User.position;
                }
                else if (Node.Station != null)
                {
                    Main.World.camera.look_at_position = Node.Station.position;
                }
            };

            _button_locate.OnMouseHold += parent.scroll_next.ScrollVerticalWithMouseObject;
            _button_locate.OnMouseWheel += parent.scroll_next.ScrollVerticalWithWheel;


            // Play button.
            Button _button_play = ButtonPresets.Icon(new ContentRectangle(-35, 0, 30, 40, 1), GraphicsCollection.Icon_play);
            _button_play.horizontal_alignment = HorizontalAlignment.Right;
            _button_play.vertical_alignment = VerticalAlignment.Stretched;
            _button_play.button = MouseButton.Left | MouseButton.Right;
            collection.Transfer(_button_play);

            _button_play.OnMouseStillTime += delegate { GetGoToTooltip(_button_play); };

            // The action of the play button.
            _button_play.OnButtonPress += delegate
            {
                // Right presses are ignored here too, and no jump is made while the last
                // navigation problem is a collision.
                if (Main.ui.Mouse.Button == MouseButton.Right || parent.user.Navigation.Last_problem == TrainNavigation.Problem.Collision) 
                    return;

                // Id is used directly as the route node index, and navigation is switched on only
                // after the target node is set.
                parent.user.Navigation.SetRouteNode(Id);
                parent.user.Navigation.Enable(true);
            };

            _button_play.OnMouseHold += parent.scroll_next.ScrollVerticalWithMouseObject;
            _button_play.OnMouseWheel += parent.scroll_next.ScrollVerticalWithWheel;
        }

        // Help functions.
        private static void GetGoToTooltip(IControl parent)
        {
            TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetTrainUI("go_to"));
        }
    }
}
