/*
 * Keeps one TrainLink per train, counting how many of that train's wagons were added. Add and
 * Remove change the counts under a lock on the collection. Draw draws every train whose link is
 * still valid, and slots freed by Remove are reused through the last index.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using System;

namespace Sweet_Transit.World
{
    public struct TrainLink
    {
        public User.Train Train { readonly get; private set; }

        public bool Valid => count > 0;

        /// <summary>
        /// Number of wagons of Train currently added; the link stays valid while this is above
        /// zero.
        /// </summary>
        private ushort count;

        public TrainLink(User.Train train)
        {
            Train = train;
            count = 1;
        }

        public void Add() => count++;
        ///<returns>true if this <see langword="struct"/> is not valid</returns>
        public bool Remove() => --count == 0;
    }

    public class TrainLinkCollection
    {
        private TrainLink[] items;
        
        //saves the latest occupied index to iterate from in <see cref="Add(WagonUser)"/> if no valid index is after the latest occupied index
        private ushort last;
        //amount of initiated indices
        private ushort count;

        public int Count => count;

        public TrainLinkCollection() => items = new TrainLink[2];

        public void Add(User.WagonUser wagon) 
        {
            lock(this) 
            {
                ushort count = 0;

                // The array can contain gaps, so the scan counts valid entries and stops once it
                // has seen all of them; the local count hides the field of the same name.
                for (ushort i = 0; count < this.count; i++)
                    //search target
                    if (items[i].Valid) 
                    {
                        count++;
                        if (items[i].Train == wagon.parent) 
                        {
                            items[i].Add();
            
                            return;
                        }
                    }
                AddNew(wagon);
            }
        }
        private void AddNew(User.WagonUser wagon) 
        {
            //if (array is full)
            if (items.Length == count) 
            {
                // When the array is full every slot is valid, so the first free slot after
                // doubling is index count: a full array of 2 grows to 4, and the new link goes to
                // index 2.
                TrainLink[] old = new TrainLink[items.Length * 2];
                items.CopyTo(old, 0);
                items = old;
                items[count] = new(wagon.parent);
                last = count;

                count++;
                return;
            }
            //else
            while (items[last].Valid)
                last++;
            items[last] = new(wagon.parent);
            last++;

            count++;
        }
        public void Remove(User.WagonUser wagon)
        {
            lock(this) 
            {
                ushort count = 0;

                for (ushort i = 0; count < this.count; i++)
                    //search target
                    if (items[i].Valid) 
                    {
                        count++;
                        if (items[i].Train == wagon.parent) 
                        {
                            if (items[i].Remove()) 
                            {
                                this.count--;
                                // Moves last back to the freed slot when it lies earlier: removing
                                // the link at index 1 while last is 3 lets the next AddNew reuse
                                // index 1.
                                last = i < last ? i : last;
                            }
                            
                            return;
                        }
                    }
            }
        }

        /// <summary>
        /// Reads under the same lock used by Add and Remove.
        /// </summary>
        public void Draw(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer)
        {
            lock(this) 
            {
                ushort count = 0;

                for (ushort i = 0; count < this.count; i++)
                    if (items[i].Valid) 
                    {
                        count++;
                        items[i].Train.DrawMap(camera, layer);
                    }
            }
        }
    }
}
