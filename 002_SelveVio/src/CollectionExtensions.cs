/*
 * Copies a sequence to an array while holding a lock on that sequence.
 */
namespace SelveVio
{
    internal static class CollectionExtensions
    {
        public static T[] ToArrayLocked<T>(this IEnumerable<T> t)
        {
            // This only excludes writers that also lock this same object.
            lock (t)
                return t.ToArray();
        }
    }
}
