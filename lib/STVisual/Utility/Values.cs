using System;
using Microsoft.Xna.Framework;

namespace STVisual.Utility
{
    /// <summary>Space around a box: left, top, right, bottom.</summary>
    public struct FloatSpace
    {
        public float top, left, right, bottom;

        public FloatSpace(float all) : this(all, all, all, all) { }
        public FloatSpace(float horizontal, float vertical) : this(horizontal, vertical, horizontal, vertical) { }
        public FloatSpace(float left, float top, float right, float bottom)
        {
            this.top = top;
            this.left = left;
            this.right = right;
            this.bottom = bottom;
        }

        public float Width => left + right;
        public float Height => top + bottom;

        public static implicit operator FloatSpace(float all) => new FloatSpace(all);
        public static FloatSpace operator *(FloatSpace s, float f) => new FloatSpace(s.left * f, s.top * f, s.right * f, s.bottom * f);
        public static FloatSpace operator /(FloatSpace s, float f) => new FloatSpace(s.left / f, s.top / f, s.right / f, s.bottom / f);
    }

    /// <summary>
    /// Axis-aligned rectangle by its corners (x1, y1) to (x2, y2). A value type: assigning copies.
    /// The one- and two-size constructors centre the rectangle on the origin.
    /// </summary>
    public struct VectorRectangle
    {
        public float x1, y1, x2, y2;

        public static VectorRectangle Empty => new VectorRectangle(0, 0, 0, 0);

        public VectorRectangle(float size) : this(size, size) { }
        public VectorRectangle(float width, float height) : this(-width / 2f, -height / 2f, width / 2f, height / 2f) { }
        public VectorRectangle(float x1, float y1, float x2, float y2)
        {
            this.x1 = x1;
            this.y1 = y1;
            this.x2 = x2;
            this.y2 = y2;
        }

        public float Width => x2 - x1;
        public float Height => y2 - y1;
        public Vector2 Center => new Vector2((x1 + x2) / 2f, (y1 + y2) / 2f);

        public VectorRectangle Copy() => this;

        /// <summary>Moves the rectangle and returns it.</summary>
        public VectorRectangle Offset(float x, float y)
        {
            x1 += x; x2 += x;
            y1 += y; y2 += y;
            return this;
        }
        public VectorRectangle Offset(Vector2 offset) => Offset(offset.X, offset.Y);

        /// <summary>Scales the size around the centre and returns it.</summary>
        public VectorRectangle Scale(float scale)
        {
            Vector2 c = Center;
            float w = Width * scale / 2f, h = Height * scale / 2f;
            x1 = c.X - w; x2 = c.X + w;
            y1 = c.Y - h; y2 = c.Y + h;
            return this;
        }

        /// <summary>Grows every side by the amount (shrinks when negative).</summary>
        public void Expand(float amount)
        {
            x1 -= amount; y1 -= amount;
            x2 += amount; y2 += amount;
        }

        public bool Intersects(float x, float y) => x >= x1 && x <= x2 && y >= y1 && y <= y2;
        public bool Intersects(VectorRectangle other) => other.x1 <= x2 && other.x2 >= x1 && other.y1 <= y2 && other.y2 >= y1;

        /// <summary>Scales all four coordinates.</summary>
        public static VectorRectangle operator *(VectorRectangle r, float scale) => new VectorRectangle(r.x1 * scale, r.y1 * scale, r.x2 * scale, r.y2 * scale);
    }

    public static class VectorRectangleUtility
    {
        /// <summary>Closest point of the rectangle to the given point (the point itself when inside).</summary>
        public static Vector2 GetClosest(VectorRectangle rectangle, Vector2 point)
        {
            return new Vector2(Math.Clamp(point.X, rectangle.x1, rectangle.x2), Math.Clamp(point.Y, rectangle.y1, rectangle.y2));
        }
    }

    /// <summary>
    /// Counts time up to a goal. Tick adds to progress; each whole goal reached is a finished
    /// period, and ResetGoal takes finished periods off again so the remainder carries over.
    /// </summary>
    public class Timer
    {
        public float goal;
        public float progress;

        public Timer(float goal)
        {
            this.goal = goal;
        }

        public bool Finished => progress >= goal;

        public void Tick(float amount)
        {
            progress += amount;
        }
        public int GetFinishedTimes()
        {
            if (goal <= 0) return progress >= goal ? 1 : 0;
            return progress < goal ? 0 : (int)(progress / goal);
        }
        public void ResetGoal() => ResetGoal(1);
        public void ResetGoal(int times)
        {
            progress -= goal * times;
        }
        public void Reset()
        {
            progress = 0;
        }
    }

    /// <summary>
    /// major.minor.patch, packed into one uint as major (8 bits), minor (8 bits), patch (16 bits).
    /// </summary>
    public struct Version
    {
        public uint major, minor, patch;

        public Version(uint major, uint minor, uint patch)
        {
            this.major = major;
            this.minor = minor;
            this.patch = patch;
        }
        public Version(uint flags)
        {
            major = flags >> 24;
            minor = (flags >> 16) & 0xFF;
            patch = flags & 0xFFFF;
        }

        public uint Flags => (major << 24) | ((minor & 0xFF) << 16) | (patch & 0xFFFF);

        /// <summary>Data written by the given version can be read by this one (it is not newer).</summary>
        public bool CompatibleVersion(Version other) => other <= this;

        public override string ToString() => $"{major}.{minor}.{patch}";
        public override bool Equals(object obj) => obj is Version v && v.Flags == Flags;
        public override int GetHashCode() => (int)Flags;

        public static bool operator <(Version a, Version b) => a.Flags < b.Flags;
        public static bool operator >(Version a, Version b) => a.Flags > b.Flags;
        public static bool operator <=(Version a, Version b) => a.Flags <= b.Flags;
        public static bool operator >=(Version a, Version b) => a.Flags >= b.Flags;
        public static bool operator ==(Version a, Version b) => a.Flags == b.Flags;
        public static bool operator !=(Version a, Version b) => a.Flags != b.Flags;
    }

    /// <summary>Key ids the library names (the game's id of the same action).</summary>
    public static class Keybinds
    {
        // Id 21 is the game's statistics key (SpecificKeys.Toggle_Stats).
        public const int RESET_STATISTICS = 21;
    }
}
