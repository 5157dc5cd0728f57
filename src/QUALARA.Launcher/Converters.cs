/*
 * Avalonia value converters for the launcher's XAML bindings, each a static field built from a
 * lambda. Width clamps a 0–1 fraction and scales it by the numeric parameter, so 0.4 with "300"
 * gives 120 and 1.7 gives 300. Glyph turns an OrbGlyph into path geometry, and any value without
 * its own arm gets the ring. IsTab compares a tab index to its integer parameter. Percent turns
 * 0.456 into "46%". Null or whitespace text makes NotEmpty false.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using QUALARA.Launcher.ViewModels;

namespace QUALARA.Launcher;

// XAML converters, exposed as `public static readonly` fields.
public static class Converters
{
    // ----- widths & geometry -----
    public static readonly FuncValueConverter<double, string, double> Width =
        new((v, p) => Math.Clamp(v, 0d, 1d)
            * double.Parse(p ?? "0", CultureInfo.InvariantCulture));

    // Orb glyph paths
    public static readonly FuncValueConverter<OrbGlyph, Geometry?> Glyph =
        new(g => Geometry.Parse(g switch
        {
            OrbGlyph.Play     => "M37,26 L79,50 L37,74 Z",
            OrbGlyph.Download => "M43,19 H57 V46 H70 L50,68 L30,46 H43 Z M30,74 H70 V81 H30 Z",
            OrbGlyph.Retry    => "M65.0,24.0 A30,30 0 1 1 30.7,27.0 L36.5,33.9 A21,21 0 1 0 60.5,31.8 Z "
                                 + "M69.0,17.1 L50.9,24.5 L56.5,38.7 Z",
            OrbGlyph.Wait     => "M34,22 H66 L52,50 L66,78 H34 L48,50 Z",
            _                 => "M50,6 A44,44 0 0 1 94,50 L85,50 A35,35 0 0 0 50,15 Z "
                                 + "M50,94 A44,44 0 0 1 6,50 L15,50 A35,35 0 0 0 50,85 Z", // ring (Busy)
        }));

    /// <summary>
    /// True only for Busy, which has no arm of its own in Glyph and so gets the fallback ring path.
    /// </summary>
    public static readonly FuncValueConverter<OrbGlyph, bool> IsSpinner =
        new(g => g == OrbGlyph.Busy);

    // ----- tab selection indicator -----
    public static readonly FuncValueConverter<int, string, bool> IsTab =
        new((t, p) => t == int.Parse(p ?? "-1"));

    // ----- online badge color -----
    public static readonly FuncValueConverter<bool, IBrush?> OnlineBrush =
        new(on => on ? new SolidColorBrush(Color.Parse("#7CFF6B"))
                     : new SolidColorBrush(Color.Parse("#FF4A3A")));

    // ----- progress percentage label -----
    public static readonly FuncValueConverter<double, string?> Percent =
        new(v => $"{v * 100:0}%");

    // ----- non-empty text check -----
    public static readonly FuncValueConverter<string?, bool> NotEmpty =
        new(s => !string.IsNullOrWhiteSpace(s));
}
