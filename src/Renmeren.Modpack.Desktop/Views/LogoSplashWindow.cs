/*
 * Shows a borderless, centred splash with a round-cropped logo and a title. WaitAsync lets the
 * caller keep it up for a minimum time counted from construction. ShowFailure turns the same
 * window into an error screen with a close button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Renmeren.Modpack.Core;

namespace Renmeren.Modpack.Desktop.Views;

/// <summary>Заставка з логотипом на старті у Windows; після невдалого самооновлення показує помилку.</summary>
public sealed class LogoSplashWindow : Window
{
    private static readonly TimeSpan MinimumShown = TimeSpan.FromSeconds(1.2);
    /// <summary>
    /// The minimum display time is counted from when the window object is created, not from when it
    /// is first shown.
    /// </summary>
    private readonly DateTimeOffset _created = DateTimeOffset.UtcNow;
    private readonly StackPanel _content = new() { Spacing = 16, Margin = new Thickness(28), VerticalAlignment = VerticalAlignment.Center };

    public LogoSplashWindow()
    {
        Title = "Renmeren Modpack";
        Width = 360;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowDecorations = WindowDecorations.None;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brush.Parse("#0C2949");
        _content.Children.Add(new Border
        {
            Width = 150, Height = 150, CornerRadius = new CornerRadius(75), ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new Image { Source = new Bitmap(AssetLoader.Open(new Uri("avares://Renmeren.Modpack.Desktop/Assets/renmeren.jpg"))), Stretch = Stretch.UniformToFill }
        });
        _content.Children.Add(new TextBlock { Text = "RENMEREN", FontSize = 30, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
        Content = _content;
    }

    /// <summary>Чекає, доки заставку видно щонайменше мінімальний час.</summary>
    public Task WaitAsync(CancellationToken ct)
    {
        // For example, if 0.5 s has passed since creation, the delay is 0.7 s. After 2 s the
        // remaining time is negative, so the task completes at once.
        var remaining = MinimumShown - (DateTimeOffset.UtcNow - _created);
        return remaining > TimeSpan.Zero ? Task.Delay(remaining, ct) : Task.CompletedTask;
    }

    /// <summary>
    /// Every child except the first, the logo, is removed, so repeated calls do not stack messages.
    /// A null argument shows the generic connection hint instead of the disk-space message.
    /// </summary>
    public void ShowFailure(DiskSpaceException? space)
    {
        while (_content.Children.Count > 1) _content.Children.RemoveAt(1);
        _content.Children.Add(new TextBlock { Text = "Не вдалося оновити модпак", FontSize = 20, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
        _content.Children.Add(new TextBlock
        {
            Text = space?.Message ?? "Перевірте інтернет-з’єднання та запустіть модпак повторно.",
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center
        });
        var close = new Button { Content = "Закрити", HorizontalAlignment = HorizontalAlignment.Center, MinWidth = 140 };
        // This closes only the splash window itself.
        close.Click += (_, _) => Close();
        _content.Children.Add(close);
    }
}
