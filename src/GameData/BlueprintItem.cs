/*
 * Wraps one blueprint: its encoded code string, the name, description, author and date stored
 * inside that code, an optional .txt file in a BlueprintFolder, and a preview icon created on
 * first request. Items built from a mod entity are locked and have no file name, so Save, Remove
 * and Validate do nothing for them. LoadCode reads the metadata out of Code, and UpdateCode writes
 * Code again with the current metadata; Save always runs UpdateCode before writing the file.
 * Validate reads the file again when it has changed on disk and moves files that cannot be decoded
 * aside.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenderTarget2D = Microsoft.Xna.Framework.Graphics.RenderTarget2D;
using Camera = Sweet_Transit.World.Camera;
using Build_Item = Sweet_Transit.World.Build.BuildItemSettings;
using BlueprintMode = Sweet_Transit.World.Build.BlueprintMode;
using Sprite = STMG.Drawing.Sprite.SimpleSprite;
using BlueprintPreview = Sweet_Transit.UIPresets.HudPanels.BlueprintPreviewUI;
using BlueprintPanel = Sweet_Transit.UIPresets.HudPanels.BlueprintsPanel;
using DrawLayer = STMG.Drawing.DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, STMG.Drawing.DrawTexture>;
using TextureData = STMG.Drawing.TextureData;
using STV = STVisual.Utility;
using GraphicsWrap = STMG.Utility.GraphicsWrap;
using BlueprintEntity = Sweet_Transit.Entity.BlueprintEntity;

namespace Sweet_Transit.GameData {
    public class BlueprintItem : IDisposable {

        /// <summary>
        /// For mod items the entity's translated name always takes precedence over the decoded one.
        /// </summary>
        public string Name { get { return entity != null ? entity.Translated_name : name; } }
        public string File_name { get; private set; }
        public string Description { get; private set; }
        public string Author { get; private set; }
        public DateTime Date { get; private set; }
        public STV.Version Version { get; private set; }
        /// <summary>
        /// Set by the setters and by SetCode; only Save clears it.
        /// </summary>
        public bool Dirty { get; private set; }
        public string Code { get; private set; }
        public bool Locked { get; private set; }

        private string name;

        /// <summary>
        /// Time of the last write or read; Validate reads the file again when its write time is
        /// later.
        /// </summary>
        private DateTime last_modified;

        private RenderTarget2D icon;
        private Sprite sprite;

        private BlueprintEntity entity;

        /// <summary>
        /// If the name decoded from the entity's code differs from the translated name, the code is
        /// rewritten so the stored name matches.
        /// </summary>
        internal BlueprintItem(BlueprintEntity entity) {
            this.entity = entity;
            Code = entity.Code;
            Locked = true;
            LoadCode();
            if (name != entity.Translated_name) {
                name = entity.Translated_name;
                UpdateCode();
            }
        }

        /// <summary>
        /// The empty defaults cover a file whose code is empty, since LoadCode and UpdateCode skip
        /// empty code. Validate then reads the file at once, because last_modified starts at
        /// DateTime's minimum value.
        /// </summary>
        internal BlueprintItem(string file_name, BlueprintFolder folder) {
            name = "";
            Description = "";
            Author = "";
            Code = "";

            File_name = file_name;
            Validate(folder);
        }

        public string GetPath(BlueprintFolder folder) {
            return GetPath(folder, File_name);
        }

        public static string GetPath(BlueprintFolder folder, string name) {
            return folder.Path + Path.DirectorySeparatorChar + name + ".txt";
        }

        /// <summary>
        /// Compares against Name, so for a mod item the translated name; only a real change marks
        /// the item dirty. The new value reaches the file only when Save encodes the code again.
        /// </summary>
        public void SetName(string name) {
            if (Name == name) {
                return;
            }

            Dirty = true;
            this.name = name;
        }
        public void SetDescription(string description) {

            if (Description == description) {
                return;
            }

            Dirty = true;
            Description = description;
        }
        public void SetAuthor(string author) {
            if (Author == author) {
                return;
            }

            Dirty = true;
            Author = author;
        }

        /// <summary>
        /// Decodes the new code and takes its metadata, but keeps the previous name when the code
        /// carries the default "Blueprint" and the previous description when the new one is empty,
        /// encoding the code again if either was kept. A null code makes the Base64 decoding throw;
        /// that or any other exception falls through to restore the old name, description, author
        /// and code, while Dirty stays set.
        /// </summary>
        public void SetCode(string code) {
            string old_name = Name ?? "Blueprint";
            string old_description = Description ?? "";
            string old_author = Author ?? "";
            string old_code = Code;
            try {
                Code = code;
                Dirty = true;
                LoadCode();
                Date = DateTime.Now;

                bool changed_code = false;
                if (Name == "Blueprint") {
                    name = old_name;
                    changed_code = true;
                }
                if (Description == "") {
                    Description = old_description;
                    changed_code = true;
                }

                if (changed_code) {
                    UpdateCode();
                }

                if (code != null) {
                    return;
                }
            }
            catch {

            }
            name = old_name;
            Description = old_description;
            Author = old_author;
            Code = old_code;
        }

        /// <summary>
        /// Deletes the file in the old folder, then writes it under the new file name in the target
        /// folder.
        /// </summary>
        internal void Rename(BlueprintFolder from, BlueprintFolder to, string file_name) {
            Remove(from);
            File_name = file_name;
            Save(to);
        }

        /// <summary>
        /// Encodes the code again first, so the file always holds the current name, description,
        /// author and date, then redraws the icon if one exists.
        /// </summary>
        internal void Save(BlueprintFolder folder) {
            if (File_name == null) {
                //No actual file associated with this item, don't save
                return;
            }
            if (!Directory.Exists(folder.Path)) {
                Directory.CreateDirectory(folder.Path);

            }

            UpdateCode();

            File.WriteAllText(GetPath(folder), Code);
            Dirty = false;

            last_modified = DateTime.Now;

            UpdateIcon();
        }

        /// <summary>
        /// Clearing File_name turns later Save, Remove and Validate calls into no-ops until Rename
        /// gives the item a new name.
        /// </summary>
        internal void Remove(BlueprintFolder folder) {
            if (File_name == null) {
                //No actual file associated with this item, don't remove
                return;
            }

            string path = GetPath(folder);

            if (File.Exists(path)) {
                File.Delete(path);
            }

            File_name = null;
        }

        /// <summary>
        /// Returns false when the file is gone or cannot be decoded. A file that fails to decode is
        /// moved into the Invalid Blueprints directory under the app data path, replacing any file
        /// of the same name there. force reads the file again even when it has not changed.
        /// </summary>
        public bool Validate(BlueprintFolder folder, bool force = false) {
            if (File_name == null) {
                //No actual file associated with this item, don't revalidate
                return true;
            }
            string path = GetPath(folder);
            if (!File.Exists(path)) {
                return false;
            }

            //Validate by reading code from the text file again
            if (last_modified < File.GetLastWriteTime(path) | force) {
                last_modified = DateTime.Now;

                Code = File.ReadAllText(path);

                try {
                    LoadCode();
                }
                catch {
                    string new_path = GetInvalidDirectory() + Path.DirectorySeparatorChar + File_name + ".txt";

                    if (File.Exists(new_path)) {
                        File.Delete(new_path);
                    }

                    File.Move(path, new_path);

                    return false;
                }
            }

            return true;
        }

        private string GetInvalidDirectory() {
            string dir = Data.GetAppDataPath() + "Invalid Blueprints";
            
            if (!Directory.Exists(dir)) {
                Directory.CreateDirectory(dir);
            }

            return dir;
        }

        /// <summary>
        /// Code is Base64 of LZ4-wrapped data read in a fixed order: the version, then, for 0.4.1
        /// and later, the name, description, author and a binary date converted to local time.
        /// Older versions get default metadata with the name "Blueprint". Empty code is left
        /// undecoded.
        /// </summary>
        private void LoadCode() {
            if (Code == "") {
                return;
            }

            STMG.Utility.ReadingStream stream = new STMG.Utility.ReadingStream(LZ4.LZ4Codec.Unwrap(Convert.FromBase64String(Code)));


            Version = stream;
            if (Version < new STV.Version(0, 4, 1)) {
                name = "Blueprint";
                Description = Author = "";
                Date = DateTime.Now;
                return;
            }

            name = stream;
            Description = stream;
            Author = stream;
            Date = DateTime.FromBinary(stream).ToLocalTime();
        }

        /// <summary>
        /// Loads the code into BlueprintMode and has it produce the code again with the current
        /// metadata, then sets Version to the current default version.
        /// </summary>
        private void UpdateCode() {
            if (Code == "") {
                return;
            }
            BlueprintMode blueprint = new BlueprintMode(null);
            blueprint.Load(Code);
            Code = blueprint.GetCode(Name ?? "", Description ?? "", Author ?? "", Date);
            Version = Defaults.version;
        }

        /// <summary>
        /// Creates a square render target of the panel's item size on the first call and returns
        /// the same sprite after that; UpdateIcon draws into it.
        /// </summary>
        public STMG.UI.ISpriteUI GetIcon() {
            if (icon == null) {
                int size = BlueprintPanel.Item_size;
                //Don't use the batch system here
                icon = new RenderTarget2D(Main.main.GraphicsDevice, size, size);

                sprite = new Sprite(new TextureData(icon));
            }
            return sprite;
        }

        /// <summary>
        /// Does nothing before GetIcon has created the target, or when the code yields no preview
        /// items.
        /// </summary>
        public void UpdateIcon() {
            if (icon == null) {
                return;
            }

            Camera camera = new Camera(Vector2.One);
            var items = BlueprintPreview.GetItems(Code, camera, icon.Width, out _, false);
            if (items == null) {
                return;
            }

            // Rendering switches the shared device's render target, so it is serialised on the
            // device object, and runs on the main thread (GL draws only there; the panel queues
            // this on a background worker).
            GraphicsWrap.Run(() => { lock (Main.main.GraphicsDevice) {

                Draw(camera, items);

            }});
        }

        /// <summary>
        /// Saves the device's current render targets, draws the preview centred in the icon with
        /// the batch matrix sized to the icon, then puts the targets back and resets the matrix to
        /// the back-buffer size. Without that last step, later frames would keep drawing into the
        /// icon.
        /// </summary>
        private void Draw(Camera camera, STV.GrowArray<Build_Item> items) {
            var targets = Main.main.GraphicsDevice.GetRenderTargets();
            Main.main.GraphicsDevice.SetRenderTarget(icon);
            Main.main.GraphicsDevice.Clear(Color.Transparent);

            Main.batch_system.UpdateMatrix(icon.Width, icon.Height);

            Vector2 pos = new Vector2(icon.Width / 2f, icon.Height / 2f);

            DrawLayer draw = new DrawLayer();
            BlueprintPreview.Draw(camera, pos, items).Transfer(draw);

            Main.batch_system.UpdateMatrix(icon.Width, icon.Height);

            draw.Draw();

            Main.main.GraphicsDevice.SetRenderTargets(targets);

            Main.batch_system.UpdateMatrix(Main.graphics.PreferredBackBufferWidth, Main.graphics.PreferredBackBufferHeight);
        }

        /// <summary>
        /// Releases only the icon; a later GetIcon call creates a new one.
        /// </summary>
        public void Dispose() {
            if (icon == null) {
                return;
            }
            icon.Dispose();
            icon = null;

            sprite = null;
        }
    }
}
