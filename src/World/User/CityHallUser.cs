/*
 * Runs one city: the hall owns the city's buildings, roads, bridges, linked stations and
 * factories, its inhabitants, walkers and goods storage, and ties them into the world's city list,
 * thresholds and wealth. The constructors, or SetData followed by SetDataCustom, build the state,
 * and OnCreate registers the city under a Global_id. Update and UpdatePaused drive the goods
 * graph, thresholds, walkers and buildings, and Update also pays taxes out in slices through
 * CalculateTax. UpdateGraphs closes the service and commercial revenue samples and recomputes the
 * travel tax. Upgrade swaps the entity and moves upkeep, storage, capacity and attractiveness
 * across; DoDestroy followed by EndDestroy tears the city down and frees its id.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.UIPresets.City;
using Sweet_Transit.UIPresets.HudInfo;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.Goods;
using Sweet_Transit.World.People;
using Sweet_Transit.World.Walkers;
using STMG.Drawing;
using STMG.UI.Control;
using STMG.Utility;
using STVisual.Utility;
using System;
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using StrConversions = Sweet_Transit.UIPresets.StrConversions;

namespace Sweet_Transit.World.User
{
	/// <summary>
	/// Acts as the transfer point, selectable, info source, bridge holder and map UI item for one
	/// city hall.
	/// </summary>
	public class CityHallUser : StructureUser, ITransferPoint, ITransferPointGet, ISelectable, IWorldUserInfo, IBridgeHolder, IUIDrawUser
	{
		#region variables
		#region global lists

		/// <summary>
		/// Typed copy of base.entity. The constructors, Upgrade and SetData reassign both together,
		/// so they always refer to the same object.
		/// </summary>
		private CityHallEntity entity;
		/// <summary>
		/// Each building stores the slot index returned by Add as its building id, and
		/// RemoveCityBuilding frees that slot, so the array can hold null gaps.
		/// </summary>
		public ThreadSafeUserArray<CityBuildingUser> buildings;
		public GrowArray<BridgeData> bridges;
		/// <summary>
		/// Stations linked through AddStation and RemoveStation; they are used for travel tax and
		/// connection validation.
		/// </summary>
		private GrowArray<StationUser> stations;
		/// <summary>
		/// Factories asked to update their capacity for this city when storage is rebuilt, and to
		/// run AddToCities again when the city is destroyed.
		/// </summary>
		public GrowArray<FactoryUser> factories;
		#endregion
		#region object specific variables

		public CityContainer inhabitants;
		public string name = "City";

		public WalkerSystem walkers;
		public WalkingNodeSystem walker_nodes;

		/// <summary>
		/// Tax totals per people type, sized to Main.data.People; GetTaxes(PeopleEntity) indexes it
		/// by Threshold_id. TotalTaxes sums it and CalculateTax pays the sum out over each
		/// 60-second cycle of game time.
		/// </summary>
		internal int[] taxes;
		/// <summary>
		/// Fraction of the current 60-second tax cycle already paid out; CalculateTax brings it
		/// back into the 0 to 1 range after every call.
		/// </summary>
		private float last_tax_factor;

		public ContainerDynamic goods;
		private GoodsTransfer goods_transfer;

		/// <summary>
		/// Revenue gathered since the last UpdateGraphs call, which writes it into the 60-sample
		/// history and resets it to zero; commercial_current works the same way.
		/// </summary>
		public int service_current;
		public ValueHistory<int>.Interval services;
		public int commercial_current;
		public ValueHistory<int>.Interval commercial;
		/// <summary>
		/// Set by AddGoodsCapacity and AddGoodsCapacityFlat. From then on Update and UpdatePaused
		/// refresh Goods_graph on every call.
		/// </summary>
		private bool update_goods;

		/// <summary>
		/// Walking nodes at the hall's doors. They are null until SetEntrances runs, and
		/// ClearEntrances sets them back to null.
		/// </summary>
		protected WalkingNode[] entrances;

		#region service/commercial bonuses
		public GoodsEntity specialization;
		/// <summary>
		/// Tally of the chosen good, capped at specialization_bonus_max_count.
		/// </summary>
		public int specialization_count;
		#endregion
		#region attraction
		public int attractiveness;
		/// <summary>
		/// Decays by ten percent each game second; see ReduceVisitorsRequests.
		/// </summary>
		public int visitors_requests;
		public int visitors;
		public int travelers;
		public int inhabitants_capacity;
		#endregion
		#region revenues
		/// <summary>
		/// Recomputed in UpdateGraphs from visitors and attractiveness, and zero while there are no
		/// visitors.
		/// </summary>
		public int travel_tax;
		#endregion
		#endregion
		#endregion
		#region properties
		/// <summary>
		/// 255 marks a city that is not registered yet. OnCreate then takes an index from
		/// Main.World.cities, and SetData restores the saved index.
		/// </summary>
		public byte Global_id
		{
			get;
			private set;
		}
		public ThreadSafeUserArray<RoadUser> Roads
		{
			get;
			private set;
		}
		public CityDataFlags Flags
		{
			get;
			private set;
		}
		public int Total_upkeep
		{
			get;
			internal set;
		}
		/// <summary>
		/// Always reports connected; assignments are ignored.
		/// </summary>
		public bool Connects
		{
			get
			{
				return true;
			}
			set
			{

			}
		}
		public ThresholdSystemCity Threshold
		{
			get;
			private set;
		}
		public DynamicGoodsGraph Goods_graph
		{
			get;
			private set;
		}
		public GoodsStatsCollection Goods_stats
		{
			get;
			private set;
		}
		public ResidenceRelocator Relocator
		{
			get;
			private set;
		}
		#region information props
		public int Inhabitants
		{
			get
			{
				return inhabitants.Count;
			}
		}
		public int Buildings
		{
			get
			{
				return buildings.count;
			}
		}
		public int Bridges
		{
			get
			{
				return bridges.Count;
			}
		}
		public int Stations
		{
			get
			{
				return stations.Count;
			}
		}
		#endregion
		#region indexers
		public CityBuildingUser this[int i]
		{
			get
			{
				return buildings[i];
			}
		}
		#endregion
		#region interface props
		public WorldUser Get_select_user
		{
			get
			{
				return this;
			}
		}
		public GrowArrayRead<StationUser> Connected_stations => stations.GetReadOnly();
		public bool Needs_connection => false;
		/// <summary>
		/// Base capacity scaled by the population limitation and rounded to nearest. For example,
		/// 1003 with ST_population 0.25 gives (int)(1253.75 + 0.5) = 1254.
		/// </summary>
		public int Inhabitants_capacity => (int)(inhabitants_capacity * (1f + Main.World.Limitations.ST_population) + 0.5f);
		public IPeopleTransfer People_transfer => null;
		public IGoodsTransfer Goods_transfer => goods_transfer;
		WorldUser IUIDrawUser.User => this;
		#endregion
		#region visual props
		public float Attractiveness_happiness
		{
			get
			{
				// Attractiveness scaled by the default percentage, then clamped between the
				// configured minimum and maximum.
				return MathHelper.Clamp(attractiveness * GameData.Defaults.attractivness_happiness / 100f, GameData.Defaults.attractivness_happiness_min, GameData.Defaults.attractivness_happiness_max);
			}
		}
		#endregion
		#endregion
		#region ctors
		/// <summary>
		/// Leaves buildings, Roads, bridges, goods, Threshold, inhabitants and taxes unset, and
		/// SetData and SetDataCustom create them. The capacity of int.MaxValue stays in place until
		/// SetData reads a non-null entity.
		/// </summary>
		public CityHallUser() : base()
		{
			Global_id = 255;
			stations = new GrowArray<StationUser>(2);
			factories = new GrowArray<FactoryUser>(8);
			if (GameSettings.People_loaded)
				walker_nodes = new WalkingNodeSystem();
			Goods_stats = new GoodsStatsCollection();
			Relocator = new ResidenceRelocator();
			Flags = new CityDataFlags();
			inhabitants_capacity = int.MaxValue;
			services = new ValueHistory<int>.Interval(60);
			commercial = new ValueHistory<int>.Interval(60);
		}
		/// <summary>
		/// Builds a city around an existing inhabitants container and entity without a tile; goods,
		/// goods_transfer and Goods_graph are not created by this constructor.
		/// </summary>
		public CityHallUser(CityContainer inhabitants, CityHallEntity entity)
		{
			this.inhabitants = inhabitants;
			this.buildings = new ThreadSafeUserArray<CityBuildingUser>(8);
			Roads = new ThreadSafeUserArray<RoadUser>(8);
			bridges = new GrowArray<BridgeData>(2);
			stations = new GrowArray<StationUser>(2);
			factories = new GrowArray<FactoryUser>(8);
			if (GameSettings.People_loaded)
				walker_nodes = new WalkingNodeSystem();
			this.entity = entity;
			base.entity = entity;
			Threshold = new ThresholdSystemCity(this);
			// Rounded to nearest. SetAttractiveness and UnsetAttractiveness use the same formula,
			// so Upgrade can take off exactly the amount added here.
			attractiveness = (int)(entity.Attractiveness * (Main.World.Limitations.ST_attractiveness + 1) + 0.5f);
			Goods_stats = new GoodsStatsCollection();
			Relocator = new ResidenceRelocator();
			Flags = new CityDataFlags();
			inhabitants_capacity = entity.Inhabitants_capacity;
			services = new ValueHistory<int>.Interval(60);
			commercial = new ValueHistory<int>.Interval(60);
			Global_id = 255;
			taxes = new int[Main.data.People.Length];
		}
		public CityHallUser(TileUser tile, BuildItemSettings settings) : base(tile, settings)
		{
			entity = (CityHallEntity)settings.entity;
			buildings = new ThreadSafeUserArray<CityBuildingUser>(8);
			Roads = new ThreadSafeUserArray<RoadUser>(8);
			bridges = new GrowArray<BridgeData>(2);
			stations = new GrowArray<StationUser>(2);
			factories = new GrowArray<FactoryUser>(8);
			if (GameSettings.People_loaded)
				walker_nodes = new WalkingNodeSystem();
			// Storage is scaled by the sum of the general and settlement storage limitations.
			// AddGoodsCapacity, RecalculateStorage and SetDataCustom use the same sum.
			float storage_multiplier = Main.World.Limitations.M_storage + Main.World.Limitations.ST_storage_settlement;
			goods = new ContainerDynamic(storage_multiplier, entity.Storage);
			goods_transfer = new GoodsTransfer(goods);
			Goods_graph = new DynamicGoodsGraph(goods.Containers);
			Goods_stats = new GoodsStatsCollection();
			Relocator = new ResidenceRelocator();
			Threshold = new ThresholdSystemCity(this);
			attractiveness = (int)(entity.Attractiveness * (Main.World.Limitations.ST_attractiveness + 1) + 0.5f);
			Flags = new CityDataFlags();
			inhabitants_capacity = entity.Inhabitants_capacity;
			services = new ValueHistory<int>.Interval(60);
			commercial = new ValueHistory<int>.Interval(60);
			Global_id = 255;
			taxes = new int[Main.data.People.Length];
			// A string buffer carries a preset name, which is reserved in city_names; otherwise a
			// fresh name is drawn from that list. DoDestroy releases the name again.
			if (settings.buffer is string buffer)
			{
				name = buffer;
				Main.World.city_names.MarkName(buffer);
			}
			else
			{
				name = Main.World.city_names.GetName(Main.World);
			}
			// Achievement flags are set only in worlds not flagged as cheated.
			if (!Main.World.cheated)
			{
				if (this.entity.name == "village_hall")
				{
					Main.World.Achievements.flags.Village = true;
				}
				else if (this.entity.name == "town_hall")
				{
					Main.World.Achievements.flags.Town = true;
				}
			}
		}
		#endregion
		#region methods
		#region inherited
		protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
		{
			base.DoDraw(camera, layers);
			// Adds to the sample count of the entity's state tile in proportion to the hall's
			// footprint; for example, a 3 by 4 hall adds 35 * 12 = 420.
			layers.state_samples_stack[entity.State_tile.Id] += 35 * entity.Width * entity.Length;
		}
		/// <summary>
		/// Also draws every building, bridge and road of the city in the ghost colour, whereas
		/// DrawGhostSimple draws only the hall.
		/// </summary>
		public override void DrawGhost(Camera camera, DrawSpriteCollectionLayers layers, Color color)
		{
			base.DrawGhost(camera, layers, color);
			buildings.DrawGhost(camera, layers, color);
			bridges.DrawGhost(camera, layers, color);
			Roads.DrawGhost(camera, layers, color);
		}
		public void DrawGhostSimple(Camera camera, DrawSpriteCollectionLayers layers, Color color)
		{
			base.DrawGhost(camera, layers, color);
		}
		protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
		{
			Color c = GetBuildModeColor(this, build_id, this);
			// The upgrade highlight needs an upgrade entity and no remove mode. Outside edit mode,
			// the target tier must also be unlocked, average happiness must be at least 1 and the
			// population must reach Upgrade_population.
			if (build_id == BuildID.Upgrade && entity.Upgrade.Entity != null && !Main.World.build_data.Remove_mode)
			{
				if (Main.World.edit_mode || (Main.World.threshold.City_halls[entity.Upgrade.Entity.Threshold_id].Unlocked && GetHappiness() >= 1 && Inhabitants >= entity.Upgrade_population))
				{
					c = BuildData.Color_world_influence_positive;
					WorldProblemIcons.Upgrade(this, camera, layers);
				}
			}
			DrawBuildMode(camera, layers, c);
		}
		public void DrawWalkingNodes(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer)
		{
			if (entrances != null)
				for (int i = 0; i < entrances.Length; i++)
					entrances[i].Draw(camera, layer);
		}
		public void DrawUI(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer_bottom, DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer_middle, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer_top, PanelCollisionCollection collisions)
		{
			MapUserUI.DrawUI(this, camera, layer_bottom, layer_middle, layer_top, collisions);
		}
		public void DrawUIMap(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, PanelCollisionCollection collisions)
		{
			if (Main.settings.map_city_names)
				MapUserUI.DrawUIMapName(this, entity.Map_color_icon_back, entity.Map_color_icon_trim, entity.Map_color_icon, name, camera, layer, collisions);
			else
				MapUserUI.DrawUIMapSpot(this, entity.Map_color_icon_back, entity.Map_color_icon_trim, entity.Map_color_icon, GraphicsCollection.Map_icon_city, camera, layer, collisions, null);
		}
		public void ShowTooltip()
		{

		}
		/// <summary>
		/// Does nothing once destroyed. Visitor-request decay runs only on a new game second, while
		/// CalculateTax runs on every call and pays just the slice accrued since the previous call.
		/// </summary>
		public override void Update()
		{
			if (destroyed)
			{
				return;
			}
			if (update_goods)
			{
				Goods_graph.Update(goods.Containers);
			}
			Threshold.Update();
			walkers?.Update();
			buildings.UpdateSingleThread();
			lock (inhabitants)
			{
				Relocator.Flush();
			}
			if (Main.World.time.New_second)
				ReduceVisitorsRequests();
			CalculateTax();
		}
		/// <summary>
		/// Paused variant. It keeps the goods graph, thresholds and the buildings' paused state
		/// current and still decays visitor requests, but runs no walkers, relocations or tax
		/// payout.
		/// </summary>
		public void UpdatePaused()
		{
			if (update_goods)
				Goods_graph.Update(goods.Containers);
			Threshold.Update();
			buildings.Invoke(_user => _user.UpdatePaused());
			if (Main.World.time.New_second)
				ReduceVisitorsRequests();
		}
		/// <summary>
		/// Removes ten percent (truncated), with a minimum of 1 while any requests remain. For
		/// example, 25 drops to 23 and 5 drops to 4, so small counts still reach zero.
		/// </summary>
		private void ReduceVisitorsRequests()
		{
			int _reduction = (int)(visitors_requests * 0.1f);
			if (_reduction <= 0 && visitors_requests > 0)
				_reduction = 1;
			visitors_requests -= _reduction;
			if (visitors_requests < 0)
				visitors_requests = 0;
		}
		public void UpdateGraphs()
		{
			Goods_graph.Write(goods.Containers);
			Goods_stats.Update();
			Flags.Update(this);
			inhabitants.UpdateGraphs();

			services.Write(service_current);
			service_current = 0;
			commercial.Write(commercial_current);
			commercial_current = 0;
			// Residential buildings get their per-second update here, and service and commercial
			// buildings their graph update; other building types are skipped.
			buildings.Invoke(_user =>
			{
				if (_user is ResidentialBuildingUser _residential)
					_residential.UpdatePerSecond();
				else if (_user is ServiceBuildingUser _service)
					_service.UpdateGraphs();
				else if (_user is CommercialBuildingUser _commercial)
					_commercial.UpdateGraphs();
			});
			// With no visitors the travel tax is zero, and the station and multiplier steps are
			// skipped.
			if (visitors == 0)
			{
				travel_tax = 0;
				return;
			}
			else
			{
				// Attractiveness counts only up to 500. For example, 100 visitors at
				// attractiveness 800 give 100 * 500 * 0.004 = 200, before the stations'
				// GetTravelTax calls and the M_taxes scaling.
				int _atr = attractiveness > 500 ? 500 : attractiveness;
				travel_tax = (int)(visitors * _atr * 0.004f + 0.5f);
				for (int i = 0; i < stations.Count; i++)
					if (stations[i].People_transfer is PeopleTransferCity station && station.Visitors_enabled)
						station.GetTravelTax();
				travel_tax = (int)(travel_tax * Main.World.Limitations.M_taxes + 0.5f);
			}
		}
		/// <summary>
		/// _taxed is the elapsed fraction of the current 60-second cycle. If it is smaller than
		/// last time, the cycle has wrapped, so 1 is added to keep it ahead. For example, with last
		/// 0.95 and now 0.05, _taxed becomes 1.05 and a total of 600 pays 630 - 570 = 60; storing
		/// 1.05 and then dropping it to 0.05 prepares the next cycle. A negative people tax is
		/// withdrawn from wealth, and travel tax is paid only when positive.
		/// </summary>
		private void CalculateTax()
		{
			float _taxed = GetTaxFactor();
			if (_taxed < last_tax_factor)
				_taxed++;
			int _tax = GetTax(TotalTaxes(false), _taxed);
			if (_tax > 0)
			{
				Main.World.wealth.Add(_tax);
			}
			else if (_tax < 0)
			{
				Main.World.wealth.Remove(-_tax);
			}
			_tax = GetTax(travel_tax, _taxed);
			if (_tax > 0)
			{
				Main.World.wealth.TaxTravel(_tax);
			}
			last_tax_factor = _taxed;
			if (last_tax_factor > 1)
				last_tax_factor--;
		}
		/// <summary>
		/// Returns the total scaled by the new fraction minus the total scaled by last_tax_factor,
		/// each truncated. For example, total 600, last 0.5 and tactor 0.6 give 360 - 300 = 60.
		/// </summary>
		private int GetTax(int total, float tactor)
		{
			int _result = (int)(total * last_tax_factor);
			total = (int)(total * tactor) - _result;
			return total;
		}
		/// <summary>
		/// Seconds into the current minute plus Second_gametime_factor, divided by 60. For example,
		/// second 125 with factor 0.5 gives (5 + 0.5) / 60, about 0.092.
		/// </summary>
		private float GetTaxFactor()
		{
			return (Main.World.time.Second_gametime % 60 + Main.World.time.Second_gametime_factor) / 60f;
		}
		/// <summary>
		/// The id must exist before a new CityContainer is created with it. Dummy halls are left
		/// out of the threshold count and the HUD upkeep; Upgrade and DoDestroy undo these counts
		/// the same way.
		/// </summary>
		public override void OnCreate(TileUser tile)
		{
			base.OnCreate(tile);
			tile.AddChunkUI(this);
			Total_upkeep = entity.Upkeep_coins_cost;
			if (Global_id == 255)
			{
				Global_id = (byte)Main.World.cities.Add(this);
			}
			if (inhabitants == null)
				inhabitants = new CityContainer(Global_id, 1024);
			if (GameSettings.People_loaded)
				walkers = new WalkerSystem(walker_nodes, entity.Max_walkers, GameSettings.People_loaded ? 128 : 0);
			SetEntrances();
			if (entity.Dummy)
			{
				return;
			}
			lock (Main.World.threshold.City_halls)
			{
				Main.World.threshold.City_halls[entity.Threshold_id].Built++;
				HudInfoUI.upkeep_cities -= entity.Upkeep_coins_cost;
			}
		}
		/// <summary>
		/// Particles are generated before buildings, bridges and roads are cleared, because
		/// GenerateRemoveParticles walks those lists. For a non-dummy hall the threshold and HUD
		/// counts are undone. Main.World.cities still holds this city until EndDestroy.
		/// </summary>
		protected override void DoDestroy()
		{
			walker_nodes?.Destroy();
			walkers?.Destroy();

			GenerateRemoveParticles();
			Main.World.city_names.UnmarkName(name);
			base.DoDestroy();
			tile.RemoveChunkUI(this);
			buildings.Clear();
			bridges.Destroy();
			Roads.Clear();
			Threshold.Destroy();
			TryDestroy();
			for (int i = 0; i < factories.Count; i++)
				factories[i].AddToCities();
			if (!entity.Dummy)
				lock (Main.World.threshold.City_halls)
				{
					Main.World.threshold.City_halls[entity.Threshold_id].Built--;
					HudInfoUI.upkeep_cities += entity.Upkeep_coins_cost;
				}
			Main.World.Problems.Connection.Unregister(this);
		}
		/// <summary>
		/// Kills every inhabitant and sets the world flag that forces a people check.
		/// </summary>
		private void TryDestroy()
		{
			inhabitants.KillAll();
			Main.World.force_check_people = true;
		}
		/// <summary>
		/// Acts only after destruction. If people still count as working, TryFindPeople scans
		/// buildings, factories, trains and stations and throws at the first one still holding a
		/// person of this city; the id slot is freed only when no such person is found.
		/// </summary>
		public void EndDestroy()
		{
			if (!destroyed)
				return;
			if (inhabitants.GetWorking() > 0)
				TryFindPeople();
			Main.World.cities.RemoveAt(Global_id);
		}
		private void TryFindPeople()
		{
			buildings.Invoke(TryFindPeople);
			Main.World.factories.Invoke(TryFindPeople);
			Main.World.trains.Invoke(TryFindPeople);
			Main.World.stations.Invoke(TryFindPeople);
		}
		/// <summary>
		/// Any non-empty worker list on a commercial or service building is treated as an error.
		/// </summary>
		private void TryFindPeople(CityBuildingUser user)
		{
			if (user is CommercialBuildingUser commercial && !commercial.Workers.Empty())
				throw new Exception("Commercial workers should be validated.");
			if (user is ServiceBuildingUser service && !service.Workers.Empty())
				throw new Exception("Service workers should be validated.");
		}
		/// <summary>
		/// Checks every slot of every worker container for a valid person carrying this city's id;
		/// the train and station overloads below do the same for passengers, visitors, indirect
		/// people and each travelers container.
		/// </summary>
		private void TryFindPeople(FactoryUser user)
		{
			for (int i = 0; i < user.Settings.Workers.Containers.Length; i++)
				for (int _r = 0; _r < user.Settings.Workers.Containers[i].Capacity; _r++)
					if (user.Settings.Workers.Containers[i][_r].Valid)
						if (user.Settings.Workers.Containers[i][_r].City_id == Global_id)
							throw new Exception("Factory workers should be validated.");
		}
		private void TryFindPeople(Train user)
		{
			for (int i = 0; i < user.wagons.Length; i++)
				for (int _r = 0; _r < user.wagons[i].Passengers.Capacity; _r++)
					if (user.wagons[i].Passengers[_r].Valid)
						if (user.wagons[i].Passengers[_r].City_id == Global_id)
							throw new Exception("Train people should be validated.");
		}
		private void TryFindPeople(StationUser user)
		{
			if (user.People_transfer is PeopleTransferCity people_transfer)
			{
				for (int _r = 0; _r < people_transfer.visitors.Capacity; _r++)
					if (people_transfer.visitors[_r].Valid)
						if (people_transfer.visitors[_r].City_id == Global_id)
							throw new Exception("Station visitors should be validated.");
				for (int _r = 0; _r < people_transfer.indirect.Capacity; _r++)
					if (people_transfer.indirect[_r].Valid)
						if (people_transfer.indirect[_r].City_id == Global_id)
							throw new Exception("Station indirect should be validated.");
				for (int i = 0; i < people_transfer.travelers.Length; i++)
					for (int _r = 0; _r < people_transfer.travelers[i].Capacity; _r++)
						if (people_transfer.travelers[i][_r].Valid)
							if (people_transfer.travelers[i][_r].City_id == Global_id)
								throw new Exception("Station travelers should be validated.");
			}
		}
		/// <summary>
		/// Opens the city window only if none is already open for this hall, then switches the
		/// build HUD to the selection list.
		/// </summary>
		public override void OnSelect()
		{
			base.OnSelect();
			if (!Main.World.UIOpen(this))
			{
				Main.World.UIAdd(new UIInstance((instance) => CityUI.Get(instance, this), this));
			}
			BuildHud.List_type = BuildHud.ListType.Selection;
			BuildHud.Reopen();
		}
		public override void OnDeselect()
		{
			base.OnDeselect();
			Main.World.UIRemove(this);
		}
		public ITransferPoint GetGoodsTransfer()
		{
			return this;
		}
		/// <summary>
		/// Chooses the building class from the entity type, falling back to the plain
		/// CityBuildingUser, places it on the tile, and records the slot index from buildings.Add
		/// as its building id.
		/// </summary>
		public void AddBuilding(BuildItemSettings settings)
		{
			CityBuildingUser user;
			if (settings.entity is ResidentialBuildingEntity)
				user = new ResidentialBuildingUser(settings.tile, settings, Global_id);
			else if (settings.entity is CommercialBuildingEntity)
				user = new CommercialBuildingUser(settings.tile, settings, Global_id);
			else if (settings.entity is ServiceBuildingEntity)
				user = new ServiceBuildingUser(settings.tile, settings, Global_id);
			else if (settings.entity is CityDecorationEntity)
				user = new CityDecorationUser(settings.tile, settings, Global_id);
			else if (settings.entity is CityStorageEntity)
				user = new CityStorageUser(settings.tile, settings, Global_id);
			else
				user = new CityBuildingUser(settings.tile, settings, Global_id);
			settings.tile.SetUser(user);
			user.SetBuildingID(buildings.Add(user));
		}
		public void AddBuilding(CityBuildingUser building)
		{
			building.SetBuildingID(buildings.Add(building));
		}
		/// <summary>
		/// Ignored after destruction, since DoDestroy has already cleared the array; otherwise
		/// frees the slot recorded through SetBuildingID.
		/// </summary>
		public void RemoveCityBuilding(CityBuildingUser user)
		{
			if (destroyed)
				return;
			buildings.RemoveAt(user.Id_building);
		}
		private static bool CompareServiceBuildings(ServiceBuildingUser a, ServiceBuildingUser b)
			=> a == b;
		/// <summary>
		/// Scaled by the storage multiplier and rounded away from zero, so adding and later
		/// removing the same capacity cancel out. For example, with a multiplier of 1.25, 10 gives
		/// 13 and -10 gives -13.
		/// </summary>
		public Container AddGoodsCapacity(GoodsEntity entity, int capacity)
		{
			update_goods = true;
			float storage_multiplier = Main.World.Limitations.M_storage + Main.World.Limitations.ST_storage_settlement;
			return goods.AddCapacity(entity, (int)(capacity * storage_multiplier + (capacity > 0 ? 0.5f : -0.5f)));
		}
		/// <summary>
		/// Adds the capacity unscaled while holding the goods lock.
		/// </summary>
		public Container AddGoodsCapacityFlat(GoodsEntity entity, int capacity)
		{
			update_goods = true;
			lock (goods)
				return goods.AddCapacity(entity, capacity);
		}
		/// <summary>
		/// Returns null when no container exists for that good.
		/// </summary>
		public Container GetGoodsContainer(GoodsEntity entity)
		{
			lock (goods)
			{
				int _id = goods.GetContainerID(entity);
				return _id == -1 ? null : goods.Containers[_id];
			}
		}
		/// <summary>
		/// InitialiseRoadData runs only after the bridge is in the list.
		/// </summary>
		public void AddBridge(BridgeData bridge)
		{
			bridges.Add(bridge);
			bridge.InitialiseRoadData();
		}
		public void RemoveBridge(BridgeData bridge)
		{
			bridges.Remove(bridge);
		}
		public void Upgrade()
		{
			Upgrade(null);
		}
		/// <summary>
		/// A null argument means the entity's own next upgrade; nothing happens if there is none or
		/// the chunk cannot build. The old entity's attractiveness, upkeep, threshold count and
		/// cost are undone before the swap and the new entity's applied after it. The new tier's
		/// storage is added before the old tier's is subtracted.
		/// </summary>
		public void Upgrade(CityHallEntity upgrade)
		{
			upgrade = upgrade ?? entity.Upgrade.Entity;
			if (upgrade == null || !tile.CanChunkBuild())
			{
				return;
			}
			UnsetAttractiveness();
			Total_upkeep -= entity.Upkeep_coins_cost;
			lock (Main.World.threshold.City_halls)
			{
				Main.World.threshold.City_halls[entity.Threshold_id].Built--;
				HudInfoUI.upkeep_cities += entity.Upkeep_coins_cost;
			}
			ApplyRemoveCost();
			for (int i = 0; i < upgrade.Storage.Length; i++)
				AddGoodsCapacity(upgrade.Storage[i].Goods, upgrade.Storage[i].Capacity);
			for (int i = 0; i < entity.Storage.Length; i++)
				AddGoodsCapacity(entity.Storage[i].Goods, -entity.Storage[i].Capacity);
			entity.RemoveWorldUpkeep();
			ClearEntrances();
			// Capacity changes by the difference between tiers, so capacity added from elsewhere
			// is kept.
			inhabitants_capacity -= entity.Inhabitants_capacity;
			entity = upgrade;
			base.entity = entity;
			entity.AddWorldUpkeep();
			SetEntrances();
			this.RedrawMap();
			walkers?.SetMax(entity.Max_walkers);
			inhabitants_capacity += entity.Inhabitants_capacity;
			lock (Main.World.threshold.City_halls)
			{
				Main.World.threshold.City_halls[entity.Threshold_id].Built++;
				HudInfoUI.upkeep_cities -= entity.Upkeep_coins_cost;
			}
			ApplyBuildCost();
			SetAttractiveness();
			Total_upkeep += entity.Upkeep_coins_cost;
			var previous = Threshold;
			// The new threshold system is built from the previous one.
			Threshold = new ThresholdSystemCity(this, previous);
			// Reselects whatever is selected under this hall, so its UI is rebuilt for the new
			// entity.
			if (Main.World.selected.User_parent == this)
			{
				ISelectable _user = Main.World.selected.User;
				Main.World.selected.Deselect();
				Main.World.selected.Select(_user);
			}
			if (entity.name == "town_hall" && !Main.World.cheated)
				Main.World.Achievements.flags.Town = true;
		}
		/// <summary>
		/// Entrances depend on direction and variation, so they are rebuilt when either changes,
		/// but only if they had been placed.
		/// </summary>
		public override void UpdateControl()
		{
			var _old = Direction;
			var _var = Variation;
			base.UpdateControl();
			if (_old != Direction || _var != Variation)
				if (entrances != null)
				{
					ClearEntrances();
					SetEntrances();
				}
		}
		/// <summary>
		/// Finds the first class whose Amount exceeds the population and returns the class before
		/// it. With Amounts 0, 100 and 500, 250 inhabitants stop at index 2 and give class 1, while
		/// 1000 run past the end and give class 2. A population below the first Amount gives an
		/// empty string.
		/// </summary>
		public string GetPopulationClass()
		{
			int i = 0;
			for (; i < entity.Population_classes.Length; i++)
				if (entity.Population_classes[i].Amount > Inhabitants)
					break;
			i--;
			if (i < 0 || i >= entity.Population_classes.Length)
				return "";
			return entity.Population_classes[i].Name;
		}
		/// <summary>
		/// Same search shifted by offset: 1 gives the current class, 2 the next and 0 the previous.
		/// An index out of range gives an empty string.
		/// </summary>
		public string GetPopulationClass(int offset)
		{
			int i = 0;
			for (; i < entity.Population_classes.Length; i++)
				if (entity.Population_classes[i].Amount > Inhabitants)
					break;
			i += offset - 1;
			if (i < 0 || i >= entity.Population_classes.Length)
				return "";
			return entity.Population_classes[i].Name;
		}
		/// <summary>
		/// min is the current class threshold, or the first Amount when the population is below it;
		/// max is the next threshold, or -1 past the last class.
		/// </summary>
		public void GetPopulationClassBounds(out int min, out int max)
		{
			int i = 0;
			for (; i < entity.Population_classes.Length; i++)
				if (entity.Population_classes[i].Amount > Inhabitants)
					break;
			min = i > 0 ? entity.Population_classes[i - 1].Amount : entity.Population_classes[0].Amount;
			if (i < entity.Population_classes.Length)
				max = entity.Population_classes[i].Amount;
			else
				max = -1;
		}
		/// <summary>
		/// With Amounts 0, 100 and 500, 50 inhabitants give "&lt; 100", 250 give "100 - 500" and
		/// 1000 give "&gt; 500".
		/// </summary>
		public string GetPopulationClassRange()
		{
			int i = 0;
			for (; i < entity.Population_classes.Length; i++)
				if (entity.Population_classes[i].Amount > Inhabitants)
					break;
			if (i == 1)
				return "< " + StrConversions.CleanNumber(entity.Population_classes[i].Amount);
			else if (i == entity.Population_classes.Length)
				return "> " + StrConversions.CleanNumber(entity.Population_classes[i - 1].Amount);
			else
				return StrConversions.CleanNumber(entity.Population_classes[i - 1].Amount) + " - " + StrConversions.CleanNumber(entity.Population_classes[i].Amount);
		}
		public int GetTaxes(PeopleEntity people)
		{
			return taxes[people.Threshold_id];
		}
		public int GetTaxes(int id)
		{
			return taxes[id];
		}
		/// <summary>
		/// Counts each building and bridge under its translated name, and CompareAndCount merges
		/// equal names into one entry.
		/// </summary>
		public void FillBuildings(GrowArray<TooltipListItem> result)
		{
			buildings.Invoke(_user => FillBuildings(result, _user));
			for (int i = 0; i < bridges.Count; i++)
				result.AddSingle(new TooltipListItem(bridges[i].ramp_start.entity.Translated_name, 'x', 1), TooltipListItem.CompareAndCount);
		}
		private void FillBuildings(GrowArray<TooltipListItem> result, CityBuildingUser user)
		{
			result.AddSingle(new TooltipListItem(user.entity.Translated_name, 'x', 1), TooltipListItem.CompareAndCount);
		}
		/// <summary>
		/// With all set to false, only the people taxes are summed; true adds the summed service
		/// and commercial histories and the travel tax.
		/// </summary>
		public int TotalTaxes(bool all)
		{
			int _sum = 0;
			for (int i = 0; i < taxes.Length; i++)
				_sum += taxes[i];
			if (!all)
				return _sum;
			else
				return _sum + GetServicesRevenue() + GetCommercialRevenue() + travel_tax;
		}
		public int GetServicesRevenue()
		{
			return GoodsGraph.Sum(services.values);
		}
		public int GetCommercialRevenue()
		{
			return GoodsGraph.Sum(commercial.values);
		}
		public int Income()
		{
			return TotalTaxes(true) - Total_upkeep;
		}
		/// <summary>
		/// Adds into the caller's array and counters, so several cities can be totalled; the passed
		/// array must be at least as long as this city's taxes.
		/// </summary>
		public void FillTaxes(int[] taxes, ref int services, ref int commercial)
		{
			for (int i = 0; i < taxes.Length; i++)
				taxes[i] += this.taxes[i];
			services += GetServicesRevenue();
			commercial += GetCommercialRevenue();
		}
		/// <summary>
		/// Lists only positive taxes. _i copies the index, so each tooltip value reads its own
		/// entry live.
		/// </summary>
		public void FillTaxes(GrowArray<TooltipListItem> result)
		{
			string income = Main.data.Localization.GetGeneral("income_taxes");
			for (int i = 0; i < taxes.Length; i++)
				if (taxes[i] > 0)
				{
					int _i = i;
					result.AddSingle(new TooltipListItem(income.Replace("{type}", Main.data.People[i].Translated_name), () => taxes[_i].CleanNumberWithPlus(), true));
				}
		}
		public override ContextTemplate GetContextControl()
		{
			return new CityHallContext(this);
		}
		/// <summary>
		/// A city without inhabitants counts as fully happy (1). Otherwise the result is the plain
		/// average over people types with at least one inhabitant, each type weighted equally.
		/// </summary>
		public float GetHappiness()
		{
			if (Inhabitants == 0) return 1;
			float total = 0;
			int types = 0;
			for (int i = 0; i < Main.data.People.Length; i++)
				if (inhabitants.GetCountByType((byte)i) > 0)
				{
					total += GetHappinessByType((byte)i);
					types++;
				}
			return total / types;
		}
		/// <summary>
		/// Mean Happiness of the residential buildings whose inhabitant type matches.
		/// </summary>
		public float GetHappinessByType(byte type)
		{
			int count = 0;
			float total = 0;
			int _building_index = 0;
			int _buildings_seen = 0;
			// The building array can hold null gaps. _buildings_seen counts live entries and
			// _building_index walks the indices, so the loop stops after buildings.count live
			// entries. The loops below use the same pattern.
			while (_buildings_seen < buildings.count)
			{
				if (buildings[_building_index] == null)
				{
					_building_index++;
					continue;
				}
				_buildings_seen++;
				if (buildings[_building_index] is ResidentialBuildingUser r && r.Entity.Inhabitants_type.Entity.Type_id == type)
				{
					count++;
					total += r.Happiness;
				}
				_building_index++;
			}
			return total / count;
		}
		/// <summary>
		/// A removal can cut anything off, so every building, road and bridge is reset to
		/// unconnected and validated again. Then every station validates again and the problems are
		/// recounted.
		/// </summary>
		public void ConnectionsOnRemove()
		{
			ConnectionChecking _checking = new ConnectionChecking();
			int _building_index = 0;
			int _buildings_seen = 0;
			while (_buildings_seen < buildings.count)
			{
				if (buildings[_building_index] == null)
				{
					_building_index++;
					continue;
				}
				_buildings_seen++;
				buildings[_building_index].Connects = false;
				_checking.Add(new ConnectionItem(buildings[_building_index]));
				_building_index++;
			}
			int _road_index = 0;
			int _roads_seen = 0;
			while (_roads_seen < Roads.count)
			{
				if (Roads[_road_index] == null)
				{
					_road_index++;
					continue;
				}
				_roads_seen++;
				Roads[_road_index].Connects = false;
				_checking.Add(new ConnectionItem(Roads[_road_index]));
				_road_index++;
			}
			for (int i = 0; i < bridges.Count; i++)
			{
				bridges[i].connects = false;
				_checking.Add(new ConnectionItem(bridges[i].ramp_start));
				_checking.Add(new ConnectionItem(bridges[i].ramp_end));
			}
			_checking.Validate(this);
			for (int i = 0; i < stations.Count; i++)
			{
				stations[i].ValidateConnection();
			}
			FindConnectionProblems();
		}
		/// <summary>
		/// Checks only items not yet connected, and stations validate again only if their
		/// connection is invalid.
		/// </summary>
		public void ConnectionsOnBuild()
		{
			ConnectionChecking _checking = new ConnectionChecking();
			int _building_index = 0;
			int _buildings_seen = 0;
			while (_buildings_seen < buildings.count)
			{
				if (buildings[_building_index] == null)
				{
					_building_index++;
					continue;
				}
				_buildings_seen++;
				if (!buildings[_building_index].Connects)
					_checking.Add(new ConnectionItem(buildings[_building_index]));
				_building_index++;
			}
			int _road_index = 0;
			int _roads_seen = 0;
			while (_roads_seen < Roads.count)
			{
				if (Roads[_road_index] == null)
				{
					_road_index++;
					continue;
				}
				_roads_seen++;
				if (!Roads[_road_index].Connects)
					_checking.Add(new ConnectionItem(Roads[_road_index]));
				_road_index++;
			}
			for (int i = 0; i < bridges.Count; i++)
				if (!bridges[i].connects)
				{
					_checking.Add(new ConnectionItem(bridges[i].ramp_start));
					_checking.Add(new ConnectionItem(bridges[i].ramp_end));
				}
			_checking.Validate(this);
			for (int i = 0; i < stations.Count; i++)
			{
				if (!stations[i].Has_valid_connection)
					stations[i].ValidateConnection();
			}
			FindConnectionProblems();
		}
		/// <summary>
		/// Counts items that need a connection but lack one, checking bridges by their start ramp.
		/// A non-zero count is registered with the world's problems; zero unregisters the city.
		/// </summary>
		private void FindConnectionProblems()
		{
			int _problems = 0;
			buildings.Invoke(_user => _problems += _user.Connects || !_user.Needs_connection ? 0 : 1);
			Roads.Invoke(_user => _problems += _user.Connects || !_user.Needs_connection ? 0 : 1);
			bridges.Invoke(_user => _problems += (_user.ramp_start.Connects || !_user.ramp_start.Needs_connection) ? 0 : 1);
			if (_problems > 0)
				Main.World.Problems.Connection.Register(new ProblemsItem(this, _problems, GetNextConnectionProblem));
			else
				Main.World.Problems.Connection.Unregister(this);
		}
		/// <summary>
		/// Searches buildings, then roads, then bridge start ramps. The shared _id, starting from
		/// item.last_id, is passed through IsTheNextConnectionProblem to pick the next problem.
		/// </summary>
		private WorldUser GetNextConnectionProblem(ProblemsItem item)
		{
			int _id = item.last_id;
			WorldUser problem = buildings.ReturnIf(_user => ProblemsItem.IsTheNextConnectionProblem(_user, ref _id));
			if (problem != null)
				return problem;
			problem = Roads.ReturnIf(_user => ProblemsItem.IsTheNextConnectionProblem(_user, ref _id));
			if (problem != null)
				return problem;
			problem = bridges.ReturnIf(_user => ProblemsItem.IsTheNextConnectionProblem(_user.ramp_start, ref _id), null)?.ramp_start;
			if (problem != null)
				return problem;
			return null;
		}
		public void AddStation(StationUser user)
		{
			stations.Add(user);
		}
		public void RemoveStation(StationUser user)
		{
			stations.Remove(user);
		}
		public void GenerateRemoveParticles()
		{
			// bridges
			int _i;
			for (_i = 0; _i < bridges.Count; _i++)
				Build.RemoveBridge.GenerateParticles(bridges[_i]);
			// buildings
			int _building_index = 0;
			int _buildings_seen = 0;
			while (_buildings_seen < buildings.count)
			{
				if (buildings[_building_index] == null)
				{
					_building_index++;
					continue;
				}
				_buildings_seen++;
				BuildStructure.GenerateParticles(buildings[_building_index].entity, buildings[_building_index].tile, buildings[_building_index].Direction, GameData.Defaults.particle_remove);
				_building_index++;
			}
			// roads
			int _road_index = 0;
			int _roads_seen = 0;
			while (_roads_seen < Roads.count)
			{
				if (Roads[_road_index] == null)
				{
					_road_index++;
					continue;
				}
				_roads_seen++;
				BuildStructure.GenerateRemoveParticles(Roads[_road_index].tile);
				_road_index++;
			}
			// capitol
			BuildStructure.GenerateParticles(entity, tile, Direction, GameData.Defaults.particle_remove);
		}
		/// <summary>
		/// Always false at capacity. Otherwise growth is allowed when resting people of the type
		/// number fewer than Max_not_working, when their share of that type is below
		/// Max_not_working_percent, or when the whole city is under Initial_people.
		/// </summary>
		public bool CanGrow(byte type)
		{
			if (Inhabitants >= Inhabitants_capacity)
				return false;
			return inhabitants.GetRestedByType(type) < Main.data.People[type].Max_not_working ||
				inhabitants.GetRestedByType(type) / (float)inhabitants.GetCountByType(type) < Main.data.People[type].Max_not_working_percent ||
				Inhabitants < entity.Initial_people;
		}
		/// <summary>
		/// Same test as if offset more people of the type were resting.
		/// </summary>
		public bool CanGrow(byte type, int offset)
		{
			if (Inhabitants >= Inhabitants_capacity)
				return false;
			return inhabitants.GetRestedByType(type) + offset < Main.data.People[type].Max_not_working ||
				(inhabitants.GetRestedByType(type) + offset) / (float)inhabitants.GetCountByType(type) < Main.data.People[type].Max_not_working_percent ||
				Inhabitants < entity.Initial_people;
		}
		/// <summary>
		/// Also requires the D_city limitation.
		/// </summary>
		public override bool CanDestroy()
		{
			return base.CanDestroy() && Main.World.Limitations.D_city;
		}
		private void SetEntrances()
		{
			// Uses walker_nodes, which is null unless people are loaded.
			entrances = GetEntrances(walker_nodes);
		}
		private void ClearEntrances()
		{
			if (entrances != null)
				for (int i = 0; i < entrances.Length; i++)
					entrances[i].Destroy();
			entrances = null;
		}
		protected override Type GetEntityType()
		{
			return typeof(CityHallEntity);
		}
		public void ForceFillPeople()
		{
			buildings.Invoke(_building =>
			{
				if (_building as ResidentialBuildingUser is ResidentialBuildingUser _res)
					_res.ForceFillPeople();
			});
		}
		/// <summary>
		/// The radius grows with population. For example, Chunk_radius 2, Chunk_radius_growth 0.01
		/// and 300 inhabitants give 5 chunks, multiplied by chunk_size and by the settlement range
		/// limitation plus 1, then truncated.
		/// </summary>
		public int GetBuildDistance()
		{
			return (int)((entity.Chunk_radius + entity.Chunk_radius_growth * Inhabitants) * Chunk.chunk_size * (Main.World.Limitations.ST_range_settlement + 1));
		}
		/// <summary>
		/// Builds a fresh container from the entity storage and lets buildings and factories
		/// recalculate against it. Only then are the old contents moved across, and the graph is
		/// rebuilt for the new containers.
		/// </summary>
		public void RecalculateStorage()
		{
			var old = goods;
			float storage_multiplier = Main.World.Limitations.M_storage + Main.World.Limitations.ST_storage_settlement;
			goods = new ContainerDynamic(storage_multiplier, entity.Storage);
			goods_transfer = new GoodsTransfer(goods);
			buildings.Invoke(_user => _user.RecalculateStorage());
			factories.Invoke(_factory => _factory.UpdateCityCapacity(this, true));
			old.TransferTo(goods, old.GetAmount());
			Goods_graph = new DynamicGoodsGraph(goods.Containers);
		}
		/// <summary>
		/// Picks the good with the largest positive tally from commercial buildings, and ties keep
		/// the lowest index. Without any positive tally, specialization stays null and the count
		/// stays 0.
		/// </summary>
		public void UpdateSpecialization()
		{
			specialization = null;
			specialization_count = 0;
			int[] _result = new int[Main.data.Goods.Length];
			buildings.Invoke(_building =>
			{
				if (_building is CommercialBuildingUser _commercial)
					_commercial.UpdateSpecialization(_result);
			});
			int _max = -1;
			for (int i = 0; i < _result.Length; i++)
			{
				if (_result[i] > 0)
					if (_max == -1 || _result[i] > _result[_max])
						_max = i;
			}
			if (_max == -1)
				return;
			specialization = Main.data.Goods[_max];
			specialization_count = Math.Min(_result[_max], GameData.Defaults.specialization_bonus_max_count);
		}
		/// <summary>
		/// Exact inverse of SetAttractiveness for the current entity, so it must run before entity
		/// changes.
		/// </summary>
		public void UnsetAttractiveness()
		{
			attractiveness -= (int)(entity.Attractiveness * (Main.World.Limitations.ST_attractiveness + 1) + 0.5f);
		}
		public void SetAttractiveness()
		{
			attractiveness += (int)(entity.Attractiveness * (Main.World.Limitations.ST_attractiveness + 1) + 0.5f);
		}
		#endregion
		#region save system
		/// <summary>
		/// The leading byte 9 is the structure type marker, which SetData reads and discards; the
		/// field order must match SetData.
		/// </summary>
		public override void GetData(SavingHeader header, SavingStream stream)
		{
			stream += (byte)9;
			base.GetData(header, stream);
			stream += Global_id;
			stream += name;
			inhabitants.GetData(header, stream);
			Flags.GetData(header, stream);
		}
		/// <summary>
		/// Roads and buildings are saved as a count followed by tile coordinates, and SetDataCustom
		/// resolves them back through the tiles in the same order.
		/// </summary>
		public override void GetDataCustom(SavingHeader header, SavingStream stream)
		{
			stream += Roads.count;
			Roads.Invoke(user =>
			{
				stream += user.tile.X;
				stream += user.tile.Y;
			});
			bridges.GetData(header, stream);
			stream += buildings.count;
			buildings.Invoke(user =>
			{
				stream += user.tile.X;
				stream += user.tile.Y;
			});
			buildings.GetDataCustom(header, stream);
			goods.GetData(header, stream);
			Threshold.GetData(header, stream);
		}
		/// <summary>
		/// Registers the city under its saved id and name. Flags are read only from saves whose
		/// header version is newer than 0.1.55.
		/// </summary>
		public override void SetData(SavingHeader header, ReadingStream stream)
		{
			_ = (byte)stream; // read 'type of structure'
			base.SetData(header, stream);
			entity = (CityHallEntity)base.entity;
			if (entity != null)
				inhabitants_capacity = entity.Inhabitants_capacity;
			attractiveness = (int)(entity.Attractiveness * (Main.World.Limitations.ST_attractiveness + 1) + 0.5f);
			Threshold = new ThresholdSystemCity(this);
			buildings = new ThreadSafeUserArray<CityBuildingUser>(8);
			Global_id = (byte)stream;
			name = (string)stream;
			Main.World.city_names.MarkName(name);
			Main.World.cities.Add(this, Global_id);
			// Created empty with this id, then filled from the stream.
			inhabitants = new CityContainer(Global_id, 0);
			inhabitants.SetData(header, stream);
			taxes = new int[Main.data.People.Length];
			if (header.version > new STVisual.Utility.Version(0, 1, 55))
				Flags.SetData(header, stream);
		}
		/// <summary>
		/// Rebuilds the road threshold counts, both world and city, while reading the roads.
		/// </summary>
		public override void SetDataCustom(SavingHeader header, ReadingStream stream)
		{
			int _road_count = (int)stream;
			Roads = new ThreadSafeUserArray<RoadUser>(32);
			for (int i = 0; i < _road_count; i++)
			{
				RoadUser user = WorldChunkHandler.GetUser(new Point((int)stream, (int)stream)).GetUser<RoadUser>();
				user.Id_parent = Global_id;
				user.id_road = Roads.Add(user);
				user.GenerateNode();
				lock (Main.World.threshold.Roads)
				{
					Main.World.threshold.Roads[user.Entity.Threshold_id].Built++;
					Threshold.Roads[user.Entity.Threshold_id].Built++;
				}
			}
			bridges = BridgeDataExtension.SetData(header, stream, this);
			bridges.InitialiseRoadData();
			int _building_count = (int)stream;
			float storage_multiplier = Main.World.Limitations.M_storage + Main.World.Limitations.ST_storage_settlement;
			goods = new ContainerDynamic(storage_multiplier, entity.Storage);
			goods_transfer = new GoodsTransfer(goods);
			if (_building_count > 0)
			{
				for (int i = 0; i < _building_count; i++)
				{
					// Each building user is the locked object on its saved tile, and it is
					// re-linked to this city's id and given a new slot.
					var _u = (CityBuildingUser)WorldChunkHandler.GetUser(new Point((int)stream, (int)stream)).objects.Locked;
					_u.Id_city = Global_id;
					_u.SetBuildingID(buildings.Add(_u));
				}
			}
			buildings.SetDataCustom(header, stream);
			// Saved goods go into a temporary container with invalid entries removed. Moving them
			// into goods is deferred to the header's end tasks.
			ContainerDynamic _saved = new ContainerDynamic();
			_saved.SetData(header, stream);
			_saved.CleanUpInvalid();
			Goods_graph = new DynamicGoodsGraph(goods.Containers);
			header.end_tasks.Add(() =>
			{
				_saved.TransferTo(goods, _saved.GetAmount());
			}, true);
			Threshold.SetData(header, stream);
			// Starts the tax cycle at the current fraction, so the first CalculateTax pays only
			// what accrues after loading and not the whole minute so far.
			last_tax_factor = GetTaxFactor();
			UpdateSpecialization();
		}
		/// <summary>
		/// Gives each residential building a random walker to a station after loading.
		/// </summary>
		public void SpawnWalkersToStationsOnLoad()
		{
			buildings.Invoke(TrySpawnWalkersToStations);
		}
		private void TrySpawnWalkersToStations(CityBuildingUser building)
		{
			if (building is ResidentialBuildingUser r)
				r.SpawnRandomStationWalker();
		}
		#endregion
		#endregion
	}
}
