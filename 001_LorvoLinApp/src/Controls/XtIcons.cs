/*
 * Builds the app's shared icon shapes as 24x24 path geometries and turns any of them into a sized,
 * coloured Path control. Each geometry is parsed once from path markup into a static field and
 * then handed to New, which decides whether the brush fills the shape or draws its outline.
 * Callers read a field such as Home and pass it to New with a brush and an optional size.
 */
using Avalonia.Media;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;

namespace LorvoLin.App.Controls;

/// <summary>
/// 24x24 path icons. Each icon paints a filled or outlined Path coloured by the
/// supplied brush.
/// </summary>
public static class XtIcons
{
    static Geometry Parse(string data) => Geometry.Parse(data);

    /// <summary>
    /// Outline mode strokes 1.6 wide with no fill, and filled mode has no stroke. Stretch.Uniform
    /// scales the geometry's own bounds, not the full 24x24 grid, to fit the square while keeping
    /// its aspect ratio. For example, Chevron spans 7 by 14, so at size 20 it draws about 10 by 20.
    /// </summary>
    public static Path New(Geometry geometry, IBrush brush, double size = 20, bool outline = false) =>
        new Path { Data = geometry, Fill = outline ? null : brush, Stroke = outline ? brush : null, StrokeThickness = outline ? 1.6 : 0, Width = size, Height = size, Stretch = Stretch.Uniform };

    /// <summary>
    /// Each field holds one parsed instance that every Path built from it shares.
    /// </summary>
    public static readonly Geometry Home    = Parse("M12,3 L21,10 L19,10 L19,21 L14,21 L14,15 L10,15 L10,21 L5,21 L5,10 L3,10 Z");
    /// <summary>
    /// The first subpath is a rounded rectangle and the second is a triangle inside it.
    /// </summary>
    public static readonly Geometry Live    = Parse("M3,6 H21 A1,1 0 0 1 22,7 V18 A1,1 0 0 1 21,19 H3 A1,1 0 0 1 2,18 V7 A1,1 0 0 1 3,6 Z M10,9 L15,12.5 L10,16 Z");
    /// <summary>
    /// The two radius-10 arcs from (12,2) to (12,22) and back close a full circle, and a pentagon
    /// sits inside it.
    /// </summary>
    public static readonly Geometry Ball    = Parse("M12,2 A10,10 0 1 0 12,22 A10,10 0 1 0 12,2 Z M12,6.5 L15.3,9 L14,13 L10,13 L8.7,9 Z");
    public static readonly Geometry Star    = Parse("M12,2 L15,8.5 L22,9.3 L17,14 L18.2,21 L12,17.5 L5.8,21 L7,14 L2,9.3 L9,8.5 Z");
    public static readonly Geometry Movie   = Parse("M3,4 H21 A1,1 0 0 1 22,5 V19 A1,1 0 0 1 21,20 H3 A1,1 0 0 1 2,19 V5 A1,1 0 0 1 3,4 Z M5,6.5 H8.5 V10.5 H5 Z M15.5,6.5 H19 V10.5 H15.5 Z M5,13.5 H8.5 V17.5 H5 Z M15.5,13.5 H19 V17.5 H15.5 Z");
    public static readonly Geometry Series  = Parse("M3,5 H16 A1,1 0 0 1 17,6 V15 A1,1 0 0 1 16,16 H3 A1,1 0 0 1 2,15 V6 A1,1 0 0 1 3,5 Z M6,18 H19 A1,1 0 0 1 20,19 V20 A1,1 0 0 1 19,21 H6 A1,1 0 0 1 5,20 V19 A1,1 0 0 1 6,18 Z M8,8 L13,10.75 L8,13.5 Z");
    /// <summary>
    /// Three circles are each built from two arcs: a central one of radius 6.5 and two of radius
    /// 2.6 near the top corners.
    /// </summary>
    public static readonly Geometry Kids    = Parse("M12,4 A6.5,6.5 0 1 0 12,17 A6.5,6.5 0 1 0 12,4 Z M5.5,3.5 A2.6,2.6 0 1 0 5.5,8.7 A2.6,2.6 0 1 0 5.5,3.5 Z M18.5,3.5 A2.6,2.6 0 1 0 18.5,8.7 A2.6,2.6 0 1 0 18.5,3.5 Z");
    public static readonly Geometry Anime   = Parse("M12,2 L14.2,9.8 L22,12 L14.2,14.2 L12,22 L9.8,14.2 L2,12 L9.8,9.8 Z");
    public static readonly Geometry Bolt    = Parse("M11,21 H10 L11,14 H7.5 C6.62,14 7.17,13.25 7.19,13.22 C8.48,10.94 10.42,7.54 13.01,3 H14 L13,10 H16.51 C16.91,10 17.13,10.19 16.91,10.66 C12.96,17.55 11,21 11,21 Z");
    public static readonly Geometry Compass = Parse("M12,2 A10,10 0 1 0 12,22 A10,10 0 1 0 12,2 Z M15.5,8.5 L13,13 L8.5,15.5 L11,11 Z");
    public static readonly Geometry Heart   = Parse("M12,21.35 L10.55,20.03 C5.4,15.36 2,12.28 2,8.5 C2,5.42 4.42,3 7.5,3 C9.24,3 10.91,3.81 12,5.09 C13.09,3.81 14.76,3 16.5,3 C19.58,3 22,5.42 22,8.5 C22,12.28 18.6,15.36 13.45,20.04 Z");
    public static readonly Geometry Lock    = Parse("M12,2.5 A4.2,4.2 0 0 0 7.8,6.7 V10 H6 A1,1 0 0 0 5,11 V20 A1,1 0 0 0 6,21 H18 A1,1 0 0 0 19,20 V11 A1,1 0 0 0 18,10 H16.2 V6.7 A4.2,4.2 0 0 0 12,2.5 Z M12,5 A1.8,1.8 0 0 1 13.8,6.7 V10 H10.2 V6.7 A1.8,1.8 0 0 1 12,5 Z");
    public static readonly Geometry Sliders = Parse("M3,6 H21 V8 H3 Z M3,11 H21 V13 H3 Z M3,16 H21 V18 H3 Z M14,4 H17 V10 H14 Z M8,9 H11 V15 H8 Z M16,14 H19 V20 H16 Z");
    public static readonly Geometry Search  = Parse("M15.5,14 H14.71 L14.43,13.73 C15.41,12.59 16,11.11 16,9.5 C16,5.91 13.09,3 9.5,3 C5.91,3 3,5.91 3,9.5 C3,13.09 5.91,16 9.5,16 C11.11,16 12.59,15.41 13.73,14.43 L14,14.71 V15.5 L19,20.49 L20.49,19 Z M9.5,14 C7.01,14 5,11.99 5,9.5 C5,7.01 7.01,5 9.5,5 C11.99,5 14,7.01 14,9.5 C14,11.99 11.99,14 9.5,14 Z");
    public static readonly Geometry Chevron = Parse("M9,5 L16,12 L9,19 Z");
    public static readonly Geometry Close   = Parse("M6.4,5 L12,10.6 L17.6,5 L19,6.4 L13.4,12 L19,17.6 L17.6,19 L12,13.4 L6.4,19 L5,17.6 L10.6,12 L5,6.4 Z");
    /// <summary>
    /// This shape spans 14 by 7, so Uniform stretch renders it wide and short.
    /// </summary>
    public static readonly Geometry ChevronDown = Parse("M5,9 L12,16 L19,9 Z");
    public static readonly Geometry Fullscreen = Parse("M4,4 H10 V6 H6 V10 H4 Z M14,4 H20 V10 H18 V6 H14 Z M4,14 H6 V18 H10 V20 H4 Z M18,14 H20 V20 H14 V18 H18 Z");
    public static readonly Geometry Volume  = Parse("M3,9 H7 L12,4 V20 L7,15 H3 Z M15,8 A6,6 0 0 1 15,16 L14,14.6 A4.2,4.2 0 0 0 14,9.4 Z M17.5,5 A10,10 0 0 1 17.5,19 L16.5,17.6 A8,8 0 0 0 16.5,6.4 Z");
    /// <summary>
    /// Mute begins with the same speaker subpath as Volume, and a cross replaces the sound arcs.
    /// </summary>
    public static readonly Geometry Mute    = Parse("M3,9 H7 L12,4 V20 L7,15 H3 Z M15,8.5 L16,7.5 L19,10.5 L22,7.5 L23,8.5 L20,11.5 L23,14.5 L22,15.5 L19,12.5 L16,15.5 L15,14.5 L18,11.5 Z");
}
