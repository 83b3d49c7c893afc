/*
 * Handles the gallery and preview controls of the main window: stepping through slides, toggling
 * autoplay, opening a mod's release link, playing a random audio preview and passing slider
 * changes to the media service as volume. Audio playback uses the current card request's token, so
 * cancelling that request ends playback quietly.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Renmeren.Modpack.Core;
using Renmeren.Modpack.Desktop.Services;

namespace Renmeren.Modpack.Desktop.Views;

public partial class MainWindow
{
    /// <summary>
    /// Manual next and previous steps pause the gallery before moving, but jumping to an index does
    /// not pause it.
    /// </summary>
    private async void ShowNextSlide() { PauseGallery(); await ShowSlideAsync(_slide + 1); }
    private async void ShowPreviousSlide() { PauseGallery(); await ShowSlideAsync(_slide - 1); }
    private async void ShowSlide(int index) { await ShowSlideAsync(index); }

    private void ToggleAutoplay(object? sender, RoutedEventArgs e)
    {
        _autoplay = !_autoplay;
        ((Button)sender!).Content = UiIcon.Create(_autoplay ? "pause" : "play");
    }

    private void OpenReleaseLink(CatalogMod mod) => OpenLink(mod.ReleaseUrl);

    private async Task PlayRandomAudioAsync(CatalogMod mod)
    {
        var token = _cardRequest.Token;
        // The last played URL is skipped unless the mod has only one preview, so repeated clicks
        // vary. For example, with previews A, B and C after B was played, the pick comes from A
        // and C.
        var previews = mod.AudioPreviews
            .Where(p => mod.AudioPreviews.Count == 1 || p.Url != _lastAudioUrl)
            .ToArray();
        // Falls back to the full list when filtering removed everything, for example when every
        // preview shares the last played URL.
        if (previews.Length == 0) previews = mod.AudioPreviews.ToArray();
        var preview = previews[Random.Shared.Next(previews.Length)];
        _lastAudioUrl = preview.Url;
        try
        {
            await _media.PlayAsync(preview.AsAsset(), token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            InstallerLog.Error("ui", ex);
            // No notice is shown once the card request is cancelled, because the error belongs to
            // a card that was abandoned.
            if (!token.IsCancellationRequested) Notice(ex.Message, ex is RunningGameException);
        }
    }

    private void ConfigureVolumeControl(Slider volume)
    {
        volume.PropertyChanged += (_, e) =>
        {
            if (e.Property != Slider.ValueProperty) return;
            // The slider's double value is rounded to an int, so 42.6 becomes 43.
            try { _media.Volume = (int)Math.Round(volume.Value); }
            catch (Exception ex) { InstallerLog.Error("audio-volume", ex); Notice("Не вдалося змінити гучність аудіо."); }
        };
    }
}
