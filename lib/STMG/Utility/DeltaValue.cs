/*
 * Moves a value linearly from a start toward a target as fractions of progress are fed in, and
 * saves or restores a glide in progress through the binary streams. DeltaValue keeps start, target
 * and Progress and recomputes Value from them. The three subclasses only supply the interpolation
 * and how one value is written and read. GetData and SetData must match in order: start, target,
 * then Progress.
 */
using Microsoft.Xna.Framework;

namespace STMG.Utility
{
    /// <summary>
    /// A value gliding from where it was to a target: SetTarget starts the glide, each Update moves Progress on by
    /// the given fraction (0 to 1) and Value follows. A new one stands at its value with Progress 1.
    /// </summary>
    public abstract class DeltaValue<T>
    {
        protected T start, target;
        public T Value { get; private set; }
        public float Progress { get; private set; } = 1;

        protected DeltaValue(T value)
        {
            start = target = Value = value;
        }

        protected abstract T Lerp(T a, T b, float amount);
        protected abstract void Write(SavingStream stream, T value);
        protected abstract T Read(ReadingStream stream);

        public void SetTarget(T value)
        {
            // Starting from the current Value rather than the old start means a new target set
            // mid-glide continues from where the value stands, with no jump.
            start = Value;
            target = value;
            Progress = 0;
        }

        public void Update(float progress)
        {
            // Clamped at 1, so Value stops exactly at the target. Example: gliding from 0 to 10,
            // two Update(0.25) calls give Progress 0.5 and Value 5. A further Update(0.75) gives
            // Progress 1 and Value 10.
            Progress = Math.Min(Progress + progress, 1);
            Value = Lerp(start, target, Progress);
        }

        /// <summary> header: the game's SavingHeader, not needed here. </summary>
        public void GetData(object header, SavingStream stream)
        {
            Write(stream, start);
            Write(stream, target);
            stream += Progress;
        }

        public void SetData(object header, ReadingStream stream)
        {
            start = Read(stream);
            target = Read(stream);
            Progress = stream;
            // Value is not stored in the data; it is rebuilt from the restored fields.
            Value = Lerp(start, target, Progress);
        }
    }

    public class DeltaFloat : DeltaValue<float>
    {
        public DeltaFloat(float value) : base(value)
        {
        }

        protected override float Lerp(float a, float b, float amount) => MathHelper.Lerp(a, b, amount);
        protected override void Write(SavingStream stream, float value) => stream += value;
        protected override float Read(ReadingStream stream) => stream;

        public static implicit operator float(DeltaFloat delta) => delta.Value;
        /// <summary>
        /// Converting a plain float creates a new object standing still at that value, so assigning
        /// one replaces any glide in progress.
        /// </summary>
        public static implicit operator DeltaFloat(float value) => new DeltaFloat(value);
    }

    public class DeltaVector3 : DeltaValue<Vector3>
    {
        public DeltaVector3(Vector3 value) : base(value)
        {
        }

        protected override Vector3 Lerp(Vector3 a, Vector3 b, float amount) => Vector3.Lerp(a, b, amount);
        protected override void Write(SavingStream stream, Vector3 value) => stream += value;
        protected override Vector3 Read(ReadingStream stream) => stream;

        public static implicit operator Vector3(DeltaVector3 delta) => delta.Value;
        public static implicit operator DeltaVector3(Vector3 value) => new DeltaVector3(value);
    }

    public class DeltaColor : DeltaValue<Color>
    {
        public DeltaColor(Color value) : base(value)
        {
        }

        protected override Color Lerp(Color a, Color b, float amount) => Color.Lerp(a, b, amount);
        protected override void Write(SavingStream stream, Color value) => stream += value;
        protected override Color Read(ReadingStream stream) => stream;

        public static implicit operator Color(DeltaColor delta) => delta.Value;
        public static implicit operator DeltaColor(Color value) => new DeltaColor(value);
    }
}
