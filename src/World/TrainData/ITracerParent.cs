/*
 * Owner of a tracer, which reports whether it has been destroyed.
 */
namespace Sweet_Transit.World.TrainData
{
    public interface ITracerParent
    {
        bool Destroyed { get; }
    }
}
