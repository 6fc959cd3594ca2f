/*
 * Tracks loading progress as finished stages plus an even share of the current stage. DoProgress
 * locks so parallel part reports add up. The status text raises OnProgressInfoChange only when it
 * changes, and WaitForNotQuite polls the quite flag.
 */
using System;
using System.Threading;

namespace Sweet_Transit.GameData
{
    public class LoadInfo
    {
        public string Progress_info { get; private set; }
        public float Progress
        {
            get
            {
                // Example: done 0.2, step 0.5, parts 4 and parts_done 2 give 0.2 + 0.125 * 2 =
                // 0.45. The constructor sets parts to 1, which keeps this finite before
                // PrepareProgress.
                return progress_done + ((progress_step / progress_parts) * progress_parts_done);
            }
        }
        private float progress_done;
        private float progress_step;
        private int progress_parts;
        private int progress_parts_done;

        public Action dispose;

        public bool quite = true;

        public LoadInfo()
        {
            Progress_info = "";
            progress_parts = 1;
        }

        public void SetProgressDone(float value)
        {
            progress_done = value;
        }

        public void SetProgressInfo(string value)
        {
            if(Progress_info == value)
            {
                return;
            }
            Progress_info = value;
            OnProgressInfoChange?.Invoke();
        }

        public void PrepareProgress(float step, int parts)
        {
            // Credits the previous stage in full, however many of its parts were reported.
            progress_done += progress_step;
            progress_step = step;
            progress_parts = parts;
            progress_parts_done = 0;
        }

        public void DoProgress(int parts)
        {
            lock (this)
            {
                progress_parts_done += parts;
            }
        }

        public void WaitForNotQuite()
        {
            while (quite)
            {
                Thread.Sleep(1);
            }
        }

        public event Action OnProgressChange;
        public event Action OnProgressInfoChange;
    }
}
