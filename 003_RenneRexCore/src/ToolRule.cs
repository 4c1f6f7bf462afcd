namespace RenneRex.Core
{
    /// <summary>
    /// Versioned-evidence rank of a machine tool, with the data needed to
    /// reproduce its use in a VMC or 5-axis post.
    ///
    /// <para>
    /// The legacy product's evidence-based tool pass (<c>VM_UpdateToolByNC</c>)
    /// does not rank tools by diameter. It reads the <c>Core/NC/*.prm</c> files -
    /// one per tool, holding the diameter, length, and compensation - pulls the
    /// diameters actually used into the project's own <c>XY_Takim</c> list and
    /// sorts that list descending.
    /// </para>
    ///
    /// <para>
    /// And the post needs the whole tool definition, not just a rank. Shops run the
    /// same diameter under several different tool numbers and offsets - that is how
    /// offset-based wear compensation is done - and a customer's custom tool lives in
    /// the project even when the template post doesn't. Dropping the tool number makes
    /// the post's tool registry missing and its lookup a hard error instead of a clean
    /// fallback.
    /// </para>
    ///
    /// <para>
    /// <see cref="Rank"/>: 1 is the largest tool, ascending. Matches the legacy
    /// sort (descending diameter) with the rank inverted so callers can sort
    /// ascending without thinking about it. <see cref="Number"/> and
    /// <see cref="Offset"/> carry straight through to the unified NC, where a
    /// P-address names exactly one tool.
    /// </para>
    /// </summary>
    public sealed record ToolRule(
        string Name,
        int Number,
        int Offset,
        int Rank,
        string SourcePath = "");
}
