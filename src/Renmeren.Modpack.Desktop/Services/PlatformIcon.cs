/*
 * Builds a small icon control for a platform name. On first use of the class, bitmaps are loaded
 * from embedded PNG assets into a dictionary that ignores case, and a layered vector symbol is
 * read from a JSON asset. Create lowercases the name and checks it in order. A bitmap match gives
 * a 21x21 image, "donatik" gives the layered symbol scaled into a 23x23 box, and any other name,
 * including null, gives a stroked outline path.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Renmeren.Modpack.Desktop.Services;

internal static class PlatformIcon
{
    private static IReadOnlyDictionary<string, Bitmap> LoadIcons()
    {
        var result = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
        // Each pair maps a lookup key to an asset file name, so "mono" and "mono-cat" load the
        // same PNG into two separate bitmaps; a repeated key, in any casing, would make Add throw.
        foreach (var (key, asset) in new[]
        {
            ("youtube", "youtube"),
            ("twitch", "twitch"),
            ("tiktok", "tiktok"),
            ("telegram", "telegram"),
            ("patreon", "patreon"),
            ("kofi", "kofi"),
            ("buymeacoffee", "buymeacoffee"),
            ("streamlabs", "streamlabs"),
            ("donatello", "donatello"),
            ("gamecenter", "gamecenter"),
            ("gamecenter-steam", "gamecenter-steam"),
            ("mono", "mono-cat"),
            ("mono-cat", "mono-cat"),
            ("mono-card", "mono-card"),
            ("privat24", "privat24"),
            ("privatbank", "privatbank")
        })
        {
            // This runs inside a static field initializer, so a missing asset makes the type fail
            // to initialize and no icon can be created; each stream is disposed at the end of its
            // iteration, after the bitmap has been built from it.
            using var stream = AssetLoader.Open(new Uri($"avares://{typeof(PlatformIcon).Assembly.GetName().Name}/Assets/platforms/{asset}.png"));
            result.Add(key, new Bitmap(stream));
        }
        return result;
    }

    private static BrandPath[] LoadDonatik()
    {
        using var stream = AssetLoader.Open(new Uri($"avares://{typeof(PlatformIcon).Assembly.GetName().Name}/Assets/donatik-symbol.json"));
        // Case-insensitive property names let JSON keys in any casing bind to the BrandPath
        // record's constructor parameters.
        return JsonSerializer.Deserialize<BrandPath[]>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    }

    /// <summary>
    /// Static initializers run in textual order when the class is first touched, so both assets are
    /// loaded before Create can run.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Bitmap> Icons = LoadIcons();
    private static readonly BrandPath[] Donatik = LoadDonatik();
    /// <summary>
    /// One layer of the donatik symbol: path markup, a brush string for its fill, and whether the
    /// even-odd fill rule applies.
    /// </summary>
    private sealed record BrandPath(string Path, string Fill, bool EvenOdd);

    public static Control Create(string? platform)
    {
        // Lowercasing is needed for the exact string comparisons below; the dictionary lookup
        // already ignores case.
        platform = platform?.ToLowerInvariant();
        if (platform is not null && Icons.TryGetValue(platform, out var bitmap))
        {
            var image = new Image
            {
                Source = bitmap,
                Width = 21,
                Height = 21,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // Only the two gamecenter bitmaps get high-quality interpolation when scaled to 21x21.
            if (platform is "gamecenter" or "gamecenter-steam")
                RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
            return image;
        }

        if (platform == "donatik")
        {
            // Every layer shares one 222x222 design space and is drawn unstretched so the layers
            // stay aligned; the Viewbox below shrinks the whole stack, by a factor of about 23/222
            // ≈ 0.104.
            var donatik = new Grid { Width = 222, Height = 222 };
            foreach (var brandPath in Donatik)
                donatik.Children.Add(new Avalonia.Controls.Shapes.Path
                {
                    Data = Geometry.Parse((brandPath.EvenOdd ? "F0 " : "F1 ") + brandPath.Path),
                    Width = 222,
                    Height = 222,
                    Stretch = Stretch.None,
                    Fill = Brush.Parse(brandPath.Fill)
                });
            return new Viewbox { Width = 23, Height = 23, Child = donatik, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        }

        // A null name lands in the default arm, as does any unknown name.
        var data = platform switch
        {
            "website" => "M12 2A10 10 0 1 0 12 22A10 10 0 1 0 12 2M2 12H22M12 2C6 7 6 17 12 22M12 2C18 7 18 17 12 22",
            _ => "M10 13A5 5 0 0 0 7 5L3 9A5 5 0 0 0 10 16M14 11A5 5 0 0 0 17 19L21 15A5 5 0 0 0 14 8M8 16L16 8"
        };
        return new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(data),
            Width = 21,
            Height = 21,
            Stretch = Stretch.Uniform,
            Stroke = Brush.Parse("#AAC4DB"),
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
    }
}
