/*
 * Exposes only the parsed build date, with no setter.
 */
using System;
using System.Xml.Serialization;

namespace SafeTree.Properties;

public interface IReadOnlyBuildTimeData
{
    public DateTime BuildDate { get; }
}
