namespace RenneRex.Core
{
    /// <summary>
    /// A 2-D outline that already sits in a panel's coordinate frame, ready to
    /// be scored by the FFD gap evaluator.
    ///
    /// <para>
    /// This is the geometric counterpart of <see cref="ScoredPart"/>. Where
    /// <see cref="ScoredPart"/> describes the part's <em>intent</em> (area,
    /// thickness, can-rotate, panel kind), <see cref="PlacementOutline"/> is
    /// the part's <em>shape</em> at the moment of evaluation - what an
    /// adapter contributes after running its extractor (LibreDWG, a
    /// hand-rolled G-code walker, or any other source). The two together
    /// form the minimum VRC needs to run an FFD mini-nest:
    /// <see cref="ScoredPart"/> drives the heuristic score, the outline drives
    /// the footprint computation that the evaluator calls.
    /// </para>
    ///
    /// <para>
    /// Frame: the caller hands in points already in the panel's coordinate
    /// system. Identity, mirror flip, and translation can be applied at the
    /// adapter layer before construction; the evaluator does not perform any
    /// of those transforms itself, deliberately, so the same contour can be
    /// scored against a panel and rendered on a sheet preview without
    /// duplicating transform logic.
    /// </para>
    /// </summary>
    /// <param name="PlacementId">
    /// Stable identifier of the candidate placement. Carried through to
    /// selected outputs so the front-end can cross-reference back to the
    /// adapter's own record (file path, project id, etc.).
    /// </param>
    /// <param name="Contour">
    /// Closed polygon vertices in millimetres, in the panel's frame. Does not
    /// need to be explicitly closed - the evaluator treats the last vertex as
    /// connected to the first implicitly. Empty contours are rejected as
    /// <see cref="PlacementEvaluationStatus.InvalidPart"/>.
    /// </param>
    /// <param name="Provider">
    /// Short label of the adapter that produced this outline (e.g.
    /// "manual", "csv", "gcode", "dxf"). Diagnostic only - never affects the
    /// score path.
    /// </param>
    public sealed record PlacementOutline(
        string PlacementId,
        IReadOnlyList<PointMm> Contour,
        string Provider = "");
}
