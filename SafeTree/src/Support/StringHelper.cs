using System;

namespace SafeTree.Support;

public static class StringHelper
{
    /// <summary>
    /// str must not be empty.
    /// </summary>
    public static string CutOnSpace(string str, Random rand)
    {
        var length = rand.Next(str.Length);
        // The +1 starts after the space. With no space, -1 + 1 = 0 keeps the whole string. For "ab
        // cd" with a cut at 4, the result is "Cd".
        length = str.LastIndexOf(' ', length) + 1;
        length = Math.Max(0, length);

        var chars = str[length..].ToCharArray();
        chars[0] = char.ToUpper(chars[0]);
        return new string(chars);
    }
}
