/*
 * Writes and reads a GameWorld to and from save streams. GetData and SetData handle the core world
 * state in one fixed order, so each written field must be read back at the same place. SetData
 * skips fields by header.version for older saves. SetData also rebuilds the size-dependent
 * structures, meaning the chunk array, map, collision grids and pollution, from the saved chunk
 * count and size before reading the rest, but it does not create the chunks themselves.
 * GetDataCustom and SetDataCustom carry the view state: selection, camera, pinned HUD goods,
 * tutorial, notification filter and colour palette.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.GameData;
using Sweet_Transit.Helper;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.HudInfo;
using Sweet_Transit.UIPresets.HudNotifications;
using Sweet_Transit.UIPresets.TrainDepot;
using Sweet_Transit.World.Tutorial;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using STMG;
using STMG.Utility;
using System;
using System.IO;
using Version = STVisual.Utility.Version;

namespace Sweet_Transit.World
{
    public partial class GameWorld
    {
        internal void GetData(SavingHeader header, SavingStream stream)
        {
            // The chunk count and size come first, because SetData sizes all world structures from
            // them.
            stream += this.chunks.Length;
            stream += this.World_size_local;
            stream += this.cheated;

            this.time.GetData(header, stream);

            stream += this.frames_total;
            stream += (short)WorldMaker.Saving_state;
            // The seed is written as a long and read back with a cast to uint.
            stream += (long)this.seed;
            // A null save name is written as an empty string, and SetData turns an empty value
            // back into null.
            stream += this.last_save_name ?? "";
            stream += this.generation.Name;
            stream += this.city_names.name;
            this.day_time.GetData(header, stream);
            this.Goods_gift.GetData(header, stream);
            stream += this.threshold.Entity.name;
            this.threshold.GetData(header, stream);
            this.User.GetData(stream);
            this.wealth.GetData(stream);
            this.upkeep.GetData(header, stream);
            this.Limitations.GetData(stream);
            // The cities capacity and the routes capacity and count are written. Routes can have
            // empty slots, so the loop stops after routes.Count entries have been written.
            stream += this.cities.Capacity;
            stream += this.routes.Capacity;
            stream += this.routes.Count;

            for (int i = 0, found = 0; found < this.routes.Count; i++)
            {
                if (this.routes[i] != null)
                {
                    this.routes[i].GetData(header, stream);
                    found++;
                }
            }

            // All presets are written; SetData keeps only those whose Valid returns true.
            stream += this.train_presets.Count;

            for (int i = 0; i < this.train_presets.Count; i++)
            {
                this.train_presets[i].GetData(header, stream);
            }

            stream += this.Settings;
            stream += this.resource_cheats;
            stream += this.tutorial;
            this.stamps_destination.GetData(stream);
            this.stamps_goods.GetData(stream);
            this.stamps_people.GetData(stream);
        }
        internal void GetDataCustom(SavingHeader header, SavingStream stream)
        {
            this.selection_group.GetData(header, stream);
            this.selected.GetData(header, stream);
            this.camera.GetDataCustom(stream);
            // Without graphics (headless) there is no HUD: an empty pinned-goods list is written.
            if (HudInfoUI.UI != null) HudInfoUI.UI.GetData(header, stream); else stream += 0;
			this.Tutorial.GetData(header, stream);

			// The selected notification filter is written before the palette; SetDataCustom reads
			// it only for saves newer than 0.1.30.
			stream += HudNotificationsUI.GetSelected();

            // Without a palette a count of 0 is written, and SetDataCustom leaves the palette
            // unchanged when it reads 0.
            if (ColorPicker.palette == null)
            {
                stream += 0;
                return;
            }

            stream += ColorPicker.palette.Count;

            for (int i = 0; i < ColorPicker.palette.Count; i++)
            {
                stream += ColorPicker.palette[i];
            }
        }

        internal void SetData(SavingHeader header, ReadingStream stream)
        {
            // The chunk array is sized from the saved count, and the chunks are filled in
            // elsewhere.
            this.chunks = new Chunk[(int)stream];
            this.World_size_local = (Point)stream;
            this.World_size = new Point(this.World_size_local.X * Chunk.chunk_size, this.World_size_local.Y * Chunk.chunk_size);
            this.world_map = new WorldMap(this);
            this.collisions = new CollisionCollectionLayers(Enum.GetValues(typeof(CollisionLayer)).Length, this.World_size.X, this.World_size.Y, 8);
            this.rail_connections = new CollisionCollection(this.World_size.X, this.World_size.Y, rail_connections_area);
            this.pollution = new World.Pollution.PollutionSystem(this.World_size, new Point(this.World_size_local.X * pollution_area, this.World_size_local.Y * pollution_area));

            // The cheated flag exists only in saves newer than 0.1.18.
            if (header.version > new Version(0, 1, 18))
            {
                this.cheated = (bool)stream;
            }

            this.time.SetData(header, stream);
            // Both save timers start at the loaded real time, so the first autosave after loading
            // waits a full interval.
            this.last_save_time = this.last_manaul_save = this.Real_time_total;
            this.frames_total = (long)stream;
            this.state = (State)(short)stream;

            // A save made while frozen loads paused.
            if (this.state == State.Freeze)
            {
                this.state = State.Pause;
            }

            this.seed = (uint)((long)stream);

            if (header.version > new Version(0, 1, 58))
            {
                this.last_save_name = (string)stream;

                // An empty or missing save path is cleared to null. It is kept relative to the save
                // folder (WorldMaker.Save).
                if (this.last_save_name == "" || !File.Exists(Data.GetSaveGamePath() + this.last_save_name))
                {
                    this.last_save_name = null;
                }
            }

            string name = (string)stream;

            // An unknown generator name falls back to the first advanced generator.
            if (Main.data.AdvancedTerrainGenerators[name] != null)
            {
                this.generation = Main.data.AdvancedTerrainGenerators[name];
            }
            else
            {
                this.generation = Main.data.AdvancedTerrainGenerators[0];
            }

            if (header.version > new Version(0, 1, 18))
            {
                string name_town = (string)stream;
                this.city_names = Main.data.CityNames[name_town];

                // An unknown city names set falls back to the first one.
                if (this.city_names == null)
                {
                    this.city_names = Main.data.CityNames[0];
                }

                if (header.version > new Version(0, 1, 19) && header.version < new Version(0, 1, 57))
                {
                    bool sand_disabled = (bool)stream;
                }
            }
            else
            {
                this.city_names = Main.data.CityNames[0];
            }

            this.day_time = new DayTime();
            this.day_time.SetData(header, stream, this.time);

            this.Goods_gift.SetData(header, stream);

            // The threshold is found by its saved name, and the wealth cap is applied before the
            // threshold reads its own data.
            this.threshold = new ThresholdSystem(Main.data.Thresholds[(string)stream]);
            this.wealth.AddCap(this.threshold.Entity.Start.Wealth_capacity);
            this.threshold.SetData(header, stream);

            // Older saves keep the UserID made by the constructor.
            if (header.version > new Version(0, 1, 69))
            {
                this.User = new UserID(header, stream);
            }

            this.Achievements = new AchievementManager();
            this.wealth.SetData(header, stream);
            this.upkeep.SetData(header, stream);
            this.Limitations.SetData(header, stream);
            // The cities array is recreated with the saved capacity, and the routes array is only
            // grown.
            this.cities = new ThreadSafeUserArray<CityHallUser>((int)stream);
            this.routes.EnsureCapacity((int)stream);

            int routes_count = (int)stream;

            // Each saved route is read by constructing a TrainRoute from the stream; the result is
            // not stored here.
            for (int i = 0; i < routes_count; i++)
            {
                new TrainRoute(header, stream);
            }

            int presets_count = (int)stream;

            for (int i = 0; i < presets_count; i++)
            {
                WagonList preset = new WagonList(header, stream);

                if (preset.Valid())
                {
                    this.train_presets.Add(preset);
                }
            }

            if (header.version > new Version(0, 1, 72))
            {
                this.Settings = (string)stream;
            }

            if (header.version > new Version(0, 2, 10))
            {
                this.resource_cheats = (bool)stream;
            }

            if (header.version > new Version(0, 2, 15))
            {
                this.tutorial = (bool)stream;
            }

            // Saves older than 0.3.0 stop here, and the stamps keep their constructor defaults.
            if (header.version < new Version(0, 3, 0))
            {
                return;
            }

			this.stamps_destination.SetData(header, stream);
			this.stamps_goods.SetData(header, stream);
			this.stamps_people.SetData(header, stream);
        }
        internal void SetDataCustom(SavingHeader header, ReadingStream stream)
        {
            this.selection_group.SetData(header, stream);
            this.selected.SetData(header, stream);
            this.camera.SetDataCustom(stream);
            // Without a HUD the pinned goods (entity id, visibility, position) are skipped.
            if (HudInfoUI.UI != null) HudInfoUI.UI.SetData(header, stream);
            else for (int c = (int)stream; c > 0; c--) { int e = stream; bool v = stream; byte p = stream; }

            // Saves older than 0.1.20 end after the HUD data, so the tutorial and later fields
            // keep their defaults.
            if (header.version < new Version(0, 1, 20))
            {
                return;
            }

            int state = (int)stream;

            // Values above 1 pick a tutorial type and then read its data; for example, 5 creates
            // an ExpansionTutorialSystem. Values of 0 or 1 keep the current tutorial, and unknown
            // values read nothing more for the tutorial.
            if (state > 1)
            {
                switch (state)
                {
                    case 2: this.Tutorial = new SignalsTutorialSystem(); break;
                    case 3: this.Tutorial = new BasicsTutorialSystem(); break;
                    case 4: this.Tutorial = new VillageTutorialSystem(); break;
                    case 5: this.Tutorial = new ExpansionTutorialSystem(); break;
                    case 6: this.Tutorial = new AdvisorTutorialSystem(); break;
                    case 7: this.Tutorial = new ScenarioSystem(Main.data.Scenarios[0]); break;
                    default: state = -1; break;
                }

                if (state >= 0)
                {
                    this.Tutorial.SetData(header, stream);
                }
			}

			// As in WorldMaker.NewWorld, the tutorial is only set up with graphics.
			if (Main.graphics != null)
				this.Tutorial.Prepare();

			if (header.version > new Version(0, 1, 30))
            {
                HudNotificationsUI.SetSelected((byte)stream);
            }

            // Runs for every save from 0.1.20 on, before the palette check.
            this.IncrementIndirectTravelId();

            if (header.version < new Version(0, 1, 47))
            {
                return;
            }

            int count = (int)stream;

            // A stored palette replaces the current one and is saved again through
            // ColorPicker.SavePalette; a count of 0 leaves it unchanged.
            if (count > 0)
            {
                ColorPicker.palette = new GrowArray<Color>(8);

                for (int i = 0; i < count; i++)
                {
                    ColorPicker.palette.Add((Color)stream);
                }

                ColorPicker.SavePalette();
            }
        }
    }
}
