/*
 * WPF value converter that shows an element when the bound value is false and collapses it when
 * the value is true.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace System.Windows.Controls
{
    [LocalizabilityAttribute(LocalizationCategory.NeverLocalize)]
    public sealed class InvertedBooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var booleanValue = false;
            // Anything that is not a bool, null included, counts as false and so yields Visible.
            if (value is bool)
            {
                booleanValue = (bool)value;
            }
            else if (value is bool?)
            {
                var nullable = (bool?)value;
                booleanValue = nullable.HasValue ? nullable.Value : false;
            }
            booleanValue = !booleanValue;
            return (booleanValue) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Visible maps back to false; Collapsed, Hidden or any value that is not a Visibility
            // maps to true.
            if (value is Visibility) return (Visibility)value != Visibility.Visible;
            return true;
        }
    }
}
