using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Data;

namespace Shell.Presentation.Converters
{
    /// <summary>
    /// Null gives true and any other value false; the parameter "Inverted" swaps the result.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class InvertableNullToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool isNull = value == null;
            return "Inverted".Equals(parameter) ? !isNull : isNull;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
