/*
 * Builds the main window's installation-folder page. It first stops the startup, slideshow and
 * media work, then assembles a client picker, cleanup options, a summary of the previous
 * installation and the navigation bar, and places them in PageHost. Choosing a client from the
 * list or through the folder picker sets _game, awaits SelectGameClientAsync and rebuilds the
 * whole page by calling ShowFolderPage again. When the client's patch folder already holds mods
 * and reinstall was not chosen, the page hands off to ShowUpdateChoice instead. A background
 * replay-size scan, tracked in _replayScan, fills in one hint, and the first rendered page reveals
 * the window once the logo splash has finished.
 */
using System.Text.Json;
using System.IO.MemoryMappedFiles;
using System.Security.Principal;
using System.Linq;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using SkiaSharp;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Renmeren.Modpack.Core;
using Renmeren.Modpack.Desktop.Services;

namespace Renmeren.Modpack.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each call builds every control and handler from scratch. Its own handlers (client change,
    /// browse, back) call it again, and the old page is dropped when PageHost is cleared.
    /// </summary>
    private void ShowFolderPage()
    {
        // Requests and players that belong to earlier pages are cancelled or stopped before the
        // new page is built.
        _planRequest?.Cancel();
        _startup.Stop();
        StartupHost.IsVisible = false;
        ShellGrid.IsVisible = true;
        _slides.Stop();

        _cardRequest?.Cancel();
        _imageRequest?.Cancel();
        _media.Stop();
        _current = null;

        var folderContent = new Grid { RowDefinitions = new RowDefinitions("*,Auto"), RowSpacing = 12 };
        var folderRows = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        var clientHeader = new StackPanel { Spacing = 8 };
        clientHeader.Children.Add(Text("Папка встановлення", 26, true));
        // A patch error on the current client replaces the whole note. Otherwise the note shows
        // the client count, for example "2" followed by the hint to choose one, while a single
        // client gets no hint.
        var folderNote = Text(_game?.PatchError ?? $"Знайдено клієнтів World of Tanks: {_games.Count}." + (_games.Count > 1 ? " Оберіть потрібний для встановлення модів." : string.Empty), 14);
        folderNote.Classes.Add("muted");
        clientHeader.Children.Add(folderNote);
        var clientTitle = new Grid();
        clientTitle.Children.Add(clientHeader);
        AddUninstallAction(clientTitle);
        folderRows.Children.Add(clientTitle);
        var clientSection = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 12, Margin = new Thickness(0, 20, 0, 0) };
        // Clients that resolved show their patch path and clients with a patch error show their
        // root path. SelectedIndex matches the current client by root path, ignoring case, and is
        // -1 when _game is null or not listed, which shows the placeholder.
        var clients = new ComboBox
        {
            Name = "GameClients",
            ItemsSource = _games.Select(g => g.PatchError is null ? g.PatchPath : g.RootPath).ToArray(),
            SelectedIndex = Array.FindIndex(_games.ToArray(), g => string.Equals(g.RootPath, _game?.RootPath, StringComparison.OrdinalIgnoreCase)),
            PlaceholderText = "Клієнт World of Tanks не знайдено",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 46
        };
        // The handler indexes this snapshot, the same array the ComboBox was filled from, even
        // after browsing replaces _games.
        var listedGames = _games.ToArray();
        // The handler is attached after the initializer sets SelectedIndex, so the initial
        // selection does not start a rebuild.
        clients.SelectionChanged += async (_, _) =>
        {
            var i = clients.SelectedIndex;
            // Rejects -1, which a cleared selection reports, and any index past the snapshot.
            if (i < 0 || i >= listedGames.Length) return;
            _game = listedGames[i];
            await SelectGameClientAsync(_game);
            ShowFolderPage();
        };
        clientSection.Children.Add(clients);
        // The badge goes in column 1, between the list and the browse button, and only for client
        // types "HD" and "SD".
        if (_game?.ClientType is "HD" or "SD")
        {
            var typeBadge = new Border
            {
                Width = 52, Height = 46, CornerRadius = new CornerRadius(9),
                Background = Brush.Parse("#123E5B"), BorderBrush = Brush.Parse("#367DA6"),
                BorderThickness = new Thickness(1),
                Child = Text(_game.ClientType, 14, true)
            };
            ((TextBlock)typeBadge.Child).HorizontalAlignment = HorizontalAlignment.Center;
            ((TextBlock)typeBadge.Child).VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(typeBadge, 1);
            clientSection.Children.Add(typeBadge);
        }
        var browse = Button("Огляд…", async () =>
        {
            // The picker opens in the parent of the current root, so sibling client folders are
            // visible; trailing separators are trimmed first because GetDirectoryName of
            // "C:\Games\WoT\" would return the folder itself. Without a parent, the root itself is used.
            var start = _game?.RootPath;
            if (!string.IsNullOrWhiteSpace(start))
                start = Path.GetDirectoryName(start.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? start;
            var folders = await StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
            {
                Title = "Оберіть папку клієнта World of Tanks",
                SuggestedStartLocation = string.IsNullOrWhiteSpace(start) ? null : await StorageProvider.TryGetFolderFromPathAsync(new Uri(start))
            });
            // Only the first picked folder is used. A cancelled picker, or an item with no local
            // path, leaves everything unchanged.
            var result = folders.Count > 0 ? Avalonia.Platform.Storage.StorageProviderExtensions.TryGetLocalPath(folders[0]) : null;
            if (!string.IsNullOrWhiteSpace(result))
            {
                // A null result means the folder did not resolve as a client.
                var selected = GameDiscovery.TryResolve(result, allowPortableFallback: false);
                // An unrecognised folder keeps the list, with a valid current client in it.
                if (selected is null && _game is { PatchError: null } && !_games.Contains(_game)) _games = [.. _games, _game];
                else if (selected is not null)
                {
                    // Appending, then grouping by patch path while ignoring case, keeps the first
                    // entry per path. For example, [A, B] plus a folder with B's patch path stays
                    // [A, B] with the original B.
                    _games = _games.Concat([selected])
                        .GroupBy(g => g.PatchPath, StringComparer.OrdinalIgnoreCase)
                        .Select(g => g.First()).ToArray();
                }
                // The fallback chain runs in this order: the resolved client, then a listed client
                // whose root equals the picked path, then the current client. A client built from
                // the root is used only when none of these exist.
                _game = selected ?? _games.FirstOrDefault(g => string.Equals(g.RootPath, result, StringComparison.OrdinalIgnoreCase))
                    ?? _game ?? GameDiscovery.CreateFromRoot(result);
                // As for a choice from the list, the page is rebuilt once resolution has completed.
                await SelectGameClientAsync(_game);
                ShowFolderPage();
            }
        });
        browse.MinWidth = 144;
        browse.Height = 46;
        Grid.SetColumn(browse, 2);
        clientSection.Children.Add(browse);
        Grid.SetRow(clientSection, 1);
        folderRows.Children.Add(clientSection);

        // Cleared on every rebuild, before deciding whether the update-choice view replaces the
        // normal page.
        _updateMode = false;
        // All three must hold: a client without a patch error, no explicit reinstall choice, and
        // existing mods in its patch folder. The header and client row are already in folderRows,
        // and the return skips the cleanup, previous-install and navigation sections.
        if (_game?.PatchError is null && _game is not null && !_reinstallChosen && HasPatchMods(_game.PatchPath))
        {
            ShowUpdateChoice(folderContent, folderRows);
            return;
        }

        var cleanupTwoColumns = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 18,
            Margin = new Thickness(0, 24, 0, 0)
        };

        var cleanup = new StackPanel { Spacing = 16 };
        cleanup.Children.Add(Text("Перед встановленням", 18, true));
        // Each toggle only writes its field; nothing is cleaned while this page is shown.
        cleanup.Children.Add(Choice("CleanCurrentPatch",
            "Очистити папку поточного патча (рекомендовано)",
            "Видалити вміст поточного патча, mods/configs та папку mods у AppData.",
            _cleanBeforeInstall, v => { _cleanBeforeInstall = v; }));
        cleanup.Children.Add(Choice("CleanPreviousPatches", "Очистити попередні патчі",
            "Видалити вміст папок усіх попередніх патчів.", _cleanPreviousPatches,
            v => _cleanPreviousPatches = v));
        cleanup.Children.Add(Choice("CleanGameLogs",
            "Очистити логи гри (рекомендовано)",
            "Видалити всі файли *.log у папці гри.", _cleanGameLogs,
            v => { _cleanGameLogs = v; }));
        var replayOption = Choice("CleanReplays", "Видалити всі реплеї",
            _game is null ? "Оберіть клієнт, щоб визначити розмір реплеїв." : "Папка реплеїв (підраховуємо розмір…).",
            _cleanReplays, v => { _cleanReplays = v; });
        cleanup.Children.Add(replayOption);
        // The hint label is the last TextBlock in the option's text panel, which Choice
        // builds; the replay scan later overwrites it in place.
        var replayText = replayOption.Children.OfType<StackPanel>().Last().Children.OfType<TextBlock>().Last();
        // The previous page's scan is cancelled so it cannot write into a label that is no longer
        // shown. Without a client, no scan starts and the hint stays as it is.
        _replayScan?.Cancel();
        if (_game is not null) _ = UpdateReplaySizeAsync(_game, replayText);
        var cleanupNote = Text("Вибір запам’ятовується після успішного встановлення.", 13);
        cleanupNote.Classes.Add("muted");
        cleanup.Children.Add(cleanupNote);
        cleanupTwoColumns.Children.Add(Panel(cleanup, new Thickness(22)));

        var previous = new StackPanel { Spacing = 14 };
        // Session mods are ordered by developer sort order (0 when there is no developer), then
        // developer name, mod sort order and name. The result is empty when the catalog is not
        // loaded.
        var previousMods = _catalog?.Mods.Where(IsSessionMod)
            .OrderBy(m => m.Developer?.SortOrder ?? 0)
            .ThenBy(m => m.Developer?.Name)
            .ThenBy(m => m.SortOrder)
            .ThenBy(m => m.Name)
            .ToArray() ?? [];
        var previousHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        var previousTitle = Text("Попереднє встановлення", 18, true);
        previousTitle.VerticalAlignment = VerticalAlignment.Center;
        previousHeader.Children.Add(previousTitle);
        var previousCountBadge = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
        previousCountBadge.Children.Add(ChoiceIcon("package", 25, "#7BC5E5", false));
        var previousCount = Text(previousMods.Length.ToString(), 22, true);
        previousCount.Name = "PreviousModCount";
        previousCount.Foreground = Brush.Parse("#D2E8F8");
        previousCount.VerticalAlignment = VerticalAlignment.Center;
        previousCountBadge.Children.Add(previousCount);
        var countBadge = new Border
        {
            Child = previousCountBadge,
            Padding = new Thickness(11, 7),
            CornerRadius = new CornerRadius(9),
            Background = Brush.Parse("#18384D"),
            BorderBrush = Brush.Parse("#41647E"),
            BorderThickness = new Thickness(1)
        };
        InstallerPalette.Use(countBadge,
            (Border.BackgroundProperty, "SavedBadgeBackground"),
            (Border.BorderBrushProperty, "SavedBadgeBorderBrush"));
        Grid.SetColumn(countBadge, 1);
        previousHeader.Children.Add(countBadge);
        previous.Children.Add(previousHeader);
        // Three cases: with no catalog, a loading text; with a catalog but no session mods, Join
        // returns "" and the "no previous installation" text is shown; otherwise a comma-separated
        // list.
        var currentNames = _catalog is null ? "Завантаження каталогу…" :
            string.Join(", ", previousMods.Select(m => m.Name));
        var currentText = Text(string.IsNullOrEmpty(currentNames) ? "Попереднього встановлення ще немає." : currentNames, 16);
        currentText.Foreground = Brush.Parse("#D2E8F8");
        var currentBorder = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9) };
        InstallerPalette.Use(currentBorder,
            (Border.BackgroundProperty, "SavedListBackground"),
            (Border.BorderBrushProperty, "SavedListBorderBrush"));
        currentBorder.Padding = new Thickness(14);
        // The list is capped at 214 pixels of height and scrolls vertically. Horizontal scrolling
        // is off, so the text is measured to the card's width.
        currentBorder.Child = new ScrollViewer { Content = currentText, MaxHeight = 214, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        previous.Children.Add(currentBorder);
        // The note depends only on whether the saved selection has an InstalledAt value.
        var selectionNote = Text(_saved?.InstalledAt is null ? "Вибір збережеться після успішного встановлення."
                             : "Вибір останнього успішного встановлення відновлено.", 14);
        selectionNote.Classes.Add("muted");
        previous.Children.Add(selectionNote);
        var next = Text("Перегляньте та змініть список на наступному екрані.", 13);
        next.Classes.Add("muted");
        previous.Children.Add(next);
        var previousCard = Panel(previous, new Thickness(22));
        Grid.SetColumn(previousCard, 1);
        cleanupTwoColumns.Children.Add(previousCard);
        Grid.SetRow(cleanupTwoColumns, 2);
        folderRows.Children.Add(cleanupTwoColumns);
        folderContent.Children.Add(FolderContentPanel(folderRows));

        var navigation = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 12 };
        // Only mods with Role "feature" are counted, so this number can differ from the
        // previous-install count.
        var status = Text(_catalog is null ? "Очікуємо каталог…" : $"Каталог готовий · {_catalog.Mods.Count(m => m.Role == "feature")} модів", 14);
        status.Classes.Add("muted");
        status.VerticalAlignment = VerticalAlignment.Center;
        navigation.Children.Add(status);
        AddCloseGameAction(navigation, status);
        // In reinstall mode the button clears _reinstallChosen and rebuilds, which shows the
        // update choice again. Otherwise it starts a catalog load or refresh without awaiting it.
        var back = _reinstallChosen ? Button("← Назад", () => { _reinstallChosen = false; ShowFolderPage(); }) : Button(_catalog is null ? "Завантажити каталог" : "Оновити каталог", () => _ = LoadCatalogAsync());
        if (_reinstallChosen) back.Name = "BackToUpdateChoice";
        back.MinHeight = 48;
        Grid.SetColumn(back, 1);
        navigation.Children.Add(back);
        var folderNext = Button("Продовжити →", () => _ = OpenSelectionAsync(), "primary");
        // Continuing needs a loaded catalog and a client without a patch error.
        folderNext.IsEnabled = _catalog is not null && _game is not null && _game.PatchError is null;
        Grid.SetColumn(folderNext, 2);
        navigation.Children.Add(folderNext);
        var nav = Panel(navigation, new Thickness(18, 12));
        Grid.SetRow(nav, 1);
        folderContent.Children.Add(nav);

        PageHost.Children.Clear();
        PageHost.Children.Add(folderContent);
        // Does nothing after the first reveal, so later rebuilds only swap page content.
        RevealInitialWindowAfterRender();
    }

    /// <summary>
    /// The token is linked to _lifetime, so closing the window cancels the scan. It is stored in
    /// _replayScan so the next page rebuild can cancel it.
    /// </summary>
    private async Task UpdateReplaySizeAsync(GameInstallation game, TextBlock label)
    {
        using var request = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _replayScan = request;
        try
        {
            // The recursive size scan runs off the UI thread.
            var bytes = await GameCleanup.ScanReplayBytesAsync(game, request.Token);
            // Checked after the await, so a scan cancelled meanwhile leaves the label as it was.
            if (!request.IsCancellationRequested)
                label.Text = $"Очистити папку реплеїв (звільниться: {FormatTransferBytes(bytes)}).";
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            // Failures are logged under "replay-size". The label shows a failure text unless the
            // scan was cancelled.
            InstallerLog.Error("replay-size", error);
            if (!request.IsCancellationRequested)
                label.Text = "Не вдалося визначити розмір реплеїв.";
        }
        // The finished source is disposed, so it is no longer left for a later rebuild to cancel.
        finally { if (ReferenceEquals(_replayScan, request)) _replayScan = null; }
    }

    /// <summary>
    /// Posted at Render priority, so the reveal runs as a queued dispatcher job rather than inside
    /// the page build.
    /// </summary>
    private void RevealInitialWindowAfterRender()
    {
        if (_initialRevealComplete) return;

        Dispatcher.UIThread.Post(async () =>
        {
            // Checked again inside the job because several rebuilds can post before the first job
            // runs. The flag is set before the await, so later jobs return at once.
            if (_initialRevealComplete || _closing) return;
            _initialRevealComplete = true;

            try
            {
                // Cancellation of the window lifetime abandons the reveal. Any other splash error
                // is logged and the reveal goes on.
                if (_logoSplash is not null)
                    await _logoSplash.WaitAsync(_lifetime.Token);
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
                return;
            }
            catch (Exception error)
            {
                InstallerLog.Error("startup-animation", error);
            }

            // Closing may have begun during the splash wait.
            if (_closing) return;

            // Only now does the window become hit-testable and activated.
            try
            {
                _startupWindowRegion?.Dispose();
                _startupWindowRegion = null;
            }
            // Never leave the startup hole punched through a visible window;
            // a failure closes the window instead.
            catch (Exception error)
            {
                InstallerLog.Error("startup-region-restore", error);
                Close();
                return;
            }
            // The startup region is removed first. Only then does the window take input, activate
            // and become opaque, before the splash closes and the instance guard attaches.
            IsHitTestVisible = true;
            ShowActivated = true;
            Opacity = 1;
            _logoSplash?.Close();
            _logoSplash = null;
            InstanceGuard.Current?.Attach(this);
            Activate();
            // The self-update acknowledgement runs without being awaited.
            _ = InstallerSelfUpdate.AcknowledgeAsync();
        }, DispatcherPriority.Render);
    }


    /// <summary>
    /// Only enabled mod checks count. All checked gives true, none gives false, and a mix gives
    /// null (indeterminate); for example, 3 enabled with 2 checked gives null. With no enabled
    /// checks the box is false and disabled.
    /// </summary>
    private void SyncSelectAll()
    {
        if (_selectAll is null) return;
        var enabled = _modChecks.Values.Where(check => check.IsEnabled).ToArray();
        var checkedCount = enabled.Count(check => check.IsChecked == true);
        // The earlier _selectionBatch value is saved and restored. The flag is true while
        // IsChecked changes, and a call made inside an existing batch leaves it set afterwards.
        var batch = _selectionBatch;
        _selectionBatch = true;
        _selectAll.IsChecked = enabled.Length > 0 && checkedCount == enabled.Length ? true :
            checkedCount == 0 ? false : null;
        _selectAll.IsEnabled = enabled.Length > 0;
        _selectionBatch = batch;
    }
}
