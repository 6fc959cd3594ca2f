/*
 * Holds a graphics effect described by a definition and builds it from a source shader file into a
 * compiled file when the source is newer or the compiled file is missing. Load(definition, data)
 * only records the definition and the fallback name, and OnLoadEnd resolves the fallback. The
 * parameterless Load then compiles the shader, creates it on the device, and can be called again
 * to pick up edits while the definition is kept. After each successful load, every named effect
 * parameter is looked up and also added to a shared collection on Main.data.
 */
using STVisual.DefReader;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using System;
using System.IO;

namespace Sweet_Transit.Entity
{
    /// <summary>
    /// Shader entity.
    /// </summary>
    public class ShaderEntity : EntityWithIcon
    {
        /// <summary>
        /// Kept after the definition load so the parameterless Load can read paths and parameter
        /// names later. It is set to null after that Load succeeds or fails, unless
        /// Defaults.reload_shaders is set, and from then on Load returns false.
        /// </summary>
        private DefValueArray definition;
        public Microsoft.Xna.Framework.Graphics.Effect Effect { get; private set; }
        public EntityReference<ShaderEntity> Fallback { get; private set; }
        public Microsoft.Xna.Framework.Graphics.EffectParameter Matrix { get; private set; }
        public Microsoft.Xna.Framework.Graphics.EffectParameter World_time { get; private set; }
        public Microsoft.Xna.Framework.Graphics.EffectParameter World_real_time { get; private set; }
        public Microsoft.Xna.Framework.Graphics.EffectParameter World_frame { get; private set; }
        public Microsoft.Xna.Framework.Graphics.EffectParameter Shadow_color { get; private set; }
        public Microsoft.Xna.Framework.Graphics.EffectParameter Atmosphere_color { get; private set; }
        public Microsoft.Xna.Framework.Graphics.EffectParameter Sun_color { get; private set; }
        public Microsoft.Xna.Framework.Graphics.EffectParameter Clouds_color { get; private set; }
        public Microsoft.Xna.Framework.Graphics.EffectParameter Selection_color { get; private set; }
        public Microsoft.Xna.Framework.Graphics.EffectParameter Hover_color { get; private set; }
        public Microsoft.Xna.Framework.Graphics.EffectParameter Selection_help_color { get; private set; }

        public override void Load(DefValueArray definition, Data data)
        {
            base.Load(definition, data);
            this.definition = definition;
            // Resolved in OnLoadEnd; the parameterless Load uses it when the compiled effect can
            // neither be read nor rebuilt.
            Fallback = new(definition.GetString("fallback"));
        }

        public override void OnLoadEnd(Data data)
        {
            base.OnLoadEnd(data);
            Fallback.Get(data);
        }

        /// <summary>
        /// Returns true when an effect is ready or the existing one is already up to date. Returns
        /// false when the definition has been dropped or any step throws past the fallback.
        /// </summary>
        public bool Load()
        {
            if (definition == null) return false;

            string source_path = definition.GetPath("effect", Main.data);
            // The compiled path swaps ".fx" for ".xnb", so "water.fx" becomes "water.xnb", and is
            // then passed through the string GetPath extension with key "file".
            string compiled_path = source_path.Replace(".fx", ".xnb");
            compiled_path = compiled_path.GetPath("file", Main.data);

            //Check if compiled shader needs an update
            if (Effect != null &&
                File.GetLastWriteTime(source_path) <= File.GetLastWriteTime(compiled_path))
                return true;

            try
            {
                // Rebuilds when the compiled file is missing, or when the source exists and was
                // written later. A missing source with an existing compiled file just reuses the
                // compiled one.
                if (!File.Exists(compiled_path) || (File.Exists(source_path) &&
                    File.GetLastWriteTime(source_path) > File.GetLastWriteTime(compiled_path)))
                    Data.ShaderConstruct(source_path);

                // First load: read the compiled bytes. If that throws, rebuild once and retry. If
                // that also throws, load the fallback shader and share its Effect object.
                if (Effect == null)
                    try
                    {
                        Effect = new(Main.graphics.GraphicsDevice, File.ReadAllBytes(compiled_path));
                    }
                    catch
                    {
                        try
                        {
                            Data.ShaderConstruct(source_path);
                            Effect = new(Main.graphics.GraphicsDevice, File.ReadAllBytes(compiled_path));
                        }
                        catch
                        {
                            // Any exception here, including one from the fallback, goes to the
                            // outer catch, which clears Effect.
                            Fallback.Entity.Load();
                            Effect = Fallback.Entity.Effect;
                        }
                    }
                else
                {
                    // Reload path: the old effect is kept in a local so a null result falls back
                    // to it. A throw from the constructor instead reaches the outer catch and
                    // leaves Effect null.
                    var old_effect = Effect;
                    Effect = new(Main.graphics.GraphicsDevice, File.ReadAllBytes(compiled_path));
                    if (Effect == null) Effect = old_effect;
                }
            }
            catch (Exception)
            {
                // On failure the parameter properties keep their previous values, because the
                // lookups below are skipped.
                Effect = null;
                if (!Defaults.reload_shaders)
                    definition = null;
                return false;
            }

            // Each parameter name comes from the definition. Get returns null for an absent name
            // or parameter, so the property becomes null and nothing is registered.
            Matrix = Get(definition.GetString("matrix"), Main.data.Effect_matrix);
            World_time = Get(definition.GetString("world_time"), Main.data.Effect_world_time);
            World_real_time = Get(definition.GetString("world_real_time"), Main.data.Effect_world_real_time);
            World_frame = Get(definition.GetString("world_frame"), Main.data.Effect_world_frame);
            Shadow_color = Get(definition.GetString("shadow_color"), Main.data.Effect_shadow_color);
            Atmosphere_color = Get(definition.GetString("atmosphere_color"), Main.data.Effect_atmosphere_color);
            Sun_color = Get(definition.GetString("sun_color"), Main.data.Effect_sun_color);
            Clouds_color = Get(definition.GetString("clouds_color"), Main.data.Effect_clouds_color);
            Selection_color = Get(definition.GetString("selection_color"), Main.data.Effect_selection_color);
            Hover_color = Get(definition.GetString("hover_color"), Main.data.Effect_hover_color);
            Selection_help_color = Get(definition.GetString("selection_help_color"), Main.data.Effect_selection_help_color);
            if (!Defaults.reload_shaders)
                definition = null;
            return true;
        }
        /// <summary>
        /// Looks up the trimmed name on the current Effect and adds the parameter to the shared
        /// collection under a lock, so concurrent Adds don't interleave. Each successful Load call
        /// adds the parameter again.
        /// </summary>
        private Microsoft.Xna.Framework.Graphics.EffectParameter Get(string name, STVisual.Utility.GrowArray<Microsoft.Xna.Framework.Graphics.EffectParameter> collection)
        {
            if (name == null || Effect == null) return null;
            Microsoft.Xna.Framework.Graphics.EffectParameter param = Effect.Parameters[name.Trim()];
            if (param == null) return null;
            lock (collection) collection.Add(param);
            return param;
        }
    }
}
