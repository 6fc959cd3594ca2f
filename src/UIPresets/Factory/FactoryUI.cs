/*
 * Builds and refreshes the selection panel for one factory, with an info strip (building count,
 * efficiency, range, enable button) and a three-column item area: inputs on the left, a production
 * column in the middle, outputs on the right. The constructor builds every control once and hooks
 * Update to the main stack's OnUpdate. After that, each update pass re-reads the FactoryUser's
 * settings. On those passes, goods rows, workforce groups and bonus icons are rebuilt only when
 * their set changes, and existing controls are reused by matching goods or people type, so
 * leftover controls close with an animation. Column widths animate between a narrow and a full
 * weight depending on whether a side has anything to show.
 */
using System;
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.UIPresets.Warehouse;
using Sweet_Transit.UIPresets.HudNotifications;
using Sweet_Transit.UIPresets.City;
using Sweet_Transit.World.Goods;
using Sweet_Transit.World;
using Sweet_Transit.World.User;

namespace Sweet_Transit.UIPresets.Factory
{
    /// <summary>
    /// Instances are only created through Get, which hands back the template's main stack; the
    /// FactoryUI object itself lives on through the delegates hooked to that stack and its
    /// children.
    /// </summary>
    public class FactoryUI
    {
        /// <summary>
        /// Width passed to SelectionUITemplate for the whole panel.
        /// </summary>
        private const int Width = 800;

        //Main
        private SelectionUITemplate template;
        /// <summary>
        /// The factory being shown; every read in the update methods goes through its Settings, so
        /// the panel reflects live state rather than a snapshot.
        /// </summary>
        private FactoryUser user;
        private Stack Main_control => template.main_control;

        //Info
        private Grid grid;
        /// <summary>
        /// Assigned through the out parameter of GetInfoLabel in GetBuildingsInfo, so it is null
        /// until GetInfo has run.
        /// </summary>
        private Label info_buildings;
        /// <summary>
        /// Assigned in GetEfficiencyInfo; GetEfficiency writes into it, so it must be called after
        /// that assignment.
        /// </summary>
        private Label info_efficiency;

        //Production
        private Grid production;
        /// <summary>
        /// Inner stacks of the input and output panels; goods rows and power rows are transferred
        /// into these.
        /// </summary>
        private ControlCollection input;
        private ControlCollection output;
        /// <summary>
        /// Gear sprite in the production column, spun by UpdateProduction while the factory
        /// produces.
        /// </summary>
        private UISpriteRotatable gear;
        private Image problem_people;
        private Image problem_efficiency;

        //Goods
        private ProductionGoodsUI[] input_goods;
        /// <summary>
        /// Rows currently shown for the input and output containers, index-aligned with
        /// user.Settings.Input and Output; both start empty so the first update builds them.
        /// </summary>
        private ProductionGoodsUI[] output_goods;
        /// <summary>
        /// Extra rows for electricity, present only while power consumption (input) or maximum
        /// production (output) is above zero.
        /// </summary>
        private ProductionElectricityUI input_power;
        private ProductionElectricityUI output_power;
        /// <summary>
        /// One GoodsUI per worker group, index-aligned with user.Settings.Workers.Containers and
        /// Types.
        /// </summary>
        private GoodsUI[] workforce;

        //Bonus
        private Image[] bonuses;




        //----------------------|
        //                      |
        //      GENERAL         >
        //                      |
        //----------------------|

        private FactoryUI(FactoryUser user)
        {
            // The user must be stored before the template and the Get* builders run, because their
            // delegates and GetInfo read it.
            this.user = user;

            // The false and 300 arguments are passed through to the template unchanged.
            template = new SelectionUITemplate(user.entity.Translated_name, Width, false, 300);

            template.button_locate.OnButtonPress += delegate
            {
                // Moves the world camera to the factory's position.
                Main.World.camera.look_at_position = user.position;
            };

            // Hooking Update here ties refreshing to the main control's update, so the panel stops
            // refreshing when that control is no longer updated.
            Main_control.OnUpdate += Update;

            // GetInfo runs before GetItems; GetItems creates the grid, the goods collections and
            // the empty arrays that Update reads, so Update needs both to have run.
            GetInfo();
            GetItems();
        }

        public static IControl Get(UIInstance instance, FactoryUser user)
        {
            FactoryUI ui = new FactoryUI(user);

            return ui.Main_control;
        }




        //----------------------|
        //                      |
        //      UPDATE          >
        //                      |
        //----------------------|

        //Combination of updates
        public void Update()
        {
            // UpdateBonuses runs before the bonus colouring loop below, so bonuses has exactly
            // user.Settings.Bonus.Count entries when that loop indexes both arrays together.
            UpdateInfo();
            UpdateGoods();
            UpdateProduction();
            UpdateBonuses();

            //Efficiency
            if (user.Settings.Update_speed / user.Settings.Speed < 1f)
            {
                // The efficiency warning shows whenever Update_speed is below Speed, e.g. 0.8 /
                // 1.0 = 0.8 < 1. The colour is re-read each pass while shown.
                problem_efficiency.Mouse_visible = true;
                problem_efficiency.Opacity = 1f;
                problem_efficiency.Color = WorldProblemIcons.GetColor();
            }
            else if (problem_efficiency.Opacity == 1f)
            {
                // Hides the icon only when it is fully shown, so the hide step runs once rather
                // than every pass.
                problem_efficiency.Mouse_visible = false;
                problem_efficiency.Opacity = 0f;
            }

            //People
            if (!user.Settings.Workers.Full())
            {
                // Same show and hide pattern for the workers warning, driven by whether the worker
                // slots are full.
                problem_people.Mouse_visible = true;
                problem_people.Opacity = 1f;
                problem_people.Color = WorldProblemIcons.GetColor();
            }
            else if (problem_people.Opacity == 1f)
            {
                problem_people.Mouse_visible = false;
                problem_people.Opacity = 0f;
            }

            //Bonus
            for (int i = 0; i < bonuses.Length; i++)
            {
                // A bonus icon is white while its container holds any amount and grey when empty.
                bonuses[i].Color = user.Settings.Bonus[i].Amount > 0 ? Color.White : Color.Gray;
            }
        }




        //----------------------|
        //                      |
        //      INFO            >
        //                      |
        //----------------------|

        private void GetInfo()
        {
            // Seven columns: info items at 0, 2 and 4, 3-point separators at 1, 3 and 5, and a
            // 40-point column 6 for the enable button. The remaining columns share the width by
            // weight. This local grid shadows the grid field, which GetItems sets later.
            Grid grid = new Grid(ContentRectangle.Zero, 7)
            {
                horizontal_alignment = HorizontalAlignment.Stretch,
                vertical_alignment = VerticalAlignment.Stretch
            };
            grid.SetRow(SizeType.Weight, 1f);
            grid.SetColumn(SizeType.Weight, 1f);
            grid.SetColumn(1, SizeType.Point, 3f);
            grid.SetColumn(3, SizeType.Point, 3f);
            grid.SetColumn(5, SizeType.Point, 3f);
            grid.SetColumn(6, SizeType.Point, 40f);

            grid.Transfer(GetBuildingsInfo(), 0, 0);
            grid.Transfer(SelectionUITemplate.GetInfoSeparator(), 1, 0);
            grid.Transfer(GetEfficiencyInfo(), 2, 0);
            grid.Transfer(SelectionUITemplate.GetInfoSeparator(), 3, 0);
            grid.Transfer(GetRadiusInfo(), 4, 0);
            grid.Transfer(SelectionUITemplate.GetInfoSeparator(), 5, 0);
            grid.Transfer(GetControlButton(), 6, 0);

            // Runs after GetBuildingsInfo and GetEfficiencyInfo have assigned the two labels, so
            // the first frame already shows numbers.
            UpdateInfo();

            template.info.TransferContent(grid);
        }

        private void UpdateInfo()
        {
            // Counts the main building plus expansions and bridges, e.g. 2 expansions and 1 bridge
            // give 4.
            info_buildings.Text = StrConversions.CleanNumber(user.Settings.Expansion.Count + 1 + user.Settings.Bridges.Count);

            GetEfficiency();
        }

        private IControl GetBuildingsInfo()
        {
            IControl control = SelectionUITemplate.GetInfoLabel(GraphicsCollection.Icon_building, out info_buildings);
            control.OnMouseStillTime += delegate
            {
                // The tooltip is built on hover, so it shows the buildings at that moment.
                BuildingsTooltip.Get(control, user);
            };
            return control;
        }

        private IControl GetEfficiencyInfo()
        {
            IControl control = SelectionUITemplate.GetInfoLabel(GraphicsCollection.Icon_efficiency, out info_efficiency);
            GetEfficiency();
            control.OnMouseStillTime += delegate
            {
                GetEfficiencyTooltip(control);
            };
            return control;
        }

        private void GetEfficiencyTooltip(IControl parent)
        {
            // The tooltip title and description come from localization, and the specialization
            // text has its {percent} placeholder replaced by the per-step specialization bonus.
            TooltipPreset tooltip = TooltipPreset.GetAdvanced(Main.data.Localization.GetFactoryUI("efficiency"));
            tooltip.AddDescription(Main.data.Localization.GetFactoryUI("efficiency_body"));
            string number = StrConversions.PercentChange(Defaults.specialization_bonus);
            tooltip.AddDescription(Main.data.Localization.GetFactoryUI("specialization").Replace("{percent}", number));

            GrowArray<TooltipListItem> items = new GrowArray<TooltipListItem>(2);
            // A specialization row is listed only above level 1. Its value is a delegate, so it
            // reads the current level whenever it is evaluated.
            if (user.Settings.specialization > 1)
            {
                items.Add
                (new TooltipListItem
                (
                Main.data.Localization.GetGeneral("specialization"),
                delegate
                {
                    return StrConversions.PercentChange(user.Settings.specialization * Defaults.specialization_bonus);
                },
                true
                ));
            }
            // Bonus rows are considered only when the combined bonus differs from 1, and then only
            // for bonus goods with a positive amount.
            if (user.Settings.bonus != 1f)
            {
                for (int i = 0; i < user.Settings.Bonus.Count; i++)
                {
                    if (user.Settings.Bonus[i].Amount > 0)
                    {
                        // The loop variable is copied so each delegate keeps its own index instead
                        // of sharing i's final value.
                        int _i = i; //To make delegate preserve value
                        items.Add
                        (new TooltipListItem
                        (
                        user.Settings.Bonus[i].Goods.Translated_name,
                        delegate
                        {
                            return StrConversions.PercentChange(user.Settings.Bonus[_i].Goods.Bonus);
                        },
                        true
                        ));
                    }
                }
            }

            // When no row qualified, the stats block is left out entirely.
            if (items.Count > 0)
            {
                tooltip.AddStats(items.Count, items.Items);
            }

            tooltip.AddToControlRight(parent);
        }

        private void GetEfficiency()
        {
            // Efficiency is the ratio of actual to nominal speed, rounded to a whole percent, e.g.
            // 0.876 gives 87.6 + 0.5 = 88.1, shown as 88%.
            float efficiency = user.Settings.Update_speed / user.Settings.Speed;
            info_efficiency.Text = ((int)(efficiency * 100f + 0.5f)).ToString() + "%";
        }

        private IControl GetRadiusInfo()
        {
            IControl control = SelectionUITemplate.GetInfoLabel(GraphicsCollection.Icon_range, out Label _info_radius);
            // Recomputed on every update of the label, so range changes from world limitations
            // show at once.
            _info_radius.OnUpdate += delegate
            {
                // Radius in world units is the entity's chunk radius times the chunk size, scaled
                // by one plus the world's production range limit, and truncated to an int.
                _info_radius.Text = StrConversions.CleanNumber((int)(((FactoryEntity)user.entity).Chunk_radius * Chunk.chunk_size * (Main.World.Limitations.ST_range_production + 1f)));
            };

            control.OnMouseStillTime += delegate
            {
                CityUI.GetRangeTooltip(control);
            };

            return control;
        }

        private IControl GetControlButton()
        {
            // Starts with the pause icon; SetControlButtonGraphics replaces it on each update.
            Button button = new Button(ContentRectangle.Zero, GraphicsCollection.Icon_pause)
            {
                horizontal_alignment = HorizontalAlignment.Center,
                vertical_alignment = VerticalAlignment.Center
            };

            button.OnUpdate += delegate
            {
                SetControlButtonGraphics(button);
            };

            button.OnButtonPress += delegate
            {
                // Toggles the factory on or off; the second argument is passed as false.
                user.Enable(!user.Enabled, false);
            };

            button.OnMouseStillTime += delegate
            {
                GetControlTooltip(button);
            };

            // The button grows to 1.15 on hover, shrinks to 0.9 while pressed and returns to 1.15
            // on release, each over 0.15 time units.
            button.OnMouseEnter += delegate
            {
                Defaults.sound_button_enter.PlayUI();
                button.SetAnimation(AnimationPresets.Zoom(1.15f, 0.15f));
            };

            button.OnMouseLeave += delegate
            {
                button.SetAnimation(AnimationPresets.Zoom(1f, 0.15f));
            };

            button.OnMousePress += delegate
            {
                Defaults.sound_button_press.PlayUI();
                button.SetAnimation(AnimationPresets.Zoom(0.9f, 0.15f));
            };

            button.OnMouseRelease += delegate
            {
                button.SetAnimation(AnimationPresets.Zoom(1.15f, 0.15f));
            };

            return button;
        }

        private void GetControlTooltip(IControl parent)
        {
            // The title offers the opposite of the current state, "disable" while enabled and
            // "enable" while disabled.
            TooltipPreset tooltip = TooltipPreset.GetAdvanced(Main.data.Localization.GetGeneral(user.Enabled ? "disable" : "enable"));
            tooltip.AddDescription(Main.data.Localization.GetHUD("problem_disabled_general_info"));
            tooltip.AddToControlRight(parent);
        }

        private void SetControlButtonGraphics(Button button)
        {
            // The icon shows pause while running and play while stopped, and the button is resized
            // to match that icon's pixel size.
            button.Graphics = user.Enabled ? GraphicsCollection.Icon_pause : GraphicsCollection.Icon_play;
            button.Size_local = new Vector2(button.Graphics.Width, button.Graphics.Height);
        }




        //----------------------|
        //                      |
        //      ITEMS           >
        //                      |
        //----------------------|

        private void GetItems()
        {
            // Three weighted columns in one row: input panel at 0, production at 1, output panel
            // at 2.
            grid = new Grid(ContentRectangle.Stretched, 3, 1, SizeType.Weight);
            template.items.TransferContent(grid);

            // GetProduction must run before any update, since it creates the production grid and
            // the empty workforce and bonuses arrays that UpdateProduction and UpdateBonuses read.
            grid.Transfer(GetProduction(), 1, 0);

            grid.Transfer(GetGoods(true), 0, 0);
            grid.Transfer(GetGoods(false), 2, 0);
            // GetGoods(false) has just assigned output, so the tag can be set only after that
            // call.
            output.SetTag(14);

            // Empty arrays rather than null, so the length comparison in UpdateGoods works on the
            // first pass and forces a build when containers are not empty.
            input_goods = new ProductionGoodsUI[0];
            output_goods = new ProductionGoodsUI[0];
        }




        //      PRODUCTION

        private IControl GetProduction()
        {
            // One column, two rows. Row 0 stacks the gear, time pie, warning icons and bonus
            // icons, and row 1 is auto-sized and holds the workforce groups.
            production = new Grid(ContentRectangle.Stretched, 1, 2, SizeType.Weight);
            production.SetRow(1, SizeType.Auto, 1f);

            ContentRectangle sprite_rectangle = new ContentRectangle(0f, 0f, GraphicsCollection.Production_gear.Width, GraphicsCollection.Production_gear.Height);
            gear = new UISpriteRotatable(sprite_rectangle, GraphicsCollection.Production_gear.draw_sprites[0])
            {
                horizontal_alignment = HorizontalAlignment.Center,
                vertical_alignment = VerticalAlignment.Center,
                Mouse_visible = true
            };
            production.Transfer(gear, 0, 0);

            // The time pie sits on top of the gear in the same cell and follows user.Progress on
            // each update.
            UIPie time = new UIPie(GraphicsCollection.Production_time)
            {
                horizontal_alignment = HorizontalAlignment.Center,
                vertical_alignment = VerticalAlignment.Center
            };
            production.Transfer(time, 0, 0);

            time.OnUpdate += delegate
            {
                time.Progress = user.Progress;
            };

            gear.OnMouseStillTime += delegate
            {
                // The remaining time and efficiency are passed as delegates so the tooltip can
                // read them while open, while the batch time is read once.
                CommercialContext.GetBatchTimeTooltip(gear, user.Production_time, () => { return user.Production_left; }, () => { return user.Production_efficiency; });
            };

            problem_efficiency = new Image(GraphicsCollection.Icon_problem_efficiency)
            {
                horizontal_alignment = HorizontalAlignment.Right,
                vertical_alignment = VerticalAlignment.Top,
                Margin_local = new FloatSpace(8)
            };
            // Warning icons start hidden; Update raises their opacity to 1 when the problem
            // appears.
            problem_efficiency.Opacity = 0f;
            production.Transfer(problem_efficiency, 0, 0);

            problem_efficiency.OnMouseStillTime += delegate
            {
                HudProblemsItem.GetTooltip(HudProblemsItem.ProblemType.Efficiency, problem_efficiency);
            };

            problem_people = new Image(GraphicsCollection.Icon_problem_people)
            {
                horizontal_alignment = HorizontalAlignment.Right,
                vertical_alignment = VerticalAlignment.Bottom,
                Margin_local = new FloatSpace(8)
            };
            problem_people.Opacity = 0f;
            production.Transfer(problem_people, 0, 0);

            problem_people.OnMouseStillTime += delegate
            {
                HudProblemsItem.GetTooltip(HudProblemsItem.ProblemType.People, problem_people);
            };

            // Start empty so the first UpdateProduction and UpdateBonuses create all entries.
            workforce = new GoodsUI[0];
            bonuses = new Image[0];

            return production;
        }




        //      GOODS

        private IControl GetGoods(bool input)
        {
            // Both sides use the same dark panel; only which field receives the collection
            // differs.
            Panel panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey)
            {
                use_multi_texture = true
            };

            ControlCollection collection = new ControlCollection(ContentRectangle.Zero)
            {
                horizontal_alignment = HorizontalAlignment.Stretch
            };
            panel.TransferContent(collection);

            // this.input is needed because the parameter named input shadows the field.
            if (input)
            {
                this.input = collection;
            }
            else
            {
                output = collection;
            }

            return panel;
        }

        private void UpdateGoods()
        {
            //Don't need to update if everything is the same
            if (UpdateGoods(true) & UpdateGoods(false))
            {
                return;
            }

            //To animate the goods
            Animation animate = null;

            // A side with no goods and no power row shrinks to weight 0.2, otherwise it takes
            // weight 1. Both column changes are merged into one animation.
            if (input_goods.Length == 0 && input_power == null)
            {
                AppendAnimation(0, 0.2f, ref animate);
            }
            else
            {
                AppendAnimation(0, 1f, ref animate);
            }

            if (output_goods.Length == 0 && output_power == null)
            {
                AppendAnimation(2, 0.2f, ref animate);
            }
            else
            {
                AppendAnimation(2, 1f, ref animate);
            }

            // Null means neither column weight needs to change, so no animation replaces one
            // already running.
            if (!(animate is null))
            {
                grid.SetAnimation(animate);
            }

            //Place goods
            PlaceGoods(input, input_goods, input_power);
            PlaceGoods(output, output_goods, output_power);
        }

        /// <summary>
        /// Appends a column-weight animation to animation, or starts it when null. It returns
        /// without adding anything when the column already has the target weight, which keeps the
        /// same animation from restarting every pass.
        /// </summary>
        private void AppendAnimation(int id, float weight, ref Animation animation)
        {
            if (grid.GetColumnWeight(id) == weight)
            {
                return;
            }

            ColumnPart part = new ColumnPart
            {
                id = id,
                weight = weight
            };

            Animation animate = new Animation();
            Timeline timeline = new Timeline();
            // Single keyframe reached at 0.2 with ease-in; the start value comes from GetFirstKey.
            timeline.AddKeyframe(new Keyframe(part, Keyframe.EaseIn), 0.2f);
            timeline.OnInterpolate = this.InterpolateColumn;
            // The start weight is read from the grid when the animation starts, so it begins from
            // whatever width the column has at that moment, even mid-animation.
            timeline.GetFirstKey = delegate (IControl control)
            {
                return new ColumnPart
                {
                    id = id,
                    weight = grid.GetColumnWeight(id)
                };
            };
            animate.SetKeyframes(timeline);

            if (animation is null)
            {
                animation = animate;
            }
            else
            {
                animation.Add(animate);
            }
        }

        /// <summary>
        /// Keyframe payload pairing a grid column index with its weight.
        /// </summary>
        private struct ColumnPart
        {
            public int id;
            public float weight;
        }

        private void InterpolateColumn(IControl control, object a, object b, float percent)
        {
            // Linear blend from the start weight to the target, e.g. 0.2 to 1 at percent 0.5 gives
            // 0.6.
            grid.TrySetColumn(((ColumnPart)a).id, SizeType.Weight, ((ColumnPart)a).weight * (1f - percent) + ((ColumnPart)b).weight * percent);
        }

        private void PlaceGoods(ControlCollection collection, ProductionGoodsUI[] goods, ProductionElectricityUI power)
        {
            // Power counts as one extra slot placed after all goods, at index goods.Length.
            int count = goods.Length + (power is null ? 0 : 1);
            for (int i = 0; i < goods.Length; i++)
            {
                goods[i].Place(i, count);
            }

            power?.Place(goods.Length, count);

            // The panel height reserves at least three slots of 77 plus 16, e.g. one item gives 3
            // * 77 + 16 = 247 and four items give 324.
            count = Math.Max(count, 3);
            collection.Size_local = new Vector2(0f, count * 77 + 16);
        }

        /// <summary>
        /// Returns true when the shown rows still match the container in order and the power row's
        /// presence matches the power setting. In that case it only refreshes the numbers.
        /// Otherwise it rebuilds the row array, reusing matching rows, and returns false.
        /// </summary>
        private bool UpdateGoods(bool input)
        {
            FactoryContainer container = input ? user.Settings.Input : user.Settings.Output;
            ControlCollection collection = input ? this.input : output;
            ProductionGoodsUI[] goods = input ? input_goods : output_goods;
            // Both factors reduce to 3600 times the speed, e.g. Update_speed 0.5 gives 60 / (1 /
            // 0.5 / 60) = 1800. The rates scale each requirement by actual speed and nominal speed
            // respectively.
            float conversion = 60f / (1f / user.Settings.Update_speed / 60f);
            float conversion_speed = 60f / (1f / user.Settings.Speed / 60f);

            // A fast match needs the same count and the same goods at every index; a reorder
            // counts as a change.
            if (goods.Length == container.Count)
            {
                bool same = true;
                for (int i = 0; i < goods.Length; i++)
                {
                    if (goods[i].Entity != container[i].Goods)
                    {
                        same = false;
                        break;
                    }
                }

                if (same)
                {
                    //Can still be false if goods.Length and container.Count are the same but electricity has changed
                    if (input)
                    {
                        // Same also requires the power row to exist exactly when there is power
                        // consumption, or for output, maximum power production.
                        same = (user.Settings.Power.Consumption == 0 && input_power is null) || (user.Settings.Power.Consumption > 0 && !(input_power is null));
                    }
                    else
                    {
                        same = (user.Settings.Power.Production_max == 0 && output_power is null) || (user.Settings.Power.Production_max > 0 && !(output_power is null));
                    }
                }

                if (same)
                {
                    for (int i = 0; i < goods.Length; i++)
                    {
                        goods[i].UpdateInfo(container[i]);
                        if (input)
                        {
                            // Input rates are shown as negative, rounded half up before negating,
                            // e.g. 12.6 becomes -13.
                            goods[i].UpdateInfo(-(int)(container.GetRequirement(i) * conversion + 0.5f), -(int)(container.GetRequirement(i) * conversion_speed + 0.5f), container.GetRequirement(i));
                        }
                        else
                        {
                            goods[i].UpdateInfo((int)(container.GetRequirement(i) * conversion + 0.5f), (int)(container.GetRequirement(i) * conversion_speed + 0.5f), container.GetRequirement(i));
                        }
                    }

                    return true;
                }
            }

            // Each new row is taken from the old array when a row for the same goods exists, so
            // surviving rows keep their control and state.
            ProductionGoodsUI[] newUIs = new ProductionGoodsUI[container.Count];
            for (int i = 0; i < newUIs.Length; i++)
            {
                newUIs[i] = GetGoods(container[i], goods, collection);
            }

            for (int i = 0; i < goods.Length; i++)
            {
                // GetGoods has nulled every reused row, so only rows for goods that disappeared
                // are closed here.
                goods[i]?.Main_control.CloseWithAnimation(true);
            }

            if (input)
            {
                input_goods = newUIs;

                // The power row is not passed through the goods matching; it is only created or
                // closed when power crosses zero, and otherwise stays as it is.
                if (user.Settings.Power.Consumption > 0 && input_power is null)
                {
                    input_power = new ProductionElectricityUI(user.Settings.Power, !input);
                    collection.Transfer(input_power.Main_control);
                }
                else if (user.Settings.Power.Consumption == 0 && !(input_power is null))
                {
                    input_power.Main_control.CloseWithAnimation(true);
                    input_power = null;
                }
            }
            else
            {
                output_goods = newUIs;

                if (user.Settings.Power.Production_max > 0 && output_power is null)
                {
                    output_power = new ProductionElectricityUI(user.Settings.Power, !input);
                    collection.Transfer(output_power.Main_control);
                }
                else if (user.Settings.Power.Production_max == 0 && !(output_power is null))
                {
                    output_power.Main_control.CloseWithAnimation(true);
                    output_power = null;
                }
            }

            return false;
        }

        /// <summary>
        /// Searches the old rows for one showing the same goods, takes it out by nulling its slot
        /// so it can't be claimed twice, and returns it. If the same goods appear twice in the
        /// container, the second gets a new row. Without a match it creates a row and adds it to
        /// the collection.
        /// </summary>
        private ProductionGoodsUI GetGoods(Container container, ProductionGoodsUI[] goods, ControlCollection collection)
        {
            for (int i = 0; i < goods.Length; i++)
            {
                if (!(goods[i] is null) && goods[i].Entity == container.Goods)
                {
                    ProductionGoodsUI result = goods[i];
                    goods[i] = null;
                    return result;
                }
            }

            ProductionGoodsUI _new = new ProductionGoodsUI(container.Goods, 0, container);
            collection.Transfer(_new.Main_control);
            return _new;
        }




        //      BONUS

        private void UpdateBonuses()
        {
            // Rebuilt on every pass, reusing images by icon, so bonuses added or removed in the
            // settings appear or close without extra bookkeeping.
            Image[] images = new Image[user.Settings.Bonus.Count];
            for (int i = 0; i < images.Length; i++)
            {
                images[i] = GetBonus(user.Settings.Bonus[i].Goods);

                // Icons are laid out two per row, 90 apart across and 60 down, e.g. index 3 lands
                // at (115, 85).
                Vector2 loc = new Vector2(25 + 90 * (i % 2), 25 + 60 * (i / 2));
                // Opacity 0 marks an image just made by GetBonus: it is placed directly and fades
                // in. Reused images instead glide to their new slot.
                if (images[i].Opacity == 0f)
                {
                    images[i].Location_local = loc;
                    images[i].SetAnimation(AnimationPresets.Opacity(1f, 0.2f));
                }
                else
                {
                    //First set old bonuses position
                    images[i].SetAnimation(AnimationPresets.Location(loc, 0.2f));
                }
            }

            //Second close unused bonuses
            for (int i = 0; i < bonuses.Length; i++)
            {
                // GetBonus has nulled each reused entry, so what remains belongs to bonuses no
                // longer listed.
                if (!(bonuses[i] is null))
                {
                    bonuses[i].CloseWithAnimation(true);
                }
            }

            //Change the bonuses to new ones
            bonuses = images;
        }

        /// <summary>
        /// Reuse is keyed on the icon graphic, so two bonus goods sharing an icon would share one
        /// image.
        /// </summary>
        private Image GetBonus(GoodsEntity goods)
        {
            //See if any old goods uis can be reused
            for (int i = 0; i < bonuses.Length; i++)
            {
                if (!(bonuses[i] is null) && bonuses[i].Graphics == goods.Icon)
                {
                    Image result = bonuses[i];
                    bonuses[i] = null;
                    return result;
                }
            }

            //If not make new ones
            Image _new = new Image(goods.Icon)
            {
                Mouse_visible = true
            };
            _new.ZoomFitWidth(50);
            // Created invisible so UpdateBonuses recognises it as new and fades it in.
            _new.Opacity = 0f;

            _new.OnMouseStillTime += delegate
            {
                GetBonusTooltip(_new);
            };

            production.Transfer(_new, 0, 0);

            return _new;
        }

        private void GetBonusTooltip(Image parent)
        {
            // The bonus is found again by icon at hover time, because its index can shift as
            // bonuses change. If it is gone, no tooltip is shown.
            int i = -1;
            for (int j = 0; j < user.Settings.Bonus.Count; j++)
            {
                if (user.Settings.Bonus[j].Goods.Icon == parent.Graphics)
                {
                    i = j;
                    break;
                }
            }

            if (i == -1)
            {
                return;
            }
            Container _container = user.Settings.Bonus[i];

            TooltipPreset tooltip = TooltipPreset.GetAdvanced(_container.Goods.Translated_name);
            GoodsTooltip.AttachBonus(tooltip, _container.Goods);
            // Amount and capacity are read through delegates so the tooltip follows the container
            // while open.
            GoodsTooltip.AttachCapacity(tooltip, () => { return _container.Amount; }, () => { return _container.Capacity; });

            // Consumption per minute is the rate times 60, scaled by worker capacity over 1000 and
            // rounded, e.g. rate 2 with capacity 20 gives 2400 / 1000 = 2.4, shown as -2.
            int consumption = (int)(_container.Goods.Bonus_consumption_rate * 60f * user.Settings.Workers.Capacity() / 1000f + 0.5f);
            tooltip.AddLine("-" + StrConversions.CleanNumber(consumption) + "/" + Main.data.Localization.GetGeneral("unit_minute"), 0f);

            if (!(_container.Goods.Chains is null))
            {
                for (int j = 0; j < _container.Goods.Chains.Length; j++)
                {
                    GoodsTooltip.AttachChain(tooltip, _container.Goods.Chains[j]);
                }
            }

            tooltip.AddToControlRight(parent);
        }




        //      WORKFORCE

        private void UpdateProduction()
        {
            //Gear
            if (user.Producing && Main.World.state == GameWorld.State.Play)
            {
                // The gear turns only while producing and while the world is in play state, at a
                // speed tied to the tick speed. Whenever the angle drops below 3.14 it is raised
                // by 3.14, e.g. 3.15 minus 0.03 is 3.12, which becomes 6.26.
                gear.angle -= Main.World.time.tick_speed * 0.03f;
                if (gear.angle < 3.14f)
                {
                    gear.angle += 3.14f;
                }
            }

            //Workforce
            if (user.Settings.Workers.Containers.Length == workforce.Length)
            {
                bool same = true;
                for (int i = 0; i < workforce.Length; i++)
                {
                    if (((PeopleEntity)workforce[i].Entity).Type_id != user.Settings.Workers.Types[i])
                    {
                        same = false;
                        break;
                    }
                }

                if (same)
                {
                    for (int i = 0; i < workforce.Length; i++)
                    {
                        workforce[i].UpdateFull(user.Settings.Workers.Containers[i].Count, user.Settings.Workers.Containers[i].Capacity);
                    }

                    return;
                }
            }

            GoodsUI[] ui = new GoodsUI[user.Settings.Workers.Containers.Length];
            for (int i = 0; i < ui.Length; i++)
            {
                ui[i] = GetWorkforce(user.Settings.Workers.Types[i], user.Settings.Workers.Containers[i]);
                // Groups are spaced 128 apart and centred on zero, e.g. three groups sit at -128,
                // 0 and 128.
                ui[i].Main_control.Location_local = new Vector2(-64 * (ui.Length - 1) + 128 * i, 0f);
            }

            // GetWorkforce has taken the rows of groups still present out of the old array, so
            // only the rows left over are closed.
            for (int i = 0; i < workforce.Length; i++)
            {
                workforce[i]?.Main_control.CloseWithAnimation(true);
            }

            workforce = ui;
        }

        /// <summary>
        /// Reuses an old group of the same people type by taking it out of the array. Its tooltip
        /// handler is cleared and re-hooked because the container it must read may be a different
        /// object now. Without a match it creates a group in row 1 of the production grid.
        /// </summary>
        private GoodsUI GetWorkforce(byte id, World.People.PersonLinkContainer container)
        {
            for (int i = 0; i < workforce.Length; i++)
            {
                if (!(workforce[i] is null) && ((PeopleEntity)workforce[i].Entity).Type_id == id)
                {
                    GoodsUI result = workforce[i];
                    workforce[i] = null;
                    result.UpdateFull(container.Count, container.Capacity);

                    result.Main_control.OnMouseStillTime.Clear();
                    result.Main_control.OnMouseStillTime += delegate
                    {
                        GetWorkforceTooltip(result, container);
                    };

                    return result;
                }
            }

            GoodsUI _new = new GoodsUI(Main.data.People[id], container.Count, container.Capacity)
            {
                Main_control =
                {
                    horizontal_alignment = HorizontalAlignment.Center
                }
            };
            _new.UpdateText();

            _new.Main_control.OnMouseStillTime += delegate
            {
                GetWorkforceTooltip(_new, container);
            };

            production.Transfer(_new.Main_control, 0, 1);

            return _new;
        }

        /// <summary>
        /// All three stats are flagged to update, so their delegates are re-read while the tooltip
        /// is open.
        /// </summary>
        public static void GetWorkforceTooltip(GoodsUI ui, World.People.PersonLinkContainer container)
        {
            TooltipPreset tooltip = PeopleTooltip.Get((PeopleEntity)ui.Entity);

            TooltipListItem[] items = new TooltipListItem[]
            {
                new TooltipListItem(Main.data.Localization.GetFactoryUI("average_rest"), delegate { return GetAverageRest(container); }),
                new TooltipListItem(Main.data.Localization.GetFactoryUI("average_productivity"), delegate { return GetAverageProduct(container); }),
                new TooltipListItem(Main.data.Localization.GetFactoryUI("tired"), delegate { return GetTired(container); })
            };
            for (int i = 0; i < items.Length; i++)
            {
                items[i].update = true;
            }
            tooltip.AddStats(items.Length, items);

            tooltip.AddToControlRight(ui.Main_control);
        }

        private static string GetAverageRest(World.People.PersonLinkContainer container)
        {
            // An empty group reports 0% without calling GetRest.
            if (container.Count == 0)
            {
                return StrConversions.Percent(0f);
            }
            return StrConversions.Percent(container.GetRest());
        }

        private static string GetAverageProduct(World.People.PersonLinkContainer container)
        {
            // Productivity is capped at 100% for display.
            return StrConversions.Percent(Math.Min(FactorySettings.GetEfficiency(container), 1f));
        }

        /// <summary>
        /// Walks every slot up to capacity, skips invalid ones, and counts people whose Rest is 210
        /// or lower.
        /// </summary>
        private static string GetTired(World.People.PersonLinkContainer container)
        {
            int tired = 0;
            for (int i = 0; i < container.Capacity; i++)
            {
                if (container[i].Valid)
                {
                    if (container[i].Rest <= 210)
                    {
                        tired++;
                    }
                }
            }
            return "x" + StrConversions.CleanNumber(tired);
        }
    }
}
