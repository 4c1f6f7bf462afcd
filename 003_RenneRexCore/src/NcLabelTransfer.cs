/*
 * Copies a marked block of text from each source file into the matching staged target file, one
 * sheet at a time. PrepareAsync pairs sources with targets by the sheet number that SheetNumber
 * reads from each file name, using the regex that FilePattern builds, and then calls Replace on
 * the file bytes. Replace uses Range to find the text between the configured start and end marker
 * lines in both files. It puts the source's text in place of the target's, keeping the target's
 * markers and everything around them. Validate runs first, so bad markers or patterns raise
 * PlanException before any file is read.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace RenneRex.Core;

public static class NcLabelTransfer
{
    /// <summary>
    /// The pattern must contain the da.jg.bH() token exactly once, since splitting on it must give
    /// two parts. It may not contain a path separator. All other text is escaped, so it matches
    /// literally, ignoring case, with a one-second match timeout.
    /// </summary>
    private static Regex FilePattern(string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern) || pattern.Split(da.jg.bH(), StringSplitOptions.None).Length != 2 || pattern.IndexOfAny(new[] { '\\', '/' }) >= 0)
        {
            throw new PlanException(da.jg.bh());
        }
        var expression = Regex.Escape(pattern).Replace(Regex.Escape(da.jg.bH()), da.jg.bI()).Replace(da.jg.bi(), da.jg.bJ()).Replace(da.jg.bj(), da.jg.bK());
        return new(da.jg.bk() + expression + da.jg.bL(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    }
    /// <summary>
    /// Each marker must be non-blank, a single line and ASCII only. ASCII keeps it identical after
    /// Latin1 decoding. Start and end markers must also differ after trimming, ignoring case.
    /// </summary>
    public static void Validate(NcLabelSettings profile)
    {
        foreach (var marker in new[] { profile.SourceStart, profile.SourceEnd, profile.TargetStart, profile.TargetEnd })
        {
            if (!string.IsNullOrWhiteSpace(marker) && !marker.Contains('\r') && !marker.Contains('\n') && marker.All(static character => character <= 127))
            {
                continue;
            }

            throw new PlanException(da.jg.bh());
        }
        if (profile.SourceStart.Trim().Equals(profile.SourceEnd.Trim(), StringComparison.OrdinalIgnoreCase) || profile.TargetStart.Trim().Equals(profile.TargetEnd.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            throw new PlanException(da.jg.bh());
        }

        _ = FilePattern(profile.SourceFilePattern);
        _ = FilePattern(profile.TargetFilePattern);
    }
    public static int SheetNumber(string name, string pattern)
    {
        var match = FilePattern(pattern).Match(Path.GetFileName(name));
        // NumberStyles.None rejects signs and spaces, an overflowing value fails TryParse, and
        // zero is rejected, so only numbers from 1 upward pass.
        if (!match.Success || !int.TryParse(match.Groups[da.jg.bl()].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var number) || number < 1)
        {
            throw new PlanException(da.jg.bM());
        }

        return number;
    }
    /// <summary>
    /// Returns the character span strictly between the unique start-marker line and the first
    /// end-marker line after it, so both marker lines stay outside the span.
    /// </summary>
    private static (int Start, int End) Range(string text, string start, string end)
    {
        if (text.Contains('\0'))
        {
            throw new PlanException(da.jg.bm());
        }

        // Empty regex matches are dropped so they cannot be compared as marker lines.
        var lines = Regex.Matches(text, da.jg.bN()).Where(static item => item.Length > 0).ToArray();
        var markers = lines.Select(static (match, index) => (Match: match, Index: index)).Where(match => TrimmedLine(match.Match).Equals(start.Trim(), StringComparison.OrdinalIgnoreCase)).ToArray();
        // A start marker that is missing or appears more than once is an error.
        if (markers.Length != 1)
        {
            throw new PlanException(da.jg.bn());
        }

        var startMarker = markers[0];
        var endMarker = lines.Skip(startMarker.Index + 1).FirstOrDefault(item => TrimmedLine(item).Equals(end.Trim(), StringComparison.OrdinalIgnoreCase)) ?? throw new PlanException(da.jg.bn());
        // The start is the index just past the start line's match, and the end is where the end
        // line's match begins.
        return (startMarker.Match.Index + startMarker.Match.Length, endMarker.Index);
    }
    /// <summary>
    /// Latin1 maps each byte to one character and back, so any bytes outside the spliced span are
    /// kept exactly.
    /// </summary>
    public static byte[] Replace(byte[] source, byte[] target, NcLabelSettings profile)
    {
        Validate(profile);
        var old = System.Text.Encoding.Latin1.GetString(source);
        var current = System.Text.Encoding.Latin1.GetString(target);
        var oldRange = Range(old, profile.SourceStart, profile.SourceEnd);
        var currentRange = Range(current, profile.TargetStart, profile.TargetEnd);
        // An empty source block is rejected rather than erasing the target's block.
        if (oldRange.End == oldRange.Start)
        {
            throw new PlanException(da.jg.bO());
        }

        return System.Text.Encoding.Latin1.GetBytes(current[..currentRange.Start] + old[oldRange.Start..oldRange.End] + current[currentRange.End..]);
    }
    public static async Task<IReadOnlyList<NcLabelReplacement>> PrepareAsync(NcLabelSettings profile, IReadOnlyList<string> sources, IReadOnlyList<PublicationFile> targets, int sheetCount, CancellationToken cancellation = default)
    {
        if (!profile.Enabled)
        {
            return Array.Empty<NcLabelReplacement>();
        }

        Validate(profile);
        // Exactly sheetCount sources and targets are required.
        if (sheetCount < 1 || sources.Count != sheetCount || targets.Count != sheetCount)
        {
            throw new PlanException(da.jg.cV());
        }

        var old = new Dictionary<int, string>();
        var outputs = new Dictionary<int, PublicationFile>();
        foreach (var source in sources)
        {
            if (!old.TryAdd(SheetNumber(source, profile.SourceFilePattern), source))
            {
                throw new PlanException(da.jg.bM());
            }
        }

        foreach (var file in targets)
        {
            if (!outputs.TryAdd(SheetNumber(file.DestinationPath, profile.TargetFilePattern), file))
            {
                throw new PlanException(da.jg.bM());
            }
        }

        // With the counts equal to sheetCount and no duplicate numbers, this check means both
        // sides cover exactly sheets 1 to sheetCount.
        if (Enumerable.Range(1, sheetCount).Any(n => !old.ContainsKey(n) || !outputs.ContainsKey(n)))
        {
            throw new PlanException(da.jg.bM());
        }

        var plans = new List<NcLabelReplacement>();
        // Sheets are processed in ascending order, and cancellation is checked before each pair of
        // reads.
        foreach (var number in outputs.Keys.Order())
        {
            cancellation.ThrowIfCancellationRequested();
            var file = outputs[number];
            var oldBytes = await File.ReadAllBytesAsync(old[number], cancellation);
            var bytes = Replace(oldBytes, await File.ReadAllBytesAsync(file.StagedPath, cancellation), profile);
            plans.Add(new(old[number], file, number, bytes));
        }

        return plans;
    }
    /// <summary>
    /// A line is trimmed of line breaks and spaces, then of the characters a UTF-8 byte order mark
    /// becomes under Latin1, so a marker on a file's first line still matches.
    /// </summary>
    internal static string TrimmedLine(Match m) => m.Value.TrimEnd('\r', '\n').Trim().TrimStart('ï', '»', '¿');
}
