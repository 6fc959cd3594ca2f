/*
 * Simulates an animal that wanders inside the plantation it belongs to and registers itself in the
 * dynamic object list of whichever tile it stands on. Each Update runs a small state machine.
 * Walking spends a distance budget held in animation_time along one of eight directions. When the
 * budget runs out, a pseudo-random value either picks a new direction or starts the idle sequence:
 * the transition is played forward, the animal idles for ten idle loops, and the same transition
 * is played backward before walking resumes. Steps are kept on tiles of the parent's factory, and
 * animals ahead on the same tile block the step. The animal is destroyed once its parent is gone
 * or its tile no longer belongs to the parent's plantation.
 */
using Microsoft.Xna.Framework;
using STMG.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.CustomGraphics;

namespace Sweet_Transit.World.User;

public class AnimalUser : WorldUser
{
    const float Arrival_threshold = .7f;
    public const float Collision_dist = 0.35f;

    public PlantationUser Parent {get; private set;}
    AnimalEntity entity;
    float animation = 0;
    byte direction = 0;
    byte move_direction;
    /// <summary>
    /// While walking, this is the distance left to travel in move_direction; while idling, it is
    /// the idle time left.
    /// </summary>
    float animation_time;

    State state;

    /// <summary>
    /// Even indices are unit steps along the X and Z axes; odd indices are diagonals with
    /// components of 0.5.
    /// </summary>
    readonly Vector2[] Move_directions = {new Vector2(1, 0), new Vector2(0.5f, 0.5f), new Vector2(0, 1), new Vector2(-0.5f, 0.5f), new Vector2(-1, 0), new Vector2(-0.5f, -0.5f), new Vector2(0, -1), new Vector2(0.5f, -0.5f)};

    public override EntityWithCost Cost_entity => null;

    enum State {Walking, TransitionToIdle, TransitionFromIdle, Idling}

    public AnimalUser(Vector3 position, AnimalEntity entity, PlantationUser parent) : base(position, WorldChunkHandler.GetUser(position))
    {
        Parent = parent;
        this.entity = entity;
        id = tile.dynamic_objects.Add(this);
    }

    protected override void DoDraw(Camera camera, CustomGraphics.Drawing.DrawSpriteCollectionLayers layers)
    {
        // Walk frames are the default. Both transitions share the IdleTransition sprite, which is
        // played backward when leaving idle.
        int anim = entity.Walk.Sprite.GetAnimationFrame(animation);
        CustomGraphics.Drawing.IDrawSpriteEntity sprite = entity.Walk.GetDrawSprite(anim, direction, ChunkDrawHelper.direction_sprite);
        switch(state)
        {
            default:
            break;

            case State.TransitionToIdle:
            case State.TransitionFromIdle:
            anim = entity.IdleTransition.Sprite.GetAnimationFrame(animation);
            sprite = entity.IdleTransition.GetDrawSprite(anim, direction, ChunkDrawHelper.direction_sprite);
            break;

            case State.Idling:
            anim = entity.Idle.Sprite.GetAnimationFrame(animation);
            sprite = entity.Idle.GetDrawSprite(anim, direction, ChunkDrawHelper.direction_sprite);
            break;
        }
        sprite.Draw(layers, camera.WorldToScreen(position), Color.White, 23, 8, 5, camera.Zoom, 0, CustomGraphics.Drawing.DrawFlag.None);
    }

    protected override void DoDrawBuildMode(Camera camera, CustomGraphics.Drawing.DrawSpriteCollectionLayers layers, Build.BuildID build_id)
    {
    }

    public override bool CheckIfValid()
    {
        return !entity.Dummy;
    }

    /// <summary>
    /// id is the slot in the current tile's list, so the old slot is freed before the animal joins
    /// the new tile's list and gets a new slot.
    /// </summary>
    public void CheckIfNewTile()
    {
        TileUser u = WorldChunkHandler.GetUser(position);
        if(u == tile)
            return;

        tile.dynamic_objects.RemoveAt(id);
        tile = u;
        id = tile.dynamic_objects.Add(this);
    }

    public override void Update()
    {
        if(destroyed)
            return;

        base.Update();

        // The animal lives only while its parent exists and its tile is locked by a plantation
        // with the parent's Id_factory. Otherwise, destruction is queued on remove_tasks instead
        // of being done in the middle of the update.
        if(!Parent.destroyed && tile != null && tile.objects.Locked is PlantationUser p && p.Id_factory == Parent.Id_factory)
        {
            if(Main.World.state == GameWorld.State.Play)
                UpdateState();
        }
        else if(!destroyed)
            Main.World.remove_tasks.Add(() => Destroy(), true);
    }

    void UpdateState()
    {
        switch(state)
        {
            default:
            return;

            case State.Walking:
            UpdateMove();
            return;

            case State.TransitionToIdle:
            UpdateTransitionToIdle();
            return;

            case State.TransitionFromIdle:
            UpdateTransitionFromIdle();
            return;

            case State.Idling:
            UpdateIdle();
            return;
        }
    }

    void UpdateMove()
    {
        if(NeedsToMove())
            Move();
        else
            GetNewDirection();
    }

    bool NeedsToMove()
    {
        return animation_time > 0;
    }

    void GetNewDirection()
    {
        // A value mixed from position and game time plays the role of a random number. For
        // example, 450 gives 450 % 256 = 194, so walking continues in direction 450 % 8 = 2, the
        // +Z vector. A remainder above 200 starts the idle transition instead.
        int rand = (int)(position.Z * 24.2f + position.X * 24.2f + Main.World.time.Second_gametime * 179.21);
        if(rand % 256 > 200)
        {
            state = State.TransitionToIdle;
            animation = 0;
            animation_time = 0;
            return;
        }

        // The budget is wrapped below 10 and raised to at least 2: X 3 and Z 1 give 8.6, while X
        // 0.5 and Z 0 give 2.
        animation_time = (position.X * 2.4f + position.Z * 1.4f) % 10;
        if(animation_time < 2)
            animation_time = 2;

        move_direction = (byte)(rand % Move_directions.Length);
    }

    void Move()
    {
        Vector3 pos = GetNewPos();
        pos = Collide(pos);
        SetPosition(pos);
        CheckIfNewTile();
    }

    Vector3 GetNewPos()
    {
        // The step is cut to the remaining budget. With 0.01 left and a step of 0.02, the animal
        // moves 0.01, the budget reaches 0, and the next update picks a new direction.
        float step = entity.Walk_speed * Main.World.time.Frame_speed;
        if(step > animation_time)
        {
            step = animation_time;
            animation_time = 0;
        }
        else
            animation_time -= step;

        Vector3 step_pos = new Vector3(Move_directions[move_direction].X * step, 0, Move_directions[move_direction].Y * step) + position;
        TileUser users_next_tile = WorldChunkHandler.GetUser(step_pos);
        if(users_next_tile.objects.Locked is PlantationUser)
        {
            // The point half a unit ahead must belong to the parent's Factory; otherwise the
            // animal turns 45 degrees and stays where it is for this update.
            PlantationUser? pu = WorldChunkHandler.GetUser(new Vector3(Move_directions[move_direction].X, 0, Move_directions[move_direction].Y) * 0.5f + position).objects.Locked as PlantationUser;
            if(pu == null || pu.Factory != Parent.Factory)
            {
                move_direction = (byte)((move_direction + 1)%Move_directions.Length);
                return position;
            }
            //2
            else if(!(users_next_tile.ConnectionLeft.objects.Locked is PlantationUser) && Vector3.Distance(users_next_tile.ConnectionLeft.Position, position) < Arrival_threshold)
            {
                move_direction = 2;
            }
            //6
            else if(!(users_next_tile.ConnectionRight.objects.Locked is PlantationUser) && Vector3.Distance(users_next_tile.ConnectionRight.Position, position) < Arrival_threshold)
            {
                move_direction = 6;
            }
            //4
            else if(!(users_next_tile.ConnectionTop.objects.Locked is PlantationUser) && Vector3.Distance(users_next_tile.ConnectionTop.Position, position) < Arrival_threshold)
            {
                move_direction = 4;
            }
            //0
            else if(!(users_next_tile.ConnectionBottom.objects.Locked is PlantationUser) && Vector3.Distance(users_next_tile.ConnectionBottom.Position, position) < Arrival_threshold)
            {
                move_direction = 0;
            }
        }
        else
            return Parent.position;

        return step_pos;
    }

    Vector3 Collide(Vector3 pos)
    {
        if(position == pos)
            return pos;

        Vector3 movement = pos - position;
        movement.Normalize();

        // Only other animals on this tile can block, and only those within about 60 degrees of the
        // heading, where the dot product of the unit vectors is 0.5 or more.
        if(tile.dynamic_objects.count > 1)
        {
            for(int i = 0; i < tile.dynamic_objects.Capacity; i++)
            {
                if(!(tile.dynamic_objects[i] is AnimalUser u) || u == this)
                    continue;

                Vector3 dir = u.position - position;
                dir.Normalize();
                if(Vector3.Dot(movement, dir) < 0.5f)
                    continue;

                if(Vector3.Distance(u.position, pos) < Collision_dist)
                {
                    // A blocked animal stays put and loses 0.25 of its budget, so a lasting
                    // blockage soon leads to a new direction.
                    animation_time -= 0.25f;
                    return position;
                }
            }
        }

        return pos;
    }

    public void SetPosition(Vector3 position)
    {
        if(this.position == position)
            return;

        // Animation advances by the distance covered relative to Walk_speed, so short steps
        // animate less. A full step at Frame_speed 1 adds 1/60, the same rate as the idle states.
        float factor = Vector3.Distance(position, this.position) / entity.Walk_speed;
        animation += Main.World.time.Frame_speed / 60 * factor;
        float angle = GetAngle(new Vector2(position.X, position.Z), new Vector2(this.position.X, this.position.Z));
        // The angle is scaled by the sprite's direction count and rounded by adding 0.5 before
        // truncation.
        direction = (byte)(entity.Walk.Sprite.Directions * angle + 0.5f);

        this.position = position;
    }


    void UpdateTransitionToIdle()
    {
        animation += Main.World.time.Frame_speed / 60;
        SpriteEntity s = entity.IdleTransition;
        // UpdateIdle starts the backward transition from this same end value, so both transitions
        // cover the same span.
        float end = s.Animation_loop - (s.Sprite.Animation_speed / s.Sprite.Frames);
        if(animation >= end)
        {
            animation = 0;
            // Idling lasts ten loops of the idle animation, counted down by UpdateIdle.
            animation_time = 10 * entity.Idle.Animation_loop;
            state = State.Idling;
        }
    }

    void UpdateTransitionFromIdle()
    {
        animation -= Main.World.time.Frame_speed / 60;
        if(animation <= 0)
        {
            animation = 0;
            state = State.Walking;
            GetNewDirection();
        }
    }

    void UpdateIdle()
    {
        animation += Main.World.time.Frame_speed / 60;
        animation_time -= Main.World.time.Frame_speed / 60;
        if(animation_time <= 0)
        {
            SpriteEntity s = entity.IdleTransition;
            animation = s.Animation_loop - (s.Sprite.Animation_speed / s.Sprite.Frames);
            animation_time = 0;
            state = State.TransitionFromIdle;
        }
    }

    protected override void DoDestroy()
    {
        tile?.dynamic_objects.RemoveAt(id);
        tile = null;
    }

    public override void GetData(SavingHeader header, SavingStream stream)
    {

    }

    public override void SetData(SavingHeader header, ReadingStream stream)
    {

    }
}
