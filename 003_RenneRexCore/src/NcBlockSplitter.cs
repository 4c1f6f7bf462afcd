/*
 * Builds per-sheet NC output file names and cuts a flat list of NC program lines into one block
 * per sheet. Split scans the lines once, and a local Complete closes the shared buffer into the
 * block list. The block count must match the expected sheet count.
 */
using System.Text.RegularExpressions;

namespace RenneRex.Core;

public static class NcBlockSplitter
{
    /// <summary>
    /// The suffix must contain exactly one brace marker, which the sheet number replaces. The text
    /// around the marker must be usable in a file name, and the suffix may not end in a space or
    /// dot.
    /// </summary>
    public static string FileName(
        string projectName,
        int sheetNumber,
        string extension,
        string suffix = "(A{plaka})")
    { if(sheetNumber<1 || string.IsNullOrWhiteSpace(suffix))throw new PlanException(Localization.ExceptionText("invalid_plan"));var markers=Regex.Matches(suffix,"\\{[^{}]+\\}");if(markers.Count!=1)throw new PlanException(Localization.ExceptionText("invalid_plan"));var marker=markers[0];var literal=suffix.Remove(marker.Index,marker.Length);if(literal.IndexOfAny(Path.GetInvalidFileNameChars())>=0||literal.Any(char.IsControl)||suffix.EndsWith(' ')||suffix.EndsWith('.'))throw new PlanException(Localization.ExceptionText("invalid_plan"));var number=sheetNumber.ToString("D"+marker.Groups[1].Length,System.Globalization.CultureInfo.InvariantCulture);return projectName+suffix.Replace(marker.Value,number,StringComparison.Ordinal)+extension; }

    public static IReadOnlyList<IReadOnlyList<string>> Split(
        IReadOnlyList<string> lines,
        string? startMarker,
        string? endMarker,
        int expectedSheetCount)
    {
        startMarker = startMarker?.Trim();
        endMarker = endMarker?.Trim();
        var hasStartMarker = !string.IsNullOrEmpty(startMarker);
        var hasEndMarker = !string.IsNullOrEmpty(endMarker);
        // At least one marker is needed, or no line could ever mark a block boundary.
        if ((!hasStartMarker && !hasEndMarker) || expectedSheetCount < 1)
            throw new PlanException(Localization.ExceptionText("block_boundaries"));

        var blocks = new List<IReadOnlyList<string>>();
        var buffer = new List<string>();

        void Complete()
        {
            blocks.Add(buffer.ToArray());
            buffer.Clear();
        }

        var insideBoundedBlock = false;
        foreach (var raw in lines)
        {
            var trimmed = raw.Trim();
            // Matching is case-insensitive on the trimmed line: a start marker must open it, an
            // end marker must close it.
            var isStartLine = hasStartMarker &&
                              trimmed.StartsWith(startMarker!, StringComparison.OrdinalIgnoreCase);
            var isEndLine = hasEndMarker &&
                            trimmed.EndsWith(endMarker!, StringComparison.OrdinalIgnoreCase);

            // With both markers, lines outside a start/end pair are dropped, and the end line
            // stays in its block.
            if (hasStartMarker && hasEndMarker)
            {
                if (!insideBoundedBlock)
                {
                    if (!isStartLine) continue;
                    insideBoundedBlock = true;
                    buffer.Clear();
                    buffer.Add(raw);
                }
                else
                {
                    buffer.Add(raw);
                    if (isEndLine)
                    {
                        Complete();
                        insideBoundedBlock = false;
                    }
                }
            }
            else if (hasStartMarker)
            {
                // With only a start marker, lines before the first start are skipped, and each
                // start line opens a new block.
                if (isStartLine)
                {
                    if (buffer.Count > 0) Complete();
                    insideBoundedBlock = true;
                }
                if (insideBoundedBlock) buffer.Add(raw);
            }
            else
            {
                // With only an end marker, every line is kept, and each end line closes a block.
                buffer.Add(raw);
                if (isEndLine) Complete();
            }
        }

        // Trailing lines, including a block whose end marker never came, still count as a block.
        if (buffer.Count > 0) Complete();
        if (blocks.Count != expectedSheetCount)
            throw new PlanException(Localization.ExceptionText("sheet_count_mismatch"));
        return blocks;
    }
}
