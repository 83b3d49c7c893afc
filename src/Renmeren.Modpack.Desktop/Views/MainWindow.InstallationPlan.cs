/*
 * Closes running game clients after a confirmation dialog, builds and shows the installation plan
 * (size totals, reuse of a previous patch, disk shortage warnings), recovers interrupted patch
 * work, and fits the window to its screen. RequestInstallationPlan cancels any pending plan,
 * resets the plan UI, resolves dependencies and starts CalculateInstallationPlanAsync on the
 * thread pool. A result is rendered only while its token source is still the one held in
 * _planRequest. Continue stays disabled until a rendered plan has a non-empty selection and enough
 * space. Window fitting goes through QueueWindowFit, which posts FitWindowToScreen, and
 * _fittingWindow keeps the window's own resize from queuing another fit.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renmeren.Modpack.Core;
using Renmeren.Modpack.Desktop.Services;

namespace Renmeren.Modpack.Desktop.Views;

public partial class MainWindow
{
    /// <summary>
    /// The _closingGames flag blocks a second run from repeated clicks, and nothing starts during a
    /// transfer. After confirmation the clients are closed with the window's lifetime token and the
    /// game is checked with CheckNotRunning. Any failure goes to HandleCloseGameFailure, while
    /// cancellation caused by the window shutting down is dropped silently.
    /// </summary>
    private async Task ConfirmCloseGamesAsync()
    {
        if (_closingGames || _transferBusy) return;
        _closingGames = true;
        try
        {
            var dialog = new Window
            {
                Title = "Закрити клієнти World of Tanks",
                Width = 560,
                SizeToContent = SizeToContent.Height,
                CanResize = false,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowDecorations = WindowDecorations.None,
                Background = Brushes.Transparent,
                TransparencyLevelHint = new[]{WindowTransparencyLevel.Transparent}
            };
            var content = new StackPanel{Spacing=24, Margin=new Thickness(24)};
            // The title has an explicit line break and NoWrap, so it always shows as exactly these
            // two lines.
            var title = Text("Примусово закрити всі клієнти\nWorld of Tanks?",20,bold:true);
            title.Name="CloseClientsConfirmationTitle"; title.TextAlignment=TextAlignment.Center;
            title.TextWrapping = TextWrapping.NoWrap;
            content.Children.Add(title);
            var buttons = new StackPanel{Orientation=Orientation.Horizontal,Spacing=12,HorizontalAlignment=HorizontalAlignment.Center};
            // The dialog's bool result is true only from the confirm button. IsCancel lets Escape
            // close it through this button with false.
            var cancel = GameClientActionButton("Скасувати", () => dialog.Close(false), "left");
            cancel.Name="CancelCloseGameClients"; cancel.MinWidth=195d; cancel.IsCancel=true;
            var confirm = GameClientActionButton("Закрити клієнти", () => dialog.Close(true), "close", "danger");
            confirm.Name="ConfirmCloseGameClients"; confirm.MinWidth=195d;
            buttons.Children.Add(cancel); buttons.Children.Add(confirm); content.Children.Add(buttons);
            dialog.Content = new Border{Name="CloseClientsConfirmationFrame",Child=content,
                Margin=new Thickness(24),CornerRadius=new CornerRadius(14),
                Background=Brush.Parse("#0B2034"),BorderBrush=Brush.Parse("#527F9F"),
                BorderThickness=new Thickness(1),BoxShadow=BoxShadows.Parse("0 8 24 0 #99000000")};
            // Returning here still runs the finally block, so the flag and the button are restored
            // when the user declines.
            if (!await dialog.ShowDialog<bool>(this)) return;
            if (_closeGameButton != null) _closeGameButton.IsEnabled = false;
            await GameClientProcesses.CloseAllAsync(_lifetime.Token);
            if (_game != null) GameInstallationService.CheckNotRunning(_game, true);
            Notice(null);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception) { HandleCloseGameFailure(exception); }
        finally
        {
            // This runs on success, failure and cancellation alike, so the close button never
            // stays disabled.
            _closingGames = false;
            if (_closeGameButton != null) _closeGameButton.IsEnabled = true;
        }
    }

    private void HandleCloseGameFailure(Exception error)
    {
        InstallerLog.Error("close-game-clients", error);
        // The error is always logged, but it is shown only while the window is not closing.
        // Whether it is a RunningGameException is passed as Notice's second argument.
        if (!_closing) Notice(error.Message,error is RunningGameException);
    }

    /// <summary>
    /// The reuse panel goes in row 1 and the space warning in row 2 of the right grid, both hidden
    /// until a plan is rendered. Without a bulk grid only these two are added. Otherwise a
    /// separator takes column 4 and the plan total takes column 5.
    /// </summary>
    private void InstallPlanControls(Grid right, Grid action, Grid? bulk)
    {
        _reusePanel = Panel(new Grid(), new Thickness(16, 13));
        _reusePanel.IsVisible = false; _reusePanel.Margin = new Thickness(0, 12, 0, 0);
        Grid.SetRow(_reusePanel, 1); right.Children.Add(_reusePanel);
        _spaceWarning = new Border { Name="InstallSpaceWarning", Background=Brush.Parse("#3E2B24"),
            BorderBrush=Brush.Parse("#936041"), BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(12),
            Padding=new Thickness(16,12), Margin=new Thickness(0,12,0,0), IsVisible=false };
        Grid.SetRow(_spaceWarning, 2); right.Children.Add(_spaceWarning);
        if (bulk == null) return;
        var divider = VerticalSeparator();
        Grid.SetColumn(divider, 4);
        bulk.Children.Add(divider);
        var total = new StackPanel { Orientation=Orientation.Horizontal, Spacing=5,
            VerticalAlignment=VerticalAlignment.Center };
        total.Children.Add(UiIcon.Create("storage", 17));
        // The dash placeholder is the same one RequestInstallationPlan restores while a new plan
        // is pending.
        _planTotal = Text("—",14,bold:true);
        total.Children.Add(_planTotal);
        total.Classes.Add("install-plan-tooltip");
        ToolTip.SetTip(total, CreatePlanToolTip());
        Grid.SetColumn(total, 5); bulk.Children.Add(total);
    }

    /// <summary>
    /// The value TextBlocks and rows are kept in fields so UpdatePlanTip can rewrite them in place
    /// without rebuilding the tooltip. The reused row's label is kept separately because its text
    /// changes with the previous patch version.
    /// </summary>
    private Control CreatePlanToolTip()
    {
        var rows = new StackPanel { Spacing = 5 };
        rows.Children.Add(MetricRow("Обрані моди", out _tipTotal, out _));
        _tipDependencyRow = MetricRow("+ Допоміжні моди", out _tipDependencies, out _);
        rows.Children.Add(_tipDependencyRow);
        _tipReusedRow = MetricRow("− Перенесення", out _tipReused, out var reused);
        _tipReusedLabel = reused;
        rows.Children.Add(_tipReusedRow);
        rows.Children.Add(new Border { Height = 1, Background = Brush.Parse("#437497"),
            Margin = new Thickness(0, 2) });
        rows.Children.Add(MetricRow("Потрібно місця", out _tipRequired, out _, true));
        var tip = new ToolTip
        {
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        tip.Content = new Border
        {
            MaxWidth = 400,
            Background = Brush.Parse("#103450"),
            BorderBrush = Brush.Parse("#437497"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(13,11),
            Child = rows
        };
        tip.Classes.Add("install-plan-tooltip");
        return tip;
    }

    private void RequestInstallationPlan()
    {
        // Nothing is planned in update mode or before a catalog and game exist.
        if (_updateMode || _catalog == null || _game == null) return;
        _planRequest?.Cancel();
        // The token source is linked to the lifetime token, so closing the window also cancels the
        // calculation. The local copy lets the async method later detect that a newer request has
        // replaced it.
        var request = _planRequest = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // The old plan is dropped and Continue locked first, so the user cannot proceed on a stale
        // plan while the new one is computed.
        _installationPlan = null;
        if (_continue != null) _continue.IsEnabled = false;
        if (_planTotal != null) _planTotal.Text = "—";
        if (_reusePanel != null) _reusePanel.IsVisible = false;
        if (_spaceWarning != null) _spaceWarning.IsVisible = false;
        IReadOnlyList<CatalogMod> selection;
        try
        {
            selection = DependencyResolver.ResolveForInstaller(_catalog, _selected);
        }
        // UpdateCount has already logged and shown why the selection cannot be resolved; Continue
        // stays locked and the unused request is released.
        catch { _planRequest = null; request.Dispose(); return; }
        // The task is not awaited, because CalculateInstallationPlanAsync catches its own errors.
        _ = CalculateInstallationPlanAsync(request, _game, selection, _reusePrevious);
    }

    private async Task CalculateInstallationPlanAsync(
        CancellationTokenSource request, GameInstallation game,
        IReadOnlyList<CatalogMod> selection, bool reuse)
    {
        try
        {
            var plan = await Task.Run(async () =>
            {
                // An empty selection needs no extracted space. Otherwise the native helper's bytes
                // plus 1 MiB are reserved, for example 3,000,000 + 1,048,576 = 4,048,576. The
                // checked context turns an overflow into an exception that is logged below.
                var extractedBytesNeeded = selection.Count == 0 ? 0 :
                    checked(await NativeHelperFiles.RequiredBytesAsync(_store, request.Token) + 1024 * 1024);
                return await InstallationPlanner.BuildAsync(game, selection, _store, reuse,
                    false, request.Token, _cleanBeforeInstall, extractedBytesNeeded);
            }, request.Token);
            // A result that arrives after cancellation, after a newer request, or after update
            // mode was entered is discarded unrendered.
            if (request.IsCancellationRequested || request != _planRequest || _updateMode) return;
            _installationPlan = plan;
            RenderInstallationPlan(plan);
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { }
        catch (Exception error)
        {
            InstallerLog.Error("installation-plan",error);
            // Only the current request may lock Continue and show its error, so a superseded
            // failure does not overwrite newer state.
            if (!request.IsCancellationRequested && request == _planRequest) { if (_continue != null) _continue.IsEnabled = false; Notice(error.Message); }
        }
        finally
        {
            // The field is cleared only if it still holds this request, so a newer pending request
            // is not forgotten. Disposal happens here because RequestInstallationPlan only cancels
            // older sources.
            if (request == _planRequest) _planRequest = null;
            request.Dispose();
        }
    }

    private void RenderInstallationPlan(InstallationPlan plan)
    {
        // The total shows the game's required bytes only when all sizes are known, and the dash
        // otherwise.
        if (_planTotal != null) _planTotal.Text = plan.HasKnownSizes
            ? FormatTransferBytes(plan.GameRequiredBytes) : "—";
        UpdatePlanTip(plan);
        RenderReusePanel(plan);
        RenderSpaceWarning(plan);
        // Continue needs at least one selected mod and enough space on every volume the plan
        // checks.
        if (_continue != null) _continue.IsEnabled = _selected.Count > 0 && plan.HasEnoughSpace;
    }

    private void UpdatePlanTip(InstallationPlan plan)
    {
        // Dependencies without a package count as zero bytes. The selected-mods figure is
        // TotalBytes minus dependency bytes, for example 500 MB − 120 MB = 380 MB.
        var dependencies = plan.Mods.Where(mod => mod.Role == "dependency").ToArray();
        var dependencySize = dependencies.Sum(mod => mod.Package?.Size ?? 0);
        if (_tipTotal != null) _tipTotal.Text = FormatPlanTipBytes(plan.TotalBytes - dependencySize);
        if (_tipDependencies != null) _tipDependencies.Text = FormatPlanTipBytes(dependencySize);
        if (_tipReused != null) _tipReused.Text = FormatPlanTipBytes(plan.ReusableBytes);
        if (_tipRequired != null) _tipRequired.Text = FormatPlanTipBytes(plan.GameRequiredBytes);
        // With known sizes, the dependency row shows only for a nonzero size. With unknown sizes,
        // it shows whenever any dependency exists.
        if (_tipDependencyRow != null) _tipDependencyRow.IsVisible = plan.HasKnownSizes
            ? dependencySize > 0 : dependencies.Length > 0;
        if (_tipReusedRow != null) _tipReusedRow.IsVisible = plan.ReusableBytes > 0;
        if (_tipReusedLabel != null) _tipReusedLabel.Text = string.IsNullOrEmpty(plan.PreviousPatchVersion)
            ? "− Перенесення" : "− Перенесення з " + plan.PreviousPatchVersion;
    }

    private static string FormatPlanTipBytes(long bytes)
    {
        // Units are binary, with up to two decimals in the current culture, so 1,572,864 becomes
        // 1.5 МБ and 1,536 becomes 1.5 КБ. Anything under 1024, including negatives, is printed as
        // raw bytes.
        return bytes >= 1073741824 ? $"{bytes / 1073741824.0:0.##} ГБ"
            : bytes >= 1048576 ? $"{bytes / 1048576.0:0.##} МБ"
            : bytes >= 1024 ? $"{bytes / 1024.0:0.##} КБ" : $"{bytes} Б";
    }

    private void RenderReusePanel(InstallationPlan plan)
    {
        // The panel content is rebuilt on every render, so each plan gets a fresh checkbox bound
        // to _reusePrevious.
        if (_reusePanel == null) return;
        _reusePanel.IsVisible = plan.HasPreviousInstallation;
        if (!plan.HasPreviousInstallation) return;
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12 };
        _reuseCheck = new CheckBox { IsChecked = _reusePrevious, VerticalAlignment = VerticalAlignment.Center };
        // Toggling stores the choice and requests a new plan, which hides this panel until the
        // recalculated plan is rendered.
        _reuseCheck.IsCheckedChanged += (_,_) =>
        {
            _reusePrevious = _reuseCheck.IsChecked == true;
            RequestInstallationPlan();
        };
        grid.Children.Add(_reuseCheck);
        // A generic word stands in when the plan carries no previous patch version.
        string version = string.IsNullOrWhiteSpace(plan.PreviousPatchVersion)
            ? "попереднього" : plan.PreviousPatchVersion;
        var label = Text($"Перенести з попереднього ({version}) патча та оновити: {_selected.Count}",14,
            bold:true);
        label.TextWrapping = TextWrapping.NoWrap; label.TextTrimming = TextTrimming.CharacterEllipsis;
        label.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(label, 1); grid.Children.Add(label);
        _reusePanel.Child = grid;
    }

    private void RenderSpaceWarning(InstallationPlan plan)
    {
        if (_spaceWarning == null) return;
        // The warning lists every volume whose available space is below its requirement. A volume
        // matching the game's patch volume, compared case-insensitively, is described as mod
        // installation and any other as modpack service files.
        _spaceWarning.IsVisible = !plan.HasEnoughSpace;
        if (!_spaceWarning.IsVisible) return;
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 11 };
        grid.Children.Add(UiIcon.Create("warning", 22, Brush.Parse("#EDBA97")));
        var warnings = new StackPanel{Spacing=5};
        string gameVolume = DiskSpace.VolumeRoot(plan.Game.PatchPath);
        foreach (var volume in plan.Volumes.Where(volume => volume.AvailableBytes < volume.RequiredBytes))
        {
            bool game = string.Equals(volume.Root, gameVolume, StringComparison.OrdinalIgnoreCase);
            string disk = DiskSpace.DiskName(volume.Root).TrimEnd(':');
            // The shortage is required minus available, so 10 GB required with 7 GB free shows 3
            // GB.
            string shortage = DiskSpace.Amount(volume.RequiredBytes - volume.AvailableBytes);
            string purpose = game ? "встановлення модів" : "службових файлів модпака";
            var warning = Text("",13);
            warning.Inlines!.Add(new Run("На диску " + disk + " бракує " + shortage)
            { FontWeight = FontWeight.Bold });
            warning.Inlines.Add(new Run(" для " + purpose + ". Звільніть місце, щоб продовжити."));
            warning.Foreground = Brush.Parse("#F4C9A8"); warning.LineHeight = 18.2;
            warning.VerticalAlignment = VerticalAlignment.Center; warnings.Children.Add(warning);
        }
        Grid.SetColumn(warnings, 1); grid.Children.Add(warnings);
        _spaceWarning.Child = grid;
    }

    /// <summary>
    /// Recovery runs only for a selected game whose patch loaded without error.
    /// </summary>
    private Task RecoverSelectedPatchAsync() => _game != null && _game.PatchError == null
        ? RecoverPatchAsync(_game, _lifetime.Token) : Task.CompletedTask;

    /// <summary>
    /// A patch migration journal in the store is recovered first. Then an install journal in the
    /// patch folder triggers a running-game check before files are touched. Both recoveries run on
    /// the thread pool with the caller's token.
    /// </summary>
    private async Task RecoverPatchAsync(GameInstallation game, CancellationToken token)
    {
        if (System.IO.File.Exists(System.IO.Path.Combine(_store.Root, PatchMigration.JournalFilename)))
            await Task.Run(() => PatchMigration.RecoverAsync(game, _store, token), token);
        if (!System.IO.File.Exists(System.IO.Path.Combine(game.PatchPath,
            InstallRecovery.JournalFilename))) return;
        GameInstallationService.CheckNotRunning(game, false);
        InstallerLog.Info("recovery", "Interrupted replacement detected");
        bool recovered = await Task.Run(() => InstallRecovery.RecoverAsync(game, _store, token), token);
        if (recovered) InstallerLog.Info("recovery", "Interrupted replacement recovered");
    }

    /// <summary>
    /// Working-area pixels are converted to logical units and a 32-unit margin is removed. The
    /// 1200×820 design is then scaled uniformly down, never up. A 1366×728 area at scaling 1 gives
    /// min(1.11, 0.849), which is about 1018×696. Non-finite or non-positive scaling is treated as
    /// 1.
    /// </summary>
    private static Size FitWindowSize(PixelRect workingArea,double scaling)
    {
        if (!double.IsFinite(scaling)||scaling<=0) scaling=1;
        double margin=32;
        double logicalWidth=Math.Max(1,workingArea.Width/scaling-margin);
        double logicalHeight=Math.Max(1,workingArea.Height/scaling-margin);
        double fit=Math.Min(1,Math.Min(logicalWidth/1200,logicalHeight/820));
        return new Size(1200*fit,820*fit);
    }

    private void QueueWindowFit(object? sender,EventArgs args)
    {
        // Events are ignored before the window opens, while a fit is applying its own size, or
        // when a fit is already queued. This collapses bursts into one posted fit.
        if (!_windowOpened || _fittingWindow || _windowFitPending) return;
        _windowFitPending=true;
        Dispatcher.UIThread.Post(()=>{ _windowFitPending=false;
            if (_windowOpened) FitWindowToScreen(false); });
    }

    private void SetFixedWindowSize(Size size)
    {
        // Limits are cleared first so the new Width and Height are not clamped by the previous
        // fixed size. Setting min equal to max then locks the size.
        MinWidth=MinHeight=0; MaxWidth=MaxHeight=double.PositiveInfinity;
        Width=size.Width; Height=size.Height;
        MinWidth=MaxWidth=size.Width; MinHeight=MaxHeight=size.Height;
    }

    private void FitWindowToScreen(bool center)
    {
        var screen=Screens.ScreenFromWindow(this)??Screens.Primary;
        if (screen==null) return;
        var area=screen.WorkingArea;
        var target=FitWindowSize(area,RenderScaling);
        // The 0.1 tolerance prevents refitting over rounding noise. Without a size change, the
        // window moves only when centering is requested.
        bool resize=Math.Abs(Width-target.Width)>0.1||Math.Abs(Height-target.Height)>0.1;
        if (!center&&!resize) return;
        _fittingWindow=true;
        try
        {
            SetFixedWindowSize(target);
            // Pixel sizes are rounded up so that the clamp keeps the whole window inside the
            // working area.
            int pixelWidth=(int)Math.Ceiling(target.Width*RenderScaling);
            int pixelHeight=(int)Math.Ceiling(target.Height*RenderScaling);
            // Centering places the window in the middle of the area. Otherwise the current
            // position is kept but clamped so no edge leaves the area.
            Position=center
                ?new PixelPoint(area.X+(area.Width-pixelWidth)/2,
                    area.Y+(area.Height-pixelHeight)/2)
                :new PixelPoint(Math.Clamp(Position.X,area.X,area.Right-pixelWidth),
                    Math.Clamp(Position.Y,area.Y,area.Bottom-pixelHeight));
        }
        finally { _fittingWindow=false; }
    }

    /// <summary>
    /// The bar spans 0 to 100 with rounded ends from a half-height radius. Its background and
    /// foreground are paired with palette resource keys through InstallerPalette.Use.
    /// </summary>
    private static ProgressBar TransferBar(double height) => InstallerPalette.Use(new ProgressBar {
        Minimum = 0, Maximum = 100, Value = 0, Height = height, MinHeight = height, CornerRadius = new CornerRadius(height / 2),
        Background = Brush.Parse("#43586A"), Foreground = Brush.Parse("#2DB7E4"),
        ShowProgressText = false, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Stretch },
        (global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,"ProgressTrackBrush"),
        (global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty,"ProgressFillBrush"));
}
