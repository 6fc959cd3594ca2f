/*
 * Reorders sprite entries inside a drawing layer's array, using each entry's buffer value as a
 * DrawFlag. Sort walks each start/end pair of index ranges. Entries with buffer 3 are remembered
 * as the latest bridge. Buffer 6 entries go through MoveTrainAboveBridge, and other entries with
 * buffer 4 or more go through MoveTrainBellowBridge. Either method may move the entry beside a
 * horizontally overlapping buffer-3 entry and then pull nearby entries flagged 2 or 1 next to it.
 * MoveAbove and MoveBellow shift entries one slot and patch every tracked index field, so the walk
 * stays consistent. One sorter serves all ranges, so its cursor fields carry over between ranges.
 */
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STVisual.Utility;

namespace Sweet_Transit.CustomGraphics.Drawing
{
    public class DrawFlagSorter
    {
        /// <summary>
        /// Index of the most recent buffer-3 entry passed by the walk, or -1 before any;
        /// MoveTrainBellowBridge scans backward from here.
        /// </summary>
        private int last_bridge = -1;
        /// <summary>
        /// Last overlapping bridge found by the forward scan; it keeps its value between trains and
        /// is only acted on while it lies ahead of pos.
        /// </summary>
        private int next_found_bridge = -1;
        private readonly DynamicArray<DrawSpriteSettings<VertexPositionColorTexture, DrawTexture>> items;
        /// <summary>
        /// Forward scan cursor of MoveTrainAboveBridge; it is reset only when it falls behind pos,
        /// so entries already scanned are not scanned again for the next train.
        /// </summary>
        private int next_bridge;
        private int pos;
        private readonly float zoom;

        private DrawFlagSorter(DynamicArray<DrawSpriteSettings<VertexPositionColorTexture, DrawTexture>> items, float zoom)
        {
            this.items = items;
            this.zoom = zoom;
        }

        /// <summary>
        /// ranges holds exclusive start/end pairs; for example [0, 10, 25, 40] walks indices 0 to 9
        /// and then 25 to 39.
        /// </summary>
        public static void Sort(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, float zoom, STVisual.Utility.GrowArray<int> ranges)
        {
            DrawFlagSorter sorter = new(layer.GetArray(), zoom);
            for (int i = 0; i < ranges.Count; i += 2)
            {
                sorter.Sort(ranges[i], ranges[i + 1]);
            }
        }

        private void Sort(int start, int end)
        {
            if (items.Count <= 1)
            {
                return;
            }

            pos = start;
            while (pos < end)
            {
                // Moved entries get buffer 0, so once an entry is relocated it no longer counts as
                // a bridge or as a train.
                if (items[pos].buffer == 3)
                {
                    last_bridge = pos;
                }
                else if (items[pos].buffer >= 4)
                {
                    if (items[pos].buffer == 6)
                    {
                        MoveTrainAboveBridge();
                    }
                    else
                    {
                        MoveTrainBellowBridge();
                    }
                }

                // The move helpers adjust pos, so this increment lands on the next entry that has
                // not been visited.
                pos++;
            }
        }

        private void MoveTrainAboveBridge()
        {
            if (next_bridge < pos)
            {
                next_bridge = pos + 1;
            }

            // The search window reaches 80 * zoom past the train, and bridges may miss it
            // horizontally by up to 20 * zoom; at zoom 0.5 these are 40 and 10.
            float end = items[pos].sort_position + 80 * zoom;
            float offset = 20 * zoom;
            while (next_bridge < items.Count && items[next_bridge].sort_position < end)
            {
                if (items[next_bridge].buffer == 3)
                {
                    if (items[next_bridge].vert_lt.Position.X - offset < items[pos].vert_rt.Position.X && items[next_bridge].vert_rt.Position.X + offset > items[pos].vert_lt.Position.X)
                    {
                        next_found_bridge = next_bridge;
                    }
                }

                next_bridge++;
            }

            // MoveAbove puts the train at the bridge's old index and slides the bridge back one
            // slot. It also decrements next_found_bridge onto the bridge, so the increment then
            // points it at the train.
            if (next_found_bridge > pos)
            {
                MoveAbove(next_found_bridge, pos, false);
                next_found_bridge++;
                MoveUnderTrains(next_found_bridge, 2);
            }
            else
            {
                MoveUnderTrains(pos, 2);
            }
        }

        private void MoveTrainBellowBridge()
        {
            // Bridges are looked for from the train's sort position back to this limit. At zoom 1
            // that is 30 units, or 63 for buffer 5 because of the extra 30 * 1.1.
            float top = items[pos].sort_position - 30 * zoom;
            if (items[pos].buffer == 5)
            {
                top -= 30 * zoom * 1.1f;
            }

            int found_bridge = -1;
            // Walking backward, each match overwrites found_bridge, so the lowest-index
            // overlapping bridge inside the limit wins.
            for (int i = last_bridge; i >= 0; i--)
            {
                if (items[i].sort_position <= top)
                {
                    break;
                }

                if (items[i].buffer == 3)
                {
                    if (items[i].vert_lt.Position.X - 5 * zoom < items[pos].vert_rt.Position.X && items[i].vert_rt.Position.X + 5 * zoom > items[pos].vert_lt.Position.X)
                    {
                        found_bridge = i;
                    }
                }
            }

            if (found_bridge != -1)
            {
                // The train takes the bridge's index and the bridge moves right after it.
                MoveBellow(found_bridge, pos, false);
                MoveUnderTrains(found_bridge, 1);
            }
            else
            {
                MoveUnderTrains(pos, 1);
            }
        }

        /// <summary>
        /// Gathers entries whose buffer equals flag and which CanSort accepts against the train. It
        /// looks 50 * zoom back and 30 * zoom ahead in sort position. Earlier matches are placed
        /// just before the train and later ones at the train's slot, with the train pushed after
        /// them. At the end, the train copies the sort position of the entry before it.
        /// </summary>
        private void MoveUnderTrains(int train, byte flag)
        {
            int find = train - 1;
            float range = items[train].sort_position - 50 * zoom;
            // The backward scan stops before index 0, so the first entry is never pulled.
            while (find > 0 && items[find].sort_position > range)
            {
                if (items[find].buffer == flag)
                {
                    if (CanSort(find, train))
                    {
                        // Entries between find and the train slide back one, so the train keeps
                        // its index and find-- reaches the next unchecked entry.
                        MoveAbove(train - 1, find);
                    }
                }

                find--;
            }

            find = train + 1;
            range = items[train].sort_position + 30 * zoom;
            while (find < items.Count && items[find].sort_position < range)
            {
                if (items[find].buffer == flag)
                {
                    if (CanSort(find, train))
                    {
                        MoveBellow(train, find);
                        // MoveBellow pushed the train one slot later, so its index is advanced to
                        // keep pointing at it.
                        train++;
                    }
                }

                find++;
            }

            if (train > 0)
            {
                items[train].sort_position = items[train - 1].sort_position;
            }
        }

        /// <summary>
        /// Moves the entry at what back to index pos and shifts pos through what-1 up by one. The
        /// moved entry's buffer is cleared, and with apply_sort it takes the sort position of the
        /// entry that was at pos.
        /// </summary>
        private void MoveBellow(int pos, int what, bool apply_sort = true)
        {
            DrawSpriteSettings<VertexPositionColorTexture, DrawTexture> what_value = items[what];
            what_value.buffer = 0;
            for (int i = what; i > pos; i--)
            {
                items[i] = items[i - 1];
            }

            if (apply_sort)
            {
                what_value.sort_position = items[pos].sort_position;
            }

            items[pos] = what_value;

            // Any tracked index in the shifted span moves up with its entry.
            if (this.pos >= pos && this.pos < what)
            {
                this.pos++;
            }

            if (last_bridge >= pos && last_bridge < what)
            {
                last_bridge++;
            }

            if (next_bridge >= pos && next_bridge < what)
            {
                next_bridge++;
            }

            if (next_found_bridge >= pos && next_found_bridge < what)
            {
                next_found_bridge++;
            }
        }

        /// <summary>
        /// Moves the entry at what forward to index pos, shifting what+1 through pos back by one.
        /// Otherwise it follows the same buffer and sort rules as MoveBellow.
        /// </summary>
        private void MoveAbove(int pos, int what, bool apply_sort = true)
        {
            DrawSpriteSettings<VertexPositionColorTexture, DrawTexture> what_value = items[what];
            what_value.buffer = 0;
            for (int i = what; i < pos; i++)
            {
                items[i] = items[i + 1];
            }

            if (apply_sort)
            {
                what_value.sort_position = items[pos].sort_position;
            }

            items[pos] = what_value;

            // Indices from what through pos step back one. For this.pos this lets the outer loop's
            // pos++ land on the entry that slid into its slot.
            if (this.pos >= what && this.pos <= pos)
            {
                this.pos--;
            }

            if (last_bridge >= what && last_bridge <= pos)
            {
                last_bridge--;
            }

            if (next_bridge >= what && next_bridge <= pos)
            {
                next_bridge--;
            }

            if (next_found_bridge >= what && next_found_bridge <= pos)
            {
                next_found_bridge--;
            }
        }

        /// <summary>
        /// Formats flag, sort position and the midpoint between vert_lb and vert_lt Y, each
        /// truncated to one decimal; 12.37 becomes 12.3.
        /// </summary>
        private string Info(DrawSpriteSettings<VertexPositionColorTexture, DrawTexture> settings)
        {
            float height = (settings.vert_lt.Position.Y - settings.vert_lb.Position.Y) / 2f + settings.vert_lb.Position.Y;
            height = (int)(height * 10) / 10f;
            return $"f.{(DrawFlag)settings.buffer} s.{(int)(settings.sort_position * 10) / 10f} y.{height}";
        }

        /// <summary>
        /// True when a's horizontal midpoint lies strictly inside b's X span, a's vert_lt is above
        /// b's vert_lb in Y, and a's vert_lb Y lies past the point 70% of the way from b's vert_lb
        /// Y to its vert_lt Y.
        /// </summary>
        private bool CanSort(int a, int b)
        {
            float x = (items[a].vert_lt.Position.X - items[a].vert_rt.Position.X) * 0.5f + items[a].vert_rt.Position.X;
            if (x < items[b].vert_rt.Position.X && x > items[b].vert_lt.Position.X && items[a].vert_lt.Position.Y < items[b].vert_lb.Position.Y)
            {
                // For example, b with vert_lb Y 100 and vert_lt Y 0 gives 30, so a with vert_lb Y
                // 40 passes.
                x = (items[b].vert_lt.Position.Y - items[b].vert_lb.Position.Y) * 0.7f + items[b].vert_lb.Position.Y;
                return items[a].vert_lb.Position.Y > x;
            }

            return false;
        }
    }
}
