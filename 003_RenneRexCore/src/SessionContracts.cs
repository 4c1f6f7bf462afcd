/*
 * Immutable records for a sheet's size, origin and optional thickness, and for a path's contour
 * geometry.
 */
namespace RenneRex.Core;

public sealed record SheetRecord(string Id, string Name, double WidthMm, double HeightMm, double OriginX, double OriginY, double? ThicknessMm = null);
public sealed record PathGeometry(string PathId, string Name, IReadOnlyList<PointMm> Contour, IReadOnlyList<IReadOnlyList<PointMm>>? CuttingRuns = null);
