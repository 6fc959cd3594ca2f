/*
 * Builds the selection panel for a station: a header with name editing and a duplicate-name
 * counter, an info row for buildings, fuel and connection, and a scrollable body of people,
 * travelers and goods taken from whatever structure the station is attached to. The constructor
 * wires the template, then GetInfo and GetBody build the two sections, and GetBody runs the first
 * Update. After that, body.OnUpdate calls Update, which either shows a "not connected" placeholder
 * or refreshes the entries through PopulateBody and Rearrange. The static Populate, Add and
 * Rearrange methods take their collections and scroll as arguments and touch no instance fields.
 * The connection picker registers this instance in Main.World.Mouse_left_action and keeps the
 * on-screen pointer in arrow until SelectAction or CloseArrow clears it.
 */
using System;
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STMG.UI.Utility;
using STVisual;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.SmartTools;
using Sweet_Transit.UIPresets.TrainAndRoute;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.UIPresets.Warehouse;
using Sweet_Transit.World;
using Sweet_Transit.World.Goods;
using Sweet_Transit.World.People;
using Sweet_Transit.World.User;

namespace Sweet_Transit.UIPresets.Station
{
	public class StationUI
	{
		internal StationUser user;
		private const int Width = 668;
		private const int Columns = 5;
		private SelectionUITemplate template;
		/// <summary>
		/// Read every frame by the header label, which only shows when this value exceeds 1.
		/// </summary>
		private int name_duplicates { get { return user.Name.Users.Length; } }
		private SelectionArrow arrow;
		private ScrollPresets scroll;
		private ControlCollection body;
		private DynamicControlCollection dynamic_body;
		/// <summary>
		/// Grows as worker types appear, one entry per people entity, and is reused between
		/// refreshes.
		/// </summary>
		private GrowArray<GoodsUI> people;
		/// <summary>
		/// Fixed array with one entry per Main.data.People element, indexed by people id, so
		/// travelers[i] always matches Main.data.People[i].
		/// </summary>
		private GoodsUI[] travelers;
		private GrowArray<GoodsUI> goods;
		private StationUI(StationUser user)
		{
			this.user = user;
			template = new SelectionUITemplate();
			template.OnHeaderNameCreate += AddNameDuplicationInfo;
			template.OnNameChange += ChangeName;
			template.Create((string)user.Name, Width, true, 300);

			// Locate button
			template.button_locate.OnButtonPress += delegate
			{
				Main.World.selected.Select(Main.World.selected.User);
			};

			template.main_control.OnClose += delegate
			{
				// Main.World is null-checked here, since the panel can close when no world is
				// present. The arrow is closed too, so the picker does not outlive the panel.
				Main.World?.Mouse_left_action.Remove(this);
				CloseArrow();
			};
			GetInfo();
			GetBody();
		}
		public static IControl Get(UIInstance instance, StationUser user)
		{
			return new StationUI(user).template.main_control;
		}
		#region Header
		/// <summary>
		/// Route destination lists and route problems are refreshed after the rename, because they
		/// depend on station names.
		/// </summary>
		private void ChangeName(string name)
		{
			user.SetName(name);
			RoutesUI.UpdateDestinations();
			Main.World.ValidateRouteProblems();
			user.MakeDirty();
		}
		private void AddNameDuplicationInfo(ControlCollection collection)
		{
			Label label = LabelPresets.GetDefault("", 16);
			label.Color = LabelPresets.Color_gold;
			label.Margin_local = new FloatSpace(16);
			label.vertical_alignment = VerticalAlignment.Center;
			// Starts invisible and is shown by OnUpdate only when another station shares the name.
			// For example, three stations with the same name show "(3)".
			label.Opacity = 0;
			collection.Transfer(label);
			label.OnUpdate += delegate
			{
				if (name_duplicates > 1)
				{
					label.Opacity = 1;
					label.Mouse_visible = true;
					label.Text = $"({name_duplicates})";
				}
				else
				{
					label.Opacity = 0;
					// Turning off mouse visibility while hidden stops the invisible label from
					// opening its tooltip.
					label.Mouse_visible = false;
				}
			};
			label.OnMouseStillTime += delegate
			{
				AddNameDuplicationTooltip(label);
			};
		}
		private void AddNameDuplicationTooltip(IControl parent)
		{
			TooltipPreset tooltip = TooltipPreset.GetAdvanced(Main.data.Localization.GetStationUI("name_duplicates"), 200);
			tooltip.AddDescription(Main.data.Localization.GetStationUI("name_duplicates_info"));

			Panel panel = new Panel(new ContentRectangle(0,0,200,50), GraphicsCollection.Panel_dark_grey);
			panel.horizontal_alignment = HorizontalAlignment.Left;
			panel.use_multi_texture = true;
			tooltip.AddControl(panel);
			Button button = ButtonPresets.Engraving(ContentRectangle.Stretched, Main.data.Localization.GetGeneral("locate"), 0);
			button.OnButtonPress += SelectNextDuplicateStation;
			panel.TransferContent(button);

			tooltip.AddToControlLeft(parent);
		}
		private void SelectNextDuplicateStation()
		{
			// Walks the stations array in circular order, starting just after this station's
			// Global_id. For example, with capacity 10 and Global_id 7 it checks 8, 9, 0 … 6.
			// Because i starts at 1 and stops before Capacity, the station's own slot is never
			// checked. It selects the first station whose name matches, and does nothing if none
			// does.
			for (int i = 1; i < Main.World.stations.Capacity; i++)
			{
				int index = (i + user.Global_id) % Main.World.stations.Capacity;
				if (Main.World.stations[index] != null)
				{
					if (Main.World.stations[index].Name == user.Name)
					{
						Main.World.selected.SelectAndTrack(Main.World.stations[index]);
						break;
					}
				}
			}
		}
		#endregion
		#region Info
		private void GetInfo()
		{
			// Five columns: buildings, separator, fuel, separator, connection. The separators get
			// an absolute size of 3, and the connection column gets a percent weight of 2.
			Grid grid = new Grid(ContentRectangle.Stretched, Columns, 1, SizeType.Percent);
			grid.horizontal_alignment = HorizontalAlignment.Left;
			grid.vertical_alignment = VerticalAlignment.Top;
			grid.SetColumn(4, SizeType.Percent, 2);
			grid.SetColumn(1, SizeType.Absolute, 3);
			grid.SetColumn(3, SizeType.Absolute, 3);
			grid.Transfer(GetBuildingsInfo(), 0, 0);
			grid.Transfer(SelectionUITemplate.GetInfoSeparator(), 1, 0);
			grid.Transfer(GetFuel(), 2, 0);
			grid.Transfer(SelectionUITemplate.GetInfoSeparator(), 3, 0);
			grid.Transfer(GetConnectionInfo(), 4, 0);
			template.info.TransferContent(grid);
		}

		private IControl GetFuel()
		{
			IControl fuel = SelectionUITemplate.GetInfoLabel(GraphicsCollection.Icon_fuel, out Label label, 1f);
			label.Text = GetFuelTextCount();
			label.OnUpdate += delegate
			{
				// When refueling is turned off, the amount is replaced by a red "disabled" text.
				// Clicking still opens the options, so it can be turned back on.
				if (user.refuel)
				{
					label.Text = GetFuelTextCount();
					label.Color = LabelPresets.Color_gold;
				}
				else
				{
					label.Text = Main.data.Localization.GetTrainUI("state_disabled");
					label.Color = LabelPresets.Color_red;
				}
			};
			fuel.OnMouseStillTime += delegate
			{
				GetFuelTooltip(fuel);
			};
			fuel.OnMousePress += delegate
			{
				GetFuelOptions(fuel);
			};
			return fuel;
		}
		/// <summary>
		/// Sums fuel as X = amount and Y = capacity over the station's own fuel store and the fuel
		/// containers of the attached structure. The type checks run in order and only the first
		/// match contributes. A factory adds both output and input. A distribution center adds its
		/// own goods and also the output and input of each of its factories.
		/// </summary>
		private Point GetFuelCount()
		{
			Point count = Point.Zero;
			if (user.fuel != null)
			{
				count += GetFuel(user.fuel);
			}
			FactoryUser factory = user.GetAttached() as FactoryUser;
			if (factory != null)
			{
				count += GetFuel(factory.Settings.Output.GetContainerCollection());
				count += GetFuel(factory.Settings.Input.GetContainerCollection());
			}
			else
			{
				WarehouseUser warehouse = user.GetAttached() as WarehouseUser;
				if (warehouse != null)
				{
					count += GetFuel(warehouse.goods);
				}
				else
				{
					CityHallUser city = user.GetAttached() as CityHallUser;
					if (city != null)
					{
						count += GetFuel(city.goods);
					}
					else
					{
						DistributionCenterUser distributor = user.GetAttached() as DistributionCenterUser;
						if (distributor != null)
						{
							count += GetFuel(distributor.goods);
							GrowArrayRead<FactoryUser> factories = distributor.Factories;
							for (int i = 0; i < factories.Count; i++)
							{
								count += GetFuel(factories[i].Settings.Output.GetContainerCollection());
								count += GetFuel(factories[i].Settings.Input.GetContainerCollection());
							}
						}
					}
				}
			}
			return count;
		}
		private string GetFuelTextCount()
		{
			Point count = GetFuelCount();
			return GetFuelOutOf(count.X, count.Y);
		}
		/// <summary>
		/// Only containers whose goods have a positive Fuel_amount count. For example, containers
		/// at 30/100 fuel and 50/200 non-fuel give (30, 100).
		/// </summary>
		private Point GetFuel(ContainerCollection collection)
		{
			Point count = Point.Zero;
			for (int i = 0; i < collection.Containers.Length; i++)
			{
				if (collection.Containers[i].Goods.Fuel_amount > 0)
				{
					count.X += collection.Containers[i].Amount;
					count.Y += collection.Containers[i].Capacity;
				}
			}
			return count;
		}
		private void GetFuelTooltip(IControl parent)
		{
			// Lists each of the station's own fuel containers by name, then at most one fuel
			// container from the attached structure. For a factory, only the output collection is
			// searched here, and a distribution center's factories are not searched.
			GrowArray<TooltipListItem> fuel = new GrowArray<TooltipListItem>(8);
			if (user.fuel != null)
			{
				for (int i = 0; i < user.fuel.Containers.Length; i++)
				{
					string str = Main.data.Localization.GetStationUI("fuel_local");
					Container container = user.fuel.Containers[i];
					TooltipListItem item = new TooltipListItem(str.Replace("{name}", container.Goods.Translated_name), delegate
					{
						// The value is produced by a delegate that reads the container each time
						// it is called, not when the tooltip is built.
						return GetFuelOutOf(container);
					}, true);
					fuel.Add(item);
				}
			}
			FactoryUser factory = user.GetAttached() as FactoryUser;
			if (factory != null)
			{
				AddFuelTooltipItems(fuel, factory.Settings.Output.GetContainerCollection());
			}
			else
			{
				WarehouseUser warehouse = user.GetAttached() as WarehouseUser;
				if (warehouse != null)
				{
					AddFuelTooltipItems(fuel, warehouse.goods);
				}
				else
				{
					CityHallUser city = user.GetAttached() as CityHallUser;
					if (city != null)
					{
						AddFuelTooltipItems(fuel, city.goods);
					}
					else
					{
						DistributionCenterUser distributor = user.GetAttached() as DistributionCenterUser;
						if (distributor != null)
						{
							AddFuelTooltipItems(fuel, distributor.goods);
						}
					}
				}
			}

			// With no fuel entries at all, the tooltip adds a station-specific explanation instead
			// of a stats list.
			if (fuel.Count == 0)
			{
				TooltipPreset tooltip = TooltipPreset.GetAdvanced(Main.data.Localization.GetTrainUI("fuel"), 0);
				tooltip.AddDescription(Main.data.Localization.GetStationUI("fuel"));
				tooltip.AddDescription(Main.data.Localization.GetTrainUI("fuel_info"));
				tooltip.AddToControlRight(parent);
			}
			else
			{
				TooltipPreset tooltip = TooltipPreset.GetAdvanced(Main.data.Localization.GetTrainUI("fuel"), 0);
				tooltip.AddDescription(Main.data.Localization.GetTrainUI("fuel_info"));
				tooltip.AddStats(fuel.Count, fuel.Items);
				tooltip.AddToControlRight(parent);
			}
		}
		private void AddFuelTooltipItems(GrowArray<TooltipListItem> fuel, ContainerCollection collection)
		{
			// Stops at the first fuel container. The break leaves i at the matched index, so the
			// captured i still points at that container when the delegate runs.
			for (int i = 0; i < collection.Containers.Length; i++)
			{
				if (collection.Containers[i].Goods.Fuel_amount > 0)
				{
					TooltipListItem item = new TooltipListItem(collection.Containers[i].Goods.Translated_name, delegate
					{
						return GetFuelOutOf(collection.Containers[i]);
					}, true);
					fuel.Add(item);
					break;
				}
			}
		}
		private string GetFuelOutOf(Container goods)
		{
			return GetFuelOutOf(goods.Amount, goods.Capacity);
		}
		private string GetFuelOutOf(int amount, int capacity)
		{
			// Both numbers go through CleanNumber and are joined by a slash, for example amount 30
			// and capacity 100 become "30" + "/" + "100".
			return StrConversions.CleanNumber(amount) + "/" + StrConversions.CleanNumber(capacity);
		}

		private void GetFuelOptions(IControl parent)
		{
			IdItem[] items;
			// Fill (id 0) and clear (id 1) are offered only in edit mode and only when the station
			// has its own fuel store. OnFuelOptionSelect relies on this when it calls user.fuel
			// without a null check. The toggle (id 2) is always present and its text reflects the
			// current refuel state.
			if (Main.World.edit_mode && user.fuel != null)
			{
				items = new IdItem[] 
				{
					new IdItem(0, Main.data.Localization.GetGeneral("fill")),
					new IdItem(1, Main.data.Localization.GetGeneral("clear")),
					new IdItem(2, user.refuel ? Main.data.Localization.GetStationUI("disable_refuel") : Main.data.Localization.GetStationUI("enable_refuel"))
				};
			}
			else
			{
				items = new IdItem[]
				{
					new IdItem(2, user.refuel ? Main.data.Localization.GetStationUI("disable_refuel") : Main.data.Localization.GetStationUI("enable_refuel")),
				};
			}
			Dropdown dropdown = new Dropdown(new Vector2(parent.Size_local.X, 40), 10);
			dropdown.SetItems(-1, items);
			dropdown.PlaceBellow(parent);
			dropdown.On_select += OnFuelOptionSelect;
		}
		private void OnFuelOptionSelect(IdItem item)
		{
			if (item.id == 0)
			{
				user.fuel.Fill();
			}
			else if (item.id == 1)
			{
				user.fuel.Clear();
			}
			else
			{
				// Any id other than 0 or 1 toggles refueling.
				user.refuel = !user.refuel;
			}
		}
		private IControl GetBuildingsInfo()
		{
			IControl info = SelectionUITemplate.GetInfoLabel(GraphicsCollection.Icon_building, out Label label, 1);
			label.Text = StrConversions.CleanNumber(user.Buildings);
			label.OnUpdate += delegate
			{
				// Refreshed every update, so the count follows buildings added or removed while
				// the panel is open.
				label.Text = StrConversions.CleanNumber(user.Buildings);
			};
			info.OnMouseStillTime += delegate
			{
				BuildingsTooltip.Get(info, user);
			};
			return info;
		}
		private IControl GetConnectionInfo()
		{
			Stack info = SelectionUITemplate.GetInfoLabel(GraphicsCollection.Icon_select, out Label label, 1);
			label.OnUpdate += delegate
			{
				UpdateConnectionText(label);
			};
			info.OnMouseStillTime += delegate
			{
				StationConnectionTooltip.Get(info, user);
			};

			// GetInfoLabel's stack holds the icon at index 0 and the label at index 1. These casts
			// depend on that order.
			Image icon = (Image)info[0];
			info.OnMouseEnter += delegate
			{
				icon.SetAnimation(AnimationPresets.Zoom(1.25f, 0.1f));
				Defaults.sound_menu_enter.PlayUI();
			};
			info.OnMouseLeave += delegate
			{
				icon.SetAnimation(AnimationPresets.Zoom(1, 0.1f));
			};
			info.OnMousePress += delegate
			{
				Defaults.sound_menu_press.PlayUI();
				// The previous arrow and registration are cleared first, so repeated clicks leave
				// only one picker and one Mouse_left_action entry for this instance. The next left
				// click runs SelectAction, and CloseArrow is handed over as the second callback.
				CloseArrow();
				icon.SetAnimation(AnimationPresets.Zoom(0.9f, 0.1f));
				Main.World.Mouse_left_action.Remove(this);
				Main.World.Mouse_left_action.Add(this, SelectAction, CloseArrow);
				arrow = new SelectionArrow(GraphicsCollection.Selection_arrow.draw_sprites[0], info);
				Main.ui_tooltip.Transfer(arrow);
			};

			Label data = (Label)info[1];
			data.OnTextChange += delegate
			{
				// Shrinks long names to fit, capped at 0.8888889. For example, a 400-wide label
				// gets 278.3333 / 400 ≈ 0.696, while a 200-wide one would get 1.39 and is capped.
				// Text wider than about 313 therefore displays at roughly 278 wide.
				data.Zoom_local = MathHelper.Min(0.8888889f, 278.3333f / data.Size_local.X);
			};

			return info;
		}
		private void UpdateConnectionText(Label label)
		{
			if (user.Has_valid_connection)
			{
				label.Color = LabelPresets.Color_gold;
			}
			else
			{
				label.Color = LabelPresets.Color_red;
			}

			// The text is "not connected", the city's name for a city hall, or otherwise the
			// translated entity name of the attached structure's select user.
			if (user.GetAttached() == null)
			{
				label.Text = Main.data.Localization.GetStationUI("not_connected");
			}
			else
			{
				ITransferPoint attached = user.GetAttached();
				if (attached is CityHallUser city)
				{
					label.Text = city.name;
				}
				else
				{
					label.Text = ((StructureUser)attached.Get_select_user).entity.Translated_name;
				}
			}
		}
		private void CloseArrow()
		{
			if (arrow != null)
			{
				arrow.Close(false);
				arrow = null;
			}
		}
		private void SelectAction()
		{
			// Only a hovered object whose select user implements ITransferPointGet can be
			// attached. Success is judged afterwards by whether GetAttached now returns that same
			// object, because Attach may refuse it.
			if (Main.World.selected.Hover != null && Main.World.selected.Hover.Get_select_user is ITransferPointGet get)
			{
				user.Attach(get.Get_user_position);
				if (get == user.GetAttached())
				{
					Defaults.sound_select.PlayUI();
				}
				else
				{
					Defaults.sound_error.PlayUI();
				}
			}
			else
			{
				Defaults.sound_error.PlayUI();
			}
			// The picker is one-shot: whatever was clicked, the registration and arrow are
			// removed.
			Main.World.Mouse_left_action.Remove(this);
			CloseArrow();
		}
		#endregion
		#region Body
		private void GetBody()
		{
			// Main container
			ControlContainer main = new ControlContainer(ContentRectangle.Stretched);
			// Scissoring clips the scrolled body to the panel area.
			main.Use_scissors = true;
			template.items.TransferContent(main);

			// Actual body
			body = new ControlCollection(ContentRectangle.Stretched);
			body.vertical_alignment = VerticalAlignment.None;
			body.draw_only_on_parent = true;
			body.OnUpdate += Update;

			// Scroll
			scroll = ScrollPresets.GetBasicVertical();
			scroll.SetContent(body);
			scroll.HideScroll();
			scroll.SetVerticalMaxScroll(128);
			main.TransferContent(scroll.Main_control);

			// Mouse scrolling
			body.mouse_pass = false;
			// Holding the right button drags the scroll, and the wheel scrolls. Each GoodsUI added
			// later gets the same handlers, so dragging works over the entries as well.
			body.button = MouseButton.Right;
			body.OnMouseHold += scroll.ScrollVerticalWithMouseObject;
			body.OnMouseWheel += scroll.ScrollVerticalWithWheel;

			// Dynamic body
			dynamic_body = new DynamicControlCollection(body, Columns, 2);

			// Containers
			people = new GrowArray<GoodsUI>(4);
			goods = new GrowArray<GoodsUI>(8);

			// People
			travelers = new GoodsUI[Main.data.People.Length];
			for (int i = 0; i < travelers.Length; i++)
			{
				travelers[i] = new GoodsUI(Main.data.People[i], 0, 0);
				// Copying i gives each delegate its own index. The loop variable itself is shared
				// by all iterations.
				int _i = i;
				travelers[i].Main_control.OnMouseStillTime += delegate
				{
					PeopleTransferCity transfer = ((PeopleTransferCity)user.People_transfer);
					if (transfer != null)
					{
						PeopleTooltip.GetTravelers(travelers[_i].Main_control, Main.data.People[_i], transfer);
					}
				};
				// Mobile controls
				travelers[i].Main_control.OnMousePress += delegate
				{
					PeopleTransferCity transfer = ((PeopleTransferCity)user.People_transfer);
					if (transfer != null)
					{
						PeopleTooltip.GetTravelers(travelers[_i].Main_control, Main.data.People[_i], transfer);
					}
				};
				Image traveler_icon = new Image(GraphicsCollection.Icon_traveler);
				traveler_icon.horizontal_alignment = HorizontalAlignment.Right;
				traveler_icon.Margin_local = new FloatSpace(6);
				travelers[i].AddControl(traveler_icon);
			}
			// Fills the body immediately instead of waiting for the first OnUpdate.
			Update();
		}
		private void Update()
		{
			// Runs every frame through body.OnUpdate, and does nothing while the world is not
			// loaded.
			if (!Main.World.loaded)
			{
				return;
			}
			// Connection changed
			if (!user.Has_valid_connection)
			{
				// On losing the connection, existing entries are cleared with animation and the
				// placeholder label is shown once. The BodyIsEmpty check stops this from repeating
				// every frame.
				if (!BodyIsEmpty())
				{
					body.ClearWithAnimation();
					GetBodyEmpty();
				}
			}
			else
			{
				// Did connect
				if (BodyIsEmpty())
				{
					// On connecting, the placeholder closes. PopulateBody then runs every frame
					// while the connection stays valid.
					body[0].CloseWithAnimation();
				}
				PopulateBody();
			}
		}
		private bool BodyIsEmpty()
		{
			// Treats a Label at index 0 as the placeholder added by GetBodyEmpty.
			return body[0] is Label;
		}
		private void GetBodyEmpty()
		{
			Label label = LabelPresets.GetDefaultBoldCenter(Main.data.Localization.GetStationUI("not_connected"), 22);
			label.Color = Color.White * 0.2f;
			label.Opacity = 0;
			label.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
			label.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
			body.Transfer(label);
			// The placeholder uses Top alignment, and Rearrange sets alignment back to None once
			// entries are laid out.
			body.vertical_alignment = VerticalAlignment.Top;
		}
		private void PopulateBody()
		{
			// Invalidate
			ContainerUtility.Invalidate(goods);
			ContainerUtility.Invalidate(people);
			ContainerUtility.Invalidate(travelers);

			// Get data
			FactoryUser factory = user.GetAttached() as FactoryUser;
			if (factory != null)
			{
				PopulatePeople(factory, people, dynamic_body, scroll);
				PopulateGoods(factory, goods, dynamic_body, scroll);
			}
			else
			{
				CityHallUser city = user.GetAttached() as CityHallUser;
				if (city != null)
				{
					// For a city hall, the people transfer is cast to PeopleTransferCity. Workers
					// come first, then travelers if that array exists, then goods.
					PeopleTransferCity transfer = (PeopleTransferCity)user.People_transfer;
					PopulatePeople(transfer);
					if (transfer.travelers != null)
					{
						PopulateTravelers(transfer);
					}
					PopulateGoods(city);
				}
				else
				{
					WarehouseUser warehouse = user.GetAttached() as WarehouseUser;
					if (warehouse != null)
					{
						PopulateGoods(warehouse);
					}
					else
					{
						DistributionCenterUser distributor = user.GetAttached() as DistributionCenterUser;
						if (distributor != null)
						{
							PopulatePeople(distributor, people, dynamic_body, scroll);
							PopulateGoods(distributor, goods, dynamic_body, scroll);
						}
					}
				}
			}

			// Arrange
			Rearrange(goods, people, dynamic_body, body, scroll, travelers);
		}
		public static void PopulatePeople(FactoryUser factory, GrowArray<GoodsUI> people, DynamicControlCollection dynamic_body, ScrollPresets scroll)
		{
			for (int i = 0; i < factory.Settings.Workers.Containers.Length; i++)
			{
				AddPeople(factory.Settings.Workers.Containers[i], factory.Settings.Workers.Types[i], people, dynamic_body, scroll);
			}
		}
		public static void PopulatePeople(DistributionCenterUser distributor, GrowArray<GoodsUI> people, DynamicControlCollection dynamic_body, ScrollPresets scroll)
		{
			GrowArrayRead<FactoryUser> factories = distributor.Factories;
			for (int i = 0; i < factories.Count; i++)
			{
				PopulatePeople(factories[i], people, dynamic_body, scroll);
			}
		}
		private void PopulatePeople(PeopleTransferCity transfer)
		{
			for (int i = 0; i < transfer.workers.Length; i++)
			{
				// Worker types with a zero limit are skipped, so they get no entry.
				if (transfer.workers_limit[i] > 0)
				{
					AddRestedPeople(transfer.workers[i], (byte)i, transfer);
				}
			}
		}
		private void AddRestedPeople(PersonLinkContainer container, byte type, PeopleTransferCity transfer)
		{
			// type is reassigned from the people id to the entry's index in people. The entry is
			// updated with (1, 0) for each valid link, then with the workers limit of the entity's
			// Threshold_id as the second argument.
			type = AddPerson(type, people, dynamic_body, scroll, transfer);
			for (int i = 0; i < container.Capacity; i++)
			{
				if (container[i].Valid)
				{
					people[type].Update(1, 0);
				}
			}
			people[type].Update(0, transfer.workers_limit[people[type].Entity.Threshold_id]);
		}
		public static void AddPeople(PersonLinkContainer container, byte type, GrowArray<GoodsUI> people, DynamicControlCollection dynamic_body, ScrollPresets scroll)
		{
			type = AddPerson(type, people, dynamic_body, scroll, null);
			for (int i = 0; i < container.Capacity; i++)
			{
				// Only valid links whose Rest is at most 210 count here, unlike AddRestedPeople,
				// which counts every valid link.
				if (container[i].Valid && container[i].Rest <= 210)
				{
					people[type].Update(1, 0);
				}
			}
			people[type].Update(0, 0);
		}
		/// <summary>
		/// Returns the index in people of the entry for people id id, creating and placing one if
		/// none exists. Indices are returned as bytes, so the list is expected to stay under 256
		/// entries.
		/// </summary>
		public static byte AddPerson(byte id, GrowArray<GoodsUI> people, DynamicControlCollection dynamic_body, ScrollPresets scroll, PeopleTransferCity transfer = null)
		{
			for (byte i = 0; i < people.Count; i++)
			{
				if (people[i].Entity == Main.data.People[id])
				{
					return i;
				}
			}
			GoodsUI _new = new GoodsUI(Main.data.People[id], 0, 0);
			_new.Main_control.OnMouseStillTime += delegate
			{
				GetWorkersTooltip(_new.Main_control, Main.data.People[id], transfer);
			};
			people.Add(_new);
			dynamic_body.Add(_new.Main_control);
			_new.Main_control.button |= MouseButton.Right;
			_new.Main_control.OnMouseHold += scroll.ScrollVerticalWithMouseObject;
			_new.Main_control.OnMouseWheel += scroll.ScrollVerticalWithWheel;
			return (byte)(people.Count - 1);
		}
		private static void GetWorkersTooltip(IControl parent, PeopleEntity entity, PeopleTransferCity transfer)
		{
			TooltipPreset tooltip = PeopleTooltip.Get(entity);
			// Statistics
			if (transfer != null)
			{
				// Totals inhabitants and rested-at-home counts across all non-null buildings, once
				// when the tooltip is built. The delegates then return these fixed numbers.
				int _total = 0;
				int _available = 0;
				for (int i = 0; i < transfer.buildings.Capacity; i++)
				{
					if (transfer.buildings[i] != null)
					{
						_total += transfer.buildings[i].Inhabitants;
						_available += transfer.buildings[i].GetRestedAtHome();
					}
				}
				TooltipListItem[] items = new TooltipListItem[]
				{
					new TooltipListItem(Main.data.Localization.GetStationUI("in_range"), delegate
					{
						return StrConversions.CleanNumber(_total);
					}),
					new TooltipListItem(Main.data.Localization.GetTrainUI("state_idle"), delegate
					{
						return StrConversions.CleanNumber(_available);
					})
				};
				tooltip.AddStats(items.Length, items);
			}
			tooltip.AddToControlRight(parent);
		}
		private void PopulateTravelers(PeopleTransferCity transfer)
		{
			for (int i = 0; i < transfer.travelers.Length; i++)
			{
				for (int j = 0; j < transfer.travelers[i].Capacity; j++)
				{
					// Each slot of a traveler type calls Update with (1, 1) if its link is valid
					// and (0, 1) otherwise. Indirect links then add (1, 1) to the entry of their
					// own Type.
					if (transfer.travelers[i][j].Valid)
					{
						travelers[i].Update(1, 1);
					}
					else
					{
						travelers[i].Update(0, 1);
					}
				}
			}
			for (int i = 0; i < transfer.indirect.Capacity; i++)
			{
				if (transfer.indirect[i].Valid)
				{
					travelers[transfer.indirect[i].Type].Update(1, 1);
				}
			}
			for (int i = 0; i < travelers.Length; i++)
			{
				if (travelers[i].Amount > 0)
				{
					// A traveler control with a positive amount is added only when it is not yet
					// in a UI. It starts at opacity 0 to be faded in by the layout.
					if (travelers[i].Main_control.Ui == null)
					{
						dynamic_body.Add(travelers[i].Main_control);
						travelers[i].Main_control.Opacity = 0;
					}
				}
			}
		}
		public static void PopulateGoods(FactoryUser factory, GrowArray<GoodsUI> goods, DynamicControlCollection dynamic_body, ScrollPresets scroll)
		{
			for (int i = 0; i < factory.Settings.Output.Count; i++)
			{
				AddGoods(factory.Settings.Output[i], goods, dynamic_body, scroll);
			}
		}
		private void PopulateGoods(CityHallUser city)
		{
			for (int i = 0; i < city.goods.Containers.Length; i++)
			{
				AddGoods(city.goods.Containers[i], goods, dynamic_body, scroll);
			}
		}
		private void PopulateGoods(WarehouseUser warehouse)
		{
			for (int i = 0; i < warehouse.goods.Containers.Length; i++)
			{
				AddGoods(warehouse.goods.Containers[i], goods, dynamic_body, scroll);
			}
		}
		public static void PopulateGoods(DistributionCenterUser distributor, GrowArray<GoodsUI> goods, DynamicControlCollection dynamic_body, ScrollPresets scroll)
		{
			for (int i = 0; i < distributor.goods.Containers.Length; i++)
			{
				AddGoods(distributor.goods.Containers[i], goods, dynamic_body, scroll);
			}
			GrowArrayRead<FactoryUser> factories = distributor.Factories;
			for (int i = 0; i < factories.Count; i++)
			{
				PopulateGoods(factories[i], goods, dynamic_body, scroll);
			}
		}
		public static void AddGoods(Container container, GrowArray<GoodsUI> goods, DynamicControlCollection dynamic_body, ScrollPresets scroll)
		{
			for (int i = 0; i < goods.Count; i++)
			{
				if (goods[i].Entity == container.Goods)
				{
					// Goods are merged by entity. The shown capacity excludes the container's
					// minimum, so capacity 100 with minimum 20 shows 80.
					goods[i].Update(container.Available, container.Capacity - container.minimum);
					return;
				}
			}
			GoodsUI _new = new GoodsUI(container.Goods, container.Available, container.Capacity - container.minimum);
			_new.Main_control.OnMouseStillTime += delegate
			{
				GoodsTooltip.Get(_new.Main_control, container.Goods);
			};
			goods.Add(_new);
			dynamic_body.Add(_new.Main_control);

			// Mobile controls
			_new.Main_control.button |= MouseButton.Right;
			_new.Main_control.OnMouseHold += scroll.ScrollVerticalWithMouseObject;
			_new.Main_control.OnMouseWheel += scroll.ScrollVerticalWithWheel;
		}
		public static void Rearrange(GrowArray<GoodsUI> goods, GrowArray<GoodsUI> people, DynamicControlCollection dynamic_body, ControlCollection body, ScrollPresets scroll, GoodsUI[] travelers = null, bool by_capacity = false)
		{
			if (by_capacity)
			{
				// by_capacity switches goods to the same capacity-based removal that people always
				// use.
				ContainerUtility.RemoveInvalidCapacity(goods);
			}
			else
			{
				ContainerUtility.RemoveInvalid(goods);
			}
			ContainerUtility.RemoveInvalidCapacity(people);

			// Arrange
			int count = 0;
			int max = goods.Count + people.Count;
			if (travelers != null)
			{
				// The return value of RemoveInvalid on travelers is added to max, the total handed
				// to each Place call.
				max += ContainerUtility.RemoveInvalid(travelers);
			}
			// Order in the grid is people, then travelers still attached and not closing, then
			// goods.
			for (int i = 0; i < people.Count; i++)
			{
				dynamic_body.Place(count++, max, people[i].Main_control);
			}
			if (travelers != null)
			{
				for (int i = 0; i < travelers.Length; i++)
				{
					if (!travelers[i].Main_control.Closing && travelers[i].Main_control.Ui != null)
					{
						dynamic_body.Place(count++, max, travelers[i].Main_control);
					}
				}
			}
			for (int i = 0; i < goods.Count; i++)
			{
				dynamic_body.Place(count++, max, goods[i].Main_control);
			}

			// Get sizes
			float limit = 128 * 2;
			// Integer division rounds up to whole rows of 5 before multiplying by the row height
			// of 128. For example, 7 entries give (7 + 4) / 5 = 2 rows, or 256.
			float size = (count + (Columns - 1)) / Columns * 128;
			body.vertical_alignment = VerticalAlignment.None;
			// When the height has not changed, the scroll settings and position are left as they
			// are.
			if (body.Size_local.Y == size)
			{
				return; // Nothing changed
			}
			body.Size_local = new Vector2(0, size);
			if (limit < size)
			{
				scroll.SetVerticalMaxScroll((int)(size - limit));
				// limit is two rows. For a 384-high body the max scroll is 128 and the thumb is
				// max(50, 256 / 384 * 256) ≈ 170.
				scroll.SetVerticalScrollSize((int)Math.Max(50, limit / size * limit));
				scroll.ShowScroll();
				// Clamps the body so it does not scroll past its new end. With size 384, the
				// lowest allowed location is 256 - 384 = -128, and the body only animates when it
				// currently sits above that.
				size = Math.Max(body.Location_local.Y, limit - size);
				if (body.Location_local.Y >= size)
				{
					return;
				}
				body.SetAnimation(AnimationPresets.Location(new Vector2(0, size), 0.1f));
			}
			else
			{
				scroll.SetVerticalMaxScroll(0);
				scroll.HideScroll();
				// Content that fits in two rows hides the scroll and slides the body back to the
				// top.
				body.SetAnimation(AnimationPresets.Location(Vector2.Zero, 0.1f));
			}
		}

		#endregion
	}
}
