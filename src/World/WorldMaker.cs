/*
 * Creates, saves and loads game worlds, using a shared static Saving phase so that the save entry
 * points refuse to start while it is not None. A save freezes the world and fills numbered
 * SavingStream blocks using parallel tasks. It then computes the offset of each block and writes
 * the header block uncompressed, followed by an LZ4-compressed copy of the other blocks, into a
 * temp file that is then renamed. It can also render a JPEG preview under the graphics device
 * lock. A load first tears down the current world with PrepareBeforeWorldChange, then rebuilds the
 * new world in fixed phases from the header offsets, draining the task queues between phases.
 * Later phases depend on data restored by earlier ones.
 */
using LZ4;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG;
using STMG.Drawing;
using STMG.UI.Control;
using STMG.Utility;
using STVisual.Threading;
using STVisual.Utility;
using Sweet_Transit.GameData;
using Sweet_Transit.Threading;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.UIPresets.Debug;
using Sweet_Transit.UIPresets.HudInfo;
using Sweet_Transit.UIPresets.HudNotifications;
using Sweet_Transit.UIPresets.HudTime;
using Sweet_Transit.UIPresets.MainMenu;
using Sweet_Transit.UIPresets.TrainAndRoute;
using Sweet_Transit.UIPresets.TrainDepot;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.People;
using Sweet_Transit.World.Tutorial;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Sweet_Transit.World
{
    public static class WorldMaker
    {
        /// <summary>
        /// Phase of the save in progress. None is the only value at which Save, AutoSave and
        /// GetSave continue.
        /// </summary>
        public enum State
        {
            None,
            Saving,
            SavingFile,
            SavingPreview
        }

        /// <summary>
        /// InitializeSave sets this to Saving, and SaveInternal moves it through SavingFile and
        /// SavingPreview back to None. If SaveFile fails it stays at SavingFile until the alert's
        /// cancel (ExitSaving) or try-again (TrySaveAgain) button resets it.
        /// </summary>
        public static State Saving { get; private set; }
        /// <summary>
        /// World state captured before the world is frozen for saving. GetSaveData writes it back
        /// once the non-chunk blocks are filled, unless the in-game menu is open.
        /// </summary>
        public static GameWorld.State Saving_state { get; private set; }

        /// <summary>
        /// Size in pixels of the render target and JPEG written by SavePreview.
        /// </summary>
        public const int Preview_width = 500;
        public const int Preview_height = 300;

        /// <summary>
        /// The task queues are drained both before and after teardown. The first drain finishes
        /// work still queued for the old world, and the second finishes anything queued during
        /// teardown, before the new GameWorld is built.
        /// </summary>
        public static void NewWorld(NewWorldSettings settings, LoadInfo load_info = null)
        {
            // A null load_info is replaced so the constructor always gets a progress object.
            load_info = load_info == null ? new LoadInfo() : load_info;
            Flush();
            PrepareBeforeWorldChange();
            Flush();
            GameWorld world = new GameWorld(settings, load_info);
            if (Main.window != null)
                Main.mouse.Update(Main.window.current_bounds, Main.Active);
            // Without a graphics device, GUI population and tutorial preparation are skipped.
            if (Main.graphics == null)
                return;
            PopulateGUI();
            Main.World.Tutorial.Prepare();
        }

        /// <summary>
        /// Returns the save as an in-memory byte array in the same layout as a .save file. It
        /// returns null while a people check is forced or another save is running. The world is
        /// frozen and validated the same way as a file save, and Saving is reset to None right
        /// after encoding.
        /// </summary>
        public static byte[] GetSave(GameWorld world)
        {
            if (Main.World.force_check_people || Saving != State.None)
                return null;
            InitializeSave(world);
            byte[] data = Encode(GetSaveData(world, new LoadInfo()), out int length);
            Saving = State.None;
            // Encode allocates for LZ4's worst case. If it wrote 640 bytes into a 1000-byte
            // buffer, a trimmed 640-byte copy is returned; the buffer itself is returned only on
            // an exact fit.
            if (length == data.Length)
                return data;
            byte[] result = new byte[length];
            Array.Copy(data, result, length);
            return result;
        }

        public static void Save(GameWorld world, string name, bool override_image, bool background = true)
        {
            if (Main.World.force_check_people || Saving != State.None)
                return;
            // A full path containing "Saved Games" whose directory does not exist has that
            // directory text removed, so the rest is re-rooted under the save folder below.
            if (name.Contains('\\') && name.Contains("Saved Games"))
            {
                string path = Path.GetDirectoryName(name);
                if (!Directory.Exists(path))
                    name = name.Replace(path, "");
            }
            InitializeSave(world);
            // Stores the path relative to the app data folder; GetLastSavePath later prefixes the
            // app data path again.
            SaveLastSavePath("Saved Games" + Data.Sp + name + ".save");
            if (!name.StartsWith(Data.GetSaveGamePath()))
                name = Data.GetSaveGamePath() + name;
            LoadInfo _load_info = new LoadInfo();
            // Remembered relative to the save folder and with the .save extension.
            Main.World.last_save_name = (name + ".save").Replace(Data.GetSaveGamePath(), "");
            Directory.CreateDirectory(Data.GetSaveGamePath());
            // In background mode the work runs on the background task queue, and SavingUI shows
            // progress from the shared _load_info. Otherwise it runs on the calling thread.
            if (background)
            {
                ActionReference saving_task = ThreadWorker.Background_tasks.Add(() => SaveInternal(world, name, override_image, _load_info), true);
                new SavingUI(null, saving_task, _load_info);
            }
            else
                SaveInternal(world, name, override_image, _load_info);
        }

        /// <summary>
        /// Always saves in the background into the autosave folder, and always rewrites the preview
        /// image.
        /// </summary>
        public static void AutoSave(GameWorld world, string name)
        {
            if (Main.World.force_check_people || Saving != State.None)
                return;
            InitializeSave(world);
            SaveLastSavePath("Autosaves" + Data.Sp + name + ".save");
            LoadInfo _load_info = new LoadInfo();
            name = Data.GetAutoSaveGamePath() + name;
            Directory.CreateDirectory(Data.GetAutoSaveGamePath());
            ActionReference saving_task = ThreadWorker.Background_tasks.Add(() => SaveInternal(world, name, true, _load_info), true);
            new SavingUI(null, saving_task, _load_info);
        }

        /// <summary>
        /// Must run before GetSaveData. It marks the save as started, remembers the state to return
        /// to and freezes the world so the simulation does not change while being serialized.
        /// </summary>
        private static void InitializeSave(GameWorld world)
        {
            Saving = State.Saving;
            Saving_state = world.state;
            world.draw_on_freeze = true;
            world.state = GameWorld.State.Freeze;
            People.PeopleValidation.Validate();
            // With the in-game menu open, the world's current state belongs to the menu, so the
            // state recorded by the menu is the one to restore.
            if (InGameMainMenu.Opened)
                Saving_state = InGameMainMenu.Last_state;
        }

        /// <summary>
        /// Reports progress as 0.05 at the start, 0.1 to 0.85 while GetSaveData runs, 0.9 after the
        /// file is written and 1 at the end.
        /// </summary>
        private static void SaveInternal(GameWorld world, string name, bool override_image, LoadInfo load_info)
        {
            Data.WaitForOthers(true);
            load_info.SetProgressDone(0.05f);
            SavingStream[] data_blocks = GetSaveData(world, load_info);
            load_info.SetProgressDone(0.85f);
            Saving = State.SavingFile;
            // On a write failure, progress is still set to 1 so the progress UI can finish, and
            // the preview step is skipped.
            if (!SaveFile(name + ".save", data_blocks))
            {
                load_info.SetProgressDone(1f);
                return;
            }
            load_info.SetProgressDone(0.9f);
            // Create preview image
            if (override_image)
            {
                Saving = State.SavingPreview;
                // The preview renders with the shared graphics device, so it must not run
                // alongside frame drawing, and on the main thread (GL draws only there).
                GraphicsWrap.Run(() => { lock (Main.graphics.GraphicsDevice)
                {
                    // Exceptions from the preview are swallowed, so a failed preview still leaves
                    // a valid save, and Saving returns to None.
                    try
                    {
                        SavePreview(name + ".jpg");
                    }
                    catch
                    {
                    }
                }});
            }
            // Complete save
            load_info.SetProgressDone(1f);
            Saving = State.None;
        }

        /// <summary>
        /// The preview camera copies the main camera and scales its zoom by the mean of the width
        /// and height ratios between the preview and the game view. With a 1000x600 view both
        /// ratios are 0.5, so the zoom is halved and the same area fits into 500x300.
        /// </summary>
        public static void SavePreview(string name)
        {
            // Generate render target
            DrawSystem _temp_draw_system = new DrawSystem();
            RenderTarget2D _target;
            lock (Main.graphics.GraphicsDevice)
            {
                _target = new RenderTarget2D(Main.graphics.GraphicsDevice, Preview_width, Preview_height, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
                float _scale = 1f / Main.game_view.Width * Preview_width + 1f / Main.game_view.Height * Preview_height;
                _scale *= 0.5f;
                Camera _preview_camera = new Camera();
                _preview_camera.Zoom = Main.World.camera.Zoom * _scale;
                _preview_camera.look_at_position = Main.World.camera.look_at_position;
                _preview_camera.Rotation = Main.World.camera.Rotation;
                _preview_camera.UpdateSimple(new Vector2(_target.Width, _target.Height));
                // The map view is drawn instead of the world when the main camera is zoomed out
                // past the map threshold.
                RenderPreview(_target, _temp_draw_system, _preview_camera, Main.World.camera.Zoom < GameWorld.map_zoom_threshold);
            }
            // Save preview
            if (File.Exists(name))
                File.Delete(name);
            // An existing JPEG is deleted first so SaveJpeg writes a fresh file. The render target
            // is disposed once it has been copied.
            new TextureData(_target).SaveJpeg(name);
            GraphicsWrap.Dispose(_target);
            // Clean up
            _temp_draw_system.Dispose();
        }

        /// <summary>
        /// Draws one frame into the given target and then restores the previous render target and
        /// the batch matrix for the game view size. Nothing is drawn while the back buffer has zero
        /// height.
        /// </summary>
        public static void RenderPreview(RenderTarget2D target, DrawSystem system, Camera camera, bool map)
        {
            if (Main.graphics.GraphicsDevice.PresentationParameters.BackBufferHeight == 0)
                return;
            lock (Main.main.GraphicsDevice)
            {
                RenderTarget2D _previous_target = null;
                // Only the first bound render target is remembered and rebound at the end.
                if (Main.graphics.GraphicsDevice.RenderTargetCount > 0)
                    _previous_target = (RenderTarget2D)Main.graphics.GraphicsDevice.GetRenderTargets()[0].RenderTarget;
                // Build-mode shaders are replaced with the default ones for the preview and put
                // back after drawing.
                if (Main.World.DrawBuildMode())
                    GameShaders.SetDefaultShaders(Main.batch_system);
                Main.batch_system.UpdateMatrix(target.Width, target.Height);
                if (map)
                {
                    Main.graphics.GraphicsDevice.SetRenderTarget(target);
                    // The map path clears the target to the current day colour, draws the world
                    // map into layer 0 of the local batch, then clears that layer so its sprites
                    // are not drawn again later.
                    Main.graphics.GraphicsDevice.Clear(Main.World.day_time.GetDayColor(Main.World.time.Time_of_day));
                    Main.batch_system.SetUpDraw(null, null, SamplerState.PointClamp);
                    Main.World.local_batch.Layers[0].effect = GameShaders.shader_default;
                    Main.World.world_map.Draw(Main.World.local_batch.Layers[0], camera, Color.White, new Point(target.Width, target.Height));
                    Main.World.local_batch.Layers[0].Clear();
                }
                else
                {
                    // The world path hands the target to the temporary draw system, which prepares
                    // and draws the whole scene with the configured world sampler.
                    Main.batch_system.SetUpDraw(null, null, Main.settings.World_sampler);
                    system.PrepareDraw(Main.batch_system, camera, target.Width, target.Height, target);
                    system.Draw();
                }
                if (Main.World.DrawBuildMode())
                    GameShaders.SetBuildModeShaders(Main.batch_system);
                Main.batch_system.Clear();
                Main.batch_system.UpdateMatrix(Main.game_view.Width, Main.game_view.Height);
                Main.graphics.GraphicsDevice.SetRenderTarget(_previous_target);
            }
        }

        /// <summary>
        /// Block layout: 0 header, 1 world, 2 camera, 3 signal segments, 4 trains, 5 city custom, 6
        /// train custom, 7 factory custom, 8 warehouse custom, 9 station custom, 10 depot custom,
        /// 11 world custom, 12 distributors custom, then one block per chunk from 13. Block 8 stays
        /// empty when there is no warehouse.
        /// </summary>
        private static SavingStream[] GetSaveData(GameWorld world, LoadInfo load_info)
        {
            // Create data blocks
            SavingStream[] _data_blocks = new SavingStream[13 + world.chunks.Length];
            // Each task writes into its own stream, so the parallel tasks share only the header.
            for (int i = 0; i < _data_blocks.Length; i++)
                _data_blocks[i] = new SavingStream(16);
            SavingHeader _header = new SavingHeader();
            // Prepare saving tasks
            ThreadWorker.Tasks.Add(() => world.GetData(_header, _data_blocks[1]), true);
            ThreadWorker.Tasks.Add(() => world.camera.GetData(_data_blocks[2]), true);
            ThreadWorker.Tasks.Add(() => world.trains.GetData(_header, _data_blocks[4]), true);
            ThreadWorker.Tasks.Add(() => world.cities.GetDataCustom(_header, _data_blocks[5]), true);
            ThreadWorker.Tasks.Add(() => world.trains.GetDataCustom(_header, _data_blocks[6]), true);
            ThreadWorker.Tasks.Add(() => world.factories.GetDataCustom(_header, _data_blocks[7]), true);
            if (world.warehouse != null)
                ThreadWorker.Tasks.Add(() => world.warehouse.GetDataCustom(_header, _data_blocks[8]), true);
            ThreadWorker.Tasks.Add(() => world.stations.GetDataCustom(_header, _data_blocks[9]), true);
            ThreadWorker.Tasks.Add(() => world.depots.GetDataCustom(_header, _data_blocks[10]), true);
            ThreadWorker.Tasks.Add(() => world.GetDataCustom(_header, _data_blocks[11]), true);
            ThreadWorker.Tasks.Add(() => world.distributors.GetDataCustom(_header, _data_blocks[12]), true);
            // Fill data blocks
            SignalSegment.GetData(world.signal_segments, _header, _data_blocks[3]);
            Data.WaitForOthers(true);
            load_info.SetProgressDone(0.1f);
            // The previous world state is restored after the non-chunk blocks are filled and
            // before chunk serialization is queued.
            if (!InGameMainMenu.Opened)
                Main.World.state = Saving_state;
            for (int i = 0; i < world.chunks.Length; i++)
            {
                int _i = i;
                ThreadWorker.Background_tasks.Add(() => world.chunks[_i].GetData(_header, _i, _data_blocks[_i + 13]), true);
            }
            // The calling thread drains the background queue itself and updates progress from the
            // remaining count. With 100 chunks and 40 actions left, progress is 0.1 + 0.75 / 100 *
            // 60 = 0.55.
            while (!ThreadWorker.Background_tasks.Empty)
            {
                ThreadWorker.Background_tasks.PerformAction();
                int _chunks_remaining = ThreadWorker.Background_tasks.Count;
                if (_chunks_remaining > 0)
                    load_info.SetProgressDone(0.1f + 0.75f / world.chunks.Length * (world.chunks.Length - _chunks_remaining));
            }
            Data.WaitForOthers(true);
            // Offsets need the final size of every block, so they are computed only after all
            // tasks finish. The header is then written into block 0 last.
            GenerateHeaderOffsets(world, _header, _data_blocks);
            _header.GetData(_data_blocks[0]);
            Data.WaitForOthers(true);
            return _data_blocks;
        }

        /// <summary>
        /// Offsets are relative to the start of block 1, matching the concatenation in Encode,
        /// which leaves the header out. If the world block is 100 bytes and the camera block 20,
        /// pos_world is 0, pos_camera 100 and pos_signal_segments 120.
        /// </summary>
        private static void GenerateHeaderOffsets(GameWorld world, SavingHeader header, SavingStream[] data_blocks)
        {
            header.pos_chunks = new int[world.chunks.Length];
            int _pos = 0;
            header.pos_world = _pos;
            _pos += data_blocks[1].Count;
            header.pos_camera = _pos;
            _pos += data_blocks[2].Count;
            header.pos_signal_segments = _pos;
            _pos += data_blocks[3].Count;
            header.pos_trains = _pos;
            _pos += data_blocks[4].Count;
            header.pos_city = _pos;
            _pos += data_blocks[5].Count;
            header.pos_trains_custom = _pos;
            _pos += data_blocks[6].Count;
            header.pos_factory_custom = _pos;
            _pos += data_blocks[7].Count;
            header.pos_warehouse_custom += _pos;
            _pos += data_blocks[8].Count;
            header.pos_station_custom += _pos;
            _pos += data_blocks[9].Count;
            header.pos_depot_custom += _pos;
            _pos += data_blocks[10].Count;
            header.pos_world_custom += _pos;
            _pos += data_blocks[11].Count;
            header.pos_distributors_custom += _pos;
            _pos += data_blocks[12].Count;
            // Chunk offsets follow block 12 in chunk index order, the same order GetData
            // concatenates them in.
            for (int i = 0; i < world.chunks.Length; i++)
            {
                header.pos_chunks[i] = _pos;
                _pos += data_blocks[13 + i].Count;
            }
        }

        /// <summary>
        /// Writes to name.temp first, so a failed write leaves the existing save untouched. The old
        /// file is kept as name.old before the temp file is renamed into place. Returns false after
        /// showing an alert if either the write or the rename fails.
        /// </summary>
        private static bool SaveFile(string name, SavingStream[] data_blocks)
        {
            Directory.CreateDirectory(Data.GetSaveGamePath());
            string _temp_name = name + ".temp";
            byte[] data = Encode(data_blocks, out int length);
            try
            {
                using (Stream stream = File.Create(_temp_name))
                    stream.Write(data, 0, length);
            }
            catch
            {
                // The alert offers cancel, which only resets Saving, or try again, which restarts
                // the whole save through TrySaveAgain.
                IControl alert = AknowledgeUI.Get(Main.data.Localization.GetGeneral("error_saving"), Main.data.Localization.GetGeneral("error_saving_info").Replace("{file}", _temp_name), ExitSaving, () => TrySaveAgain(name),
                    Main.data.Localization.GetGeneral("cancel"), Main.data.Localization.GetGeneral("try_again"));
                Main.ui_tooltip.Transfer(alert);
                return false;
            }
            if (File.Exists(name))
            {
                string backup = name + ".old";
                // An older backup is removed first, because File.Move throws when the destination
                // already exists.
                if (File.Exists(backup))
                    File.Delete(backup);
                File.Move(name, name + ".old");
            }
            // The rename is tried up to four times with 100 ms pauses between attempts, about 300
            // ms in all, before giving up with the alert.
            int _attempt = 4;
            while (true)
            {
                try
                {
                    File.Move(_temp_name, name);
                    break;
                }
                catch
                {
                    _attempt--;
                    if (_attempt > 0)
                        Thread.Sleep(100);
                    else
                    {
                        IControl move_alert = AknowledgeUI.Get(Main.data.Localization.GetGeneral("error_saving"), Main.data.Localization.GetGeneral("error_saving_info").Replace("{file}", _temp_name), ExitSaving, () => TrySaveAgain(name),
                            Main.data.Localization.GetGeneral("cancel"), Main.data.Localization.GetGeneral("try_again"));
                        Main.ui_tooltip.Transfer(move_alert);
                        return false;
                    }
                }
            }
            return true;
        }

        private static void ExitSaving() => Saving = State.None;
        /// <summary>
        /// Strips folder and extension, so "C:\...\Autosaves\a.save" becomes "a". It picks AutoSave
        /// or Save by whether the original path lies in the autosave folder. Saving is reset first,
        /// because both calls refuse to run otherwise.
        /// </summary>
        private static void TrySaveAgain(string name)
        {
            string _name = Path.GetFileNameWithoutExtension(name);
            Saving = State.None;
            if (name.Contains(Data.GetAutoSaveGamePath()))
                AutoSave(Main.World, _name);
            else
                Save(Main.World, _name, true);
        }

        /// <summary>
        /// Output layout: bytes 0-3 hold the header length and bytes 4-7 the uncompressed body
        /// length, as BitConverter int32s. These are followed by the raw header and the
        /// LZ4-compressed body. A 50-byte header with a 10000-byte body compressed to 3000 gives
        /// length 8 + 50 + 3000 = 3058.
        /// </summary>
        private static byte[] Encode(SavingStream[] data_blocks, out int length)
        {
            byte[] data = GetData(data_blocks, 1);
            byte[] result = new byte[LZ4Codec.MaximumOutputLength(data.Length) + data_blocks[0].Count + 8];
            BitConverter.GetBytes(data_blocks[0].Count).CopyTo(result, 0);
            BitConverter.GetBytes(data.Length).CopyTo(result, 4);
            data_blocks[0].CopyTo(result, 8);
            length = LZ4Codec.Encode(data, 0, data.Length, result, data_blocks[0].Count + 8, result.Length - data_blocks[0].Count - 8);
            length += 8 + data_blocks[0].Count;
            return result;
        }

        /// <summary>
        /// Concatenates blocks from start to the end in index order. This order must match the
        /// offsets from GenerateHeaderOffsets.
        /// </summary>
        private static byte[] GetData(SavingStream[] data_blocks, int start)
        {
            int _length = 0;
            for (int i = start; i < data_blocks.Length; i++)
                _length += data_blocks[i].Count;
            byte[] _data = new byte[_length];
            int _pos = 0;
            for (int i = start; i < data_blocks.Length; i++)
            {
                data_blocks[i].CopyTo(_data, _pos);
                _pos += data_blocks[i].Count;
            }
            return _data;
        }

        /// <summary>
        /// Loads the world from a .save file
        /// </summary>
        public static void Load(string name, bool add_save = true)
        {
            // Name lookup: ".save" is appended when missing and add_save is set. If the name is
            // not found as given, the save folder is tried, then the autosave folder. If the file
            // is still missing or its header is invalid, nothing is loaded and the current world
            // stays.
            if (!name.EndsWith(".save") & add_save)
                name += ".save";
            if (!File.Exists(name))
            {
                if (File.Exists(Data.GetSaveGamePath() + name))
                    name = Data.GetSaveGamePath() + name;
                else
                    name = Data.GetAutoSaveGamePath() + name;
            }
            if (File.Exists(name) && SavingHeader.FileIsValid(name, out string error))
            {
                // Build mode is disabled before teardown.
                if (Main.World != null && Main.World.Build_mode)
                    Main.World.build_data.Disable();
                Flush();
                PrepareBeforeWorldChange();
                Flush();
                Load(new GameWorld(), name);
                // last_save_name is filled only for files in the regular save folder and only when
                // the loaded data did not already set it.
                if (name.Contains(Data.GetSaveGamePath()) && Main.World.last_save_name == null)
                    Main.World.last_save_name = name.Replace(Data.GetSaveGamePath(), "");
                if (Main.window != null)
                    Main.mouse.Update(Main.window.current_bounds, Main.Active);
            }
        }

        /// <summary>
        /// Loads the world from a given stream
        /// </summary>
        public static void Load(ReadingStream stream)
        {
            // Same teardown and load steps as the file overload, but the header and data are read
            // from the given stream.
            if (Main.World != null && Main.World.Build_mode)
                Main.World.build_data.Disable();
            Flush();
            PrepareBeforeWorldChange();
            Flush();
            Load(new GameWorld(), stream);
            if (Main.window != null)
                Main.mouse.Update(Main.window.current_bounds, Main.Active);
        }

        /// <summary>
        /// Drains the foreground and background task queues, running the given graphics flush
        /// callback while waiting.
        /// </summary>
        private static void Flush()
        {
            ThreadWorker.Tasks.Flush(true, 0, () => GraphicsWrap.Flush(2, 2));
            ThreadWorker.Background_tasks.Flush(true, 0, () => GraphicsWrap.Flush(2, 2));
        }

        private static void Load(GameWorld world, string name)
        {
            // Unzip the data
            SavingHeader _header = new SavingHeader();
            // SetData reads the file and returns the stream that all later steps read from at
            // header offsets.
            ReadingStream _stream = _header.SetData(name);
            Load(world, _header, _stream);
        }

        private static void Load(GameWorld world, ReadingStream stream)
        {
            SavingHeader _header = new SavingHeader();
            _header.SetData(stream);
            Load(world, _header, stream);
        }

        /// <summary>
        /// The phase order matters. Base data and chunks must exist before tile graphics and rail
        /// connections are updated. Every tile user must exist before OnCreate runs. Custom entity
        /// data is read only after all entities are built, and connections are recalculated last.
        /// Each queue flush makes one phase's parallel work finish before the next phase starts.
        /// </summary>
        private static void Load(GameWorld world, SavingHeader header, ReadingStream stream)
        {
            // Set data
            LoadBase(world, header, stream);
            LoadChunks(world, header, stream);
            LoadTrains(world, header, stream);
            // Waits for the chunk constructors queued by LoadChunks before UpdateAfterLoad reads
            // world.chunks.
            ThreadWorker.Tasks.Flush(true, 0, () => GraphicsWrap.Flush(2, 2));
            UpdateAfterLoad(world);
            // Run task after all is loaded
            RunOnCreateTasks(world);
            ThreadWorker.Tasks.Flush(true, 0, () => GraphicsWrap.Flush(2, 2));
            // Load custom entity objects
            header.end_tasks.Transfer(ThreadWorker.Tasks);
            ThreadWorker.Tasks.Flush(true, 0, () => GraphicsWrap.Flush(2, 2));
            LoadSignalSegments(header, stream);
            LoadCityCustom(header, stream);
            LoadTrainsCustom(header, stream);
            LoadFactoryCustom(header, stream);
            LoadWarehouseCustom(header, stream);
            LoadDistributorsCustom(header, stream);
            LoadStationCustom(header, stream);
            LoadDepotCustom(header, stream);
            // Post nerf Bumps cleanup
            if (header.version < new STVisual.Utility.Version(0, 1, 45))
                ValidateWater(world);
            // Sections are recalculated for every segment once segment data and chunks are both
            // loaded.
            Main.World.signal_segments.Invoke((SignalSegment _segment) => _segment.CalculateSections());
            ThreadWorker.Tasks.Flush(true, 0, () => GraphicsWrap.Flush(2)); // Must not interfere with building card creation on background thread
            PrepareTrainsAfterLoad(world); // Not in loading screen because of scroll build issue
            PopulateGUI();
            LoadWorldCustom(header, stream);
            ThreadWorker.Tasks.Flush(true, 0, () => GraphicsWrap.Flush(2, 2));
            // loaded is set only after every data block has been read.
            world.CheckIfValid();
            Main.World.loaded = true;
            // Connections
            world.factories.InvokeThreaded(CheckConnections);
            world.stations.InvokeThreaded((StationUser user) => user.ConnectionsOnBuild());
            world.cities.InvokeThreaded(CheckConnections);
            world.distributors.InvokeThreaded(CheckConnections);
            if (world.warehouse != null)
                CheckConnections(world.warehouse);
            // Traveller counts are calculated after station and building connections are rebuilt,
            // then station capacity is updated.
            world.stations.InvokeThreaded(CalculateTravellers);
            world.trains.InvokeThreaded(CalculateTravellers);
            world.UpdateStationCapacity();
            ThreadWorker.Tasks.Flush(true, 0, () => GraphicsWrap.Flush(2));
            world.stations.InvokeThreaded((StationUser user) => user.ValidateConnection());
            ThreadWorker.Tasks.Flush(true, 0, () => GraphicsWrap.Flush(2, 2));
            // Walkers are spawned only when the people setting is on.
            if (GameSettings.People_loaded)
            {
                world.cities.InvokeThreaded((CityHallUser _city) => _city.SpawnWalkersToStationsOnLoad());
            }
            // Rerender image
            world.world_map.RerenderFull();
            world.factories.Invoke((FactoryUser _factory) => _factory.AddToCities());
            // Runs any end tasks added to the header after the transfer above.
            header.end_tasks.Flush();
            if (Main.World.Tutorial is AdvisorTutorialSystem _advisor)
                _advisor.PrepareTimings();
            Main.World.routes.Invoke((TrainRoute _route) => _route.AddToStations());
            PeopleValidation.Validate();
            header = null;
            stream = null;
        }

        /// <summary>
        /// Reverses Encode into one buffer: the raw header followed by the decompressed body. A
        /// 50-byte header and a 10000-byte body give a 10050-byte array with the body starting at
        /// index 50.
        /// </summary>
        public static byte[] Decode(byte[] source)
        {
            // Restore the original data, no reading stream
            int _length = BitConverter.ToInt32(source, 0);
            int _length_full = BitConverter.ToInt32(source, 4);
            byte[] data = new byte[_length + _length_full];
            for (int i = 0; i < _length; i++)
                data[i] = source[i + 8];
            // Decode using the header length
            LZ4Codec.Decode(source, 8 + _length, source.Length - 8 - _length, data, _length, data.Length - _length);
            return data;
        }

        /// <summary>
        /// Reads the world block, then replaces the camera with a new one read from the camera
        /// block.
        /// </summary>
        private static void LoadBase(GameWorld world, SavingHeader header, ReadingStream stream)
        {
            stream.pos = header.pos_world;
            world.SetData(header, stream);
            stream.pos = header.pos_camera;
            world.camera = new Camera();
            world.camera.SetData(header, stream);
        }

        private static void LoadTrains(GameWorld world, SavingHeader header, ReadingStream stream)
        {
            // A thread copy keeps the shared stream's position untouched and lets each reader seek
            // to its own offset.
            ReadingStream _stream_copy = stream.GetThreadCopy();
            _stream_copy.pos = header.pos_trains;
            world.trains.SetData(header, _stream_copy, false);
        }

        /// <summary>
        /// Each chunk gets its own stream copy at its header offset, and its constructor is queued
        /// in parallel. _i copies the loop variable, because a for-loop variable is shared across
        /// iterations and the lambdas would otherwise see its final value.
        /// </summary>
        private static void LoadChunks(GameWorld world, SavingHeader header, ReadingStream stream)
        {
            for (int i = 0; i < world.chunks.Length; i++)
            {
                ReadingStream _stream_copy = stream.GetThreadCopy();
                _stream_copy.pos = header.pos_chunks[i];
                // Each chunk block starts with its id (Chunk.GetData), which the loading constructor does not read.
                int _id = _stream_copy;
                int _i = i;
                // The slot is cleared until the queued constructor assigns the loaded chunk.
                world.chunks[_i] = default(Chunk);
                ThreadWorker.Tasks.Add(() => world.chunks[_i] = new Chunk(header, _stream_copy), true);
            }
        }

        /// <summary>
        /// Splits chunks into ranges of 16, one task per range. With 40 chunks this queues [0,16),
        /// [16,32) and [32,40). The tasks are drained by the later queue flush.
        /// </summary>
        private static void ValidateWater(GameWorld world)
        {
            int _partition = 16;
            for (int i = 0; i < world.chunks.Length;)
            {
                int _start = i;
                int _end = i + _partition;
                if (_end > world.chunks.Length)
                    _end = world.chunks.Length;
                ThreadWorker.Tasks.Add(() => ValidateWater(world, _start, _end), true);
                i += _partition;
            }
        }

        /// <summary>
        /// end is exclusive; start is advanced in place.
        /// </summary>
        private static void ValidateWater(GameWorld world, int start, int end)
        {
            for (; start < end; start++)
                world.chunks[start].ValidateWater();
        }

        private static void LoadSignalSegments(SavingHeader header, ReadingStream stream)
        {
            ReadingStream _stream_copy = stream.GetThreadCopy();
            _stream_copy.pos = header.pos_signal_segments;
            SignalSegment.SetData(header, _stream_copy);
        }

        /// <summary>
        /// Each custom loader reads from its own stream copy starting at the offset recorded for
        /// its block.
        /// </summary>
        private static void LoadCityCustom(SavingHeader header, ReadingStream stream)
        {
            ReadingStream _stream_copy = stream.GetThreadCopy();
            _stream_copy.pos = header.pos_city;
            Main.World.cities.SetDataCustom(header, _stream_copy);
        }

        private static void LoadTrainsCustom(SavingHeader header, ReadingStream stream)
        {
            ReadingStream _stream_copy = stream.GetThreadCopy();
            _stream_copy.pos = header.pos_trains_custom;
            Main.World.trains.SetDataCustom(header, _stream_copy);
        }

        private static void LoadFactoryCustom(SavingHeader header, ReadingStream stream)
        {
            ReadingStream _stream_copy = stream.GetThreadCopy();
            _stream_copy.pos = header.pos_factory_custom;
            Main.World.factories.SetDataCustom(header, _stream_copy);
        }

        private static void LoadWarehouseCustom(SavingHeader header, ReadingStream stream)
        {
            ReadingStream _stream_copy = stream.GetThreadCopy();
            _stream_copy.pos = header.pos_warehouse_custom;
            // Skipped when the world has no warehouse, matching the empty block 8 written on save.
            Main.World.warehouse?.SetDataCustom(header, _stream_copy);
        }

        private static void LoadStationCustom(SavingHeader header, ReadingStream stream)
        {
            ReadingStream _stream_copy = stream.GetThreadCopy();
            _stream_copy.pos = header.pos_station_custom;
            Main.World.stations.SetDataCustom(header, _stream_copy);
        }

        private static void LoadDistributorsCustom(SavingHeader header, ReadingStream stream)
        {
            ReadingStream _stream_copy = stream.GetThreadCopy();
            _stream_copy.pos = header.pos_distributors_custom;
            Main.World.distributors.SetDataCustom(header, _stream_copy);
        }

        private static void LoadDepotCustom(SavingHeader header, ReadingStream stream)
        {
            ReadingStream _stream_copy = stream.GetThreadCopy();
            _stream_copy.pos = header.pos_depot_custom;
            Main.World.depots.SetDataCustom(header, _stream_copy);
        }

        private static void LoadWorldCustom(SavingHeader header, ReadingStream stream)
        {
            ReadingStream _stream_copy = stream.GetThreadCopy();
            _stream_copy.pos = header.pos_world_custom;
            Main.World.SetDataCustom(header, _stream_copy);
        }

        /// <summary>
        /// Queues tile graphics preparation for every chunk, then a second round that updates rail
        /// connections for every chunk.
        /// </summary>
        private static void UpdateAfterLoad(GameWorld world)
        {
            Data.WaitForOthers(true);
            for (int i = 0; i < world.chunks.Length; i++)
            {
                int _i = i;
                ThreadWorker.Tasks.Add(() => world.chunks[_i].PrepareTileGraphics(), true);
            }
            Data.WaitForOthers(true);
            for (int i = 0; i < world.chunks.Length; i++)
            {
                int _i = i;
                ThreadWorker.Tasks.Add(() => world.chunks[_i].UpdateRailConnections(), true);
            }
            Data.WaitForOthers(true);
        }

        /// <summary>
        /// Runs on the calling thread for every tile user in every chunk, first for its static
        /// objects and then for its dynamic objects, which receive the user.
        /// </summary>
        private static void RunOnCreateTasks(GameWorld world)
        {
            for (int chunk_id = 0; chunk_id < world.chunks.Length; chunk_id++)
            {
                for (int i = 0; i < world.chunks[chunk_id].users.Length; i++)
                {
                    TileUser _user = world.chunks[chunk_id].users[i];
                    _user.objects.OnCreate();
                    _user.dynamic_objects.OnCreate(_user);
                }
            }
        }

        private static void PrepareTrainsAfterLoad(GameWorld world)
        {
            // Parallelization train task, CAUSES PROBLEMS!
            world.trains.Invoke((Train train) => train.PrepareAfterLoad());
            // Order starts by speed
            GrowArray<Train> _navigation = new GrowArray<Train>(world.trains.count);
            world.trains.Invoke((Train train) => _navigation.Add(train));
            // Trains are ordered by navigation speed with this comparison before their navigation
            // is prepared, so navigation preparation runs in that order rather than collection
            // order.
            _navigation.Sort((Train a, Train b) => a.Navigation.Speed > b.Navigation.Speed);
            _navigation.Invoke((Train train) => train.Navigation.PrepareAfterLoad());
        }

        /// <summary>
        /// Rebuilds a factory's connections through its settings, recalculates them, refreshes road
        /// and bridge variations and rebuilds the fence.
        /// </summary>
        private static void CheckConnections(FactoryUser user)
        {
            user.Settings.ConnectionsOnBuild();
            user.Settings.Recalculate();
            user.Settings.Roads.Invoke((RoadUser road) => road.GetVariationAndDirection());
            user.Settings.Bridges.Invoke((BridgeData bridge) => bridge.GetVariationAndDirection());
            user.Settings.CalculateFence();
        }

        private static void CheckConnections(CityHallUser user)
        {
            user.ConnectionsOnBuild();
            user.Roads.Invoke((RoadUser road) => road.GetVariationAndDirection());
            user.bridges.Invoke((BridgeData bridge) => bridge.GetVariationAndDirection());
        }

        /// <summary>
        /// Unlike cities, distribution centers and warehouses also call TryValidate after
        /// rebuilding connections.
        /// </summary>
        private static void CheckConnections(DistributionCenterUser user)
        {
            user.ConnectionsOnBuild();
            user.TryValidate();
            user.Roads.Invoke((RoadUser road) => road.GetVariationAndDirection());
            user.Bridges.Invoke((BridgeData bridge) => bridge.GetVariationAndDirection());
        }

        private static void CheckConnections(WarehouseUser user)
        {
            user.ConnectionsOnBuild();
            user.TryValidate();
            user.Roads.Invoke((RoadUser road) => road.GetVariationAndDirection());
            user.Bridges.Invoke((BridgeData bridge) => bridge.GetVariationAndDirection());
        }

        /// <summary>
        /// Passed as method groups to InvokeThreaded for stations and trains.
        /// </summary>
        private static void CalculateTravellers(StationUser user)
        {
            user.CalculateTravellers();
        }

        private static void CalculateTravellers(Train user)
        {
            user.CalculateTravellers();
        }

        /// <summary>
        /// Prepares for a new world, removes all rendertargets and frees memory.
        /// </summary>
        public static void PrepareBeforeWorldChange()
        {
            // Invalidate name generation
            for (int i = 0; i < Main.data.CityNames.Length; i++)
                Main.data.CityNames[i].Invalidate();
            // Remove thresholds connections
            for (int i = 0; i < Main.data.Thresholds.Length; i++)
            {
                Sweet_Transit.Entity.ThresholdEntity _threshold = Main.data.Thresholds[i];
                _threshold.Start.unlocked = 0;
                for (int j = 0; j < _threshold.Unlockables.Length; j++)
                    _threshold.Unlockables[j].unlocked = 0;
            }
            // Stop train sounds
            Main.train_sounds?.Stop();
            // Disable build mode
            if (Main.World != null && Main.World.Build_mode)
                Main.World.ToggleBuildMode();
            // Clear sprite requests, each rerequests it's textures, very important thet they are not disposed
            Main.data.Entity_sprites.ClearRequests();
            Main.data.Shape_sprites.ClearRequests();
            Main.data.Shadows_sprites.ClearRequests();
            Main.data.Light_shape_sprites.ClearRequests();
            Main.data.Background_sprites.ClearRequests();
            // Remove build pointer
            BuildTrain.avoid_validation = false;
            // Clear the last world from the app
            ThreadWorker.Background_tasks.Clear();
            ThreadWorker.Background_tasks.Flush(true, Thread.CurrentThread.IsThreadPoolThread ? 1 : 0,
                () => GraphicsWrap.Flush(2));
            // Close GUI Items that may interfere
            InGameMainMenu.Close(false);
            BuildHud.Close();
            BuildListUI.last_position = Vector2.Zero;
            // Dispose the world and data
            Main.World?.Dispose();
            Main.ui_gui?.ClearWithAnimation();
            // Forces a blocking, compacting collection of all generations once the old world and
            // its GUI are released.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true);
            // Reset GUI data
            HudInfoUI.ClearData();
            RoutesUI.InvalidateBeforeLoad();
            RoutesUI.Close();
            TrainPresetUI.can_build = null;
            RailsUser.Show_segments = false;
        }

        /// <summary>
        /// Prepare GUI items, such as minimap, debug panel.
        /// </summary>
        public static void PopulateGUI()
        {
            // Nothing is added without a graphics device. The debug menu is added only when dev
            // tools are on. The lock on Main.ui serializes the transfers.
            if (Main.graphics == null)
                return;
            lock (Main.ui)
            {
                if (Data.DevTools())
                    Main.ui_gui.Transfer(DebugMenu.Get());
                Main.ui_gui.Transfer(HudTimeUI.Get());
                Main.ui_gui.Transfer(HudNotificationsUI.Get());
                Main.ui_gui.Transfer(HudInfoUI.Get());
                Main.ui_gui.Transfer(BuildHud.Get());
                Main.ui_gui.Transfer(PauseUI.Get());
            }
        }

        // File saving

        public static string GetLastSavePath()
        {
            string _path = GetLastSaveFilePath();
            if (!File.Exists(_path))
                return null;
            _path = File.ReadAllText(_path);
            if (File.Exists(Data.GetAppDataPath() + _path))
                return Data.GetAppDataPath() + _path;
            return null;
        }

        public static void SaveLastSavePath(string name)
        {
            // Overwrites the previous entry, so only the most recent save path is kept.
            File.WriteAllText(GetLastSaveFilePath(), name);
        }

        private static string GetLastSaveFilePath() => Data.GetAppDataPath() + "last.txt";
    }
}
