/*
 * Switches the application between two colour themes by replacing brush resources at application
 * level. Apply first settles Current on one of two values. It then maps fourteen resource keys to
 * that theme's colour strings and turns each string into a frozen SolidColorBrush stored under its
 * key. BrandingServices.Theme is called after every brush is in place.
 */
using Resources;

namespace RenneRex.Desktop
{
    /// <summary>Applies the standard or the dark theme by rewriting the
    /// application-level brush resources.</summary>
    public static class ThemeManager
    {
        /// <summary>The theme currently applied to the application.</summary>
        public static string Current { get; private set; } = LazyStringTable.D();

        /// <summary>Applies a theme. The dark theme value selects the dark theme;
        /// anything else selects the standard theme, so an unrecognised value
        /// can never strand the user.</summary>
        public static void Apply(string theme)
        {
            Current = theme == LazyStringTable.Bd() ? LazyStringTable.Bd() : LazyStringTable.D();
            bool dark = Current == LazyStringTable.Bd();

            Dictionary<string, string> palette = new()
            {
                [LazyStringTable.bk()] = dark ? LazyStringTable.bl() : LazyStringTable.bL(),
                [LazyStringTable.bM()] = dark ? LazyStringTable.bN() : LazyStringTable.bm(),
                [LazyStringTable.Be()] = dark ? LazyStringTable.bO() : LazyStringTable.bn(),
                [LazyStringTable.bo()] = dark ? LazyStringTable.bp() : LazyStringTable.bP(),
                [LazyStringTable.Bi()] = dark ? LazyStringTable.bq() : LazyStringTable.bQ(),
                [LazyStringTable.bR()] = dark ? LazyStringTable.bS() : LazyStringTable.br(),
                [LazyStringTable.at()] = dark ? LazyStringTable.bT() : LazyStringTable.bs(),
                [LazyStringTable.Bj()] = dark ? LazyStringTable.bU() : LazyStringTable.bt(),
                [LazyStringTable.BE()] = dark ? LazyStringTable.bV() : LazyStringTable.bu(),
                [LazyStringTable.au()] = dark ? LazyStringTable.bW() : LazyStringTable.bv(),
                [LazyStringTable.aV()] = dark ? LazyStringTable.bX() : LazyStringTable.bw(),
                [LazyStringTable.aU()] = dark ? LazyStringTable.bY() : LazyStringTable.bx(),
                [LazyStringTable.BI()] = dark ? LazyStringTable.bZ() : LazyStringTable.by(),
                [LazyStringTable.BJ()] = dark ? LazyStringTable.CA() : LazyStringTable.bz()
            };

            foreach (KeyValuePair<string, string> pair in palette)
            {
                // Each colour string must parse with ColorConverter; a parse failure throws out of
                // Apply after Current and any earlier brushes have already changed.
                System.Windows.Media.SolidColorBrush brush =
                    new((System.Windows.Media.Color)
                        System.Windows.Media.ColorConverter.ConvertFromString(pair.Value));
                // Freezing makes the brush immutable, so WPF can share it and skip change
                // notification.
                brush.Freeze();
                // Assignment replaces any existing resource under the key; DynamicResource
                // references pick up the new brush, while StaticResource references keep the old
                // one.
                System.Windows.Application.Current.Resources[pair.Key] = brush;
            }

            BrandingServices.Theme();
        }
    }
}
