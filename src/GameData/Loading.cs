/*
 * Finds files across the base data folder, the alternative mod paths and the loaded mods, and
 * turns the .define files of a folder tree into entities. Load walks the folders and parses each
 * definition file, on ThreadWorker tasks when it is alive, and merges the results into
 * data.load_collection.all_definitions by name. FinishDefArrayLoading then gives every definition
 * the full list, and LoadEntity builds an entity for each definition that has a type. Textures go
 * through the shared all_textures list, so a path loaded twice at the same downscale returns the
 * first sheet and counts a copy.
 */
using STMG.Drawing;
using STVisual.DefReader;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity;
using Sweet_Transit.Threading;
using System;
using System.IO;
using System.Threading;

namespace Sweet_Transit.GameData
{
    public static class Loading
    {
        /// <summary>
        /// Checks the data path first, then each alternative mod path in order, and returns the
        /// first folder of this name that exists. Returns null if none has it.
        /// </summary>
        public static string GetModsFolder(string name)
        {
            if (Directory.Exists(Data.data_path + Data.Sp + name))
            {
                return Data.data_path + Data.Sp + name;
            }
            for (int i = 0; i < Main.settings.mods_alternative_path.Length; i++)
            {
                if (Directory.Exists(Main.settings.mods_alternative_path[i] + Data.Sp + name))
                {
                    return Main.settings.mods_alternative_path[i] + Data.Sp + name;
                }
            }
            return null;
        }
        /// <summary>
        /// Tries the path as given, then under the data path, then under each alternative mod path,
        /// then with its first segment swapped for each mod folder in Modding.Order. Returns null
        /// when all of these fail. Backslashes are first turned into Data.Sp so Windows-style paths
        /// still resolve.
        /// </summary>
        public static string GetValidFile(string path)
        {
            path = path.Replace('\\', Data.Sp);
            if (File.Exists(path))
            {
                return path;
            }
            if (File.Exists(Data.data_path + Data.Sp + path))
            {
                return Data.data_path + Data.Sp + path;
            }
            for (int i = 0; i < Main.settings.mods_alternative_path.Length; i++)
            {
                if (File.Exists(Main.settings.mods_alternative_path[i] + Data.Sp + path))
                {
                    return Main.settings.mods_alternative_path[i] + Data.Sp + path;
                }
            }
            if (Modding.Order != null)
            {
                // An absolute path on Linux starts with the separator: its first segment is empty
                // and has no mod folder to swap.
                if (path.Contains(Data.Sp) && path[0] != Data.Sp)
                {
                    // Example with '/' as separator: 'SomeMod/Graphics/a.png' keeps
                    // '/Graphics/a.png', which is appended to each mod's folder. The base mod is
                    // tried first because it heads Modding.Order.
                    string without_mod = path.Replace(path.Split(Data.Sp)[0], "");
                    for (int i = 0; i < Modding.Order.Length; i++)
                    {
                        string path_test = Modding.Order[i].Path + without_mod;
                        if (File.Exists(path_test))
                        {
                            return path_test;
                        }
                    }
                }
            }
            return null;
        }
        public static string GetTutorialImage(string name)
        {
            name = $"Base{Data.Sp}Graphics{Data.Sp}UI{Data.Sp}Tutorial{Data.Sp}" + name;
            // Falls back to the same name with .rsu in place of .png when no .png is found
            // anywhere.
            return GetValidFile(name) ?? GetValidFile(name.Replace(".png", ".rsu"));
        }

        public static void Load(string path, Data data)
        {
            // Subfolders are handled before the folder's own files. When nothing is queued, this
            // means a parent folder's definitions are merged after, and can replace, those of its
            // subfolders.
            string[] paths = Directory.GetDirectories(path);
            for (int i = 0; i < paths.Length; i++)
            {
                Load(paths[i], data);
            }
            string[] files = Directory.GetFiles(path);
            for (int i = 0; i < files.Length; i++)
            {
                // The test is on the whole path string, not only the extension.
                if (files[i].Contains(".define"))
                {
                    if (ThreadWorker.Alive)
                    {
                        // A copy is captured so the queued task does not read files[i] after i has
                        // moved on.
                        string _name = files[i];
                        ThreadWorker.Tasks.Add(() => LoadDefinition(_name, data), true);
                    }
                    else
                    {
                        LoadDefinition(files[i], data);
                    }
                }
            }
        }
        private static void LoadDefinition(string path, Data data)
        {
            // Parsing runs outside the lock, so several files can be parsed in parallel; only the
            // merge into the shared list is serialized.
            DefValueArray[] array = DefValueParser.GetChildren(path, true, null, data.constants.ToArray());
            lock (data.load_collection.all_definitions)
            {
                for (int y = 0; y < array.Length; y++)
                {
                    // Nodes named Definition are matched by their name value; any other node is
                    // matched by its node name.
                    if (array[y].Name == "Definition")
                    {
                        EditDefinition(data.load_collection.all_definitions, array[y]);
                    }
                    else
                    {
                        EditNamedDefinition(data.load_collection.all_definitions, array[y]);
                    }
                }
            }
        }
        /// <summary>
        /// If the new entry has edit set, it is merged into the first entry with the same node
        /// name; otherwise it replaces that entry. With no match it is appended, whether or not
        /// edit is set.
        /// </summary>
        private static void EditNamedDefinition(GrowArray<DefValueArray> array, DefValueArray definition)
        {
            for (int i = 0; i < array.Count; i++)
            {
                if(array[i].Name == definition.Name)
                {
                    if (definition.GetBool("edit", false))
                    {
                        array[i].AddOrReplaceInformation(definition, true);
                    }
                    else
                    {
                        array[i] = definition;
                    }
                    return;
                }
            }
            array.Add(definition);
        }
        /// <summary>
        /// A plain replacement must keep the old type or it throws. An edit with no earlier
        /// definition to change is dropped. Two definitions without a name both give null and so
        /// match each other.
        /// </summary>
        private static void EditDefinition(GrowArray<DefValueArray> array, DefValueArray definition)
        {
            var name = definition.GetString("name", null);
            for (int i = 0; i < array.Count; i++)
            {
                if (array[i].Name == "Definition" && array[i].GetString("name", null) == name)
                {
                    if (definition.GetBool("edit", false))
                    {
                        array[i].AddOrReplaceInformation(definition, true);
                    }
                    else
                    {
                        if (array[i].GetString("type", null) != definition.GetString("type", null))
                        {
                            throw new Exception("Cant replace definition with different type.");
                        }
                        array[i] = definition;
                    }
                    return;
                }
            }
            if (!definition.GetBool("edit", false))
            {
                array.Add(definition);
            }
        }

        public static void FinishDefArrayLoading(Data data)
        {
            // Call this only once every definition file has been merged, because each definition
            // receives the whole list here.
            for (int i = 0; i < data.load_collection.all_definitions.Count; i++)
            {
                data.load_collection.all_definitions[i].FinishLoading(data.load_collection.all_definitions);
            }
        }

        public static void LoadEntity(Data data)
        {
            for (int i = 0; i < data.load_collection.all_definitions.Count; i++)
            {
                LoadEntity(data.load_collection.all_definitions[i], data);
            }
        }

        /// <summary>
        /// Reports one part per definition, including those skipped for having no type, so the
        /// matching PrepareProgress should use all_definitions.Count parts.
        /// </summary>
        public static void LoadEntity(Data data, LoadInfo load_info)
        {
            for (int i = 0; i < data.load_collection.all_definitions.Count; i++)
            {
                LoadEntity(data.load_collection.all_definitions[i], data);
                load_info.DoProgress(1);
            }
        }

        private static void LoadEntity(DefValueArray definition, Data data)
        {
            // A definition without a type creates no entity.
            string type = definition.GetString("type", "");
            if (type == "")
            {
                return;
            }
            EntityBase entity = EntityByName.GetEntity(type);
            entity.Load(definition, data);
            // The lock lets several threads add entities for different definitions at once.
            lock (data.load_collection.all_entities)
            {
                data.load_collection.all_entities.Add(entity);
            }
        }

        public static void CropSprites(Data data)
        {
            for (int i = 0; i < data.load_collection.all_sprites.Count; i++)
            {
                if (data.load_collection.all_sprites[i].Crop)
                {
                    // The index is copied so each queued crop gets its own sprite. Unlike Load,
                    // these tasks are queued without checking ThreadWorker.Alive.
                    int _i = i;
                    ThreadWorker.Tasks.Add(() => AtlasSpriteHolder.Crop(data.load_collection.all_sprites[_i]), true);
                }
            }
        }

        public static bool NeedsPremultiply(SpriteLayer layer)
        {
            // Every layer except Shape and ShapeBackground is premultiplied.
            return layer != SpriteLayer.Shape && layer != SpriteLayer.ShapeBackground;
        }

        public static SpriteSheet LoadTexture(string path, int downscale, Data data, SpriteLayer layer, DefValueArray definition = null)
        {
            path = path.TrimStart();

            SpriteSheet holder = null;
            // Lookup and registration share one lock, so two threads asking for the same path and
            // downscale end up with one sheet. The sheet is registered before its image loads,
            // which is why GetSame waits for texture or link to be set.
            lock (data.load_collection.all_textures)
            {
                holder = GetSame(path, downscale, data, definition);
                if (holder != null)
                {
                    return holder;
                }
                holder = new SpriteSheet(path);
                holder.downscale = downscale;
                holder.last_written_on = File.GetLastWriteTime(path);
                data.load_collection.all_textures.Add(holder);
            }
            // UI textures are loaded directly into texture. Other layers go through GetAndCompress
            // with the downscale and the layer's premultiply choice, and the result is kept as a
            // link.
            if(layer == SpriteLayer.UI)
            {
                holder.texture = ImageLoader.Get(path);
            }
            else
            {
                holder.link = ImageLoader.GetAndCompress(path, downscale, NeedsPremultiply(layer));
            }
            return holder;
        }
        public static MultSpriteSheet LoadMultiSpriteSheet(string path, int downscale, Data data, SpriteLayer layer, DefValueArray definition)
        {
            MultSpriteSheet _holder = null;
            lock (data.load_collection.all_textures)
            {
                _holder = (MultSpriteSheet)GetSame(path, downscale, data, definition);
                if (_holder != null)
                {
                    return _holder;
                }
                _holder = new MultSpriteSheet(path);
                // sheet_count defaults to 1; in that case only the first file is loaded and
                // nothing is queued.
                int size = definition.GetInt("sheet_count", 1);
                _holder.downscale = downscale;
                _holder.last_written_on = new DateTime[size];
                _holder.textures = new TextureData[size];
                _holder.path_loaded_from = new string[size];
                data.load_collection.all_textures.Add(_holder);
            }

            // Sheets from index 1 on are queued while sheet 0 loads on this thread. Setting
            // texture afterwards is what releases callers waiting in GetSame.
            for (int i = 1; i < _holder.textures.Length; i++)
            {
                int _i = i;
                ThreadWorker.Tasks.Add(() => LoadTexture(_holder, path, _i, downscale, NeedsPremultiply(layer)), true);
            }
            LoadTexture(_holder, path, 0, downscale, NeedsPremultiply(layer));
            _holder.texture = _holder.textures[0];

            GC.Collect();

            return _holder;
        }
        private static void LoadTexture(MultSpriteSheet holder, string path, int i, int downscale, bool premultiply)
        {
            // Sheet files are numbered from 01 with two digits: for 'trees.png', index 0 reads
            // 'trees-01.png' and index 11 reads 'trees-12.png'.
            string new_path = path.Replace(".png", "-" + (i + 1).ToString().PadLeft(2, '0') + ".png");
            if (!File.Exists(new_path))
            {
                throw new FileNotFoundException("File was not found: " + new_path);
            }
            holder.last_written_on[i] = File.GetLastWriteTime(new_path);
            holder.textures[i] = ImageLoader.GetAndCompress(new_path, downscale, premultiply).Load();

            holder.path_loaded_from[i] = new_path;
        }
        private static SpriteSheet GetSame(string path, int downscale, Data data, DefValueArray definition)
        {
            // A match needs both the same path and the same downscale, so the same image at
            // another downscale is loaded separately. If the match is still loading, it is waited
            // for before its copies count goes up.
            for (int i = 0; i < data.load_collection.all_textures.Count; i++)
            {
                SpriteSheet holder = (SpriteSheet)data.load_collection.all_textures[i];
                if (holder.path_loaded_from == path && holder.downscale == downscale)
                {
                    while(holder.texture == null && holder.link == null)
                    {
                        Thread.Sleep(0);
                    }
                    holder.copies++;
                    return holder;
                }
            }
            return null;
        }
    }
}
