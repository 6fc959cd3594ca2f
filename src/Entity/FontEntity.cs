/*
 * Registers font definitions during Load and turns them into usable fonts on demand in GetFont.
 * When needed, it compiles a .spritefont source into an .xnb file and loads that through a content
 * manager.
 */
using System;
using System.IO;
using Sweet_Transit;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using STVisual.DefReader;
using STMG.Drawing;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.CustomGraphics;

namespace Sweet_Transit.Entity
{
    public class FontEntity : EntityBase
    {
        public STMG.Drawing.Font font;
        string path;
        Vector2 offset;

        public FontEntity() : base()
        {
        }

        public FontEntity(string name, STMG.Drawing.Font font)
        {
            this.name = name;
            this.font = font;
        }

        public override void Load(DefValueArray definition, Data data)
        {
            base.Load(definition, data);

            // Without a graphics device, nothing is read or registered.
            if(Main.graphics == null)
                return;

            path = DefValueUtility.GetPath(definition, "spritefont", data);
            offset = DefValueUtility.GetVector2(definition, "offset", Vector2.Zero);

            // The shared font list is locked since several definitions may load at once.
            lock (data.load_collection.all_fonts)
            {
                data.load_collection.all_fonts.Add(this);
            }
        }

        /// <summary>
        /// Returns the cached font while it reports loaded. Otherwise it rebuilds the .xnb when
        /// that file is missing or older than the source, ignoring build errors, and returns null
        /// if no .xnb exists afterwards.
        /// </summary>
        public IFont GetFont()
        {
            if (font != null && font.Loaded)
                return font;

            // For example, fonts/Main.spritefont maps to fonts/Main.xnb in the same folder.
            string outputPath = path.Replace(".spritefont", ".xnb");

            // Construct from .spritefont
            if (File.Exists(path))
                if (!File.Exists(outputPath) || File.GetLastWriteTime(path) > File.GetLastWriteTime(outputPath))
                    try
                    {
                        Data.ContentConstruct(path);
                    }
                    catch { }

            if (!File.Exists(outputPath))
                return null;

            lock (Main.main.Content)
            {
                var folder = Path.GetDirectoryName(path);
                // A separate content manager rooted at the font's folder loads the file by its
                // bare name, while Main.main.Content stays locked.
                ContentManager cm = new ContentManager(Main.main.Content.ServiceProvider, folder);
                font = new STMG.Drawing.Font(cm.LoadLocalized<SpriteFont>(Path.GetFileNameWithoutExtension(path)));
                font.offset = offset;
            }

            // The font texture is also registered as an atlas under this entity's name.
            Main.data.AddTexture(new Atlas() { texture = font.Texture, name = name });
            return font;
        }
    }
}
