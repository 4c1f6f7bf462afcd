/*
 * Collects the program's fixed text in one place. Each static method takes no arguments and
 * returns one string literal, with no state, no branching and no dependence on call order. The
 * values fall into groups: component resource paths, a service address, theme names, brush keys
 * each followed by two color strings, hardware class and property names, query fragments, a run of
 * upper-case values, a path, operation verbs and status names. Every body returns a literal, and
 * C# interns literals, so repeated calls, and methods with equal text, hand back the same string
 * instance.
 */
using System.Runtime.InteropServices;

namespace Resources
{
    /// <summary>
    /// The class declares only static methods and no fields, so its instances would carry no data.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class LazyStringTable
    {
        /// <summary>
        /// Uses the WPF relative pack form, where the text before ;component names the assembly and
        /// the rest is the file inside it; LicenseWindowXamlUri, MainWindowXamlUri and
        /// SettingsWindowXamlUri use the same form.
        /// </summary>
        public static string AppXamlUri()
        {
            return "/RenneRex;component/app.xaml";
        }
        public static string LicenseWindowXamlUri()
        {
            return "/RenneRex;component/licensewindow.xaml";
        }
        /// <summary>
        /// Matches the assembly segment of the four resource paths, so renaming it in one place
        /// leaves the others pointing at the old name.
        /// </summary>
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
        public static string E()
        {
            return "";
        }
        /// <summary>
        /// Lowercase theme name, paired with the one Bd returns; both come just before the brush
        /// table.
        /// </summary>
        public static string D()
        {
            return "light";
        }
        public static string Bd()
        {
            return "dark";
        }
        /// <summary>
        /// Starts the brush table: fourteen keys, each followed at once by exactly two #AARRGGBB
        /// strings, for example bk then bL and bl, or bo then bP and bp.
        /// </summary>
        public static string bk()
        {
            return "DesktopBrush";
        }
        public static string bL()
        {
            return "#FF1F2937";
        }
        public static string bl()
        {
            return "#FFE5E7EB";
        }
        public static string bM()
        {
            return "AccentBrush";
        }
        public static string bm()
        {
            return "#FFC2410C";
        }
        public static string bN()
        {
            return "#FFFB923C";
        }
        public static string Be()
        {
            return "SuccessBrush";
        }
        public static string bn()
        {
            return "#FF15803D";
        }
        public static string bO()
        {
            return "#FF4ADE80";
        }
        /// <summary>
        /// Keys from here on carry a dotted Brush. prefix, while the three before it do not;
        /// SuccessBrush and Brush.Success are separate keys with different colors, so a lookup must
        /// use the exact text.
        /// </summary>
        public static string bo()
        {
            return "Brush.Success";
        }
        public static string bP()
        {
            return "#FF0F766E";
        }
        public static string bp()
        {
            return "#FF2DD4BF";
        }
        public static string Bi()
        {
            return "Brush.TextMuted";
        }
        public static string bQ()
        {
            return "#FF6B7280";
        }
        public static string bq()
        {
            return "#FF9CA3AF";
        }
        public static string bR()
        {
            return "Brush.Surface";
        }
        public static string br()
        {
            return "#FFFFFFFF";
        }
        /// <summary>
        /// Holds the same text as bL, so both calls yield one interned instance and compare equal
        /// by reference as well as by value.
        /// </summary>
        public static string bS()
        {
            return "#FF1F2937";
        }
        public static string at()
        {
            return "Brush.Background";
        }
        public static string bs()
        {
            return "#FFF3F4F6";
        }
        public static string bT()
        {
            return "#FF111827";
        }
        public static string Bj()
        {
            return "Brush.Text";
        }
        /// <summary>
        /// Holds the same text as bT, the second color of the Brush.Background entry.
        /// </summary>
        public static string bt()
        {
            return "#FF111827";
        }
        public static string bU()
        {
            return "#FFF9FAFB";
        }
        public static string BE()
        {
            return "Brush.Border";
        }
        public static string bu()
        {
            return "#FFD1D5DB";
        }
        public static string bV()
        {
            return "#FF374151";
        }
        public static string au()
        {
            return "Brush.Sheet";
        }
        public static string bv()
        {
            return "#FFFDF6E3";
        }
        public static string bW()
        {
            return "#FF1E293B";
        }
        public static string aV()
        {
            return "Brush.Path";
        }
        public static string bw()
        {
            return "#FF2563EB";
        }
        public static string bX()
        {
            return "#FF60A5FA";
        }
        public static string aU()
        {
            return "Brush.Selected";
        }
        public static string bx()
        {
            return "#FFDC2626";
        }
        public static string bY()
        {
            return "#FFF87171";
        }
        public static string BI()
        {
            return "Brush.Rapid";
        }
        public static string by()
        {
            return "#FF9333EA";
        }
        public static string bZ()
        {
            return "#FFC084FC";
        }
        public static string BJ()
        {
            return "Brush.StartOption";
        }
        public static string bz()
        {
            return "#FFF59E0B";
        }
        public static string CA()
        {
            return "#FFFBBF24";
        }
        /// <summary>
        /// The five lowercase names from board to bios come in the same order as the five Machine
        /// names that follow them.
        /// </summary>
        public static string Ca()
        {
            return "board";
        }
        public static string CC()
        {
            return "disk";
        }
        public static string Cd()
        {
            return "volume";
        }
        public static string Ce()
        {
            return "cpu";
        }
        public static string Cf()
        {
            return "bios";
        }
        public static string CB()
        {
            return "MachineBoard";
        }
        public static string Cc()
        {
            return "MachineDisk";
        }
        public static string CE()
        {
            return "MachineVolume";
        }
        public static string CF()
        {
            return "MachineProcessor";
        }
        public static string CG()
        {
            return "MachineFirmware";
        }
        /// <summary>
        /// Identifier, SerialNumber and Version are returned as plain property-name text.
        /// </summary>
        public static string Cb()
        {
            return "Identifier";
        }
        public static string CD()
        {
            return "SerialNumber";
        }
        public static string Cg()
        {
            return "Version";
        }
        /// <summary>
        /// Shares the RenneRex. dotted prefix with the name CS returns.
        /// </summary>
        public static string Ch()
        {
            return "RenneRex.MachineQuery";
        }
        public static string CI()
        {
            return "Connect";
        }
        public static string Ci()
        {
            return ".";
        }
        public static string CJ()
        {
            return "machine";
        }
        public static string Cj()
        {
            return "Query";
        }
        /// <summary>
        /// The trailing space here and the spaces around FROM in Ck let the pieces be joined
        /// directly: "SELECT " + "SerialNumber" + " FROM " + "MachineDisk" gives SELECT
        /// SerialNumber FROM MachineDisk.
        /// </summary>
        public static string CK()
        {
            return "SELECT ";
        }
        public static string Ck()
        {
            return " FROM ";
        }
        public static string CL()
        {
            return "Properties";
        }
        public static string Cl()
        {
            return "Item";
        }
        public static string CM()
        {
            return "ToString";
        }
        public static string Cm()
        {
            return "Value";
        }
        /// <summary>
        /// Six fixed upper-case values, from this one to SYSTEMSERIALNUMBER, including eight zeros
        /// in a row; each is returned exactly as written, punctuation included.
        /// </summary>
        public static string CN()
        {
            return "TOBEFILLEDBYO.E.M.";
        }
        public static string Cn()
        {
            return "DEFAULTSTRING";
        }
        public static string CO()
        {
            return "NONE";
        }
        public static string Co()
        {
            return "UNKNOWN";
        }
        public static string CP()
        {
            return "00000000";
        }
        public static string Cp()
        {
            return "SYSTEMSERIALNUMBER";
        }
        /// <summary>
        /// PascalCase status name, in the same style as LicenseNotActivated, LicenseReleased,
        /// LicenseServiceUnavailable, LicenseServiceRefused and LicenseKeyMissing further down.
        /// </summary>
        public static string CH()
        {
            return "HardwareUnavailable";
        }
        /// <summary>
        /// The doubled backslash is a C# escape, so the returned text holds one backslash between
        /// SOFTWARE and RenneRex.
        /// </summary>
        public static string CQ()
        {
            return "SOFTWARE\\RenneRex";
        }
        public static string Cq()
        {
            return "MachineId";
        }
        /// <summary>
        /// Ends in a colon, so text appended to it stays separated: "RenneRex:" + "abc" gives
        /// RenneRex:abc.
        /// </summary>
        public static string CR()
        {
            return "RenneRex:";
        }
        public static string T()
        {
            return "LicenseNotActivated";
        }
        /// <summary>
        /// First of five lowercase verbs, lease, release, renew, activate and launch, which appear
        /// together here and nowhere else in the table.
        /// </summary>
        public static string f()
        {
            return "lease";
        }
        public static string cw()
        {
            return "release";
        }
        public static string cx()
        {
            return "renew";
        }
        public static string cy()
        {
            return "activate";
        }
        public static string cX()
        {
            return "launch";
        }
        public static string cY()
        {
            return "LicenseReleased";
        }
        public static string cz()
        {
            return "LicenseServiceUnavailable";
        }
        public static string cZ()
        {
            return "LicenseServiceRefused";
        }
        /// <summary>
        /// Four zero fields separated by dots, unlike CP, which returns eight zeros with no
        /// separators.
        /// </summary>
        public static string CT()
        {
            return "0.0.0.0";
        }
        public static string CS()
        {
            return "RenneRex.LicensePublicKey.pem";
        }
        public static string Cs()
        {
            return "LicenseKeyMissing";
        }
    }
}
