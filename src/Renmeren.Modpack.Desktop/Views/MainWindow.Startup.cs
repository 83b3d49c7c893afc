/*
 * Loads the catalog at startup or on reload and shows a maintenance, error or loaded state. Each
 * call cancels the previous load and stores its own token source in _catalogRequest so that a
 * later call can cancel it. The flow checks maintenance first, then fetches the catalog, passes it
 * to the media service, rebuilds the mod selection and shows the folder page.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Renmeren.Modpack.Core;
using Renmeren.Modpack.Desktop.Services;

namespace Renmeren.Modpack.Desktop.Views;

public partial class MainWindow
{
    private async Task LoadCatalogAsync()
    {
        ResetUpdateChoice();
        // Cancelling the load still in flight means only the latest call goes on to update the UI.
        _catalogRequest?.Cancel();
        // Linking to the lifetime token means closing the window also cancels the load. `using`
        // disposes the source when the method exits.
        using var request = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _catalogRequest = request;
        ShellGrid.IsVisible = false;
        StartupHost.IsVisible = true;
        Notice(null);
        _startup.ShowLoading();
        try
        {
            var maintenance = await _catalogClient.FetchMaintenanceAsync(request.Token);
            if (maintenance.Active)
            {
                _startup.ShowMaintenance(maintenance);
                RevealInitialWindowAfterRender();
                return;
            }
            var catalog = await _catalogClient.FetchAsync(request.Token);
            // A newer call may have cancelled this one after the fetch returned without throwing.
            if (request.IsCancellationRequested) return;
            // The current selection is kept only on a reload. The first load falls back to the
            // saved settings or to the recommended mods.
            var preservedSelection = _catalog is null ? null : _selected.ToArray();
            await _media.UpdateCatalogAsync(catalog, request.Token);
            _catalog = catalog;
            // Picks the first feature mod in gallery order: by developer sort order (0 when there
            // is no developer), then developer name, mod sort order and mod name.
            var firstRouletteMod = catalog.Mods
                .Where(m => m.Role == "feature")
                .OrderBy(m => m.Developer?.SortOrder ?? 0)
                .ThenBy(m => m.Developer?.Name)
                .ThenBy(m => m.SortOrder)
                .ThenBy(m => m.Name)
                .FirstOrDefault();
            var firstScreenshot = firstRouletteMod?.Screenshots.FirstOrDefault();
            if (firstScreenshot is not null)
                _media.PrefetchImageAsync(firstScreenshot.AsAsset(), _lifetime.Token);
            _selected.Clear();
            var savedSelection = preservedSelection ?? (_saved?.HasSelection == true ? _saved.SelectedModIds : null);
            // Only active feature mods can be selected, and keys are compared ordinally. For
            // example, with a preserved list of {a} and active features a and b where b is
            // recommended, the selection becomes {a}. With no list, it would become {b}.
            foreach (var mod in catalog.Mods.Where(m => m.Role == "feature" && m.Availability == "active"))
                if (savedSelection is not null
                        ? savedSelection.Contains(mod.ModKey, StringComparer.Ordinal)
                        : mod.Recommended)
                    _selected.Add(mod.ModKey);
            await RecoverSelectedPatchAsync();
            ShowFooter();
            ShowFolderPage();
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { return; }
        catch (MaintenanceException ex)
        {
            // Superseded loads leave the screen to the newer call.
            if (!request.IsCancellationRequested)
            {
                _startup.ShowMaintenance(ex.Status);
                RevealInitialWindowAfterRender();
            }
        }
        catch (Exception ex)
        {
            InstallerLog.Error("catalog", ex);
            if (!request.IsCancellationRequested)
            {
                _startup.ShowError();
                RevealInitialWindowAfterRender();
            }
        }
        // The finished source is disposed, and cleared while still current so no later cancel
        // reaches it.
        finally { if (ReferenceEquals(_catalogRequest, request)) _catalogRequest = null; }
    }
}
