using System.Windows;
using System.Windows.Controls;
using Resources;

namespace RenneRex.Desktop;

/// <summary>Gives windows the theme's background and text brushes.</summary>
public static class BrandingServices
{
    /// <summary>
    /// The brushes are dynamic resource references, so a replaced palette reaches the window.
    /// </summary>
    public static void Apply(Window window)
    {
        window.SetResourceReference(Control.BackgroundProperty, LazyStringTable.at());
        window.SetResourceReference(Control.ForegroundProperty, LazyStringTable.Bj());
    }

    /// <summary>Applies the theme again to every open window after the palette was replaced.</summary>
    public static void Theme()
    {
        foreach (Window window in Application.Current.Windows) Apply(window);
    }
}
