using System.Windows;
using System.Windows.Controls;

namespace AlveRex.Controls;

/// <summary>
/// PasswordBox не даёт привязать Password: BindPassword="True" включает связку, а BoundPassword
/// переносит текст в обе стороны.
/// </summary>
public static class PasswordBoxAssistant
{
    public static readonly DependencyProperty BindPasswordProperty = DependencyProperty.RegisterAttached(
        "BindPassword", typeof(bool), typeof(PasswordBoxAssistant), new PropertyMetadata(false, OnBindPasswordChanged));
    public static readonly DependencyProperty BoundPasswordProperty = DependencyProperty.RegisterAttached(
        "BoundPassword", typeof(string), typeof(PasswordBoxAssistant),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnBoundPasswordChanged));
    // Set while the box itself writes BoundPassword, so that write does not come back as a reset
    // of the text (which would move the caret to the start).
    private static readonly DependencyProperty UpdatingProperty = DependencyProperty.RegisterAttached(
        "Updating", typeof(bool), typeof(PasswordBoxAssistant), new PropertyMetadata(false));

    public static bool GetBindPassword(DependencyObject element) => (bool)element.GetValue(BindPasswordProperty);
    public static void SetBindPassword(DependencyObject element, bool value) => element.SetValue(BindPasswordProperty, value);
    public static string GetBoundPassword(DependencyObject element) => (string)element.GetValue(BoundPasswordProperty);
    public static void SetBoundPassword(DependencyObject element, string value) => element.SetValue(BoundPasswordProperty, value);

    private static void OnBindPasswordChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not PasswordBox box) return;
        box.PasswordChanged -= PasswordChanged;
        if (e.NewValue is not true) return;
        box.Password = GetBoundPassword(box) ?? "";
        box.PasswordChanged += PasswordChanged;
    }

    private static void OnBoundPasswordChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not PasswordBox box || !GetBindPassword(box) || (bool)box.GetValue(UpdatingProperty)) return;
        box.PasswordChanged -= PasswordChanged;
        box.Password = e.NewValue as string ?? "";
        box.PasswordChanged += PasswordChanged;
    }

    private static void PasswordChanged(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;
        box.SetValue(UpdatingProperty, true);
        SetBoundPassword(box, box.Password);
        box.SetValue(UpdatingProperty, false);
    }
}
