/*
 * Copies the updater and uninstaller executables embedded in this assembly into a directory. An
 * existing copy is replaced only when its content differs and it does not carry a newer version.
 * InspectAsync makes that choice by comparing SHA-256 hashes and then versions read by
 * NativeHelperVersion. PrepareAsync acts on it by writing a temporary file and moving it into
 * place, while RefreshExistingAsync updates only helpers already present. RequiredBytesAsync adds
 * up the bytes those writes need. Link checks from UninstallSupport are repeated before steps that
 * touch the destination.
 */
using Renmeren.Modpack.Core;

namespace Renmeren.Modpack.Desktop.Services;

internal static class NativeHelperFiles
{
    /// <summary>
    /// Runs on the thread pool. A failing helper is logged and the next one is still tried, but
    /// cancellation of the given token propagates.
    /// </summary>
    internal static Task RefreshExistingAsync(SelectionStore store, CancellationToken token) => Task.Run(async () =>
    {
        foreach (var helper in new[] { (FileName: "updater.exe", Resource: "Renmeren.Modpack.Updater"), (FileName: "uninstall.exe", Resource: "Renmeren.Modpack.Uninstaller") })
        {
            token.ThrowIfCancellationRequested();
            try { await PrepareAsync(store.Root, helper.FileName, helper.Resource, token, existingOnly: true).ConfigureAwait(false); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception error) { InstallerLog.Error("helper-refresh", error); }
        }
    }, token);

    /// <summary>
    /// Returns the destination path whether or not it wrote. With existingOnly a missing file is
    /// never created; this is checked again after inspection and before the move, so a file deleted
    /// meanwhile is not recreated.
    /// </summary>
    internal static async Task<string> PrepareAsync(string directory, string filename, string resource,
        CancellationToken token, bool existingOnly = false)
    {
        UninstallSupport.EnsureNoLinks(directory);
        string destination = Path.Combine(directory, filename);
        UninstallSupport.EnsureNoLinks(destination);
        if (existingOnly && !File.Exists(destination)) return destination;
        var inspected = await InspectAsync(destination, resource, token).ConfigureAwait(false);
        byte[] payload = inspected.Payload;
        if (!inspected.NeedsWrite) return destination;
        token.ThrowIfCancellationRequested();
        if (existingOnly && !File.Exists(destination)) return destination;
        // Requires the payload plus 1 MiB of headroom; checked makes an overflow throw instead of
        // wrapping.
        DiskSpace.Require(directory, checked(payload.LongLength + 1024 * 1024), StoragePurpose.Service);
        Directory.CreateDirectory(directory);
        // Created in the target directory under a random name, so the final move is a rename
        // within one directory.
        string temporary = Path.Combine(directory, "." + filename + "-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                65536, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await stream.WriteAsync(payload, token).ConfigureAwait(false);
                await stream.FlushAsync(token).ConfigureAwait(false);
                // Forces the bytes to disk before the file is renamed over the destination.
                stream.Flush(flushToDisk: true);
            }
            token.ThrowIfCancellationRequested();
            UninstallSupport.EnsureNoLinks(destination);
            if (existingOnly && !File.Exists(destination)) return destination;
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            // Cleans up after failure or cancellation; after a successful move the temporary file
            // no longer exists.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        return destination;
    }

    private static async Task<(byte[] Payload, bool NeedsWrite)> InspectAsync(string destination, string resource,
        CancellationToken token)
    {
        UninstallSupport.EnsureNoLinks(destination);
        using var source = typeof(NativeHelperFiles).Assembly.GetManifestResourceStream(resource)
            ?? throw new IOException("У збірці немає допоміжного компонента.");
        using var memory = new MemoryStream();
        await source.CopyToAsync(memory, token).ConfigureAwait(false);
        byte[] payload = memory.ToArray();
        memory.Position = 0;
        // An InvalidDataException from the bundled payload is not caught and ends the call.
        Version? bundledVersion = NativeHelperVersion.Read(memory);
        if (File.Exists(destination))
        {
            await using var existing = File.OpenRead(destination);
            if (System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                    await System.Security.Cryptography.SHA256.HashDataAsync(existing, token).ConfigureAwait(false),
                    System.Security.Cryptography.SHA256.HashData(payload))) return (payload, false);
            // Hashing read the stream to its end.
            existing.Position = 0;
            Version? installedVersion = null;
            try { installedVersion = NativeHelperVersion.Read(existing); }
            catch (InvalidDataException) { }
            if (installedVersion is not null && (bundledVersion is null || installedVersion > bundledVersion))
                return (payload, false);
        }
        return (payload, true);
    }

    /// <summary>
    /// Unlike RefreshExistingAsync this counts missing helpers too, since a missing file always
    /// needs a write. It adds no headroom.
    /// </summary>
    internal static async Task<long> RequiredBytesAsync(SelectionStore store, CancellationToken token)
    {
        long bytes = 0;
        foreach (var helper in new[] {
            (FileName: "updater.exe", Resource: "Renmeren.Modpack.Updater"),
            (FileName: "uninstall.exe", Resource: "Renmeren.Modpack.Uninstaller") })
        {
            token.ThrowIfCancellationRequested();
            var inspected = await InspectAsync(Path.Combine(store.Root, helper.FileName), helper.Resource, token)
                .ConfigureAwait(false);
            if (inspected.NeedsWrite) bytes = checked(bytes + inspected.Payload.LongLength);
        }
        return bytes;
    }
}
