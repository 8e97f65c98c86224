/*
 * Borderless WPF window that draws its own title bar and buttons. The constructor removes the
 * native frame, installs a WindowChrome with no caption area and a 7-pixel resize border, and
 * takes its style from the "ToolWindowChrome" resource. When the template is applied,
 * OnApplyTemplate finds the named parts and wires dragging, minimize, maximize toggle and close,
 * and sets ChromeReady to true only if all four parts were found. Dragging the title bar while
 * maximized first restores the window under the cursor. Header text and two show flags are
 * dependency properties, with defaults of empty text and true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using AlveRex.Core;

namespace AlveRex.Controls;

/// <summary>
/// Chrome dispo : titre, réduire, agrandir, Fermer. Style fourni par la ressource
/// ToolWindowChrome (bordure de redimensionnement 7 px).
/// </summary>
public class ToolWindow : Window
{
    /// <summary>
    /// The default is an empty string, so an unset title reads as empty rather than null.
    /// </summary>
    public static readonly DependencyProperty HeaderTitleProperty = DependencyProperty.Register(
        nameof(HeaderTitle), typeof(string), typeof(ToolWindow), new PropertyMetadata(""));
    public static readonly DependencyProperty HeaderSubtitleProperty = DependencyProperty.Register(
        nameof(HeaderSubtitle), typeof(string), typeof(ToolWindow), new PropertyMetadata(""));
    public static readonly DependencyProperty ShowMinimizeProperty = DependencyProperty.Register(
        nameof(ShowMinimize), typeof(bool), typeof(ToolWindow), new PropertyMetadata(true));
    public static readonly DependencyProperty ShowMaximizeProperty = DependencyProperty.Register(
        nameof(ShowMaximize), typeof(bool), typeof(ToolWindow), new PropertyMetadata(true));

    public ToolWindow()
    {
        // This is a dynamic resource lookup, so the style follows the resource if it is replaced
        // later.
        SetResourceReference(StyleProperty, "ToolWindowChrome");
        // This removes the native title bar and buttons, and the template parts take their place.
        WindowStyle = WindowStyle.None;
        // CaptionHeight 0 gives the system no caption area, so dragging relies on the title bar
        // handler, while the 7-pixel border still allows resizing from the edges.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 0,
            ResizeBorderThickness = new Thickness(7),
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false
        });
        // The icon is applied once the native window handle exists.
        SourceInitialized += (_, _) => WindowsBranding.ApplyWindowIcon(this);
    }

    public string HeaderTitle
    {
        get => (string)GetValue(HeaderTitleProperty);
        set => SetValue(HeaderTitleProperty, value);
    }

    public string HeaderSubtitle
    {
        get => (string)GetValue(HeaderSubtitleProperty);
        set => SetValue(HeaderSubtitleProperty, value);
    }

    public bool ShowMinimize
    {
        get => (bool)GetValue(ShowMinimizeProperty);
        set => SetValue(ShowMinimizeProperty, value);
    }

    /// <summary>
    /// La maximisation reste proposée par défaut. Les utilitaires dont un agrandissement
    /// forcé masquerait le contenu peuvent la retirer sans renoncer au bouton de réduction.
    /// </summary>
    public bool ShowMaximize
    {
        get => (bool)GetValue(ShowMaximizeProperty);
        set => SetValue(ShowMaximizeProperty, value);
    }

    /// <summary>
    /// True si le gabarit chrome a matérialisé la barre et ses trois commandes.
    /// </summary>
    public bool ChromeReady { get; private set; }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Counts the parts found with the expected type, and ChromeReady needs all four.
        int wired = 0;
        if (GetTemplateChild("PART_TitleBar") is FrameworkElement bar)
        { bar.MouseLeftButtonDown += TitleBar_MouseLeftButtonDown; wired++; }
        if (GetTemplateChild("PART_Minimize") is Button min)
        { min.Click += (_, _) => WindowState = WindowState.Minimized; wired++; }
        if (GetTemplateChild("PART_Maximize") is Button max)
        { max.Click += (_, _) => ToggleMaximize(); wired++; }
        if (GetTemplateChild("PART_Close") is Button close)
        { close.Click += (_, _) => Close(); wired++; }
        ChromeReady = wired == 4;
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Double-clic : basculer maximiser/restaurer
        if (e.ClickCount == 2)
        {
            // A double-click toggles the window only when it is resizable, and it always returns
            // so that the second click does not start a drag.
            if (ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip) ToggleMaximize();
            return;
        }
        // Fenêtre maximisée : restaurer d'abord en gardant le curseur à la même
        // proportion horizontale de la barre, puis laisser glisser.
        if (WindowState == WindowState.Maximized)
        {
            // Example: a grab at x=300 on a 1200-wide maximized window gives a ratio of 0.25. With
            // a restored width of 800 and the cursor at screen x 900, Left becomes 900−200=700,
            // and Math.Max keeps it from going below 0.
            Point grab = e.GetPosition(this);
            double ratio = ActualWidth > 0 ? grab.X / ActualWidth : 0.5;
            WindowState = WindowState.Normal;
            Left = Math.Max(0, MouseHorizontalScreenPosition() - RestoreBounds.Width * ratio);
            Top = 0;
        }
        // DragMove throws if the left button is no longer down, and the drag is then skipped.
        try { DragMove(); } catch (InvalidOperationException) { }
    }

    private void ToggleMaximize()
    {
        // From Minimized, this goes to Maximized.
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    /// <summary>
    /// PointToScreen gives device pixels, and dividing by the DPI scale M11 gives the DIPs that
    /// Left uses. For example, 1350 at a scale of 1.5 gives 900. The scale falls back to 1 when
    /// there is no HwndSource.
    /// </summary>
    private double MouseHorizontalScreenPosition()
    {
        Point p = PointToScreen(Mouse.GetPosition(this));
        double scale = (PresentationSource.FromVisual(this) as HwndSource)?.CompositionTarget?
            .TransformToDevice.M11 ?? 1;
        return scale > 0 ? p.X / scale : p.X;
    }
}
