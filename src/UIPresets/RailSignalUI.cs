/*
 * Builds and runs a draggable window for editing the requirement attached to one rail signal,
 * placed next to the signal on screen. Get closes any earlier window and builds a new one; the
 * constructor stacks a settings panel, a body panel and a requirement-kind selector into one
 * collection, then lays them out with UpdateSize. Every edit is written straight into
 * user.requirement. Picking a new kind replaces that object and ChangeBody rebuilds the body for
 * the new type. For the copy kind, the window registers a world click action to pick further
 * signals, and CloseArrow undoes that registration.
 */
using Microsoft.Xna.Framework;
using STMG.UI.Control;
using STMG.UI.Utility;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.SmartTools;
using Sweet_Transit.UIPresets.TrainAndRoute;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.User;
using System;
using TrainData = Sweet_Transit.World.TrainData;

namespace Sweet_Transit.UIPresets
{
    public class RailSignalUI
    {
        /// <summary>
        /// Fixed height of the header row (row 0 of main_grid); UpdateSize adds it to the stacked
        /// content height.
        /// </summary>
        private static int Height_header { get { return 53; } }
        private const int Width = 500;
        private const int Height_selection = 50;

        /// <summary>
        /// The one window that is open, kept so that Get can close it before opening another.
        /// </summary>
        private static RailSignalUI last;
        private RailSignalUser user;

        private Grid main_grid;
        private ControlCollection collection;

        private Label label_requirement;
        private Image arrow_requirement;

        /// <summary>
        /// Mouse position relative to the window's top-left corner, stored when a header drag
        /// starts and used by WindowDrag.
        /// </summary>
        private Vector2 drag_offset;

        private Panel panel_settings;
        private Label label_settings;
        private Image arrow_settings;
        /// <summary>
        /// Holds the weight slider only while GetSettings runs; it is then set to the whole weight
        /// row grid, so later code that hides or shows it affects the label, slider and number
        /// together.
        /// </summary>
        private IControl slider_settings;

        /// <summary>
        /// Selection pointer shown while the user picks a signal to copy; not null only between
        /// AddSignal and CloseArrow.
        /// </summary>
        private SelectionArrow arrow = null;

        private Panel panel_body;

        /// <summary>
        /// The call order matters: GetMainControl must come first because it creates main_grid and
        /// collection. Settings, body and selection go into the collection in that order, which
        /// UpdateSize turns into the reverse order on screen. The trim and header go straight into
        /// main_grid.
        /// </summary>
        private RailSignalUI(RailSignalUser user)
        {
            this.user = user;

            // Starts a signal with no requirement on the length kind, so every builder below can
            // read user.requirement without a null check.
            if (user.requirement == null)
                user.requirement = new SignalLengthRequirement();

            GetMainControl();
            GetSettings();
            GetBody();
            GetSelection();
            GetTrim();
            GetHeader();
            UpdateSize();
            Main.ui_gui.Transfer(main_grid);
        }

        public static void Get(RailSignalUser user)
        {
            // Only one window exists at a time: the earlier one fades out through its close
            // animation before the new one replaces it in last.
            last?.Close();
            last = new RailSignalUI(user);
        }

        public void Close()
        {
            // Skips a window that is already closing or has not been attached to a UI, so a second
            // Close does not start the animation again.
            if (!main_grid.Closing && main_grid.Ui != null)
            {
                main_grid.CloseWithAnimation();
            }
        }

        /// <summary>
        /// Stacks the collection's items from the last one added to the first. With the selector
        /// (50), a length body (80) and full settings (140), the offsets are 0, 50 and 130, giving
        /// 270 and a window height of 53 + 270 = 323.
        /// </summary>
        private void UpdateSize()
        {
            int offset = 0;
            for (int i = collection.Count - 1; i >= 0; i--)
            {
                collection.Items[i].Location_local = new Vector2(0, offset);
                offset += (int)collection.Items[i].Size_local.Y;
            }
            main_grid.Size_local = new Vector2(Width, Height_header + offset);
        }

        /// <summary>
        /// Put everything into a control collection.
        /// </summary>
        private void GetMainControl()
        {
            // Opens the window 50 pixels right of and 200 pixels above the signal's screen
            // position. The height starts at 0 because UpdateSize sets it later.
            Vector2 pos = Main.World.camera.WorldToScreen(user.position);
            main_grid = new Grid(new ContentRectangle(pos.X + 50, pos.Y - 200, Width, 0), 1, 2, SizeType.Fill);
            main_grid.SetRow(0, SizeType.Absolute, Height_header);
            main_grid.Absolute_position = true;
            // Starts fully transparent so the opacity animation below fades the window in over 0.2
            // seconds.
            main_grid.Opacity = 0;

            collection = new ControlCollection(ContentRectangle.Stretched);
            // The collection fills row 1, under the fixed-height header row.
            main_grid.Transfer(collection, 0, 1, 1, 1);

            main_grid.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
            main_grid.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
            main_grid.OnUpdate += AutoClose;
            // Closing the window by any route also drops a pending signal-pick action and its
            // arrow.
            main_grid.OnClose += CloseArrow;
        }

        private void GetSettings()
        {
            // Starts at the full height of 140 (50 + 90). The per-frame handler further down
            // resizes it to match the current flag.
            panel_settings = new Panel(new ContentRectangle(0, 0, 0, Height_selection + 90), GraphicsCollection.Panel_metal_background);
            panel_settings.horizontal_alignment = HorizontalAlignment.Stretch;
            panel_settings.use_multi_texture = true;
            collection.Transfer(panel_settings);

            // Four rows: 20 pixels of top padding, the 40-pixel flag selector, the weight row
            // filling the rest, and 20 pixels of bottom padding.
            Grid _grid = new Grid(ContentRectangle.Stretched, 1, 4, SizeType.Fill);
            _grid.SetRow(0, SizeType.Absolute, 20);
            _grid.SetRow(1, SizeType.Absolute, 40);
            _grid.SetRow(3, SizeType.Absolute, 20);
            panel_settings.TransferContent(_grid);

            Image _outline = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_engraving);
            _outline.Mouse_visible = true;
            // The outline, flag label and down arrow all share row 1, so together they look like
            // one dropdown button.
            _grid.Transfer(_outline, 0, 1, 1, 1);

            _outline.OnMouseStillTime += () =>
            {
                TooltipPreset.AttachSimpleRight(_outline, Main.data.Localization.GetHUD("limit_info"));
            };

            label_settings = LabelPresets.GetDefaultCenter(Main.data.Localization.GetHUD(user.requirement.Flag.ToString()));
            label_settings.Color = LabelPresets.Color_gold;
            _grid.Transfer(label_settings, 0, 1, 1, 1);

            arrow_settings = new Image(GraphicsCollection.Icon_down);
            arrow_settings.Margin_local = new STVisual.Utility.FloatSpace(8);
            arrow_settings.horizontal_alignment = HorizontalAlignment.Right;
            arrow_settings.vertical_alignment = VerticalAlignment.Center;
            _grid.Transfer(arrow_settings, 0, 1, 1, 1);

            _outline.OnMousePress += () =>
            {
                OpenSettings(_outline);
            };
            _outline.OnMouseEnter += () =>
            {
                _outline.Graphics = GraphicsCollection.Panel_outline;
            };
            _outline.OnMouseLeave += () =>
            {
                _outline.Graphics = GraphicsCollection.Panel_engraving;
            };

            // Three columns: the weight caption, the slider filling the middle, and the number box
            // fixed at 60 pixels.
            Grid _grid_weight = new Grid(ContentRectangle.Stretched, 3, 1, SizeType.Fill);
            _grid_weight.SetColumn(0, SizeType.Percent, 1);
            _grid_weight.SetColumn(2, SizeType.Absolute, 60);
            _grid.Transfer(_grid_weight, 0, 2, 1, 1);

            NumberBlock _label_weight = TextBlockPresets.GetNumber(user.requirement.Weight.ToString(), 15, false);
            // Typing writes the parsed integer into the requirement at once. The slider reads the
            // same Weight through its getter, so both controls stay in step.
            _label_weight.OnTypedTextChange += () =>
            {
                user.requirement.Weight = _label_weight.GetInt();
            };
            // The box accepts -10000 to 10000, while the slider covers only -1000 to 1000.
            _label_weight.min = -10000;
            _label_weight.max = 10000;
            _label_weight.use_int = true;
            _grid_weight.Transfer(_label_weight, 2, 0);

            slider_settings = SliderPresets.GetHorizontal(-1000, 1000,
                () =>
                {
                    return user.requirement == null ? 0 : user.requirement.Weight;
                },
                (int value) =>
                {
                    // Moving the slider writes the weight and echoes it into the number box, so
                    // the box shows what the slider set.
                    user.requirement.Weight = value;
                    _label_weight.Text = user.requirement.Weight.ToString();
                });
            _grid_weight.Transfer(slider_settings, 1, 0);

            Label _label = LabelPresets.GetDefaultCenter(Main.data.Localization.GetHUD("weight"), 15);
            _label.Color = LabelPresets.Color_silver;
            _label.horizontal_alignment = HorizontalAlignment.Left;
            _label.Margin_local = new STVisual.Utility.FloatSpace(16 / _label.Zoom_local);
            _grid_weight.Transfer(_label, 0, 0);

            _grid_weight.mouse_pass = false;
            // The row, the slider and the number box all open the same weight tooltip, anchored to
            // the row.
            _grid_weight.OnMouseStillTime += () => GetWeightTooltip(_grid_weight);
            slider_settings.OnMouseStillTime += () => GetWeightTooltip(_grid_weight);
            _label_weight.OnMouseStillTime += () => GetWeightTooltip(_grid_weight);

            slider_settings = _grid_weight;

            // Runs every frame to keep the settings panel in line with the current requirement.
            _grid.OnUpdate += () =>
            {
                if (user.requirement == null)
                {
                    // With no requirement left, the handler removes itself and fades the
                    // collection out, so this branch runs only once.
                    _grid.OnUpdate.Clear();
                    collection.CloseWithAnimation();
                    return;
                }
                if (!user.requirement.Path_finding)
                {
                    // Requirements without path finding collapse the panel to zero height and make
                    // it click-through. The flag label is dimmed rather than hidden.
                    _grid.Opacity = 0;
                    panel_settings.Size_local = Vector2.Zero;

                    _grid.Mouse_visible = false;
                    _outline.Mouse_visible = false;
                    label_settings.Opacity = 0.5f;
                    return;
                }
                _grid.Opacity = 1;

                _grid.Mouse_visible = true;
                _outline.Mouse_visible = true;
                label_settings.Opacity = 1;

                // The Limit and Block flags have no weight, so the panel shrinks to
                // Height_selection + 30 = 80 and hides the weight row. The other flags use
                // Height_selection + 90 = 140.
                if (user.requirement.Flag == SignalFlag.Limit
                || user.requirement.Flag == SignalFlag.Block)
                {
                    panel_settings.Size_local = new Vector2(0, Height_selection + 30);
                    slider_settings.Opacity = 0f;
                    slider_settings.Mouse_visible = false;
                }
                else
                {
                    panel_settings.Size_local = new Vector2(0, Height_selection + 90);
                    slider_settings.Opacity = 1f;
                    slider_settings.Mouse_visible = true;
                }
            };

            // Any height change made by the per-frame handler re-stacks the window through
            // UpdateSize.
            panel_settings.OnSizeChange += UpdateSize;
        }

        private void GetWeightTooltip(IControl parent)
        {
            TooltipPreset preset = TooltipPreset.GetAdvanced(Main.data.Localization.GetHUD("weight"), 0);
            preset.AddDescription(Main.data.Localization.GetHUD("weight_info"));
            preset.AddToControlRight(parent);
        }

        private void OpenSettings(IControl parent)
        {
            // One item per SignalFlag value. Each item's id is its position 0 to n-1 cast back to
            // the enum, so the ids match flag values only when those run from 0 in order.
            IdItem[] items = new IdItem[typeof(SignalFlag).GetEnumValues().Length];
            for (int i = 0; i < items.Length; i++)
            {
                items[i] = new IdItem(i, Main.data.Localization.GetHUD(((SignalFlag)i).ToString()));
            }

            Dropdown dropdown = new Dropdown(parent.Size_local);
            // Opens with the current flag highlighted; the arrow points up while the list is open
            // and back down when it closes.
            dropdown.SetItems((int)user.requirement.Flag, items);
            dropdown.PlaceBellow(parent);
            dropdown.On_select += OnSettingsSelect;
            dropdown.On_close += () =>
            {
                arrow_settings.Graphics = GraphicsCollection.Icon_down;
            };
            arrow_settings.Graphics = GraphicsCollection.Icon_up;
        }

        private void OnSettingsSelect(IdItem item)
        {
            // An id that matches none of the cases leaves the flag as it was, but the label below
            // still shows next_flag.
            SignalFlag next_flag = (SignalFlag)item.id;
            switch (next_flag)
            {
                case SignalFlag.Limit:
                    user.requirement.Flag = SignalFlag.Limit;
                    break;
                case SignalFlag.Prefer:
                    user.requirement.Flag = SignalFlag.Prefer;
                    break;
                case SignalFlag.LimitAndPrefer:
                    user.requirement.Flag = SignalFlag.LimitAndPrefer;
                    break;
                case SignalFlag.Block:
                    user.requirement.Flag = SignalFlag.Block;
                    break;
            }

            // Only flags other than Limit and Block carry a weight, so only they need the taller
            // panel with the weight row.
            bool full_body = user.requirement.Flag != SignalFlag.Limit && user.requirement.Flag != SignalFlag.Block;

            label_settings.Text = Main.data.Localization.GetHUD(next_flag.ToString());
            if (full_body && panel_settings.Size_local.Y == 40)
            {
                panel_settings.Size_local = new Vector2(0, 80);
                slider_settings.Opacity = 1f;
                slider_settings.Mouse_visible = true;
            }
            else if (!full_body && panel_settings.Size_local.Y == 80)
            {
                panel_settings.Size_local = new Vector2(0, 40);
                slider_settings.Opacity = 0f;
                slider_settings.Mouse_visible = false;
            }
        }

        private void GetBody()
        {
            // Starts at 40 pixels high; each body builder called from ChangeBody sets the height
            // it needs.
            panel_body = new Panel(new ContentRectangle(0, 0, 0, 40), GraphicsCollection.Panel_dark_grey);
            panel_body.horizontal_alignment = HorizontalAlignment.Stretch;
            panel_body.use_multi_texture = true;
            panel_body.Padding_local = new STVisual.Utility.FloatSpace(16, 10);
            collection.Transfer(panel_body);

            ChangeBody();
        }

        /// <summary>
        /// Closes the old body content first, so controls and their per-frame handlers from the
        /// previous kind do not stay attached. For the copy kind, closing its stack also destroys
        /// the world markers.
        /// </summary>
        private void ChangeBody()
        {
            panel_body.CloseContent();

            // Each builder casts user.requirement to its own subtype. This holds because
            // OnRequirementSelect always creates the object that matches the Requirement kind.
            // Weight, Recalculate and Multidrive have nothing to edit and get the placeholder
            // body.
            switch (user.requirement.Requirement)
            {
                case SignalRequirement.Length:
                    GetLengthBody();
                    break;
                case SignalRequirement.Speed:
                    GetSpeedBody();
                    break;
                case SignalRequirement.Destination:
                    GetDestinationBody();
                    break;
                case SignalRequirement.Type:
                    GetTypeBody();
                    break;
                case SignalRequirement.Route:
                    GetRouteBody();
                    break;
                case SignalRequirement.Name:
                    GetNameBody();
                    break;
                case SignalRequirement.Copy:
                    GetCopyBody();
                    break;
                case SignalRequirement.Weight:
                case SignalRequirement.Recalculate:
                case SignalRequirement.Multidrive:
                    GetEmptyBody();
                    break;
            }

            // Re-stacks the window because the new body may have a different height.
            UpdateSize();
        }

        private void GetLengthBody()
        {
            panel_body.Size_local = new Vector2(0, 80);
            // Four columns: the caption (1 percent), an empty fill column, the comparison sign (1
            // percent), and the 60-pixel number box.
            Grid _grid = new Grid(ContentRectangle.Stretched, 4, 1, SizeType.Fill);
            _grid.SetColumn(0, SizeType.Percent, 1f);
            _grid.SetColumn(2, SizeType.Percent, 1f);
            _grid.SetColumn(3, SizeType.Absolute, 60);
            panel_body.TransferContent(_grid);

            SignalLengthRequirement req = (SignalLengthRequirement)user.requirement;

            Label _text = LabelPresets.GetDefaultCenter(Main.data.Localization.GetTrainUI("length_tiles"), 15);
            _text.Margin_local = new STVisual.Utility.FloatSpace(8);
            _text.Color = LabelPresets.Color_silver;
            _grid.Transfer(_text, 0, 0);

            NumberBlock _number = TextBlockPresets.GetNumber(req.tiles.ToString(), 15, false);
            _number.Margin_local = new STVisual.Utility.FloatSpace(50);
            // Length is an integer from 1 to 100 tiles, and each text change is written to
            // req.tiles at once.
            _number.min = 1;
            _number.max = 100;
            _number.use_int = true;
            _grid.Transfer(_number, 3, 0);
            _number.OnTextChange += () =>
            {
                req.tiles = _number.GetInt();
            };

            Label _label_smaller = LabelPresets.GetDefaultCenter(req.smaller ? "<=" : ">=", 16);
            _label_smaller.Margin_local = new STVisual.Utility.FloatSpace(8);
            _label_smaller.Color = LabelPresets.Color_gold;
            _label_smaller.Mouse_visible = true;
            _grid.Transfer(_label_smaller, 2, 0);

            // Clicking flips between "<=" (smaller set) and ">=" and updates the label. The second
            // press handler below adds the shrink animation on top of this toggle.
            _label_smaller.OnMousePress += () =>
            {
                req.smaller = !req.smaller;
                _label_smaller.Text = req.smaller ? "<=" : ">=";
            };
            _label_smaller.OnMouseEnter += () =>
            {
                // Hovering grows the sign to full size, pressing shrinks it, releasing grows it
                // again, and leaving shrinks it back.
                _label_smaller.SetAnimation(AnimationPresets.Zoom(1, 0.2f));
            };
            _label_smaller.OnMousePress += () =>
            {
                _label_smaller.SetAnimation(AnimationPresets.Zoom(0.8888889f, 0.2f));
            };
            _label_smaller.OnMouseRelease += () =>
            {
                _label_smaller.SetAnimation(AnimationPresets.Zoom(1, 0.2f));
            };
            _label_smaller.OnMouseLeave += () =>
            {
                _label_smaller.SetAnimation(AnimationPresets.Zoom(0.8888889f, 0.2f));
            };
        }

        private void GetSpeedBody()
        {
            panel_body.Size_local = new Vector2(0, 80);
            // Same layout and behaviour as the length body, but bound to req.speed with the same 1
            // to 100 range.
            Grid _grid = new Grid(ContentRectangle.Stretched, 4, 1, SizeType.Fill);
            _grid.SetColumn(0, SizeType.Percent, 1f);
            _grid.SetColumn(2, SizeType.Percent, 1f);
            _grid.SetColumn(3, SizeType.Absolute, 60);
            panel_body.TransferContent(_grid);

            SignalSpeedRequirement req = (SignalSpeedRequirement)user.requirement;

            Label _text = LabelPresets.GetDefaultCenter(Main.data.Localization.GetTrainUI("speed"), 15);
            _text.Margin_local = new STVisual.Utility.FloatSpace(8);
            _text.Color = LabelPresets.Color_silver;
            _grid.Transfer(_text, 0, 0);

            NumberBlock _number = TextBlockPresets.GetNumber(req.speed.ToString(), 15, false);
            _number.Margin_local = new STVisual.Utility.FloatSpace(50);
            _number.min = 1;
            _number.max = 100;
            _number.use_int = true;
            _grid.Transfer(_number, 3, 0);
            _number.OnTextChange += () =>
            {
                req.speed = _number.GetInt();
            };

            Label _label_smaller = LabelPresets.GetDefaultCenter(req.smaller ? "<=" : ">=", 16);
            _label_smaller.Margin_local = new STVisual.Utility.FloatSpace(8);
            _label_smaller.Color = LabelPresets.Color_gold;
            _label_smaller.Mouse_visible = true;
            _grid.Transfer(_label_smaller, 2, 0);

            _label_smaller.OnMousePress += () =>
            {
                req.smaller = !req.smaller;
                _label_smaller.Text = req.smaller ? "<=" : ">=";
            };
            _label_smaller.OnMouseEnter += () =>
            {
                _label_smaller.SetAnimation(AnimationPresets.Zoom(1, 0.2f));
            };
            _label_smaller.OnMousePress += () =>
            {
                _label_smaller.SetAnimation(AnimationPresets.Zoom(0.8888889f, 0.2f));
            };
            _label_smaller.OnMouseRelease += () =>
            {
                _label_smaller.SetAnimation(AnimationPresets.Zoom(1, 0.2f));
            };
            _label_smaller.OnMouseLeave += () =>
            {
                _label_smaller.SetAnimation(AnimationPresets.Zoom(0.8888889f, 0.2f));
            };
        }

        private void GetDestinationBody()
        {
            panel_body.Size_local = new Vector2(0, 80);
            // Two columns: the destination dropdown filling the width and a 40-pixel locate
            // button.
            Grid _grid = new Grid(ContentRectangle.Stretched, 2, 1, SizeType.Fill);
            _grid.SetColumn(1, SizeType.Absolute, 40);
            panel_body.TransferContent(_grid);

            SignalDestinationRequirement req = (SignalDestinationRequirement)user.requirement;

            Image _outline = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_engraving);
            _outline.Mouse_visible = true;
            _grid.Transfer(_outline, 0, 0);

            // Shows the placeholder text when no station is chosen, otherwise the station's name
            // at build time.
            string text = req.destination == null ? Main.data.Localization.GetTrainUI("no_destination") : req.destination.Name;
            Label _label = LabelPresets.GetDefaultCenter(text);
            _label.Color = LabelPresets.Color_gold;
            _label.OnUpdate += () =>
            {
                // Each frame the label turns silver once the chosen station is destroyed, and
                // stays gold otherwise or when none is set.
                _label.Color = req.destination == null || !req.destination.destroyed ? LabelPresets.Color_gold : LabelPresets.Color_silver;
            };
            _grid.Transfer(_label, 0, 0);

            Image _arrow = new Image(GraphicsCollection.Icon_down);
            _arrow.Margin_local = new STVisual.Utility.FloatSpace(8);
            _arrow.horizontal_alignment = HorizontalAlignment.Right;
            _arrow.vertical_alignment = VerticalAlignment.Center;
            _grid.Transfer(_arrow, 0, 0);

            _outline.OnMousePress += () =>
            {
                OpenDestinationSelect(_outline, _arrow, _label);
            };
            _outline.OnMouseEnter += () =>
            {
                _outline.Graphics = GraphicsCollection.Panel_outline;
            };
            _outline.OnMouseLeave += () =>
            {
                _outline.Graphics = GraphicsCollection.Panel_engraving;
            };

            Button _locate = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_locate);
            _locate.OnUpdate += () =>
            {
                // Locate is enabled only while a destination is set, and pressing it moves the
                // camera to that station's position.
                _locate.Enabled = req.destination != null;
            };
            _locate.OnButtonPress += () =>
            {
                Main.World.camera.look_at_position = req.destination.position;
            };
            _locate.OnMouseStillTime += () => SelectionUITemplate.GetLocateTooltip(_locate);
            _grid.Transfer(_locate, 1, 0);
        }

        private void OpenDestinationSelect(IControl parent, Image arrow, Label label)
        {
            SignalDestinationRequirement req = (SignalDestinationRequirement)user.requirement;
            // The array is sized from stations.count and filled through stations.Invoke. Each item
            // uses the station's Global_id, which OnDestinationSelect later uses to index
            // stations.
            IdItem[] _options = new IdItem[Main.World.stations.count];
            int _i = 0;
            Main.World.stations.Invoke((StationUser station) =>
            {
                _options[_i++] = new IdItem(station.Global_id, station.Name);
            });

            Dropdown dropdown = new Dropdown(new Vector2(parent.Size_local.X, 40));
            // Uses -1 as the selected id when no destination is set.
            dropdown.SetItems(req.destination == null ? -1 : req.destination.Global_id, _options);
            // A search box is added only for lists of more than 10 stations.
            if (_options.Length > 10)
                dropdown.AddSearch();
            dropdown.PlaceBellow(parent);
            dropdown.On_select += (IdItem item) =>
            {
                OnDestinationSelect(item, label);
            };
            dropdown.On_close += () =>
            {
                arrow.Graphics = GraphicsCollection.Icon_down;
            };
            arrow.Graphics = GraphicsCollection.Icon_up;
        }

        private void OnDestinationSelect(IdItem item, Label label)
        {
            SignalDestinationRequirement req = (SignalDestinationRequirement)user.requirement;
            // Looks the station up by the Global_id stored in the item. The label takes the name
            // from the station, not from the item.
            req.destination = Main.World.stations[item.id];
            label.Text = req.destination.Name;
        }

        private void GetTypeBody()
        {
            panel_body.Size_local = new Vector2(0, 80);
            ControlCollection _collection = new ControlCollection(ContentRectangle.Stretched);
            panel_body.TransferContent(_collection);

            SignalTypeRequirement req = (SignalTypeRequirement)user.requirement;

            Image _outline = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_engraving);
            _outline.Mouse_visible = true;
            _collection.Transfer(_outline);

            Label _label = LabelPresets.GetDefaultCenter(Main.data.Localization.GetHUD(req.type.ToString()));
            _label.Color = LabelPresets.Color_gold;
            _collection.Transfer(_label);

            Image _arrow = new Image(GraphicsCollection.Icon_down);
            _arrow.Margin_local = new STVisual.Utility.FloatSpace(8);
            _arrow.horizontal_alignment = HorizontalAlignment.Right;
            _arrow.vertical_alignment = VerticalAlignment.Center;
            _collection.Transfer(_arrow);

            _outline.OnMousePress += () =>
            {
                // Passes req.type as it is at click time, so the dropdown highlights the latest
                // choice rather than the one at build time.
                OpenTypeSelect(_outline, _arrow, _label, req.type);
            };
            _outline.OnMouseEnter += () =>
            {
                _outline.Graphics = GraphicsCollection.Panel_outline;
            };
            _outline.OnMouseLeave += () =>
            {
                _outline.Graphics = GraphicsCollection.Panel_engraving;
            };
        }

        private void OpenTypeSelect(IControl parent, Image arrow, Label label, SignalTypeRequirement.TypeCondition current)
        {
            // Eight items with ids 0 to 7 cast to TypeCondition, each labelled with that value's
            // localized text.
            IdItem[] options = new IdItem[8];
            for (int i = 0; i < options.Length; i++)
            {
                options[i] = new IdItem(i, Main.data.Localization.GetHUD(((SignalTypeRequirement.TypeCondition)i).ToString()));
            }

            Dropdown dropdown = new Dropdown(new Vector2(parent.Size_local.X, 40));
            dropdown.SetItems((int)current, options);
            if (options.Length > 10)
                dropdown.AddSearch();
            dropdown.PlaceBellow(parent);
            dropdown.On_select += (IdItem item) =>
            {
                OnTypeSelect(item, label);
            };
            dropdown.On_close += () =>
            {
                arrow.Graphics = GraphicsCollection.Icon_down;
            };
            arrow.Graphics = GraphicsCollection.Icon_up;
        }

        private void OnTypeSelect(IdItem item, Label label)
        {
            SignalTypeRequirement req = (SignalTypeRequirement)user.requirement;
            req.type = (SignalTypeRequirement.TypeCondition)item.id;
            // Reuses the item's localized name, which is the same text GetTypeBody would show for
            // this type.
            label.Text = item.name;
        }

        private void GetRouteBody()
        {
            panel_body.Size_local = new Vector2(0, 80);
            ControlCollection _collection = new ControlCollection(ContentRectangle.Stretched);
            panel_body.TransferContent(_collection);

            SignalRouteRequirement req = (SignalRouteRequirement)user.requirement;

            Image _outline = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_engraving);
            _outline.Mouse_visible = true;
            _collection.Transfer(_outline);

            // Shows the route name through the requirement's Route_name.
            Label _label = LabelPresets.GetDefaultCenter(req.Route_name);
            _label.Color = LabelPresets.Color_gold;
            _collection.Transfer(_label);

            Image _arrow = new Image(GraphicsCollection.Icon_down);
            _arrow.Margin_local = new STVisual.Utility.FloatSpace(8);
            _arrow.horizontal_alignment = HorizontalAlignment.Right;
            _arrow.vertical_alignment = VerticalAlignment.Center;
            _collection.Transfer(_arrow);

            _outline.OnMousePress += () =>
            {
                OpenRouteSelect(_outline, _arrow, _label, req.route);
            };
            _outline.OnMouseEnter += () =>
            {
                _outline.Graphics = GraphicsCollection.Panel_outline;
            };
            _outline.OnMouseLeave += () =>
            {
                _outline.Graphics = GraphicsCollection.Panel_engraving;
            };
        }

        private void OpenRouteSelect(IControl parent, Image arrow, Label label, TrainData.TrainRoute current)
        {
            // Walks slot index j while counting filled entries in next, skipping null slots. Each
            // item keeps its slot index j as its id, which OnRouteSelect uses to index routes.
            IdItem[] options = new IdItem[Main.World.routes.Count];
            int next = 0;
            int j = 0;
            while (next < Main.World.routes.Count)
            {
                if (Main.World.routes[j] != null)
                {
                    // Marks with "* " the route that is currently open in the routes window.
                    if(RoutesUI.Opened && RoutesUI.Route == Main.World.routes[j])
                        options[next++] = new IdItem(j, "* " + Main.World.routes[j].name);
                    else
                        options[next++] = new IdItem(j, Main.World.routes[j].name);
                }
                j++;
            }

            Dropdown dropdown = new Dropdown(new Vector2(parent.Size_local.X, 40));
            // Highlights the current route by its Id, or nothing (-1) if none is set, then sorts
            // the items with IdItem.Smaller before the list is shown.
            dropdown.SetItems(current == null ? -1 : current.Id, options);
            dropdown.Sort(IdItem.Smaller);
            if (options.Length > 10)
                dropdown.AddSearch();
            dropdown.PlaceBellow(parent);
            dropdown.On_select += (IdItem item) =>
            {
                OnRouteSelect(item, label);
            };
            dropdown.On_close += () =>
            {
                arrow.Graphics = GraphicsCollection.Icon_down;
            };
            arrow.Graphics = GraphicsCollection.Icon_up;
        }

        private void OnRouteSelect(IdItem item, Label label)
        {
            SignalRouteRequirement req = (SignalRouteRequirement)user.requirement;
            // Reads the route from the slot index stored in the selected item.
            req.route = Main.World.routes[item.id];
            label.Text = req.route.name;
        }

        private void GetNameBody()
        {
            panel_body.Size_local = new Vector2(0, 80);
            // Two equal columns: the match-mode dropdown on the left and the name text box on the
            // right.
            Grid _grid = new Grid(ContentRectangle.Stretched, 2, 1, SizeType.Fill);
            panel_body.TransferContent(_grid);

            SignalNameRequirement req = (SignalNameRequirement)user.requirement;

            TextBlock _text = TextBlockPresets.Get(req.name, 16, true);
            _text.Margin_local = new STVisual.Utility.FloatSpace(5000);
            _grid.Transfer(_text, 1, 0);
            // Each edit of the text box writes the whole text into req.name.
            _text.OnTextChange += () =>
            {
                req.name = _text.Text;
            };

            Image _outline = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_engraving);
            _outline.Mouse_visible = true;
            _grid.Transfer(_outline, 0, 0);

            Label _label = LabelPresets.GetDefaultCenter(req.Match_text, 15);
            _label.Margin_local = new STVisual.Utility.FloatSpace(8);
            _label.Color = LabelPresets.Color_gold;
            _grid.Transfer(_label, 0, 0);

            Image _arrow = new Image(GraphicsCollection.Icon_down);
            _arrow.Margin_local = new STVisual.Utility.FloatSpace(8);
            _arrow.horizontal_alignment = HorizontalAlignment.Right;
            _arrow.vertical_alignment = VerticalAlignment.Center;
            _grid.Transfer(_arrow, 0, 0);

            _outline.OnMousePress += () =>
            {
                OpenNameSelect(_outline, _arrow, _label);
            };
            _outline.OnMouseEnter += () =>
            {
                _outline.Graphics = GraphicsCollection.Panel_outline;
            };
            _outline.OnMouseLeave += () =>
            {
                _outline.Graphics = GraphicsCollection.Panel_engraving;
            };
        }

        private void OpenNameSelect(IControl parent, Image arrow, Label label)
        {
            SignalNameRequirement req = (SignalNameRequirement)user.requirement;

            // Builds the items from the actual Match enum values, using each value's byte as the
            // id, so the ids stay correct even if the values are not 0 to n-1.
            Array _enum = typeof(SignalNameRequirement.Match).GetEnumValues();
            IdItem[] options = new IdItem[_enum.Length];
            for (int i = 0; i < _enum.Length; i++)
            {
                SignalNameRequirement.Match _match = (SignalNameRequirement.Match)_enum.GetValue(i);
                options[i] = new IdItem((byte)_match, SignalNameRequirement.GetMatchName(_match));
            }

            Dropdown dropdown = new Dropdown(new Vector2(parent.Size_local.X, 40));
            dropdown.SetItems((byte)req.match, options);
            dropdown.PlaceBellow(parent);
            dropdown.On_select += (IdItem item) =>
            {
                OnNameSelect(item, label);
            };
            dropdown.On_close += () =>
            {
                arrow.Graphics = GraphicsCollection.Icon_down;
            };
            arrow.Graphics = GraphicsCollection.Icon_up;
        }

        private void OnNameSelect(IdItem item, Label label)
        {
            SignalNameRequirement req = (SignalNameRequirement)user.requirement;
            // Converts the id back through byte to match how the ids were built, then shows the
            // requirement's own Match_text.
            req.match = (SignalNameRequirement.Match)(byte)item.id;
            label.Text = req.Match_text;
        }

        private void GetCopyBody()
        {
            SignalCopyRequirement req = (SignalCopyRequirement)user.requirement;
            var targets = req.Targets;
            // The body grows by 40 pixels per target row above a base of 80 for the add button and
            // padding; for example, 3 targets give 80 + 120 = 200.
            panel_body.Size_local = new Vector2(0, 80 + 40 * targets.Count);

            Stack _stack = new Stack(ContentRectangle.Stretched) { vertical_alignment = VerticalAlignment.Center };
            panel_body.TransferContent(_stack);

            // One numbered marker per target, drawn at the target signal in the world. Its number
            // (i + 1) matches the "1.", "2." labels in the rows.
            RouteTracerText[] _users = new RouteTracerText[targets.Count];

            for (int i = 0; i < targets.Count; i++)
            {
                _stack.Transfer(GetCopySignal(req, targets[i].Signal, i));
                _users[i] = RouteTracerText.Create((i + 1).ToString(), targets[i].Signal.position);
                _users[i].color = LabelPresets.Color_silver;
                // Markers are not destroyed on their own, so the stack's close handler below must
                // destroy them.
                _users[i].auto_destroy = false;
            }

            // Runs when ChangeBody closes this body or the window closes. Setting _users to null
            // prevents a second close from destroying the markers twice.
            _stack.OnClose += () =>
            {
                if (_users != null)
                {
                    foreach (RouteTracerText tracer_user in _users)
                    {
                        tracer_user.Destroy();
                    }
                }
                _users = null;
            };

            Button _button = ButtonPresets.Text(new ContentRectangle(0, 0, 0, 40), Main.data.Localization.GetHUD("add_target"));
            _button.horizontal_alignment = HorizontalAlignment.Stretch;
            _button.Margin_local = new STVisual.Utility.FloatSpace(0, 16, 0, 0);
            _button.OnButtonPress += () =>
            {
                AddSignal(_button);
            };
            _stack.Transfer(_button);
        }

        private void AddSignal(IControl parent)
        {
            // Clears any earlier pick first. The remove-then-add order stops this window from
            // holding two registrations in the world's left-click actions.
            CloseArrow();
            Main.World.Mouse_left_action.Remove(this);
            // Registers SelectAction for the next world click and CloseArrow as the second
            // callback.
            Main.World.Mouse_left_action.Add(this, SelectAction, CloseArrow);
            // The selection arrow starts at the add button and goes on the tooltip layer.
            arrow = new SelectionArrow(GraphicsCollection.Selection_arrow.draw_sprites[0], parent);
            Main.ui_tooltip.Transfer(arrow);
        }

        private void SelectAction()
        {
            SignalCopyRequirement req = (SignalCopyRequirement)user.requirement;
            // Takes the signal nearest to the mouse's world position, or null when there is none.
            RailSignalUser signal = GetSignal();
            if(signal != null)
            {
                Defaults.sound_select.PlayUI();
                // A signal already in the list plays the error sound after the select sound and is
                // not added again.
                if (req.Targets.Contains(_s => _s.Signal == signal))
                {
                    Defaults.sound_error.PlayUI();
                }
                else
                {
                    req.Add(signal);
                    // Rebuilds the body so the new target gets its row and world marker.
                    ChangeBody();
                }
            }
            else
            {
                Defaults.sound_error.PlayUI();
            }
            // Marks a fresh left press as handled, so later checks for Pressed in this frame, such
            // as AutoClose, do not also act on the click.
            if (Main.mouse.left == STMG.Utility.KeyState.Pressed)
                Main.mouse.left = STMG.Utility.KeyState.Handled;

            // A pick is one-shot: the action is unregistered and the arrow closed whether or not a
            // signal was added.
            Main.World.Mouse_left_action.Remove(this);
            CloseArrow();
        }

        private RailSignalUser GetSignal()
        {
            return RemoveRailSignal.GetClosestSignal(Main.mouse.mouse_world);
        }

        private void CloseArrow()
        {
            // Checks Main.World for null because this also runs from the window's close handler.
            if(Main.World != null)
                Main.World.Mouse_left_action.Remove(this);

            if(arrow != null)
            {
                // Restores full opacity and mouse input on the window, unless it is already fading
                // out.
                if (main_grid != null && !main_grid.Closing)
                {
                    main_grid.Opacity = 1;
                    main_grid.Mouse_visible = true;
                }
                arrow.Close(false);
                arrow = null;
            }
        }

        private IControl GetCopySignal(SignalCopyRequirement req, RailSignalUser signal, int id)
        {
            // Four columns: a 40-pixel row number, the status text filling the rest, and 40-pixel
            // locate and remove buttons.
            Grid _grid = new Grid(new ContentRectangle(0, 0, 0, 40), 4, 1, SizeType.Fill) { horizontal_alignment = HorizontalAlignment.Stretch };
            _grid.SetColumn(0, SizeType.Absolute, 40);
            _grid.SetColumn(2, SizeType.Absolute, 40);
            _grid.SetColumn(3, SizeType.Absolute, 40);

            Label _number = LabelPresets.GetDefaultCenter((id + 1).ToString() + ".");
            _number.Color = LabelPresets.Color_silver;
            _grid.Transfer(_number, 0, 0);

            Label _label = LabelPresets.GetDefault(GetSignalText(signal));
            _label.vertical_alignment = VerticalAlignment.Center;
            _label.Color = LabelPresets.Color_silver;
            _grid.Transfer(_label, 1, 0);
            // Each frame reads the train on the segment in front of the target signal. It shows
            // "reserved" with the train name if that train is the requirement's Reserved train,
            // red "failed" if some other train holds the segment, and "unreserved" if there is no
            // train.
            _label.OnUpdate += () =>
            {
                // Resets the color first so that a red left over from an earlier frame does not
                // persist.
                _label.Color = LabelPresets.Color_silver;
                Train _train = signal.GetFrontConnection().signal_segment.Train;
                if(_train != null)
                {
                    if(req.Reserved == _train)
                    {
                        _label.Text = Main.data.Localization.GetHUD("signal_reserved").Replace("{train}", _train.name);
                    }
                    else
                    {
                        _label.Text = Main.data.Localization.GetHUD("signal_failed");
                        _label.Color = LabelPresets.Color_red;
                    }
                }
                else
                {
                    _label.Text = Main.data.Localization.GetHUD("signal_unreserved");
                }
            };

            Button _locate = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_locate);
            _locate.OnButtonPress += () =>
            {
                Main.World.camera.look_at_position = signal.position;
            };
            _grid.Transfer(_locate, 2, 0);

            Button _remove = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_destroy);
            _grid.Transfer(_remove, 3, 0);
            _remove.OnButtonPress += () =>
            {
                // Removing a target rebuilds the body, so rows are renumbered and the markers are
                // recreated.
                req.Remove(signal);
                ChangeBody();
            };

            return _grid;
        }

        /// <summary>
        /// Gives the row's first text before its per-frame update runs; any train on the segment
        /// counts as reserved here, without the Reserved check.
        /// </summary>
        private string GetSignalText(RailSignalUser signal)
        {
            Train _train = signal.GetFrontConnection().signal_segment.Train;
            if (_train != null)
            {
                return Main.data.Localization.GetHUD("signal_reserved").Replace("{train}", _train.name);
            }
            return Main.data.Localization.GetHUD("signal_unreserved");
        }

        private void GetEmptyBody()
        {
            panel_body.Size_local = new Vector2(0, 80);
            Label _label = LabelPresets.GetDefaultBoldCenter(Main.data.Localization.GetHUD("no_settings"));
            // The placeholder text is white at 20 percent opacity.
            _label.Color = Color.White * 0.2f;
            panel_body.TransferContent(_label);
        }

        private void GetSelection()
        {
            // The requirement-kind selector is a 50-pixel paper panel. Because it is added to the
            // collection last, UpdateSize places it at the top.
            Panel _panel = new Panel(new ContentRectangle(0, 0, 0, Height_selection), GraphicsCollection.Panel_paper);
            _panel.horizontal_alignment = HorizontalAlignment.Stretch;
            _panel.use_multi_texture = true;
            collection.Transfer(_panel);

            // The tooltip reads the kind at hover time, so it follows later changes of kind.
            _panel.OnMouseStillTime += () => GetRequirementTooltips(_panel, user.requirement.Requirement);

            ControlCollection _collection = new ControlCollection(ContentRectangle.Stretched);
            _panel.TransferContent(_collection);

            Image _outline = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_engraving);
            _collection.Transfer(_outline);

            string text = Main.data.Localization.GetHUD(user.requirement.Requirement.ToString());
            Label _label = LabelPresets.GetDefaultCenter(text);
            _label.Color = LabelPresets.Color_gold;
            // Kept in fields so OpenRequirement can flip the arrow and OnRequirementSelect can
            // rename the label.
            label_requirement = _label;
            _collection.Transfer(_label);

            arrow_requirement = new Image(GraphicsCollection.Icon_down);
            arrow_requirement.Margin_local = new STVisual.Utility.FloatSpace(8);
            arrow_requirement.horizontal_alignment = HorizontalAlignment.Right;
            arrow_requirement.vertical_alignment = VerticalAlignment.Center;
            _collection.Transfer(arrow_requirement);

            _panel.OnMousePress += () =>
            {
                OpenRequirement(_panel);
            };
            _panel.OnMouseEnter += () =>
            {
                _outline.Graphics = GraphicsCollection.Panel_outline;
            };
            _panel.OnMouseLeave += () =>
            {
                _outline.Graphics = GraphicsCollection.Panel_engraving;
            };
        }

        private void OpenRequirement(IControl parent)
        {
            // Ten items with ids 0 to 9 cast to SignalRequirement. Each item gets a tooltip
            // callback that captures its own req, because req is declared inside the loop body.
            IdItem[] options = new IdItem[10];
            for (int i = 0; i < options.Length; i++)
            {
                SignalRequirement req = (SignalRequirement)i;
                options[i] = new IdItem(i, Main.data.Localization.GetHUD(req.ToString()), (IControl c) => GetRequirementTooltips(c, req));
            }

            Dropdown dropdown = new Dropdown(parent.Size_local);
            dropdown.SetItems((int)user.requirement.Requirement, options);
            dropdown.PlaceBellow(parent);
            dropdown.On_select += OnRequirementSelect;
            dropdown.On_close += () =>
            {
                arrow_requirement.Graphics = GraphicsCollection.Icon_down;
            };
            arrow_requirement.Graphics = GraphicsCollection.Icon_up;
        }

        private void GetRequirementTooltips(IControl control, SignalRequirement req)
        {
            // Looks up the title under the kind's name and the description under the same name
            // plus "_info".
            TooltipPreset preset = TooltipPreset.GetAdvanced(Main.data.Localization.GetHUD(req.ToString()), 0);
            preset.AddDescription(Main.data.Localization.GetHUD(req.ToString() + "_info"));
            preset.AddToControlRight(control);
        }

        private void OnRequirementSelect(IdItem item)
        {
            SignalRequirement req = (SignalRequirement)item.id;
            // Saves the weight and flag before the requirement is replaced, then copies them onto
            // the new object, so they survive a change of kind.
            int weight = user.requirement.Weight;
            SignalFlag flag = user.requirement.Flag;
            // Every choice creates a new requirement, even the current kind, so that kind's other
            // settings (tiles, route, targets and so on) start fresh. The copy kind is the only
            // one given the signal itself.
            switch (req)
            {
                case SignalRequirement.Length:
                    user.requirement = new SignalLengthRequirement();
                    break;
                case SignalRequirement.Speed:
                    user.requirement = new SignalSpeedRequirement();
                    break;
                case SignalRequirement.Destination:
                    user.requirement = new SignalDestinationRequirement();
                    break;
                case SignalRequirement.Type:
                    user.requirement = new SignalTypeRequirement();
                    break;
                case SignalRequirement.Weight:
                    user.requirement = new SignalWeightRequirement();
                    break;
                case SignalRequirement.Recalculate:
                    user.requirement = new SignalRecalculateRequirement();
                    break;
                case SignalRequirement.Multidrive:
                    user.requirement = new SignalMultiDriveRequirement();
                    break;
                case SignalRequirement.Route:
                    user.requirement = new SignalRouteRequirement();
                    break;
                case SignalRequirement.Name:
                    user.requirement = new SignalNameRequirement();
                    break;
                case SignalRequirement.Copy:
                    user.requirement = new SignalCopyRequirement(user);
                    break;
            }
            user.requirement.Weight = weight;
            user.requirement.Flag = flag;

            label_requirement.Text = Main.data.Localization.GetHUD(req.ToString());

            // Rebuilds the body for the new subtype; the builders' casts depend on this object
            // having just been created to match.
            ChangeBody();
        }

        private void GetHeader()
        {
            Panel _panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_leather_header);
            _panel.use_multi_texture = true;
            main_grid.Transfer(_panel, 0, 0);
            // Pressing the header records the grab offset, and holding it moves the window.
            _panel.OnMousePress += StartWindowDrag;
            _panel.OnMouseHold += WindowDrag;

            ControlCollection _collection = new ControlCollection(ContentRectangle.Stretched);
            _panel.TransferContent(_collection);

            Label _label = LabelPresets.GetDefaultBoldCenter(Main.data.Localization.GetHUD("requirement"), 20);
            _label.Color = LabelPresets.Color_gold;
            _collection.Transfer(_label);

            // Close fades the window out; its close handler then runs CloseArrow.
            Button _button = ButtonPresets.EngravingIcon(new ContentRectangle(0, 0, 42, 32), GraphicsCollection.Icon_close);
            _button.horizontal_alignment = HorizontalAlignment.Right;
            _button.vertical_alignment = VerticalAlignment.Bottom;
            _button.Margin_local = new STVisual.Utility.FloatSpace(5, 15, 5, 6);
            _collection.Transfer(_button);
            _button.OnButtonPress += Close;
            _button.OnMouseStillTime += () => RoutesUI.GetCloseTooltip(_button);
        }

        private void AutoClose()
        {
            // Closes on a left or right press that lands neither on this signal nor on any UI.
            if ((Main.mouse.left == STMG.Utility.KeyState.Pressed || Main.mouse.right == STMG.Utility.KeyState.Pressed)
                && Main.World.selected.Hover != user && !Main.mouse.on_ui)
            {
                // Clears the update handlers so AutoClose does not call Close again during the
                // fade-out.
                main_grid.OnUpdate.Clear();
                Close();
            }
        }

        private void StartWindowDrag()
        {
            ContentRectangle rect = main_grid.Parent.GetRectangleGlobal();
            // Offset of the mouse from the window's corner in parent space. For example, with the
            // parent at (0,0), the window at (300,100) and the mouse at (320,110), the offset is
            // (20,10).
            drag_offset = main_grid.Ui.Mouse.Position.ToVector2() - rect.global.Location - main_grid.Location_local;
        }

        private void WindowDrag()
        {
            var rect = main_grid.Parent.GetRectangleGlobal();
            // Moves the window so the grab point stays under the cursor. With offset (20,10) and
            // the mouse at (400,150), the window moves to (380,140).
            Vector2 drag_offset_local = main_grid.Ui.Mouse.Position.ToVector2() - rect.global.Location - drag_offset;
            main_grid.Location_local = drag_offset_local;
        }

        private void GetTrim()
        {
            Image _panel = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_trim);
            // The trim image is placed in the same cell as the collection and added after it.
            main_grid.Transfer(_panel, 0, 1, 1, 1);
        }
    }
}
