namespace RenneRex.Core
{
    /// <summary>
    /// The personalization rule set - which prefix and suffix locate the part-name
    /// comment inside an NC file, and which file-name patterns mark source and
    /// printable labels. Resolved from a project's runtime config at the boundary
    /// and passed in.
    ///
    /// Every parameter has a default, so the record can be constructed without
    /// arguments.
    /// </summary>
    /// <param name="Enabled">Off by default - nothing a caller passes changes until this is
    /// explicitly enabled, so existing callers are byte-for-byte unaffected.</param>
    /// <param name="SourceStart">Prefix locating the part name in the source, to the end of line -
    /// default <c>[PARAMETRI01]</c>.</param>
    /// <param name="SourceEnd">Suffix closing the source marker, also to the end of line - default <c>%</c>.</param>
    /// <param name="TargetStart">Prefix placed on the target's own line, ahead of the nesting name -
    /// default <c>[PARAMETRI01]</c>.</param>
    /// <param name="TargetEnd">Suffix closing the target marker, also on the target's own line - default <c>%</c>.</param>
    /// <param name="SourceFilePattern">File-name pattern of a source NC, whose <c>{plaka}</c> is a runtime
    /// value - default <c>*_s{plaka}.*</c>.</param>
    /// <param name="TargetFilePattern">File-name pattern of the printable NC, whose <c>{plaka}</c> is a
    /// runtime value - default <c>*(A{plaka}).*</c>.</param>
    public sealed record NcLabelSettings(
        bool Enabled = false,
        string SourceStart = "[PARAMETRI01]",
        string SourceEnd = "%",
        string TargetStart = "[PARAMETRI01]",
        string TargetEnd = "%",
        string SourceFilePattern = "*_s{plaka}.*",
        string TargetFilePattern = "*(A{plaka}).*");
}
