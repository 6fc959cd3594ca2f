/*
 * Writes and reads the header at the start of a save: an identifier, the game version, summary
 * figures, offsets to later sections, and a table of entity names. While saving, AddEntity builds
 * the table so that an entity can be stored as its index. While loading, SetData rebuilds the
 * table by name and GetEntity turns indices back into entities, using fallbacks for missing ones.
 * GetData and SetData must handle fields in the same order. FileIsValid and GetInfo read raw file
 * bytes without running WorldMaker.Decode.
 */
using STVisual.IO;
using STVisual.Threading;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using System;
using System.IO;
using System.Text;
using Version = STVisual.Utility.Version;

namespace Sweet_Transit.World
{
    public class SavingHeader
    {
        private const string identifier = "STsave";

        /// <summary>
        /// An entity's position in this array is the id written in its place.
        /// </summary>
        public DynamicArray<EntityWithIcon> entities;

        public ThreadActionTasks end_tasks;

        public string error;

        public Version version;

        /// <summary>
        /// SetData reads these as offsets from the end of the header, and UpdateOffsets turns them
        /// into absolute positions in the decoded stream.
        /// </summary>
        public int pos_world, pos_camera, pos_signal_segments, pos_trains, pos_city,
            pos_trains_custom, pos_factory_custom, pos_warehouse_custom, pos_station_custom, pos_distributors_custom, pos_depot_custom, pos_world_custom;
        public int[] pos_chunks;

        public SavingHeader()
        {
            error = "";
            entities = new(Main.data.All_entities.Length);
            end_tasks = new(null);
        }

        #region methods

        /// <summary>
        /// Returns the entity's index and adds the entity on first use; null maps to -2, which
        /// GetEntity turns back into null. The scan is repeated under the lock, so two threads
        /// adding the same new entity still get a single slot.
        /// </summary>
        public int AddEntity(EntityWithIcon entity)
        {
            if (entity == null)
                return -2;

            int id = Array.FindIndex(entities.Items, 0, entities.Count, item => item == entity);

            if (id != -1)
                return id;

            lock (this)
            {
                id = Array.FindIndex(entities.Items, 0, entities.Count, item => item == entity);

                if (id != -1)
                    return id;

                entities.Add(entity);
                return entities.Count - 1;
            }
        }

        /// <summary>
        /// -2 gives null, and an index past the table or a null slot gives the type's fallback
        /// instead of throwing.
        /// </summary>
        public T GetEntity<T>(int i) where T : EntityWithIcon
        {
            if (i == -2)
                return null;

            if (i >= entities.Count || entities[i] == null)
                return GetDefaultEntity<T>();

            return (T)entities[i];
        }

        /// <summary>
        /// Matches the exact type only, so a subclass of these types, or any other type, gets null.
        /// </summary>
        private T GetDefaultEntity<T>() where T : EntityWithIcon
        {
            if (typeof(T) == typeof(TileEntity))
                return Defaults.fallback_tile as T;

            if (typeof(T) == typeof(MountainEntity))
                return Defaults.fallback_mountain as T;

            if (typeof(T) == typeof(GoodsEntity))
                return Main.data.Goods[0] as T;
            
            if (typeof(T) == typeof(PeopleEntity))
                return Main.data.People[0] as T;

            if (typeof(T) == typeof(RailsEntity))
                return Defaults.fallback_rails as T;

            if (typeof(T) == typeof(RailSignalEntity))
                return Defaults.fallback_rail_signal as T;

            if (typeof(T) == typeof(TrainDepotEntity))
                return Main.data.TrainDepots[0] as T;

            return null;
        }

        /// <summary>
        /// Writes the identifier, version and header info, then twelve offsets, then the chunk
        /// count and chunk offsets, then each entity name in ASCII in index order. SetData reads
        /// the same order, except that it skips pos_distributors_custom for versions 0.1.70 and
        /// older.
        /// </summary>
        public void GetData(STMG.Utility.SavingStream stream)
        {
            stream += identifier;

            stream += Defaults.version;

            SavingHeaderInfo.GetData(stream);

            stream += pos_world;
            stream += pos_camera;
            stream += pos_signal_segments;
            stream += pos_trains;
            stream += pos_city;

            stream += pos_trains_custom;
            stream += pos_factory_custom;
            stream += pos_warehouse_custom;
            stream += pos_station_custom;
            stream += pos_distributors_custom;
            stream += pos_depot_custom;
            stream += pos_world_custom;

            stream += pos_chunks.Length;
            
            for (int i = 0; i < pos_chunks.Length; i++)
                stream += pos_chunks[i];

            stream += entities.Count;

            for (int i = 0; i < entities.Count; i++)
                stream.WriteString(entities[i].name, Encoding.ASCII.GetEncoder());
        }

        /// <summary>
        /// Checks existence, identifier and version straight from the file, starting at byte 8. The
        /// buffer is 2 × 6 + 4 = 16 bytes for the six-character identifier and is compared with
        /// SavingStream.GetBytes(identifier). The next 4 bytes, read into the front of the same
        /// buffer, give the version, which must be compatible with Defaults.version.
        /// </summary>
        public static bool FileIsValid(string path, out string error)
        {
            error = "Valid";

            if (!File.Exists(path))
            {
                error += "File does not exist.";
                return false;
            }

            using (FileStream stream = File.OpenRead(path))
            {
                stream.Position = 8;
                byte[] bytes = new byte[2 * identifier.Length + 4];
                stream.Read(bytes, 0, bytes.Length);

                if (!ReadingStream.CompareBytes(bytes, SavingStream.GetBytes(identifier)))
                {
                    error += "File has wrong identifier.";
                    return false;
                }

                int pos = 0;
                stream.Read(bytes, 0, 4);

                if (!Defaults.version.CompatibleVersion(ReadingStream.ReadVersion(bytes, ref pos)))
                {
                    error += "File has newer version than the game.";
                    return false;
                }
            }

            return true;
        }

        public static SavingHeaderInfo GetInfo(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                // Bytes + 4 = 44 covers the 4-byte version plus the ten summary values. Arguments
                // are evaluated before the constructor runs, so converting reader to Version reads
                // the version first, and SetData then reads the rest.
                byte[] bytes = new byte[SavingHeaderInfo.Bytes + 4];
                stream.Position = 8 + 2 * identifier.Length + 4;
                stream.Read(bytes);
                STMG.Utility.ReadingStream reader = new(bytes);
                return new(reader, reader);
            }
        }

        /// <summary>
        /// Decodes the whole file and returns the stream positioned just after the header, with the
        /// offsets already made absolute.
        /// </summary>
        public STMG.Utility.ReadingStream SetData(string path)
        {
            STMG.Utility.ReadingStream stream = new(WorldMaker.Decode(File.ReadAllBytes(path)));

            stream.pos = 2 * identifier.Length + 4;
            SetData(stream);
            return stream;
        }

        public void SetData(STMG.Utility.ReadingStream stream)
        {
            // identifier
            stream.pos = 2 * identifier.Length + 4;

            // Assigning the stream reads a Version through its conversion; each int assignment
            // below likewise reads the next value.
            version = stream;

            // information (e.g. for UI)
            _ = new SavingHeaderInfo(stream);

            // data pointers
            pos_world = stream;
            pos_camera = stream;
            pos_signal_segments = stream;
            pos_trains = stream;
            pos_city = stream;
            pos_trains_custom = stream;
            pos_factory_custom = stream;
            pos_warehouse_custom = stream;
            pos_station_custom = stream;

            // Saves from 0.1.70 or older lack this offset, so the field keeps its previous value
            // (0 on a new header) before UpdateOffsets.
            if (version > new Version(0, 1, 70))
                pos_distributors_custom = stream;

            pos_depot_custom = stream;
            pos_world_custom = stream;

            // The chunk count is read first, then one offset per chunk.
            pos_chunks = new int[stream];

            for (int i = 0; i < pos_chunks.Length; i++)
                pos_chunks[i] = stream;

            SetEntities(stream);

            // Adding the end-of-header position makes each offset absolute: a stored 120 with the
            // header ending at 900 becomes 1020.
            UpdateOffsets(stream.pos);
        }

        private void UpdateOffsets(int offset)
        {
            pos_world += offset;
            pos_camera += offset;
            pos_signal_segments += offset;
            pos_trains += offset;
            pos_city += offset;
            pos_trains_custom += offset;
            pos_factory_custom += offset;
            pos_warehouse_custom += offset;
            pos_station_custom += offset;
            pos_distributors_custom += offset;
            pos_depot_custom += offset;
            pos_world_custom += offset;

            for (int i = 0; i < pos_chunks.Length; i++)
                pos_chunks[i] += offset;
        }

        /// <summary>
        /// Names are read in saved order, so each index matches the one AddEntity gave. A name that
        /// resolves to null leaves a null slot, which GetEntity replaces with a fallback.
        /// </summary>
        private void SetEntities(STMG.Utility.ReadingStream stream)
        {
            int count = stream;
            for (int i = 0; i < count; i++)
            {
                string name = stream.ReadString(Encoding.ASCII.GetDecoder());
                entities.Add((EntityWithIcon)Main.data.GetByName(name));
            }
        }

        #endregion
    }

    /// <summary>
    /// Summary figures that can be read without loading the world. GetData writes them from the
    /// live world, and SetData reads them back in the same order.
    /// </summary>
    public class SavingHeaderInfo
    {
        public Version Version { get; private set; }

        public int World_x { get; private set; }
        public int World_y { get; private set; }

        public int Seconds_passed { get; private set; }
        public int Day { get; private set; }

        public int Population { get; private set; }

        public int Cities { get; private set; }
        public int Factories { get; private set; }
        public int Trains { get; private set; }
        public int Stations { get; private set; }

        public int Wealth { get; private set; }

        /// <summary>
        /// Size of the ten values SetData reads; GetInfo uses it to size its buffer.
        /// </summary>
        public static int Bytes => 40;


        /// <summary>
        /// Leaves Version unset; SavingHeader.SetData uses this constructor only to move the stream
        /// past these values.
        /// </summary>
        public SavingHeaderInfo(STMG.Utility.ReadingStream stream) => SetData(stream);

        public SavingHeaderInfo(STMG.Utility.ReadingStream stream, Version version)
        {
            Version = version;
            SetData(stream);
        }

        public static void GetData(STMG.Utility.SavingStream stream)
        {
            stream += Main.World.World_size.X;
            stream += Main.World.World_size.Y;

            stream += Main.World.time.Seconds_passed;
            stream += Main.World.time.Day;

            stream += Main.World.threshold.Population.Total;

            stream += Main.World.cities.count;
            stream += Main.World.factories.count;
            stream += Main.World.trains.count;
            stream += Main.World.stations.count;

            stream += Main.World.wealth.Coins;
        }

        public void SetData(STMG.Utility.ReadingStream stream)
        {
            World_x = stream;
            World_y = stream;

            Seconds_passed = stream;
            Day = stream;

            Population = stream;

            Cities = stream;
            Factories = stream;
            Trains = stream;
            Stations = stream;

            Wealth = stream;
        }
    }
}
