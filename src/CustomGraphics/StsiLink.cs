/*
 * Tracks, for one sprite sheet file, which frames have a medium and a high resolution copy placed
 * in an atlas, and which dynamic sprites use them. Prepare reads the file header once and sizes
 * one slot array per resolution at frames times directions. A frame moves from Unloaded to InQueue
 * when a Load method registers a request with the handler, and to Loaded when an Assign method
 * stores its atlas rectangle. Cancelling returns it to Unloaded, and if it was Loaded, users first
 * reset that frame's quality.
 */
using Microsoft.Xna.Framework;
using STMG.Drawing;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.GameData;
using System;

namespace Sweet_Transit.CustomGraphics
{
    /// <summary>
    /// Links a sprite sheet to various dynamic sprites.
    /// </summary>
    public class StsiLink
    {
        #region Enums
        private enum LoadState
        {
            Unloaded,
            InQueue,
            Loaded
        }
        #endregion

        #region Structs
        private struct SpriteRectangle
        {
            public LoadState loaded;
            public AtlasRectangle rectangle;
            public Vector2 offset;
            /// <summary>
            /// The pixel size of the frame at this resolution; UpdateTexture reads a zero width on
            /// high_res frame 0 as sizes not yet read.
            /// </summary>
            public Point size;
        }
        #endregion

        #region Variables
        public int priority;
        public int load_requests;

        // Store rectangles for each frame.
        private SpriteRectangle[] med_res, high_res;

        private GrowArray<DynamicSprite> users;
        #endregion

        #region Properties
        public string Path { get; private set; }
        public string Path_medium { get; private set; }
        public SpriteLayer Layer { get; private set; }

        public int Users => users.Count;
        #endregion

        // Store the sheet path, rectangles and users.
        public StsiLink(string path, SpriteLayer layer, string path_medium)
        {
            Path = path;
            Path_medium = path_medium;
            Layer = layer;

            users = new GrowArray<DynamicSprite>(8);
            Prepare();
        }

        #region Registration
        /// <summary>
        /// Only the add is locked. Prepare then returns at once when the arrays already exist.
        /// </summary>
        public void Register(DynamicSprite user)
        {
            lock (this)
            {
                users.Add(user);
            }
            Prepare();
        }
        #endregion

        #region Data Management
        // Only call for initial load. Generates image when first needed.
        public bool UpdateTexture()
        {
            // If the texture was generated, the images are still loading.
            if (SpriteListTexture.Generate(this))
                return true;

            // If the rectangles aren't loaded fully, load them again.
            if (high_res[0].size.X == 0)
            {
                SpriteListTexture.UpdateSizes(this, false);
                // Medium sizes are read separately only when a medium file path was given.
                if(Path_medium != null)
                    SpriteListTexture.UpdateSizes(this, true);
            }
            return false;
        }

        #region Generate Array
        // Generate the rectangle arrays after parsing.
        private void Prepare()
        {
            lock (this)
            {
                if (med_res != null)
                    return;

                // Only frames and directions size the arrays; version, label and fps are read
                // because they come first in the header.
                ReadingStream reader = ReadingStream.GetSafe(Path);
                int version = reader;
                string label = reader;
                int frames = reader;
                int directions = reader;
                float fps = reader;

                // One slot per frame of each direction, so 8 frames and 4 directions give 32 slots
                // in each array.
                int count = frames * directions;
                med_res = new SpriteRectangle[count];
                high_res = new SpriteRectangle[count];
            }
        }
        #endregion

        /// <summary>
        /// Marks the frame Loaded with its atlas rectangle; unlike the Load methods, it takes no
        /// lock.
        /// </summary>
        public void AssignMedium(int frame, AtlasRectangle rectangle)
        {
            med_res[frame].rectangle = rectangle;
            med_res[frame].loaded = LoadState.Loaded;
        }
        public void AssignHigh(int frame, AtlasRectangle rectangle)
        {
            high_res[frame].rectangle = rectangle;
            high_res[frame].loaded = LoadState.Loaded;
        }

        /// <summary>
        /// Passes the needed downscale and the handler to each registered user.
        /// </summary>
        public void UpdateUsers(byte downscale_needed, DynamicSpriteHandler handler)
        {
            for(int a = 0; a < Users; a++)
            {
                users[a].Update(downscale_needed, handler);
            }
        }
        #endregion

        #region Load
        /// <summary>
        /// Under the lock, only an Unloaded frame is marked InQueue, so repeated calls register one
        /// request per frame, and the handler call runs outside the lock. Medium requests pass 2
        /// and high requests pass 1.
        /// </summary>
        public void LoadMedium(int frame, DynamicSpriteHandler handler)
        {
            lock (this)
            {
                if (med_res[frame].loaded != LoadState.Unloaded)
                    return;
                med_res[frame].loaded = LoadState.InQueue;
            }
            handler.RegisterRequest(this, 2, frame);
        }
        public void LoadHigh(int frame, DynamicSpriteHandler handler)
        {
            lock (this)
            {
                if (high_res[frame].loaded != LoadState.Unloaded)
                    return;
                high_res[frame].loaded = LoadState.InQueue;
            }
            handler.RegisterRequest(this, 1, frame);
        }

        /// <summary>
        /// Returns without change before the arrays exist or when frame is past the end. Whatever
        /// its state, the frame ends Unloaded, so it can be requested again.
        /// </summary>
        internal void CancelMediumLoad(int frame)
        {
            if (med_res == null || frame >= med_res.Length)
                return;
            if (med_res[frame].loaded == LoadState.Loaded)
                for (int a = 0; a < users.Count; a++)
                    users[a].ResetQuality(frame);
            med_res[frame].loaded = LoadState.Unloaded;
        }
        internal void CancelHighLoad(int frame)
        {
            if (high_res == null || frame >= high_res.Length)
                return;
            if (high_res[frame].loaded == LoadState.Loaded)
                for (int a = 0; a < users.Count; a++)
                    users[a].ResetQuality(frame);
            high_res[frame].loaded = LoadState.Unloaded;
        }
        #endregion

        #region Getters
        public bool MediumLoaded(int frame)
        {
            return med_res[frame].loaded == LoadState.Loaded;
        }
        public bool HighLoaded(int frame)
        {
            return high_res[frame].loaded == LoadState.Loaded;
        }
        public AtlasRectangle GetMedium(int frame)
        {
            return med_res[frame].rectangle;
        }
        public AtlasRectangle GetHigh(int frame)
        {
            return high_res[frame].rectangle;
        }

        /// <summary>
        /// The medium size is half the high size by integer division, so 33 by 20 gives 16 by 10;
        /// SetSizeMedium can overwrite it.
        /// </summary>
        public void SetSize(int frame, int width, int height)
        {
            high_res[frame].size = new Point(width, height);
            med_res[frame].size = new Point(width / 2, height / 2);
        }

        public void SetSizeMedium(int frame, int width, int height)
        {
            med_res[frame].size = new Point(width, height);
        }

        public Point GetSizeHigh(int frame)
        {
            return high_res[frame].size;
        }

        public Point GetSizeMedium(int frame)
        {
            return med_res[frame].size;
        }
        #endregion

        // Check users and update their sprites.
        public void Reload()
        {
            for(int a = 0; a < users.Count; a++)
            {
                users[a].ReloadStsi();
            }
        }
    }
}
