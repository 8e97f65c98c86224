using System.Globalization;
using System.Windows.Data;

namespace AlveRex.Converters;

/// <summary>
/// Число со знаком для вклада пункта: 3 → «+3», -2.5 → «−2.5», 0 → «0». Не число показывается как есть.
/// </summary>
public sealed class SignedNumberTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not (sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal))
            return value?.ToString() ?? "";
        return System.Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("+0.#;\u22120.#;0", culture);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
