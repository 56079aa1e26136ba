using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;

namespace Norvirex;

/// <summary>
/// An icon on a 24 by 24 grid, in SVG path syntax: Paths are stroked StrokeWidth wide, Fills are
/// filled. A Solid icon is only filled. A Mirror icon is drawn for right-to-left and flipped in
/// left-to-right layouts. The shapes are parsed once, on first use.
/// </summary>
public sealed class IconDef
{
    public double StrokeWidth { get; }
    public string[] Paths { get; }
    public string[] Fills { get; }
    public bool Mirror { get; }
    public bool Solid { get; }

    Geometry[]? strokes, fills;

    public IconDef(double strokeWidth, string[] paths, string[]? fills = null, bool mirror = false, bool solid = false)
    {
        StrokeWidth = strokeWidth;
        Paths = paths;
        Fills = fills ?? [];
        Mirror = mirror;
        Solid = solid;
    }

    public IEnumerable<Geometry> StrokeGeometry => strokes ??= Paths.Select(StreamGeometry.Parse).ToArray<Geometry>();
    public IEnumerable<Geometry> FillGeometry => fills ??= Fills.Select(StreamGeometry.Parse).ToArray<Geometry>();
}
