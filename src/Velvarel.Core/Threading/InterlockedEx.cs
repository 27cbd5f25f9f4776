using System.Threading;

namespace Velvarel.Core.Threading
{
    /// <summary>
    /// Computes a new value from the start value and an argument, and reports a result of the change.
    /// </summary>
    public delegate int Morpher<TResult, TArgument>(int startValue, TArgument argument, out TResult morphResult);

    /// <summary>
    /// Interlocked operations beyond those of <see cref="Interlocked"/>.
    /// </summary>
    public static class InterlockedEx
    {
        /// <summary>
        /// Atomically replaces <paramref name="target"/> with the value the morpher computes from it,
        /// retrying while other threads change it meanwhile, and returns the morpher's result.
        /// </summary>
        public static TResult Morph<TResult, TArgument>(ref int target, TArgument argument, Morpher<TResult, TArgument> morpher)
        {
            TResult morphResult;
            int current = Volatile.Read(ref target);
            int start;
            do
            {
                start = current;
                // Under contention the morpher may run several times, so it must have no side
                // effects beyond its outputs. Only the result of the last run is returned.
                int desired = morpher(start, argument, out morphResult);
                // Stores desired only if target still equals start. It returns the value it saw,
                // which becomes the start of the next try.
                current = Interlocked.CompareExchange(ref target, desired, start);
            }
            while (current != start);

            return morphResult;
        }
    }
}
