/*
 * Holds string constants, each returned by a parameterless static method: start-choice keywords,
 * separators, regex pieces for label file patterns, hardware claim names, licence statuses, and
 * the codes or messages raised by label, licence and sheet-group checks. The tests compare
 * PlanException.Code values and exception messages against these methods rather than against
 * literals. Changing a returned string therefore changes what those assertions expect.
 */
namespace da
{
    internal static class jg
    {
        /// <summary>
        /// CORNER matches the default start preference that CoverEngineTests gives each path.
        /// </summary>
        public static string E()
        {
            return "CORNER";
        }
        public static string e()
        {
            return "OPEN_END";
        }
        public static string F()
        {
            return "NO_CHANGE";
        }
        /// <summary>
        /// The at sign and the vertical bar are returned as single-character separators.
        /// </summary>
        public static string f()
        {
            return "@";
        }
        public static string G()
        {
            return "|";
        }
        public static string g()
        {
            return "";
        }
        /// <summary>
        /// A code string for a start that cannot be found.
        /// </summary>
        public static string H()
        {
            return "StartNotFound";
        }
        /// <summary>
        /// A prefix string and a name string; the prefix ends in a hyphen, so a suffix can be
        /// appended directly.
        /// </summary>
        public static string cS()
        {
            return "packet-";
        }
        public static string bA()
        {
            return "MachiningPacket";
        }
        public static string BP()
        {
            return ";";
        }
        public static string cu()
        {
            return "=";
        }
        /// <summary>
        /// A {plaka} placeholder sits next to a regex group of one or more digits named plaka.
        /// FileTests validates a source pattern holding {plaka} twice with NcLabelTransfer.Validate
        /// and expects the bh code.
        /// </summary>
        public static string bH()
        {
            return "{plaka}";
        }
        public static string bh()
        {
            return "LabelSettings";
        }
        public static string bI()
        {
            return "(?<plaka>[0-9]+)";
        }
        /// <summary>
        /// Each escaped wildcard (a backslash before * or ?) is paired with its regex replacement:
        /// .* for any run of characters and . for any one character. The ^ and $ anchors make a
        /// whole name match.
        /// </summary>
        public static string bi()
        {
            return "\\*";
        }
        public static string bJ()
        {
            return ".*";
        }
        public static string bj()
        {
            return "\\?";
        }
        public static string bK()
        {
            return ".";
        }
        public static string bk()
        {
            return "^";
        }
        public static string bL()
        {
            return "$";
        }
        public static string bl()
        {
            return "plaka";
        }
        /// <summary>
        /// Codes for label transfer failures. FileTests expects bM for a bad sheet number in a file
        /// name, bm for a NUL byte inside a label, bn for a missing marker, bO for an empty label
        /// and cV for unequal source and target counts.
        /// </summary>
        public static string bM()
        {
            return "LabelSheet";
        }
        public static string bm()
        {
            return "LabelBinary";
        }
        /// <summary>
        /// Regex for one line: any non-newline characters, then an optional newline, so a last line
        /// without a line end still matches.
        /// </summary>
        public static string bN()
        {
            return "[^\n]*\n?";
        }
        public static string bn()
        {
            return "LabelMarker";
        }
        public static string bO()
        {
            return "LabelEmpty";
        }
        public static string cV()
        {
            return "LabelCount";
        }
        /// <summary>
        /// Claim keys for hardware identity. LicenseTests builds its machine from the first four
        /// keys only.
        /// </summary>
        public static string Bx()
        {
            return "board";
        }
        public static string BY()
        {
            return "disk";
        }
        public static string By()
        {
            return "volume";
        }
        public static string BZ()
        {
            return "cpu";
        }
        public static string Bz()
        {
            return "bios";
        }
        /// <summary>
        /// Code used for forged, mismatched or stale leases. RS256 is the algorithm name that Sign
        /// writes into the envelope.
        /// </summary>
        public static string BR()
        {
            return "LicenseInvalid";
        }
        public static string Br()
        {
            return "RS256";
        }
        public static string BS()
        {
            return "NestOptimizer";
        }
        /// <summary>
        /// Lease status values. LicenseTests expects expired to raise the LicenseExpired code and
        /// revoked to raise LicenseInactive.
        /// </summary>
        public static string Bs()
        {
            return "active";
        }
        public static string BT()
        {
            return "suspended";
        }
        public static string Bt()
        {
            return "expired";
        }
        public static string BU()
        {
            return "revoked";
        }
        public static string Bu()
        {
            return "LicenseInactive";
        }
        public static string BV()
        {
            return "LicenseExpired";
        }
        public static string Bv()
        {
            return "LeaseExpired";
        }
        public static string BW()
        {
            return "LicenseFeature";
        }
        public static string Bw()
        {
            return "LicenseHardware";
        }
        public static string BX()
        {
            return "LicenseClock";
        }
        /// <summary>
        /// Messages raised when rough and finish stages disagree, one for each stage check in
        /// CoverEngineTests.
        /// </summary>
        public static string Cu()
        {
            return "StagePaths";
        }
        public static string CU()
        {
            return "StagePlan";
        }
        public static string CV()
        {
            return "StageStart";
        }
        public static string Cv()
        {
            return "StageRepresentative";
        }
        public static string CW()
        {
            return "StageSignature";
        }
        /// <summary>
        /// A signature starting with this prefix is refused by the stage check, as CoverEngineTests
        /// shows with fixed:servo.
        /// </summary>
        public static string DF()
        {
            return "fixed:";
        }
        /// <summary>
        /// Messages raised when members of a sheet group do not match.
        /// </summary>
        public static string Cw()
        {
            return "GroupLayout";
        }
        public static string CX()
        {
            return "GroupRepresentativeMissing";
        }
        public static string Cx()
        {
            return "GroupRepresentativeNotFirst";
        }
        public static string CY()
        {
            return "GroupLayoutKeys";
        }
        public static string Cy()
        {
            return "GroupMembers";
        }
        public static string CZ()
        {
            return "GroupPaths";
        }
    }
}
