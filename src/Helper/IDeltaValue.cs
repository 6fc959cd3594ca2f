/*
 * Contract for a value that moves toward a target. SetTarget sets the goal, Update takes a
 * progress amount, Value and ValueEaseInOut read the result, and GetData and SetData save and load
 * the state.
 */
using Sweet_Transit.World;
using STMG.Utility;

namespace Sweet_Transit.Helper
{
    public interface IDeltaValue<T>
    {
        T Value { get; }
        T ValueEaseInOut { get; }

        void SetValue(T value);
        void SetTarget(T target);

        void Update(float progress);

        void GetData(SavingHeader header, SavingStream stream);
        void SetData(SavingHeader header, ReadingStream stream);
    }
}
