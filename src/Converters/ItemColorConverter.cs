using System.Globalization;

namespace MideVik.Converters
{
    /// <summary>
    /// Gives a checked item the brand colour and an unchecked one grey.
    /// </summary>
    public class ItemColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is true ? (Color)Application.Current.Resources["BrandColor"] : Colors.Gray;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
