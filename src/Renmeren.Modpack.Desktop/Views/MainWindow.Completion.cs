/*
 * Shows per-mod transfer progress, turns it into a success or failure completion screen, keeps a
 * Twitch live status up to date, and hands uninstallation off to a separate cleaner process.
 * UpdateTransferProgress writes each snapshot into the row found by ModKey and then recomputes the
 * overall bar and summary from all rows. FinishTransfer sets _transferFinished, which makes later
 * snapshots be ignored, then rewrites the rows and rebuilds the action buttons. RefreshTwitchAsync
 * stores each fetched status in _twitchStatus, which the live completion button reads when it is
 * built and when the status changes. The uninstall button's enabled state comes from the
 * _refreshUninstallAction closure, which ConfirmUninstallAsync calls each time it sets or clears
 * _uninstallStarting.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using System.Diagnostics;
using Renmeren.Modpack.Core;
using Renmeren.Modpack.Desktop.Services;

namespace Renmeren.Modpack.Desktop.Views;

public partial class MainWindow : Window
{
    private void UpdateTransferProgress(TransferProgress progress)
    {
        // A cancelled operation can still publish one already-queued snapshot
        // from its final phase. Never let that resurrect the removed progress view.
        if (_closing || _transferFinished || progress.Phase != _transferPhase
            || !_transferRows.TryGetValue(progress.ModKey, out var row)) return;
        // A snapshot without TotalBytes keeps the total already known for the row, so a known size
        // is not erased.
        row.Bytes = progress.Bytes; row.Total = progress.TotalBytes ?? row.Total;
        // Done is worked out again from every snapshot, so a later non-final status such as a
        // retry clears it.
        row.Done = progress.Status is "downloaded" or "installed" or "checked";
        // A done row counts as 1, and an unknown or zero total counts as 0. For example, Bytes 512
        // of Total 2048 gives 0.25, so the bar is set to 25 and the text to "25%".
        var value = row.Done ? 1 : row.Total is > 0 ? Math.Clamp((double)row.Bytes / row.Total.Value, 0, 1) : 0;
        // The bar spins only while the row is unfinished, has no positive total, and is in one of
        // the active statuses. Any other case shows a fixed value.
        row.Bar.IsIndeterminate = !row.Done && row.Total is not > 0
            && progress.Status is "downloading" or "verifying" or "copying" or "checking";
        row.Bar.Value = value * 100; row.Percent.Text = row.Bar.IsIndeterminate ? "—" : $"{value * 100:0}%";
        // The "check-retry " prefix is 12 characters and "retry " is 6, so the slices append
        // whatever follows the prefix. Unknown status codes show the waiting label.
        row.Status.Text = progress.Status switch
        {
            "downloading" => "Завантаження…", "verifying" => "Перевірка…", "downloaded" => "✓ Завантажено",
            "copying" => "Встановлення…", "installed" or "checked" => _updateMode ? "✓ Оновлено" : "✓ Встановлено",
            "checking" => "Перевіряємо…",
            var s when s.StartsWith("check-retry ", StringComparison.Ordinal) => "Перевіряємо… (" + s[12..] + ")",
            var s when s.StartsWith("retry ", StringComparison.Ordinal) => "Повторне завантаження — " + s[6..],
            _ => "Очікування…"
        };
        row.Status.Foreground = Avalonia.Media.Brush.Parse(row.Done ? "#61D5A3" : "#7BC5E5");
        // This is an unweighted mean of the per-row fractions, so every mod counts the same
        // whatever its size. Rows at 1.0 and 0.5 give 75%. TryGetValue has already succeeded, so
        // at least one row exists and Average cannot run on an empty set.
        var total = _transferRows.Values.Average(r => r.Done ? 1.0 : r.Total is > 0 ? Math.Clamp((double)r.Bytes / r.Total.Value, 0, 1) : 0);
        _transferTotal!.Value = total * 100; _transferPercent!.Text = $"{total * 100:0}%";
        var finished = _transferRows.Values.Count(r => r.Done);
        var downloaded = _transferRows.Values.Sum(r => r.Bytes);
        // "downloaded / total" is shown only when every row has a positive total. Otherwise a
        // partial sum would understate the size, so only the downloaded bytes are shown.
        var size = _transferRows.Values.All(r => r.Total is > 0) ? $"{FormatTransferBytes(downloaded)} / {FormatTransferBytes(_transferRows.Values.Sum(r => r.Total!.Value))}" : FormatTransferBytes(downloaded);
        _transferSummary!.Text = $"{size} · Готово: {finished} з {_transferRows.Count}";
    }
    private void FinishTransfer(string message, bool success, bool runningGame = false)
    {
        if (_closing) return;
        // Setting this flag first makes UpdateTransferProgress drop any snapshot that arrives
        // after this point.
        _transferFinished = true;
        SetTransferBusy(false);
        InstallerLog.Info("transfer", success ? "Completed successfully" : "Stopped without success");
        _transferMessage!.Text = message; _transferMessage.Foreground = Avalonia.Media.Brush.Parse(success ? "#61D5A3" : "#DFBF87");
        foreach (var row in _transferRows.Values)
        {
            row.Bar.IsIndeterminate = false;
            // On success, every row is forced into the finished state, whatever its last snapshot
            // said.
            if (success) { row.Done = true; row.Bar.Value = 100; row.Percent.Text = "100%"; row.Status.Text = _updateMode ? "✓ Оновлено" : "✓ Встановлено"; row.Status.Foreground = Avalonia.Media.Brush.Parse("#61D5A3"); }
            // On failure in the install phase, every row is touched. In other phases, rows that
            // are already done keep their finished state.
            if (!success && (_transferPhase == "install" || !row.Done))
            {
                // In verify-installed, a row already showing the check-error label keeps it, and
                // other rows get "not checked". Every other phase uses "not finished".
                row.Status.Text = _transferPhase == "verify-installed" ? row.Status.Text == "Помилка перевірки" ? row.Status.Text : "Не перевірено" : "Не завершено";
                row.Status.Foreground = Avalonia.Media.Brush.Parse("#DFBF87");
                // A stopped install leaves no row counted as installed, so Done, the bar and the
                // percentage are cleared.
                if (_transferPhase == "install") { row.Done = false; row.Bar.Value = 0; row.Percent.Text = "—"; }
            }
        }
        if (success) { _transferTotal!.Value = 100; _transferPercent!.Text = "100%"; _transferTitle!.Text = _updateMode ? "Оновлення завершено" : "Встановлення завершено"; _transferSummary!.Text = (_updateMode ? "Оновлено пакетів: " : "Встановлено пакетів: ") + _transferRows.Count; }
        // Any phase other than install or verify-installed gets the download-stopped title.
        if (!success) _transferTitle!.Text = _transferPhase switch { "install" => "Встановлення зупинено", "verify-installed" => "Перевірку не завершено", _ => "Завантаження зупинено" };
        if (!success && _transferPhase == "verify-installed")
        {
            var finished = _transferRows.Values.Count(r => r.Done);
            // In verify-installed, overall progress is the share of done rows rather than a byte
            // fraction. For example, 3 of 4 gives 75%. Math.Max keeps the division defined when
            // there are no rows.
            var done = (double)finished / Math.Max(1, _transferRows.Count); _transferTotal!.Value = done * 100; _transferPercent!.Text = $"{done * 100:0}%";
            _transferSummary!.Text = $"Готово: {finished} з {_transferRows.Count}";
        }
        // The action buttons are rebuilt from scratch for each outcome.
        _transferActions!.Children.Clear();
        if (success)
        {
            _transferMessage.IsVisible = false; _transferResult!.IsVisible = true;
            SetSuccessStatus(_transferResult, _updateMode ? "Оновлення успішно завершено." : "Встановлення успішно завершено.", "", true);
            if (SelectedGameCenterLauncher() is not null) _transferActions.Children.Add(GameCenterButton());
            // The live button is kept in a field so ShowTwitchStatus can show or hide it later.
            _completionLiveButton = LiveCompletionButton(); _transferActions.Children.Add(_completionLiveButton);
            _transferActions.Children.Add(CompletionButton("Закрити", Close, UiIcon.Create("close", 21), "primary")
                .Mark("CloseCompletedInstaller"));
        }
        else
        {
            AddCloseGameTransferAction(_transferActions, runningGame);
            _transferActions.Children.Add(Button("← Назад", () => { Notice(null); ShowModsPage(); }));
            // Retry is disabled while _verificationRetryBlocked is set. The button's content is
            // replaced with an icon and label panel.
            _transferActions.Children.Add(Button("Повторити", async () => await RetryTransferAsync(), _updateMode ? "update" : "primary")
                .With(x =>
                {
                    x.Content = new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        Spacing = 10,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        Children =
                    {
                        UiIcon.Create("retry", 20),
                        new TextBlock { Text = "Повторити", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }
                    }
                    };
                }).Mark("RetryTransfer").Enabled(!_verificationRetryBlocked));
        }
    }
    /// <summary>
    /// Width and height are pinned through Min, Max and the value itself, so every completion
    /// button is exactly 195×48. A null kind uses Button's overload without a kind. The icon passed
    /// in is resized to 28 in place.
    /// </summary>
    private Button CompletionButton(string label, Action action, Control icon, string? kind = null)
    {
        var button = kind is null ? Button("", action) : Button("", action, kind);
        button.Width = button.MinWidth = button.MaxWidth = 195;
        button.Height = button.MinHeight = button.MaxHeight = 48;
        button.Foreground = Avalonia.Media.Brushes.White;
        button.FontWeight = Avalonia.Media.FontWeight.SemiBold;
        button.FontSize = 16;
        icon.Width = icon.Height = 28;
        button.Content = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Children =
            {
                icon,
                new TextBlock
                {
                    Text = label, FontSize = 16, Foreground = Avalonia.Media.Brushes.White,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                }
            }
        };
        return button;
    }
    /// <summary>
    /// Uses binary units. For example, 1572864 becomes "1.5 МБ", 2048 becomes "2 КБ" because "0.#"
    /// drops a zero decimal, and 1023 stays "1023 Б".
    /// </summary>
    private static string FormatTransferBytes(long bytes) => bytes switch
    {
        >= 1L << 30 => $"{bytes / 1073741824.0:0.#} ГБ",
        >= 1L << 20 => $"{bytes / 1048576.0:0.#} МБ",
        >= 1L << 10 => $"{bytes / 1024.0:0.#} КБ",
        _ => $"{bytes} Б"
    };

    /// <summary>
    /// Polls until cancelled. The default wait is five minutes. When the status has ExpiresAt, the
    /// wait is the time left, clamped to 15–300 seconds: 40 s left waits 40 s, and an expiry
    /// already passed waits 15 s.
    /// </summary>
    private async Task RefreshTwitchAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var delay = TimeSpan.FromMinutes(5);
            try
            {
                var status = await _twitchClient.FetchAsync(cancellationToken);
                // A fetch can finish without throwing after cancellation was requested, so the
                // result is discarded here.
                if (cancellationToken.IsCancellationRequested) break;

                ShowTwitchStatus(status);
                if (status.ExpiresAt is { } expiresAt)
                    delay = TimeSpan.FromSeconds(Math.Clamp((expiresAt - DateTimeOffset.UtcNow).TotalSeconds, 15, 300));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
            catch (Exception exception)
            {
                // On failure the status is cleared, which hides the live button, and the next
                // attempt waits the default five minutes.
                ShowTwitchStatus(null);
                InstallerLog.Error("twitch-status", exception);
            }

            // Cancelling during the wait exits the loop instead of fetching again.
            try { await Task.Delay(delay, cancellationToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void ShowTwitchStatus(TwitchStreamStatus? status)
    {
        // The cached status is what LiveCompletionButton and OpenCompletedStream read.
        _twitchStatus = status;
        _twitchHeader.ShowStatus(status);
        if (_completionLiveButton is not null) _completionLiveButton.IsVisible = status?.IsLive == true;
    }

    private Button LiveCompletionButton()
    {
        return CompletionButton("Прямий ефір", OpenCompletedStream, PlatformIcon.Create("twitch"), "live")
            .Mark("OpenLiveStream")
            .With(b => b.IsVisible = _twitchStatus?.IsLive == true);
    }

    private void OpenCompletedStream()
    {
        var status = _twitchStatus;
        // Liveness is checked again at click time. If the stream has ended, the button is hidden
        // and nothing opens.
        if (status?.IsLive != true)
        {
            if (_completionLiveButton is not null) _completionLiveButton.IsVisible = false;
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo { FileName = status.ChannelUrl, UseShellExecute = true })?.Dispose();
            // The window closes only after Process.Start returned without throwing. On failure it
            // stays open and shows an error.
            Close();
        }
        catch (Exception exception)
        {
            InstallerLog.Error("open-stream", exception);
            CompletionActionError("Не вдалося відкрити прямий ефір у браузері. Спробуйте ще раз.");
        }
    }

    private void AddUninstallAction(Grid heading)
    {
        // If uninstall cannot be offered, no button is added and _refreshUninstallAction is not
        // assigned here.
        if (!UninstallSupport.CanOffer(_store, _saved)) return;
        var button = Button("", async () => await ConfirmUninstallAsync()).Mark("UninstallModpack");
        AutomationProperties.SetName(button, "Деінсталювати модпак");
        // The button starts as a 44×44 icon. ClipToBounds hides the label until the width
        // transition widens it.
        button.Width = 44; button.MinWidth = 44; button.Height = 44; button.MinHeight = 44;
        button.Padding = new Avalonia.Thickness(11);
        button.ClipToBounds = true;
        button.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        button.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
        button.Transitions = [new DoubleTransition { Property = Layoutable.WidthProperty,
            Duration = TimeSpan.FromMilliseconds(190) }];

        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("20,Auto"), ColumnSpacing = 10 };
        content.ClipToBounds = true;
        content.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        content.Children.Add(UiIcon.Create("trash", 20));
        var label = Text("Деінсталювати модпак", 13, true);
        label.TextWrapping = Avalonia.Media.TextWrapping.NoWrap;
        label.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        label.Opacity = 0;
        label.Transitions = [new DoubleTransition { Property = Visual.OpacityProperty,
            Duration = TimeSpan.FromMilliseconds(150) }];
        Grid.SetColumn(label, 1); content.Children.Add(label);
        button.Content = content;
        // On hover the button widens to 278 to reveal the label. On leave it shrinks only if it is
        // not keyboard-focused, so a focused button keeps its label readable; losing focus with
        // the pointer already gone shrinks it too.
        button.PointerEntered += (_, _) => { button.Width = 278; label.Opacity = 1; };
        button.PointerExited += (_, _) => { if (!button.IsFocused) { button.Width = 44; label.Opacity = 0; } };
        button.PropertyChanged += (_, e) => { if (e.Property == Control.IsFocusedProperty) { label.Opacity = button.IsFocused ? 1 : 0; if (!button.IsFocused && !button.IsPointerOver) button.Width = 44; } };
        // The heading becomes focusable so focus can be returned there after an uninstall attempt.
        heading.Focusable = true; _uninstallFocusTarget = heading;
        // Re-evaluated whenever _uninstallStarting changes, so the button stays disabled while an
        // attempt runs or a transfer is busy.
        _refreshUninstallAction = () => button.IsEnabled = !_uninstallStarting && !_transferBusy;
        heading.Children.Add(button);
    }

    private async Task ConfirmUninstallAsync()
    {
        // Guards against re-entry from repeated clicks. The flag is cleared only in the posted
        // finally callback.
        if (_uninstallStarting || _transferBusy) return;
        _uninstallStarting = true; _refreshUninstallAction?.Invoke();
        try
        {
            // Declining the dialog returns early. The finally block still resets the flag and
            // focus.
            if (!await BuildUninstallDialog().ShowDialog<bool>(this)) return;
            if (!OperatingSystem.IsWindows()) throw new IOException("Деінсталяція доступна у Windows.");
            // Uninstalling needs either an installations.json in the store root or a selected game
            // client.
            if (!File.Exists(System.IO.Path.Combine(_store.Root, "installations.json")) && _game is null)
                throw new IOException("Оберіть клієнт гри для очищення старого встановлення.");
            // A running game raises RunningGameException, which Notice is told about below.
            if (_game is not null) GameInstallationService.CheckNotRunning(_game, true);
            await UninstallSupport.SaveKnownClientsAsync(_store, _games.Select(game => game.RootPath), _lifetime.Token);
            var cleaner = await UninstallSupport.PrepareAsync(_store, _lifetime.Token);
            var guard = InstanceGuard.Current ?? throw new IOException("Не вдалося передати керування деінсталятору.");
            // The handoff token goes to the cleaner with --handoff. The window closes only if the
            // cleaner confirms within 10 seconds; otherwise an error is shown and the window stays
            // open.
            var handoff = guard.PrepareHandoff();
            var launch = UninstallSupport.CreateLaunchInfo(cleaner, _game?.RootPath, Environment.ProcessId);
            launch.ArgumentList.Add("--handoff");
            launch.ArgumentList.Add(handoff);
            // using releases only the process handle. The cleaner is not waited on here.
            using var process = Process.Start(launch) ?? throw new IOException("Не вдалося запустити деінсталятор.");
            if (!guard.WaitHandoff(10_000)) throw new IOException("Деінсталятор не підтвердив запуск. Повторіть спробу.");
            Close();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { return; }
        catch (Exception exception)
        {
            InstallerLog.Error("uninstall", exception);
            Notice(exception.Message, exception is RunningGameException);
        }
        finally
        {
            // Posted to the UI thread at Input priority instead of running inline. It restores
            // focus to the heading and re-enables the button.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                _uninstallFocusTarget?.Focus();
                _uninstallStarting = false; _refreshUninstallAction?.Invoke();
            }, Avalonia.Threading.DispatcherPriority.Input);
        }
    }

    private Avalonia.Controls.Window BuildUninstallDialog()
    {
        // The window itself is borderless and transparent. The Border below draws the visible
        // frame, corners and shadow.
        var dialog = new Window
        {
            Title = "Деінсталяція модпака Renmeren",
            Width = 660, SizeToContent = Avalonia.Controls.SizeToContent.Height,
            CanResize = false, ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            WindowDecorations = Avalonia.Controls.WindowDecorations.None,
            Background = Avalonia.Media.Brushes.Transparent,
            TransparencyLevelHint = [Avalonia.Controls.WindowTransparencyLevel.Transparent]
        };
        var root = new StackPanel { Margin = new Avalonia.Thickness(26), Spacing = 20 };
        var title = Text("Деінсталювати модпак Renmeren?", 22, true);
        title.TextAlignment = Avalonia.Media.TextAlignment.Center; root.Children.Add(title);
        var warning = Text("Буде видалено моди, історію, локальну статистику та дані модпака. Налаштування й кеш усіх модів, зокрема встановлених іншими модпаками, буде очищено. Цю дію не можна скасувати.");
        warning.Foreground = Avalonia.Media.Brush.Parse("#C7A9AC"); warning.TextAlignment = Avalonia.Media.TextAlignment.Center; root.Children.Add(warning);
        var modsOnly = Text("Хочете лише перевстановити моди? Натисніть «Скасувати» та оберіть «Перевстановити моди» на попередньому екрані.");
        modsOnly.Foreground = Avalonia.Media.Brush.Parse("#B8D0E4"); modsOnly.TextAlignment = Avalonia.Media.TextAlignment.Center; root.Children.Add(modsOnly);
        var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        // IsCancel lets Escape trigger Cancel. Each button closes the dialog with the bool that
        // ShowDialog<bool> returns.
        var cancel = GameClientActionButton("Скасувати", () => dialog.Close(false), "left").Mark("CancelUninstall")
            .With(button => { button.MinWidth = 235; button.IsCancel = true; });
        var confirm = GameClientActionButton("Деінсталювати", () => dialog.Close(true), "trash", "danger")
            .Mark("ConfirmUninstall").With(button => button.MinWidth = 235);
        actions.Children.Add(cancel); actions.Children.Add(confirm); root.Children.Add(actions);
        dialog.Content = new Border
        {
            Name = "UninstallConfirmationFrame", Child = root, Margin = new Avalonia.Thickness(24),
            CornerRadius = new Avalonia.CornerRadius(14), Background = Avalonia.Media.Brush.Parse("#0B2034"),
            BorderBrush = Avalonia.Media.Brush.Parse("#527F9F"), BorderThickness = new Avalonia.Thickness(1),
            BoxShadow = Avalonia.Media.BoxShadows.Parse("0 8 24 0 #99000000")
        };
        return dialog;
    }

    private Task<string?> RecordInstalledPackagesAsync(IReadOnlyList<Renmeren.Modpack.Core.PreparedPackage> packages, bool updateOnly = false) =>
        CompleteInstallationAsync(packages, updateOnly);
    /// <summary>
    /// Cancels any pending update checks and clears the reinstall choice, update mode and scan
    /// result.
    /// </summary>
    private void ResetUpdateChoice() { _updateCheck?.Cancel(); _updateStartCheck?.Cancel(); _reinstallChosen = false; _updateMode = false; _updateScan = null; }
}
