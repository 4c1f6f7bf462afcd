/*
 * Immutable record pairing two path ids with a from and to point.
 */
namespace RenneRex.Core;

public sealed record RapidSegment(
    string FromPathId, string ToPathId, PointMm From, PointMm To);
