/*
 * Keeps an in-memory tree of blueprint folders and items that mirrors a directory on disk,
 * together with locked virtual folders and items built from mod entities that never touch the
 * disk. Get builds the root from a path and then hangs each mod entity under its collection path.
 * GetFolders and GetFiles rescan the disk, reusing the objects they already hold and keeping the
 * locked ones. Validate drops entries whose directory or file has vanished and rescans when the
 * directory has changed. GetCode writes the whole tree to a Base64 string in the same order that
 * LoadFromCode and Load read it back, and LoadFromCode rebuilds the directory from that string.
 */
using System;
using System.IO;
using STV = STVisual.Utility;
using BlueprintEntity = Sweet_Transit.Entity.BlueprintEntity;

namespace Sweet_Transit.GameData {
    public class BlueprintFolder {

        /// <summary>
        /// Child folders, or null when there are none rather than an empty array; Folders and the
        /// loops below check for that.
        /// </summary>
        private BlueprintFolder[] folders;
        /// <summary>
        /// Items of this folder, or null when it has none, the same as folders.
        /// </summary>
        private BlueprintItem[] items;
        public string Path { get; private set; }
        /// <summary>
        /// Locked folders come from mod collections. They have no directory and are never scanned,
        /// moved or deleted, and their Path only serves as a name key.
        /// </summary>
        public bool Locked { get; private set; }

        /// <summary>
        /// Time of the last scan; Validate rescans when the directory's write time is later than
        /// this.
        /// </summary>
        private DateTime last_modified;

        /// <summary>
        /// A locked folder shows the localized text for its last path segment; a real folder shows
        /// its directory name.
        /// </summary>
        public string Name { get { return Locked ? Main.data.Localization.GetMod(Path_last_part) : new DirectoryInfo(Path).Name; } }

        /// <summary>
        /// Splits on backslash only, so "Rail\\Stations" gives "Stations"; GetFolder builds locked
        /// folder paths with backslashes to match.
        /// </summary>
        private string Path_last_part { get {
                string[] split = Path.Split("\\");
                return split[split.Length - 1];
            } }

        public int Items {
            get {
                return items == null ? 0 : items.Length;
            }
        }
        public int Folders {
            get {
                return folders == null ? 0 : folders.Length;
            }
        }

        public DateTime Date { get { return last_modified; } }

        /// <summary>
        /// A locked folder stops here, so it creates no directory and scans nothing. A real folder
        /// creates its directory if it is missing and then loads its children from disk.
        /// </summary>
        private BlueprintFolder(string path, bool locked = false) {
            Path = path;
            Locked = locked;

            if (Locked) {
                return;
            }
            if (!Directory.Exists(path)) {
                Directory.CreateDirectory(path);
            }

            last_modified = DateTime.Now;

            GetFolders();
            GetFiles();
        }

        /// <summary>
        /// Each mod entity becomes a locked item. A blank Collection puts the item in the root;
        /// otherwise each backslash-separated segment descends into a locked child, or creates one,
        /// so "Rail\\Stations" ends in root, then Rail, then Stations.
        /// </summary>
        internal static BlueprintFolder Get(string path, Sweet_Transit.Entity.EntityCollection<BlueprintEntity> mods) {
            BlueprintFolder out_ = new BlueprintFolder(path);

            for (int i = 0; i < mods.Length; i++) {
                string collection = mods[i].Collection;

                BlueprintItem item = new BlueprintItem(mods[i]);

                if (collection.Trim() == "") {
                    out_.AddFile(item);
                }
                else {
                    BlueprintFolder folder = out_;
                    string[] collections = collection.Split("\\");
                    for (int j = 0; j < collections.Length; j++) {
                        folder = folder.GetFolder(collections[j]);
                    }
                    folder.AddFile(item);
                }
            }

            return out_;
        }

        /// <summary>
        /// Creates a real subdirectory under this folder's path and appends it; the new folder
        /// scans that directory at once.
        /// </summary>
        public BlueprintFolder AddFolder(string name) {
            BlueprintFolder folder = new BlueprintFolder(Path + System.IO.Path.DirectorySeparatorChar + name);
            AddFolder(folder);
            return folder;
        }

        /// <summary>
        /// Moves the directory on disk first and only then updates Path and rescans, so a failed
        /// move leaves Path unchanged. A locked folder ignores the call.
        /// </summary>
        public void SetPath(string path) {
            if (Locked) {
                return;
            }
            Directory.Move(Path, path);
            Path = path;
            GetFolders();
            GetFiles();
        }

        /// <summary>
        /// Grows the array by one on each call, copying the old entries, so insertion order is
        /// kept.
        /// </summary>
        private void AddFolder(BlueprintFolder folder) {
            if (folders == null) {
                folders = new BlueprintFolder[] { folder };
                return;
            }

            BlueprintFolder[] new_array = new BlueprintFolder[folders.Length + 1];

            folders.CopyTo(new_array, 0);
            new_array[folders.Length] = folder;

            folders = new_array;
        }

        public BlueprintFolder GetFolder(int id) {
            return folders[id];
        }

        /// <summary>
        /// Only locked children match by name, so a real directory with the same name is not
        /// reused. Under a real folder the new locked folder's path is just the segment; under a
        /// locked folder the parent's path is put in front, so Path_last_part still gives the
        /// segment.
        /// </summary>
        private BlueprintFolder GetFolder(string path) {
            if (folders != null) {
                for (int i = 0; i < folders.Length; i++) {
                    if (folders[i].Locked && folders[i].Path_last_part == path) {
                        return folders[i];
                    }
                }
            }

            if (Locked) {
                //Locked, don't actually create any folder
                path = Path + "\\" + path;
            }

            // Always created locked, so mod collections never get a directory.
            BlueprintFolder folder = new BlueprintFolder(path, true);
            AddFolder(folder);

            return folder;
        }

        public BlueprintItem GetItem(int id) {
            return items[id];
        }

        /// <summary>
        /// Rebuilds the child list from the directories on disk. A path it already knows keeps the
        /// same object, so references held elsewhere stay valid. All locked children are appended
        /// after the disk ones. With no subdirectories it returns early, and the current list,
        /// locked children included, stays unchanged.
        /// </summary>
        private void GetFolders() {
            string[] folders = Directory.GetDirectories(Path);

            if (folders.Length == 0) {
                return;
            }

            STV.GrowArray<BlueprintFolder> array = new STV.GrowArray<BlueprintFolder>(8);

            for (int i = 0; i < folders.Length; i++) {
                int f = FindFolder(folders[i]);
                if (f >= 0) {
                    array.Add(this.folders[f]);
                }
                else {
                    array.Add(new BlueprintFolder(folders[i]));
                }
            }

            if (this.folders != null) {
                for (int i = 0; i < this.folders.Length; i++) {
                    if (this.folders[i].Locked) {
                        array.Add(this.folders[i]);
                    }
                }
            }

            this.folders = array.ToArray();
        }

        /// <summary>
        /// Matches by full path; returns -1 when the path is absent or there are no children.
        /// </summary>
        private int FindFolder(string path) {
            if (folders != null) {
                for (int i = 0; i < folders.Length; i++) {
                    if (folders[i].Path == path) {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Removes only a direct, unlocked child, and deletes that child's whole directory tree
        /// from disk before taking it out of the array.
        /// </summary>
        public void RemoveFolder(BlueprintFolder folder) {
            bool found = false;
            if (folders != null) {
                for (int i = 0; i < folders.Length; i++) {
                    if (folders[i] == folder) {
                        found = true;
                        break;
                    }
                }
            }
            if (!found || folder.Locked) {
                return;
            }

            Directory.Delete(folder.Path, true);

            if (folders.Length == 1) {
                folders = null;
                return;
            }

            BlueprintFolder[] new_array = new BlueprintFolder[folders.Length - 1];

            // k counts the kept entries; exactly one entry matches folder, so the new array of
            // Length - 1 fills exactly.
            for (int i = 0, k = 0; i < Folders; i++) {
                if (folders[i] != folder) {
                    new_array[k++] = folders[i];
                }
            }

            folders = new_array;
        }

        /// <summary>
        /// Works like GetFolders: only .txt files count, an item is matched by its file name
        /// without extension and reused, new items are read from disk by the BlueprintItem
        /// constructor, and locked items go at the end. With no files at all it returns early and
        /// the list stays as it was.
        /// </summary>
        private void GetFiles() {
            string[] files = Directory.GetFiles(Path);

            if (files.Length == 0) {
                return;
            }

            STV.GrowArray<BlueprintItem> array = new STV.GrowArray<BlueprintItem>(8);

            for (int i = 0; i < files.Length; i++) {
                if (files[i].EndsWith(".txt")) {
                    string name = System.IO.Path.GetFileNameWithoutExtension(files[i]);
                    int f = FindFile(name);
                    if (f >= 0) {
                        array.Add(items[f]);
                    }
                    else {
                        array.Add(new BlueprintItem(name, this));
                    }
                }
            }

            // Items still reads the old array here, since the field is replaced only below.
            for (int i = 0; i < Items; i++) {
                if (items[i].Locked) {
                    array.Add(items[i]);
                }
            }

            items = array.ToArray();
        }

        private int FindFile(string name) {
            if (items != null) {
                for (int i = 0; i < items.Length; i++) {
                    if (items[i].File_name == name) {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Duplicates are found by reference and ignored.
        /// </summary>
        public void AddFile(BlueprintItem item) {
            if (Contains(item)) {
                return;
            }

            if (items == null) {

                items = new BlueprintItem[] { item };

                return;
            }

            BlueprintItem[] new_array = new BlueprintItem[items.Length + 1];
            items.CopyTo(new_array, 0);
            new_array[items.Length] = item;
            items = new_array;

            // A locked item has no file name, so Save returns without writing.
            item.Save(this);
        }

        /// <summary>
        /// Deletes the item's file and releases its icon; an item not held by this folder is
        /// ignored.
        /// </summary>
        public void RemoveFile(BlueprintItem item) {
            if (!Contains(item)) {
                return;
            }

            item.Remove(this);
            item.Dispose();

            if (items.Length == 1) {
                items = null;
                return;
            }

            BlueprintItem[] new_array = new BlueprintItem[items.Length - 1];

            for (int i = 0, k = 0; i < Items; i++) {
                if (items[i] != item) {
                    new_array[k++] = items[i];
                }
            }

            items = new_array;
        }

        public bool Contains(BlueprintItem item) {
            for (int i = 0; i < Items; i++) {
                if (items[i] == item) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns false only when this real folder's directory is gone, so the parent drops it.
        /// Children are checked first, and each drops out if its directory or file is missing; then
        /// a directory write newer than the last scan triggers a full rescan. A locked folder is
        /// always valid.
        /// </summary>
        public bool Validate() {
            if (Locked) {
                return true;
            }
            if (!Directory.Exists(Path)) {
                return false;
            }

            folders = Validate(folders, (_f) => _f.Validate());
            items = Validate(items, (_i) => _i.Validate(this));

            if (last_modified < new DirectoryInfo(Path).LastWriteTime) {
                last_modified = DateTime.Now;
                GetFolders();
                GetFiles();
            }

            return true;
        }

        /// <summary>
        /// Failing entries are set to null in place and then compacted. With four entries where the
        /// second fails, correct is 3 and a new three-entry array comes back. If all fail it
        /// returns null; if none fail it returns the same array.
        /// </summary>
        private T[] Validate<T>(T[] items, Func<T, bool> valid) where T : class {
            if (items == null) {
                return null;
            }

            int correct = 0;
            for (int i = 0; i < items.Length; i++) {
                if (valid(items[i])) {
                    correct++;
                }
                else {
                    items[i] = null;
                }
            }

            if (correct == 0) {
                return null;
            }
            if (correct == items.Length) {
                return items;
            }

            T[] new_array = new T[correct];
            for (int i = 0, k = 0; i < items.Length; i++) {
                if (items[i] != null) {
                    new_array[k++] = items[i];
                }
            }
            return new_array;
        }

        /// <summary>
        /// Returns null when the folder's directory no longer exists.
        /// </summary>
        public string GetCode() {
            if (!Validate()) {
                return null;
            }

            STMG.Utility.SavingStream stream = new STMG.Utility.SavingStream(16);
            AppendCode(stream);
            return Convert.ToBase64String(stream.GetBytes());
        }

        /// <summary>
        /// Layout for each folder: its name, its item count, then a file name and a code for each
        /// item, then its folder count and each child folder in turn; Load must read in this same
        /// order. Locked items have no file name, so they are written as locked_item_1,
        /// locked_item_2 and so on.
        /// </summary>
        private void AppendCode(STMG.Utility.SavingStream stream) {
            stream += Name;
            stream += Items;
            if (items != null) {
                for (int i = 0, l = 1; i < Items; i++) {
                    stream += items[i].Locked ? $"locked_item_{l++}" : items[i].File_name;
                    stream += items[i].Code;
                }
            }

            stream += Folders;
            if (folders != null) {
                for (int i = 0; i < Folders; i++) {
                    folders[i].AppendCode(stream);
                }
            }
        }

        /// <summary>
        /// Replaces this folder's contents on disk with the tree held in code. On any exception,
        /// such as bad Base64, a bad entry name or a short stream, the previous arrays are put
        /// back, and Resave writes them out again and recreates the directory if it was already
        /// deleted.
        /// </summary>
        public void LoadFromCode(string code) {
            // Keeps references to the current children so the catch can restore them after Load
            // has replaced the fields.
            BlueprintItem[] items = this.items;
            BlueprintFolder[] folders = this.folders;

            try {
                byte[] code_ = Convert.FromBase64String(code);

                if (code_ == null) {
                    return;
                }

                if (Directory.Exists(Path)) {
                    Directory.Delete(Path, true);
                }
                Directory.CreateDirectory(Path);

                STMG.Utility.ReadingStream stream = new STMG.Utility.ReadingStream(code_);
                _ = (string)stream;
                //Don't load the path of this folder, the folder must be in
                //another array and that one must decide the path
                Load(stream);
            }
            catch {
                this.items = items;
                this.folders = folders;
                Resave();
            }
        }

        /// <summary>
        /// Reads one folder level. First comes the item count, then a file name and a code for each
        /// item, each saved as a .txt file. Then comes the folder count, then for each child a
        /// name, a new real subfolder with its directory, and that subfolder's own Load. A count of
        /// zero leaves the field null.
        /// </summary>
        private void Load(STMG.Utility.ReadingStream stream) {
            int items = stream;
            if (items == 0) {
                this.items = null;
            }
            else {
                this.items = new BlueprintItem[items];
                for (int i = 0; i < this.items.Length; i++) {
                    string file_name = stream;
                    CheckEntryName(file_name);
                    this.items[i] = new BlueprintItem(file_name, this);
                    this.items[i].SetCode(stream);
                    this.items[i].Save(this);
                }
            }

            int folders = stream;
            if (folders == 0) {
                this.folders = null;
            }
            else {
                this.folders = new BlueprintFolder[folders];
                for (int i = 0; i < this.folders.Length; i++) {
                    string folder_name = stream;
                    CheckEntryName(folder_name);
                    this.folders[i] = new BlueprintFolder(Path + Data.Sp + folder_name);
                    this.folders[i].Load(stream);
                }
            }
        }

        /// <summary>
        /// Rejects null, ".", "..", names holding either directory separator, and names with
        /// invalid file-name characters, so each entry read from a code lands directly inside its
        /// parent folder. The exception is caught in LoadFromCode.
        /// </summary>
        private static void CheckEntryName(string name) {
            if (name == null || name == "." || name == ".."
                || name.IndexOf(System.IO.Path.DirectorySeparatorChar) >= 0
                || name.IndexOf(System.IO.Path.AltDirectorySeparatorChar) >= 0
                || name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0) {
                throw new InvalidDataException("Invalid blueprint entry name");
            }
        }

        /// <summary>
        /// Writes each item's file again and recurses into child folders, recreating directories
        /// where they are missing.
        /// </summary>
        private void Resave() {
            if (!Directory.Exists(Path)) {
                Directory.CreateDirectory(Path);
            }

            if (items != null) {
                for (int i = 0; i < Items; i++) {
                    items[i].Save(this);
                }
            }

            if (folders != null) {
                for (int i = 0; i < Folders; i++) {
                    folders[i].Resave();
                }
            }
        }
    }
}
