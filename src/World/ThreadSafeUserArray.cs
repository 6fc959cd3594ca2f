/*
 * Holds world users in a sparse array whose slots can be null, so indices stay stable as items
 * come and go. count is the number of non-null slots, and last marks where the next free-slot
 * search starts. Add, RemoveAt and the indexed Add keep both in step under a lock on the instance.
 * Most loops count non-null items and stop after count of them, skipping trailing empty slots.
 * Items can be updated inline or queued on ThreadWorker, drawn in several modes, and saved and
 * loaded with the count written before them.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STMG.Utility;
using STVisual.Threading;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.Threading;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World;

public class ThreadSafeUserArray<T> where T : WorldUser
{
    private T[] items;
    public int count;
    /// <summary>
    /// Lowest index a free slot may be at; slots below it are occupied, so Add need not rescan
    /// them.
    /// </summary>
    private int last;

    public int Capacity => items.Length;

    public ThreadSafeUserArray(int initial_count = 8) => items = new T[initial_count];
    public ThreadSafeUserArray(SavingHeader header, ReadingStream stream) : this() => SetData(header, stream, true);

    public T this[int i] => items[i];

    public int Add(T item)
    {
        lock (this)
        {
            // A full array doubles in size, keeping existing items at their indices.
            if (count == items.Length)
            {
                T[] temp = new T[items.Length * 2];
                items.CopyTo(temp, 0);
                items = temp;
            }

            while (last < items.Length)
            {
                if (items[last] == null)
                {
                    items[last] = item;
                    break;
                }
                last++;
            }

            count++;
            // Returns the slot index and moves last past it; with slots 0 and 1 filled and 2 free,
            // the item lands at 2, 2 is returned and last becomes 3.
            return last++;
        }
    }

    public void Add(T item, int id)
    {
        lock (this)
        {
            // An id past the end grows the array to twice the id, so id 20 on an 8-slot array
            // gives 40 slots.
            if (id >= items.Length)
            {
                T[] temp = new T[id * 2];
                items.CopyTo(temp, 0);
                items = temp;
            }
            // An occupied slot throws rather than being overwritten.
            if (items[id] != null) throw new Exception();
            items[id] = item;
            // last only moves when the placed slot is where the free-slot search would start.
            if (last == id) last++;
            count++;
        }
    }

    public void EnsureCapacity(int amount)
    {
        // Grows to exactly amount slots; unlike the Add methods it takes no lock.
        if (amount >= items.Length)
        {
            T[] temp = new T[amount];
            items.CopyTo(temp, 0);
            items = temp;
        }
    }

    public void RemoveAt(int i)
    {
        lock (this)
        {
            if (items[i] == null || count == 0) return;
            // Pulling last back to the freed slot lets the next Add reuse it.
            last = i < last ? i : last;
            items[i] = null;
            count--;
        }
    }

    public void Remove(T item)
    {
        // Matches by reference and removes only the first occurrence.
        for (int i = 0, a = 0; a < count; i++)
        {
            if (items[i] == null) continue;
            a++;
            if (items[i] == item)
            {
                RemoveAt(i);
                return;
            }
        }
    }

    public T Get(Func<T, bool> func)
    {
        for (int i = 0, a = 0; a < count; i++)
        {
            if (items[i] == null) continue;
            a++;
            if (func(items[i])) return items[i];
        }
        return null;
    }

    public G Get<G>() where G : T
    {
        for (int i = 0, a = 0; a < count; i++)
        {
            if (items[i] == null) continue;
            a++;
            if (items[i] is G g) return g;
        }
        return null;
    }

    public G Get<G>(float height) where G : T
    {
        for (int i = 0, a = 0; a < count; i++)
        {
            if (items[i] == null) continue;
            a++;
            // Needs both the type match and a position.Y at or above height.
            if (items[i] is G g && items[i].position.Y >= height) return g;
        }
        return null;
    }

    public void Update(bool invoke_thread = true)
    {
        for (int i = 0, a = 0; a < count; i++)
        {
            if (items[i] == null) continue;
            int _i = i;
            // The loop index is copied into _i so each queued lambda captures its own slot rather
            // than the shared loop variable.
            ThreadWorker.Tasks.Add(() => items[_i].Update(), invoke_thread);
            a++;
        }
    }

    public T GetRandom(int seed)
    {
        for (int i = 0; i < items.Length; i++)
        {
            // Starts at seed modulo the length and wraps, returning the first occupied slot found;
            // seed 10 on 8 slots starts at 2.
            int j = (i + seed) % items.Length;
            if (items[j] != null) return items[j];
        }
        return null;
    }

    public void Update(GrowArray<ActionReference> action_references)
    {
        action_references.EnsureCapacity(action_references.Count + count);
        for (int i = 0, a = 0; a < count; i++)
        {
            if (items[i] == null) continue;
            // After the first ten tasks are queued, ThreadWorker.Run(10) is called once before
            // queuing continues.
            if (a == 10) ThreadWorker.Run(10);
            int _i = i;
            // Tasks are queued with invoke false, and each returned reference is appended to
            // action_references, whose capacity was raised by count up front.
            action_references.AddUnchecked(ThreadWorker.Tasks.Add(() => items[_i].Update(), false));
            a++;
        }
    }

    public void UpdateSingleThread()
    {
        for (int i = 0, a = 0; a < count; i++)
        {
            if (items[i] == null) continue;
            items[i].Update();
            a++;
        }
    }

    public void UpdateSingleThreadFull()
    {
        // Scans every slot instead of stopping after count items.
        for (int i = 0; i < items.Length; i++)
        {
            if (items[i] == null) continue;
            items[i].Update();
        }
    }

    public void Invoke(Action<T> action)
    {
        for (int i = 0, a = 0; a < count; i++)
        {
            if (items[i] == null) continue;
            a++;
            action(items[i]);
        }
    }

    public T ReturnIf(Func<T, bool> condition)
    {
        for (int i = 0, a = 0; a < count; i++)
        {
            if (items[i] == null) continue;
            a++;
            if (condition(items[i])) return items[i];
        }
        return null;
    }

    public void InvokeThreaded(Action<T> action)
    {
        for (int i = 0, a = 0; a < count; i++)
        {
            if (items[i] == null) continue;
            a++;
            int _i = i;
            ThreadWorker.Tasks.Add(() => action(items[_i]), true);
        }
    }

    public void Draw(Camera camera, DrawSpriteCollectionLayers layers)
    {
        for (int i = 0, a = 0; a < count && i < items.Length; i++)
        {
            if (items[i] == null) continue;
            items[i].Draw(camera, layers);
            a++;
        }
    }

    public void Destroy()
    {
        for (int i = 0; i < items.Length; i++)
        {
            if (items[i] == null) continue;
            items[i].Destroy();
        }
    }

    public void DrawGhost(Camera camera, DrawSpriteCollectionLayers layers, Color color)
    {
        for (int i = 0, a = 0; a < count && i < items.Length; i++)
        {
            if (items[i] == null) continue;
            items[i].DrawGhost(camera, layers, color);
            a++;
        }
    }

    public void DrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
    {
        for (int i = 0, a = 0; a < count && i < items.Length; i++)
        {
            if (items[i] == null) continue;
            items[i].DrawBuildMode(camera, layers, build_id);
            a++;
        }
    }

    public void DrawUI(Camera camera, DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer)
    {
        for (int i = 0, a = 0; a < count && i < items.Length; i++)
        {
            if (items[i] == null) continue;
            items[i].DrawUI(camera, layer);
            a++;
        }
    }

    public void DrawCollisions(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Color color)
    {
        for (int i = 0, a = 0; a < count && i < items.Length; i++)
        {
            if (items[i] == null) continue;
            if (items[i] is ICollisionCheckUser user)
                user.DrawCollision(camera, layer, color);
            a++;
        }
    }

    public T GetFirst()
    {
        for (int i = 0; i < items.Length; i++)
        {
            if (items[i] == null) continue;
            return items[i];
        }
        return null;
    }

    public T GetLast()
    {
        for (int i = 0, a = 0; a < count; i++)
        {
            if (items[i] == null) continue;
            a++;
            // Returns the count-th non-null item, which is the occupied slot with the highest
            // index.
            if (a == count) return items[i];
        }
        return null;
    }

    public T GetByCount(int id)
    {
        for (int i = 0; i < items.Length; i++)
        {
            if (items[i] == null) continue;
            id--;
            // id is one-based: id 3 returns the third non-null item, and 0 or 1 return the first.
            if (id <= 0) return items[i];
        }
        return null;
    }

    public T GetFirstType(Type type)
    {
        for (int i = 0; i < items.Length; i++)
        {
            // Compares exact runtime types, so subclasses of type do not match.
            if (items[i] != null && type == items[i].GetType()) return items[i];
        }
        return null;
    }

    public void Clear()
    {
        if (count == 0) return;
        count = 0;
        last = 0;
        for (int i = 0; i < items.Length; i++)
        {
            if (items[i] != null)
            {
                // Each item is destroyed before its slot is cleared; ClearArray below clears slots
                // without calling Destroy.
                items[i].Destroy();
                items[i] = null;
            }
        }
    }

    public void ClearArray()
    {
        for (int i = 0, c = 0; c < count; i++)
        {
            if (items[i] == null) continue;
            c++;
            items[i] = null;
        }
        last = 0;
        count = 0;
    }

    public DynamicArray<R> GetDynamicArray<R>() where R : T, new()
    {
        DynamicArray<R> array = new DynamicArray<R>(8);
        for (int i = 0, c = 0; c < count; i++)
        {
            if (items[i] == null) continue;
            c++;
            array.Add((R)items[i]);
        }
        return array;
    }

    public void OnCreate(TileUser tile)
    {
        for (int i = 0, a = 0; a < count; i++)
        {
            if (items[i] == null) continue;
            a++;
            items[i].OnCreate(tile);
        }
    }

    public void CheckIfValid()
    {
        for (int i = 0; i < items.Length; i++)
        {
            // Invalid items are destroyed, but this method leaves their slots and count unchanged.
            if (items[i] != null && !items[i].CheckIfValid())
                items[i].Destroy();
        }
    }

    public T GetNext(int from)
    {
        // Steps forward from from, wrapping at the end, until an occupied slot is reached.
        do { from = ++from % items.Length; } while (items[from] == null);
        return items[from];
    }

    public void GetData(SavingHeader header, SavingStream stream)
    {
        // The count goes first so SetData knows how many items to read.
        stream += count;
        for (int i = 0, c = 0; c < count; i++)
        {
            if (items[i] == null) continue;
            items[i].GetData(header, stream);
            c++;
        }
    }

    public void GetDataCustom(SavingHeader header, SavingStream stream)
    {
        // Writes no count, so SetDataCustom must run over the same items in the same slot order.
        for (int i = 0, c = 0; c < count; i++)
        {
            if (items[i] == null) continue;
            items[i].GetDataCustom(header, stream);
            c++;
        }
    }

    public void SetData(SavingHeader header, ReadingStream stream, bool fill = false)
    {
        int size = stream;
        for (int i = 0; i < size; i++)
        {
            // Each item is built through T's public parameterless constructor via reflection.
            T item = (T)typeof(T).GetConstructor(Type.EmptyTypes).Invoke(null);
            item.SetData(header, stream);
            // Without fill each item is still read, so the stream advances past it, but the item
            // is not stored.
            if (fill) Add(item);
        }
    }

    public void SetDataCustom(SavingHeader header, ReadingStream stream)
    {
        for (int i = 0, c = 0; c < count; i++)
        {
            if (items[i] == null) continue;
            items[i].SetDataCustom(header, stream);
            c++;
        }
    }
}
