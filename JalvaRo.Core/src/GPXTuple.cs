/*
 * Holds two values of any types, set once at construction and read-only after.
 */
namespace JalvaRo
{
    internal class GPXTuple<T1, T2>
    {
        public T1 First { get; }

        public T2 Second { get; }

        public GPXTuple(T1 first, T2 second)
        {
            First = first;
            Second = second;
        }
    }
}
