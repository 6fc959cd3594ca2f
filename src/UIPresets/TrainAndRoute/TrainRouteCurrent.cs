/*
 * Builds and maintains the card for one route node in a train's route list. The card has a header
 * with the stop number, node name and locate button, above a paper panel that lists the node's
 * conditions with and/or connectors between them. The constructor builds the outer collection, the
 * conditions panel and the header, then sizes the card. After that, the owner calls SetId,
 * InvalidateName and InvalidateConditions when the node or its position changes. Condition rows
 * are reused by condition identity and placed 50 units apart. Rows are built while the train's
 * navigation temporarily points at this node.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.World.TrainData;

namespace Sweet_Transit.UIPresets.TrainAndRoute
{
    public class TrainRouteCurrent
    {

        /// <summary>
        /// Row spacing for conditions. The same value sets the height of the empty conditions panel
        /// and is passed into the id column's rectangle.
        /// </summary>
        const float Condition_height = 50;

        public int Id { get; private set; }
        public TrainRouteNode Node { get; private set; }
        public IControl Main_control { get => main_control; }

        TrainUI parent;

        ControlCollection main_control;

        Label label_id;
        Label label_name;

        Panel panel_conditions;
        ControlCollection collection_conditions;
        ControlCollection collection_and_or;

        RouteConditionUI[] conditions;
        RouteAndOrUI[] and_or;

        /// <summary>
        /// Holds -1 before the first sizing, 0 while the no-conditions placeholder is shown, and
        /// otherwise the row count last laid out. ValidateConditionsHeight uses it to skip work or
        /// only refresh rows.
        /// </summary>
        int last_conditions = -1;

        public TrainRouteCurrent(int id, TrainRouteNode node, TrainUI parent)
        {

            Id = id;
            Node = node;
            this.parent = parent;

            GetMainControl();
            GetConditions();
            GetHeader();

            // Runs last because it needs main_control and panel_conditions. Since last_conditions
            // starts at -1, this first call always sizes the card.
            ValidateConditionsHeight();

        }

        //set queued ui
        public void SetId(int id) { Id = id; label_id.Text = (Id + 1).ToString() + "."; }
        /// <summary>
        /// Call when the node's target changes, so the name is refetched and rescaled.
        /// </summary>
        public void InvalidateName() { SetName(); }
        /// <summary>
        /// Call when the node's action or conditions change. The layout is only redone if the row
        /// count changed.
        /// </summary>
        public void InvalidateConditions() { ValidateConditionsHeight(); }

        //ELEMENTS

        void GetMainControl()
        {

            main_control = new(new ContentRectangle(0, Condition_height, 0, 42, 1));
            main_control.horizontal_alignment = HorizontalAlignment.Stretch;
            main_control.Margin_local = new FloatSpace(8, 4);
            // Starts transparent and fades in over 0.2 seconds, and fades out when closed.
            main_control.Opacity = 0;

            main_control.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
            main_control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));

        }
        
        void GetHeader()
        {

            //--background

            Panel panel = new(new ContentRectangle(0, 0, 0, 42, 1), GraphicsCollection.Panel_dark_grey);
            panel.horizontal_alignment = HorizontalAlignment.Stretch;
            panel.use_multi_texture = true;
            panel.mouse_pass = true;
            main_control.Transfer(panel);

            ControlCollection collection = new(ContentRectangle.Stretched);
            panel.TransferContent(collection);

            //--id

            ControlContainer container_id = new(new(0, 0, Condition_height, 0, 1));
            container_id.mouse_pass = true;
            container_id.vertical_alignment = VerticalAlignment.Stretch;
            collection.Transfer(container_id);

            label_id = LabelPresets.GetDefaultCenter((Id + 1).ToString() + ".", 15);
            label_id.Color = LabelPresets.Color_gold;
            container_id.TransferContent(label_id);

            //--name

            ControlContainer container_name = new(ContentRectangle.Stretched);
            // The left margin keeps the name clear of the stop number.
            container_name.Margin_local = new FloatSpace(40, 0, 0, 0);
            collection.Transfer(container_name);

            label_name = LabelPresets.GetDefault("", 15);
            label_name.vertical_alignment = VerticalAlignment.Center;
            label_name.Color = LabelPresets.Color_gold;
            container_name.TransferContent(label_name);

            SetName();

            //--locate

            Button _button_locate = ButtonPresets.Icon(new ContentRectangle(-5, 0, 30, 40, 1), GraphicsCollection.Icon_locate);
            _button_locate.horizontal_alignment = HorizontalAlignment.Right;
            _button_locate.vertical_alignment = VerticalAlignment.Stretch;
            // The button takes any mouse button. Right clicks are filtered in OnButtonPress, so
            // they only reach the hold and wheel handlers.
            _button_locate.button = MouseButton.Any;
            collection.Transfer(_button_locate);

            _button_locate.OnMouseStillTime += () =>
            {

                SelectionUITemplate.GetLocateTooltip(_button_locate);

            };

            _button_locate.OnButtonPress += () =>
            {

                if (Main.ui.Mouse.Button == MouseButton.Right) { return; }

                // Rail nodes are located at their rails. Station-only nodes are located at the
                // station, and a node with neither does nothing.
                if (Node.Rails != null)
                {

                    Main.World.camera.look_at_position = Node.Rails.User.position;

                }
                else if (Node.Station != null)
                {

                    Main.World.camera.look_at_position = Node.Station.position;

                }

            };

            // Holding or scrolling over the button still scrolls the parent's current-route list.
            _button_locate.OnMouseHold += parent.scroll_current.ScrollVerticalWithMouseObject;
            _button_locate.OnMouseWheel += parent.scroll_current.ScrollVerticalWithWheel;

        }

        void SetName()
        {

            label_name.Text = TrainRouteNext.GetName(Node);

            // The name shrinks to fit about 420 units, capped at 50/60 zoom. For example, a text
            // 840 wide gets 420 / 840 = 0.5, while a short one stays at about 0.833.
            label_name.Zoom_local = MathHelper.Min(50f / 60f, 420 / label_name.GetSizeTextAbs.X);

        }

        //CONDITIONS

        void GetConditions()
        {

            // Placed below the 42-unit header. Mouse_visible is off, so only the rows inside it
            // take input.
            panel_conditions = new(new ContentRectangle(0, 42, 0, 0, 1), GraphicsCollection.Panel_paper);
            panel_conditions.Mouse_visible = false;
            panel_conditions.horizontal_alignment = HorizontalAlignment.Stretch;
            panel_conditions.use_multi_texture = true;
            main_control.Transfer(panel_conditions);

            ControlCollection collection = new(ContentRectangle.Stretched);
            panel_conditions.TransferContent(collection);

            collection_conditions = new(ContentRectangle.Stretched);
            collection.Transfer(collection_conditions);

            // Connectors live in their own overlapping collection, so they can be added or closed
            // without touching the rows.
            collection_and_or = new ControlCollection(ContentRectangle.Stretched);
            collection.Transfer(collection_and_or);

        }

        void ValidateConditionsHeight()
        {

            ContentRectangle rectangle = panel_conditions.GetRectangle();

            // Pass nodes and nodes without conditions show the placeholder in a single 50-unit
            // panel, and the card is 92 tall.
            if (Node.Destination_action == TrainRouteNode.Action.Pass || Node.Conditions.Length == 0)
            {

                if (last_conditions == 0) { return; }
                last_conditions = 0;

                main_control.Size_local = new Vector2(0, 42 + Condition_height);
                rectangle.local.height = Condition_height;

                ClearConditions();

            }
            else
            {

                // Same row count, so the height stays and the rows are only refreshed without a
                // resize animation.
                if (last_conditions == Node.Conditions.Length)
                {

                    ValidateConditions();
                    return;

                }

                // For example, 3 conditions give a 150-unit panel and a 192-unit card.
                float height = Node.Conditions.Length * Condition_height;

                main_control.Size_local = new Vector2(0, 42 + height);
                rectangle.local.height = height;

                ValidateConditions();

            }

            // Animates the panel to its new bounds and lets the parent recompute its scroll area
            // for the new card height.
            panel_conditions.SetAnimation(AnimationPresets.Bounds(rectangle, 0.2f));
            parent.ValidateScrollCurrent();

        }

        /// <summary>
        /// Closes every row, and sets conditions to null so that PopulateAndOr closes all
        /// connectors. It then fades in the localized no-conditions label.
        /// </summary>
        void ClearConditions()
        {

            collection_conditions.ClearWithAnimation();
            conditions = null;

            PopulateAndOr();

            var label = LabelPresets.GetDefaultCenter(Main.data.Localization.GetTrainUI("no_conditions"), 16);
            label.Color = LabelPresets.Color_gold;
            label.Opacity = 0;

            collection_conditions.Transfer(label);

            label.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
            label.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));

        }

        void ValidateConditions()
        {

            var node = parent.user.Navigation.Current_node;
            // The navigation's current node points at this node while rows are built, and is
            // restored at the end.
            parent.user.Navigation.TempSetCurrentNode(Node);

            // Coming from the placeholder or the first build, the collection is cleared so the
            // placeholder label goes away.
            if (last_conditions <= 0) { collection_conditions.ClearWithAnimation(); }

            last_conditions = Node.Conditions.Length;

            RouteConditionUI[] new_conditions = new RouteConditionUI[last_conditions];

            for (int i = 0; i < new_conditions.Length; i++)
            {

                // GetCondition nulls out each reused entry in the old array. After this loop, only
                // rows whose condition is gone remain there to be closed.
                new_conditions[i] = GetCondition(Node.Conditions[i]);

            }

            if (conditions != null)
            {

                for (int i = 0; i < conditions.Length; i++)
                {

                    conditions[i]?.Main_control.CloseWithAnimation(true);

                }

            }

            conditions = new_conditions;

            for (int i = 0; i < conditions.Length; i++)
            {

                // Rows still at opacity 0 are new. The last new row, when not alone, starts one
                // slot up and slides down while fading in. For example, a third row starts at 50
                // and moves to 100.
                if (conditions[i].Main_control.Opacity == 0)
                {

                    if (i == conditions.Length - 1 && i > 0)
                    {

                        conditions[i].Main_control.Location_local = new Vector2(0, Condition_height * (i - 1));

                        Animation animation = AnimationPresets.Opacity(1, 0.2f);
                        animation.Add(AnimationPresets.Location(new Vector2(0, Condition_height * i), 0.2f));

                        conditions[i].Main_control.SetAnimation(animation);

                    }
                    else
                    {

                        conditions[i].Main_control.Location_local = new Vector2(0, Condition_height * i);
                        conditions[i].Main_control.SetAnimation(AnimationPresets.Opacity(1, 0.2f));

                    }

                }
                else
                {

                    // Existing rows only slide to their new slot, 50 × i.
                    conditions[i].Main_control.SetAnimation(AnimationPresets.Location(new Vector2(0, Condition_height * i), 0.2f));

                }

            }

            PopulateAndOr();

            if (and_or != null)
            {

                for (int i = 0; i < and_or.Length; i++)
                {

                    // Connector i sits between rows i and i + 1 and shows row i's and/or flag.
                    and_or[i].Set(conditions[i].Condition.Is_and, null);

                }

            }

            parent.user.Navigation.TempSetCurrentNode(node);

        }

        /// <summary>
        /// Returns the old UI for the same condition object and removes it from conditions, or
        /// creates a row and adds it to the collection.
        /// </summary>
        RouteConditionUI GetCondition(ITrainRouteCondition condition)
        {

            if(conditions != null)
            {

                for (int i = 0; i < conditions.Length; i++)
                {

                    if (conditions[i] != null && conditions[i].Condition == condition)
                    {

                        RouteConditionUI condition_ui = conditions[i];
                        conditions[i] = null;
                        return condition_ui;

                    }

                }

            }

            RouteConditionUI next_condition_ui = new(condition);
            collection_conditions.Transfer(next_condition_ui.Main_control);

            return next_condition_ui;
        }
        
        /// <summary>
        /// Keeps one connector fewer than the number of rows. The list grows by appending, shrinks
        /// by closing the tail, and is emptied when there are fewer than two rows.
        /// </summary>
        void PopulateAndOr()
        {

            if (conditions == null || conditions.Length <= 1)
            {

                if (and_or != null)
                {

                    for (int i = 0; i < and_or.Length; i++)
                    {

                        and_or[i].Main_control.CloseWithAnimation(true);

                    }

                }

                and_or = null;
                return;

            }

            if (and_or == null)
            {

                //transfer all
                and_or = new RouteAndOrUI[conditions.Length - 1];

                for (int i = 0; i < and_or.Length; i++)
                {

                    and_or[i] = new RouteAndOrUI(conditions[i].Condition.Is_and);
                    // Connector i is placed at 50 × i + 25, halfway between the tops of rows i and
                    // i + 1. For example, i = 1 gives 75.
                    and_or[i].Main_control.Location_local = new Vector2(0, Condition_height * i + 25);
                    and_or[i].Main_control.SetAnimation(AnimationPresets.Opacity(1, 0.1f));

                    collection_and_or.Transfer(and_or[i].Main_control);

                }

                return;

            }
            
            if (and_or.Length < conditions.Length - 1)
            {

                RouteAndOrUI[] new_and_or = new RouteAndOrUI[conditions.Length - 1];
                // Existing connectors keep their place and object, and only the new tail entries
                // are created.
                and_or.CopyTo(new_and_or, 0);

                for (int i = and_or.Length; i < new_and_or.Length; i++)
                {

                    new_and_or[i] = new RouteAndOrUI(conditions[i].Condition.Is_and);
                    new_and_or[i].Main_control.Location_local = new Vector2(0, Condition_height * i + 25);
                    new_and_or[i].Main_control.SetAnimation(AnimationPresets.Opacity(1, 0.1f));
                    collection_and_or.Transfer(new_and_or[i].Main_control);

                }

                and_or = new_and_or;

                return;

            }

            if (and_or.Length > conditions.Length - 1)
            {

                // For example, with 4 connectors and 2 conditions, indices 1 to 3 close and index
                // 0 is kept.
                for (int i = conditions.Length - 1; i < and_or.Length; i++)
                {

                    and_or[i].Main_control.CloseWithAnimation(true);

                }

                RouteAndOrUI[] new_and_or = new RouteAndOrUI[conditions.Length - 1];

                for (int i = 0; i < new_and_or.Length; i++)
                {

                    new_and_or[i] = and_or[i];

                }

                and_or = new_and_or;

                return;

            }

        }

    }
}
