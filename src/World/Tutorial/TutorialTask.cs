/*
 * Wraps a completion check with either fixed text or a text function. Update polls the check until
 * it first returns true; after that Finished stays set and the check is no longer called.
 */
using System;

namespace Sweet_Transit.World.Tutorial
{
    /// <summary>
    /// A simple Tutorial's Task
    /// </summary>
    public class TutorialTask
    {
        public string Text { get; private set; }
        public Func<string> Text_func { get; private set; }
        public bool Finished { get; private set; }

        private Func<bool> task;

        public TutorialTask(string text, Func<bool> task)
        {
            this.Text = text;
            this.task = task;
        }

        public TutorialTask(Func<string> text, Func<bool> task)
        {
            this.Text_func = text;
            this.task = task;
        }

        public void Update()
        {
            if (Finished)
            {
                return;
            }

            Finished = task();
        }
    }
}
