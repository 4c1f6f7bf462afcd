/*
 * Holds one immutable row of preformatted before/after text values, with optional WPF brushes
 * paired to those values and a time-improvement flag.
 */
using System.Windows.Media;

namespace RenneRex.Desktop;

/// <summary>
/// Only the first four values are required; the rest default to empty strings, null brushes and
/// false.
/// </summary>
public sealed record ComparisonRow(
    string Name,
    string Before,
    string After,
    string Gain,
    string BeforeTravel = "",
    string AfterTravel = "",
    string Percent = "",
    Brush? BeforeBrush = null,
    Brush? AfterBrush = null,
    Brush? BeforeTravelBrush = null,
    Brush? AfterTravelBrush = null,
    Brush? GainBrush = null,
    bool TimeImproved = false
);
