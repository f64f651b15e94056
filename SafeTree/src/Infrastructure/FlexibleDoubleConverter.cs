using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using System;
using System.Globalization;

namespace SafeTree.Infrastructure
{
    /// <summary>
    /// Reads a number written with a comma or a dot, whatever the culture.
    /// </summary>
    public class FlexibleDoubleConverter : DefaultTypeConverter
    {
        /// <summary>
        /// G4 keeps four significant digits, so 3.14159 is written as "3.142".
        /// </summary>
        public string Format { get; set; } = "G4"; // can be changed from outside

        public FlexibleDoubleConverter() { }

        public FlexibleDoubleConverter(string format)
        {
            Format = format;
        }

        public override string? ConvertToString(object? value, IWriterRow row, MemberMapData memberMapData)
        {
            if(value is double d)
            {
                // With no culture configured, output uses the invariant culture.
                var culture = memberMapData.TypeConverterOptions.CultureInfo ?? CultureInfo.InvariantCulture;
                return d.ToString(Format, culture);
            }

            // Values that are not double use the default conversion.
            return base.ConvertToString(value, row, memberMapData);
        }

        public override object? ConvertFromString(string? text, IReaderRow row, MemberMapData memberMapData)
        {
            // Commas become dots before parsing, so "1,5" reads as 1.5 under the invariant
            // culture, whatever culture the reader has; Float permits sign, exponent and
            // surrounding spaces but no thousands separators. Text that still fails goes to the
            // default conversion.
            if(double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var val))
                return val;

            return base.ConvertFromString(text, row, memberMapData);
        }
    }
}
