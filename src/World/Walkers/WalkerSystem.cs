/*
 * Runs a pool of walkers held in two parallel arrays indexed by slot: WalkerTransform holds the
 * position, target and valid flag, and WalkerData supplies each next target from the node system.
 * Add fills the first free slot under a lock, growing the arrays up to max. Update moves every
 * live walker each frame. At a fixed interval, it checks arrivals, gives walkers new targets, and
 * removes those whose path is finished, whose waiting has run out or whose user is gone. Remove
 * and Destroy free slots, and last marks where the free-slot search starts.
 */
using Microsoft.Xna.Framework;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Walkers;

public class WalkerSystem
{
    const float Update_time = 5 / 120f;
    const float Max_waiting_time = -300f;

    WalkingNodeSystem nodes;

    WalkerTransform[] transforms;
    WalkerData[] data;

    int count;
    int max;
    /// <summary>
    /// Every slot below last is occupied, because Add takes the first free slot from last and
    /// Remove lowers last to the freed slot. The scan in Add therefore always finds the lowest free
    /// slot.
    /// </summary>
    int last;
    float last_update;

    public int Count => count;
    public int Capacity => transforms.Length;

    public WalkerSystem(WalkingNodeSystem nodes, int max, int capacity)
    {
        if(max < 0)
            max = 0;

        if(max < capacity)
            capacity = max;

        this.max = max;
        this.nodes = nodes;
        transforms = new WalkerTransform[capacity];
        data = new WalkerData[capacity];
    }

    public void Update()
    {
        if(count == 0)
            return;

        lock(this)
        {
            //movement
            float pos_step = Main.World.time.Frame_speed * GameData.Defaults.walk_speed;
            last_update += Main.World.time.Frame_speed;
            // Movement is split into sub-steps of at most 3, so a total of 7 moves 3, then 3, then
            // 1, with every walker advancing in turn within each sub-step.
            for(int i = 0; i < pos_step; i += 3)
            {
                float step = 3;
                if(i + 3 > pos_step)
                    step = pos_step - i;

                // c counts live walkers, so the scan stops once count of them have been seen.
                for(int j = 0, c = 0; j < transforms.Length && c < count; j++)
                {
                    if(!transforms[j].valid)
                        continue;

                    if(data[j].user == null || data[j].user.destroyed)
                    {
                        Remove(j);
                        continue;
                    }

                    c++;

                    // A user with negative animation is treated as waiting and is not moved.
                    if(data[j].user.animation < 0)
                        continue;

                    transforms[j].Move(step);
                    data[j].user.SetPosition(transforms[j].position);
                }
            }

            // Arrivals are checked only once the Frame_speed values added since the last check
            // reach Update_time.
            if(last_update < Update_time)
                return;

            last_update = 0;
            // The arrival tolerance doubles when Frame_speed is above 4.
            float catch_factor = Main.World.time.Frame_speed > 4 ? 2 : 1;

            //reaching
            int start_count = count;
            for(int i = 0, c = 0; i < transforms.Length && c < start_count; i++)
            {
                if(!transforms[i].valid)
                    continue;

                if(data[i].user.animation < 0)
                {
                    // A waiting walker requests a new target at every check until its animation
                    // falls to -300 or below, and is then removed.
                    if(data[i].user.animation > Max_waiting_time)
                    {
                        transforms[i].target = data[i].GetNextTarget(nodes);
                        c++;
                    }
                    else
                        Remove(i);

                    continue;
                }

                if(transforms[i].Arrived(catch_factor))
                {
                    transforms[i].target = data[i].GetNextTarget(nodes);
                    // If the next target is also within tolerance, the path is taken as finished
                    // and the walker is removed.
                    if(transforms[i].Arrived(catch_factor))
                    {
                        Remove(i);
                        continue;
                    }
                }

                data[i].user.CheckIfNewTile();

                c++;
            }
        }
    }

    /// <summary>
    /// Reserves a slot and fills its position and first target, all under the lock.
    /// </summary>
    public void Add(Vector3 spawn, WorldUser target, PopWorkerEntity entity)
    {
        int id = -1;
        lock(this)
        {
            // Once max walkers exist, the new walker is dropped without notice.
            if(count == max)
                return;

            // ExtendCapacity caps the doubling at max; a capacity of 0 grows to 1.
            if(count == Capacity)
                ExtendCapacity(Capacity * 2);

            while(transforms[last].valid)
                last++;

            transforms[last].valid = true;
            count++;
            id = last++;

            data[id] = new WalkerData(spawn, target, entity);

            if(id != -1)
                Add(spawn, id);
        }
    }

    public void Add(WalkingNode spawn, WorldUser target, PopWorkerEntity entity)
    {
        int id = -1;
        lock(this)
        {
            if(count == max)
                return;

            if(count == Capacity)
                ExtendCapacity(Capacity * 2);

            while(transforms[last].valid)
                last++;

            transforms[last].valid = true;
            count++;
            id = last++;

            data[id] = new WalkerData(spawn, target, entity);

            if(id != -1)
                Add(spawn, id);
        }
    }

    public void Add(GrowArray<WalkingNode> path, PopWorkerEntity entity)
    {
        int id = -1;
        lock(this)
        {
            if(count == max)
                return;

            if(count == Capacity)
                ExtendCapacity(Capacity * 2);

            while(transforms[last].valid)
                last++;

            transforms[last].valid = true;
            count++;
            id = last++;

            data[id] = new WalkerData(path, entity);

            if(id != -1)
                Add(path, id);
        }
    }

    public void Remove(int id)
    {
        lock(this)
        {
            if(!transforms[id].valid)
                return;

            // Remove is also called from inside Update's lock, which works because C# locks are
            // reentrant for the thread that holds them.
            if(last > id)
                last = id;

            transforms[id].valid = false;
            data[id].Invalidate();
            count--;
        }
    }

    public void Destroy()
    {
        for(int i = 0, c = 0; i < transforms.Length && c < count; i++)
        {
            if(!transforms[i].valid)
                continue;

            transforms[i].valid = false;
            data[i].Invalidate();
        }
        count = 0;
        last = 0;
    }

    public void SetMax(int max)
    {
        // max can only be raised.
        if(this.max < max)
            this.max = max;
    }

    void Add(Vector3 spawn, int id)
    {
        transforms[id].valid = true;
        transforms[id].position = spawn;
        transforms[id].target = data[id].GetNextTarget(nodes);
    }

    void Add(WalkingNode spawn, int id)
    {
        transforms[id].valid = true;
        transforms[id].position = spawn.Position;
        transforms[id].target = data[id].GetNextTarget(nodes);
    }

    void Add(GrowArray<WalkingNode> path, int id)
    {
        transforms[id].valid = true;
        transforms[id].position = path.Last.Position;
        transforms[id].target = data[id].GetNextTarget(nodes);
    }

    void ExtendCapacity(int amount)
    {
        if(amount < 1)
            amount = 1;
        // A capacity beyond max is cut to max, and if that equals the current size, nothing is
        // reallocated.
        if(max < amount)
        {
            amount = max;
            if(amount == Capacity)
                return;
        }

        transforms = Extend(transforms, amount);
        data = Extend(data, amount);
    }

    T[] Extend<T>(T[] current, int amount)
    {
        T[] next = new T[amount];
        current.CopyTo(next, 0);
        return next;
    }
}
