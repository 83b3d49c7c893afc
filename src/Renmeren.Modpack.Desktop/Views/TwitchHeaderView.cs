/*
 * Builds the whole live-stream header in code: a clickable info panel with the title, viewer count
 * and running duration, and a live badge whose two layers pulse with looping animations. Both
 * buttons raise ChannelRequested with the stored address. ShowStatus is the only way data comes
 * in: it hides and resets the header for a missing or offline status, and otherwise fills the
 * texts and syncs a duration clock kept by a stopwatch. A one-second timer refreshes the duration
 * while the control is attached, and every layout pass calls UpdateTitleMotion, which scrolls a
 * title too wide for its fixed viewport. Detaching stops both the timer and the scrolling.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Renmeren.Modpack.Desktop.Services;

namespace Renmeren.Modpack.Desktop.Views;

/// <summary>
/// Shows the title, viewer count and duration of a live stream next to a
/// pulsing live badge.
/// </summary>
public sealed class TwitchHeaderView : Grid
{
    private readonly TextBlock _title;
    private readonly Border _titleViewport;
    /// <summary>
    /// Cancels the running title loop; null while no title is scrolling, and replaced with a new
    /// source on every restart.
    /// </summary>
    private CancellationTokenSource? _titleMotion;
    private Task? _titleMotionTask;
    /// <summary>
    /// Overflow in pixels that the current motion was started for. The value -1 means nothing was
    /// started, so the next layout pass always re-evaluates, even when the overflow is zero.
    /// </summary>
    private double _titleOverflow;
    private readonly TextBlock _viewers;
    private readonly TextBlock _duration;
    private readonly DispatcherTimer _durationTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Elapsed stream time is _elapsedAtSync plus this stopwatch's time since the last status.
    /// </summary>
    private readonly Stopwatch _streamClock = new();
    private TimeSpan _elapsedAtSync;
    /// <summary>
    /// Address passed to ChannelRequested; ShowStatus empties it while the stream is offline.
    /// </summary>
    private string _url = "";

    /// <summary>Raised with the stream address when the info panel or the live badge is clicked.</summary>
    public event Action<string>? ChannelRequested;

    public TwitchHeaderView()
    {
        _title = new TextBlock { FontSize = 17, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, Name = "TwitchStreamTitle", TextWrapping = TextWrapping.NoWrap };
        _title.RenderTransform = new TranslateTransform();
        // The fixed 356-pixel viewport clips the title, and the overflow is measured against its
        // width.
        _titleViewport = new Border { Width = 356, Height = 23, ClipToBounds = true };
        _titleOverflow = -1;
        // Runs after every layout pass, so a new title or size re-checks overflow; the half-pixel
        // tolerance in UpdateTitleMotion keeps repeated passes from restarting the scroll.
        LayoutUpdated += (_, _) => UpdateTitleMotion();
        _viewers = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Brush.Parse("#FF6464") };
        _duration = new TextBlock { Name = "TwitchStreamDuration", FontSize = 14, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0), IsVisible = false };
        _durationTimer.Tick += (_, _) => UpdateDuration();
        // Resumes the timer on reattach when a duration is shown, because ShowStatus does not
        // start it while the control has no visual root.
        AttachedToVisualTree += (_, _) => { if (IsVisible && _duration.IsVisible) _durationTimer.Start(); };
        DetachedFromVisualTree += (_, _) => { StopTitleMotion(); _durationTimer.Stop(); };

        _url = "";
        IsVisible = false;
        var content = new StackPanel { Spacing = 6 };
        // A Canvas measures its child without a width limit, so the title's DesiredSize is its
        // full text width rather than the viewport width.
        var title = new Canvas { Height = 23 };
        title.Children.Add(_title);
        _titleViewport.Child = title;
        content.Children.Add(_titleViewport);

        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        meta.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Width = 18,
            Height = 20,
            Stretch = Stretch.Uniform,
            Data = Geometry.Parse("F0 M6 8a6 6 0 1 1 7.025 5.913l.012.036A3 3 0 0 0 15.883 16H17a4 4 0 0 1 4 4v2h-2v-2a2 2 0 0 0-2-2h-1.117A5 5 0 0 1 12 16.15 5 5 0 0 1 8.117 18H7a2 2 0 0 0-2 2v2H3v-2a4 4 0 0 1 4-4h1.117a3 3 0 0 0 2.846-2.051l.012-.036A6.002 6.002 0 0 1 6 8Zm6 4a4 4 0 1 1 0-8 4 4 0 0 1 0 8Z"),
            Fill = Brush.Parse("#FF6464")
        });
        meta.Children.Add(_viewers);
        meta.Children.Add(_duration);
        content.Children.Add(meta);
        var info = new Button
        {
            Name = "TwitchStreamInfo",
            Content = content,
            Width = 388,
            Height = 66,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(24, 0, 0, 0),
            Background = Brush.Parse("#C4101824"),
            BorderBrush = Brush.Parse("#493F5268"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 9),
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        WindowDecorationProperties.SetElementRole(info, WindowDecorationsElementRole.User);
        info.Click += (_, _) => ChannelRequested?.Invoke(_url);
        Children.Add(info);

        // Builds a style for Borders with the given class that loops a 3-second animation. Scale
        // and opacity go from 1 and the low value, to the peak and the high value at the midpoint,
        // and back, so the last frame matches the first and the loop has no jump.
        static Style Breathing(string className, double peakScale, double lowOpacity, double highOpacity) => new(x =>
            x.OfType<Border>().Class(className))
        {
            Animations =
            {
                new Animation
                {
                    Duration = TimeSpan.FromSeconds(3),
                    IterationCount = IterationCount.Infinite,
                    Easing = new LinearEasing(),
                    Children =
                    {
                        Frame(0, 1, lowOpacity), Frame(0.5, peakScale, highOpacity), Frame(1, 1, lowOpacity)
                    }
                }
            }
        };

        // Each frame eases with a symmetric (.42, 0, .58, 1) spline. Its scale setters act on the
        // ScaleTransform that each animated Border gets as its RenderTransform.
        static KeyFrame Frame(double cue, double scale, double opacity) => new()
        {
            Cue = new Cue(cue),
            KeySpline = new KeySpline(.42, 0, .58, 1),
            Setters =
            {
                new Setter(OpacityProperty, opacity),
                new Setter(ScaleTransform.ScaleXProperty, scale),
                new Setter(ScaleTransform.ScaleYProperty, scale)
            }
        };

        var dot = new Grid { Width = 56, Height = 56, ClipToBounds = false, VerticalAlignment = VerticalAlignment.Center };
        dot.Children.Add(new Border
        {
            Name = "TwitchWave0",
            Width = 38,
            Height = 38,
            Background = new RadialGradientBrush
            {
                Center = RelativePoint.Center,
                GradientOrigin = RelativePoint.Center,
                RadiusX = new RelativeScalar(0.5, RelativeUnit.Relative),
                RadiusY = new RelativeScalar(0.5, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#FFEB0400"), 0),
                    new GradientStop(Color.Parse("#FFEB0400"), 0.4),
                    new GradientStop(Color.Parse("#E5EB0400"), 0.52),
                    new GradientStop(Color.Parse("#ADEB0400"), 0.64),
                    new GradientStop(Color.Parse("#66EB0400"), 0.76),
                    new GradientStop(Color.Parse("#29EB0400"), 0.88),
                    new GradientStop(Color.Parse("#08EB0400"), 0.96),
                    new GradientStop(Color.Parse("#00EB0400"), 1)
                }
            },
            Opacity = .4,
            RenderTransform = new ScaleTransform(1, 1),
            RenderTransformOrigin = RelativePoint.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Classes = { "twitch-glow" }
        });
        dot.Children.Add(new Border
        {
            Name = "TwitchLiveDot",
            Width = 26,
            Height = 26,
            CornerRadius = new CornerRadius(13),
            Background = Brush.Parse("#EB0400"),
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(2),
            RenderTransform = new ScaleTransform(1, 1),
            RenderTransformOrigin = RelativePoint.Center,
            BoxShadow = BoxShadows.Parse("0 0 8 0 #55EB0400"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Classes = { "twitch-core" }
        });
        // The glow grows to 1.55 times its size while fading between .4 and .85; the core swells
        // only to 1.13 times with its opacity held at 1.
        Styles.Add(Breathing("twitch-glow", 1.55, .4, .85));
        Styles.Add(Breathing("twitch-core", 1.13, 1, 1));

        var badge = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        badge.Children.Add(dot);
        badge.Children.Add(new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brush.Parse("#EB0400"),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(9, 3),
            Child = new TextBlock { Text = "ПРЯМИЙ ЕФІР", FontSize = 18, FontWeight = FontWeight.Bold, Foreground = Brushes.White }
        });
        // Both buttons share the Grid's single cell, so the 754-pixel left margin is what places
        // the badge to the right of the info panel.
        var liveLink = new Button
        {
            Name = "TwitchLiveBadge",
            Content = badge,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(754, 0, 0, 0),
            Padding = new Thickness(3),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            MinHeight = 40
        };
        WindowDecorationProperties.SetElementRole(liveLink, WindowDecorationsElementRole.User);
        liveLink.Click += (_, _) => ChannelRequested?.Invoke(_url);
        Children.Add(liveLink);
    }

    /// <summary>Shows and fills the header while the stream is live and hides it otherwise.</summary>
    public void ShowStatus(TwitchStreamStatus? status)
    {
        // Stopping first means every path leaves the timer stopped unless a live status with a
        // start time restarts it below.
        _durationTimer.Stop();
        // A null status and an offline status are treated the same way.
        if (status is not { IsLive: true })
        {
            IsVisible = false;
            _url = "";
            StopTitleMotion();
            return;
        }
        _url = status.ChannelUrl;
        _title.Text = status.Title ?? "";
        // Formats with no decimals and Ukrainian digit grouping, so 12345 becomes "12 345" with a
        // space as the separator.
        _viewers.Text = status.Viewers.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("uk-UA"));
        // The duration keeps running locally from the stream's start until the next status arrives.
        _duration.IsVisible = status.StartedAt is not null;
        if (status.StartedAt is { } started)
        {
            // The elapsed time is clamped to zero, so a start time later than the local clock
            // shows 0:00:00 instead of a negative value.
            _elapsedAtSync = TimeSpan.FromTicks(Math.Max(0, (DateTimeOffset.UtcNow - started).Ticks));
            _streamClock.Restart();
            UpdateDuration();
            // When the control is detached, the AttachedToVisualTree handler starts the timer
            // later instead.
            if (VisualRoot is not null) _durationTimer.Start();
        }
        IsVisible = true;
    }

    private void UpdateDuration()
    {
        var shown = _elapsedAtSync + _streamClock.Elapsed;
        // Total hours are truncated to a whole number instead of using the Hours component, so a
        // stream running 26 h 5 min 9 s shows "26:05:09" rather than wrapping at a day.
        _duration.Text = $"{(long)shown.TotalHours}:{shown.Minutes:00}:{shown.Seconds:00}";
    }

    private void StopTitleMotion()
    {
        // Cancelling ends the while loop in AnimateTitleAsync through its cancellation handler.
        _titleMotion?.Cancel();
        _titleMotion?.Dispose();
        _titleMotion = null;
        // Resetting to -1 makes the next layout pass evaluate the overflow from scratch.
        _titleOverflow = -1;
        if (_title.RenderTransform is TranslateTransform transform) transform.X = 0;
    }

    /// <summary>Scrolls an overflowing title to its end and back, repeating
    /// until the motion is stopped.</summary>
    private void UpdateTitleMotion()
    {
        // Skips while the header is hidden or before the title and viewport have been measured.
        if (!IsVisible || _titleViewport.Bounds.Width <= 0 || _title.DesiredSize.Width <= 0) return;
        var overflow = Math.Max(0, _title.DesiredSize.Width - _titleViewport.Bounds.Width);
        // Changes under half a pixel keep the running motion, so ordinary layout passes do not
        // restart it.
        if (Math.Abs(overflow - _titleOverflow) < .5) return;
        StopTitleMotion();
        _titleOverflow = overflow;
        // A title that fits stays still at X = 0, which StopTitleMotion has just restored.
        if (overflow <= .5) return;
        var motion = _titleMotion = new CancellationTokenSource();
        // The task is not awaited; AnimateTitleAsync handles its own cancellation and errors.
        _titleMotionTask = AnimateTitleAsync(overflow, motion.Token);
    }

    private async Task AnimateTitleAsync(double overflow, CancellationToken cancellation)
    {
        // The scroll moves at about 28 pixels per second and takes at least one second each way.
        // For example, an overflow of 140 gives 5 s of travel and a cycle of 2.5 + 10 + 0.6 = 13.1
        // s.
        var travel = Math.Max(1, overflow / 28);
        var duration = 2.5 + travel * 2 + 0.6;
        // Timeline: hold at the start for 2.5 s, scroll left by the overflow, hold at the end for
        // 0.6 s, then scroll back over the same travel time.
        var motion = new Animation
        {
            Duration = TimeSpan.FromSeconds(duration),
            IterationCount = new IterationCount(1),
            Easing = new LinearEasing(),
            Children =
            {
                Frame(0, 0, false), Frame(2.5, 0, false), Frame(2.5 + travel, -overflow, true),
                Frame(2.5 + travel + 0.6, -overflow, false), Frame(duration, 0, true)
            }
        };
        try
        {
            while (!cancellation.IsCancellationRequested) await motion.RunAsync(_title, cancellation);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            // Any other failure is logged, the title is put back at its start position, and the
            // loop ends for good.
            InstallerLog.Error("title-animation", error);
            if (_title.RenderTransform is TranslateTransform transform) transform.X = 0;
        }

        KeyFrame Frame(double seconds, double x, bool smooth = false)
        {
            // Cues are fractions of the cycle, so 2.5 s in a 13.1 s cycle is a cue of about 0.19.
            var frame = new KeyFrame { Cue = new Cue(seconds / duration) };
            // Smooth frames ease the movement that leads into them; the others use a linear
            // spline, which suits the holds where X does not change.
            frame.KeySpline = smooth ? new KeySpline(.15, 0, .85, 1) : new KeySpline(0, 0, 1, 1);
            frame.Setters.Add(new Setter(TranslateTransform.XProperty, x));
            return frame;
        }
    }
}
