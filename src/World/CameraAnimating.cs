/*
 * Plays a camera path through a list of named target positions, moving the world camera's look-at
 * point and zoom from one target to the next along an ease-in-out curve. TryPlay starts from the
 * camera's current position and zoom and stops tracking. Update advances the path each frame until
 * Escape is pressed or the last target is reached.
 */
using static STMG.UI.Keyframe;
using STMG.Utility;
using STVisual.Utility;

namespace Sweet_Transit.World
{
    public class CameraAnimating
    {
        public GrowArray<TargetPosition> Positions { get; private set; }

        bool playing;

        int id;
        TargetPosition from;
        /// <summary>
        /// Time spent in the current segment, advanced by tick_speed / 60 per Play call.
        /// </summary>
        float time;

        public CameraAnimating()
        {
            Positions = new GrowArray<TargetPosition>(8);
        }

        public void Update()
        {
            if (playing)
            {
                if (Main.keys.Escape(KeyState.Process))
                {
                    playing = false;
                    Stop();
                    return;
                }

                Play();
            }
        }

        public bool TryPlay()
        {
            // An empty list does not start playback and returns false.
            if (Positions.Count == 0) return false;

            playing = true;
            time = 0;

            id = 0;
            // The starting point is the camera's current state, so the first segment moves from
            // there to the first target.
            from = new (Main.World.camera.look_at_position, Main.World.camera.Zoom, "");
            Main.World.camera.tracking = null;

            return true;
        }
        public void Play()
        {
            // At tick speed 1 each call adds 1/60, so a target with the default time of 5 takes
            // 300 calls.
            time += (Main.World.time.tick_speed / 60.0f);

            float progress = time / Positions[id].time;
            if (progress >= 1.0f)
            {
                // Finishing the last target ends playback.
                if (id == Positions.Count - 1)
                {
                    Stop();
                    return;
                }
                else
                {
                    time = 0;
                    // The target just reached becomes the start of the next segment, and time
                    // restarts at 0.
                    from = Positions[id];
                    id++;

                    progress = time / Positions[id].time;
                }
            }

            progress = EaseInOut.Invoke(progress);
            // Linear blend of position and zoom by the eased progress; 0 gives the segment start
            // and 1 the target.
            Main.World.camera.look_at_position = (from.position * (1.0f - progress)) + (Positions[id].position * progress);
            Main.World.camera.Zoom = (from.zoom * (1.0f - progress)) + (Positions[id].zoom * progress);
        }
        public void Stop()
        {
            playing = false;
            time = 0;
            id = 0;
        }

        public class TargetPosition
        {
            public string Name { get; private set; }
            public Microsoft.Xna.Framework.Vector3 position;
            public float zoom;
            public float time;

            public TargetPosition(Microsoft.Xna.Framework.Vector3 position, float zoom, string name)
            {
                this.position = position;
                this.zoom = zoom;
                Name = name;

                // Every new target defaults to a duration of 5 time units.
                time = 5;
            }
        }
    }
}
