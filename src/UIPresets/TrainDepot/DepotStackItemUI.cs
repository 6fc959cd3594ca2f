/*
 * Builds and drives one row in a train-depot or train-spawner queue list, showing a queued train
 * (a TrainQueueItem) as a strip of wagon sprites, a route label and a column of action buttons.
 * The constructors build the control tree in a fixed order and then hook Update to the row's
 * per-frame OnUpdate, which keeps the problem icon, the deploy state, the colour and the route
 * label in step with the item. Wagon edits (detach by drag, attach, flip, duplicate, sell, lock
 * cargo) change both Item.wagons and wagon_sprites at the same index, so the two lists stay
 * aligned. Every handler checks whether the owner is a depot or a spawner, and several actions
 * exist only for depots.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STMG.UI.Utility;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Goods;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.Debug;
using Sweet_Transit.UIPresets.SmartTools;
using Sweet_Transit.UIPresets.TrainAndRoute;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;

namespace Sweet_Transit.UIPresets.TrainDepot; 

internal class DepotStackItemUI {
	/// <summary>
	/// Scale applied to every wagon sprite in the strip.
	/// </summary>
	public const float Wagons_zoom = 0.4f;

	public TrainQueueItem Item { get; private set; }
	public IControl Main_control => main_control;

	/// <summary>
	/// Holds either a TrainDepotUI or a TrainSpawnerUI. The Depot and Spawner casts below give null
	/// for the other type, and code picks its branch by testing Depot for null.
	/// </summary>
	private object user;
	private Grid main_control;
	internal ControlCollection wagons;
	/// <summary>
	/// Kept index-aligned with Item.wagons: wagon_sprites[i] draws Item.wagons[i]. GetId relies on
	/// this to map a sprite back to its wagon.
	/// </summary>
	internal GrowArray<WagonSprite> wagon_sprites;
	private Label label_route;
	private Image problem;
	private bool selected;

	private TrainDepotUI Depot => user as TrainDepotUI;
	private TrainSpawnerUI Spawner => user as TrainSpawnerUI;

	/// <summary>
	/// The build order matters. GetInfo and GetWagons transfer into main_control, and Update reads
	/// label_route and problem, which only exist once GetInfo and GetWagons have run.
	/// </summary>
	public DepotStackItemUI(TrainQueueItem item, TrainDepotUI user) {
		this.user = user;
		Item = item;

		GetMainControl();
		GetInfo();
		GetWagons();
		Update();

		main_control.OnUpdate += Update;
	}

	public DepotStackItemUI(TrainQueueItem item, TrainSpawnerUI user) {
		this.user = user;
		Item = item;

		GetMainControl();
		GetInfo();
		GetWagons();
		Update();

		main_control.OnUpdate += Update;
	}

	#region temp_wagons

	/// <summary>
	/// Clears the strip and rebuilds a sprite for each wagon, laid left to right with the running
	/// width. Clear also drops the problem icon and outline, so both are added back at the end. On
	/// the first call, from GetWagons, problem is still null and is added afterwards by GetWagons.
	/// </summary>
	public void PopulateWagons() {
		wagons.Clear();

		wagon_sprites = new GrowArray<WagonSprite>(Item.wagons.Count + 1);

		float width = 0;
		for (int i = 0; i < Item.wagons.Count; i++) {
			wagon_sprites.Add(CreateSprite(i, ref width));
		}

		float x = wagons.Location_local.X;
		x = Math.Clamp(wagons.Location_local.X + x, wagons.Parent.Size_local.X / wagons.Zoom_local - wagons.Size_local.X, 0);
		wagons.Location_local = new Vector2(x, 0);
		
		if (TrainPresetUI.Opened) {
			TrainPresetUI.main.UpdatePrice();
		}
		
		if (problem != null) {
			wagons.Transfer(problem);
		}

		if (selected) {
			Image outline = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_outline);
			wagons.Transfer(outline);
			wagons.MoveToBottom(outline);
		}
	}
	/// <summary>
	/// Does nothing when the state is unchanged, so repeated calls never stack outlines.
	/// Deselecting rebuilds the whole strip, since that is the way the outline image is removed.
	/// </summary>
	public void MarkSelected(bool selected) {
		if (this.selected == selected) {
			return;
		}
		this.selected = selected;

		if (selected) {
			Image outline = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_outline);
			wagons.Transfer(outline);
			wagons.MoveToBottom(outline);
		} else {
			PopulateWagons();
		}
	}

	/// <summary>
	/// Animates every sprite to its packed x position, leaving a gap of space.Y pixels before index
	/// space.X. Example: widths 30, 40, 50 with space (1, 40) give targets 0, 70 and 110.
	/// Point.Zero leaves no gap, because the extra width is zero.
	/// </summary>
	public void RearrangeWagons(Point space) {
		float last = 0;
		for (int i = 0; i < wagon_sprites.Count; i++) {
			if (space.X == i) {
				last += space.Y;
			}

			wagon_sprites[i].main_control.SetAnimation(AnimationPresets.Location(new Vector2(last, 0), 0.2f));
			last += wagon_sprites[i].main_control.Size_local.X;
		}
	}

	/// <summary>
	/// Inserts the dropped wagon at item.Id into both lists, keeping them aligned. Handlers are set
	/// up again because DetatchItem cleared them when the drag began.
	/// </summary>
	internal void AttachItem(WagonDragItem item) {
		Item.deploy = false;
		wagon_sprites.Add(item.Sprite, item.Id);
		Item.wagons.Add(item.Item, item.Id);

		SetUpWagonSprite(item.Sprite);

		RearrangeWagons(Point.Zero);

		if (TrainPresetUI.Opened) {
			TrainPresetUI.main.UpdatePrice();
		}
	}

	/// <summary>
	/// Places the new sprite at the current width and advances width by its size, so successive
	/// calls lay the wagons end to end.
	/// </summary>
	public WagonSprite CreateSprite(int i, ref float width) {
		WagonSprite sprite = CreateSprite(Item.wagons[i]);
		sprite.main_control.Location_local = new Vector2(width, 0);

		width += sprite.main_control.Size_local.X;

		SetUpWagonSprite(sprite);
		return sprite;
	}
	/// <summary>
	/// Sprites take all mouse buttons and do not pass the mouse through, so presses and holds on a
	/// wagon reach the handlers from SetUpWagonSprite rather than the row behind it.
	/// </summary>
	private WagonSprite CreateSprite(WagonItem item) {
		WagonSprite sprite = new WagonSprite(item, -1);

		sprite.main_control.vertical_alignment = VerticalAlignment.Top;
		sprite.main_control.Zoom_local = Wagons_zoom;
		sprite.main_control.snaps_to_pixel = true;

		wagons.Transfer(sprite.main_control);

		sprite.main_control.mouse_pass = false;
		sprite.main_control.button = MouseButton.All;

		return sprite;
	}
	/// <summary>
	/// Starts dragging a wagon out of the stack. The sprite is removed from wagon_sprites first,
	/// and a gap is then opened at its old index, so the remaining sprites stay put until the drop.
	/// </summary>
	private void DetatchItem(WagonSprite sprite) {
		int id = GetId(sprite);
		if (id == -1 || !Item.can_remove) {
			return;
		}

		Item.deploy = false;
		wagon_sprites.RemoveAt(id);

		// The sprite now belongs to the drag item, so this stack's handlers are removed to keep it
		// from acting on wagon indices that no longer match.
		sprite.main_control.OnMouseStillTime.Clear();
		sprite.main_control.OnMouseWheel.Clear();
		sprite.main_control.OnMouseHold.Clear();
		sprite.main_control.OnMousePress.Clear();

		// Built before Item.wagons.Remove because it reads the wagon at id.
		WagonDragItem drag_item = new WagonDragItem(this, id, Item.wagons[id], sprite);

		RearrangeWagons(new Point(id, (int)sprite.main_control.Size_local.X));
		Item.wagons.Remove(id);

		Depot.StartDrag(drag_item);
	}

	private void SetUpWagonSprite(WagonSprite sprite) {
		// Each handler re-resolves the index through GetId at call time, since wagons may have
		// been added or removed since set-up. A negative id means the sprite has left this stack.
		sprite.main_control.OnMouseStillTime += () => {
			int sprite_id = GetId(sprite);
			if (sprite_id < 0) {
				return;
			}

			TrainStatsTooltip.GetInfo(sprite.main_control, Item.wagons[sprite_id].entity);
		};

		sprite.main_control.OnMouseWheel += () => {
			if (Depot != null) {
				Depot.items_scroll.ScrollVerticalWithWheel();
			} else {
				Spawner.items_scroll.ScrollVerticalWithWheel();
			}
		};

		if (Depot != null) {
			sprite.main_control.OnMousePress += () => {
				OpenWagonSettings(sprite);
			};
		}
		
		// Middle-hold drag-scrolls the list. Left-hold without Ctrl starts a wagon drag, but only
		// in a depot. Ctrl with the left button is left to OpenWagonSettings as duplicate.
		sprite.main_control.OnMouseHold += () => {
			if (Main.ui.Mouse.Button == MouseButton.Middle) {
				if (Depot != null) {
					Depot.Scroll();
				} else {
					Spawner.items_scroll.ScrollVerticalWithMouseObject();
				}
			} else if (Main.ui.Mouse.Button == MouseButton.Left && !Main.keys.Ctrl) {
				if (Depot != null) {
					DetatchItem(sprite);
				}
			}
		};
	}
	/// <summary>
	/// Ctrl with the left button duplicates and Ctrl with the right button sells, straight away. A
	/// plain right press opens a context menu. The menu ids (0 flip, 4 duplicate, 1 sell, 2
	/// passenger lock, 3 goods lock) are what UpdateWagon switches on, not positions in the list.
	/// </summary>
	private void OpenWagonSettings(WagonSprite sprite) {
		int id = GetId(sprite);
		if (id == -1 || !Item.can_remove) {
			return;
		}

		if (Main.keys.Ctrl) {
			if (Main.ui.Mouse.Button == MouseButton.Left) {
				Defaults.sound_button_press.PlayUI();
				Duplicate(id);
			} else if (Main.ui.Mouse.Button == MouseButton.Right) {
				Sell(id);
			}
			return;
		}

		if (Main.ui.Mouse.Button != MouseButton.Right) {
			return;
		}

		GrowArray<IdItem> items = new GrowArray<IdItem>(5);
		items.Add(new IdItem(0, Main.data.Localization.GetGeneral("flip")));
		items.Add(new IdItem(4, Main.data.Localization.GetGeneral("duplicate")));
		items.Add(new IdItem(1, Main.data.Localization.GetGeneral("sell")));

		// A lock choice is offered only when the wagon has more than one container of that kind,
		// since there is nothing to choose between otherwise.
		if (Item.wagons[id].entity.Passengers.Length > 1) {
			items.Add(new IdItem(2, Main.data.Localization.GetTrainUI("lock_people")));
		}
		if (Item.wagons[id].entity.Cargo.Length > 1) {
			items.Add(new IdItem(3, Main.data.Localization.GetTrainUI("lock_goods")));
		}

		Dropdown dropdown = new Dropdown(new Vector2(40, 40));
		dropdown.SetItems(-1, items.ToArray());
		dropdown.PlaceBellow(sprite.main_control);
		dropdown.On_select += item => UpdateWagon(item, sprite, dropdown.Main_control);
	}
	/// <summary>
	/// The index is looked up again because the stack may have changed while the menu was open.
	/// </summary>
	private void UpdateWagon(IdItem item, WagonSprite sprite, IControl dropdown) {
		int _id = GetId(sprite);
		if (_id == -1) {
			return;
		}

		float width = sprite.main_control.Location_local.X;
		switch (item.id) {
			// Flipping swaps in a fresh sprite at the old sprite's x, so the width passed by ref
			// starts at that location rather than at zero.
			case 0:
				Item.wagons.Flip(_id);
				sprite.main_control.CloseWithAnimation();
				wagon_sprites[_id] = CreateSprite(_id, ref width);

				if (TrainPresetUI.Opened) {
					TrainPresetUI.main.UpdatePrice();
				}
				break;
			case 1:
				Sell(_id);
				break;
			// Builds a submenu of the wagon's passenger types, preselecting the locked type if
			// there is one. A "clear" entry with id -1 is added only when a lock exists, and
			// SetPeopleLock treats -1 as removing the lock.
			case 2: {
				PeopleContainerEntity[] containers = Item.wagons[_id].entity.Passengers;
				GrowArray<IdItem> items = new GrowArray<IdItem>(containers.Length);

				int id = -1;
				for (int i = 0; i < containers.Length; i++) {
					if (Item.wagons[_id].ContainsPassengerLock(containers[i].People.Entity.Type_id)) {
						id = containers[i].People.Entity.Type_id;
					}

					items.Add(new IdItem(containers[i].People.Entity.Type_id, containers[i].People.Entity.Translated_name));
				}

				if (Item.wagons[_id].People_lock != null) {
					items.Add(new IdItem(-1, Main.data.Localization.GetGeneral("clear")));
				}

				Dropdown dropdown1 = new Dropdown(new Vector2(40, 40));
				dropdown1.SetItems(id, items.ToArray());
				dropdown1.PlaceRight(dropdown, item.control);
				dropdown1.On_select += (a) => SetPeopleLock(a, _id);
				break;
			}
			// Same as the passenger case, but the menu ids are the goods' Threshold_id values, and
			// the preselection compares the lock with each container's goods entity.
			case 3: {
				GoodsContainerEntity[] containers = Item.wagons[_id].entity.Cargo;
				GrowArray<IdItem> items = new GrowArray<IdItem>(containers.Length);

				int id = -1;
				for (int i = 0; i < containers.Length; i++) {
					if (Item.wagons[_id].Goods_lock == containers[i].Goods.Entity) {
						id = containers[i].Goods.Entity.Threshold_id;
					}

					items.Add(new IdItem(containers[i].Goods.Entity.Threshold_id, containers[i].Goods.Entity.Translated_name));
				}

				if (Item.wagons[_id].Goods_lock != null) {
					items.Add(new IdItem(-1, Main.data.Localization.GetGeneral("clear")));
				}

				Dropdown dropdown1 = new Dropdown(new Vector2(40, 40));
				dropdown1.SetItems(id, items.ToArray());
				dropdown1.PlaceRight(dropdown, item.control);
				dropdown1.On_select += (a) => SetGoodsLock(a, _id);
				break;
			}
			case 4:
				Duplicate(_id);
				break;
		}
	}

	/// <summary>
	/// Charges the build cost of a copy of the wagon and plays the error sound without changes if
	/// the cost is not valid. The copy's sprite starts at the source wagon's location and is handed
	/// to a WagonDragItem targeted at id + 1, just after the source.
	/// </summary>
	private void Duplicate(int id) {
		BuildCost cost = new BuildCost();
		cost.AddBuildCost(Item.wagons[id].entity);
		cost.Update();

		if (!cost.Valid) {
			Defaults.sound_error.PlayUI();
			return;
		}
		cost.ApplyCost();

		WagonSprite sprite = CreateSprite(Item.wagons[id]);
		sprite.main_control.Location_local = wagon_sprites[id].main_control.Location_local;
		sprite.main_control.TryUpdateSize();
		
		WagonDragItem item = new WagonDragItem(this, id + 1, Item.wagons[id], sprite);
		item.Update(Depot);
	}
	/// <summary>
	/// Charges the removal cost, then drops the wagon from both lists at the same index and packs
	/// the strip closed with no gap.
	/// </summary>
	private void Sell(int id) {
		BuildCost cost = new BuildCost();
		cost.AddRemoveCost(Item.wagons[id].entity);
		cost.Update();

		if (!cost.Valid) {
			Defaults.sound_error.PlayUI();
			return;
		}
		cost.ApplyCost();

		wagon_sprites[id].main_control.CloseWithAnimation();
		wagon_sprites.RemoveAt(id);

		Defaults.sound_sell.PlayUI();
		Item.wagons.Remove(id);

		RearrangeWagons(Point.Zero);

		if (TrainPresetUI.Opened) {
			TrainPresetUI.main.UpdatePrice();
		}
	}

	/// <summary>
	/// The passenger lock is stored as a one-element byte array of the type id, so a type id that
	/// does not fit in a byte is truncated by the cast.
	/// </summary>
	private void SetPeopleLock(IdItem item, int id) {
		if (item.id == -1) {	// clear
			Item.wagons.SetPassengers(id, null);
		} else {
			Item.wagons.SetPassengers(id, new byte[1] { (byte)item.id });
		}
		wagon_sprites[id].SetLock(Item.wagons[id].People_lock, Item.wagons[id].Goods_lock);


		if (TrainPresetUI.Opened) {
			TrainPresetUI.main.UpdatePrice();
		}
	}
	/// <summary>
	/// The chosen menu id is used directly as the index into Main.data.Goods.
	/// </summary>
	private void SetGoodsLock(IdItem item, int id) {
		if (item.id == -1) {	// clear
			Item.wagons.SetGoods(id, null);
		} else {
			Item.wagons.SetGoods(id, Main.data.Goods[item.id]);
		}
		wagon_sprites[id].SetLock(Item.wagons[id].People_lock, Item.wagons[id].Goods_lock);

		if (TrainPresetUI.Opened) {
			TrainPresetUI.main.UpdatePrice();
		}
	}

	/// <summary>
	/// Linear reference search, so the index is valid only until wagon_sprites is next changed.
	/// </summary>
	private int GetId(WagonSprite sprite) {
		for (int i = 0; i < wagon_sprites.Count; i++) {
			if (wagon_sprites[i] == sprite) {
				return i;
			}
		}

		return -1;
	}
	#endregion

	/// <summary>
	/// Runs every frame. An empty item is removed from the depot queue only when no mouse button is
	/// down, so a wagon being dragged out of its last slot does not delete the row mid-drag. In a
	/// spawner the empty item is left in place.
	/// </summary>
	private void Update() {
		if (Item.wagons.Count == 0 && Main.ui.Mouse.Button == MouseButton.None && Main.mouse.left == KeyState.Up) {
			if (Depot != null) {
				Depot.user.queue.Remove(Item);
			}
			return;
		}
		
		// When the train cannot deploy, the icon is shown and brought to the top, and deploy is
		// forced off, so a train never stays armed while it is invalid.
		if (CanDeploy()) {
			problem.Mouse_visible = false;
			problem.Opacity = 0;
		} else {
			problem.Mouse_visible = true;
			problem.Opacity = 1;
			problem.Color = WorldProblemIcons.GetColor();
			Item.deploy = false;
			wagons.MoveToTop(problem);
		}

		UpdateColor();

		if (Item.route != null) {
			label_route.Text = Item.route.name;
		} else {
			label_route.Text = Main.data.Localization.GetTrainUI("no_route");
		}
		// Shrinks long route names to fit 300 pixels, never above 8/9. Example: a text width of
		// 450 gives a zoom of 300/450, about 0.67.
		label_route.Zoom_local = MathHelper.Min(8 / 9f, 300 / label_route.GetSizeTextAbs.X);
	}

	/// <summary>
	/// The item's own colour wins, then the route colour, then white. Transparent marks "no item
	/// colour".
	/// </summary>
	private void UpdateColor() {
		Color color;
		if (Item.color != Color.Transparent) {
			color = Item.color;
		} else if (Item.route != null) {
			color = Item.route.color;
		} else {
			color = Color.White;
		}

		for (int i = 0; i < wagon_sprites.Count; i++) {
			wagon_sprites[i].SetColor(color);
		}
	}

	/// <summary>
	/// Two columns: column 0 (relative) holds the wagon strip, and column 1 is a fixed 350-pixel
	/// info panel. The row is 77 units high and starts fully transparent. Closing fades it out over
	/// 0.2 seconds.
	/// </summary>
	private void GetMainControl() {
		main_control = new Grid(new ContentRectangle(0, 0, 0, 77, 1), 2, 1, SizeType.Relative);
		main_control.horizontal_alignment = HorizontalAlignment.Middle;
		main_control.Margin_local = new FloatSpace(10, 4);
		main_control.Opacity = 0;
		
		main_control.SetColumn(1, SizeType.Absolute, 350);

		Panel panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey);
		panel.use_multi_texture = true;
		panel.Mouse_visible = false;

		main_control.Transfer(panel, 1, 0);

		main_control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
	}
	/// <summary>
	/// The scissored container clips the wagon strip to column 0, so long trains do not draw over
	/// the info panel.
	/// </summary>
	private void GetWagons() {
		ControlContainer container = new ControlContainer(ContentRectangle.Stretched);
		container.Use_scissors = true;
		container.mouse_pass = true;

		main_control.Transfer(container, 0, 0);

		wagons = new ControlCollection(ContentRectangle.Stretched);
		container.TransferContent(wagons);

		PopulateWagons();

		problem = new Image(GraphicsCollection.Icon_problems);
		problem.horizontal_alignment = HorizontalAlignment.Right;
		problem.vertical_alignment = VerticalAlignment.Top;
		problem.Margin_local = new FloatSpace(8);
		problem.Opacity = 0;
		
		wagons.Transfer(problem);

		if (Depot != null) {
			problem.OnMouseHold += Depot.Scroll;
			problem.OnMouseWheel += Depot.items_scroll.ScrollVerticalWithWheel;
		} else {
			problem.OnMouseHold += Spawner.items_scroll.ScrollVerticalWithMouseObject;
			problem.OnMouseWheel += Spawner.items_scroll.ScrollVerticalWithWheel;
		}
		problem.OnMouseStillTime += GetProblemTooltip;
	}
	private void GetInfo() {
		// A depot row has five columns (deploy, edit, down, up, settings) and a spawner row has
		// four (deploy, down, up, close). Row 1 holds the route selector across all columns.
		Grid grid = new Grid(ContentRectangle.Stretched, Depot == null ? 4 : 5, 2, SizeType.Relative);
		grid.button = MouseButton.Middle;
		
		main_control.Transfer(grid, 1, 0);

		// Column 0 is kept for the deploy button, which is added last.
		int counter = 1;
		if (Depot != null) {
			grid.OnMouseHold += Depot.Scroll;
			grid.OnMouseWheel += Depot.items_scroll.ScrollVerticalWithWheel;
		} else {
			grid.OnMouseHold += Spawner.items_scroll.ScrollVerticalWithMouseObject;
			grid.OnMouseWheel += Spawner.items_scroll.ScrollVerticalWithWheel;
		}

		grid.OnMouseStillTime += () => {
			GetDeplyTooltip(grid);
		};

		if (Depot != null) {
			Button button_edit = GetButton(GraphicsCollection.Icon_pencil);
			grid.Transfer(button_edit, counter++, 0);

			button_edit.OnMouseStillTime += () => {
				GetEditTooltip(button_edit);
			};

			button_edit.OnButtonPress += () => Depot.SelectStack(this);
			button_edit.OnUpdate += () => {
				// Edit is disabled while this row is already the selected stack.
				button_edit.Enabled = !selected;
			};

			button_edit.SetTag(16);
		}

		// down
		Button button_down = GetButton(GraphicsCollection.Icon_down);
		grid.Transfer(button_down, counter++, 0);
		button_down.OnMouseStillTime += () => GetDownTooltip(button_down);
		button_down.OnButtonPress += PressButtonDown;
		button_down.OnUpdate += () => UpdateButtonDown(button_down);

		// up
		Button button_up = GetButton(GraphicsCollection.Icon_up);
		grid.Transfer(button_up, counter++, 0);
		button_up.OnMouseStillTime += () => GetUpTooltip(button_up);
		button_up.OnButtonPress += PressButtonUp;
		button_up.OnUpdate += () => UpdateButtonUp(button_up);

		if (Depot != null) {
			Button button_settings = GetButton(GraphicsCollection.Icon_gear);
			grid.Transfer(button_settings, counter++, 0);

			button_settings.OnButtonPress += () => GetSettings(button_settings);
			// Both this and the spawner's close button are enabled only for removable items while
			// the world limitation flag allows it.
			button_settings.OnUpdate += () => button_settings.Enabled = Item.can_remove && Main.World.Limitations.D_trains;
		} else {
			Button button_settings = GetButton(GraphicsCollection.Icon_close);
			grid.Transfer(button_settings, counter++, 0);

			button_settings.OnButtonPress += () => Remove(Spawner.user);
			button_settings.OnUpdate += () => button_settings.Enabled = Item.can_remove && Main.World.Limitations.D_trains;
		}

		// deploy
		Button button_deploy = GetButton(GraphicsCollection.Icon_play);
		grid.Transfer(button_deploy, 0, 0);
		button_deploy.SetTag(18);

		Image icon = (Image)button_deploy.Content;

		button_deploy.OnUpdate += () => {
			if (Item.deploy) {
				icon.Graphics = GraphicsCollection.Icon_pause;
			} else {
				icon.Graphics = GraphicsCollection.Icon_play;
			}

			button_deploy.Enabled = CanDeploy();
		};
		// Toggles deploy. The per-frame check in Update turns it off again whenever CanDeploy
		// fails.
		button_deploy.OnButtonPress += () => {
			Item.deploy = !Item.deploy;
		};

		button_deploy.OnMouseStillTime += () => {
			TooltipPreset.AttachSimpleRight(button_deploy, Main.data.Localization.GetDepotUI("deploy"));
		};

		grid.Transfer(GetRoute(), 0, 1, grid.Columns_count, 1);
	}
	/// <summary>
	/// A train needs a route and wagons, must fit the depot's maximum length (depots only), and
	/// must pass TrainPresetUI.can_build when that hook is set. The length is cut to one decimal
	/// before comparing, for example 4.57 becomes 45/10 = 4.5. A destroyed route is cleared from
	/// the item here.
	/// </summary>
	private bool CanDeploy() {
		if (Item.route == null || Item.wagons.Count == 0 || Depot != null && (int)(Item.GetTileLength() * 10) / 10f > Depot.user.Data.Max_train_length || TrainPresetUI.can_build != null && !TrainPresetUI.can_build()) {
			return false;
		}

		if (Item.route.Destroyed) {
			Item.route = null;
			return false;
		}

		// At least one wagon must push in the travel direction: front power when unflipped, or
		// back power when flipped.
		for (int i = 0; i < Item.wagons.Count; i++) {
			if (Item.wagons[i].entity.Front_power > 0 && !Item.wagons[i].flip || Item.wagons[i].entity.Back_power > 0 && Item.wagons[i].flip) {
				return true;
			}
		}
		return false;
	}
	/// <summary>
	/// Chooses the tooltip text in the same order as the CanDeploy checks. When none of the listed
	/// causes applies, no tooltip is attached.
	/// </summary>
	private void GetProblemTooltip() {
		string text = null;
		if (Item.route == null) {
			text = Main.data.Localization.GetHUD("problem_trains_no_route");
		} else if (Depot != null && (int)(Item.GetTileLength() * 10) / 10f > Depot.user.Data.Max_train_length) {
			text = Main.data.Localization.GetDepotUI("build_depot_to_short");
		} else if (Item.wagons.Count > 0) {
			text = Main.data.Localization.GetDepotUI("build_train_no_power");
		}

		if (text != null) {
			TooltipPreset.AttachSimpleRight(problem, text);
		}
	}

	#region settings
	/// <summary>
	/// The "send to depot" entry is added only when more than one depot exists.
	/// </summary>
	private void GetSettings(IControl parent) {
		Dropdown dropdown = new Dropdown(new Vector2(parent.Size_local.X, 40));

		IdItem[] items = new IdItem[Main.World.depots.count > 1 ? 4 : 3];
		items[0] = new IdItem(0, Main.data.Localization.GetGeneral("clone"));
		items[1] = new IdItem(1, Main.data.Localization.GetGeneral("sell"));
		items[2] = new IdItem(2, Main.data.Localization.GetDepotUI("save_as_preset"));
		if (items.Length == 4) {
			items[3] = new IdItem(3, Main.data.Localization.GetDepotUI("send_to_depot"));
		}
		dropdown.SetItems(-1, items);

		dropdown.PlaceBellow(parent);
		dropdown.On_select += item => OnSettingsSelect(item, dropdown.Main_control);
	}
	private void OnSettingsSelect(IdItem item, IControl parent) {
		switch (item.id) {
			// Cloning charges the full build cost first. The copy is inserted just after the
			// original when the original is found in the queue, and is appended otherwise.
			case 0:
				BuildCost cost = Item.GetBuildCost();
				if (!cost.Valid) {
					Defaults.sound_error.PlayUI();
					return;
				}
				cost.ApplyCost();

				int id = Depot.user.queue.Find(_item => Item == _item);
				if (id >= 0) {
					Depot.user.queue.Add(Item.Copy(), id + 1);
				} else {
					Depot.user.queue.Add(Item.Copy());
				}
				break;
			case 1:
				Remove(Depot.user);
				Defaults.sound_sell.PlayUI();
				break;
			case 2:
				// A preset is saved only if no existing preset matches these wagons, and a copy is
				// stored so later edits to this item do not change it.
				if (!Main.World.train_presets.Contains(Item.wagons, TrainPresetUI.WagonListMatches)) {
					Main.World.train_presets.Add(Item.wagons.Copy());
				}
				break;
			case 3:
				TrainUI.SelectDepot(parent, item.control, OnDepotSelect);
				break;
		}
	}
	/// <summary>
	/// The dropdown id is used as the index into Main.World.depots. The item object itself moves
	/// between queues, not a copy.
	/// </summary>
	private void OnDepotSelect(IdItem item) {
		Depot.user.queue.Remove(Item);
		Main.World.depots[item.id].queue.Add(Item);
	}
	#endregion

	private void GetEditTooltip(IControl parent) {
		TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetTrainUI("edit_train"));
	}
	private void GetDeplyTooltip(IControl parent) {
		if (Item.route == null) {
			TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetDepotUI("no_route"));
		}
	}
	/// <summary>
	/// Builds the route name bar with a dropdown arrow at its right edge. The 30-unit right margin
	/// on the text container leaves room for that arrow.
	/// </summary>
	private IControl GetRoute() {
		ControlCollection _collection = new ControlCollection(ContentRectangle.Stretched);

		Panel _name_panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_engraving);
		_name_panel.Mouse_visible = false;
		_collection.Transfer(_name_panel);
		_name_panel.SetTag(17);

		
		ControlContainer _text_container = new ControlContainer(ContentRectangle.Stretched);
		_text_container.Margin_local = new FloatSpace(0, 0, 30, 0);
		_name_panel.TransferContent(_text_container);
		
		label_route = LabelPresets.GetDefaultCenter("", 16);
		label_route.Color = LabelPresets.Color_gold;
		_text_container.TransferContent(label_route);

		label_route.OnUpdate += () => {
			label_route.Color = Item.route != null ? LabelPresets.Color_gold : LabelPresets.Color_red;
		};
		
		Button _button_dropdown = ButtonPresets.Icon(new ContentRectangle(0, 0, 50, 0, 1), GraphicsCollection.Icon_down);
		_button_dropdown.Margin_local = new FloatSpace(1000, 0, 0, 0);
		_button_dropdown.horizontal_alignment = HorizontalAlignment.Right;
		_button_dropdown.vertical_alignment = VerticalAlignment.Middle;
		_button_dropdown.button = MouseButton.Left | MouseButton.Middle;

		_collection.Transfer(_button_dropdown);
		_button_dropdown.OnMouseEnter += () => _name_panel.Graphics = GraphicsCollection.Panel_outline;
		_button_dropdown.OnMouseLeave += () => _name_panel.Graphics = GraphicsCollection.Panel_engraving;
		_button_dropdown.OnMouseStillTime += () => {
			RoutesUI.GetSelectTooltip(_button_dropdown);
		};
		if (Depot != null) {
			_button_dropdown.OnMouseHold += Depot.Scroll;
			_button_dropdown.OnMouseWheel += Depot.items_scroll.ScrollVerticalWithWheel;
		} else {
			_button_dropdown.OnMouseHold += Spawner.items_scroll.ScrollVerticalWithMouseObject;
			_button_dropdown.OnMouseWheel += Spawner.items_scroll.ScrollVerticalWithWheel;
		}

		_button_dropdown.OnButtonPress += () => {
			if (Main.ui.Mouse.Button == MouseButton.Left) {
				ExpandNameDropdown(_collection, _button_dropdown);
			}
		};

		return _collection;
	}
	/// <summary>
	/// Pressing the arrow while the dropdown is open closes it, because
	/// RemoveNestedControlsByParent returns true and the method stops. The loop runs to Capacity
	/// and skips null slots, so the slot index doubles as the id that SelectRoute uses.
	/// </summary>
	private void ExpandNameDropdown(IControl parent, Button button_dropdown) {
		if (Main.World.routes.Count == 0) {
			return;
		}

		if (Main.ui.RemoveNestedControlsByParent(parent)) {
			return;
		}

		GrowArray<IdItem> items = new GrowArray<IdItem>(8);
		for (int i = 0; i < Main.World.routes.Capacity; i++) {
			if (Main.World.routes[i] == null) {
				continue;
			}
			
			string name = Main.World.routes[i].name;
			// Marks the route currently open in the routes window with "* ". Routes with no trains
			// are listed in red with an "inactive" suffix.
			if (RoutesUI.Opened && RoutesUI.Route == Main.World.routes[i]) {
				name = "* " + name;
			}

			if (Main.World.routes[i].Train_count > 0) {
				items.Add(new IdItem(i, name));
			} else {
				items.Add(new IdItem(i, name + Main.data.Localization.GetTrainUI("inactive")) { color = LabelPresets.Color_red });
			}
		}
		
		if (items.Count == 0) {
			return;
		}
		
		Dropdown dropdown = new Dropdown(new Vector2(parent.Size_local.X, 40), 5);
		dropdown.SetItems(Item.route != null ? Item.route.Id : -1, items.ToArray());
		dropdown.Sort(IdItem.Smaller);
		
		// A search box is added only to lists longer than ten routes.
		if (items.Count > 10) {
			dropdown.AddSearch();
		}

		dropdown.PlaceRight(parent);
		dropdown.On_select += SelectRoute;
		dropdown.On_close += () => OnRouteSelectClose(button_dropdown);
		
		((Image)button_dropdown.Content).Graphics = GraphicsCollection.Icon_up;
	}
	private void SelectRoute(IdItem item) {
		Item.route = Main.World.routes[item.id];
	}
	private void OnRouteSelectClose(Button button_dropdown) {
		((Image)button_dropdown.Content).Graphics = GraphicsCollection.Icon_down;
	}

	/// <summary>
	/// Buttons also react to the middle button so a middle-hold scrolls the list. The press
	/// handlers bail out on middle so scrolling never triggers an action.
	/// </summary>
	private Button GetButton(ISpriteUI icon) {
		Button button = ButtonPresets.Icon(ContentRectangle.Stretched, icon);
		button.button = MouseButton.Left | MouseButton.Middle;
		
		if (Depot != null) {
			button.OnMouseHold += Depot.Scroll;
			button.OnMouseWheel += Depot.items_scroll.ScrollVerticalWithWheel;
		} else {
			button.OnMouseHold += Spawner.items_scroll.ScrollVerticalWithMouseObject;
			button.OnMouseWheel += Spawner.items_scroll.ScrollVerticalWithWheel;
		}

		return button;
	}

	#region control
	private void UpdateButtonDown(Button button) {
		button.Enabled = ButtonDownValid();
	}
	/// <summary>
	/// True when the list is non-empty and this item is not last, which also makes queue[i + 1] in
	/// PressButtonDown a valid index. A spawner whose list is null counts as empty.
	/// </summary>
	private bool ButtonDownValid() {
		if (Depot != null) {
			return Depot.user.Data.queue.Count > 0 && Depot.user.Data.queue[^1] != Item;
		} else {
			return Spawner.user.items != null && Spawner.user.items.Count > 0 && Spawner.user.items[^1] != Item;
		}
	}
	
	private void UpdateButtonUp(Button button) {
		button.Enabled = ButtonUpValid();
	}
	private bool ButtonUpValid() {
		if (Depot != null) {
			return Depot.user.Data.queue.Count > 0 && Depot.user.Data.queue[0] != Item;
		} else {
			return Spawner.user.items != null && Spawner.user.items.Count > 0 && Spawner.user.items[0] != Item;
		}
	}

	/// <summary>
	/// Ignored while the row is closing or detached from the UI. Moves the item by swapping it with
	/// its neighbour in place, in the depot queue or the spawner list.
	/// </summary>
	private void PressButtonDown() {
		if (Main.ui.Mouse.Button == MouseButton.Middle || main_control.Closing || main_control.Ui == null) {
			return;
		}
		if (!ButtonDownValid()) {
			return;
		}

		if (Depot != null) {
			for (int i = 0; i < Depot.user.Data.queue.Count; i++) {
				if (Depot.user.Data.queue[i] == Item) {
					// move down
					Depot.user.Data.queue[i] = Depot.user.Data.queue[i + 1];
					Depot.user.Data.queue[i + 1] = Item;
					return;
				}
			}
		} else {
			for (int i = 0; i < Spawner.user.items.Count; i++) {
				if (Spawner.user.items[i] == Item) {
					// move down
					Spawner.user.items[i] = Spawner.user.items[i + 1];
					Spawner.user.items[i + 1] = Item;
					return;
				}
			}
		}
	}
	/// <summary>
	/// ButtonUpValid ensures the item is not first, so queue[i - 1] exists when the item is found.
	/// </summary>
	private void PressButtonUp() {
		if (Main.ui.Mouse.Button == MouseButton.Middle || main_control.Closing || main_control.Ui == null) {
			return;
		}
		if (!ButtonUpValid()) {
			return;
		}

		if (Depot != null) {
			for (int i = 0; i < Depot.user.Data.queue.Count; i++) {
				if (Depot.user.Data.queue[i] == Item) {
					// move up
					Depot.user.Data.queue[i] = Depot.user.Data.queue[i - 1];
					Depot.user.Data.queue[i - 1] = Item;
					return;
				}
			}
		} else {
			for (int i = 0; i < Spawner.user.items.Count; i++) {
				if (Spawner.user.items[i] == Item) {
					// move up
					Spawner.user.items[i] = Spawner.user.items[i - 1];
					Spawner.user.items[i - 1] = Item;
					return;
				}
			}
		}
	}

	private void GetDownTooltip(IControl parent) {
		TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetGeneral("move_down"));
	}
	private void GetUpTooltip(IControl parent) {
		TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetGeneral("move_up"));
	}

	/// <summary>
	/// When the removed item heads the queue, its blocked-route problem is unregistered first. The
	/// item's cost is refunded after it leaves the queue.
	/// </summary>
	private void Remove(TrainDepotUser user) {
		if (Main.ui.Mouse.Button == MouseButton.Middle || !Item.can_remove) {
			return;
		}

		if (user.queue[0] == Item) {
			Main.World.Problems.Depot_route_blocked.Unregister(user);
		}

		user.queue.Remove(Item);

		Item.Refund();
	}

	/// <summary>
	/// An emptied spawner list is set back to null, which the up and down checks treat as empty.
	/// The whole spawner list is then rebuilt.
	/// </summary>
	private void Remove(TrainSpawnerUser user) {
		if (Main.ui.Mouse.Button == MouseButton.Middle || !Item.can_remove) {
			return;
		}

		user.items.Remove(Item);

		if (user.items.Count == 0) {
			user.items = null;
		}

		Spawner.Repopulate(true);
	}
	#endregion
	
	
}
