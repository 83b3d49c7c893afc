/*
 * Drives a startup screen with three states (loading, maintenance or outage, and connection
 * error); each public Show method rewrites the visibility and text of the same controls. A
 * one-second DispatcherTimer calls UpdateCountdown while a _deadline is set. The Retry button and
 * a countdown reaching zero both raise RetryRequested, and each stops the timer first. Every Show
 * method, Stop and detaching from the visual tree also stop the timer, so a new state never
 * inherits a running countdown.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Renmeren.Modpack.Core;

namespace Renmeren.Modpack.Desktop.Views;

public partial class StartupView : UserControl
{
    /// <summary>
    /// Moment the countdown reaches zero; null means no countdown is shown and ticks do nothing.
    /// </summary>
    private DateTimeOffset? _deadline;

    public event Action? RetryRequested;

    readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };

    public StartupView()
    {
        InitializeComponent();
        // Builds a closed 48-point polygon around (45,45). In each run of six points, positions 2
        // and 3 sit at radius 42 and the rest at 34, which gives eight teeth.
        var sb = new StringBuilder();
        for (var i = 0; i < 48; i++)
        {
            var radius = i % 6 is 2 or 3 ? 42 : 34;
            var t = i * Math.PI * 2 / 48;
            // Invariant formatting keeps '.' as the decimal separator, so Geometry.Parse reads the
            // coordinates under any locale.
            sb.Append(FormattableString.Invariant($"{(i == 0 ? "M" : "L")}{45 + radius * Math.Cos(t):0.###},{45 + radius * Math.Sin(t):0.###} "));
        }
        sb.Append('Z');
        GearPath.Data = Geometry.Parse(sb.ToString());
        Retry.Click += (_, _) =>
        {
            _clock.Stop();
            RetryRequested?.Invoke();
        };
        _clock.Tick += (_, _) => UpdateCountdown();
        DetachedFromVisualTree += (_, _) => _clock.Stop();
    }

    public void ShowLoading()
    {
        _clock.Stop();
        _deadline = null;
        Logo.IsVisible = true;
        Gear.IsVisible = false;
        Heading.Text = "RENMEREN"; Heading.FontSize = 36; Heading.LetterSpacing = 5;
        Subheading.IsVisible = true;
        StatusText.Text = "Перевіряємо сервер і завантажуємо каталог…";
        Countdown.IsVisible = CountdownHint.IsVisible = Retry.IsVisible = false;
    }

    public void ShowMaintenance(MaintenanceStatus state)
    {
        _clock.Stop();
        Logo.IsVisible = false;
        Gear.IsVisible = true;
        Heading.Text = state.Code == "service_unavailable" ? "Сервер тимчасово недоступний" : "Технічне обслуговування";
        Heading.FontSize = 28; Heading.LetterSpacing = 0;
        Subheading.IsVisible = false;
        StatusText.Text = "Оновлюємо модпак. Будь ласка, зачекайте — незабаром можна буде продовжити.";
        if (state.Code == "service_unavailable") StatusText.Text = "Не вдалося підключитися до сервера. Повторимо перевірку трохи пізніше.";
        // A positive RetryAfterSeconds takes precedence over EndsAt; with neither, there is no
        // countdown and only a manual retry remains.
        _deadline = state.RetryAfterSeconds is > 0 ? DateTimeOffset.UtcNow.AddSeconds(state.RetryAfterSeconds.Value) : state.EndsAt;
        Retry.IsVisible = CountdownHint.IsVisible = true;
        Countdown.IsVisible = _deadline is not null;
        CountdownHint.Text = _deadline is null ? "Час завершення ще не вказаний. Можна перевірити вручну." : "До наступної перевірки · вона почнеться автоматично";
        if (_deadline is not null) { _clock.Start(); UpdateCountdown(); }
    }

    void UpdateCountdown()
    {
        if (_deadline is null) return;
        // Rounds up and clamps at zero. For example, 3725.2 s left gives 3726, shown as 01:02:06,
        // and 125 s left shows as 02:05.
        var seconds = (long)Math.Max(0, Math.Ceiling((_deadline.Value - DateTimeOffset.UtcNow).TotalSeconds));
        Countdown.Text = seconds >= 3600 ? $"{seconds / 3600:00}:{(seconds / 60) % 60:00}:{seconds % 60:00}" : $"{seconds / 60:00}:{seconds % 60:00}";
        // Stopping the timer before raising the event means zero is reported only once.
        if (seconds == 0) { _clock.Stop(); RetryRequested?.Invoke(); }
    }

    public void ShowError()
    {
        _clock.Stop();
        Logo.IsVisible = true;
        Gear.IsVisible = false;
        Heading.Text = "Не вдалося підключитися";
        Heading.FontSize = 28; Heading.LetterSpacing = 0;
        Subheading.IsVisible = false;
        Countdown.IsVisible = CountdownHint.IsVisible = false;
        Retry.IsVisible = true;
        StatusText.Text = "Перевірте інтернет-з’єднання та спробуйте ще раз. Ваш вибір модів збережено.";
    }

    public void Stop() => _clock.Stop();
}
