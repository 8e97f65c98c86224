using System.Windows;

namespace AlveRex.Models;

/// <summary>
/// The attached Hint.Text of an element: a short explanation that a template may show, and that
/// LocalizationService translates together with the element's other text.
/// </summary>
public static class Hint
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached(
        "Text", typeof(string), typeof(Hint), new FrameworkPropertyMetadata(""));

    public static string GetText(FrameworkElement element) => (string)element.GetValue(TextProperty);

    public static void SetText(FrameworkElement element, string value) => element.SetValue(TextProperty, value);
}
