/*
 * A growable list of draw callbacks whose capacity is kept at a multiple of 64. Because it is a
 * struct, a copy shares the array with the original until either side grows. Clear only resets the
 * length, so earlier callbacks stay referenced until they are overwritten.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STVisual.Utility;
using System;

namespace Sweet_Transit.World
{
    public struct DrawActions
    {
        private Action<SpriteBatch, Vector2, int>[] array;
        private int length;

        public int Count => length;

        public DrawActions(int initial_size)
        {
            // Rounds the size up to a multiple of 64: 1 gives 64, 64 stays 64 and 65 gives 128. A
            // size of 0 gives an empty array, which the first Add grows to 64.
            array = new Action<SpriteBatch, Vector2, int>[(initial_size + 63) & ~63];
            length = 0;
        }

        public void Clear()
        {
            length = 0;
        }

        public void Add(Action<SpriteBatch, Vector2, int> action)
        {
            if (length == array.Length)
            {
                UpdateSize();
            }
            array[length++] = action;
        }

        private void UpdateSize()
        {
            // Grows by one block of 64; a full array of 64 becomes 128.
            var grown = new Action<SpriteBatch, Vector2, int>[(length + 64) & ~63];
            array.CopyTo(grown, 0);
            array = grown;
        }

        public Action<SpriteBatch, Vector2, int> this[int i]
        {
            // The index is not checked against Count. Slots past it may hold callbacks from before
            // Clear, or null.
            get => array[i];
        }
    }
}
