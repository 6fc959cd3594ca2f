/*
 * Builds a preview texture of a new world from generation settings and draws it with the camera.
 * Regenerate starts a background job. Generate loads the terrain generator, then queues a
 * statistics pass and one render task per chunk, whose texture uploads land in a shared action
 * list. Draw runs those uploads on the drawing thread. A three-value state lets a running job be
 * cancelled: workers check it often and stop. While a resized map is being generated, the previous
 * texture is shown at half brightness until progress reaches 1.
 */
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.AdvancedTerrain;
using Sweet_Transit.Threading;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STMG.UI;
using STMG.Utility;
using STVisual.Utility;
using System;
using Sweet_Transit.GameData;

namespace Sweet_Transit.World
{
    public class WorldPreviewMap : ISpriteUI
    {
        int ISpriteUI.Width => Texture.Width;
        int ISpriteUI.Height => Texture.Height;
        TextureData ISpriteUI.Atlas => Texture.Data;

        public DrawTexture Texture { get; private set; }
        /// <summary>
        /// Texture from the previous generation, kept after a resize so it can be shown dimmed
        /// until the new one is complete.
        /// </summary>
        DrawTexture old;

        /// <summary>
        /// Set once a generation has started on the current texture. It decides whether a replaced
        /// texture is kept as old or disposed.
        /// </summary>
        bool generated;

        enum WorkState
        {
            Idle,
            Working,
            Canceled
        }

        Camera camera;

        // Generation data
        NewWorldSettings last_settings, original;
        WorkState state;
        /// <summary>
        /// Fraction from 0 to 1, advanced first by the generator's Load and then by each finished
        /// chunk.
        /// </summary>
        public float progress;
        public int Water, Ground, Mountains;
        /// <summary>
        /// Pixels per chunk side. The settings' Width and Length count chunks, so a width of 4
        /// gives a texture 8·chunk_size pixels wide.
        /// </summary>
        int Texture_factor => 2 * Chunk.chunk_size;
        public bool Working => state != WorkState.Idle;

        GrowArray<Action> actions;



        public WorldPreviewMap(NewWorldSettings settings, Camera camera)
        {
            this.camera = camera;
            last_settings = settings.Copy();
            original = settings;

            actions = new GrowArray<Action>(8);

            GetNewTexture();
            Regenerate(settings);
        }


        public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Microsoft.Xna.Framework.Color color, float zoom = 1)
        {
            CompleteActions();

            var _effect = layer.effect;
            var _filter = Main.graphics.GraphicsDevice.SamplerStates[0];
            // Point sampling and the layer's effect are swapped in only for this draw. Both are
            // restored at the end of the method.
            Main.graphics.GraphicsDevice.SamplerStates[0] = Microsoft.Xna.Framework.Graphics.SamplerState.PointClamp;
            // The background is cleared with the settings' day colour taken at 0.35.
            Main.graphics.GraphicsDevice.Clear(last_settings.Game_rules.Day_time.Entity.GetDayColor(0.35f));


            var factor = Defaults.map_blur_start * Camera.ZoomFactor();
            float blur = (factor - camera.Zoom) / factor;

            if (blur >= 0 && Main.settings.blur)
            {
                layer.effect = GameShaders.shader_default_sampled;

                var off = new Microsoft.Xna.Framework.Vector2(blur) / new Microsoft.Xna.Framework.Vector2(Texture.Width, Texture.Height);
                GameShaders.shader_default_sampled.Parameters["SampleOffset"]?.SetValue(off * Defaults.map_blur_strength);
            }
            else
            {
                // Without blur, the layer draws with no effect, and the shared sampled shader's
                // offset is reset.
                layer.effect = null;
                GameShaders.shader_default_sampled.Parameters["SampleOffset"]?.SetValue(Microsoft.Xna.Framework.Vector2.Zero);
            }



            GetShape(layer);
            layer.Draw();

            layer.effect = _effect;
            Main.graphics.GraphicsDevice.SamplerStates[0] = _filter;
        }

        public void Draw(DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer, VectorRectangle destination, Microsoft.Xna.Framework.Color color, Microsoft.Xna.Framework.Vector2 offset, float zoom = 1)
        {
        }

        public void Regenerate(NewWorldSettings settings)
        {
            lock (this)
            {
                // A call during a running job only cancels it and returns. The new settings are
                // not applied by this call. A later call after Generate sets the state back to
                // Idle starts them.
                if (state == WorkState.Working)
                {
                    state = WorkState.Canceled;
                    progress = 0;
                    generated = false;
                    return;
                }
                // A cancelled job is still winding down, so nothing new is started until it
                // reaches Idle.
                if (state == WorkState.Canceled)
                    return;


                state = WorkState.Working;
                progress = 0;
                last_settings = settings.Copy();
                original = settings;
                // dirty is cleared on the caller's settings object, while generation works on the
                // copy in last_settings.
                original.dirty = false;

                // A size change allocates a new texture. With the same size, any leftover old
                // texture is disposed, because the new image is drawn over the current texture.
                if (Texture.Width != settings.Width * Texture_factor || Texture.Height != settings.Length * Texture_factor)
                    GetNewTexture();
                else if (generated && old != null)
                {
                    old.Data.Dispose();
                    old = null;
                }

                generated = true;
                ThreadWorker.Tasks.Add(Generate, true);
            }
        }

        void CompleteActions()
        {
            int i = 0;
            while (true)
            {
                Action _action;
                lock (actions)
                {
                    // Each entry is taken under the lock but run outside it, so workers can keep
                    // appending while uploads execute. There is no time budget here.
                    if (i >= actions.Count)
                        break;
                    _action = actions[i++];
                }
                _action();
            }

            // Catches entries appended between the loop's last check and this lock, then empties
            // the list.
            lock (actions)
            {
                while (i < actions.Count)
                    actions[i++]();
                actions.Clear();
            }
        }

        void GetShape(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer)
        {
            DrawSpriteSettings<VertexPositionColorTexture, DrawTexture> _map = GetMap();
            layer.Add(_map);
        }

        DrawSpriteSettings<VertexPositionColorTexture, DrawTexture> GetMap()
        {
            DrawSpriteSettings<VertexPositionColorTexture, DrawTexture> _settings = new DrawSpriteSettings<VertexPositionColorTexture, DrawTexture>();

            var global_center = new Microsoft.Xna.Framework.Vector3(-0.5f, 0, -0.5f);
            int txs = original.Width * Chunk.chunk_size;
            int txe = original.Length * Chunk.chunk_size;

            var color = Microsoft.Xna.Framework.Color.White;

            // The old texture is shown, at half brightness, only while a job runs, an old texture
            // exists and the chunks are not all done.
            if (state == WorkState.Idle || old == null || progress >= 1)
                _settings.texture = Texture;
            else
            {
                _settings.texture = old;
                color *= 0.5f;
            }


            _settings.vert_lt = SpriteDirectional.GetVert(camera, global_center, 0, 0, color, 0, 0);
            _settings.vert_rt = SpriteDirectional.GetVert(camera, global_center, txs, 0, color, 1, 0);
            _settings.vert_lb = SpriteDirectional.GetVert(camera, global_center, 0, txe, color, 0, 1);
            _settings.vert_rb = SpriteDirectional.GetVert(camera, global_center, txs, txe, color, 1, 1);

            return _settings;
        }


        void GetNewTexture()
        {
            if (Texture != null)
            {
                // A texture that already holds a generated map becomes old, and any earlier old
                // texture is freed. An ungenerated texture is freed at once.
                if (generated)
                {
                    if (old != null)
                        old.Data.Dispose();
                    old = Texture;
                }
                else
                    Texture.Data.Dispose();
            }

            Texture = new DrawTexture(
                GraphicsWrap.Get(
                    Main.graphics.GraphicsDevice,
                    last_settings.Width * Texture_factor,
                    last_settings.Length * Texture_factor,
                    Microsoft.Xna.Framework.Graphics.SurfaceFormat.Color));
        }


        void Generate()
        {
            // The generator is unloaded and reloaded with the copied settings. Load advances
            // progress through the ref parameter.
            last_settings.Generator.Unload();
            progress = 0;
            last_settings.Generator.Load(last_settings.Seed, last_settings, ref progress);

            TerrainData _data = last_settings.Generator.GetBuffer();
            int _total_chunks = last_settings.Width * last_settings.Length;

            // Redraw each chunk
            if (state == WorkState.Working)
            {
                ThreadWorker.Tasks.Add(() => CalculateData(_data), false);

                // Tasks 
                for (int i = 0; i < _total_chunks; i++)
                {
                    int _i = i;
                    ThreadWorker.Tasks.Add(() => RerenderChunk(_i, _data), false);
                }
            }

            ThreadWorker.Run();
            // Blocks until every queued task is done, so state changes to Idle only after all
            // chunk uploads are queued.
            ThreadWorker.Tasks.Flush(true, 1, () =>
            {
                GraphicsWrap.Flush(2, 2);
            });

            lock (this)
                state = WorkState.Idle;
        }


        void CalculateData(TerrainData data)
        {
            // Counters are reset first, and a cancelled pass leaves them partial. Heights below 0
            // count as water, above 0.5 as mountains, and anything else as ground.
            Water = 0;
            Ground = 0;
            Mountains = 0;
            for (int x = 0; x < data.Items.Length; x++)
            {
                if (state != WorkState.Working)
                    return;

                if (data.Items[x].height < 0)
                    Water++;
                else if (data.Items[x].height > 0.5f)
                    Mountains++;
                else
                    Ground++;
            }
        }


        /// <summary> Redraws map chunk </summary>
        void RerenderChunk(int id, TerrainData data)
        {
            if (state != WorkState.Working)
                return;

            // Create chunk buffer
            int tile_count = Chunk.chunk_size * Chunk.chunk_size;
            Microsoft.Xna.Framework.Color[] _buffer = new Microsoft.Xna.Framework.Color[tile_count * 4];

            // Set tiles
            int _chunk_x = id % last_settings.Width;
            int _chunk_z = id / last_settings.Width;
            var day_time = last_settings.Game_rules.Day_time.Entity;
            for (int y = 0; y < Chunk.chunk_size; y++)
            {
                if (state != WorkState.Working)
                    return;

                int start_index = y * Chunk.chunk_size * 4;
                int index = start_index;

                for (int x = 0; x < Chunk.chunk_size; x++)
                {
                    int _x = _chunk_x * Chunk.chunk_size + x;
                    int _z = _chunk_z * Chunk.chunk_size + y;
                    // Index into the whole terrain buffer, whose row width is data.Width tiles.
                    int _i = _x + _z * data.Width;

                    if (state != WorkState.Working)
                        return;

                    // Each tile writes a 2×2 pixel block at start_index + x·2, with a row stride
                    // of chunk_size·2.
                    data.DrawMap(_i, day_time, _buffer, start_index + x * 2, Chunk.chunk_size * 2);
                    index += 2;
                }
            }

            // Translate to local rectangle
            Microsoft.Xna.Framework.Rectangle chunk_rectangle = new Microsoft.Xna.Framework.Rectangle(GetMapChunkPosition(_chunk_x, _chunk_z), new Microsoft.Xna.Framework.Point(Chunk.chunk_size * 2));

            // Save
            if (state != WorkState.Working)
                return;
            // The texture is captured now, so the queued upload targets the texture this chunk was
            // rendered for even if Texture is replaced before the action runs.
            var _texture = Texture.Texture;
            lock (actions)
                actions.Add(() =>
                {
                    GraphicsWrap.SetData(_texture, chunk_rectangle, _buffer, 0, _buffer.Length);
                });

            // Each chunk adds 1/(Width·Length). A 4×3 map adds 1/12 per chunk.
            progress += 1.0f / (last_settings.Width * last_settings.Length);
        }

        Microsoft.Xna.Framework.Point GetMapChunkPosition(int x, int y) => new Microsoft.Xna.Framework.Point(x * Chunk.chunk_size * 2, y * Chunk.chunk_size * 2);
    }
}
