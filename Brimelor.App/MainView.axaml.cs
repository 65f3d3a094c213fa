using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Brimelor.App;

/// <summary>
/// Shell layout: top trial bar + content area with a left icon navigation rail
/// beside the current screen, or one of the setup / sign-in screens.
/// </summary>
public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
    }
}

/// <summary>
/// Actual icon glyph per menu key — each one visually echoes the page heading
/// icon so the whole app speaks one visual language.
/// </summary>
public sealed class MenuIcons : IValueConverter
{
    /// <summary>
    /// This shared instance is referenced from XAML through x:Static. It holds no state, so every
    /// rail item can use it.
    /// </summary>
    public static MenuIcons Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // A null or non-string value returns null, so the rail's Path draws no icon.
        if (value is not string key) return null;
        // Keys must match the menu item keys exactly and are case-sensitive. A key with no case
        // here falls to the empty-string default, so a new menu entry needs its own case. The path
        // is parsed again on every conversion, giving a fresh Geometry each time.
        return Geometry.Parse(key switch
        {
            "sale" =>
                // cart — shopping/sales cart
                "M6 18h12a2 2 0 0 1 2 2v2H4v-2a2 2 0 0 1 2-2z M9 18a1 1 0 1 0 0-2a1 1 0 0 0 0 2z M17 18a1 1 0 1 0 0-2a1 1 0 0 0 0 2z M5 4h3l2 11 M10 9h9l-1.5 6h-6",
            "invoices" =>
                // invoice — receipt with lines
                "M6 3h9l4 4v14l-3-2-2 2-2-2-2 2-2-2-3 2V4a1 1 0 0 1 1-1z M9 10h7 M9 14h7 M9 18h5",
            "catalog" =>
                // catalogue — cube / box with scan corners
                "M12 3l7 4v10l-7 4l-7-4V7l7-4z M12 7v10 M5 7l7 4l7-4 M4 4h3 M17 4h3 M4 20h3 M17 20h3",
            "excel" =>
                // import — cloud upload into a tray
                "M12 14V5 M8.5 8.3L12 5l3.5 3.3 M7 14h-2a4 4 0 0 0 0 8h14a4 4 0 0 0 0-8h-2 M20 14v4",
            "purchases" =>
                // purchase — warehouse box with arrow in
                "M4 10h16v10H4z M3 7l9-4 9 4 M8 14h8 M12 18V14 M10 16l2-2 2 2",
            "expenses" =>
                // expense — wallet
                "M4 7h16v12H4z M16 13h3v3h-3z M4 7l2-3h12l2 3 M4 13h12",
            "cash" =>
                "M3 7h18v12H3z M3 10h18 M3 14h18 M7 10v4 M17 10v4",
            // single‑folder DB icon (no scan‑line clutter)
            "settings" =>
                "M3 6 Q3 4 5 4 L9 4 C9.5 4 10 4.3 10.2 4.8 L11 6 H19 Q21 6 21 8 V18 Q21 20 19 20 H5 Q3 20 3 18 Z M9 12 Q11 13.5 14 12 L14 15 Q11 16.5 9 15 L9 12 M9 13.5 Q11 15 14 13.5",
            "reports" =>
                // chart — bars with trend line
                "M4 20h16 M7 16V9 M12 16V5 M17 16v-6 M5 13l5-4l5 3l5-3",
            "rate" =>
                // exchange — two opposing arrows
                "M7 7h11l-3-3 M17 17H6l3 3 M18 7l-2 2 M6 17l2-2",
            "users" =>
                // users — manage users (group)
                "M17.5 9a2.5 2.5 0 1 0 0-5H17 M23 21v-2a3.5 3.5 0 0 0-2-3.15 M9 11a4 4 0 1 0 0-8a4 4 0 0 0 0 8z M2 21v-2a4 4 0 0 1 4-4h6a4 4 0 0 1 4 4v2",
            "audit" =>
                // audit log — history clock
                "M5 12A7 7 0 1 0 7 7l-2.5 2.5 M3.5 4.5V10H9 M12 8v4l2.5 2",
            "passwords" =>
                // change password — shield with check
                "M12 3l8 3v5c0 5-3.5 8-8 10c-4.5-2-8-5-8-10V6z M9.5 12l2 2.2l4-4.4",
            _ => ""
        });
    }

    /// <summary>
    /// Only one-way bindings are supported; a two-way binding on Data would throw here.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
