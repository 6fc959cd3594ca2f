/*
 * Builds one row of a train route's condition list as a seven-column grid: a name label in column
 * 1, a value or comparison label in column 4, a percentage label in column 5, and a remove button
 * or status icon in column 6. With a parent list the row is editable: labels open sliders or flip
 * the comparison, the row drags to reorder, and right-button holds or the wheel scroll the list.
 * Without a parent the row is read-only and shows the live state of the train selected in TrainUI.
 * The constructor first builds the shared frame in GetMainControl, then adds the parts for the
 * condition's type; the type-specific methods rely on main_control already existing.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STMG.UI.Utility;
using STVisual.Utility;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.HudTime;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World.TrainData;

namespace Sweet_Transit.UIPresets.TrainAndRoute
{
    public class RouteConditionUI
    {

        /// <summary>
        /// Row height in layout units. Drag uses it as the slot size when it turns a mouse position
        /// into a list index.
        /// </summary>
        public const float Height = 50;
        public const float Margin_left = 80;

        /// <summary>
        /// Null when built by the one-argument constructor. Many branches use this to tell an
        /// editable row from a read-only status row.
        /// </summary>
        private RouteConditionsUI parent;
        private Grid main_control;

        public ITrainRouteCondition Condition { get; private set; }
        public IControl Main_control => main_control;

        /// <summary>
        /// Editable row inside a parent list. The parent must be assigned before GetMainControl
        /// runs, since that method wires drag and scroll handlers to it.
        /// </summary>
        public RouteConditionUI(ITrainRouteCondition condition, RouteConditionsUI parent)
        {
            this.parent = parent;
            Condition = condition;
            GetMainControl();
            // A condition type with no case here leaves the row with only its borders and its
            // column-6 control, and no name.
            switch (condition.Condition_type)
            {
                case RouteConditionTypes.Wait: GetWaitCondition(); break;
                case RouteConditionTypes.Cargo: GetCargoCondition(); break;
                case RouteConditionTypes.Passengers: GetPassengersCondition(); break;
                case RouteConditionTypes.Complete: GetCompleteCondition(); break;
                case RouteConditionTypes.Fuel: GetFuelCondition(); break;
                case RouteConditionTypes.Rested: GetRestedCondition(); break;
                case RouteConditionTypes.WaitUntil: GetWaitUntilCondition(); break;
            }
        }

        /// <summary>
        /// Read-only row. Because parent stays null, GetMainControl shows a status icon instead of
        /// the remove button, and the label setup skips all click handling.
        /// </summary>
        public RouteConditionUI(ITrainRouteCondition condition)
        {
            Condition = condition;
            GetMainControl();
            switch (condition.Condition_type)
            {
                case RouteConditionTypes.Wait: GetWaitCondition(); break;
                case RouteConditionTypes.Cargo: GetCargoCondition(); break;
                case RouteConditionTypes.Passengers: GetPassengersCondition(); break;
                case RouteConditionTypes.Complete: GetCompleteCondition(); break;
                case RouteConditionTypes.Fuel: GetFuelCondition(); break;
                case RouteConditionTypes.Rested: GetRestedCondition(); break;
                case RouteConditionTypes.WaitUntil: GetWaitUntilCondition(); break;
            }
        }

        /// <summary>
        /// Press handler on the row. Registers this row with the parent, whose Dragging_id and
        /// DragSwap Drag then relies on.
        /// </summary>
        private void BeginDrag()
        {

            parent.BeginDrag(this);
        }

        private void EndDrag()
        {
            parent.EndDrag();
        }

        /// <summary>
        /// Runs on every frame the row is held. A right-button hold scrolls the list instead of
        /// moving the row.
        /// </summary>
        private void Drag()
        {
            if (Main_control.Ui.Mouse.Button == MouseButton.Right)
            {
                parent.Scroll.ScrollVerticalWithMouseObject();
                return;
            }
            ContentRectangle n_rectangle = Main_control.Parent.GetRectangleGlobal();
            ContentRectangle rectangle = Main_control.GetRectangle();
            // Mouse Y relative to the parent's top, divided by zoom so it is in the same unzoomed
            // units as Height.
            float new_y = (Main_control.Ui.Mouse.Position.Y - n_rectangle.global.y) / n_rectangle.global.zoom;
            // Clamps the row's centre to the list. For example, with a parent Height of 300, new_y
            // stays between 25 and 300 - 25 - 50 = 225.
            if (new_y < 25)
            {
                new_y = 25;
            }
            else if (new_y + 25 > parent.Height - Height)
            {
                new_y = parent.Height - 25 - Height;
            }
            // Swaps downward once the centre passes the next slot. For example, with Dragging_id 1
            // and Height 50, new_y above 100 swaps with item 2. Below 50, the check that follows
            // swaps with item 0. Each check moves one slot per frame, and the index bounds stop
            // any swap past either end.
            if (parent.Dragging_id < parent.Items.Count - 1 && new_y > (parent.Dragging_id + 1) * Height)
            {
                parent.DragSwap(parent.Dragging_id + 1);
            }
            if (parent.Dragging_id > 0 && new_y < parent.Dragging_id * Height)
            {
                parent.DragSwap(parent.Dragging_id - 1);
            }
            // Subtracts half of Height so the row's centre follows the mouse, then animates to
            // that spot instead of jumping.
            rectangle.local.y = new_y - 25;
            Main_control.SetAnimation(AnimationPresets.Bounds(rectangle, 0.2f));
        }

        #region SETUP

        /// <summary>
        /// Builds the shared frame. Column 0 is a fixed 40-pixel indent and column 2 stretches to
        /// push the value labels and the end control right. The other columns are auto-sized.
        /// </summary>
        private void GetMainControl()
        {
            main_control = new Grid(new ContentRectangle(0, 0, 0, Height, 1), 7, 1, SizeType.Auto);
            main_control.horizontal_alignment = HorizontalAlignment.Middle;
            main_control.Margin_local = new FloatSpace(40, default, default, default);
            main_control.button = MouseButton.All;

            // The row starts fully transparent, and its close animation fades it back to zero over
            // 0.2 seconds.
            main_control.Opacity = 0;
            main_control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));

            main_control.SetRow(SizeType.Fill, 1);
            main_control.SetColumn(0, SizeType.Pixel, 40);
            main_control.SetColumn(2, SizeType.Fill, 1);

            // A read-only row hides the grid from the mouse. An editable row keeps mouse events to
            // itself (mouse_pass false) so presses start a drag.
            if (parent == null)
            {
                main_control.Mouse_visible = false;
            }
            else
            {
                main_control.mouse_pass = false;
                main_control.OnMousePress += BeginDrag;
                main_control.OnMouseHold += Drag;
                main_control.OnMouseRelease += EndDrag;
                main_control.OnMouseWheel += parent.Scroll.ScrollVerticalWithWheel;
            }
            // Two thin gold lines at the bottom of columns 0 and 2 underline the row's indent and
            // spacer.
            Image border = new(new ContentRectangle(0, 1, 0, 4, 1), GraphicsCollection.Panel_empty);
            border.horizontal_alignment = HorizontalAlignment.Middle;
            border.vertical_alignment = VerticalAlignment.Bottom;
            border.Color = LabelPresets.Color_gold * 0.25f;
            main_control.Transfer(border, 0, 0, 1, 1);
            Image border2 = new(new ContentRectangle(0, 1, 0, 4, 1), GraphicsCollection.Panel_empty);
            border2.horizontal_alignment = HorizontalAlignment.Middle;
            border2.vertical_alignment = VerticalAlignment.Bottom;
            border2.Color = LabelPresets.Color_gold * 0.25f;
            main_control.Transfer(border2, 2, 0, 1, 1);
            // Read-only rows show a status icon in column 6 that switches between true and false
            // graphics.
            if (parent == null)
            {
                Image _icon = new(GraphicsCollection.Icon_false);
                _icon.vertical_alignment = VerticalAlignment.Bottom;
                _icon.Margin_local = new FloatSpace(12);
                main_control.Transfer(_icon, 6, 0, 1, 1);
                // Captures the selected train's navigation and its current node once, when the row
                // is built. If no train UI is valid, the icon stays on Icon_false and is never
                // updated.
                TrainNavigation _nav = null;
                TrainRouteNode _node = null;
                if (TrainUI.Main_ui_valid)
                {
                    _nav = TrainUI.Main_ui.user.Navigation;
                    _node = _nav.Current_node;
                }
                if (_nav == null)
                {
                    return;
                }
                // Each update points the navigation at the node captured at build time, asks the
                // condition whether it is met, then puts back whatever node is current now. The
                // condition is therefore always judged against this row's own stop, and the
                // train's real position is left unchanged. Any code that reads Current_node during
                // Accepted sees the captured node.
                _icon.OnUpdate += delegate
                {
                    TrainRouteNode new_node = _nav.Current_node;
                    _nav.TempSetCurrentNode(_node);
                    if (Condition.Accepted(_nav))
                    {
                        _icon.Graphics = GraphicsCollection.Icon_true;
                    }
                    else
                    {
                        _icon.Graphics = GraphicsCollection.Icon_false;
                    }
                    _nav.TempSetCurrentNode(new_node);
                };
            }
            else
            {
                // Editable rows get a remove button in column 6, sized Height by Height.
                Button _button_remove = ButtonPresets.Icon(new ContentRectangle(0, 0, Height, Height, 1), GraphicsCollection.Icon_destroy);
                _button_remove.button = MouseButton.All;
                main_control.Transfer(_button_remove, 6, 0, 1, 1);
                // A left press removes the condition from the parent list. A right press does
                // nothing, because a right hold is used to scroll.
                _button_remove.OnButtonPress += delegate
                {
                    if (_button_remove.Ui == null ||
                        _button_remove.Ui.Mouse.Button == MouseButton.Right)
                    {
                        return;
                    }
                    parent.RemoveCondition(this);
                };
                _button_remove.OnMouseHold += delegate
                {
                    if (_button_remove.Ui == null ||
                        _button_remove.Ui.Mouse.Button != MouseButton.Right)
                    {
                        return;
                    }
                    parent.Scroll.ScrollVerticalWithMouseObject();
                };
                _button_remove.OnMouseWheel += parent.Scroll.ScrollVerticalWithWheel;
                // The tooltip is attached only after the mouse rests on the button.
                _button_remove.OnMouseStillTime += delegate
                {
                    GetRemoveTooltip(_button_remove);
                };
            }
        }

        private static void GetRemoveTooltip(IControl parent)
        {
            TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetTrainUI("remove_condition"));
        }

        /// <summary>
        /// Wait condition: the name plus a seconds label in column 4. Editable rows open a slider
        /// when the label is clicked.
        /// </summary>
        private void GetWaitCondition()
        {
            WaitCondition _condition = (WaitCondition)Condition;
            GetName(Main.data.Localization.GetTrainUI("condition_wait"));
            string _units = Main.data.Localization.GetGeneral("unit_second");
            Label _seconds = LabelPresets.GetDefault(_condition.wait_seconds + _units);
            _seconds.Margin_local = new FloatSpace(12, 12, default, 12);
            _seconds.vertical_alignment = VerticalAlignment.Bottom;
            _seconds.Color = LabelPresets.Color_gold;
            main_control.Transfer(_seconds, 4, 0, 1, 1);
            PrepareLabelAction(_seconds, delegate
            {
                OpenSecondsControl(_seconds);
            });
            // The read-only form shows elapsed over target. For example, Time_stopped 12.7 and
            // wait_seconds 30 give "12/30" followed by the seconds unit, because the cast
            // truncates.
            if (parent == null)
            {
                _seconds.OnUpdate += delegate
                {
                    if (TrainUI.Main_ui_valid)
                    {
                        _seconds.Text = $"{(int)TrainUI.Main_ui.user.Navigation.Time_stopped}/{_condition.wait_seconds}{_units}";
                    }
                };
            }
            else
            {
                // The editable label is refreshed every frame, so slider changes show at once.
                _seconds.OnUpdate += delegate
                {
                    _seconds.Text = _condition.wait_seconds + _units;
                };
            }
        }

        /// <summary>
        /// Opens a slider panel whose getter and setter read and write wait_seconds directly, so
        /// each move changes the condition immediately.
        /// </summary>
        private void OpenSecondsControl(Label parent)
        {
            WaitCondition _condition = (WaitCondition)Condition;
            IControl panel = SliderPresets.GetHorizontalPanel(
                1, 60, 1, 3600, 
                delegate
                {
                    return _condition.wait_seconds;
                },
                delegate (int value)
                {
                    _condition.wait_seconds = value;
                });
            // The panel goes into the tooltip layer at an absolute position, is placed below the
            // label and moved 10 units lower, then registered as nested under the label.
            Main.ui_tooltip.Transfer(panel);
            panel.Absolute_position = true;
            ControlPlacement.MoveBellowMiddleControl(parent, panel);
            panel.Location_local = new Vector2(panel.Location_local.X, panel.Location_local.Y + 10);
            Main.ui.AddNestedControl(panel, parent);
        }

        /// <summary>
        /// Wait-until condition: shows the stored time formatted by HudTimeUI, and refreshes it
        /// every frame.
        /// </summary>
        private void GetWaitUntilCondition()
        {
            WaitUntilCondition _condition = (WaitUntilCondition)Condition;
            GetName(Main.data.Localization.GetTrainUI("condition_wait_until"));
            Label _seconds = LabelPresets.GetDefault(HudTimeUI.GetWorldTime(_condition.time));
            _seconds.Margin_local = new FloatSpace(12, 12, default, 12);
            _seconds.vertical_alignment = VerticalAlignment.Bottom;
            _seconds.Color = LabelPresets.Color_gold;
            main_control.Transfer(_seconds, 4, 0, 1, 1);
            PrepareLabelAction(_seconds, delegate
            {
                OpenTimeControl(_seconds);
            });
            _seconds.OnUpdate += delegate
            {
                _seconds.Text = HudTimeUI.GetWorldTime(_condition.time);
            };
        }

        /// <summary>
        /// The slider works in 48 integer steps, with time = step / 48. Reading adds 0.5 before
        /// truncating, so time 0.25 gives 12.5, which becomes 12, and writing 12 gives back 0.25.
        /// </summary>
        private void OpenTimeControl(Label parent)
        {
            WaitUntilCondition _condition = (WaitUntilCondition)Condition;
            IControl panel = SliderPresets.GetHorizontalPanel(
                0, 48, 0, 0,
                delegate
                {
                    return (int)(_condition.time * 48 + 0.5f);
                },
                delegate (int value)
                {
                    _condition.time = (float)value / 48;
                });
            Main.ui_tooltip.Transfer(panel);
            panel.Absolute_position = true;
            ControlPlacement.MoveBellowMiddleControl(parent, panel);
            panel.Location_local = new Vector2(panel.Location_local.X, panel.Location_local.Y + 10);
            Main.ui.AddNestedControl(panel, parent);
        }

        /// <summary>
        /// Cargo condition: the target percentage goes in column 5 and the comparison operator in
        /// column 4. Clicking the operator flips it, and clicking the percentage opens a slider.
        /// </summary>
        private void GetCargoCondition()
        {
            CargoCondition _condition = (CargoCondition)Condition;
            GetName(Main.data.Localization.GetTrainUI("condition_cargo"));
            Label _percentage = LabelPresets.GetDefault(GetCargoPercentage(_condition));
            _percentage.Margin_local = new FloatSpace(default, 12);
            _percentage.vertical_alignment = VerticalAlignment.Bottom;
            _percentage.Color = LabelPresets.Color_gold;
            main_control.Transfer(_percentage, 5, 0, 1, 1);
            PrepareLabelAction(_percentage, delegate
            {
                OpenCargoControl(_percentage);
            });
            _percentage.OnUpdate += delegate
            {
                _percentage.Text = GetCargoPercentage(_condition);
            };

            // In an editable row this label is just the operator. In a read-only row its update
            // handler prefixes the train's current cargo percent, so the row reads like "40 <=
            // 60%".
            Label _measure = LabelPresets.GetDefault(_condition.less ? "<= " : ">= ");
            _measure.Margin_local = new FloatSpace(12, 12, default, 12);
            _measure.vertical_alignment = VerticalAlignment.Bottom;
            _measure.Color = LabelPresets.Color_gold;
            main_control.Transfer(_measure, 4, 0, 1, 1);
            PrepareLabelAction(_measure, delegate
            {
                FlipCargoCondition(_condition, _measure);
            });
            // Same captured-node swap as the status icon: the current cargo is measured at this
            // row's own stop, and the real current node is restored afterwards. With no valid
            // train UI, the label keeps its operator-only text.
            if (parent == null)
            {
                TrainNavigation _nav = null;
                TrainRouteNode _node = null;
                if (TrainUI.Main_ui_valid)
                {
                    _nav = TrainUI.Main_ui.user.Navigation;
                    _node = _nav.Current_node;
                }
                if (_nav == null)
                {
                    return;
                }
                _measure.OnUpdate += delegate
                {
                    TrainRouteNode new_node = _nav.Current_node;
                    _nav.TempSetCurrentNode(_node);
                    _measure.Text = _condition.GetCargoPercent(_nav) + (_condition.less ? " <= " : " >= ");
                    _nav.TempSetCurrentNode(new_node);
                };
            }
        }

        private void OpenCargoControl(Label parent)
        {
            CargoCondition _condition = (CargoCondition)Condition;
            // Percent is stored from 0 to 1 and edited as a whole percentage. The + 0.5 rounds on
            // read, so 0.53, which times 100 is just under 53 as a float, reads 53 rather than 52.
            IControl panel = SliderPresets.GetHorizontalPanel(
                0, 100, 0, 100,
                delegate
                {
                    return (int)(_condition.percent * 100 + 0.5f);
                },
                delegate (int value)
                {
                    _condition.percent = (float)value / 100;
                });
            Main.ui_tooltip.Transfer(panel);
            panel.Absolute_position = true;
            ControlPlacement.MoveBellowMiddleControl(parent, panel);
            panel.Location_local = new Vector2(panel.Location_local.X, panel.Location_local.Y + 10);
            Main.ui.AddNestedControl(panel, parent);
        }

        /// <summary>
        /// Passengers condition: same layout and behaviour as cargo, using the passenger percent
        /// and its own flip method.
        /// </summary>
        private void GetPassengersCondition()
        {
            PassengersCondition _condition = (PassengersCondition)Condition;
            GetName(Main.data.Localization.GetTrainUI("condition_passengers"));
            Label _percentage = LabelPresets.GetDefault(GetPassengersPercentage(_condition));
            _percentage.Margin_local = new FloatSpace(default, 12);
            _percentage.vertical_alignment = VerticalAlignment.Bottom;
            _percentage.Color = LabelPresets.Color_gold;
            main_control.Transfer(_percentage, 5, 0, 1, 1);
            PrepareLabelAction(_percentage, delegate
            {
                OpenPassengersControl(_percentage);
            });
            _percentage.OnUpdate += delegate
            {
                _percentage.Text = GetPassengersPercentage(_condition);
            };

            Label _measure = LabelPresets.GetDefault(_condition.less ? "<= " : ">= ");
            _measure.Margin_local = new FloatSpace(12, 12, default, 12);
            _measure.vertical_alignment = VerticalAlignment.Bottom;
            _measure.Color = LabelPresets.Color_gold;
            main_control.Transfer(_measure, 4, 0, 1, 1);
            PrepareLabelAction(_measure, delegate
            {
                FlipPassengersCondition(_condition, _measure);
            });

            // Same captured-node swap as in the cargo row, this time for the passenger percent.
            if (parent == null)
            {
                TrainNavigation _nav = null;
                TrainRouteNode _node = null;
                if (TrainUI.Main_ui_valid)
                {
                    _nav = TrainUI.Main_ui.user.Navigation;
                    _node = _nav.Current_node;
                }
                if (_nav == null)
                {
                    return;
                }
                _measure.OnUpdate += delegate
                {
                    TrainRouteNode new_node = _nav.Current_node;
                    _nav.TempSetCurrentNode(_node);
                    _measure.Text = _condition.GetPassengersPercent(_nav) + (_condition.less ? " <= " : " >= ");
                    _nav.TempSetCurrentNode(new_node);
                };
            }

        }

        /// <summary>
        /// Slider for the rested percentage. It stores percent from 0 to 1 and edits whole
        /// percents, with the same + 0.5 rounding on read as the cargo slider.
        /// </summary>
        private void OpenRestedControl(Label parent)
        {
            RestedCondition _condition = (RestedCondition)Condition;
            IControl panel = SliderPresets.GetHorizontalPanel(
                0, 100, 0, 100,
                delegate
                {
                    return (int)(_condition.percent * 100 + 0.5f);
                },
                delegate (int value)
                {
                    _condition.percent = (float)value / 100;
                });
            Main.ui_tooltip.Transfer(panel);
            panel.Absolute_position = true;
            ControlPlacement.MoveBellowMiddleControl(parent, panel);
            panel.Location_local = new Vector2(panel.Location_local.X, panel.Location_local.Y + 10);
            Main.ui.AddNestedControl(panel, parent);
        }

        /// <summary>
        /// Passenger slider. It matches the rested one but writes into a PassengersCondition.
        /// </summary>
        private void OpenPassengersControl(Label parent)
        {
            PassengersCondition _condition = (PassengersCondition)Condition;
            IControl panel = SliderPresets.GetHorizontalPanel(
                0, 100, 0, 100,
                delegate
                {
                    return (int)(_condition.percent * 100 + 0.5f);
                },
                delegate (int value)
                {
                    _condition.percent = (float)value / 100;
                });
            Main.ui_tooltip.Transfer(panel);
            panel.Absolute_position = true;
            ControlPlacement.MoveBellowMiddleControl(parent, panel);
            panel.Location_local = new Vector2(panel.Location_local.X, panel.Location_local.Y + 10);
            Main.ui.AddNestedControl(panel, parent);
        }

        /// <summary>
        /// Makes a label clickable only in editable rows. Read-only rows return here, so their
        /// labels get no hover, click or scroll handlers.
        /// </summary>
        private void PrepareLabelAction(Label label, System.Action action)
        {
            if (parent == null)
            {
                return;
            }
            label.Mouse_visible = true;
            label.button = MouseButton.All;
            // Hover plays a sound and zooms slightly. Press and leave use the 1 / 1.2 zoom, and
            // release returns to the hover zoom.
            label.OnMouseEnter += delegate
            {
                Defaults.sound_menu_enter.PlayUI();
                label.SetAnimation(AnimationPresets.Zoom(0.9444444f, 0.1f));
            };
            label.OnMouseLeave += delegate
            {
                label.SetAnimation(AnimationPresets.Zoom(1 / 1.2f, 0.1f));
            };
            label.OnMouseRelease += delegate
            {
                label.SetAnimation(AnimationPresets.Zoom(0.9444444f, 0.1f));
            };
            // A right press is ignored so a right hold can scroll the list. Only a non-right press
            // plays the sound and runs the action.
            label.OnMousePress += delegate
            {
                if (label.Ui.Mouse.Button == MouseButton.Right)
                {
                    return;
                }
                Defaults.sound_menu_press.PlayUI();
                label.SetAnimation(AnimationPresets.Zoom(1 / 1.2f, 0.1f));

                action();
            };
            label.OnMouseHold += delegate
            {
                if (label.Ui.Mouse.Button == MouseButton.Right)
                {
                    parent.Scroll.ScrollVerticalWithMouseObject();
                }
            };
            label.OnMouseWheel += parent.Scroll.ScrollVerticalWithWheel;
        }

        private string GetCargoPercentage(CargoCondition condition)
        {
            // This display truncates and does not round, so it can read one below the slider
            // value. For example, 0.53 stored as a float shows 52%.
            return ((int)(condition.percent * 100)) + "%";
        }

        /// <summary>
        /// Toggles the stored comparison and rewrites the label at once. In a read-only row, the
        /// next update replaces this text with the percent-prefixed form.
        /// </summary>
        private void FlipCargoCondition(CargoCondition condition, Label label)
        {
            condition.less = !condition.less;
            label.Text = condition.less ? "<= " : ">= ";
        }

        private string GetPassengersPercentage(PassengersCondition condition)
        {
            return ((int)(condition.percent * 100)) + "%";
        }
        /// <summary>
        /// Overload for RestedCondition under the passengers name. GetRestedCondition picks this
        /// overload by argument type, and it truncates the same way.
        /// </summary>
        private string GetPassengersPercentage(RestedCondition condition)
        {
            return ((int)(condition.percent * 100)) + "%";
        }

        private void FlipPassengersCondition(PassengersCondition condition, Label label)
        {
            condition.less = !condition.less;
            label.Text = condition.less ? "<= " : ">= ";
        }
        private void FlipRestedCondition(RestedCondition condition, Label label)
        {
            condition.less = !condition.less;
            label.Text = condition.less ? "<= " : ">= ";
        }

        private string GetFuelPercentage(FuelCondition condition)
        {
            return ((int)(condition.percent * 100)) + "%";
        }

        private void FlipFuelCondition(FuelCondition condition, Label label)
        {
            condition.less = !condition.less;
            label.Text = condition.less ? "<= " : ">= ";
        }

        /// <summary>
        /// The complete condition has no settings, so its row is only the name and the column-6
        /// control.
        /// </summary>
        private void GetCompleteCondition()
        {
            GetName(Main.data.Localization.GetTrainUI("condition_complete"));
        }

        /// <summary>
        /// Fuel condition: same layout as cargo, with its own slider and flip methods.
        /// </summary>
        private void GetFuelCondition()
        {
            FuelCondition _condition = (FuelCondition)Condition;
            GetName(Main.data.Localization.GetTrainUI("condition_fuel"));
            Label _percentage = LabelPresets.GetDefault(GetFuelPercentage(_condition));
            _percentage.Margin_local = new FloatSpace(default, 12);
            _percentage.vertical_alignment = VerticalAlignment.Bottom;
            _percentage.Color = LabelPresets.Color_gold;
            main_control.Transfer(_percentage, 5, 0, 1, 1);
            PrepareLabelAction(_percentage, delegate
            {
                OpenFuelControl(_percentage);
            });
            _percentage.OnUpdate += delegate
            {
                _percentage.Text = GetFuelPercentage(_condition);
            };

            Label _measure = LabelPresets.GetDefault(_condition.less ? "<= " : ">= ");
            _measure.Margin_local = new FloatSpace(12, 12, default, 12);
            _measure.vertical_alignment = VerticalAlignment.Bottom;
            _measure.Color = LabelPresets.Color_gold;
            main_control.Transfer(_measure, 4, 0, 1, 1);
            PrepareLabelAction(_measure, delegate
            {
                FlipFuelCondition(_condition, _measure);
            });

            // Unlike the other read-only rows, fuel reads the train's navigation as it is on each
            // update, with no captured node or temporary swap. It skips any frame where no train
            // UI is valid.
            if (parent == null)
            {
                _measure.OnUpdate += delegate
                {
                    if (!TrainUI.Main_ui_valid)
                    {
                        return;
                    }
                    _measure.Text = _condition.GetFuelPercent(TrainUI.Main_ui.user.Navigation) + (_condition.less ? " <= " : " >= ");
                };
            }
        }

        /// <summary>
        /// Fuel slider: stores percent from 0 to 1 and edits whole percents, rounding on read with
        /// + 0.5.
        /// </summary>
        private void OpenFuelControl(Label parent)
        {
            FuelCondition _condition = (FuelCondition)Condition;
            IControl panel = SliderPresets.GetHorizontalPanel(
                0, 100, 0, 100,
                delegate
                {
                    return (int)(_condition.percent * 100 + 0.5f);
                },
                delegate (int value)
                {
                    _condition.percent = (float)value / 100;
                });
            Main.ui_tooltip.Transfer(panel);
            panel.Absolute_position = true;
            ControlPlacement.MoveBellowMiddleControl(parent, panel);
            panel.Location_local = new Vector2(panel.Location_local.X, panel.Location_local.Y + 10);
            Main.ui.AddNestedControl(panel, parent);
        }

        /// <summary>
        /// Rested condition: same layout as passengers. The percentage text comes from the
        /// RestedCondition overload of GetPassengersPercentage.
        /// </summary>
        private void GetRestedCondition()
        {
            RestedCondition _condition = (RestedCondition)Condition;
            GetName(Main.data.Localization.GetTrainUI("condition_rested"));
            Label _percentage = LabelPresets.GetDefault(GetPassengersPercentage(_condition));
            _percentage.Margin_local = new FloatSpace(default, 12);
            _percentage.vertical_alignment = VerticalAlignment.Bottom;
            _percentage.Color = LabelPresets.Color_gold;
            main_control.Transfer(_percentage, 5, 0, 1, 1);
            PrepareLabelAction(_percentage, delegate
            {
                OpenRestedControl(_percentage);
            });
            _percentage.OnUpdate += delegate
            {
                _percentage.Text = GetPassengersPercentage(_condition);
            };

            Label _measure = LabelPresets.GetDefault(_condition.less ? "<= " : ">= ");
            _measure.Margin_local = new FloatSpace(12, 12, default, 12);
            _measure.vertical_alignment = VerticalAlignment.Bottom;
            _measure.Color = LabelPresets.Color_gold;
            main_control.Transfer(_measure, 4, 0, 1, 1);
            PrepareLabelAction(_measure, delegate
            {
                FlipRestedCondition(_condition, _measure);
            });

            if (parent == null)
            {
                TrainNavigation _nav = null;
                TrainRouteNode _node = null;
                if (TrainUI.Main_ui_valid)
                {
                    _nav = TrainUI.Main_ui.user.Navigation;
                    _node = _nav.Current_node;
                }
                if (_nav == null)
                {
                    return;
                }
                // Captures the node at build time and swaps it in for each read of the rested
                // percent, then restores the live node.
                _measure.OnUpdate += delegate
                {
                    TrainRouteNode new_node = _nav.Current_node;
                    _nav.TempSetCurrentNode(_node);
                    _measure.Text = _condition.GetRestedPercent(_nav) + (_condition.less ? " <= " : " >= ");
                    _nav.TempSetCurrentNode(new_node);
                };
            }
        }

        /// <summary>
        /// Puts the localized condition name in column 1, which every condition type uses.
        /// </summary>
        private void GetName(string name)
        {
            Label _seconds = LabelPresets.GetDefault(name);
            _seconds.Margin_local = new FloatSpace(12);
            _seconds.vertical_alignment = VerticalAlignment.Bottom;
            _seconds.Color = LabelPresets.Color_gold;
            main_control.Transfer(_seconds, 1, 0, 1, 1);
        }

        #endregion SETUP
    }
}
