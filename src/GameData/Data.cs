/*
 * Loads and holds the game's definitions: entities sorted into typed collections, textures,
 * sprites, sprite atlases and lists of shader parameters. LoadStandard reads each enabled mod
 * through Loading, builds entities, optionally crops sprites, then TransferData turns the
 * temporary lists in load_collection into arrays and typed collections. With a graphics device it
 * then packs sprites into atlases, uploads the textures and runs each sprite's after-load step.
 * WaitForOthers sits between stages so queued worker tasks finish before the next stage reads
 * their results. Static helpers resolve folders, copy embedded saves, dump atlases to PNG and run
 * the content and shader build tools.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Linq;

using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Graphics;
using MonoGame.Framework.Content.Pipeline.Builder;
using Microsoft.Xna.Framework.Audio;
using SharpDX.DXGI;
using SharpDX.Windows;

using STVisual.Utility;
using STVisual.Threading;
using Sweet_Transit.Entity;
using Sweet_Transit.Native;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Threading;
using Sweet_Transit.World.User.Tile;
using Sweet_Transit.Helper;
using Microsoft.Xna.Framework;
using Microsoft.CodeAnalysis;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.HudInfo;
using STMG.Utility;

namespace Sweet_Transit.GameData
{
	public class Data
	{
		/// <summary>
		/// Loading stages reported to LoadInfo in the order LoadStandard passes through them;
		/// GetStateString gives each stage its label.
		/// </summary>
		public enum LoadState : int
		{ 
			None = 0, Definitions = 1, Sprites = 2, Cropping = 3, Atlas = 4, Done = 5
		}
		/// <summary>
		/// Set by GetDataPaths and null until it runs.
		/// </summary>
		public static string data_path;
		public static string loading_path;
		public static string crash_path;
		public static string mgcb_path;
		/// <summary>
		/// Platform directory separator, used in every path built below.
		/// </summary>
		public static char Sp { get => Path.DirectorySeparatorChar; }

		/// <summary>
		/// Folder given to the constructor: GetGraphics passes its own path, while LoadStandard
		/// leaves this null.
		/// </summary>
		public string local_path;

		/// <summary>
		/// This and the other typed collections stay null until TransferData fills them from
		/// All_entities by exact runtime type.
		/// </summary>
		public EntityCollection<TileEntity> Tiles { get; private set; }
		public EntityCollection<TreeEntity> Trees { get; private set; }
		public EntityCollection<DecoEntity> Deco { get; private set; }
		public EntityCollection<MountainEntity> Mountains { get; private set; }
		public EntityCollection<RailsEntity> Rails { get; private set; }
		public EntityCollection<RailBridgeEntity> RailBridges { get; private set; }
		public EntityCollection<RailSignalEntity> RailSignals { get; private set; }
		public EntityCollection<StationEntity> Stations { get; private set; }
		public EntityCollection<StationPlatformEntity> StationPlatforms { get; private set; }
		public EntityCollection<ManMadeDecorEntity> ManMadeDecor { get; private set; }
		public EntityCollection<CityBuildingEntity> CityBuildings { get; private set; }
		public EntityCollection<ResidentialBuildingEntity> ResidentialBuildings { get; private set; }
		public EntityCollection<CommercialBuildingEntity> CommercialBuildings { get; private set; }
		public EntityCollection<ServiceBuildingEntity> ServiceBuildings { get; private set; }
		public EntityCollection<CityDecorationEntity> CityDecorations { get; private set; }
		public EntityCollection<CityStorageEntity> CityStorage { get; private set; }
		public EntityCollection<RoadEntity> Roads { get; private set; }
		public EntityCollection<CityHallEntity> CityHalls { get; private set; }
		public EntityCollection<BridgeEntity> Bridges { get; private set; }
		public EntityCollection<PopWorkerEntity> PopWorkers { get; private set; }
		public EntityCollection<DepositEntity> Deposits { get; private set; }
		public EntityCollection<FactoryEntity> Factories { get; private set; }
		public EntityCollection<FactoryUpgradeEntity> FactoryUpgrades { get; private set; }
		public EntityCollection<FactoryExpansionEntity> FactoryExpansion { get; private set; }
		public EntityCollection<PlantationEntity> Plantations { get; private set; }
		public EntityCollection<WagonEntity> Wagons { get; private set; }
		public EntityCollection<TrainDepotEntity> TrainDepots { get; private set; }
		public EntityCollection<ServiceEntity> Services { get; private set; }
		public EntityCollection<WarehouseEntity> Warehouses { get; private set; }
		public EntityCollection<WarehouseExpansionEntity> WarehouseExpansions { get; private set; }
		public EntityCollection<DistributionCenterEntity> DistributionCenters { get; private set; }
		public EntityCollection<GoodsEntity> Goods { get; private set; }
		public EntityCollection<PeopleEntity> People { get; private set; }
		public EntityCollection<UIEntity> UI { get; private set; }
		public EntityCollection<PanelEntity> Panels { get; private set; }
		public EntityCollection<FontEntity> Fonts { get; private set; }
		public EntityCollection<FreeFontEntity> FreeFonts { get; private set; }
		public EntityCollection<ShaderEntity> Shaders { get; private set; }
		public EntityCollection<FilterEntity> Filters { get; private set; }
		public EntityCollection<GameRulesEntity> GameRules { get; private set; }
		public EntityCollection<ThresholdEntity> Thresholds { get; private set; }
		public EntityCollection<DayTimeEntity> DayTimes { get; private set; }
		public EntityCollection<CityNamesEntity> CityNames { get; private set; }
		public EntityCollection<ATGenerationEntity> AdvancedTerrainGenerators { get; private set; }
		public EntityCollection<BiomeEntity> Biomes { get; private set; }
		public EntityCollection<ParticleEntity> Particles { get; private set; }
		public EntityCollection<SongEntity> Songs { get; private set; }
		public EntityCollection<SoundEntity> Sounds { get; private set; }
		public EntityCollection<AmbienceSoundEntity> Ambience { get; private set; }
		public EntityCollection<EngineSoundEntity> Engines { get; private set; }
		public EntityCollection<SaveGameEntity> SaveGames { get; private set; }
		public EntityCollection<ScenarioEntity> Scenarios { get; private set; }
		/// <summary>
		/// Maps old entity names to entities; GetByName falls back to it only when no entity
		/// carries the name.
		/// </summary>
		public GrowArray<EntityReplacement> Replacements { get; private set; }

		public EntityCollection<BlueprintEntity> Blueprints { get; private set; }
		public BlueprintFolder Blueprint_folder { get; private set; }

		/// <summary>
		/// Lists of effect parameters grouped by the value they receive; the constructor only
		/// creates them empty with capacity 8.
		/// </summary>
		public GrowArray<EffectParameter> Effect_matrix { get; private set; }
		public GrowArray<EffectParameter> Effect_world_time { get; private set; }
		public GrowArray<EffectParameter> Effect_world_real_time { get; private set; }
		public GrowArray<EffectParameter> Effect_world_frame { get; private set; }
		public GrowArray<EffectParameter> Effect_shadow_color { get; private set; }
		public GrowArray<EffectParameter> Effect_atmosphere_color { get; private set; }
		public GrowArray<EffectParameter> Effect_sun_color { get; private set; }
		public GrowArray<EffectParameter> Effect_clouds_color { get; private set; }
		public GrowArray<EffectParameter> Effect_selection_color { get; private set; }
		public GrowArray<EffectParameter> Effect_hover_color { get; private set; }
		public GrowArray<EffectParameter> Effect_selection_help_color { get; private set; }

		/// <summary>
		/// The constructor registers the "" state and the "" and "SWTN_Trains" stacks through
		/// ColorState, so these entries exist before anything loads.
		/// </summary>
		public GrowArray<ColorState> Color_states { get; private set; }
		public GrowArray<ColorState> Color_states_stack { get; private set; }

		/// <summary>
		/// Filled by TransferData. PackTextures later swaps All_textures for the packed atlases,
		/// and AddTexture and RemoveTexture replace the array with a copy instead of changing it in
		/// place.
		/// </summary>
		public EntityBase[] All_entities { get; private set; }
		public TextureHolder[] All_textures { get; private set; }
		public SpriteBase[] All_sprites { get; private set; }
		public StsiLink[] All_stsi { get; private set; }
		public Localization Localization { get; set; }

		/// <summary>
		/// Each handler is created in the constructor. Its atlas is set only in PackAtlas, when
		/// dynamic sprites are on and the handler is not empty, so the atlas may stay null.
		/// </summary>
		public DynamicAtlas Entity_atlas { get; private set; }
		public DynamicSpriteHandler Entity_sprites { get; private set; }
		public DynamicAtlas Shape_atlas { get; private set; }
		public DynamicSpriteHandler Shape_sprites { get; private set; }
		public DynamicAtlas Shadows_atlas { get; private set; }
		public DynamicSpriteHandler Shadows_sprites { get; private set; }
		public DynamicAtlas Light_shape_atlas { get; private set; }
		public DynamicSpriteHandler Light_shape_sprites { get; private set; }
		public DynamicAtlas Background_atlas { get; private set; }
		public DynamicSpriteHandler Background_sprites { get; private set; }

		/// <summary>
		/// Four screen matrices, one per camera rotation. They are static and built by the first
		/// Data constructor, then shared by every later instance.
		/// </summary>
		public static Matrix[] Rotation { get; private set; }

		public ScenarioData Scenario_data { get; private set; }
		public bool Loaded { get; private set; }
		public GrowArray<TextureHolder> Reload_textures { get; internal set; }
		/// <summary>
		/// Temporary store for the load. TransferData sets it to null, so anything reading it must
		/// run before that call.
		/// </summary>
		internal TempLoadCollection load_collection;

		static public bool dev_tools;

		/// <summary>
		/// One byte per people type, with each value equal to its index; filled in TransferData.
		/// </summary>
		static public byte[] all_people_types;

		/// <summary>
		/// Set by CheckSupport to Bgr565, or to Color when the device cannot make Bgr565 textures.
		/// </summary>
		static public SurfaceFormat try_bgr565;

		/// <summary>
		/// Quoted mod names. Every mod in Modding.Order adds "\"Name\"", and each mod that gets
		/// loaded also adds "\"Name.data\"". For example, a mod named " Rails " gives "\"Rails\""
		/// and "\"Rails.data\"".
		/// </summary>
		public GrowArray<string> constants;

		public Data(string local_path = null)
        {
			this.local_path = local_path;

			Replacements = new GrowArray<EntityReplacement>(8);
			constants = new GrowArray<string>(8);
			load_collection = new TempLoadCollection();
			Reload_textures = new GrowArray<TextureHolder>(1);

			Effect_matrix = new GrowArray<EffectParameter>(8);
			Effect_world_time = new GrowArray<EffectParameter>(8);
			Effect_world_real_time = new GrowArray<EffectParameter>(8);
			Effect_world_frame = new GrowArray<EffectParameter>(8);
			Effect_shadow_color = new GrowArray<EffectParameter>(8);
			Effect_atmosphere_color = new GrowArray<EffectParameter>(8);
			Effect_sun_color = new GrowArray<EffectParameter>(8);
			Effect_clouds_color = new GrowArray<EffectParameter>(8);
			Effect_selection_color = new GrowArray<EffectParameter>(8);
			Effect_hover_color = new GrowArray<EffectParameter>(8);
			Effect_selection_help_color = new GrowArray<EffectParameter>(8);

			Entity_sprites = new DynamicSpriteHandler();
			Shape_sprites = new DynamicSpriteHandler();
			Shadows_sprites = new DynamicSpriteHandler();
			Light_shape_sprites = new DynamicSpriteHandler();
			Background_sprites = new DynamicSpriteHandler();
			// The entity handler gets double the Max_completed of the other four handlers.
			Entity_sprites.Max_completed *= 2;

			Color_states = new GrowArray<ColorState>(8);
			Color_states_stack = new GrowArray<ColorState>(8);
			ColorState.Get("", this);
			ColorState.GetStack("", this);
			ColorState.GetStack("SWTN_Trains", this);

			// Runs only once per process, because Rotation is static.
			if(Rotation == null)
            {
				Rotation = new Matrix[4];
				World.Camera camera = new World.Camera();
				camera.Rotation = 0;
				camera.SetMatrix(Vector2.One);
				// Indices 1 and 3 take camera rotations 3 and 1, so the array order is not the
				// camera's order for odd values.
				Rotation[0] = camera.matrix_to_screen;

				camera.Rotation = 3;
				camera.SetMatrix(Vector2.One);
				Rotation[1] = camera.matrix_to_screen;

				camera.Rotation = 2;
				camera.SetMatrix(Vector2.One);
				Rotation[2] = camera.matrix_to_screen;

				camera.Rotation = 1;
				camera.SetMatrix(Vector2.One);
				Rotation[3] = camera.matrix_to_screen;
			}
		}
		/// <summary>
		/// Loads one folder on its own: no mods, progress, cropping or packing. The textures it
		/// loaded are uploaded as they are. FinalizeTextures reads Main.graphics, so that must
		/// already be set.
		/// </summary>
		public static Data GetGraphics(string path)
        {
			Data data = new Data(path);
			Loading.Load(path, data);
			// All parse tasks must finish before FinishDefArrayLoading reads what they produced.
			WaitForOthers(true);

			Loading.FinishDefArrayLoading(data);
			Loading.LoadEntity(data);
			WaitForOthers(true);

			data.TransferData();

			data.FinalizeTextures();
			data.SpritesAfterLoad();
			data.Loaded = true;
			return data;
		}
		/// <summary>
		/// A null graphics device gives a load with no graphics: no cropping, packing, texture
		/// upload or pointer and shader setup, and Defaults.Load runs synchronously.
		/// </summary>
		public static void LoadStandard(GraphicsDevice graphics, GrowArray<FontEntity> fonts, LoadInfo load_info)
        {
			// Runs first so try_bgr565 is settled before any texture is created.
			CheckSupport();
			Program.WriteLog("Data started loading.");

			Data data = new Data();
			// Assigned before loading starts, so code that reads Main.data during the load sees
			// this instance.
			Main.data = data;

			// Every mod in the order adds a constant, including mods whose load flag is off.
			foreach (ModItem mod in Modding.Order)
				data.constants.Add("\"" + mod.Name.Trim() + "\"");

			load_info.SetProgressInfo(GetStateString(LoadState.Definitions));
			load_info.PrepareProgress(0.01f, 1);
			Localization.LoadLanguageList();
			data.Localization = Localization.Load(Main.settings.language);
			// A font list supplied by the caller replaces the one in load_collection, and
			// TransferData later builds Fonts from it.
			if (fonts != null)
				data.load_collection.all_fonts = fonts;

			foreach (ModItem mod in Modding.Order)
            {
				// Mods are read one at a time in Modding.Order, and each mod's queued tasks finish
				// before the next mod starts.
				if (mod.load)
                {
					mod.loaded = true;
					Loading.Load(mod.Path, data);
					WaitForOthers(true);
					data.constants.Add("\"" + mod.Name.Trim() + ".data\"");
				}
			}
			Loading.FinishDefArrayLoading(data);

			load_info.SetProgressInfo(GetStateString(LoadState.Sprites));
			// A 0.09 share of the bar, split evenly over the definition count.
			load_info.PrepareProgress(0.09f, data.load_collection.all_definitions.Count);
			Loading.LoadEntity(data, load_info);
			WaitForOthers(true);

			load_info.PrepareProgress(0.01f, 1);
			if (graphics != null)
			{
				load_info.WaitForNotQuite();
				load_info.SetProgressInfo(GetStateString(LoadState.Cropping));
				Loading.CropSprites(data);
				WaitForOthers(true);

				// Finalizers run, then a forced, blocking full collection frees the memory used by
				// cropping before atlases are built.
				GC.WaitForPendingFinalizers();
				GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true);
			}
			// Must come before PackTextures, which reads All_sprites and All_textures.
			data.TransferData();

			if (graphics != null)
			{
				// Defaults.Load is queued on the worker and runs while packing goes on. The
				// WaitForOthers inside PackTextures flushes this queue before packing returns.
				ThreadWorker.Tasks.Add(() => { Defaults.Load(data); }, true);
				load_info.SetProgressInfo(GetStateString(LoadState.Atlas));
				load_info.WaitForNotQuite();
				GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true);

				// The order matters: pack into atlases, upload and clear the texture data, then
				// run each sprite's after-load step.
				data.PackTextures(graphics, load_info);
				data.FinalizeTextures();
				data.SpritesAfterLoad();

				GC.WaitForPendingFinalizers();
				GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true);
			}
			else
			{
				// Without graphics there is no packing to overlap with, so defaults load on this
				// thread.
				Defaults.Load(data);
			}

			if (graphics != null)
			{
				// Cursors, shader definitions and train sounds are set up only when a graphics
				// device exists.
				GraphicsCollection.Initialise();

				Main.pointer.SetGraphics(PointerControl.PointerType.Default, GraphicsCollection.Cursor);
				Main.pointer.SetGraphics(PointerControl.PointerType.Hand, GraphicsCollection.Cursor_hand);
				Main.pointer.SetGraphics(PointerControl.PointerType.Text, GraphicsCollection.Cursor_text);

				GameShaders.LoadDefinitions();
				Main.train_sounds = new World.GameSounds();
			}

			data.Scenario_data = ScenarioData.Get();

			TileOceanGraphics.Initialize();
			// One entry per people type, sized only after TransferData has built People.
			HudInfoUI.taxes_people = new int[data.People.Length];

			load_info.SetProgressInfo(GetStateString(LoadState.Done));
			load_info.PrepareProgress(0F, 1);
			// Set only after every stage above has finished.
			data.Loaded = true;
			Main.main?.GraphicsDevice.Flush();
			Program.WriteLog("Data finished loading.");
		}
		/// <summary>
		/// Always flushes ThreadWorker.Tasks, passing a GraphicsWrap flush as the callback. It
		/// flushes Background_tasks as well when waiting, or when the worker is not alive. The
		/// second argument is 0 on the main thread and 1 on other threads.
		/// </summary>
		public static void WaitForOthers(bool wait_until_finish = true)
		{
			ThreadWorker.Tasks.Flush(wait_until_finish, 0, () => { GraphicsWrap.Flush(2, 2); });
			if (!ThreadWorker.Alive || wait_until_finish)
			{
				if(ThreadWorker.Is_main_thread)
					ThreadWorker.Background_tasks.Flush(wait_until_finish, 0, () => { GraphicsWrap.Flush(2, 2); });
				else
					ThreadWorker.Background_tasks.Flush(wait_until_finish, 1, () => { GraphicsWrap.Flush(2, 2); });
			}
		}

		/// <summary>
		/// Groups sprites into holders per (sheet, layer) pair, and sorts the holders by the area
		/// of their first rectangle. It then packs each layer on a worker task; NotPack sheets are
		/// kept as they are. The results replace All_textures.
		/// </summary>
		private void PackTextures(GraphicsDevice graphics, LoadInfo load_info)
		{
			load_info.PrepareProgress(0.04f, All_sprites.Length);

			List<TextureHolder> atlases = new List<TextureHolder>();
			GrowArray<AtlasSpriteHolder> holders = new GrowArray<AtlasSpriteHolder>(All_textures.Length + 10);

			ThreadActionTasks atlas_pack_tasks = new ThreadActionTasks(null);

			int total;
			for (int i = 0; i < All_sprites.Length; i++)
			{
				// Sprites with no sheet are skipped but still count one progress unit, so the bar
				// reaches its total.
				if (All_sprites[i].Atlas == null)
				{
					load_info.DoProgress(1);
					continue;
				}

				bool found = false;
				// Linear search over the holders. A holder is matched by its first reference's
				// sheet and layer, so every sprite sharing both ends up in one holder.
				for (int i2 = 0; i2 < holders.Count; i2++)
				{
					if (holders[i2].references[0].reference.Atlas == All_sprites[i].Atlas && holders[i2].references[0].reference.Layer == All_sprites[i].Layer)
					{
						holders[i2].Add(All_sprites[i]);
						found = true;
						break;
					}
				}
				if (!found)
					holders.Add(new AtlasSpriteHolder(All_sprites[i]));
				load_info.DoProgress(1);
			}
			// SmallerAtlasSpriteHolder returns true when a's first rectangle is larger. For
			// example, 64×64 = 4096 against 32×32 = 1024 gives true.
			STVisualUtility.SortThread(holders, SmallerAtlasSpriteHolder);
			// 21 units per holder, matching the 1 added when PackAtlas collects a holder and the
			// 20 added when it places it, plus one per rectangle. For example, 3 holders with 10
			// rectangles give 63 + 10 = 73.
			total = holders.Count * 21;
			for (int i = 0; i < holders.Count; i++)
				total += holders[i].sprite_rectangles.Count;
			load_info.PrepareProgress(0.85f, total);

			load_info.WaitForNotQuite();
			foreach (SpriteLayer layer in Enum.GetValues(typeof(SpriteLayer)))
			{
				SpriteLayer _layer = layer;
				// NotPack holders add their sheet directly, once per holder, and are never
				// repacked.
				if (layer == SpriteLayer.NotPack)
				{
					for (int i = 0; i < holders.Count; i++)
					{
						if (holders[i].references[0].reference.Layer == layer)
							atlases.Add(holders[i].references[0].reference.Atlas);
					}
				}
				else
                {
					ThreadWorker.Tasks.Add(() => { PackAtlas(graphics, holders, atlases, _layer, atlas_pack_tasks, load_info); }, true);
				}
			}

			// First waits for the PackAtlas tasks, which queue atlas generation into
			// atlas_pack_tasks; only after that is that queue flushed.
			WaitForOthers(true);
			atlas_pack_tasks.Flush(false, 0, () => { GraphicsWrap.Flush(2, 2); });

			// From here on the array holds only the generated atlases and the NotPack sheets, and
			// CleanUp runs on each of them.
			All_textures = atlases.ToArray();
			for (int i = 0; i < All_textures.Length; i++)
				All_textures[i].CleanUp();
			GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true);
		}
		/// <summary>
		/// Collects this layer's holders as references, then fills new AtlasMakers with the
		/// unassigned references until every reference is assigned. Each non-empty maker is queued
		/// on tasks, to be turned into a texture and added to atlases.
		/// </summary>
		void PackAtlas(GraphicsDevice graphics, GrowArray<AtlasSpriteHolder> holders, List<TextureHolder> atlases, SpriteLayer layer, ThreadActionTasks tasks, LoadInfo load_info)
        {
			int m = 0;
			List<SpriteSheetReference> references = new List<SpriteSheetReference>();
			DateTime last_written_on = DateTime.MinValue;
			for (int i = 0; i < holders.Count; i++)
			{
				if (holders[i].references[0].reference.Layer == layer)
				{
					SpriteSheet sheet = (SpriteSheet)holders[i].references[0].reference.Atlas;
					last_written_on = last_written_on.CompareTo(sheet.last_written_on) > 1 ? sheet.last_written_on : last_written_on;
					references.Add(new SpriteSheetReference(sheet, holders[i]));
					load_info.DoProgress(1);
				}
			}
			// m is the first index not yet known to be assigned, and it only moves past an
			// assigned run at the start. Trace with A, B, C where B does not fit: A is placed and
			// m becomes 1, then C is placed. On the next pass B is placed and m becomes 2, then C
			// is already assigned and m becomes 3, so the loop ends.
			while (m < references.Count)
			{
				load_info.WaitForNotQuite();
				AtlasMaker atlas = new AtlasMaker(layer);
				for (int s = m; s < references.Count; s++)
				{
					if (references[s].Reference.assigned)
					{
						if (m == s)
							m++;
						continue;
					}
					if (atlas.TryAddTexture(references[s].Reference))
					{
						references[s].Reference.assigned = true;
						if (m == s)
							m++;
						load_info.DoProgress(20);
					}
				}

				// An empty maker is dropped and no task is queued for it.
				if (atlas.holders.Count > 0)
				{
					tasks.Add(() => 
					{ 
						load_info.WaitForNotQuite();

						TextureHolder done = null;
						// With dynamic sprites on, each layer whose handler has sprites gets a
						// dynamic atlas, built with a float chosen per layer, and the handler is
						// pointed at it. Every other case builds a plain atlas.
						if (Main.settings.dynamic_sprites)
						{
							if (layer == SpriteLayer.Entity && !Entity_sprites.Empty)
							{
								Entity_atlas = atlas.GetDynamicAtlas(graphics, layer, load_info, 10F);
								done = Entity_atlas.Atlas;
								Entity_sprites.AssignAtlas(Entity_atlas);
							}
							else if (layer == SpriteLayer.Shape && !Shape_sprites.Empty)
							{
								Shape_atlas = atlas.GetDynamicAtlas(graphics, layer, load_info, 10F);
								done = Shape_atlas.Atlas;
								Shape_sprites.AssignAtlas(Shape_atlas);
							}
							else if (layer == SpriteLayer.Shadows && !Shadows_sprites.Empty)
							{
								Shadows_atlas = atlas.GetDynamicAtlas(graphics, layer, load_info, 4F);
								done = Shadows_atlas.Atlas;
								Shadows_sprites.AssignAtlas(Shadows_atlas);
							}
							else if (layer == SpriteLayer.LightShape && !Light_shape_sprites.Empty)
							{
								Light_shape_atlas = atlas.GetDynamicAtlas(graphics, layer, load_info, 4F);
								done = Light_shape_atlas.Atlas;
								Light_shape_sprites.AssignAtlas(Light_shape_atlas);
							}
							else if (layer == SpriteLayer.Background && !Background_sprites.Empty)
							{
								Background_atlas = atlas.GetDynamicAtlas(graphics, layer, load_info, 3F);
								done = Background_atlas.Atlas;
								Background_sprites.AssignAtlas(Background_atlas);
							}
							else
                            {
								done = atlas.GenerateAndAssign(graphics, layer, load_info);
							}
						}
						else
						{
							done = atlas.GenerateAndAssign(graphics, layer, load_info);
						}
						// Tags the texture with its layer, so the layer can be read from the
						// Texture2D itself.
						done.texture.Texture_safe.Tag = layer;
						atlases.Add(done);
					}, true);
				}
			}
			GC.Collect();
		}
		static bool SmallerAtlasSpriteHolder(AtlasSpriteHolder a, AtlasSpriteHolder b) => (a.sprite_rectangles[0].Width * a.sprite_rectangles[0].Height > b.sprite_rectangles[0].Width * b.sprite_rectangles[0].Height);
		/// <summary>
		/// Returns null when the Shaders lookup yields no entity for the name.
		/// </summary>
		Effect GetShader(string name)
		{
			ShaderEntity sh = Shaders[name];
			if (sh != null)
				return sh.Effect;
			return null;
		}
		/// <summary>
		/// Moves the temporary lists into arrays, lets every entity finish loading, then builds the
		/// typed collections and numbers the entities. CheckIntegrity runs only after every
		/// collection exists.
		/// </summary>
		void TransferData()
        {
			All_entities = load_collection.all_entities.ToArray();
			All_textures = load_collection.all_textures.ToArray();
			All_sprites = load_collection.all_sprites.ToArray();
			All_stsi = load_collection.all_stsi.ToArray();
			Fonts = new EntityCollection<FontEntity>(load_collection.all_fonts.ToArray());

			for (int i = 0; i < All_entities.Length; i++)
				All_entities[i].OnLoadEnd(this);
			load_collection.all_entities = null;
			load_collection.all_textures = null;
			load_collection.all_sprites = null;
			// After this point GetFontSprites would find no collection to read.
			load_collection = null;

			// Each GetEntities call scans every entity and matches the exact type, so an entity
			// appears only in the collection of its own class.
			Tiles = GetEntities<TileEntity>();
			Trees = GetEntities<TreeEntity>();
			Deco = GetEntities<DecoEntity>();
			Mountains = GetEntities<MountainEntity>();
			Rails = GetEntities<RailsEntity>();
			RailBridges = GetEntities<RailBridgeEntity>();
			RailSignals = GetEntities<RailSignalEntity>();
			Stations = GetEntities<StationEntity>();
			StationPlatforms = GetEntities<StationPlatformEntity>();
			ManMadeDecor = GetEntities<ManMadeDecorEntity>();
			CityBuildings = GetEntities<CityBuildingEntity>();
			ResidentialBuildings = GetEntities<ResidentialBuildingEntity>();
			CommercialBuildings = GetEntities<CommercialBuildingEntity>();
			ServiceBuildings = GetEntities<ServiceBuildingEntity>();
			CityDecorations = GetEntities<CityDecorationEntity>();
			CityStorage = GetEntities<CityStorageEntity>();
			Roads = GetEntities<RoadEntity>();
			CityHalls = GetEntities<CityHallEntity>();
			Bridges = GetEntities<BridgeEntity>();
			PopWorkers = GetEntities<PopWorkerEntity>();
			Deposits = GetEntities<DepositEntity>();
			Factories = GetEntities<FactoryEntity>();
			FactoryUpgrades = GetEntities<FactoryUpgradeEntity>();
			FactoryExpansion = GetEntities<FactoryExpansionEntity>();
			Plantations = GetEntities<PlantationEntity>();
			Wagons = GetEntities<WagonEntity>();
			TrainDepots = GetEntities<TrainDepotEntity>();
			Services = GetEntities<ServiceEntity>();
			Warehouses = GetEntities<WarehouseEntity>();
			WarehouseExpansions = GetEntities<WarehouseExpansionEntity>();
			DistributionCenters = GetEntities<DistributionCenterEntity>();
			Goods = GetEntities<GoodsEntity>();
			// A good's Type_id equals its index in Goods.
			for (int i = 0; i < Goods.Length; i++)
				Goods[i].Type_id = i;
			People = GetEntities<PeopleEntity>();
			// Type ids are stored as bytes, so at most 256 people types fit; the loop below uses an
			// int counter and casts each id to a byte.
			if (People.Length > 256)
				throw new Exception("There can only be 256 types of people in total.");
			all_people_types = new byte[People.Length];
			// The int counter reaches People.Length and ends; every id up to 255 fits in a byte.
			for (int i = 0; i < People.Length; i++)
            {
				all_people_types[i] = (byte)i;
				People[i].Type_id = (byte)i;
			}

			UI = GetEntities<UIEntity>();
			Panels = GetEntities<PanelEntity>();
			Shaders = GetEntities<ShaderEntity>();
			Filters = GetEntities<FilterEntity>();
			FreeFonts = GetEntities<FreeFontEntity>();
			GameRules = GetEntities<GameRulesEntity>();
			Thresholds = GetEntities<ThresholdEntity>();
			DayTimes = GetEntities<DayTimeEntity>();
			CityNames = GetEntities<CityNamesEntity>();
			AdvancedTerrainGenerators = GetEntities<ATGenerationEntity>();
			Biomes = GetEntities<BiomeEntity>();
			Particles = GetEntities<ParticleEntity>();
			Songs = GetEntities<SongEntity>();
			Sounds = GetEntities<SoundEntity>();
			Ambience = GetEntities<AmbienceSoundEntity>();
			Engines = GetEntities<EngineSoundEntity>();
			SaveGames = GetEntities<SaveGameEntity>();
			Scenarios = GetEntities<ScenarioEntity>();
			// Sorted by Weight ascending, using the difference of the two weights as the
			// comparison.
			Scenarios.Sort((a, b) => { return a.Weight - b.Weight; });
			Blueprints = GetEntities<BlueprintEntity>();
			// Blueprint files are read from the Blueprints folder under the app data path.
			Blueprint_folder = BlueprintFolder.Get(GetAppDataPath() + "Blueprints", Blueprints);
			for (int i = 0; i < Engines.Length; i++)
				Engines[i].id = i;

			// Ambience ids equal their index, and the sound arrays line up with Ambience by index.
			// The sound system is locked while it is initialised.
			if (Main.graphics != null)
			{
				SoundEffect[] sounds = new SoundEffect[Ambience.Length];
				int[] priority = new int[Ambience.Length];
				for (int i = 0; i < sounds.Length; i++)
				{
					sounds[i] = Ambience[i].Sound;
					priority[i] = Ambience[i].Priority;
					Ambience[i].id = i;
				}
				lock (Main.sound_system)
					Main.sound_system.Ambience.Initialize(sounds, priority);
			}

			for (int i = 0; i < All_entities.Length; i++)
				All_entities[i].CheckIntegrity();

			//Set threshold id's
			MarkThreshold(Tiles);
			// Runs after CheckIntegrity; each collection is numbered on its own, starting from 0.
			MarkThreshold(Deposits);
			MarkThreshold(Trees);
			MarkThreshold(Deco);
			MarkThreshold(AdvancedTerrainGenerators);
			MarkThreshold(Blueprints);

			// Costs are computed only after threshold ids are set.
			for (int i = 0; i < Blueprints.Length; i++)
				Blueprints[i].GetCost();
		}
		/// <summary>
		/// Sets Threshold_id to the item's index within this one collection.
		/// </summary>
		private static void MarkThreshold<T>(EntityCollection<T> items) where T : EntityWithIcon
        {
			for (int i = 0; i < items.Length; i++)
				items[i].Threshold_id = i;
		}
		/// <summary>
		/// Sprites run their step from last to first; tiles run theirs only after all sprites have
		/// finished.
		/// </summary>
		void SpritesAfterLoad()
        {
			for (int i = All_sprites.Length - 1; i >= 0 ; i--)
				All_sprites[i].RunAfterLoad();
			for (int i = 0; i < Tiles.Length; i++)
				Tiles[i].RunAfterLoad();
		}
		/// <summary>
		/// Creates each Texture2D on Main.graphics' device and then clears the texture's data, so
		/// GetTexture2D must come first.
		/// </summary>
		void FinalizeTextures()
        {
			for (int i = 0; i < All_textures.Length; i++)
			{
				All_textures[i].texture.GetTexture2D(Main.graphics.GraphicsDevice);
				All_textures[i].texture.ClearData();
			}
		}
		/// <summary>
		/// Wraps each font texture in an unnamed SpriteSheet whose single rectangle covers the
		/// whole texture, on the UI layer. Both go into load_collection, so this has to run before
		/// TransferData.
		/// </summary>
		SpriteDirectional[] GetFontSprites()
        {
			SpriteDirectional[] font_sprites = new SpriteDirectional[load_collection.all_fonts.Count];
			for (int i = 0; i < font_sprites.Length; i++)
			{
				font_sprites[i] = new SpriteDirectional(this);
				SpriteSheet holder = new SpriteSheet("");

				holder.texture = load_collection.all_fonts[i].font.Texture;
				font_sprites[i].Atlas = holder;
				load_collection.all_textures.Add(holder);

				font_sprites[i].Rectangle = new Rectangle[] { new Rectangle(0, 0, load_collection.all_fonts[i].font.Texture.Width, load_collection.all_fonts[i].font.Texture.Height) };
				font_sprites[i].Offset = new Vector2[1];
				font_sprites[i].Layer = SpriteLayer.UI;
				load_collection.all_sprites.Add(font_sprites[i]);
			}
			return font_sprites;
		}
		/// <summary>
		/// Relies on Fonts and font_sprites having the same length and order: font i takes sprite
		/// i's texture and rectangle position.
		/// </summary>
		void ApplyFontSprites(SpriteDirectional[] font_sprites)
        {
			for (int i = 0; i < this.Fonts.Length; i++)
				this.Fonts[i].font.ChangeTexture(font_sprites[i].Atlas.texture, font_sprites[i].Rectangle[0].Location.ToVector2());
		}
		/// <summary>
		/// Skips dummy entities and matches the runtime type exactly, not by inheritance.
		/// </summary>
		EntityCollection<T> GetEntities<T>() where T : EntityBase
		{ 
			List<T> _ent = new List<T>();
			for (int i = 0; i < All_entities.Length; i++)
			{
				if (!All_entities[i].Dummy && All_entities[i].GetType() == typeof(T))
					_ent.Add((T)All_entities[i]);
			}
			return new EntityCollection<T>(_ent.ToArray());
		}
		/// <summary>
		/// Disposes every texture's data but keeps the array.
		/// </summary>
		public void Unload()
        {
			if (All_textures != null)
			{
				for (int i = 0; i < All_textures.Length; i++)
					All_textures[i].texture.Dispose();
			}
		}
		/// <summary>
		/// Null or "" returns null. Otherwise it returns the first entity whose name matches
		/// exactly, then the first replacement whose old name matches, else null.
		/// </summary>
		public EntityBase GetByName(string name)
        {
			if (name == null || name == "")
				return null;
			for (int i = 0; i < All_entities.Length; i++)
            {
				if (All_entities[i].name == name)
					return All_entities[i];
            }
			for (int i = 0; i < Replacements.Count; i++)
            {
				if (Replacements[i].Old_name == name)
					return Replacements[i].Entity;
			}
			return null;
        }

		/// <summary>
		/// Indexes Panels by name and reads its sprite; this relies on a panel with that name
		/// existing.
		/// </summary>
		public SpriteDirectional GetPanelSprite(string name) => Panels[name].sprite;

		/// <summary>
		/// "Data" is appended last, so the other three paths hang off the game folder itself. For
		/// example, &lt;game&gt; gives &lt;game&gt;{Sp}Loading, &lt;game&gt;{Sp}Crash and
		/// &lt;game&gt;{Sp}Data.
		/// </summary>
		public static void GetDataPaths()
		{
			data_path = GetGameFolderPath();
			loading_path = data_path + $"{Sp}Loading";
			crash_path = data_path + $"{Sp}Crash";
			mgcb_path = data_path + $"{Sp}MGCB{Sp}MGCB.exe";
			data_path += $"{Sp}Data";
		}
		/// <summary>
		/// Creates the folder if it is missing; the returned path ends with a separator.
		/// </summary>
		public static string GetSaveGamePath()
		{
			string path = GetAppDataPath() + $"Saved Games{Sp}";
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);

			UploadDemoSaves(path);
			return path;
		}
		private static void UploadDemoSaves(string path)
		{
		}
		/// <summary>
		/// Copies the embedded name.save and name.jpg into path without overwriting existing files.
		/// </summary>
		private static void UploadDemoSaves(string path, string name)
        {
			CopySaveAssembly(path + name + ".save", name + ".save");
			CopySaveAssembly(path + name + ".jpg", name + ".jpg");
		}
		/// <summary>
		/// An existing file is kept unless force is set, in which case it is deleted and rewritten.
		/// If no resource named "Sweet_Transit.Savegames." + name exists, nothing is written.
		/// </summary>
		private static void CopySaveAssembly(string path, string name, bool force = false)
		{
			if (File.Exists(path))
			{
				if (!force)
					return;
				File.Delete(path);
			}

			using (Stream? assembly_stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Sweet_Transit.Savegames." + name))
			{
				if (assembly_stream != null)
				{
					using (FileStream stream = new FileStream(path, FileMode.Create))
					{
						byte[] buffer = new byte[assembly_stream.Length];
						assembly_stream.Read(buffer);
						stream.Write(buffer);
					}
				}
			}
		}
		/// <summary>
		/// Reads the whole embedded resource into memory, decodes it with WorldMaker.Decode and
		/// wraps the result in a ReadingStream.
		/// </summary>
		public static ReadingStream GetAssemblySaveStream(string name)
		{
			Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Sweet_Transit.Savegames." + name);

			byte[] buffer = new byte[stream.Length];
			stream.Read(buffer, 0, buffer.Length);
			stream.Dispose();
			return new ReadingStream(World.WorldMaker.Decode(buffer));
		}
		public static string GetAutoSaveGamePath()
		{
			string path = GetAppDataPath() + $"Autosaves{Sp}";
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);
			return path;
		}
		/// <summary>
		/// Creates the folder when it is missing. The result ends with a separator, so callers
		/// append names directly.
		/// </summary>
		public static string GetAppDataPath()
		{
			string data_folder_path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
			data_folder_path += $"{Sp}Sweet Transit{Sp}";
			if (!Directory.Exists(data_folder_path))
				Directory.CreateDirectory(data_folder_path);
			return data_folder_path;
		}
		public static string GetGameFolderPath() => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

		/// <summary>
		/// Copies into an array one element longer, with the new texture last.
		/// </summary>
		public void AddTexture(TextureHolder texture)
        {
			TextureHolder[] holder = new TextureHolder[All_textures.Length + 1];
			All_textures.CopyTo(holder, 0);
			holder[All_textures.Length] = texture;
			All_textures = holder;
        }
		/// <summary>
		/// Removes only the first holder whose texture matches; with no match the array is left
		/// unchanged.
		/// </summary>
		public void RemoveTexture(STMG.Drawing.TextureData texture)
        {
			for (int i = 0; i < All_textures.Length; i++)
            {
				if (All_textures[i].texture == texture)
                {
					RemoveTexture(i);
					break;
                }
            }
        }
		/// <summary>
		/// Copies every element except id into an array one shorter. For example, removing id 1
		/// from [a, b, c, d] gives [a, c, d].
		/// </summary>
		private void RemoveTexture(int id)
        {
			TextureHolder[] holder = new TextureHolder[All_textures.Length - 1];
			int from = 0, to = 0;
			for (; from < All_textures.Length; from++)
            {
				if (from != id)
					holder[to++] = All_textures[from];
			}
			All_textures = holder;
        }
		/// <summary>
		/// Ignores any failure on a single texture. The PNG writes are queued on the worker, and
		/// WaitForOthers waits for them.
		/// </summary>
		public void DumpAtlases()
		{
			Directory.CreateDirectory(GetAppDataPath() + "Atlas");
			for (int i = 0; i < All_textures.Length; i++)
            {
				try
				{
					if (!DumpAtlas(i))
						DumpTexture(i);
				}
				catch { }
			}
			WaitForOthers(true);
		}
		/// <summary>
		/// Returns false for anything that is not an Atlas, so DumpAtlases falls back to
		/// DumpTexture and an index-only file name.
		/// </summary>
		private bool DumpAtlas(int i)
		{
			Atlas atlas = All_textures[i] as Atlas;
			if (atlas == null)
				return false;

			string name = GetAppDataPath() + $"Atlas{Sp}{i}_{((Atlas)All_textures[i]).name}.png";
			ThreadWorker.Tasks.Add(() => { DumpAtlas(name, atlas.texture.Texture_safe); }, true);
			return true;
		}
		private void DumpTexture(int i)
		{
			string name = GetAppDataPath() + $"Atlas{Sp}{i}.png";
			ThreadWorker.Tasks.Add(() => { DumpAtlas(name, All_textures[i].texture.Texture_safe); }, true);
		}
		/// <summary>
		/// DXT1 and DXT5 textures go through the STMG encoders; other formats use SaveAsPng. Errors
		/// are ignored.
		/// </summary>
		private static void DumpAtlas(string name, Texture2D atlas)
        {
			try
			{
				SurfaceFormat format = atlas.Format;
				switch (format)
				{
					case SurfaceFormat.Dxt1:
						STMG.Image.DXT.DXT1.SaveAsPng(atlas, name);
						break;
					case SurfaceFormat.Dxt5:
						STMG.Image.DXT.DXT5.SaveAsPng(atlas, name);
						break;
					default:
						using (FileStream stream = new FileStream(name, FileMode.Create))
							atlas.SaveAsPng(stream, atlas.Width, atlas.Height);
						break;
				}
			}
			catch { }
		}

		public static bool DevTools()
		{
			if (dev_tools)
				return true;
			return false;
		}
		/// <summary>
		/// Defaults to Bgr565. It switches to Color only when a Direct3D 11 device reports that
		/// B5G6R5 cannot be used for Texture2D. With no device, or one that is not Direct3D 11, it
		/// stays Bgr565.
		/// </summary>
		public static void CheckSupport()
		{
			try_bgr565 = SurfaceFormat.Bgr565;
			if (Main.main == null || Main.main.GraphicsDevice == null)
				return;
			SharpDX.Direct3D11.Device _device = Main.main.GraphicsDevice.Handle as SharpDX.Direct3D11.Device;
			if(_device != null && (_device.CheckFormatSupport(SharpDX.DXGI.Format.B5G6R5_UNorm) & SharpDX.Direct3D11.FormatSupport.Texture2D) != SharpDX.Direct3D11.FormatSupport.Texture2D)
				try_bgr565 = SurfaceFormat.Color;
		}
		/// <summary>
		/// Loads every song, then starts a random one chosen from 0 to Length - 1.
		/// </summary>
		public void LoadSongs()
        {
			if (Songs.Length == 0)
				return;
			for (int i = 0; i < Songs.Length; i++)
				Songs[i].LoadSong();
			SongPlayer.SetSong(new Random().Next(0, Songs.Length));
		}
		/// <summary>
		/// The file's parent folder serves as the project, output and intermediate folder for the
		/// Windows build.
		/// </summary>
		public static void ContentConstruct(string path)
		{
			string _parent = Path.GetDirectoryName(path);
			PipelineManager manager = new PipelineManager(_parent, _parent, _parent);

			manager.Platform = TargetPlatform.Windows;
			manager.Profile = Main.graphics.GraphicsProfile;

			manager.BuildContent(path);
		}
		/// <summary>
		/// Builds both outputs from one source. For example, "water.fx" gives "water.xnb" and
		/// "water.gl.xnb".
		/// </summary>
		public static void ShaderConstruct(string path)
		{
			ShaderConstruct(path, ".xnb", "/Profile:DirectX_11");
			ShaderConstruct(path, ".gl.xnb", "/Profile:OpenGL");
		}
		/// <summary>
		/// Runs mgfxc.exe from the assembly's folder. Stderr is read to the end before WaitForExit,
		/// so a full pipe cannot block both processes. Any stderr text is saved next to the output
		/// as, for example, "water.xnb.error.txt".
		/// </summary>
		private static void ShaderConstruct(string path, string end, string parameters)
		{
			Process process = new Process
			{
				StartInfo = new ProcessStartInfo
				{
					UseShellExecute = false,
					CreateNoWindow = true
				},
			};

			process.StartInfo.FileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Sp.ToString() + "mgfxc.exe";
			process.StartInfo.ArgumentList.Add(path);
			process.StartInfo.ArgumentList.Add(path.Replace(".fx", end));
			process.StartInfo.ArgumentList.Add(parameters);
			process.StartInfo.RedirectStandardError = true;
			process.Start();
			string result = process.StandardError.ReadToEnd();
			process.WaitForExit();

			if(result != null && result != "")
				File.WriteAllText(path.Replace(".fx", end) + ".error.txt", result);
		}

		/// <summary>
		/// Any value not listed, None included, maps to "None".
		/// </summary>
		public static string GetStateString(LoadState state) => state switch
		{
			LoadState.Definitions => "Reading definitions",
			LoadState.Sprites => "Loading sprites",
			LoadState.Cropping => "Cropping sprites",
			LoadState.Atlas => "Generating atlas",
			LoadState.Done => "Done",
			_ => "None",
		};
		/// <summary>
		/// Does nothing unless Defaults.reload_shaders is set. Each shader reloads, and GameShaders
		/// is refreshed only if at least one Effect instance changed.
		/// </summary>
		public void ReloadShaders()
        {
			if (!Defaults.reload_shaders)
				return;
			bool has_replaced = false;
            for (int i = 0; i < this.Shaders.Length; i++)
			{
				Effect old = Shaders[i].Effect;
				Shaders[i].Load();
				has_replaced |= old != Shaders[i].Effect;
			}
			if (has_replaced)
				GameShaders.ReloadShaders();
		}
	}
}
