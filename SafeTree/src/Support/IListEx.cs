/*
 * List extensions for bounds-checked access: an index outside 0 to Count-1 returns false, or
 * returns the supplied default instead of throwing.
 */
using System.Collections.Generic;

namespace SafeTree.Support;

public static class IListEx
{
    public static bool InRange<T>(this IList<T> source, int index)
    {
        if (index >= 0 && index < source.Count) 
            return true;
        return false;
    }

    public static T ItemOrDefault<T>(this IList<T> source, int index, T @default = default(T))
    {
        if (!source.InRange(index))
            return @default;

        return source[index];
    }
}
