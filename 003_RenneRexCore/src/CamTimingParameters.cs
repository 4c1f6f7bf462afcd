namespace RenneRex.Core
{
    /// <summary>
    /// The machine-timing calibration that turns an NC program's traced motion into
    /// seconds. Everything the wall-clock estimate needs that no .nc states.
    ///
    /// <para>
    /// The G-code says what moves where and at what feed. It does not say what a
    /// machine charges to reposition in air or stop to change a tool. Those live
    /// in the machine's standing data - the same slot
    /// <c>machine/&lt;post&gt;.cam.json</c> fills for the rest of what the engine
    /// holds about a machine that owns no .nc record to read it from.
    /// </para>
    ///
    /// <para>
    /// The hashes are here for traceability. A cycle's seconds carry no meaning
    /// apart from the post that moved it and the table that priced it - the same
    /// program is three different invoices under three different posts. So the
    /// post's path and hash travel with the rates.
    /// </para>
    /// </summary>
    public sealed record CamTimingParameters(
        string PostPath,
        string PostSha256,
        double RapidXYMmPerMinute,
        double RapidZMmPerMinute,
        double ToolChangeSeconds);
}
