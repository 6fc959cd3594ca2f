/*
 * Wraps a font built from font files and loads it in two phases before it is first used. Load
 * reads the atlas size, paragraph spacing, preload list and fallback name, and keeps the
 * definition. OnLoadEnd resolves the fallback FontEntity and walks the Fonts list: the first file
 * that constructs becomes the main FreeFontSystem and every later file is added to it as a
 * fallback. It then applies offset, default character and line spacing and drops the definition.
 * GetFont builds the glyph atlas on first use, registers it as a texture and preloads ranges; with
 * no usable font it defers to the fallback entity.
 */
using STMG.Drawing.FreeType;
using STVisual.DefReader;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using System;
using System.IO;

namespace Sweet_Transit.Entity
{
    public class FreeFontEntity : EntityBase
    {
        /// <summary>
        /// Side length passed to font.Load when the atlas is built; 1024 when the definition omits
        /// atlas_size.
        /// </summary>
        private int atlas_size;

        //Variable to temporarily keep the definition until OnLoadEnd.
        private DefValueArray definition;

        /// <summary>
        /// Null until OnLoadEnd finds a font file that constructs; Valid, GetFont and UnloadFont
        /// all depend on this.
        /// </summary>
        private FreeFontSystem font;
        private EntityReference<FontEntity> fallback;

        private float paragraph;

        /// <summary>
        /// Flat list read as consecutive pairs, each pair passed to font.Preload after the atlas is
        /// built; empty by default, so nothing is preloaded.
        /// </summary>
        private int[] preload;

        public string File
        {
            get; private set;
        }

        public bool Valid => font != null;

        public override void Load(DefValueArray definition, Data data)
        {
            base.Load(definition, data);

            this.definition = definition;

            // Only the name is stored here; the reference is resolved in OnLoadEnd.
            fallback = new EntityReference<FontEntity>(definition.GetString("fallback"));
            atlas_size = definition.GetInt("atlas_size", 1024);
            paragraph = definition.GetFloat("paragraph_spacing", 0);
            preload = definition.GetIntArray("preload", Array.Empty<int>());
        }

        public STMG.Drawing.IFont GetFont()
        {
            if (Valid)
            {
                if (font.Loaded)
                {
                    return font;
                }
                else
                {
                    // Any exception from loading, registering the atlas or preloading is
                    // swallowed, and control drops through to the fallback below.
                    try
                    {
                        font.Load(Main.graphics.GraphicsDevice, atlas_size);
                        font.paragraph_spacing = paragraph;

                        CustomGraphics.Atlas atlas = new Sweet_Transit.CustomGraphics.Atlas();
                        atlas.texture = font.Atlas;
                        atlas.name = name;
                        Main.data.AddTexture(atlas);

                        // The bound Length - 1 drops a trailing odd element: [10, 20, 30] calls
                        // Preload(10, 20) only.
                        for (int i = 0; i < preload.Length - 1; i += 2)
                        {
                            font.Preload(preload[i], preload[i + 1]);
                        }

                        return font;
                    }
                    catch
                    {

                    }
                }
            }

            // Reached when the main font is missing or failed to load; returns null only when no
            // fallback entity was resolved either.
            if (fallback.Entity != null)
            {
                return fallback.Entity.GetFont();
            }

            return null;
        }

        /// <summary>
        /// Unloads the font and texture from memory.
        /// </summary>
        public void UnloadFont()
        {
            // Does nothing when there is no font or its atlas was never built.
            if (font == null || !font.Loaded)
                return;

            Main.data.RemoveTexture(font.Atlas);
            try
            {
                font.Unload();
            }
            catch
            {

            }
        }

        public override void OnLoadEnd(Data data)
        {
            base.OnLoadEnd(data);

            fallback.Get(data);

            //The first font file that loads becomes the main font, the other files in Fonts are added as fallbacks.
            DefValueArray array = definition.GetChild("Fonts");
            if (array != null && array.Values.Count > 0)
            {
                for (int i = 0; i < array.Values.Count; i++)
                {
                    string path = DefValueUtility.GetPath(array, array.Values[i].name, data);

                    // A file that throws on construction leaves font null, so the next path is
                    // tried as the main font instead.
                    if (font == null)
                    {
                        font = TryGetFont(definition, path, data);
                    }
                    else
                    {
                        TryAddFallback(definition, path, data);
                    }
                }
            }

            if (font != null)
            {
                font.offset = DefValueUtility.GetVector2(definition, "offset");
                // Only the first character of default_character is used; an empty string makes the
                // [0] index throw.
                font.char_default = definition.GetString("default_character", "?")[0];
                font.line_spacing = definition.GetInt("line_spacing", 18);
            }

            // The definition is only needed between Load and OnLoadEnd.
            definition = null;
        }

        private FreeFontSystem TryGetFont(DefValueArray definition, string path, Data data)
        {
            path = GetFontPath(definition, path, data);

            // File records the resolved path even when construction below fails, so it holds the
            // last path tried for the main font.
            File = path;

            try
            {
                return new FreeFontSystem(path, definition.GetInt("size", 18));
            }
            catch
            {

            }

            return null;
        }

        private void TryAddFallback(DefValueArray definition, string path, Data data)
        {
            path = GetFontPath(definition, path, data);

            try
            {
                font.AddFallback(path, definition.GetInt("size", 18));
            }
            catch
            {
                // On failure ClearFallback is called on the main font and the exception is
                // swallowed, so the loop continues with the next path.
                font.ClearFallback();
            }
        }

        //Checks for fonts installed in the os font folder if our own fonts fail to load.
        private string GetFontPath(DefValueArray definition, string path, Data data)
        {
            // Tries the path resolved against the definition first, then the same raw path inside
            // the OS fonts folder; returns an empty string when neither file exists.
            string resolved = DefValueUtility.GetPath(definition, path, data);

            if (System.IO.File.Exists(resolved))
                return resolved;

            resolved = Environment.GetFolderPath(Environment.SpecialFolder.Fonts) + Data.Sp + path;

            if (System.IO.File.Exists(resolved))
                return resolved;

            return "";
        }
    }
}
