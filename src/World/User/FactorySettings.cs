/*
 * Holds a factory's computed working state: speed, worker and goods containers, its expansion
 * buildings, attached roads, bridges and stations, and its power producer. Connection passes mark
 * attached pieces as unconnected and validate them again. They then refresh road membership and
 * road stock, and register one connection problem that counts whatever is still unconnected.
 * Recalculate runs the upgrade calculator over the expansions, rebuilds the containers and moves
 * the old contents across. It then works out Update_speed from worker rest and fill, upkeep, power
 * and bonus goods, and spreads the worker count over the main building and the expansions. Saving
 * is split between GetData and GetDataCustom, and each is read back by its matching SetData method
 * in the same order.
 */
using STMG.Utility;
using Sweet_Transit.World.Build;

namespace Sweet_Transit.World.User
{
	using System;
	using System.Runtime.CompilerServices;

	using Microsoft.Xna.Framework;

	using STVisual.Utility;

	using Goods;
	using People;
	using Entity;
	using Entity.Upgrades;
	using Power;

	public class FactorySettings
	{
		/// <summary>
		/// 0 means the value has not been worked out yet. RecalculateSpecialization sets it to 1
		/// before the attached distribution centers apply theirs, and only values above 1 change
		/// GetBonus.
		/// </summary>
		public int specialization;

		public FactoryUser User { get; private set; }

		/// <summary>
		/// Multiplier from stocked bonus goods. GetBonusEfficiency rebuilds it each time, starting
		/// from 1.
		/// </summary>
		public float bonus = 1f;
		public float Speed { get; private set; }
		/// <summary>
		/// Effective production speed set in RecalculateUpdateSpeed; expansion particles are drawn
		/// only while it is above 0.
		/// </summary>
		public float Update_speed { get; private set; }
		public float Rest_speed { get; private set; }

		public People.FactoryContainer Workers { get; private set; }
		public Goods.FactoryContainer Bonus { get; private set; }
		public Goods.FactoryContainer Input { get; private set; }
		public Goods.FactoryContainer Output { get; private set; }

		public GrowArray<FactoryExpansionUser> Expansion { get; private set; }

		public ThreadSafeUserArray<RoadUser> Roads { get; private set; }
		public GrowArray<BridgeData> Bridges { get; private set; }
		public GrowArray<StationUser> Stations { get; private set; }

		public PowerProducer Power { get; private set; }

		public Timer bonus_timer;
		public Timer production_timer;
		public Timer rest_timer;
		public Timer efficiency_timer;

		/// <summary>
		/// Worker total from the last distribution. DistributeWorkers works from the difference
		/// between this and the new total.
		/// </summary>
		private int last_workers;

		public FactorySettings(FactoryUser user)
		{
			this.User = user;

			bonus_timer = new Timer(1.0f);
			production_timer = new Timer(1.0f);
			rest_timer = new Timer(1.0f);
			efficiency_timer = new Timer(1.0f);

			Expansion = new GrowArray<FactoryExpansionUser>(1);

			Roads = new ThreadSafeUserArray<RoadUser>(2);
			Bridges = new GrowArray<BridgeData>(2);
			Stations = new GrowArray<StationUser>(1);

			Power = new PowerProducer();
			// The power priority is read from the factory entity, so user.entity must be a
			// FactoryEntity.
			Power.priority = ((FactoryEntity)user.entity).Power_priority;

			// Workers start as an empty container. Input, Output and Bonus stay null until the
			// first Recalculate, which allows for that.
			Workers = new People.FactoryContainer(new byte[0], new int[0]);
		}

		/// <summary>
		/// To use only for saving
		/// </summary>
		/// <param name="user"></param>
		/// <param name="types"></param>
		/// <param name="sizes"></param>
		public FactorySettings(FactoryUser user, byte[] types, int[] sizes)
		{
			this.User = user;

			Workers = new People.FactoryContainer(types, sizes);
		}
		
		#region CONNECTIONS
		/// <summary>
		/// Full recheck after a removal. Every expansion, road and bridge is marked unconnected and
		/// validated again, because a removal can cut off pieces that were connected before.
		/// </summary>
		public void ConnectionsOnRemove()
		{
			User.RequestRecalculation();

			//Make sure fences connect
			CalculateFence();

			//Construct storage that stores what should be checked now
			ConnectionChecking checking = new ConnectionChecking();
			
			for (int i = 0; i < Expansion.Count; i++)
			{
				Expansion[i].Connects = false;

				checking.Add(new ConnectionItem(Expansion[i]));
			}

			// Roads can hold empty slots, so the loop runs until it has seen Roads.count non-null
			// entries rather than up to a fixed index.
			for (int i = 0, count = 0; count < Roads.count; i++)
			{
				if (Roads[i] != null)
				{
					count++;

					Roads[i].Connects = false;
					checking.Add(new ConnectionItem(Roads[i]));
				}
			}

			for (int i = 0; i < Bridges.Count; i++)
			{
				Bridges[i].connects = false;

				checking.Add(new ConnectionItem(Bridges[i].ramp_start));
				checking.Add(new ConnectionItem(Bridges[i].ramp_end));
			}

			//Get nearby roads from available roads
			//If road has connections from user, add to user and road
			//Do same for this factory, housing and whatnot
			checking.Validate(User);

			for (int i = 0; i < Stations.Count; i++)
			{
				// Every station is validated again here, while the build pass only revisits
				// stations without a valid connection.
				Stations[i].ValidateConnection();
			}

			//Access new road chain
			User.RemoveFromRoads();
			// Road membership is refreshed after validation and before FindRoad, which reads the
			// factory's roads.
			User.AddToRoads();

			//Check for new road connections to housing
			for (int i = 0; i < Expansion.Count; i++)
			{
				// Only connected expansions that need a road look for one; the others keep their
				// road state.
				if (Expansion[i].Connects && ((FactoryExpansionEntity)Expansion[i].entity).Needs_road)
					Expansion[i].FindRoad();
			}


			//Check for connection problems
			FindConnectionProblems();
		}

		/// <summary>
		/// Building only adds pieces, so only items still marked unconnected are queued for
		/// validation.
		/// </summary>
		public void ConnectionsOnBuild()
		{
			User.RequestRecalculation();

			//Make sure fences connect
			CalculateFence();

			//Construct storage that stores what should be checked now
			ConnectionChecking checking = new ConnectionChecking();
			for (int i = 0; i < Expansion.Count; i++)
			{
				if (Expansion[i].Connects == false)
				{
					checking.Add(new ConnectionItem(Expansion[i]));
				}
			}

			for (int i = 0, count = 0; count < Roads.count; i++)
			{
				if (Roads[i] != null)
				{
					count++;

					if (Roads[i].Connects == false)
					{
						checking.Add(new ConnectionItem(Roads[i]));
					}
				}
			}

			for (int i = 0; i < Bridges.Count; i++)
			{
				if (Bridges[i].connects == false)
				{
					checking.Add(new ConnectionItem(Bridges[i].ramp_start));
					checking.Add(new ConnectionItem(Bridges[i].ramp_end));
				}
			}

			//Get nearby roads from available roads
			//If road has connections from user, add to user and road
			//Do same for this factory, housing and whatnot
			checking.Validate(User);

			for (int i = 0; i < Stations.Count; i++)
			{
				if (!Stations[i].Has_valid_connection)
					Stations[i].ValidateConnection();
			}

			//Access new road chain
			User.RemoveFromRoads();
			User.AddToRoads();

			//Check for new road connections to housing
			for (int i = 0; i < Expansion.Count; i++)
			{
				if(Expansion[i].Connects && ((FactoryExpansionEntity)Expansion[i].entity).Needs_road)
					Expansion[i].FindRoad();
			}
			
			//Check for connection problems
			FindConnectionProblems();
		}

		/// <summary>
		/// Counts unconnected expansions, roads and bridges, one per bridge judged by its start
		/// ramp. The total is registered as a single problem entry for the factory, or the entry is
		/// unregistered when the count is zero.
		/// </summary>
		private void FindConnectionProblems()
		{
			int _problems = 0;

			Expansion.Invoke((FactoryExpansionUser _user) =>
			{
				_problems += _user.Connects ? 0 : 1;
			});

			Roads.Invoke((RoadUser _user) =>
			{
				_problems += _user.Connects ? 0 : 1;
			});

			Bridges.Invoke((BridgeData _user) =>
			{
				_problems += _user.ramp_start.Connects ? 0 : 1;
			});

			if (_problems > 0)
			{
				Main.World.Problems.Connection.Register(new ProblemsItem(User, _problems, GetNextConnectionProblem));
			}
			else
			{
				Main.World.Problems.Connection.Unregister(User);
			}
		}

		/// <summary>
		/// Walks expansions, then roads, then bridges with one counter passed by reference, so the
		/// item's last_id counts across all three groups. Each call can therefore return the next
		/// unconnected piece, and it returns null when none is left.
		/// </summary>
		private WorldUser GetNextConnectionProblem(ProblemsItem item)
		{
			int _id = item.last_id;

			var expansion_user = Expansion.ReturnIf((FactoryExpansionUser _user) =>
			{
				return ProblemsItem.IsTheNextConnectionProblem(_user, ref _id);
			});

			if (expansion_user != null)
			{
				return expansion_user;
			}

			var road_user = Roads.ReturnIf((RoadUser _user) =>
			{
				return ProblemsItem.IsTheNextConnectionProblem(_user, ref _id);
			});

			if (road_user != null)
			{
				return road_user;
			}

			var bridge_user = Bridges.ReturnIf((BridgeData _user) =>
			{
				return ProblemsItem.IsTheNextConnectionProblem(_user.ramp_start, ref _id);
			 });

			if (bridge_user != null)
			{
				return bridge_user.ramp_start;
			}

			return null;
		}


		/// <summary>
		/// Only plantation expansions have fences.
		/// </summary>
		public void CalculateFence()
		{
			for (int i = 0; i < Expansion.Count; i++)
			{
				if (Expansion[i] is PlantationUser)
				{
					((PlantationUser)Expansion[i]).CalculateFence();
				}
			}
		}
		#endregion

		#region CALCULATIONS
		/// <summary>
		/// A snapshot of the old settings is taken before anything changes and is returned to the
		/// caller.
		/// </summary>
		public OldFactorySettings Recalculate()
		{
			OldFactorySettings old_settings = new OldFactorySettings(this);

			// The old containers are kept because Apply replaces them, and their contents are
			// moved into the new ones afterwards. The null checks cover the first run, when the
			// goods containers do not exist yet.
			People.FactoryContainer workers_container = Workers;
			Goods.FactoryContainer bonus_container = Bonus;
			Goods.FactoryContainer input_container = Input;
			Goods.FactoryContainer output_container = Output;

			UpgradeCalculator calculator = new(this, (FactoryEntity)User.entity);

			calculator.Calculate(Expansion);

			Apply(calculator.Upgrade_values);

			//Transfer old values to new buffers
			workers_container?.TransferTo(Workers);
			input_container?.TransferTo(Input);
			output_container?.TransferTo(Output);
			bonus_container?.TransferTo(Bonus);

			// Clears the worker counts so that RecalculateUpdateSpeed spreads the full worker
			// total again from zero.
			RemoveWorkers();
			RecalculateUpdateSpeed();

			//Recalculate distribution center factories
			for (int i = 0; i < Stations.Count; i++)
			{
				Stations[i].DirtyOtherStations();
			}

			return old_settings;
		}

		public void Apply(UpgradeValues values)
		{
			Speed = values.Speed.Get();
			Rest_speed = values.Rest_speed.Get() * 2.55f;

			Workers = Generate(values.Workers);

			Input = new Goods.FactoryContainer(values.Inputs, 1);
			Output = new Goods.FactoryContainer(values.Outputs, 1);
			// The bonus container takes the worker capacity where Input and Output take 1, and
			// bonus consumption in GetBonusEfficiency also scales with worker capacity.
			Bonus = new Goods.FactoryContainer(values.Bonus, Workers.Capacity());

			//Calculate current state and its change to determine if power should be disconnected or reconnected
			bool last = Power.Consumption + Power.Production_max == 0;

			Power.Recalculate(values);

			bool current = Power.Consumption + Power.Production_max == 0;

			if (last == current)
			{
				return;
			}
			else if (current)
			{
				Power.Detatch();
				return;
			}

			Power.Attach();
		}

		/// <summary>
		/// A new building gets the current list length as its id, so the id matches its list index.
		/// Plantation entities get the PlantationUser type so that CalculateFence finds them.
		/// </summary>
		public void AddExpansionBuilding(BuildItemSettings settings)
		{
			FactoryExpansionUser building;
			if (settings.entity is PlantationEntity)
			{
				building = new PlantationUser(settings.tile, settings, this.User.Global_id, Expansion.Count);
				Expansion.Add(building as PlantationUser);
			}
			else
			{
				building = new FactoryExpansionUser(settings.tile, settings, this.User.Global_id, Expansion.Count);
				Expansion.Add(building);
			}
			building.SetEntrances();

			settings.tile.SetUser(building);
		}

		private People.FactoryContainer Generate(GrowArray<WorkforceValues> source)
		{
			GrowArray<byte> types = new GrowArray<byte>(source.Count);
			GrowArray<int> sizes = new GrowArray<int>(source.Count);

			for (int i = 0; i < source.Count; i++)
			{
				// Capacity is rounded by adding 0.5 and then truncating, so 2.6 gives 3 and 2.4
				// gives 2. Negative results are dropped together with their type, so both arrays
				// keep the same length.
				int size = (int)(source[i].capacity.Get() + 0.5f);
				if (size < 0)
				{
					continue;
				}

				types.Add(source[i].Workers.Type_id);
				sizes.Add(size);
			}

			return new People.FactoryContainer(types.ToArray(), sizes.ToArray());
		}

		/// <summary>
		/// Recalculates the update speed for the factory
		/// </summary>
		public void RecalculateUpdateSpeed()
		{
			GetBonusEfficiency(false);

			//If there are no worker containers -> there are no workers visible, because of this, there is no need to calculate by tenth. This will save performance
			//Also there wont be any worker, the factory uses upkeeps such as coal and ore instead so this is the time required to do calculations by a single update
			if (Workers.Containers.Length == 0)
			{
				// Upkeep efficiency x becomes 0.5x + 0.5, so 0 gives 0.5 and 0.6 gives 0.8.
				float upkeep_efficiency = User.entity.GetWorldUpkeepEfficiency() * 0.5f + 0.5f;
				Power.SetProductionEfficiency(upkeep_efficiency);

				Update_speed = Speed * upkeep_efficiency * Power.Efficiency * GetBonus();
				
				GetProblems();

				RemoveWorkers();
				return;
			}

			float efficiency = 0;
			int total_workers = 0;

			// Each container adds its efficiency capped at 1, and the sum is then averaged. For
			// example, containers at 0.5 and 1.2 give (0.5 + 1) / 2 = 0.75.
			for (int i = 0; i < Workers.Containers.Length; i++)
			{
				float index_efficiency = GetEfficiency(Workers.Containers[i]);
				total_workers += Workers.Containers[i].Count;

				if (index_efficiency < 1.0f)
				{
					efficiency += index_efficiency;
				}
				else
				{
					efficiency++;
				}
			}
			efficiency /= Workers.Containers.Length;

			// This is checked before the upkeep factor is applied, so only a shortfall on the
			// worker side sends workers back.
			if (efficiency < 1.0f)
			{
				User.SendWorkersBack();
			}

			efficiency *= User.entity.GetWorldUpkeepEfficiency() * 0.5f + 0.5f;
			Power.SetProductionEfficiency(efficiency);

			// Example: an average of 0.75 times an upkeep factor of 0.8 gives 0.6. With power
			// efficiency 1 and a bonus of 1.1, the update speed is Speed × 0.66.
			Update_speed = Speed * efficiency * Power.Efficiency * GetBonus();
	
			GetProblems();

			// Workers are spread again only when the total has changed since the last
			// distribution.
			if (last_workers != total_workers)
			{
				DistributeWorkers(total_workers);
			}
		}

		private float GetBonus()
		{
			// A specialization of 1 adds nothing; a specialization of 2 multiplies the bonus by 1
			// plus twice the per-level bonus.
			if (specialization > 1)
				return bonus * (1 + specialization * GameData.Defaults.specialization_bonus);
			else
				return bonus;
		}

		public bool MissingBonus()
		{
			for (int i = 0; i < Bonus.Count; i++)
			{
				if (Bonus[i].Amount == 0)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Bonus goods add their Bonus value only while they are in stock. When consume is set,
		/// each stocked good loses worker capacity divided by 1000, for example 0.05 for 50 worker
		/// slots.
		/// </summary>
		public void GetBonusEfficiency(bool consume)
		{
			bonus = 1;

			for (int i = 0; i < Bonus.Count; i++)
			{
				if (Bonus[i].Amount > 0)
				{
					if (consume)
					{
						Bonus.Consume(i, Workers.Capacity() / 1000.0f);
					}

					bonus += Bonus[i].Goods.Bonus;
				}
			}
		}

		public void RemoveWorkers()
		{
			last_workers = 0;

			for (int i = 0; i < Expansion.Count; i++)
			{
				Expansion[i].workers = 0;
			}
		}

		private void DistributeWorkers(int amount)
		{
			// amount becomes the change since the last distribution, and last_workers becomes the
			// new total. Going from 4 to 6 adds 2 workers, 4 to 3 takes the removal path, and 0
			// clears every building.
			amount -= last_workers;
			last_workers += amount;

			if (last_workers == 0)
			{
				RemoveWorkers();

				return;
			}

			if (amount > 0)
			{
				AddWorkers(amount);
				return;
			}

			if (amount < 0)
			{
				RemoveWorkers(amount);
			}
		}

		private void AddWorkers(int amount)
		{
			// The main building is filled first, up to its limit. For example, a limit of 4
			// holding 2 with 5 to place takes 2 and leaves 3 for the expansions.
			if (User.workers < User.entity.Workers.Limit)
			{
				if (User.entity.Workers.Limit - User.workers >= amount)
				{
					User.workers += (byte)amount;

					return;
				}

				amount -= User.entity.Workers.Limit - User.workers;
				User.workers = User.entity.Workers.Limit;
			}

			// Only expansions with free worker slots take part, ordered by their entity's worker
			// priority.
			GrowArray<FactoryExpansionUser> fitting_buildings = new GrowArray<FactoryExpansionUser>(Expansion.Count);

			for (int i = 0; i < Expansion.Count; i++)
			{
				if (Expansion[i].entity.Workers.Limit > Expansion[i].workers)
				{
					fitting_buildings.Add(Expansion[i]);
				}
			}

			//Using a simple sort which is good enough for smaller arrays
			fitting_buildings.Sort(ExpansionWorkersSmaller);

			// Seeded from the factory's variation, so for the same inputs the chance rolls come
			// out the same each time.
			CHash16Bit random = new CHash16Bit(User.Variation);
			int index = 0;
			while (index < fitting_buildings.Count && amount > 0)
			{
				//if worker doesnt spawn, handles chance
				if(random.NextFloat() >= fitting_buildings[index].entity.Workers.Chance)
				{
					index++;
					continue;
				}

				// Index moves on once here, so each building gets at most one worker in this pass.
				fitting_buildings[index].workers++;

				amount--;
				index++;
			}

			// Workers that found no place are taken off last_workers, so the next total differs
			// and the distribution runs again.
			if(fitting_buildings.Count > 0)
				last_workers -= amount;
		}

		private void RemoveWorkers(int amount)
		{
			// Spreads workers again from scratch: every building is cleared, and the full total
			// already stored by DistributeWorkers is placed again.
			amount = last_workers;
			RemoveWorkers();
			AddWorkers(amount);
			last_workers = amount;
		}

		private bool ExpansionWorkersSmaller(FactoryExpansionUser a, FactoryExpansionUser b)
		{
			return a.entity.Workers.Priority < b.entity.Workers.Priority;
		}

		/// <summary>
		/// The efficiency problem is registered whenever the update speed is below the base speed.
		/// The people problem is registered whenever the worker containers are not full.
		/// </summary>
		private void GetProblems()
		{
			if (Update_speed / Speed < 1)
				Main.World.Problems.Efficiency.Register(User);
			else
				Main.World.Problems.Efficiency.Unregister(User);

			if (Workers.Full())
			{
				Main.World.Problems.People.Unregister(User);
			}
			else
			{
				Main.World.Problems.People.Register(User);
			}
		}

		/// <summary>
		/// Rest is weighted by 0.75 and fill by 0.5, so full rest with a half-full container gives
		/// 0.75 + 0.25 = 1.
		/// </summary>
		public static float GetEfficiency(PersonLinkContainer container)
		{
			return container.GetRestByCapacity() * 0.75f + 0.5f * container.Percentage;
		}
		#endregion

		#region SPECIALIZED
		public void ResetSpecialization()
		{
			specialization = 0;
		}

		/// <summary>
		/// Runs once per reset: after the first call specialization is nonzero, and later calls
		/// return until ResetSpecialization sets it back to 0.
		/// </summary>
		public void RecalculateSpecialization()
		{
			if(specialization != 0)
				return;

			specialization = 1;

			//Tell each DC station to calculate this specialization
			for(int i = 0; i < Stations.Count; i++)
			{
				if (Stations[i].GetAttached() is DistributionCenterUser station)
				{
					station.ApplySpecialization(this);
				}
			}
		}

		/// <summary>
		/// Resets every factory that shares a distribution center with this one, so each one works
		/// its value out again on its next RecalculateSpecialization call.
		/// </summary>
		public void InvalidateSpecialization()
		{
			for (int i = 0; i < Stations.Count; i++)
			{
				if (Stations[i].GetAttached() is DistributionCenterUser station)
				{
					for (int f = 0; f < station.Factories.Count; f++)
					{
						station.Factories[f].Settings.ResetSpecialization();
					}
				}
			}
		}
		#endregion

		#region DATA
		/// <summary>
		/// Written in the order SetData reads: three timers, input, output, then the bonus timer
		/// and bonus goods.
		/// </summary>
		public void GetData(SavingHeader header, SavingStream stream)
		{
			stream += production_timer.progress;
			stream += rest_timer.progress;
			stream += efficiency_timer.progress;

			Input.GetData(header, stream);
			Output.GetData(header, stream);

			stream += bonus_timer.progress;
			Bonus.GetData(header, stream);
		}

		public void GetDataCustom(SavingHeader header, SavingStream stream)
		{
			// Writes worker containers, expansion positions on X and Z, bridges, then road tile
			// coordinates. The worker, expansion and road groups are each led by their count.
			stream += Workers.Containers.Length;

			for (int i = 0; i < Workers.Containers.Length; i++)
			{
				Workers.Containers[i].GetData(header, stream);
			}


			stream += Expansion.Count;

			for (int i = 0; i < Expansion.Count; i++)
			{
				stream += Expansion[i].position.X;
				stream += Expansion[i].position.Z;
			}


			//Also adds ramps when connection with bridges
			Bridges.GetData(header, stream);


			stream += Roads.count;

			Roads.Invoke((RoadUser user) =>
			{
				stream += user.tile.X;
				stream += user.tile.Y;
			});
		}

		public void SetData(SavingHeader header, ReadingStream stream)
		{
			production_timer.progress = stream;
			rest_timer.progress = stream;
			efficiency_timer.progress = stream;

			// Fresh containers are created here, so the old contents are replaced, not merged.
			Input = new Goods.FactoryContainer();
			Output = new Goods.FactoryContainer();
			Bonus = new Goods.FactoryContainer(); 

			Input.SetData(header, stream);
			Output.SetData(header, stream);

			bonus = 1.0f;
			// Saves older than the version checked here carry no bonus data, so the bonus
			// container stays empty and the multiplier stays at 1.
			if(header.version >= new STVisual.Utility.Version(0, 3, 2))
			{
				bonus_timer.progress = stream;
				Bonus.SetData(header, stream);
			}
		}

		public void SetDataCustom(SavingHeader header, ReadingStream stream)
		{
			int containers = stream;
			byte[] types = new byte[containers];
			for (int i = 0; i < containers; i++)
			{
				types[i] = 0xFF; //To distinguish from proper materials
			}
			Workers = new People.FactoryContainer(types, new int[containers]);

			for (int i = 0; i < containers; i++)
			{
				Workers.Containers[i].SetData(header, stream);
			}


			int expansions = stream;
			Expansion.EnsureCapacity(expansions);
			// The count is set before filling so slots can be assigned by index. Each slot gets
			// the building already placed in the world at the saved position.
			Expansion.Count = expansions;

			for (int i = 0; i < expansions; i++)
			{
				// Arguments are evaluated left to right, so X is read before Z, as they were
				// written.
				AddExpansionBuilding(i, new Vector3((float)stream, 0, (float)stream));
			}


			Bridges = BridgeDataExtension.SetData(header, stream, User);
			BridgeDataExtension.InitialiseRoadData(Bridges);


			// Older saves end before the road list.
			if (header.version < new STVisual.Utility.Version(0, 1, 58))
			{
				return;
			}

			int roads = stream;
			// Capacity is never below 2, as in the first constructor.
			Roads = new ThreadSafeUserArray<RoadUser>(roads > 2 ? roads : 2);

			for (int i = 0; i < roads; i++)
			{
				// Each road is taken from the world tile at its saved coordinates and added back
				// to this factory. Its walking node is rebuilt and it is counted in its road
				// threshold.
				RoadUser road = WorldChunkHandler.GetUser(new Microsoft.Xna.Framework.Point(stream, stream)).GetUser<RoadUser>();
				road.Id_parent = User.Global_id + 1000;
				road.id_road = Roads.Add(road);

				road.GenerateNode();

				lock (Main.World.threshold.Roads)
				{
					Main.World.threshold.Roads[road.Entity.Threshold_id].Built++;
				}
			}
		}

		private void AddExpansionBuilding(int id, Vector3 position)
		{
			// Takes the object locked on the tile at that position. The expansion id is set to the
			// slot index so it matches the list.
			Expansion[id] = WorldChunkHandler.GetUser(position).objects.Locked as FactoryExpansionUser;
			Expansion[id].Id_factory = User.Global_id;
			Expansion[id].OverrideExpansionID(id);
			Expansion[id].SetEntrances();
		}
		#endregion
	}
}
