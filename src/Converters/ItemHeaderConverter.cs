/*
 * Converts a bound value to its upper-case text using the binding's culture, for group headings; a
 * null value stays null and converting back throws.
 */
using System.Globalization;

namespace MideVik.Converters
{
    /// <summary>
    /// Shows a group heading in capitals.
    /// </summary>
    public class ItemHeaderConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value?.ToString()?.ToUpper(culture);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
