/*
 * Builds the mod selection page in code and keeps its selection, counter and Continue button in
 * step. ShowModsPage fills a grouped list from the catalog, or from the update scan in update
 * mode, and wires each checkbox to the shared _selected set of mod keys. UpdateCount then
 * refreshes the counter; outside update mode it also resolves dependencies and asks for a new
 * installation plan. OpenSelectionAsync inspects the chosen client again and recovers an
 * interrupted install before this page opens, and SaveInstalledSelectionAsync stores the installed
 * feature mods one save at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Renmeren.Modpack.Core;
using Renmeren.Modpack.Desktop.Services;

namespace Renmeren.Modpack.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the whole page on each call and replaces whatever PageHost held: a 35/65 grid with
    /// the mod list on the left and the details and footer on the right.
    /// </summary>
    private void ShowModsPage()
    {
        // Without a catalog there is nothing to list, so the current page stays.
        if (_catalog is null) return;
        Grid root = new() { ColumnDefinitions = new("35*,65*"), ColumnSpacing = 10 };
        ListBox list = new() { Background = Brushes.Transparent, BorderThickness = new(0), Padding = new(0) };
        List<ListBoxItem> items = [];
        // Checkboxes from a previous build are dropped, so select-all and the key-to-checkbox map
        // refer only to this page's controls.
        _selectAll = null;
        _modChecks.Clear();
        bool first = true;
        // Update mode lists only the mods that the scan found updates for; otherwise only mods
        // with the "feature" role are offered.
        IEnumerable<CatalogMod> visibleMods = _updateMode
            ? UpdateMods(_updateScan)
            : _catalog.Mods.Where(m => m.Role == "feature");
        // Sorted by developer order and name, then by mod order and name. Every mod without a
        // developer falls under the "unknown" key and one header. GroupBy keeps first-appearance
        // order, so the groups follow the same sort.
        foreach (var group in visibleMods
            .OrderBy(m => m.Developer?.SortOrder ?? 0).ThenBy(m => m.Developer?.Name)
            .ThenBy(m => m.SortOrder).ThenBy(m => m.Name)
            .ThenBy(m => m.Developer?.Key ?? "unknown").GroupBy(m => m.Developer?.Key ?? "unknown"))
        {
            StackPanel container = new() { Spacing = 12, Margin = new(0, first ? 10 : 16, 0, 8) };
            // Groups after the first get a separator line and a larger top margin.
            if (!first)
                container.Children.Add(InstallerPalette.Use(new Border { Height = 1 },
                    (Border.BackgroundProperty, "SeparatorBrush")));
            TextBlock groupName = Text(group.First().Developer?.Name ?? "Автор невідомий", 15, true);
            groupName.Classes.Add("muted");
            container.Children.Add(groupName);
            // The author header is a disabled list item, so it cannot be selected and never opens
            // a detail view.
            ListBoxItem header = new() { Content = container, IsEnabled = false };
            header.Classes.Add("author");
            items.Add(header);
            first = false;
            foreach (CatalogMod mod in group)
            {
                Grid row = new() { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 12, Margin = new(0, 1) };
                // The checkbox starts from the shared selection, so a rebuilt page keeps earlier
                // choices; only mods with "active" availability can be toggled.
                CheckBox check = new()
                {
                    IsChecked = _selected.Contains(mod.ModKey),
                    VerticalAlignment = VerticalAlignment.Center,
                    IsEnabled = mod.Availability == "active"
                };
                check.IsCheckedChanged += (_, _) =>
                {
                    if (check.IsChecked == true) _selected.Add(mod.ModKey);
                    else _selected.Remove(mod.ModKey);
                    // While select-all runs, the batch flag is set, so each box only updates
                    // _selected, and the select-all state and counter are refreshed once
                    // afterwards.
                    if (_selectionBatch) return;
                    SyncSelectAll();
                    UpdateCount();
                };
                // In update mode the checkbox is never put on screen or into _modChecks, so the
                // row shows text only.
                if (!_updateMode)
                {
                    row.Children.Add(check);
                    _modChecks.Add(mod.ModKey, check);
                }
                StackPanel text = new() { Spacing = 4, MinWidth = 0 };
                Grid modTop = new() { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 14 };
                TextBlock name = Text(mod.Name, 16, true);
                name.TextWrapping = TextWrapping.NoWrap;
                name.TextTrimming = TextTrimming.CharacterEllipsis;
                modTop.Children.Add(name);
                // The size label appears only when the package reports a non-negative size.
                if (mod.Package?.Size is { } sizeValue and >= 0)
                {
                    StackPanel sizePanel = new() {
                        Name = "ModPackageSize", Orientation = Orientation.Horizontal,
                        Spacing = 5, HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    TextBlock sizeText = Text(FormatTransferBytes(sizeValue), 12);
                    sizeText.Classes.Add("muted");
                    sizeText.TextWrapping = TextWrapping.NoWrap;
                    sizeText.TextAlignment = TextAlignment.Right;
                    sizeText.VerticalAlignment = VerticalAlignment.Center;
                    sizePanel.Children.Add(sizeText);
                    sizePanel.Children.Add(UiIcon.Create("storage", 16));
                    Grid.SetColumn(sizePanel, 1);
                    modTop.Children.Add(sizePanel);
                }
                text.Children.Add(modTop);
                TextBlock desc = Text(mod.ShortDescription ?? "", 13); desc.Classes.Add("muted");
                text.Children.Add(desc);
                // Any availability other than "active" gets a status line; "retired" has its own
                // text, and every other value shows as temporarily disabled.
                if (mod.Availability != "active")
                {
                    TextBlock state = Text(mod.Availability == "retired"
                        ? "Виведений з використання" : "Тимчасово вимкнений", 12);
                    state.Foreground = Brush.Parse("#D0AD71");
                    text.Children.Add(state);
                }
                Grid.SetColumn(text, 1);
                row.Children.Add(text);
                items.Add(new() { Content = row, Tag = mod });
            }
        }
        list.ItemsSource = items;
        // Subscribed before the first mod is selected at the end, so that selection already fills
        // the detail panel; author headers carry no mod tag and are ignored.
        list.SelectionChanged += (_, _) =>
        {
            if (list.SelectedItem is ListBoxItem { Tag: CatalogMod m }) ShowDetail(m);
        };
        Grid listCard = new();
        Grid? selectionStatus = null;
        if (!_updateMode)
        {
            _selectAll = new() { Name = "SelectAllMods", IsThreeState = true, VerticalAlignment = VerticalAlignment.Center };
            _selectAll.IsCheckedChanged += (_, _) =>
            {
                // Ignores the change that SyncSelectAll makes while a batch runs, which avoids a
                // loop between select-all and the mod boxes.
                if (_selectionBatch) return;
                bool value = _selectAll.IsChecked == true;
                _selectionBatch = true;
                try
                {
                    // Disabled boxes keep their state, so select-all never adds or removes mods
                    // that are not active.
                    foreach (CheckBox check in _modChecks.Values.Where(check => check.IsEnabled))
                        check.IsChecked = value;
                }
                finally { _selectionBatch = false; }
                SyncSelectAll();
                UpdateCount();
            };
            selectionStatus = new() {
                ColumnDefinitions = new("Auto,Auto,Auto,Auto,Auto,Auto"), ColumnSpacing = 10,
                VerticalAlignment = VerticalAlignment.Center };
            selectionStatus.Children.Add(_selectAll);
            TextBlock selectAllLabel = Text("Обрати всі", 15, true);
            selectAllLabel.VerticalAlignment = VerticalAlignment.Center;
            // Tapping the label turns an unchecked box on, and turns a checked or indeterminate
            // one off.
            selectAllLabel.Tapped += (_, _) => _selectAll.IsChecked = _selectAll.IsChecked == false;
            Grid.SetColumn(selectAllLabel, 1);
            selectionStatus.Children.Add(selectAllLabel);
            Border separator = VerticalSeparator();
            Grid.SetColumn(separator, 2);
            selectionStatus.Children.Add(separator);
            SyncSelectAll();
        }
        listCard.Children.Add(list);
        root.Children.Add(Panel(listCard, new Thickness(8, 6)));
        // Update mode has only the detail and footer rows; otherwise the footer sits in row 3 and
        // InstallPlanControls receives the grid with the rows in between.
        Grid right = new() { RowDefinitions = new(_updateMode ? "*,Auto" : "*,Auto,Auto,Auto"),
            RowSpacing = _updateMode ? 12 : 0 };
        _detail = new() { RowDefinitions = new("*,*"), RowSpacing = 14 };
        right.Children.Add(Panel(_detail, new Thickness(14)));
        Grid bottom = new() { ColumnDefinitions = new("*,Auto,Auto"), ColumnSpacing = 12 };
        _count = Text("", _updateMode ? 18 : 14, _updateMode);
        _count.VerticalAlignment = VerticalAlignment.Center;
        // With the select-all strip, the counter goes in its fourth column after the box, the
        // label and the separator; in update mode it stands alone in a larger bold font.
        if (selectionStatus is not null)
        {
            _count.Classes.Add("muted");
            Grid.SetColumn(_count, 3);
            selectionStatus.Children.Add(_count);
            bottom.Children.Add(selectionStatus);
        }
        else bottom.Children.Add(_count);
        AddCloseGameAction(bottom, selectionStatus ?? (Control)_count);
        // The update button says "all" only when more than one update was found; update mode
        // expects _updateScan to be set here.
        _continue = Button(_updateMode
            ? (_updateScan!.Updates.Count > 1 ? "Оновити всі →" : "Оновити →") : "Продовжити →",
            async () => { if (_updateMode) await BeginUpdateTransferAsync(); else await BeginTransferAsync(); },
            _updateMode ? "update" : "primary");
        if (_updateMode) { _continue.MinHeight = 48; _continue.MinWidth = 170; }
        Button back = Button("← Назад", () =>
        {
            Notice(null);
            if (_updateMode) ResetUpdateChoice();
            ShowFolderPage();
        });
        back.Name = "BackFromModSelection";
        back.MinWidth = 94;
        back.MinHeight = 48;
        Grid.SetColumn(back, 1);
        bottom.Children.Add(back);
        Grid.SetColumn(_continue, 2);
        bottom.Children.Add(_continue);
        if (!_updateMode) InstallPlanControls(right, bottom, selectionStatus);
        Border footer = Panel(bottom, new Thickness(18, 12));
        if (!_updateMode) footer.Margin = new(0, 12, 0, 0);
        Grid.SetRow(footer, _updateMode ? 1 : 3);
        right.Children.Add(footer);
        Grid.SetColumn(right, 1);
        root.Children.Add(right);
        PageHost.Children.Clear();
        PageHost.Children.Add(root);
        UpdateCount();
        if (!_updateMode) RequestInstallationPlan();
        var firstMod = items.FirstOrDefault(i => i.Tag is CatalogMod);
        // Selecting the first mod item, skipping headers, shows its details as soon as the page
        // opens.
        if (firstMod is not null) list.SelectedItem = firstMod;
    }

    /// <summary>
    /// Refreshes the footer text and the Continue button after any selection change.
    /// </summary>
    private void UpdateCount()
    {
        if (_catalog is null || _count is null) return;
        if (_updateMode)
        {
            int count = _updateScan?.Updates.Count ?? 0;
            // Picks the noun form from the last digits: 1 and 21 give "мода", while 11 and 5 give
            // "модів".
            _count.Text = $"Є оновлення для: {count} {(count % 10 == 1 && count % 100 != 11 ? "мода" : "модів")}";
            // A missing scan compares as not greater than zero, so Continue is disabled.
            if (_continue is not null) _continue.IsEnabled = _updateScan?.Updates.Count > 0;
            return;
        }
        _count.Text = "Обрано: " + _selected.Count;
        try
        {
            // Resolution throws for a selection that cannot be installed. Continue is disabled in
            // both outcomes, and only on success is a new installation plan requested.
            DependencyResolver.ResolveForInstaller(_catalog, _selected);
            if (_continue is not null) _continue.IsEnabled = false;
            RequestInstallationPlan();
        }
        catch (Exception error)
        {
            InstallerLog.Error("ui", error);
            if (_continue is not null) _continue.IsEnabled = false;
            Notice(error.Message, error is RunningGameException);
        }
    }

    /// <summary>A mod of the saved selection, listed on the folder page's previous-installation card.</summary>
    private bool IsSessionMod(CatalogMod mod) => _saved?.SelectedModIds.Contains(mod.ModKey, StringComparer.Ordinal) == true;

    /// <summary>
    /// The folder page's Continue: the chosen client is inspected again and an interrupted install is
    /// recovered before the mod list opens.
    /// </summary>
    private async Task OpenSelectionAsync()
    {
        if (_game is null || _catalog is null) return;
        // Cancellation is swallowed only when the window's lifetime token was cancelled; any other
        // error is logged and shown as a notice.
        try
        {
            // The fresh inspection result is copied with the launcher registration taken from the
            // earlier result.
            var game = GameInstallationService.Inspect(_game.RootPath) with { LauncherRegistration = _game.LauncherRegistration };
            // Recovery runs before _game and _target change, so a failure leaves the previous
            // client chosen and the page unchanged, with a notice.
            await RecoverPatchAsync(game, _lifetime.Token);
            _game = game;
            _target = game.PatchPath;
            Notice(null);
            ShowModsPage();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception error)
        {
            InstallerLog.Error("open-selection", error);
            Notice(error.Message, error is RunningGameException);
        }
    }

    private async Task SaveInstalledSelectionAsync(IReadOnlyList<CatalogMod> installed)
    {
        // The gate lets only one save-and-reload run at a time, so _saved matches the last write.
        await _saveGate.WaitAsync();
        try
        {
            // Only feature mods are stored, as sorted keys.
            string[] selected = installed.Where(m => m.Role == "feature").Select(m => m.ModKey)
                .OrderBy(x => x).ToArray();
            // Without a current client, the previously saved target path is written again.
            await _store.SaveAsync(selected, _game?.RootPath ?? _saved?.LastTargetPath, installedAt: DateTimeOffset.UtcNow);
            // Reloads the store so IsSessionMod sees what was just written.
            _saved = await _store.LoadAsync();
        }
        finally { _saveGate.Release(); }
    }
}
