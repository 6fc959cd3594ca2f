/*
 * Declares an empty class with no members or behaviour.
 */
namespace Sweet_Transit.Threading;

public class BatchLock
{
}
