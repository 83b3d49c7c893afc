/*
 * Records a finished installation so it can be uninstalled and updated, returning null on success
 * or a user-facing message when a step fails. It records in one of three ways: it completes a
 * pending recovery journal, records a legacy entry for an update-only run, or records the prepared
 * packages. It then saves the root paths of the known game clients, registers uninstall support
 * and prepares the updater.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Renmeren.Modpack.Core;
using Renmeren.Modpack.Desktop.Services;

namespace Renmeren.Modpack.Desktop.Views;

public partial class MainWindow
{
    private async Task<string?> CompleteInstallationAsync(IReadOnlyList<PreparedPackage> packages, bool updateOnly)
    {
        try
        {
            // A missing game client is handled like any other failure and lands in the outer catch
            // with the uninstall message.
            if (_game is null) throw new IOException("Не визначено клієнт гри для обліку встановлення.");
            var inventory = new UninstallInventory(_store);
            var inventoryDocument = await inventory.LoadAsync(_lifetime.Token);
            // The installation is null when no inventory document exists or when no entry matches
            // the current game group.
            var installation = inventoryDocument?.Installations.FirstOrDefault(IsCurrentGameGroup);
            // A journal left in the patch folder takes priority over both other branches.
            if (File.Exists(Path.Combine(_game.PatchPath, InstallRecovery.JournalFilename)))
            {
                await InstallRecovery.CompleteReceiptAsync(_game, _store, _lifetime.Token);
            }
            else if (updateOnly && installation?.Legacy != false)
            {
                // Reached on an update-only run when the matched installation is missing or its
                // Legacy flag is true or null, because `!= false` treats null as legacy.
                await inventory.RecordLegacyAsync(_game, _lifetime.Token);
            }
            else
            {
                await inventory.RecordAsync(_game, packages, _lifetime.Token);
            }
            await UninstallSupport.SaveKnownClientsAsync(_store, _games.Select(game => game.RootPath), _lifetime.Token);
            await UninstallSupport.RegisterAsync(_store, _lifetime.Token);
            // An updater failure is caught on its own so it gets a separate message, since the
            // recording and registration steps have already succeeded.
            try { await UpdaterSupport.PrepareAsync(_store, _lifetime.Token); }
            catch (Exception ex)
            {
                InstallerLog.Error("updater-setup", ex);
                return "Моди встановлено, але не вдалося налаштувати оновлення з гри. Повторіть встановлення.";
            }
            return null;
        }
        catch (Exception ex)
        {
            // Every earlier failure, including a missing game client, returns this uninstall
            // message.
            InstallerLog.Error("uninstall-registration", ex);
            return "Моди встановлено, але не вдалося налаштувати деінсталяцію. Повторіть встановлення, щоб додати модпак до списку програм Windows.";
        }
    }
}
