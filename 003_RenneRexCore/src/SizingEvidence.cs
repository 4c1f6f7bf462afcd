namespace RenneRex.Core
{
    /// <summary>
    /// Source-owned fixture/process facts consumed by material sizing.
    ///
    /// <para>
    /// This is the material-sizing analogue of <see cref="ScoreEvidence"/>:
    /// adapters read source machining rules, then hand the core a compiled value
    /// that does not import any file parser, profile database, or legacy product
    /// model. The values are in one coordinate frame: Z zero is the lower skeleton
    /// reference and the material top is an absolute Z in that same frame.
    /// </para>
    ///
    /// <para>
    /// <see cref="ProfileContour"/> is optional geometry context supplied by the
    /// adapter when it has already extracted the true CNC contour. The policy does
    /// not re-read DXF/NC. It uses the consequence set by the source rule: a fully
    /// closed through-cut can use plate-flow validation; support-tag/open evidence
    /// keeps immediate-support semantics.
    /// </para>
    /// </summary>
    public sealed record SizingEvidence(
        bool Closed,
        int ToolInOut,
        int ProcessType,
        double MaterialTop,
        double FinalDepth,
        double Diameter,
        int Compensation,
        double XYStock,
        double ZStock,
        bool HasSupportTags,
        IReadOnlyList<PointMm>? ProfileContour = null);
}
