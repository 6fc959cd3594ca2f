/*
 * Loads background music, either from a file on disk, with the Song created later in LoadSong, or
 * right away through the content manager when no file exists at the resolved path. Any exception
 * turns the entity into a dummy, which LoadSong then ignores. Nothing is loaded when Main.graphics
 * is null.
 */
using STVisual.DefReader;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using System;
using System.IO;

namespace Sweet_Transit.Entity
{
    /// <summary>
    /// Song entity.
    /// </summary>
    public class SongEntity : EntityBase
    {
        private Uri uri;
        public Microsoft.Xna.Framework.Media.Song song;
        public string Author { get; private set; }

        public override void Load(DefValueArray definition, Data data)
        {
            base.Load(definition, data);
            if (Main.graphics == null) return;
            Author = definition.GetString("author", "");
            string path = definition.GetPath("filename", data);
            try
            {
                if (File.Exists(path))
                {
                    // Only the URI is stored here; the Song object is created on the first
                    // LoadSong call.
                    uri = new(path);
                }
                else
                {
                    path = definition.GetString("filename", "");
                    lock (Main.main.Content)
                    {
                        // The root directory is reset inside the same lock as the Load, so other
                        // users of the shared content manager can't change it in between.
                        Main.main.Content.RootDirectory = "Content";
                        song = Main.main.Content.Load<Microsoft.Xna.Framework.Media.Song>(path);
                    }
                }
            }
            catch
            {
                PrepareADummy();
            }
        }
        public void LoadSong()
        {
            if (Main.graphics == null || Dummy) return;
            // Creates the song once from the stored URI. Songs loaded through content already have
            // song set and skip this.
            if (song == null)
                song = Microsoft.Xna.Framework.Media.Song.FromUri(name, uri);
        }
    }
}
