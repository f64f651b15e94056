/*
 * Attribute that carries a build date string, stored exactly as it is passed in.
 */
using System;

namespace SafeTree.Support;

public class AssemblyBuildDate : Attribute
{
    public string BuildDate { get; set; }

    public AssemblyBuildDate(string dateTime)
    {
        BuildDate = dateTime;
    }
}
