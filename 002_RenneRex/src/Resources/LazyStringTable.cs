using System.Runtime.InteropServices;

namespace Resources
{
    /// <summary>
    /// Methods return literals rather than fields; each call yields the same text, so callers may
    /// cache results freely.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class LazyStringTable
    {
        public static string AppXamlUri()
        {
            // Pack-relative URI: the assembly name before ";component" must match the built
            // assembly, or WPF cannot locate the XAML resource.
            return "/RenneRex;component/app.xaml";
        }
        public static string LicenseWindowXamlUri()
        {
            return "/RenneRex;component/licensewindow.xaml";
        }
        public static string ComponentName()
        {
            return "RenneRex";
        }
        public static string MainWindowXamlUri()
        {
            return "/RenneRex;component/mainwindow.xaml";
        }
        public static string SettingsWindowXamlUri()
        {
            return "/RenneRex;component/settingswindow.xaml";
        }
        public static string ApiUrl()
        {
            return "https://licensing.example/api.php";
        }
    }
}
