/*
 * Keeps the last mod selection as JSON under a fixed AppData subfolder and exposes the download
 * cache folder beside it. LoadAsync returns null when nothing was saved and turns malformed JSON
 * into InvalidDataException, while SaveAsync replaces the file as a whole.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renmeren.Modpack.Core;

/// <summary>Вибір модів, збережений після успішного встановлення.</summary>
public sealed record SavedSelection(IReadOnlyList<string> SelectedModIds, string? LastTargetPath, DateTimeOffset? InstalledAt)
{
    /// <summary>
    /// Left out of the JSON because it is computed from SelectedModIds.
    /// </summary>
    [JsonIgnore]
    public bool HasSelection => SelectedModIds.Count > 0;
}

/// <summary>Приватне сховище модпака в AppData, поруч із журналом інсталятора.</summary>
public sealed class SelectionStore
{
    /// <param name="appDataRoot">Джерело для тестів; у застосунку завжди реальний AppData.</param>
    public SelectionStore(string? appDataRoot = null) => Root = Path.Combine(Path.GetFullPath(
        appDataRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)),
        "Wargaming.net", "Soltevex", "Modpack");

    public string Root { get; }

    public string DownloadsPath => Path.Combine(Root, "downloads");

    private string SelectionPath => Path.Combine(Root, "selection.json");

    public async Task<SavedSelection?> LoadAsync(CancellationToken ct = default)
    {
        InstallationPlanner.EnsureSafePath(SelectionPath);
        // A missing file means nothing was saved yet, not an error.
        if (!File.Exists(SelectionPath)) return null;
        try
        {
            await using var stream = File.OpenRead(SelectionPath);
            return await JsonSerializer.DeserializeAsync<SavedSelection>(stream, JsonSerializerOptions.Web, ct).ConfigureAwait(false);
        }
        catch (JsonException error)
        {
            // The original JsonException is kept as the inner exception.
            throw new InvalidDataException("Збережений вибір пошкоджено.", error);
        }
    }

    public async Task SaveAsync(IReadOnlyList<string> selected, string? lastTargetPath,
        DateTimeOffset? installedAt = null, CancellationToken ct = default)
    {
        InstallationPlanner.EnsureSafePath(SelectionPath);
        // Root is created first, because the temporary file lives in the same folder as
        // selection.json.
        Directory.CreateDirectory(Root);
        // Written to a unique temporary file and moved over, so a reader sees the old or the new
        // selection, never a partial one.
        var temporary = Path.Combine(Root, ".selection-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
                await JsonSerializer.SerializeAsync(stream, new SavedSelection(selected, lastTargetPath, installedAt),
                    JsonSerializerOptions.Web, ct).ConfigureAwait(false);
            File.Move(temporary, SelectionPath, true);
        }
        finally
        {
            // After a successful move the temporary file is gone, so this removes it only when
            // serialization or the move failed.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
