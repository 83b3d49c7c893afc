using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Renmeren.Modpack.Desktop.Services;

/// <summary>
/// A bounded render-only layer for the paired choice panes. The source
/// artwork is sampled per pane, while the atlas is loaded and allocated once.
/// </summary>
internal sealed class ChoiceArtwork : Control
{
    private static readonly Bitmap Atlas = new(AssetLoader.Open(new Uri("avares://Renmeren.Modpack.Desktop/Assets/choice-backgrounds.png")));
    private readonly bool _update;

    public ChoiceArtwork(bool update) => _update = update;

    /// <summary>
    /// Each pane fills its bounds with a cover-style crop of its own half of the atlas: the left
    /// half for install, the right for update.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (Bounds.Width <= 0 || Bounds.Height <= 0) return;
        var half = Atlas.PixelSize.Width/2d;
        // The larger ratio makes the image cover both sides; a 600×400 pane over a 1000×500 half
        // uses scale 0.8, sampling 750×500 centred, so 125 pixels are cut from each side.
        var scale = Math.Max(Bounds.Width/half, Bounds.Height/Atlas.PixelSize.Height);
        var width = Bounds.Width/scale;
        var height = Bounds.Height/scale;
        var source = new Rect((_update ? half : 0) + (half - width) / 2,
            (Atlas.PixelSize.Height - height) / 2, width, height);
        context.DrawImage(Atlas, source, new Rect(Bounds.Size));
    }
}
