/*
 * Gives an entity an icon sprite, a visibility flag and an optional localized description, all
 * read during Load.
 */
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using STVisual.DefReader;
using System;
using System.Threading;

namespace Sweet_Transit.Entity
{
    public class EntityWithIcon : EntityBase
    {
        private string description;
        public int Threshold_id;
        public SpriteSingle Icon { get; protected set; }
        /// <summary>
        /// Translated on every read through the localization data; null when the definition has no
        /// description key.
        /// </summary>
        public string Description { get { return description == null ? null : Main.data.Localization.GetDescription(description); } }
        public bool Visible { get; protected set; }

        public override void Load(DefValueArray definition, Data data)
        {
            base.Load(definition, data);
            // sometimes file can be accessded by two threads on same time
            for (int attempt = 0; attempt < 10 && Icon == null; attempt++)
            {
                try
                {
                    Icon = new SpriteSingle(SpriteLayer.UI, DefValueUtility.GetPath(definition, "icon", data), data);
                }
                catch (Exception e)
                {
                    if (e.Message.StartsWith("File was not found"))
                        throw e;

                    Icon = null;
                    Thread.Sleep(10);
                    continue;
                }
                break;
            }
            // All attempts failed. The message uses the raw icon value, or the word icon when the
            // key is missing.
            if (Icon == null)
                throw new Exception(definition.GetString("icon", "icon") + " - was not found");
            Visible = definition.GetBool("visible", true);
            description = definition.GetString("description", null);
        }
    }
}
