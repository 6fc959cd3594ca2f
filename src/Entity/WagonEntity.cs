/*
 * Holds the definition of one kind of wagon: its sprites, lights, particles, physical values,
 * cargo and passenger containers, fuel and sounds. Load reads all of these from a definition.
 * OnLoadEnd then resolves the named references against the loaded data. CheckIntegrity validates
 * the values and builds the passenger type list that GetPassengers and HasPassenger read, so the
 * three calls must come in that order. The graphics getters pick a sprite for a load percentage,
 * and the unlock methods unlock the goods and people of every container.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity.Goods;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using Sweet_Transit.Threading;
using STVisual.DefReader;
using System;

namespace Sweet_Transit.Entity
{
    public class WagonEntity : EntityWithCost, IUnlockGoods, IUnlockPeople
    {
        /// <summary>
        /// Within this class it serves only as the default of 100 for Corner_speed, Ramp_speed and
        /// Bridge_speed.
        /// </summary>
        public const float Power_divider = 100f;
        public const float Max_pitch_angle = 30f;
        public const float Min_pitch_angle_test = 0.016666668f;
        public const float In_game_speed_to_kmh = 0.0018055555f;
        public const float Tile_distance_to_km = 0.0065f;

        /* IDs */

        public SpriteEntity Train { get; private set; } // Normal
        public SpriteEntity Train_pitch { get; private set; } // Uphills and downhills
        /// <summary>
        /// Assigned by a task that Load queues on ThreadWorker rather than by Load directly, and
        /// built from the Train sprite.
        /// </summary>
        public DynamicSprite Mask { get; private set; }
        /// <summary>
        /// Also assigned by a queued task, and built from Train_pitch.
        /// </summary>
        public DynamicSprite Mask_pitch { get; private set; }
        public SpriteEntity Connector { get; private set; } // Normal
        public SpriteEntity Connector_pitch { get; private set; } // Uphills and downhills
        public SpriteEntity Front_wheels { get; private set; } // Normal
        public SpriteEntity Front_wheels_pitch { get; private set; } // Uphills and downhills
        public SpriteEntity Back_wheels { get; private set; } // Normal
        public SpriteEntity Back_wheels_pitch { get; private set; } // Uphills and downhills
        public GroundLightEntity Headligts { get; private set; }
        public GroundLightEntity Tailligts { get; private set; }
        public DynamicParticleEntity[] Particles { get; private set; }
        public Color Map_color { get; private set; }
        public SpriteDirectional Map_sprite_a { get; private set; }
        public SpriteDirectional Map_sprite_b { get; private set; }

        /* Variables */

        public float Front_power { get; private set; }
        public float Back_power { get; private set; }
        public float Braking_power { get; private set; }
        public float Mass { get; private set; }
        public float Mass_cargo { get; private set; }
        public float Aerodynamics { get; private set; }
        public float Traction { get; private set; }
        public float Max_speed { get; private set; }
        public float Corner_speed { get; private set; }
        public float Ramp_speed { get; private set; }
        public float Bridge_speed { get; private set; }
        public float Front_wheel_distance { get; private set; }
        public float Back_wheel_distance { get; private set; }
        public float Front_wagon_distance { get; private set; }
        public float Back_wagon_distance { get; private set; }
        public float Front_collision_distance { get; private set; }
        public float Back_collision_distance { get; private set; }
        /// <summary>
        /// Read as a list of offsets whose running sums CheckIntegrity keeps between 0 and the
        /// combined wheel distance.
        /// </summary>
        public float[] Fake_wheels { get; private set; }
        /// <summary>
        /// The back wheel distance as a fraction of the track span, set by CalculateData.
        /// </summary>
        public float Center { get; private set; }
        /// <summary>
        /// The front plus back wheel distance, set by CalculateData.
        /// </summary>
        public float Track_span { get; private set; }
        public float Transfer_speed { get; private set; }
        /// <summary>
        /// The track span plus both wagon distances, set by CalculateData.
        /// </summary>
        public float Length { get; private set; }
        public GoodsContainerEntity[] Cargo { get; private set; }
        /// <summary>
        /// Read from the capacity entry of the Cargo child; stays 0 when there is no Cargo child.
        /// </summary>
        public int Cargo_capacity { get; private set; }
        public bool Single_visible_cargo { get; private set; }
        public PeopleContainerEntity[] Passengers { get; private set; }
        /// <summary>
        /// Read from the capacity entry of the Passengers child; stays 0 when there is none.
        /// </summary>
        public int Passengers_capacity { get; private set; }
        public EntityReference<GoodsEntity> Fuel { get; private set; }
        public int Fuel_capacity { get; private set; }
        public int Fuel_consumption { get; private set; }
        public bool Random_rotation { get; private set; }
        public float Particle_strength_off { get; private set; }
        public float Particle_strength_idle { get; private set; }
        public float Particle_strength_drive { get; private set; }
        public float Particle_speed_modifier { get; private set; }
        public EntityReference<EngineSoundEntity> Sound_engine { get; private set; }
        public EntityReference<SoundEntity> Sound_whistle_a { get; private set; }
        public EntityReference<SoundEntity> Sound_whistle_b { get; private set; }

        /* Constructor */

        public WagonEntity()
        {
        }

        /// <summary>
        /// With dummy false nothing beyond the base constructor runs, so Fuel, Cargo and Passengers
        /// stay null. With dummy true they get a reference and empty arrays, so the loops in
        /// OnLoadEnd, the graphics getters and the unlock methods run zero times.
        /// </summary>
        public WagonEntity(bool dummy) : base()
        {
            if (!dummy) return;

            PrepareADummy();
            Fuel = new EntityReference<GoodsEntity>("");
            Cargo = new GoodsContainerEntity[0];
            Passengers = new PeopleContainerEntity[0];
        }

        /// <summary>
        /// Fills every field from the definition after base.Load. Order matters wherever a value
        /// depends on one read earlier, as noted below.
        /// </summary>
        public override void Load(DefValueArray definition, Data data)
        {
            base.Load(definition, data);

            Train = SpriteEntity.Get(definition.GetChild("Graphics:Train"), data, SpriteLayer.Entity, SpriteLayer.Shape);
            Train_pitch = SpriteEntity.Get(definition.GetChild("Graphics:TrainPitch"), data, SpriteLayer.Entity, SpriteLayer.Shape);
            Connector = SpriteEntity.Get(definition.GetChild("Graphics:Connector:Normal"), data, SpriteLayer.Entity, SpriteLayer.Shape);
            Connector_pitch = SpriteEntity.Get(definition.GetChild("Graphics:Connector:Pitch"), data, SpriteLayer.Entity, SpriteLayer.Shape);
            Front_wheels = SpriteEntity.Get(definition.GetChild("Graphics:FrontWheels:Normal"), data, SpriteLayer.Entity, SpriteLayer.Shape);
            Front_wheels_pitch = SpriteEntity.Get(definition.GetChild("Graphics:FrontWheels:Pitch"), data, SpriteLayer.Entity, SpriteLayer.Shape);
            Back_wheels = SpriteEntity.Get(definition.GetChild("Graphics:BackWheels:Normal"), data, SpriteLayer.Entity, SpriteLayer.Shape);
            Back_wheels_pitch = SpriteEntity.Get(definition.GetChild("Graphics:BackWheels:Pitch"), data, SpriteLayer.Entity, SpriteLayer.Shape);

            // The queued mask builders read Train and Train_pitch, so both must already be
            // assigned above. The mask properties are written by these tasks, not by this method.
            ThreadWorker.Tasks.Add(() => Mask = DynamicSprite.Get(SpriteLayer.Entity, definition.GetChild("Graphics:Train:Mask"), data, Train), true);
            ThreadWorker.Tasks.Add(() => Mask_pitch = DynamicSprite.Get(SpriteLayer.Entity, definition.GetChild("Graphics:TrainPitch:MaskPitch"), data, Train_pitch), true);

            Headligts = GroundLightEntity.Get(definition.GetChild("Graphics:Headlights"), data);
            Tailligts = GroundLightEntity.Get(definition.GetChild("Graphics:Tailligts"), data);
            Particles = DynamicParticleEntity.LoadArray(definition.GetChild("Particles"), data);
            Map_color = definition.GetColor("map_color", Color.White);
            Map_sprite_a = SpriteDirectional.Get(SpriteLayer.UI, definition.GetChild("Graphics:MapA"), data);
            Map_sprite_b = SpriteDirectional.Get(SpriteLayer.UI, definition.GetChild("Graphics:MapB"), data);

            Front_power = definition.GetFloat("front_power");
            Back_power = definition.GetFloat("back_power");
            Braking_power = definition.GetFloat("braking_power");
            Mass = definition.GetFloat("mass", 10);
            Mass_cargo = definition.GetFloat("mass_cargo");
            Aerodynamics = definition.GetFloat("aerodynamics");
            Traction = definition.GetFloat("traction", 1);
            Max_speed = definition.GetFloat("max_speed");
            // Corner, ramp and bridge speed default to Power_divider (100), so a definition may
            // omit them and still pass the > 0 checks in CheckIntegrity.
            Corner_speed = definition.GetFloat("corner_speed", Power_divider);
            Ramp_speed = definition.GetFloat("ramp_speed", Power_divider);
            Bridge_speed = definition.GetFloat("bridge_speed", Power_divider);
            // The defaults of 0.4375 per wheel side and 0.5 per wagon side give a track span of
            // 0.875 and a length of 1.875 in CalculateData.
            Front_wheel_distance = definition.GetFloat("front_wheel_distance", 0.4375f);
            Back_wheel_distance = definition.GetFloat("back_wheel_distance", 0.4375f);
            Front_wagon_distance = definition.GetFloat("front_wagon_distance", 0.5f);
            Back_wagon_distance = definition.GetFloat("back_wagon_distance", 0.5f);
            // This default uses the distances read just above, so these two lines must stay after
            // them. With the defaults it is 0.4375 + 0.5 / 1.25 = 0.8375.
            Front_collision_distance = definition.GetFloat("front_collision_distance", Front_wheel_distance + Front_wagon_distance/1.25f);
            Back_collision_distance = definition.GetFloat("back_collision_distance", Back_wheel_distance + Back_wagon_distance/1.25f);
            // The empty default lets the fake wheel check in CheckIntegrity pass with no
            // iterations.
            Fake_wheels = definition.GetFloatArray("fake_wheels", new float[0]);
            Transfer_speed = definition.GetFloat("transfer_speed", 1);

            var cargo_definition = definition.GetChild("Cargo");
            // Cargo_capacity is read only when the Cargo child exists, but GetArray is called with
            // the child either way.
            if (cargo_definition != null)
                Cargo_capacity = cargo_definition.GetInt("capacity");
            Cargo = GoodsContainerEntity.GetArray(cargo_definition);
            Single_visible_cargo = definition.GetBool("single_visible_cargo");

            // Only the fuel name is kept here; OnLoadEnd resolves it, as it does the sound
            // references below.
            Fuel = new EntityReference<GoodsEntity>(definition.GetString("fuel"));
            Fuel_capacity = definition.GetInt("fuel_capacity");
            Fuel_consumption = definition.GetInt("fuel_consumption");

            GetPassengers(definition.GetChild("Passengers"));
            // Must come after the distance reads, since it derives Track_span, Center and Length
            // from them.
            CalculateData();

            Random_rotation = definition.GetBool("random_rotation");
            Particle_strength_off = definition.GetFloat("particle_strength_off");
            Particle_strength_idle = definition.GetFloat("particle_strength_idle", 0.2f);
            Particle_strength_drive = definition.GetFloat("particle_strength_drive", 1);
            Particle_speed_modifier = definition.GetFloat("particle_speed_modifier", 10);

            Sound_engine = new EntityReference<EngineSoundEntity>(definition.GetString("sound_engine"));
            Sound_whistle_a = new EntityReference<SoundEntity>(definition.GetString("sound_whistle_a"));
            Sound_whistle_b = new EntityReference<SoundEntity>(definition.GetString("sound_whistle_b"));
        }

        /* Getters */

        byte[] passenger_types;
        /// <summary>
        /// Returns the passenger type ids filled in by CheckIntegrity; the field is null before
        /// that call.
        /// </summary>
        public byte[] GetPassengers()
        {
            return passenger_types;
        }

        /// <summary>
        /// Builds an array as long as filter, keeping each id the wagon carries and putting
        /// byte.MaxValue in every other slot. A wagon carrying type 2 turns the filter {1, 2} into
        /// {255, 2}.
        /// </summary>
        public byte[] GetPassengers(byte[] filter)
        {
            var people = new byte[filter.Length];
            for (int i = 0; i < filter.Length; i++)
            {
                if (HasPassenger(filter[i]))
                {
                    people[i] = filter[i];
                }
                else
                {
                    people[i] = byte.MaxValue;
                }
            }
            return people;
        }

        /// <summary>
        /// Linear search over the ids from CheckIntegrity, so that call must have run first.
        /// </summary>
        public bool HasPassenger(byte type)
        {
            for (int i = 0; i < passenger_types.Length; i++)
                if (passenger_types[i] == type)
                    return true;
            return false;
        }

        /* Memory */

        void CalculateData()
        {
            // For example, front 0.5 and back 0.3 give a span of 0.8 and a Center of 0.3 / 0.8 =
            // 0.375. If both distances are 0, the float division 0/0 gives NaN.
            Track_span = Front_wheel_distance + Back_wheel_distance;
            Center = Back_wheel_distance / Track_span;
            // Adds both wagon distances to the span: 0.8 + 0.5 + 0.5 = 1.8.
            Length = Track_span + Front_wagon_distance + Back_wagon_distance;
        }

        /* Passengers */

        void GetPassengers(DefValueArray definition)
        {
            // Without a Passengers child the wagon gets an empty container array and
            // Passengers_capacity stays 0.
            if (definition == null)
            {
                Passengers = new PeopleContainerEntity[0];
                return;
            }
            Passengers_capacity = definition.GetInt("capacity");
            Passengers = PeopleContainerEntity.GetArray(definition);
        }

        /* Logic */

        public override void OnLoadEnd(Data data)
        {
            // Resolves each cargo and passenger container and each named reference against data.
            // The arrays it walks come from Load or from the dummy constructor.
            base.OnLoadEnd(data);

            for (int i = 0; i < Cargo.Length; i++)
                Cargo[i].OnLoadEnd(data);
            for (int i = 0; i < Passengers.Length; i++)
                Passengers[i].OnLoadEnd(data);

            Fuel.Get(data);
            Sound_engine.Get(data);
            Sound_whistle_a.Get(data);
            Sound_whistle_b.Get(data);
        }

        /// <summary>
        /// Checks the loaded values in turn and throws LoadingException at the first one out of
        /// range, so the later checks do not run.
        /// </summary>
        public override void CheckIntegrity()
        {
            base.CheckIntegrity();

            if (Cargo_capacity < 0) throw new LoadingException(this, "Cargo capacity cannot be negative.");
            if (Passengers_capacity < 0) throw new LoadingException(this, "Passenger capacity cannot be negative.");
            if (Max_speed <= 0) throw new LoadingException(this, "Max speed cannot be <= 0.");
            if (Corner_speed <= 0) throw new LoadingException(this, "Corner speed cannot be <= 0.");
            if (Ramp_speed <= 0) throw new LoadingException(this, "Ramp speed cannot be <= 0.");
            if (Bridge_speed <= 0) throw new LoadingException(this, "Bridge speed cannot be <= 0.");
            if (Mass < 0) throw new LoadingException(this, "Mass cannot be negative.");
            if (Mass_cargo < 0) throw new LoadingException(this, "Mass cargo cannot be negative.");
            if (Front_power < 0) throw new LoadingException(this, "Front power cannot be negative.");
            if (Back_power < 0) throw new LoadingException(this, "Back power cannot be negative.");
            if (Braking_power < 0) throw new LoadingException(this, "Braking power cannot be negative.");
            // Traction must lie in (0, 1]; its default of 1 is the upper bound.
            if (Traction <= 0 || Traction > 1) throw new LoadingException(this, "Traction needs to be > 0 and <= 1.");
            if (Front_wheel_distance < 0) throw new LoadingException(this, "Front wheel distance cannot be negative.");
            if (Back_wheel_distance < 0) throw new LoadingException(this, "Back wheel distance cannot be negative.");
            if (Front_wagon_distance < 0) throw new LoadingException(this, "Front wagon distance cannot be negative.");
            if (Back_wagon_distance < 0) throw new LoadingException(this, "Back wagon distance cannot be negative.");
            if (Transfer_speed <= 0) throw new LoadingException(this, "Transfer speed cannot be <= 0.");

            // Fake wheels are checked as running sums, not one by one. With a span of 0.875, {0.3,
            // 0.4} gives 0.3 then 0.7 and passes, and {0.5, 0.5} reaches 1.0 and throws. {0.3,
            // -0.1} passes because the sum stays at 0.2.
            float length = 0;
            for (int i = 0; i < Fake_wheels.Length; i++)
            {
                length += Fake_wheels[i];
                if (length < 0 || length > (Front_wheel_distance + Back_wheel_distance))
                {
                    throw new LoadingException(this, "Fake wheels can only have positive value, lower than the wheel distance.");
                }
            }

            // The type list is filled only after every check has passed, so both GetPassengers
            // overloads and HasPassenger depend on this call. It keeps the order of Passengers,
            // duplicates included.
            passenger_types = new byte[Passengers.Length];
            for (int i = 0; i < Passengers.Length; i++)
                passenger_types[i] = Passengers[i].People.Entity.Type_id;
        }

        /* Graphics */

        public SpriteEntity GetCargoGraphics(GoodsEntity goods, float percent)
        {
            // Returns the sprite that percent selects from the first container holding goods, or
            // null when no container holds it.
            for (int i = 0; i < Cargo.Length; i++)
            {
                if (Cargo[i].Goods.Entity == goods)
                {
                    // break ends the search, so a matching container without graphics yields null
                    // even if a later container with the same goods has graphics.
                    if (Cargo[i].Graphics == null)
                        break;
                    return Cargo[i].Graphics.Entity.GetByPercentage(percent);
                }
            }
            return null;
        }

        /// <summary>
        /// The same search as GetCargoGraphics, over the passenger containers, matched by people
        /// type id.
        /// </summary>
        public SpriteEntity GetPassengerGraphics(byte people, float percent)
        {
            for (int i = 0; i < Passengers.Length; i++)
            {
                if (Passengers[i].People.Entity.Type_id == people)
                {
                    if (Passengers[i].Graphics == null)
                        break;
                    return Passengers[i].Graphics.Entity.GetByPercentage(percent);
                }
            }
            return null;
        }

        /// <summary>
        /// Like GetCargoGraphics, but asks for the pitch sprite.
        /// </summary>
        public SpriteEntity GetCargoPitchGraphics(GoodsEntity goods, float percent)
        {
            for (int i = 0; i < Cargo.Length; i++)
            {
                if (Cargo[i].Goods.Entity == goods)
                {
                    if (Cargo[i].Graphics == null)
                        break;
                    return Cargo[i].Graphics.Entity.GetPitchByPercentage(percent);
                }
            }
            return null;
        }

        /// <summary>
        /// Like GetPassengerGraphics, but asks for the pitch sprite.
        /// </summary>
        public SpriteEntity GetPassengerPitchGraphics(byte people, float percent)
        {
            for (int i = 0; i < Passengers.Length; i++)
            {
                if (Passengers[i].People.Entity.Type_id == people)
                {
                    if (Passengers[i].Graphics == null)
                        break;
                    return Passengers[i].Graphics.Entity.GetPitchByPercentage(percent);
                }
            }
            return null;
        }

        /* Locals */

        public void UnlockGoods()
        {
            for (int i = 0; i < Cargo.Length; i++)
                Cargo[i].Goods.Entity.Unlock();
        }

        public void UnlockPeople()
        {
            for (int i = 0; i < Passengers.Length; i++)
                Passengers[i].People.Entity.Unlock();
        }

        public override bool IsFree()
        {
            // True only while First_is_free is set and the wagon threshold entry at Threshold_id
            // has Built equal to 0.
            return First_is_free && Main.World.threshold.Wagons[Threshold_id].Built == 0;
        }

        public override bool IsFreeRemove()
        {
            // The same as IsFree, but with Built equal to 1.
            return First_is_free && Main.World.threshold.Wagons[Threshold_id].Built == 1;
        }
    }
}
