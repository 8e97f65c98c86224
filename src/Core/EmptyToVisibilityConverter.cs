/*
 * WPF value converter that shows an element when the bound value is empty and collapses it
 * otherwise. The parameter "invert", matched case-insensitively, reverses this. A null or
 * whitespace string, int 0, an empty collection, or an enumeration yielding nothing count as
 * empty, and every other value does not. ConvertBack throws.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace AlveRex.Core;

public sealed class EmptyToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var empty = value switch
        {
            null => true,
            string text => string.IsNullOrWhiteSpace(text),
            int number => number == 0,
            ICollection collection => collection.Count == 0,
            IEnumerable enumerable => !enumerable.GetEnumerator().MoveNext(),
            _ => false,
        };

        var invert = string.Equals(parameter as string, "invert", StringComparison.OrdinalIgnoreCase);
        // empty != invert works as exclusive-or: without the parameter, empty means Visible, and
        // with "invert", empty means Collapsed.
        return empty != invert ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
