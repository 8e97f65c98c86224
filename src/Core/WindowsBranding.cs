using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AlveRex.Core;

/// <summary>Gives every window of the program the application icon (Assets/app.ico).</summary>
public static class WindowsBranding
{
    private static ImageSource? _icon;

    public static void ApplyWindowIcon(Window window)
    {
        try
        {
            _icon ??= BitmapFrame.Create(new Uri("pack://application:,,,/Assets/app.ico", UriKind.Absolute));
            window.Icon = _icon;
        }
        catch (Exception)
        {
            // A window without the icon still works; the system icon is shown instead.
        }
    }
}
