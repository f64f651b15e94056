/*
 * Reads the build date from an XML BuildDate element, parsing its text as a universal sortable
 * date and exposing it in local time.
 */
using System;
using System.Xml.Serialization;

namespace SafeTree.Properties;

[XmlRoot("BuildTimeData")]
public class BuildTimeData : IReadOnlyBuildTimeData
{
    private string _buildDateString;
    [XmlElement("BuildDate")]
    public string BuildDateString
    {
        get => _buildDateString;
        set
        {
            // Parsing first means a malformed string throws and leaves both values unchanged.
            BuildDate = ParseDate(value);
            _buildDateString = value;
        }
    }

    [XmlIgnore]
    public DateTime BuildDate { get; private set; }

    private static DateTime ParseDate(string date)
        => DateTime.ParseExact(date, "u", System.Globalization.CultureInfo.InvariantCulture).ToLocalTime();
}
