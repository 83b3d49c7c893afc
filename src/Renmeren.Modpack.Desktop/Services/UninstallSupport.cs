/*
 * Sets up uninstalling the modpack. It decides whether to offer uninstall, places an uninstaller
 * executable in the store root, and lists it under the current user's Windows uninstall registry
 * key. It also records the game client folders the uninstaller should know about and builds the
 * start info that launches it. RegisterAsync writes the executable path returned by PrepareAsync
 * into the registry. EnsureNoLinks refuses any path where that path or one of its ancestors is a
 * reparse point.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Renmeren.Modpack.Core;
using Microsoft.Win32;

namespace Renmeren.Modpack.Desktop.Services;

internal static class UninstallSupport
{
    /// <summary>
    /// Opened under HKEY_CURRENT_USER below, so registering needs no machine-wide write access.
    /// </summary>
    internal const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RenmerenModpack";

    /// <summary>Деінсталяцію пропонують, коли модпак уже записав встановлення або зберіг його час.</summary>
    internal static bool CanOffer(SelectionStore store, SavedSelection? saved) =>
        UninstallInventory.HasRecordedInstall(store) || saved?.InstalledAt is not null;

    internal static string ExecutablePath(SelectionStore store)
    {
        return Path.Combine(store.Root, "uninstall.exe");
    }

    internal static Task<string> PrepareAsync(SelectionStore store, CancellationToken token = default)
    {
        return NativeHelperFiles.PrepareAsync(store.Root, "uninstall.exe", "Renmeren.Modpack.Uninstaller", token);
    }

    internal static async Task RegisterAsync(SelectionStore store, CancellationToken token = default)
    {
        // On other systems registration is skipped silently rather than failing.
        if (!OperatingSystem.IsWindows())
            return;
        var executable = await PrepareAsync(store, token);
        using var key = Registry.CurrentUser.CreateSubKey(RegistryPath, true) ?? throw new IOException("Не вдалося додати модпак до списку програм Windows.");
        key.SetValue("DisplayName", "Renmeren Modpack");
        key.SetValue("Publisher", "Renmeren");
        // ToString(3) keeps major.minor.build, for example 2.0.14; the literal is used when the
        // assembly carries no version.
        key.SetValue("DisplayVersion", typeof(UninstallSupport).Assembly.GetName().Version?.ToString(3) ?? "2.0.14");
        // Quotes keep a path containing spaces together as one command.
        key.SetValue("UninstallString", "\"" + executable + "\"");
        // The ",0" suffix selects the first icon resource in the executable.
        key.SetValue("DisplayIcon", "\"" + executable + "\",0");
        key.SetValue("InstallLocation", Path.GetFullPath(store.Root));
        // These DWORD flags set to 1 tell Windows not to offer Modify or Repair for this entry.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        key.Flush();
    }

    internal static async Task SaveKnownClientsAsync(SelectionStore store, IEnumerable<string> roots, CancellationToken token = default)
    {
        // The store root and the destination file are both checked before anything is created or
        // written.
        EnsureNoLinks(store.Root);
        Directory.CreateDirectory(store.Root);
        var destination = Path.Combine(store.Root, "uninstall-clients.json");
        EnsureNoLinks(destination);
        // Blank entries are dropped, the rest become full paths, and duplicates that differ only
        // in case collapse to one; for example, "C:\Game" and "c:\game" give one entry.
        var known = roots
            .Where(root => !string.IsNullOrWhiteSpace(root))
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The JSON is written to a uniquely named file in the same folder and then moved over the
        // destination, so the destination is replaced whole; finally deletes the temporary file if
        // the write or move failed or was cancelled.
        var temporary = Path.Combine(store.Root, ".uninstall-clients-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // The file holds one object, {"roots": [...]}.
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(new
            {
                roots = known
            }), token);
            File.Move(temporary, destination, true);
        }
        finally
        {
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    internal static ProcessStartInfo CreateLaunchInfo(string executable, string gameRoot, int parentPid)
    {
        var start = new ProcessStartInfo(executable)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(executable)!
        };
        start.ArgumentList.Add("--parent-pid");
        // The invariant culture keeps the id as plain digits whatever the user's locale.
        start.ArgumentList.Add(parentPid.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // --game-root is passed only when a root is given, and always as a full path.
        if (!string.IsNullOrWhiteSpace(gameRoot))
        {
            start.ArgumentList.Add("--game-root");
            start.ArgumentList.Add(Path.GetFullPath(gameRoot));
        }
        return start;
    }

    internal static void EnsureNoLinks(string path)
    {
        var full = Path.GetFullPath(path);
        // Walks from the full path up through each ancestor, ending when GetDirectoryName returns
        // null above the root; parts that do not exist yet are skipped, so a path not yet created
        // passes.
        for (var current = full; current is not null; current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Сховище модпака містить посилання або junction. Деінсталяцію не налаштовано.");
        }
    }
}
