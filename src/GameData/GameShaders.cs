/*
 * Holds the game's shared effects in static fields and assigns them to the layers of the main draw
 * batch system. Load fills the fields from compiled content. LoadDefinitions can then swap each
 * field for a definition-backed shader. Where a field keeps its content effect, LoadDefinitions
 * adds that effect's parameters to the shared arrays in Main.data, so one Apply call reaches every
 * effect with that role. The Set*Shaders methods switch groups of layers between the default, blur
 * and build-mode effects. They also add per-batch handlers that set blend state and shader
 * parameters.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

using STMG.Drawing;

using Sweet_Transit.Entity;
using Sweet_Transit.CustomGraphics;

namespace Sweet_Transit.GameData
{
    public static class GameShaders
    {
        /// <summary>
        /// Wraps an Effect that may come from a ShaderEntity. The implicit conversions let the
        /// static fields take either an Effect or a ShaderEntity, and let the wrapper be passed
        /// wherever an Effect is expected.
        /// </summary>
        public class EffectWithEntity
        {
            public ShaderEntity Entity { get; private set; }
            public Effect Effect { get; private set; }
            public EffectTechnique CurrentTechnique => Effect.CurrentTechnique;
            public EffectParameterCollection Parameters => Effect.Parameters;

            public EffectWithEntity(ShaderEntity entity) { this.Entity = entity; Effect = entity.Effect; }
            /// <summary>
            /// Wrappers built from a bare Effect have a null Entity, so Reload leaves their Effect
            /// as it is.
            /// </summary>
            public EffectWithEntity(Effect effect) => Effect = effect;

            /// <summary>
            /// Re-reads the entity's current Effect, so an entity that has loaded a new effect is
            /// picked up without replacing the wrapper.
            /// </summary>
            public void Reload() { if (Entity != null) Effect = Entity.Effect; }

            public static implicit operator Effect(EffectWithEntity entity) => entity.Effect;
            public static implicit operator EffectWithEntity(Effect effect) => new EffectWithEntity(effect);
            public static implicit operator EffectWithEntity(ShaderEntity entity) => new EffectWithEntity(entity);
        }

        public static EffectWithEntity shader_default;
        public static EffectWithEntity shader_default_sampled;
        public static EffectWithEntity shader_multiply;
        public static EffectWithEntity shader_masked;
        public static EffectWithEntity shader_shadow;
        public static EffectWithEntity shader_to_shadow_map;
        public static EffectWithEntity shader_shadow_to_shadow_map;
        public static EffectWithEntity shader_blur;
        public static EffectWithEntity shader_grayscale;
        public static EffectWithEntity shader_grayscale_map;
        public static EffectWithEntity shader_grayscale_no_tint;
        public static EffectWithEntity shader_alpha;
        public static EffectWithEntity shader_color;
        public static EffectWithEntity shader_lerp;
        public static EffectWithEntity shader_clouds;
        public static EffectWithEntity shader_selection;
        public static EffectWithEntity shader_water;

        public static bool Water_shader_full { get; private set; }

        public static void Load(ContentManager content)
        {
            // shader_shadow is used as the marker that content has already been loaded. A repeat
            // call only restores the default layer shaders and returns, without loading the
            // content again.
            if (shader_shadow != null)
            {
                SetDefaultShaders(Main.batch_system);
                return;
            }

            shader_default                  = content.Load<Effect>("ShaderDefault");
            shader_default_sampled          = content.Load<Effect>("ShaderDefaultSampled");
            shader_multiply                 = content.Load<Effect>("ShaderMultiply");
            shader_masked                   = content.Load<Effect>("ShaderMasked");
            shader_shadow                   = content.Load<Effect>("ShaderShadow");
            shader_to_shadow_map            = content.Load<Effect>("ShaderToShadowMap");
            shader_shadow_to_shadow_map     = content.Load<Effect>("ShaderShadowToShadowMap");
            shader_blur                     = content.Load<Effect>("ShaderBlur");
            shader_grayscale                = content.Load<Effect>("ShaderGrayscale");
            shader_grayscale_map            = content.Load<Effect>("ShaderGrayscaleMap");
            shader_grayscale_no_tint        = content.Load<Effect>("ShaderGrayscaleNoTint");
            shader_alpha                    = content.Load<Effect>("ShaderAlpha");
            shader_color                    = content.Load<Effect>("ShaderColor");
            shader_lerp                     = content.Load<Effect>("ShaderLerp");
            shader_clouds                   = content.Load<Effect>("ShaderClouds");

            // Water loads separately because it falls back to a second asset when the full shader
            // fails to load.
            LoadWater(content);

            // The batch systems are set up only after every effect above has loaded, because they
            // receive shader_default and shader_masked.
            DrawBatchSystem<VertexPositionColorTexture, DrawTexture>.SetUp(shader_default, Main.graphics.GraphicsDevice);
            DrawBatchSystem<VertexPositionColor2Texture, DrawMultiTexture>.SetUp(shader_masked, Main.graphics.GraphicsDevice);
        }

        public static void LoadDefinitions()
        {
            // Each field is replaced by its definition's shader when one loads; otherwise the
            // current content effect stays and its parameters are registered by the given
            // callback. Blur, grayscale_no_tint, alpha and color pass no callback, so no
            // parameters of theirs are registered.
            shader_default                  = Load(Defaults.shader_default,                  shader_default,              RegisterMatrix);
            shader_default_sampled          = Load(Defaults.shader_default_sampled,          shader_default_sampled,      RegisterGrayscale);
            shader_multiply                 = Load(Defaults.shader_multiply,                 shader_multiply,             RegisterMatrix);
            shader_masked                   = Load(Defaults.shader_masked,                   shader_masked,               RegisterMatrix);
            shader_shadow                   = Load(Defaults.shader_shadow,                   shader_shadow,               RegisterShadow);
            shader_to_shadow_map            = Load(Defaults.shader_to_shadow_map,            shader_to_shadow_map,        RegisterShapeToShadowMap);
            shader_shadow_to_shadow_map     = Load(Defaults.shader_shadow_to_shadow_map,     shader_shadow_to_shadow_map, RegisterShadowToShadowMap);
            shader_blur                     = Load(Defaults.shader_blur,                     shader_blur);
            shader_grayscale                = Load(Defaults.shader_grayscale,                shader_grayscale,            RegisterGrayscale);
            shader_grayscale_map            = Load(Defaults.shader_grayscale_map,            shader_grayscale_map,        RegisterGrayscale);
            shader_grayscale_no_tint        = Load(Defaults.shader_grayscale_no_tint,        shader_grayscale_no_tint);
            shader_alpha                    = Load(Defaults.shader_alpha,                    shader_alpha);
            shader_color                    = Load(Defaults.shader_color,                    shader_color);
            shader_lerp                     = Load(Defaults.shader_lerp,                     shader_lerp,                 RegisterLerp);
            shader_clouds                   = Load(Defaults.shader_clouds,                   shader_clouds,               RegisterClouds);
            shader_water                    = Load(Defaults.shader_water,                    shader_water,                RegisterMatrix);

            // The layers must be reassigned because the fields may now hold different effects. The
            // Force variant skips the layer 13 check, which would compare against the new default
            // and could return early.
            ForceSetDefaultShaders(Main.batch_system);

            DrawBatchSystem<VertexPositionColorTexture, DrawTexture>.SetUp(shader_default, Main.graphics.GraphicsDevice);
            DrawBatchSystem<VertexPositionColor2Texture, DrawMultiTexture>.SetUp(shader_masked, Main.graphics.GraphicsDevice);

            Main.ui.SetMultiTextureShader(shader_multiply);
            // The selection, hover and connection colours are applied once here, after
            // registration, so every parameter added by RegisterSelection receives them.
            Main.data.Effect_selection_color.Apply(Defaults.color_selection.ToVector3());
            Main.data.Effect_hover_color.Apply(Defaults.color_hover.ToVector3());
            Main.data.Effect_selection_help_color.Apply(Defaults.color_connection.ToVector3());

            // Given the current back-buffer size, which runs after the shaders are replaced.
            Main.batch_system.UpdateMatrix(Main.graphics.PreferredBackBufferWidth, Main.graphics.PreferredBackBufferHeight);
        }

        public static void ReloadShaders()
        {
            // Only wrappers that hold a ShaderEntity change here; the others keep their Effect.
            shader_default.Reload();
            shader_default_sampled.Reload();
            shader_multiply.Reload();
            shader_masked.Reload();
            shader_shadow.Reload();
            shader_to_shadow_map.Reload();
            shader_shadow_to_shadow_map.Reload();
            shader_blur.Reload();
            shader_grayscale.Reload();
            shader_grayscale_map.Reload();
            shader_grayscale_no_tint.Reload();
            shader_alpha.Reload();
            shader_color.Reload();
            shader_lerp.Reload();
            shader_clouds.Reload();
            shader_water.Reload();

            // The reloaded default shaders are set on every layer; build mode, which shows the
            // world through the grayscale shader, then puts that back over them.
            ForceSetDefaultShaders(Main.batch_system);
            // Build mode is checked only when a world exists, so reloading from a menu with no
            // world leaves the default layers alone.
            if (Main.World != null && Main.World.Build_mode)
                SetBuildModeShaders(Main.batch_system);

            Main.ui.SetMultiTextureShader(shader_multiply);
            DrawBatchSystem<VertexPositionColorTexture, DrawTexture>.SetUp(shader_default, Main.graphics.GraphicsDevice);
            DrawBatchSystem<VertexPositionColor2Texture, DrawMultiTexture>.SetUp(shader_masked, Main.graphics.GraphicsDevice);
        }

        /// <summary>
        /// Walks the fallback chain from the definition's entity. The first entity whose Load
        /// returns true is returned and becomes the new wrapper, with its Entity set. Example: if
        /// the entity fails, its fallback fails and the next succeeds, the third is returned. When
        /// no entity loads, or no entity is given, the current effect is registered and returned in
        /// a new wrapper that has no Entity.
        /// </summary>
        private static EffectWithEntity Load(ShaderEntity entity, Effect current, System.Action<Effect> register_current = null)
        {
            if (entity == null)
            {
                register_current?.Invoke(current);
                return current;
            }

            if (entity.Load())
                return entity;

            // The loop ends at the first entity whose Fallback has no Entity.
            while (entity.Fallback.Entity != null)
            {
                entity = entity.Fallback.Entity;

                if (entity.Load())
                    return entity;
            }

            register_current?.Invoke(current);
            return current;
        }

        private static void RegisterMatrix(Effect effect)
        {
            // Adds this effect's matrix parameter to the shared array, so one later update sets
            // the transform on every registered effect.
            Main.data.Effect_matrix.Add(effect.Parameters["MatrixTransform"]);
        }

        private static void RegisterShadow(Effect effect)
        {
            // The shadow effect's atmosphere colour goes into the same array as the clouds'
            // AtmosphereColor and the lerp effect's LerpColor, so all three get one colour.
            Main.data.Effect_atmosphere_color.Add(effect.Parameters["AtmosphereColor"]);
            RegisterSelection(effect);
        }

        private static void RegisterShapeToShadowMap(Effect effect)
        {
            Main.data.Effect_sun_color.Add(effect.Parameters["SunColor"]);
            Main.data.Effect_shadow_color.Add(effect.Parameters["ShadowColor"]);
        }

        private static void RegisterShadowToShadowMap(Effect effect)
        {
            Main.data.Effect_shadow_color.Add(effect.Parameters["ShadowColor"]);
        }

        private static void RegisterLerp(Effect effect)
        {
            Main.data.Effect_atmosphere_color.Add(effect.Parameters["LerpColor"]);
            RegisterSelection(effect);
        }

        private static void RegisterGrayscale(Effect effect)
        {
            Main.data.Effect_world_real_time.Add(effect.Parameters["Time"]);
            RegisterMatrix(effect);
        }

        private static void RegisterClouds(Effect effect)
        {
            Main.data.Effect_atmosphere_color.Add(effect.Parameters["AtmosphereColor"]);
            Main.data.Effect_clouds_color.Add(effect.Parameters["CloudsColor"]);
            // The clouds' ColorToOverride is grouped with the sun colour, so it follows whatever
            // value is applied to SunColor.
            Main.data.Effect_sun_color.Add(effect.Parameters["ColorToOverride"]);
            RegisterSelection(effect);
        }

        private static void RegisterSelection(Effect effect)
        {
            Main.data.Effect_selection_color.Add(effect.Parameters["SelectionColor"]);
            Main.data.Effect_hover_color.Add(effect.Parameters["HoverColor"]);
            Main.data.Effect_selection_help_color.Add(effect.Parameters["SelectionHelpColor"]);
        }

        private static void LoadWater(ContentManager content)
        {
            // A failure of any kind on the full water shader loads the fallback asset instead.
            // Water_shader_full records which of the two is in use; if the fallback also throws,
            // the exception propagates.
            try
            {
                shader_water = content.Load<Effect>("ShaderWater");
                Water_shader_full = true;
            }
            catch
            {
                shader_water = content.Load<Effect>("ShaderWaterFallBack");
                Water_shader_full = false;
            }
        }

        public static void SetDefaultShaders(DrawBatchSystem<VertexPositionColorTexture, DrawTexture> batch_system)
        {
            // Layer 13 serves as the marker for which group of shaders is active; if it already
            // has the default effect, the layers and handlers are assumed to be in place.
            if (batch_system.Layers[13].effect == shader_default.Effect)
                return;

            ForceSetDefaultShaders(batch_system);
        }

        private static void ForceSetDefaultShaders(DrawBatchSystem<VertexPositionColorTexture, DrawTexture> batch_system)
        {
            // Order matters. The first call sets the default on the whole system. Later calls give
            // narrower ranges their own effect, and layers 0, 5 and 6 come after the 0 to 8 range
            // so they end up with something other than to_shadow_map.
            batch_system.SetDefaultShader(                   shader_default);
            batch_system.SetDefaultShader(0, 8,              shader_to_shadow_map);
            batch_system.SetDefaultShader(0, 0,              shader_shadow_to_shadow_map);
            batch_system.SetDefaultShader(5, 5,              shader_shadow_to_shadow_map);
            batch_system.SetDefaultShader(6, 6,              shader_default);
            batch_system.SetDefaultShader(11, 11,            shader_water);

            // Handlers are cleared before being added, so calling this again does not stack
            // duplicate subscriptions.
            batch_system.ClearEvents();
            // PrepareForShapeOrLight can leave the device in additive blending, so these handlers
            // restore alpha blending when layers 8 and 6 finish drawing.
            batch_system.Layers[8].OnDrawEnd += () => Main.graphics.GraphicsDevice.BlendState = BlendState.AlphaBlend;
            batch_system.Layers[6].OnDrawEnd += () => Main.graphics.GraphicsDevice.BlendState = BlendState.AlphaBlend;
            batch_system.Layers[8].OnNewBatch += PrepareForShapeOrLight;
            batch_system.Layers[9].OnNewBatch += PrepareForShapeOrLight;
        }

        public static void SetBlurShaders(DrawBatchSystem<VertexPositionColorTexture, DrawTexture> batch_system)
        {
            // Uses the same layer 13 marker as SetDefaultShaders, here checking for the sampled
            // blur effect.
            if (batch_system.Layers[13].effect == shader_default_sampled.Effect)
                return;

            batch_system.SetDefaultShader(13, 23,            shader_default_sampled);

            // ClearEvents removes the layer 6, 8 and 9 handlers, so they are added again here
            // along with the blur handlers.
            batch_system.ClearEvents();
            batch_system.Layers[8].OnDrawEnd += () => Main.graphics.GraphicsDevice.BlendState = BlendState.AlphaBlend;
            batch_system.Layers[6].OnDrawEnd += () => Main.graphics.GraphicsDevice.BlendState = BlendState.AlphaBlend;
            batch_system.Layers[8].OnNewBatch += PrepareForShapeOrLight;
            batch_system.Layers[9].OnNewBatch += PrepareForShapeOrLight;
            
            // Every world layer from 13 to 23 updates the sample offset for each new batch,
            // because the offset depends on that batch's texture size.
            for (int i = 13; i <= 23; i++)
                batch_system.Layers[i].OnNewBatch += PrepareWorldBlur;
        }

        public static void PrepareForShapeOrLight(DrawTexture texture)
        {
            // The texture's Tag holds its SpriteLayer. Shapes are drawn alpha-blended through the
            // shadow-map effect, and any other sprite is treated as light and drawn additively
            // with the default effect.
            if ((SpriteLayer)texture.Texture.Tag == SpriteLayer.Shape)
            {
                Main.graphics.GraphicsDevice.BlendState = BlendState.AlphaBlend;
                shader_to_shadow_map.CurrentTechnique.Passes[0].ApplyIfNew();
                return;
            }

            Main.graphics.GraphicsDevice.BlendState = BlendState.Additive;
            shader_default.CurrentTechnique.Passes[0].ApplyIfNew();
        }

        public static void PrepareWorldBlur(DrawTexture texture)
        {
            // The offset is one texel in each direction, scaled by the blur strength. Example: a
            // 256 by 128 texture with strength 2 gives (2/256, 2/128) = (0.0078125, 0.015625).
            var inv = (Vector2.One / new Vector2(texture.Width, texture.Height)) * Defaults.map_blur_strength;
            // If the sampled effect has no SampleOffset parameter, the indexer gives null and the
            // value is skipped.
            shader_default_sampled.Parameters["SampleOffset"]?.SetValue(inv);
        }

        public static void MakeAdditive()
        {
            Main.graphics.GraphicsDevice.BlendState = BlendState.Additive;
        }

        public static void MakeAlphaBlend()
        {
            Main.graphics.GraphicsDevice.BlendState = BlendState.AlphaBlend;
        }

        public static void SetBuildModeShaders(DrawBatchSystem<VertexPositionColorTexture, DrawTexture> batch_system)
        {
            // Replaces only layers 13 to 23, without the layer 13 check or any handler changes.
            // The default assignment must therefore already be in place, as ReloadShaders
            // arranges.
            batch_system.SetDefaultShader(13, 23, shader_grayscale);
        }
    }
}
