/*
 * Tracks one wagon wheel on the rail network. It keeps the current rail connection in target, the
 * distance along that rail in point, and the world coordinates in position, which are derived from
 * the other two. Movement, facing and slope are all worked out by copying the wheel, stepping the
 * copy a small distance backward along the rail and comparing the two positions. The draw methods
 * render the wheel itself and, when a back wheel and a list of fakes are given, extra wheel
 * sprites stepped along the rail from this one. Loading restores target only later, through a
 * deferred end task, so Rail cannot be used until those tasks have run.
 */
using Microsoft.Xna.Framework;
using STMG.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.World;
using System;

namespace Sweet_Transit.World.User
{

    public class WagonWheel
    {

        /// <summary>
        /// Multiplied by wagon.Draw_height_bias and the zoom to give the sort offset of raised
        /// wheels; for a bias of 1 at zoom 2 the offset is 1*45*2 - 5*2 = 80.
        /// </summary>
        public const float Height_draw_sort_bias = 45;

        public WagonUser wagon;
        public RailsConnection target;
        public Vector3 position;
        public float point;
        /// <summary>
        /// Chooses which of the wagon entity's distances Wagon_distance returns.
        /// </summary>
        private bool front;

        /// <summary>
        /// Index into wagon.parent.Navigation; -1 means there is no next target, and Next_target
        /// then returns null.
        /// </summary>
        public int path_target = -1;

        public RailsConnection Next_target
        {
            get
            {
                // The wagon is null for wheels made by CheapCopy or by the two-argument
                // constructor, so this guard lets such wheels answer null.
                if (wagon == null || path_target == -1)
                {
                    return null;
                }
                return wagon.parent.Navigation[path_target].Connection;
            }
        }

        public float Wagon_distance
        {
            get
            {
                return !front ? wagon.entity.Back_wagon_distance : wagon.entity.Front_wagon_distance;
            }
        }

        /// <summary>
        /// Resolved through target on each read, so it throws if target is still null, for example
        /// just after SetData.
        /// </summary>
        public IRailsUser Rail => target.Parent;


        /// <summary>
        /// Used by CheapCopy, FullCopy and loading; every field keeps its default until the caller
        /// sets it.
        /// </summary>
        public WagonWheel() { }

        public WagonWheel(WagonUser wagon, RailsConnection target, float point_on_rails, bool front)
        {
            this.wagon = wagon;
            this.target = target;
            position = wagon.position;
            point = point_on_rails;
            this.front = front;
            // && binds tighter than ||, so this reads (point < 0 and target.End) or (point past
            // the rail length and target.Start); in those cases the position is computed against
            // the opposite connection and the original target is put back, leaving the stored
            // target unchanged.
            if (point < 0 && target.End || point > Rail.Total_distance && target.Start)
            {
                this.target = this.target.GetOposite();
                GetRailPosition(0);
                this.target = this.target.GetOposite();
            }
            else
            {
                GetRailPosition(0);
            }
        }

        public WagonWheel(RailsConnection target, float point_on_rails)
        {
            this.target = target;
            point = point_on_rails;
            GetRailPosition(0);
        }

        /// <summary>
        /// Hands this wheel and the distance to RailsUtility; callers such as GetDirection read
        /// position right afterwards, so the utility is relied on to write the new position into
        /// the wheel.
        /// </summary>
        public void GetRailPosition(float distance)
        {
            RailsUtility.GetRailPosition(Rail, this, distance);
        }

        /// <summary>
        /// Recomputes position from point without moving, passing the fraction along the rail;
        /// point 5 on a rail of total length 20 passes 0.25.
        /// </summary>
        public void GetRailPosition()
        {
            position = Rail.GetRailPosition(point / Rail.Total_distance);
        }

        /// <summary>
        /// Switches to the other connection of the same rail and leaves point untouched.
        /// </summary>
        public void Flip()
        {
            target = target.End ? target.Parent.Connection_start : target.Parent.Connection_end;
        }

        #region Drawing

        /// <summary>
        /// Draws the wheel, faded when its rail is a TrainSpawnerUser: alpha is 1 minus half the
        /// out-of-map distance, so 1 unit outside gives 0.5 and 2 or more gives 0.
        /// </summary>
        internal void Draw(Camera camera, DrawSpriteCollectionLayers layers, SpriteEntity entity, float[] fakes, WagonWheel back)
        {
            IDrawSpriteEntity sprite = entity.GetDrawSprite(0, GetDirection(entity), ChunkDrawHelper.direction_sprite);
            float a = 1;
            if (target.Parent is TrainSpawnerUser)
            {
                a = Math.Max(0, 1 - OutOfMapDistance() * 0.5f);
            }
            sprite.Draw(layers, camera.WorldToScreen(position), Color.White * a, 22, 7, 5, camera.Zoom, 0, DrawFlag.UnderTrain);
            if (back == null || fakes.Length == 0)
            {
                return;
            }
            if (fakes.Length != 0)
            {
                // The implicit conversion builds a new RailPosition from point and target, so
                // changing position.target below leaves this wheel's target as it is.
                RailPosition position = this;
                // Together with the next check, the direction ends up reversed exactly when
                // wagon.inverted equals wagon.parent.Inverted; for example, false and true flip
                // twice and cancel out.
                if (!wagon.inverted)
                {
                    position.target = position.target.GetOposite();
                }
                if (wagon.parent.Inverted)
                {
                    position.target = position.target.GetOposite();
                }
                for (int k = 0; k < fakes.Length; k++)
                {
                    // Each step starts from the result of the previous one, so every entry of
                    // fakes is taken from the last fake drawn, not from this wheel.
                    position = position.MoveTo(fakes[k], back);
                    sprite = entity.GetDrawSprite(0, position.GetDirection(entity, back), ChunkDrawHelper.direction_sprite);
                    sprite.Draw(layers, camera.WorldToScreen(position.GetPosition()), Color.White * a, 22, 7, 5, camera.Zoom, 0, DrawFlag.UnderTrain);
                }
            }
        }

        /// <summary>
        /// On bridges, the wheel uses the pitched sprite frame when GetPitchAngle finds a slope;
        /// otherwise it uses the flat sprite.
        /// </summary>
        internal void DrawBridge(Camera camera, DrawSpriteCollectionLayers layers, SpriteEntity normal, SpriteEntity pitch, float[] fakes, WagonWheel back)
        {
            IDrawSpriteEntity draw;
            int angle = GetPitchAngle(pitch);
            if (angle == -1)
            {
                draw = normal.GetDrawSprite(0, GetDirection(normal), ChunkDrawHelper.direction_sprite);
            }
            else
            {
                draw = pitch.GetDrawSprite(angle, GetDirection(pitch), ChunkDrawHelper.direction_sprite);
            }

            DrawBridge(draw, camera, layers, position);
            if (back == null || fakes.Length == 0)
            {
                return;
            }

            if (fakes.Length != 0)
            {
                RailPosition position = this;
                if (!wagon.inverted)
                {
                    position.target = position.target.GetOposite();
                }
                if (wagon.parent.Inverted)
                {
                    position.target = position.target.GetOposite();
                }
                for (int k = 0; k < fakes.Length; k++)
                {
                    position = position.MoveTo(fakes[k], back);
                    // The sampling offset changes sign with wagon.inverted, so the slope is
                    // measured along the wagon's own facing.
                    angle = position.GetPitchAngle(pitch, wagon.inverted ? -0.01f : 0.01f);
                    if (angle == -1)
                    {
                        draw = normal.GetDrawSprite(0, position.GetDirection(normal, back), ChunkDrawHelper.direction_sprite);
                    }
                    else
                    {
                        draw = pitch.GetDrawSprite(angle, position.GetDirection(pitch, back), ChunkDrawHelper.direction_sprite);
                    }
                    DrawBridge(draw, camera, layers, position.GetPosition());
                }
            }
        }

        private void DrawBridge(IDrawSpriteEntity sprite, Camera camera, DrawSpriteCollectionLayers layers, Vector3 position)
        {
            // A height of exactly 0 counts as ground and draws normally; any other height goes
            // through DrawHeight on the raised layers with the sort offset built from
            // Height_draw_sort_bias.
            if (position.Y == 0)
            {
                sprite.Draw(layers, camera.WorldToScreen(position), Color.White, 22, 7, 5, camera.Zoom, 0, GetFlag());
            }
            else
            {
                sprite.DrawHeight(layers, camera.WorldToScreenFlat(position), position.Y, Color.White, 23, 8, 5, camera.Zoom, wagon.Draw_height_bias * Height_draw_sort_bias * camera.Zoom - 5 * camera.Zoom, GetFlag());
            }
        }

        private DrawFlag GetFlag()
        {
            // Tests the wagon's height, not the wheel's, so all wheels of one wagon share a flag;
            // wagons at or below 0.4 are drawn as UnderTrain.
            return wagon.position.Y <= 0.4f ? DrawFlag.UnderTrain : DrawFlag.UnderTrainOnBridge;
        }

        internal void DrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, SpriteEntity entity, Color color, float[] fakes, WagonWheel back)
        {
            if (target.Parent is TrainSpawnerUser)
            {
                // Same fade as in Draw, but the alpha is then kept at no less than 1, so the
                // colour never reaches zero alpha.
                color *= Math.Max(0, 1 - OutOfMapDistance() * 0.5f);
                color.A = Math.Max((byte)1, color.A);
            }
            entity.GetDrawSprite(0, GetDirection(entity), ChunkDrawHelper.direction_sprite).Draw(layers[22], camera.WorldToScreen(position), color, camera.Zoom, 0, DrawFlag.UnderTrain);
            if (back == null || fakes.Length == 0)
            {
                return;
            }
            if (fakes.Length != 0)
            {
                RailPosition position = this;
                if (!wagon.inverted)
                {
                    position.target = position.target.GetOposite();
                }
                if (wagon.parent.Inverted)
                {
                    position.target = position.target.GetOposite();
                }
                for (int k = 0; k < fakes.Length; k++)
                {
                    position = position.MoveTo(fakes[k], back);
                    entity.GetDrawSprite(0, position.GetDirection(entity, back), ChunkDrawHelper.direction_sprite).Draw(layers[22], camera.WorldToScreen(position.GetPosition()), color, camera.Zoom, 0, DrawFlag.UnderTrain);
                }
            }
        }

        internal void DrawBuildModeBridge(Camera camera, DrawSpriteCollectionLayers layers, SpriteEntity normal, SpriteEntity pitch, Color color, float[] fakes, WagonWheel back)
        {
            IDrawSpriteEntity sprite;
            int angle = GetPitchAngle(pitch);
            if (angle == -1)
            {
                sprite = normal.GetDrawSprite(0, GetDirection(normal), ChunkDrawHelper.direction_sprite);
            }
            else
            {
                sprite = pitch.GetDrawSprite(angle, GetDirection(pitch), ChunkDrawHelper.direction_sprite);
            }

            DrawBuildModeBridge(sprite, color, camera, layers, position);
            if (back == null || fakes.Length == 0)
            {
                return;
            }

            if (fakes.Length != 0)
            {
                RailPosition position = this;
                if (!wagon.inverted)
                {
                    position.target = position.target.GetOposite();
                }
                if (wagon.parent.Inverted)
                {
                    position.target = position.target.GetOposite();
                }
                for (int k = 0; k < fakes.Length; k++)
                {
                    position = position.MoveTo(fakes[k], back);
                    angle = position.GetPitchAngle(pitch, wagon.inverted ? -0.01f : 0.01f);
                    if (angle == -1)
                    {
                        sprite = normal.GetDrawSprite(0, position.GetDirection(normal, back), ChunkDrawHelper.direction_sprite);
                    }
                    else
                    {
                        sprite = pitch.GetDrawSprite(angle, position.GetDirection(pitch, back), ChunkDrawHelper.direction_sprite);
                    }

                    DrawBuildModeBridge(sprite, color, camera, layers, position.GetPosition());
                }
            }
        }

        private void DrawBuildModeBridge(IDrawSpriteEntity sprite, Color color, Camera camera, DrawSpriteCollectionLayers layers, Vector3 position)
        {
            if (position.Y == 0)
            {
                // Build mode always draws through DrawHeight: ground wheels go on layer 22 with no
                // offset, raised wheels go on layer 23 with the height sort offset.
                sprite.DrawHeight(layers[22], camera.WorldToScreenFlat(position), position.Y, color, camera.Zoom, 0, GetFlag());
            }
            else
            {
                sprite.DrawHeight(layers[23], camera.WorldToScreenFlat(position), position.Y, color, camera.Zoom, wagon.Draw_height_bias * Height_draw_sort_bias * camera.Zoom - 5 * camera.Zoom, GetFlag());
            }
        }

        internal void DrawGhost(Camera camera, DrawSpriteCollectionLayers layers, Color color, SpriteEntity entity, float[] fakes, WagonWheel back)
        {
            // Ghosts are drawn on layer 1 with DrawFlag.None, apart from the normal wheel layers.
            entity.GetDrawSprite(0, GetDirection(entity), ChunkDrawHelper.direction_sprite).Draw(layers[1], camera.WorldToScreen(position), color, camera.Zoom, 0, DrawFlag.None);
            if (back == null || fakes.Length == 0)
            {
                return;
            }
            if (fakes.Length != 0)
            {
                RailPosition position = this;
                if (!wagon.inverted)
                {
                    position.target = position.target.GetOposite();
                }
                if (wagon.parent.Inverted)
                {
                    position.target = position.target.GetOposite();
                }
                for (int k = 0; k < fakes.Length; k++)
                {
                    position = position.MoveTo(fakes[k], back);
                    entity.GetDrawSprite(0, position.GetDirection(entity, back), ChunkDrawHelper.direction_sprite).Draw(layers[1], camera.WorldToScreen(position.GetPosition()), color, camera.Zoom, 0, DrawFlag.None);
                }
            }
        }

        internal void DrawGhostBridge(Camera camera, DrawSpriteCollectionLayers layers, Color color, SpriteEntity normal, SpriteEntity pitch, float[] fakes, WagonWheel back)
        {
            IDrawSpriteEntity sprite;
            int angle = GetPitchAngle(pitch);
            if (angle == -1)
            {
                sprite = normal.GetDrawSprite(0, GetDirection(normal), ChunkDrawHelper.direction_sprite);
            }
            else
            {
                sprite = pitch.GetDrawSprite(angle, GetDirection(pitch), ChunkDrawHelper.direction_sprite);
            }

            DrawGhostModeBridge(sprite, color, camera, layers, position);
            if (back == null || fakes.Length == 0)
            {
                return;
            }

            if (fakes.Length != 0)
            {
                RailPosition position = this;
                if (!wagon.inverted)
                {
                    position.target = position.target.GetOposite();
                }
                if (wagon.parent.Inverted)
                {
                    position.target = position.target.GetOposite();
                }
                for (int k = 0; k < fakes.Length; k++)
                {
                    position = position.MoveTo(fakes[k], back);
                    angle = position.GetPitchAngle(pitch, wagon.inverted ? -0.01f : 0.01f);
                    if (angle == -1)
                    {
                        sprite = normal.GetDrawSprite(0, position.GetDirection(normal, back), ChunkDrawHelper.direction_sprite);
                    }
                    else
                    {
                        sprite = pitch.GetDrawSprite(angle, position.GetDirection(pitch, back), ChunkDrawHelper.direction_sprite);
                    }

                    DrawGhostModeBridge(sprite, color, camera, layers, position.GetPosition());
                }
            }
        }

        private void DrawGhostModeBridge(IDrawSpriteEntity sprite, Color color, Camera camera, DrawSpriteCollectionLayers layers, Vector3 position)
        {
            // Ghost wheels use layer 1 at any height, with no sort offset.
            sprite.DrawHeight(layers[1], camera.WorldToScreenFlat(position), position.Y, color, camera.Zoom, 0, DrawFlag.None);
        }

        #endregion

        #region Directions

        public int GetDirection(SpriteEntity sprite)
        {
            // Works on a copy so that stepping backward does not move this wheel.
            WagonWheel wheel = CheapCopy();
            wheel.GetRailPosition(-0.02f);
            // The angle from the point behind to this point is scaled by the sprite's direction
            // count and rounded; with 8 directions, an angle of 0.3 gives 2.4 + 0.5 = 2.9, which
            // truncates to frame 2.
            int angle = (int)(UserBase.GetAngle(wheel.position, position) * sprite.Sprite.Total_directions + 0.5f);
            if (angle < 0)
            {
                return 0;
            }
            return angle;
        }

        public int GetPitchAngle(SpriteEntity sprite)
        {
            WagonWheel wheel = CheapCopy();
            return GetPitchAngle(sprite, wheel);
        }

        /// <summary>
        /// Moves ref_point itself back by 0.01, so callers pass a copy; returns -1 when the slope
        /// is too small for a pitched frame.
        /// </summary>
        public static int GetPitchAngle(SpriteEntity sprite, WagonWheel ref_point)
        {
            Vector3 position = ref_point.position;
            ref_point.GetRailPosition(-0.01f);
            Vector3 position_behind = ref_point.position;

            if (NeedsVertical(sprite, position, position_behind, out int frame))
            {
                return frame;
            }

            return -1;
        }

        public static bool NeedsVertical(SpriteEntity sprite, Vector3 start, Vector3 end, out int frame)
        {
            // Scales the height difference into frames: with 8 frames, a point behind that is
            // 0.002 higher gives 0.002*150*4 = 1.2, so frame 1. A point 0.002 lower gives -1.2, so
            // frame 4 - (-1) = 5. Rising and falling slopes therefore use the two halves of the
            // frame range.
            float f = (end.Y - start.Y) * 150f;
            f = f * sprite.Sprite.Frames / 2;
            if (f < 0f)
            {
                frame = sprite.Sprite.Frames / 2 - (int)f;
                f = -f;
            }
            else
            {
                frame = (int)f;
            }

            // Slopes whose scaled size is 0.5 or less count as flat.
            return f > 0.5f;
        }

        #endregion

        #region Object methodes

        /// <summary>
        /// Copies only position, point and target. The copy has no wagon, so Wagon_distance and the
        /// draw methods must not be used on it.
        /// </summary>
        public WagonWheel CheapCopy()
        {
            return new WagonWheel()
            {
                position = position,
                point = point,
                target = target
            };
        }

        public WagonWheel FullCopy()
        {
            return new WagonWheel()
            {
                wagon = wagon,
                position = position,
                point = point,
                target = target,
                front = front,
                path_target = path_target
            };
        }

        #endregion

        #region Conversion

        public static implicit operator RailPosition(WagonWheel wheel)
        {
            return new RailPosition(wheel.point, wheel.target);
        }

        #endregion

        #region Other stuff

        /// <summary>
        /// Only rails that are RailsUser record usage; any other IRailsUser is skipped.
        /// </summary>
        public void MarkUsage()
        {
            RailsUser user = Rail as RailsUser;
            user?.MarkUsage();
        }

        /// <summary>
        /// Checks the axes in a fixed order and returns the first overshoot found, not a combined
        /// distance; X = -3 with Z = -10 returns 3. World_size.Y is the bound for Z.
        /// </summary>
        public float OutOfMapDistance()
        {
            if (position.X < 0)
            {
                return -position.X;
            }
            else if (position.X > Main.World.World_size.X)
            {
                return position.X - Main.World.World_size.X;
            }
            else if (position.Z < 0)
            {
                return -position.Z;
            }
            else if (position.Z > Main.World.World_size.Y)
            {
                return position.Z - Main.World.World_size.Y;
            }
            return 0;
        }

        #endregion

        #region Saving / Reading

        /// <summary>
        /// The write order (X, Z, front, path_target, point, connection link) must match SetData.
        /// Height and wagon are not stored.
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += position.X;
            stream += position.Z;
            stream += front;
            stream += path_target;
            stream += point;
            RailsUser.GetConnectionDataLink(target, stream);
        }

        public void SetData(SavingHeader header, ReadingStream stream)
        {
            // Height comes back as 0.
            position = new Vector3((float)stream, 0, (float)stream);
            front = (bool)stream;
            path_target = (int)stream;
            point = (float)stream;
            var c = RailsUser.SetConnectionDataLink(stream);
            // The connection may not be resolvable while the stream is still being read, so it is
            // looked up in an end task, and target stays null until then.
            header.end_tasks.Add(() =>
            {
                target = c.Invoke();
            }, true);
        }

        #endregion

    }

}
