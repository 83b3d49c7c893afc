/*
 * Defines the installer's colour theme as application resources and lets controls built in code
 * bind to it by key. Install copies every gradient, shadow and solid brush from Palette into the
 * application's resources, overwriting entries with the same key. Use binds chosen properties of a
 * control to those keys as dynamic resources, so each property follows whatever value is stored
 * under its key.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace Renmeren.Modpack.Desktop.Services;

public static class InstallerPalette
{
    public static void Install(Avalonia.Application app)
    {
        // Assignment by key replaces any existing resource of the same name instead of throwing on
        // duplicates.
        foreach (var item in Palette()) app.Resources[item.Key] = item.Value;
    }

    /// <summary>
    /// Returns the target so it can wrap a control where it is created, for example Use(border,
    /// (Border.BackgroundProperty, "PanelBrush")).
    /// </summary>
    internal static T Use<T>(T target, params (AvaloniaProperty Property, string Key)[] bindings)
        where T : AvaloniaObject
    {
        foreach (var (property, key) in bindings)
            target.Bind(property, new DynamicResourceExtension(key));
        return target;
    }

    /// <summary>
    /// Builds a diagonal gradient from the top-left corner to the bottom-right, with stops spaced
    /// evenly across the element's bounds.
    /// </summary>
    private static LinearGradientBrush Gradient(params string[] colors)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new(0, 0, RelativeUnit.Relative),
            EndPoint = new(1, 1, RelativeUnit.Relative),
        };
        for (var i = 0; i < colors.Length; i++)
            brush.GradientStops.Add(new(Avalonia.Media.Color.Parse(colors[i]), i / (double)(colors.Length - 1)));
        return brush;
    }

    private static ResourceDictionary Palette()
    {
        // Gradient brushes and box shadows; each shadow string gives x offset, y offset, blur,
        // spread and colour, and a comma separates stacked shadows.
        var result = new ResourceDictionary
        {
            ["WindowBackground"] = Gradient("#07162B", "#0C2949", "#060F20"),
            ["PanelBrush"] = Gradient("#0D2844", "#081A30"),
            ["PrimaryBrush"] = Gradient("#2BC4FF", "#088FD9"),
            ["ChoicePanelBrush"] = Gradient("#102D4A", "#071A2E"),
            ["SelectedRowBrush"] = Gradient("#123F65", "#075381"),
            ["PanelShadow"] = Avalonia.Media.BoxShadows.Parse("0 3 17 -5 #402779BE"),
            ["WindowShadow"] = Avalonia.Media.BoxShadows.Parse("0 0 12 -3 #402796D5"),
            ["SelectedRowShadow"] = Avalonia.Media.BoxShadows.Parse("0 0 0 1 #2C94C8,0 0 10 -2 #282AA6E6"),
            ["ButtonHoverShadow"] = Avalonia.Media.BoxShadows.Parse("0 0 12 -2 #453EADE6"),
        };
        // Solid brushes parsed from hex; eight-digit values such as IconBackground put the alpha
        // byte first.
        foreach (var (key, value) in new (string Key, string Value)[]
        {
            ("WindowBorderBrush", "#2884B7"), ("PanelBorderBrush", "#28567B"),
            ("AccentBrush", "#65CAFF"), ("MutedBrush", "#A4BED9"),
            ("ButtonBackground", "#173551"), ("ButtonBorderBrush", "#3E7296"),
            ("ButtonHoverBrush", "#22557B"), ("ButtonPressedBrush", "#102E4D"),
            ("PrimaryHoverBrush", "#58CFFF"),
            ("InputBackground", "#091F36"), ("InputBorderBrush", "#35658B"),
            ("ChromeBackground", "#122E4A"), ("ChromeBorderBrush", "#437497"),
            ("CaptionHoverBrush", "#2B5C84"), ("CaptionPressedBrush", "#1D4569"),
            ("FooterBackground", "#08192D"), ("FooterDividerBrush", "#274E71"),
            ("NoticeBackground", "#163D5F"), ("RowHoverBrush", "#173F61"),
            ("SeparatorBrush", "#2B5274"), ("FooterSeparatorBrush", "#3C6585"),
            ("GalleryBackground", "#071D35"),
            ("ProgressTrackBrush", "#173654"), ("ProgressFillBrush", "#18B8F5"),
            ("TransferSeparatorBrush", "#264B6C"),
            ("SavedBadgeBackground", "#123E5B"), ("SavedBadgeBorderBrush", "#367DA6"),
            ("SavedListBackground", "#09223B"), ("SavedListBorderBrush", "#2D587C"),
            ("InfoBackground", "#0B2C49"), ("InfoBorderBrush", "#2C648F"),
            ("IconBackground", "#E0092542"), ("IconHoverBrush", "#285D87"),
            ("ScrollThumbBrush", "#477DA1"), ("ScrollThumbHoverBrush", "#6CAED7"),
        })
            result[key] = Avalonia.Media.Brush.Parse(value);
        return result;
    }
}
