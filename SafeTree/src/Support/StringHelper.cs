/*
 * Cuts text at the start of the word holding a random position and capitalizes that word: "red fox
 * runs" at position 5 gives "Fox runs".
 */
using System;

namespace SafeTree.Support;

public static class StringHelper
{
    public static string CutOnSpace(string str, Random rand)
    {
        var start = rand.Next(str.Length);
        start = str.LastIndexOf(' ', start) + 1;
        start = Math.Max(0, start);

        var chars = str[start..].ToCharArray();
        chars[0] = char.ToUpper(chars[0]);
        return new string(chars);
    }
}
