/*
 * Keeps a GPU texture of the world map that is twice the world size per axis, fills it chunk by
 * chunk on background threads, and draws it as one sprite over the world. Worker tasks render
 * chunk colours into their own buffers and queue the texture uploads in a shared action list. Draw
 * empties that list on the drawing thread, with a small time budget per frame. RerenderFull starts
 * a numbered request so that chunks from an older full redraw stop early. RerenderInvalid redraws
 * only the chunks that are flagged, when redraw_map asks for it.
 */
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.Threading;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STMG.Image.DXT;
using STMG.Utility;
using STVisual.Utility;
using System;
using System.Diagnostics;
using System.Threading;

namespace Sweet_Transit.World
{
    public class WorldMap : IDisposable
    {
        readonly GameWorld world;

        public readonly DrawTexture texture;

        public bool redraw_map;
        bool disposed;
        /// <summary>
        /// Number of the latest full redraw. Chunk work tagged with an older number gives up, both
        /// while rendering and at upload time.
        /// </summary>
        int last_request;

        /// <summary>
        /// Texture uploads queued by worker threads and run by CompleteActions on the drawing
        /// thread. Every access goes through lock (actions).
        /// </summary>
        GrowArray<Action> actions;
        Stopwatch watch;


        /// <summary> Local world map. </summary>
        public WorldMap(GameWorld world)
        {
            this.world = world;

            actions = new GrowArray<Action>(8);
            watch = new Stopwatch();

            // Without a graphics device, texture stays null. Only the chunk bookkeeping is set up.
            if (Main.graphics == null)
                return;

            texture = new DrawTexture(
                GraphicsWrap.Get(
                    Main.graphics.GraphicsDevice,
                    world.World_size.X * 2,
                    world.World_size.Y * 2,
                    Microsoft.Xna.Framework.Graphics.SurfaceFormat.Color));
        }


        /// <summary> Draws terrain map. </summary>
        public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Camera camera, Microsoft.Xna.Framework.Color color, Microsoft.Xna.Framework.Point screen_size)
        {
            // Uploads queued since the last frame are applied first, so this frame shows as many
            // finished chunks as the time budget allows.
            CompleteActions();

            var factor = Defaults.map_blur_start * Camera.ZoomFactor();
            // Blur is positive only while the camera zoom is below the blur start. For example,
            // factor 10 and zoom 4 give 0.6, and the sample offset becomes 0.6 divided by the
            // texture size per axis, scaled by the blur strength.
            float blur = (factor - camera.Zoom) / factor;

            if (blur >= 0 && Main.settings.blur)
            {
                layer.effect = GameShaders.shader_default_sampled;

                var off = new Microsoft.Xna.Framework.Vector2(blur) / new Microsoft.Xna.Framework.Vector2(texture.Width, texture.Height);
                GameShaders.shader_default_sampled.Parameters["SampleOffset"]?.SetValue(off * Defaults.map_blur_strength);
            }
            else
            {
                layer.effect = GameShaders.shader_grayscale_map;
                // The sampled shader's offset is reset to zero even though a different effect is
                // used here, so a later user of that shader does not inherit a stale blur.
                GameShaders.shader_default_sampled.Parameters["SampleOffset"]?.SetValue(Microsoft.Xna.Framework.Vector2.Zero);
            }


            // New render tasks are queued after this frame's uploads, so their results appear from
            // a later frame onward.
            RerenderInvalid();

            GetShape(layer, camera, color, screen_size);

            layer.Draw();
        }


        /// <summary> Redraws map async. </summary>
        public void RerenderFull()
        {

            // Get all tasks and sort them
            GrowArray<int> _chunks = new GrowArray<int>(Main.World.chunks.Length);
            for (int i = 0; i < world.chunks.Length; i++)
                _chunks.Add(i);
            // Nearer chunks are queued first, so the area around the camera fills in before
            // distant parts.
            _chunks.Sort(SortChunks);

            // Iterate through original list
            last_request++;
            int _request = last_request;
            // Chunks go out in batches of 32 per background task. For 100 chunks, four tasks cover
            // 0-32, 32-64, 64-96 and 96-128, and RerenderChunks clamps the last end to 100.
            for (int i = 0; i < _chunks.Count; i += 32)
            {
                int _start = i, _end = i + 32;
                ThreadWorker.Background_tasks.Add(() =>
                {
                    RerenderChunks(_chunks, _start, _end, _request);
                }, true);
            }

            redraw_map = false;
        }


        /// <summary> Redraws chunks where the color at least on one point was invalidated. </summary>
        public void RerenderInvalid()
        {
            // While the world is being saved, nothing is queued and redraw_map stays set, so the
            // next Draw tries again.
            if (!redraw_map || WorldMaker.Saving == WorldMaker.State.Saving)
                return;

            // Find chunks to redraw
            GrowArray<int> _chunks = new GrowArray<int>(8);
            for (int i = 0; i < world.chunks.Length; i++)
            {
                if (world.chunks[i].Redraw_map)
                    _chunks.Add(i);
            }
            _chunks.Sort(SortChunks);

            // Start async
            for (int i = 0; i < _chunks.Count; i++)
            {
                int _i = i;
                // Each task gets order_id -1, so it is not cancelled by a later full redraw.
                ThreadWorker.Background_tasks.Add(() => RerenderChunk(_chunks[_i]), true);
            }

            redraw_map = false;
        }


        /// <summary> Redraws map chunk. </summary>
        public void RerenderChunk(int id, Microsoft.Xna.Framework.Color[] buffer = null, Microsoft.Xna.Framework.Color[] destination = null, int order_id = -1)
        {
            // A non-negative order_id ties the call to one full redraw. It is dropped as soon as a
            // newer request has started.
            if (disposed || (order_id >= 0 && order_id != last_request))
                return;

            if (WorldMaker.Saving == WorldMaker.State.Saving)
            {
                // Saving blocks map rendering. The flag makes RerenderInvalid retry, and the chunk
                // keeps its Redraw_map because the method returns before clearing it.
                redraw_map = true;
                return;
            }

            if (buffer == null)
                buffer = new Microsoft.Xna.Framework.Color[Chunk.chunk_size * Chunk.chunk_size * 4];

            if (destination == null)
                destination = new Microsoft.Xna.Framework.Color[buffer.Length * 4];


            for (int y = 0; y < Chunk.chunk_size; y++)
            {
                if (disposed || (order_id >= 0 && order_id != last_request))
                    return;

                // Each tile row spans two pixel rows with a stride of chunk_size·2. With
                // chunk_size 16, the tile at x 3, y 1 starts at 64 + 6 = 70.
                int start_index = y * Chunk.chunk_size * 4;
                int index = start_index;
                for (int x = 0; x < Chunk.chunk_size; x++)
                {
                    world.chunks[id].users[y * Chunk.chunk_size + x].DrawMap(buffer, index, Chunk.chunk_size * 2, null);
                    index += 2;
                }
            }

            // Translate to local rectangle
            Microsoft.Xna.Framework.Rectangle chunk_rectangle = new Microsoft.Xna.Framework.Rectangle(world.chunks[id].Map_texture_position, new Microsoft.Xna.Framework.Point(Chunk.chunk_size * 2));
            // The upload is deferred to the drawing thread. The request number is checked again
            // when it runs, so a finished chunk from a superseded redraw is not written.
            lock (actions)
                actions.Add(() =>
                {
                    if (order_id < 0 || order_id == last_request)
                    {
                        GraphicsWrap.SetData(texture.Texture, chunk_rectangle, buffer, 0, buffer.Length);
                    }
                });

            world.chunks[id].Redraw_map = false;
        }


        public void Dispose()
        {
            disposed = true;

            // The disposed flag set above makes running chunk renders stop at their next row
            // check. Pending background tasks are then flushed and cleared before the texture is
            // released.
            ThreadWorker.Background_tasks.Flush(true, Thread.CurrentThread.IsThreadPoolThread ? 1 : 0, () =>
            {
                GraphicsWrap.Flush(2, 2);
            });
            ThreadWorker.Background_tasks.Clear();

            texture?.Dispose();
        }


        void CompleteActions()
        {
            // The stopwatch measures this call only. It is reset on both exits.
            watch.Start();

            int i = 0;
            int checker = 10;
            while (i < actions.Count)
            {
                // Entries are taken under the lock, as workers may be appending to the list and
                // growing it meanwhile. Taken entries are nulled rather than removed, so the loop
                // can stop part way without shifting the list that workers append to.
                Action _action;
                lock (actions)
                {
                    _action = actions[i];
                    actions[i] = null;
                }
                if (_action != null)
                {
                    _action();
                    i++;

                    // The elapsed time is checked every 10 actions. Past 4 ms the method returns,
                    // and the entries already taken stay nulled, so the next call skips them.
                    if (--checker == 0)
                    {
                        checker = 10;
                        if (watch.ElapsedMilliseconds > 4)
                        {
                            watch.Reset();
                            return;
                        }
                    }
                }
                else
                    i++;
            }
            watch.Reset();

            // Entries appended by workers after the loop's last count check are run here under the
            // lock, before the list is emptied.
            lock (actions)
            {
                while (i < actions.Count)
                    actions[i++]();
                actions.Clear();
            }
        }

        void RerenderChunks(GrowArray<int> chunks, int from, int to, int order_id)
        {
            // The end index is clamped because the last batch of 32 may run past the chunk count.
            if (to > chunks.Count)
                to = chunks.Count;

            for (int i = from; i < to; i++)
            {
                RerenderChunk(chunks[i], null, null, last_request);
            }
        }

        void GetShape(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Camera camera, Microsoft.Xna.Framework.Color color, Microsoft.Xna.Framework.Point screen_size)
        {
            DrawSpriteSettings<VertexPositionColorTexture, DrawTexture> _map = GetMap(camera, color);
            layer.Add(_map);
        }

        DrawSpriteSettings<VertexPositionColorTexture, DrawTexture> GetMap(Camera camera, Microsoft.Xna.Framework.Color color)
        {
            DrawSpriteSettings<VertexPositionColorTexture, DrawTexture> _settings = new DrawSpriteSettings<VertexPositionColorTexture, DrawTexture>();

            // The four corners span the world size in world units and map to texture coordinates 0
            // to 1, so the whole texture covers the whole world.
            var global_center = new Microsoft.Xna.Framework.Vector3(-0.5f, 0, -0.5f);
            _settings.texture = texture;
            _settings.vert_lt = SpriteDirectional.GetVert(camera, global_center, 0, 0, color, 0, 0);
            _settings.vert_rt = SpriteDirectional.GetVert(camera, global_center, world.World_size.X, 0, color, 1, 0);
            _settings.vert_lb = SpriteDirectional.GetVert(camera, global_center, 0, world.World_size.Y, color, 0, 1);
            _settings.vert_rb = SpriteDirectional.GetVert(camera, global_center, world.World_size.X, world.World_size.Y, color, 1, 1);

            return _settings;
        }

        /// <summary>
        /// Doubles every pixel of a (2·chunk_size)² buffer into a 2×2 block of a destination twice
        /// as wide. For a pixel at x 1, y 0 with size 32, the writes go to 2, 3, 66 and 67.
        /// </summary>
        public static void ExpandBufferForDXT(Microsoft.Xna.Framework.Color[] buffer, Microsoft.Xna.Framework.Color[] destination)
        {
            int size = Chunk.chunk_size * 2, destination_size = size * 2;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int buffer_index = x + y * size;

                    int destination_index = x * 2 + y * 2 * destination_size;
                    destination[destination_index] = buffer[buffer_index];
                    destination[destination_index + 1] = buffer[buffer_index];
                    destination[destination_index + destination_size] = buffer[buffer_index];
                    destination[destination_index + destination_size + 1] = buffer[buffer_index];
                }
            }
        }

        /// <summary>
        /// Encodes a square of side chunk_size·4 as DXT1 and returns the encoded bytes. That side
        /// matches the destination produced by ExpandBufferForDXT.
        /// </summary>
        public static byte[] GetDXT1Bytes(Microsoft.Xna.Framework.Color[] buffer)
        {
            DXT1 _size = new DXT1(Chunk.chunk_size * 4, Chunk.chunk_size * 4);
            TextureData data = new TextureData(buffer, _size.Width, _size.Height);
            _size.Write(data, new Microsoft.Xna.Framework.Rectangle(0, 0, _size.Width, _size.Height), Microsoft.Xna.Framework.Point.Zero);
            return _size.Data;
        }


        #region Order tasks

        /// <summary>
        /// The chunk nearer to the camera's look-at point counts as smaller, which gives
        /// nearest-first order.
        /// </summary>
        bool SortChunks(int a, int b)
        {
            return GetChunkDistance(a) < GetChunkDistance(b);
        }

        float GetChunkDistance(int id)
        {
            return Microsoft.Xna.Framework.Vector3.Distance(Main.World.chunks[id].Global_vector_position_center, Main.World.camera.look_at_position);
        }

        #endregion
    }
}
