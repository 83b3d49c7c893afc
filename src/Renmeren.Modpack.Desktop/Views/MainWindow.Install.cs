/*
 * Runs the window's install flow. BeginTransferAsync does the checks before a transfer: it
 * re-inspects the game, recovers the patch, confirms the game is not running, validates the target
 * folder, resolves the dependency plan and validates the destination and cleanup. It then builds
 * the transfer page and starts RunTransferAsync. RunTransferAsync fetches the catalog again and
 * repeats those checks, downloads the packages not reused from a previous patch, checks the game
 * folder again, then cleans up, migrates, installs, verifies and records the result. Failures
 * before the transfer surface through Notice, and failures during it end the page through
 * FinishTransfer after rolling back any migration in progress. The methods share _game, _target,
 * _catalog, _transferRows, _transferPhase and _transferCancellation.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Renmeren.Modpack.Core;
using Renmeren.Modpack.Desktop.Services;

namespace Renmeren.Modpack.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The transfer task is awaited inside the try block, so _installStarting stays set until the
    /// whole transfer ends, not just the checks before it.
    /// </summary>
    private async Task BeginTransferAsync()
    {
        // A second start is ignored while the checks before a transfer or the transfer itself are
        // still running, or before the catalog is loaded.
        if (_catalog is null || _installStarting || _transferTask is { IsCompleted: false })
        {
            return;
        }

        // The flag is set before the first await, so a second click arriving during any await
        // below returns at the guard. The finally block clears it on every exit path, including
        // the early returns.
        _installStarting = true;
        try
        {
            // A missing game is thrown as an ordinary IOException, so the catch below shows its
            // message as a regular notice.
            if (_game is null)
            {
                throw new System.IO.IOException("Оберіть клієнт World of Tanks.");
            }

            // The game is inspected again from its root path, so every later check sees the
            // folders as they are now, not as they were when the game was chosen.
            _game = GameInstallationService.Inspect(_game.RootPath);
            // Patch recovery runs before the running-game check and target validation, so those
            // checks see the recovered state.
            await RecoverPatchAsync(_game, _lifetime.Token);
            GameInstallationService.CheckNotRunning(_game);
            // _target must be assigned here before ReinstallCandidatesAsync runs, because that
            // method scans _target.
            _target = await TargetFolderValidator.ValidateAsync(_game.PatchPath, _lifetime.Token);
            var plan = DependencyResolver.ResolveForInstaller(_catalog, _selected);
            // An empty plan ends the click silently, with no page change; the finally block still
            // clears _installStarting.
            if (plan.Count == 0)
            {
                return;
            }

            // This PackageTransfer is used only for validation and is disposed before the page
            // changes; RunTransferAsync creates its own instance.
            using (var transferPreflight = new PackageTransfer(_store))
            {
                // When cleaning before install, existing packages in the target are allowed.
                // Otherwise the destination is checked against the installed items that the scan
                // says will be replaced.
                if (_cleanBeforeInstall)
                {
                    transferPreflight.ValidateDestination(plan, _target, allowExistingPackages: true);
                }
                else
                {
                    transferPreflight.ValidateReinstallDestination(
                        plan,
                        _target,
                        await ReinstallCandidatesAsync(plan, _lifetime.Token));
                }
            }
            // Only validation runs here, on the thread pool; the actual cleanup happens later in
            // RunTransferAsync.
            await Task.Run(() => GameCleanup.Validate(
                _game,
                new CleanupOptions(
                    _cleanBeforeInstall,
                    _cleanPreviousPatches,
                    _cleanGameLogs,
                    _cleanReplays)), _lifetime.Token);
            // The previous source is disposed before it is replaced. The new one is linked to
            // _lifetime, so closing the window also cancels the transfer.
            _transferCancellation?.Dispose();
            _transferCancellation = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            // The page is built before the task starts, so the rows exist when the first progress
            // reports arrive.
            ShowTransferPage(plan);
            // The task is stored before it is awaited, so the guard at the top sees an unfinished
            // transfer.
            _transferTask = RunTransferAsync(plan, _transferCancellation.Token);
            await _transferTask;
        }
        catch (Exception error)
        {
            // This catch also receives anything that escapes RunTransferAsync. An example is an
            // OperationCanceledException whose token was not the transfer token. Busy state is
            // cleared, and the notice is suppressed while the window is closing.
            InstallerLog.Error("install-preflight", error);
            SetTransferBusy(false);
            if (!_closing)
            {
                Notice(error.Message, error is RunningGameException);
            }
        }
        finally { _installStarting = false; }
    }

    /// <summary>
    /// Resets all transfer state and replaces the page content. It runs twice per install: once
    /// before the transfer, and again inside RunTransferAsync after the plan is re-resolved. The
    /// second run makes the rows match the fresh plan. Pending plan, image and card requests are
    /// cancelled, and slides and media are stopped.
    /// </summary>
    private void ShowTransferPage(System.Collections.Generic.IReadOnlyList<CatalogMod> plan)
    {
        _planRequest?.Cancel();
        _verificationRetry = null;
        _verificationRetryBlocked = false;
        // Rows are keyed by ModKey below. If two plan entries share a key, the dictionary keeps
        // the later one, but both visual rows remain.
        _transferRows.Clear();
        _transferPhase = "download";
        _transferFinished = false;
        SetTransferBusy(true);
        Notice(null);
        _slides.Stop();
        _media.Stop();
        _imageRequest?.Cancel();
        _cardRequest?.Cancel();
        // The root has two rows, the scrollable content panel and the footer. The content stacks
        // the header, the totals and the list.
        var root = new Grid { RowDefinitions = new RowDefinitions("*,Auto"), RowSpacing = 12 };
        var content = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*"), RowSpacing = 18 };
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 16 };
        _transferTitle = Text("Завантаження модів", 26, true);
        header.Children.Add(_transferTitle);
        var totalText = Text("Загальний прогрес", 14);
        totalText.Classes.Add("muted");
        totalText.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        Grid.SetColumn(totalText, 1);
        header.Children.Add(totalText);
        _transferPercent = Text("0%", 26, true);
        _transferPercent.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        Grid.SetColumn(_transferPercent, 2);
        header.Children.Add(_transferPercent);
        content.Children.Add(header);

        var totals = new StackPanel { Spacing = 9 };
        _transferTotal = TransferBar(12);
        totals.Children.Add(_transferTotal);
        // Update mode shows only the queue count. Otherwise the summary also says that
        // dependencies were added automatically.
        _transferSummary = Text(_updateMode ? $"У черзі оновлень: {plan.Count}" : $"У черзі: {plan.Count} · залежності додано автоматично", 13);
        _transferSummary.Classes.Add("muted");
        totals.Children.Add(_transferSummary);
        Grid.SetRow(totals, 1);
        content.Children.Add(totals);

        var list = new StackPanel();
        foreach (var mod in plan)
        {
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("2*,2*,60,175"),
                ColumnSpacing = 18,
                Margin = new Avalonia.Thickness(0, 16)
            };
            var details = new StackPanel { Spacing = 4, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            details.Children.Add(Text(mod.Name, 16, true));
            // The meta line joins the developer name, the version and a dependency label, and
            // drops null or blank parts. The version is the package version, falling back to the
            // release version, and is omitted in update mode. For example, developer "A" and
            // version "1.2" for a non-dependency give "A · 1.2".
            var meta = Text(
                string.Join(
                    " · ",
                    new[] { (string?)mod.Developer?.Name, _updateMode ? null : mod.Package?.Version ?? mod.ReleaseVersion, mod.Role == "dependency" ? "Залежність" : null }.Where(value => !string.IsNullOrWhiteSpace(value))),
                12);
            meta.Classes.Add("muted");
            details.Children.Add(meta);
            row.Children.Add(details);
            var bar = TransferBar(8);
            Grid.SetColumn(bar, 1);
            row.Children.Add(bar);
            var percent = Text("0%", 14);
            percent.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            percent.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
            Grid.SetColumn(percent, 2);
            row.Children.Add(percent);
            var status = Text("Очікування…", 13);
            status.Classes.Add("muted");
            status.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            Grid.SetColumn(status, 3);
            row.Children.Add(status);
            list.Children.Add(InstallerPalette.Use(new Border
            {
                Child = row,
                BorderThickness = new Avalonia.Thickness(0, 0, 0, 1)
            }, (Border.BorderBrushProperty, "TransferSeparatorBrush")));
            // Total is taken from the package size and is null when the mod has no package. Bytes
            // and Done start at their defaults and are reset again at the install phase.
            _transferRows[mod.ModKey] = new TransferRow
            {
                Mod = mod,
                Bar = bar,
                Percent = percent,
                Status = status,
                Total = mod.Package?.Size
            };
        }

        var listScroll = new ScrollViewer { Content = list, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        Grid.SetRow(listScroll, 2);
        content.Children.Add(listScroll);
        root.Children.Add(Panel(content, new Avalonia.Thickness(24)));

        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 18 };
        _transferMessage = Text(_updateMode ? "Завантажуємо оновлення встановлених модів." : "Завантажуємо обрані моди та їхні залежності.", 14);
        _transferMessage.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        _transferMessage.TextWrapping = Avalonia.Media.TextWrapping.NoWrap;
        _transferMessage.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
        _transferMessage.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        footer.Children.Add(_transferMessage);
        _transferResult = new Border { IsVisible = false, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        footer.Children.Add(_transferResult);
        _transferActions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12 };
        // Cancelling only signals the linked token. The button disables itself so the signal is
        // sent once, and RunTransferAsync's cancellation catch produces the final message.
        _cancelTransfer = Button("Скасувати", () =>
        {
            _transferCancellation?.Cancel();
            _cancelTransfer.IsEnabled = false;
            _transferMessage.Text = "Зупиняємо…";
        });
        _cancelTransfer.MinHeight = 48;
        _transferActions.Children.Add(_cancelTransfer);
        Grid.SetColumn(_transferActions, 1);
        footer.Children.Add(_transferActions);
        var footerHost = Panel(footer, new Avalonia.Thickness(18, 12));
        Grid.SetRow(footerHost, 1);
        root.Children.Add(footerHost);
        PageHost.Children.Clear();
        PageHost.Children.Add(root);
    }

    /// <summary>
    /// Repeats the checks against fresh data, because the catalog or disk may have changed since
    /// the click. The order matters: download, then check the game again, then clean up, then
    /// migrate, then install, then verify, then commit.
    /// </summary>
    private async Task RunTransferAsync(System.Collections.Generic.IReadOnlyList<CatalogMod> plan, System.Threading.CancellationToken token)
    {
        // cleanupStarted selects the wording of the cancel and failure messages. migration holds
        // an uncommitted migration so that every catch can roll it back.
        var cleanupStarted = false;
        PatchMigration? migration = null;
        try
        {
            // An active maintenance window aborts the transfer before any download, through its
            // own catch branch.
            var status = await _catalogClient.FetchMaintenanceAsync(token);
            if (status.Active)
            {
                throw new MaintenanceException(status);
            }

            // The plan is re-resolved from the latest catalog with the same selection. An empty
            // result means the selected mods have vanished from the catalog, and this is reported
            // as an error.
            var latest = await _catalogClient.FetchAsync(token);
            plan = DependencyResolver.ResolveForInstaller(latest, _selected);
            if (plan.Count == 0)
            {
                throw new InvalidOperationException("Обрані моди більше не доступні в каталозі. Оновіть список.");
            }

            // Media and _catalog are updated before the page is rebuilt, so the rebuilt page
            // reflects the new catalog.
            await _media.UpdateCatalogAsync(latest, token);
            _catalog = latest;
            ShowFooter();
            // Rebuilding the page resets the rows and busy state, so progress reports target rows
            // of the fresh plan.
            ShowTransferPage(plan);
            using var transfer = new PackageTransfer(_store);
            // The same destination checks as before the transfer are repeated for the refreshed
            // plan.
            if (_cleanBeforeInstall)
            {
                transfer.ValidateDestination(plan, _target, true);
            }
            else
            {
                transfer.ValidateReinstallDestination(
                    plan,
                    _target,
                    await ReinstallCandidatesAsync(plan, token));
            }
            await Task.Run(() => GameCleanup.Validate(
                _game!,
                new CleanupOptions(
                    _cleanBeforeInstall,
                    _cleanPreviousPatches,
                    _cleanGameLogs,
                    _cleanReplays)), token);
            // Progress<T> is created here on the UI thread, so UpdateTransferProgress callbacks
            // from background work run back on that thread.
            IProgress<TransferProgress> progress = new Progress<TransferProgress>(UpdateTransferProgress);
            // Reserves the helper files' size plus 1,048,576 bytes; for example, 3,000,000 helper
            // bytes give 4,048,576. The checked addition throws OverflowException, which the
            // general catch reports.
            var serviceBytes = checked(await NativeHelperFiles.RequiredBytesAsync(_store, token) + 1_048_576);
            var installPlan = await Task.Run(() => InstallationPlanner.BuildAsync(
                _game!,
                plan,
                _store,
                _reusePrevious,
                true,
                token,
                _cleanBeforeInstall,
                serviceBytes), token);
            // Disk space is checked before any download starts.
            installPlan.CheckSpace();
            InstallerLog.Info("install", "Operation started");
            // Mods whose files are reused from a previous patch are matched by ordinal ModKey and
            // left out of the download. Each is then reported as fully downloaded with its own
            // size, so its row still completes.
            var reusedKeys = installPlan.ReusedFiles
                .Select(file => file.Mod.ModKey)
                .ToHashSet(StringComparer.Ordinal);
            var downloaded = await transfer.DownloadAsync(
                plan.Where(mod => !reusedKeys.Contains(mod.ModKey)).ToArray(),
                progress, token);
            foreach (var file in installPlan.ReusedFiles)
            {
                progress.Report(new TransferProgress(file.Mod.ModKey, "download", file.Size, file.Size, "downloaded"));
            }
            // Cancellation is checked once more before any game folder is touched.
            token.ThrowIfCancellationRequested();

            // The patch folder must still equal _target, compared case-insensitively, and the game
            // must not be running. Otherwise the transfer aborts before cleanup.
            var currentGame = GameInstallationService.Inspect(_game!.RootPath);
            if (!string.Equals(currentGame.PatchPath, _target, StringComparison.OrdinalIgnoreCase))
            {
                throw new System.IO.IOException("Папка поточного патча змінилася. Повторіть встановлення.");
            }
            GameInstallationService.CheckNotRunning(currentGame);
            _game = currentGame;
            // Replacements are scanned again after the download because installed files may have
            // changed meanwhile. The value is null when the target is cleaned before install.
            System.Collections.Generic.IReadOnlyList<InstalledUpdateItem>? replacements = _cleanBeforeInstall
                ? null
                : await ReinstallCandidatesAsync(plan, token);
            if (replacements is not null)
            {
                transfer.ValidateReinstallDestination(plan, _target, replacements);
            }

            _transferTitle!.Text = "Підготовка до встановлення";
            _transferMessage!.Text = "Готуємо папки гри до встановлення…";
            // The flag becomes true before any cleanup call if any cleanup option is on, so a
            // failure from here on warns that cleaning may have begun.
            cleanupStarted = _cleanBeforeInstall || _cleanPreviousPatches || _cleanGameLogs || _cleanReplays;
            serviceBytes = checked(await NativeHelperFiles.RequiredBytesAsync(_store, token) + 1_048_576);
            var currentInstallPlan = await Task.Run(() => InstallationPlanner.BuildAsync(
                _game,
                plan,
                _store,
                _reusePrevious,
                true,
                token,
                _cleanBeforeInstall,
                serviceBytes), token);
            // The plan is rebuilt against current disk state, and its reused source paths must
            // match the first plan's, in the same order, compared case-insensitively. Otherwise
            // the transfer aborts before cleanup.
            if (!currentInstallPlan.ReusedFiles.Select(file => file.SourcePath).SequenceEqual(
                    installPlan.ReusedFiles.Select(file => file.SourcePath),
                    StringComparer.OrdinalIgnoreCase))
            {
                throw new System.IO.IOException("Файли попереднього патча змінилися. Повторіть встановлення.");
            }
            currentInstallPlan.CheckSpace();
            // Previous-patch cleanup is passed as false here; when that option is on, previous
            // patches are handled by the migration below instead.
            await GameCleanup.ExecuteAsync(
                _game!,
                new CleanupOptions(
                    _cleanBeforeInstall,
                    false,
                    _cleanGameLogs,
                    _cleanReplays),
                token);
            // Migration runs when reuse is on and a previous installation exists, or when previous
            // patches are to be cleaned. It is assigned before the move, so a failed move is
            // rolled back.
            if ((_reusePrevious && installPlan.HasPreviousInstallation) || _cleanPreviousPatches)
            {
                migration = await PatchMigration.BeginAsync(
                    installPlan,
                    _store,
                    _cleanPreviousPatches,
                    _reusePrevious,
                    token);
                await migration.MoveAsync(progress, token);
            }
            // Each reused package is described by a path in _target built from its package
            // filename, together with the size recorded in the plan.
            var reused = installPlan.ReusedFiles.Select(file => new PreparedPackage(
                file.Mod,
                System.IO.Path.Combine(_target, file.Mod.Package!.Filename),
                file.Mod.Package.Filename,
                file.Size));
            // The combined list feeds verification, the inventory record and the final
            // bookkeeping.
            var packages = downloaded.Concat(reused).ToArray();

            // The install phase restarts each row and the totals from zero, so install progress is
            // not added onto download progress.
            _transferPhase = "install";
            _transferTitle!.Text = "Встановлення модів";
            _transferMessage!.Text = "Копіюємо перевірені файли в обрану папку.";
            foreach (var row in _transferRows.Values)
            {
                row.Bytes = 0;
                row.Done = false;
                row.Bar.IsIndeterminate = false;
                row.Bar.Value = 0;
                row.Percent.Text = "0%";
                row.Status.Text = "Очікування…";
                row.Status.Foreground = Avalonia.Media.Brush.Parse("#ACBED1");
            }
            _transferTotal!.Value = 0;
            _transferPercent!.Text = "0%";
            // Only downloaded packages are installed. Reused files are then reported as installed
            // at full size so that their rows complete.
            if (downloaded.Count > 0)
            {
                await transfer.InstallReinstallAsync(downloaded, _target, replacements ?? Array.Empty<InstalledUpdateItem>(), progress, token, InstallReceiptMode.Full);
            }
            foreach (var file in installPlan.ReusedFiles)
            {
                progress.Report(new TransferProgress(file.Mod.ModKey, "install", file.Size, file.Size, "installed"));
            }
            await VerifyInstalledTransferAsync(transfer, packages, token);
            // A migration is finished only after verification succeeds. The receipt is completed
            // when the journal file exists, then the inventory is recorded and the migration is
            // committed and completed.
            if (migration is not null)
            {
                if (System.IO.File.Exists(System.IO.Path.Combine(_target, InstallRecovery.JournalFilename)))
                {
                    await InstallRecovery.CompleteReceiptAsync(_game!, _store, token);
                }
                await new UninstallInventory(_store).RecordAsync(_game!, packages, token);
                await migration.CommitAsync(token);
                await migration.CompleteAsync(token);
                // Clearing the variable keeps the catches below from rolling back a migration that
                // has already been committed.
                migration = null;
            }
            await CompleteInstalledTransferAsync(plan, packages);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // This branch handles only cancellation of this transfer's token. Any other
            // OperationCanceledException falls through to the general catch.
            await RollbackMigrationAsync(migration);
            _verificationRetry = null;
            FinishTransfer(
                cleanupStarted
                    ? "Операцію скасовано після початку очищення. Повторіть встановлення; завантажені файли збережено."
                    : "Операцію скасовано. Завантажені файли збережені для повторної спроби.",
                false);
        }
        catch (MaintenanceException error)
        {
            await RollbackMigrationAsync(migration);
            FinishTransfer("Технічне обслуговування. " + error.Message, false);
        }
        catch (Exception error)
        {
            await RollbackMigrationAsync(migration);
            // Retry state is cleared only when a migration was in progress at the time of the
            // failure.
            if (migration is not null)
            {
                _verificationRetry = null;
            }
            InstallerLog.Error("install", error);
            FinishTransfer(
                (cleanupStarted
                    ? "Встановлення не завершено після початку очищення. Повторіть спробу. "
                    : "")
                + error.Message,
                false,
                error is RunningGameException);
        }
    }

    /// <summary>
    /// Rolls back an uncommitted migration; null means there is nothing to undo.
    /// </summary>
    private async Task RollbackMigrationAsync(PatchMigration? migration)
    {
        if (migration is null)
        {
            return;
        }

        try
        {
            // CancellationToken.None is used so the rollback is not interrupted by the token that
            // may have just been cancelled.
            await Task.Run(() => migration.RollbackAsync(System.Threading.CancellationToken.None));
        }
        catch (Exception rollbackError)
        {
            // Rollback failures are logged and shown but not rethrown, so the caller's
            // FinishTransfer still runs.
            InstallerLog.Error("patch-rollback", rollbackError);
            Notice("Не вдалося завершити повернення перенесених файлів. Запустіть модпак повторно для відновлення.");
        }
    }

    /// <summary>
    /// Finishes a successful transfer. Failures while recording packages or saving the selection
    /// become warnings rather than failures.
    /// </summary>
    private async Task CompleteInstalledTransferAsync(
        System.Collections.Generic.IReadOnlyList<CatalogMod> plan,
        System.Collections.Generic.IReadOnlyList<PreparedPackage> packages)
    {
        // RecordInstalledPackagesAsync returns a warning text, or null on success.
        var uninstallWarning = await RecordInstalledPackagesAsync(packages);
        string? selectionWarning = null;
        try
        {
            // A failed save is logged and turned into a warning; the install itself is still
            // reported as complete.
            await SaveInstalledSelectionAsync(plan);
        }
        catch (Exception error)
        {
            InstallerLog.Error("save-selection", error);
            selectionWarning = "Моди встановлено, але не вдалося зберегти вибір для наступного встановлення.";
        }

        // The success message always comes first, and any warnings follow as a separate notice,
        // joined by newlines.
        FinishTransfer("Усі обрані моди та залежності встановлено.", true);
        if (uninstallWarning is not null || selectionWarning is not null)
        {
            Notice(string.Join(
                "\n",
                new[] { uninstallWarning, selectionWarning }
                    .Where(message => message is not null)));
        }
    }

    /// <summary>
    /// Scans _target for the plan's packages, allowing misplaced files, and returns the installed
    /// items that a reinstall would replace. _target must already be set.
    /// </summary>
    private async Task<System.Collections.Generic.IReadOnlyList<InstalledUpdateItem>> ReinstallCandidatesAsync(
        System.Collections.Generic.IReadOnlyList<CatalogMod> plan,
        System.Threading.CancellationToken token)
    {
        var scan = await InstalledUpdate.ScanAsync(
            _target!,
            plan.Select(mod => mod.Package).ToArray()!,
            token,
            allowMisplaced: true);
        // Any scan warning aborts the operation with an IOException that lists every warning, one
        // per line.
        if (scan.Warnings.Count > 0)
        {
            throw new System.IO.IOException(
                "Не вдалося безпечно визначити файли для перевстановлення. "
                + string.Join("\n", scan.Warnings));
        }

        return scan.Updates;
    }
}
