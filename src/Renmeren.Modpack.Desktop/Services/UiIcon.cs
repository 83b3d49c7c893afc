/*
 * Builds small stroke-drawn interface icons by name. Every name except "minimize" becomes a path
 * drawn on a fixed 24x24 design grid, hosted in an unclipped grid and scaled by a Viewbox to the
 * requested size. Unknown names fall back to the default arm's shape. Every result has hit testing
 * turned off, so pointer input goes to whatever contains it.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;

namespace Renmeren.Modpack.Desktop.Services;

internal static class UiIcon
{
    public static Control Create(string name, double size = 20, IBrush? stroke = null)
    {
        // "Minimize" is a filled bar of the requested width, whose 1.7 height stays fixed instead
        // of scaling with size.
        if (name == "minimize")
            return new Avalonia.Controls.Border
            {
                IsHitTestVisible = false,
                Width = size,
                Height = 1.7,
                Background = Brush.Parse("#E8F1F8"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
        var path = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(name switch
            {
                "speaker" => "M3 9H7L12 5V19L7 15H3Z M16 8Q21 12 16 16 M19 5Q26 12 19 19",
                "retry" => "M20 10A8 8 0 1 0 19 17 M20 4V10H14",
                "left" => "M15 5L8 12L15 19",
                "right" => "M9 5L16 12L9 19",
                "pause" => "M8 5V19 M16 5V19",
                "play" => "M7 4L19 12L7 20Z",
                "close" => "M5 5L19 19 M19 5L5 19",
                "maximize" => "M5 5H19V19H5Z",
                "minimize" => "M5 11.7H19V12.3H5Z",
                "trash" => "M3 6H21 M9 6V3H15V6 M5 6L6 21H18L19 6 M10 10V17 M14 10V17",
                "folder" => "M3 6H10L12 9H21V19H3Z",
                "storage" => "M5 4H19Q20 4 20 5V19Q20 20 19 20H5Q4 20 4 19V5Q4 4 5 4Z M4 12H20 M15 16H17 M7 8H13",
                "warning" => "M12 3L22 21H2Z M12 9V14 M12 17V18",
                _ => "M5 12H19 M13 6L19 12L13 18"
            }),
            Stroke = stroke ?? Brush.Parse("#E8F1F8"),
            StrokeThickness = 1.7,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Width = 24,
            Height = 24,
            Stretch = Stretch.None
        };
        // Clipping is off so round caps and joins that reach past the 24x24 edge, by up to half
        // the stroke width, are not cut off.
        var host = new Grid { Width = 24, Height = 24, ClipToBounds = false };
        host.Children.Add(path);
        // The Viewbox scales the 24-unit grid to size, stroke included; for example, size 20
        // scales by 20/24 ≈ 0.83, so the 1.7 stroke draws about 1.42 thick.
        return new Viewbox
        {
            IsHitTestVisible = false,
            Width = size,
            Height = size,
            Child = host,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
    }
}
