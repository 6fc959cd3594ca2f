/*
 * Represents one building attached to a factory. It hands goods transfer and selection over to the
 * owning factory, tracks whether it is connected and has a stocked road, and spawns walkers from
 * its entrances. Factory connection passes set Connects and call FindRoad and GetConnecting, and
 * their results decide the problem icons and tooltips, which both check the same three conditions
 * in the same order. Creation and destruction change the world build count and the factory upkeep
 * total in opposite directions, and both skip dummy entities. Saving writes a type byte, the base
 * data and one extra float, and loading reads them back in the same order.
 */
using STMG.Utility;

namespace Sweet_Transit.World.User
{
	using System;

	using Entity;
	using Entity.Collision;
	using STVisual.Utility;
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Graphics;
	using CustomGraphics.Drawing;
	using UIPresets;
	using UIPresets.Tooltips;
	using UIPresets.Factory;
	using Build;
	using Walkers;

	public class FactoryExpansionUser : StructureUser, ITransferPointGet, ISelectable, IWorldUserInfo
	{
		/// <summary>
		/// Number of workers shown at this building. FactorySettings sets and clears it when it
		/// spreads the factory's workforce, and drawing uses it only when it is above zero.
		/// </summary>
		public byte workers;

		/// <summary>
		/// Walking nodes built from the factory's walker nodes. It is null until SetEntrances runs,
		/// and every loop over it checks for that.
		/// </summary>
		protected Walkers.WalkingNode[] entrances;

		/// <summary>
		/// Index of this building in the factory's expansion list. It is passed to
		/// RemoveExpansionBuilding on destroy and rewritten on load.
		/// </summary>
		protected int id_expansion;

		public int Id_factory { get; internal set; }
		public FactoryUser Factory => Main.World.factories[Id_factory];


		private bool connects;
		public bool Connects
		{
			get => connects;
			set => connects = value;
		}

		/// <summary>
		/// Result of the last GetConnecting call. OnCreate sets it to true when the entity has no
		/// required entity, so such buildings never show the requirement problem.
		/// </summary>
		public bool Last_connecting { get; private set; } = false;

		private FactoryExpansionEntity Entity => (FactoryExpansionEntity)entity;

		/// <summary>
		/// Road state: 0 before FindRoad has run, 1 when none of the factory's roads holds goods,
		/// and 2 when at least one does.
		/// </summary>
		private byte has_road;
		public bool Has_road => has_road == 2;

		/// <summary>
		/// Particles are drawn only while the owning factory has an update speed above zero.
		/// </summary>
		protected override bool draw_particles => Factory.Settings.Update_speed > 0;

		public WorldUser Get_select_user => Factory;

		public bool Needs_connection => true;

		#region CONSTRUCTORS

		public FactoryExpansionUser()
		{

		}

		public FactoryExpansionUser(TileUser tile, BuildItemSettings settings, int id_factory, int id_expansion) : base(tile, settings)
		{
			Id_factory = id_factory;

			this.id_expansion = id_expansion;
		}
		#endregion

		#region IMPLEMENTATION

		public ITransferPoint GetGoodsTransfer()
		{
			return Factory;
		}
		#endregion


		#region DRAW
		protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
		{
			base.DoDraw(camera, layers);

			// Worker figures are drawn only at or above the people zoom level.
			if (workers > 0 && camera.Zoom >= GameData.Defaults.people_draw_zoom)
			{
				entity.Workers.Draw(camera, layers, this, workers);
			}

			DrawProblems(camera, layers);
		}

		protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
		{
			Color color = GetBuildModeColor(Factory, build_id, this);
			Vector2 local_position = camera.WorldToScreen(position);

			entity.Sprite?.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite).Draw(layers[(int)DrawLayers.EntityMiddle], local_position, color, camera.Zoom);

			DrawProblems(camera, layers);
		}

		public void DrawWalkingNodes(Camera camera, STMG.Drawing.DrawBatchLayer<VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer)
		{
			if (entrances != null)
				for (int i = 0; i < entrances.Length; i++)
				{
					entrances[i].Draw(camera, layer);
				}
		}

		/// <summary>
		/// The checks run in priority order so that only one icon shows: a missing connection
		/// first, then a missing stocked road for entities that need one, then an unmet required
		/// neighbour. ShowTooltip follows the same order.
		/// </summary>
		private void DrawProblems(Camera camera, DrawSpriteCollectionLayers layers)
		{
			if (!connects)
			{
				WorldProblemIcons.Connection(this, camera, layers);
			}
			else if (Entity.Needs_road && !Has_road)
			{
				WorldProblemIcons.Road(this, camera, layers);
			}
			else if (!Last_connecting)
			{
				WorldProblemIcons.Connection(this, camera, layers);
			}
		}

		public void ShowTooltip()
		{
			if (!connects)
				ProblemTooltips.Connection(this);
			else if (Entity.Needs_road && !Has_road)
				ProblemTooltips.Road(this);
			else if (!Last_connecting && Entity.Requires.Entity != null)
				ProblemTooltips.Connection(this, Entity.Requires.Entity.Translated_name);
		}
		#endregion

		/// <summary>
		/// Problem registration changes only when the state changes, so repeated calls with the
		/// same result leave the road problem list alone. For example, going from 0 to 1 registers
		/// the problem, and going from 1 to 2 unregisters it.
		/// </summary>
		public void FindRoad()
		{
			byte original = has_road;

			GrowArray<IRoadUser> roads = GetRoads(Factory);

			has_road = 1;
			for (int i = 0; i < roads.Count; i++)
			{
				if (roads[i].Storage.Count > 0)
				{
					has_road = 2;
					break;
				}
			}

			if (has_road == original)
			{
				return;
			}
			else if (has_road == 2)
			{
				Main.World.Problems.Road.Unregister(this);
			}
			else
			{
				Main.World.Problems.Road.Register(this);
			}
		}

		protected override void DoDestroy()
		{
			base.DoDestroy();

			Factory?.RemoveExpansionBuilding(id_expansion);

			ClearEntrances();
			// States 0 and 1 may still be registered as a road problem, so they are unregistered
			// here and a destroyed building leaves no road problem behind.
			if (has_road != 2)
			{
				Main.World.Problems.Road.Unregister(this);
			}

			// Dummy entities were never counted in OnCreate, so nothing is subtracted for them
			// here.
			if (entity.Dummy)
			{
				return;
			}

			// This reverses OnCreate: the built count for this entity's threshold drops and its
			// upkeep cost is added back to the HUD total.
			lock (Main.World.threshold.Factory_expansions)
			{
				Main.World.threshold.Factory_expansions[entity.Threshold_id].Built--;
			}

			lock (Main.World.threshold.Factories)
			{
				UIPresets.HudInfo.HudInfoUI.upkeep_factories += entity.Upkeep_coins_cost;
			}
		}

		public override void OnCreate(TileUser tile)
		{
			base.OnCreate(tile);

			if (entity.Dummy)
			{
				return;
			}

			// Without a required entity there is nothing to connect to, so the requirement counts
			// as met.
			if (Entity.Requires.Entity == null)
			{
				Last_connecting = true;
			}

			lock (Main.World.threshold.Factory_expansions)
			{
				Main.World.threshold.Factory_expansions[entity.Threshold_id].Built++;
			}

			lock (Main.World.threshold.Factories)
			{
				UIPresets.HudInfo.HudInfoUI.upkeep_factories -= entity.Upkeep_coins_cost;
			}
		}

		/// <summary>
		/// The factory id must already be set, because the entrances come from that factory's
		/// walker nodes.
		/// </summary>
		public void SetEntrances()
		{
			entrances = GetEntrances(Factory.walker_nodes);
		}

		/// <summary>
		/// Destroys each node but keeps the array; SetEntrances replaces it.
		/// </summary>
		public void ClearEntrances()
		{
			if (entrances != null)
				for (int i = 0; i < entrances.Length; i++)
				{
					entrances[i].Destroy();
				}
		}

		public void TrySpawnWalker(WorldUser target, PopWorkerEntity walker = null)
		{
			// Walkers spawn only on batches that are multiples of the entity's interval. With an
			// interval of 3, batches 0, 3 and 6 spawn and the others return here.
			if (Factory.batch % Entity.Walker_every_batch != 0)
			{
				return;
			}

			if (entity.Walkers == null || entrances == null)
			{
				return;
			}

			// The start index mixes world time with the factory's walker count, so successive
			// spawns start at different entrances. The loop then goes at most once round all
			// entrances and stops at the first one with connections. With 4 entrances and an index
			// of 9, it tries entrance 1, then 2, 3 and 0.
			int index = (int)Main.World.time.Second_factor * 564 + Main.World.time.Seconds_passed + Factory.walkers.Count;
			int time = 0;
			while (time < entrances.Length)
			{
				if (entrances[index % entrances.Length].Connections > 0)
				{
					break;
				}
				++time;
				++index;
			}

			// Every entrance was tried and none has a connection.
			if (time == entrances.Length)
			{
				return;
			}

			// Uses the walker passed in if there is one; otherwise it picks a walker type with the
			// same index, taken modulo the length of the walker list.
			Factory.walkers.Add(entrances[index % entrances.Length], target, walker ?? entity.Walkers[index % entity.Walkers.Length].Entity);
		}


		/// <summary>
		/// Used on load, where the building's slot in the factory list sets its id.
		/// </summary>
		internal virtual void OverrideExpansionID(int id)
		{
			id_expansion = id;
		}

		#region CONTROL
		public override ContextTemplate GetContextControl()
		{
			return new FactoryExpansionContext(this);
		}

		/// <summary>
		/// Destroying also needs the world's factory limitation flag to allow it.
		/// </summary>
		public override bool CanDestroy()
		{
			return base.CanDestroy() && Main.World.Limitations.D_factories;
		}

		/// <summary>
		/// This will recursively scan the requirement structure to determine if upgrades should be connected,
		/// this will allows factories to be connedted to other factories
		/// </summary>
		/// <param name="entity">The required entity to test against</param>
		/// <returns>Returns the amount of coverage of required data</returns>
		public int GetConnecting(FactoryExpansionEntity entity)
		{
			// Counts overlapping buildings of the same factory whose entity is the one asked for
			// and that have a road if they need one. When that entity has a requirement of its
			// own, a match counts only if it in turn finds its own required neighbour. So a chain
			// where A needs B and B needs C is met only when the buildings touch in that order.
			DynamicArray<CollisionPosition> collisions = BuildStructure.GetCollisions(this.entity, position, Direction);

			int count = 0;
			for (int i = 0; i < collisions.Count; i++)
			{
				if (collisions[i].user is FactoryExpansionUser index && index.Id_factory == Id_factory && index.entity == entity)
				{
					if (!index.Entity.Needs_road || index.Has_road)
					{
						if (entity.Requires.Entity != null)
						{
							if (index.GetConnecting(entity.Requires.Entity) > 0)
								count++;
						}
						else
						{
							count++;
						}
					}
				}
			}

			// The result is stored on the building doing the check, and every recursive call
			// stores its own; the problem icon and tooltip read it.
			Last_connecting = count > 0;
			return count;
		}
		#endregion

		protected override Type GetEntityType()
		{
			return typeof(FactoryExpansionEntity);
		}

		public override void UpdateControl()
		{
			// Captured before the base update, which may change direction or variation.
			byte direction = Direction;
			int variation = Variation;

			base.UpdateControl();

			// Entrances are rebuilt only when rotation or variation changed and entrances already
			// exist.
			if (direction == Direction && variation == Variation || entrances == null)
			{
				return;
			}

			ClearEntrances();
			SetEntrances();
		}

		#region DATA
		public override void GetData(SavingHeader header, SavingStream stream)
		{
			#region HEADER
			stream += (byte)UserID.FactoryExpansion; 
			#endregion

			base.GetData(header, stream);

			//field to use only for factory expansions after the 0.2.16 version
			stream += 0f;
		}

		public override void SetData(SavingHeader header, ReadingStream stream)
		{
			//TYPING
			byte type = stream;

			base.SetData(header, stream);

			//field to use only for factory expansions after the 0.2.16 version
			float original = stream;
		}
		#endregion
	}
}
