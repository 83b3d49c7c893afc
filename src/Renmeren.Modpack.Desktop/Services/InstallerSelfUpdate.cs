/*
 * On Windows, checks a release manifest for a newer installer, prepares it through the release
 * client and hands control to it through the instance guard; true means the updated process has
 * taken over. TryStartAsync compares versions, stages the release, checks the staged file again,
 * launches it with handoff arguments and waits up to three minutes for it to report ready.
 * Failures before a newer version is confirmed return false, so the current installer carries on.
 * Later failures become StartupUpdateException, unless a launched process had to be killed and the
 * guard could not recover the handoff, which returns true. AcknowledgeAsync serves the receiving
 * side, reporting ready and cleaning up.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using Renmeren.Modpack.Core;

namespace Renmeren.Modpack.Desktop.Services;

internal static class InstallerSelfUpdate
{
    /// <summary>
    /// A non-null value makes TryStartAsync return false at once and gives AcknowledgeAsync a
    /// handoff to complete.
    /// </summary>
    internal static InstallerUpdateHandoff? Incoming { get; set; }

    private static string CurrentVersion =>
        typeof(InstallerSelfUpdate).Assembly.GetName().Version!.ToString();

    internal static async Task<bool> TryStartAsync(CancellationToken token)
    {
        if (!OperatingSystem.IsWindows() || Incoming is not null) return false;
        Process? spawned = null;
        var confirmedNewer = false;
        try
        {
            // Redirects are not followed automatically, and the client timeout is disabled,
            // leaving cancellation to the token.
            using var handler = new HttpClientHandler { AllowAutoRedirect = false };
            using var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("RenmerenModpack/" + CurrentVersion);
            var client = new InstallerReleaseClient(http);
            var manifestMetadata = typeof(InstallerSelfUpdate).Assembly
                .GetCustomAttributes<AssemblyMetadataAttribute>();
            var manifest = "https://mods.modpack-updates.example/installer-release.json";
            // An assembly metadata entry named InstallerReleaseManifest overrides the built-in
            // manifest; if several are present, the last non-empty one wins.
            foreach (var item in manifestMetadata)
                if (item.Key == "InstallerReleaseManifest" &&
                    !string.IsNullOrEmpty(item.Value))
                    manifest = item.Value!;
            var release = await client.FetchAsync(new(manifest), token);
            // Equal versions also stop here; only a strictly newer release proceeds.
            if (InstallerReleaseClient.ParseVersion(release.Version) <=
                InstallerReleaseClient.ParseVersion(CurrentVersion)) return false;
            // From here on, a failure is rethrown as StartupUpdateException instead of quietly
            // continuing with the current version.
            confirmedNewer = true;
            var staged = await client.PrepareAsync(
                release, Environment.ProcessPath, token);
            var guard = InstanceGuard.Current ??
                throw new InvalidOperationException("Instance guard unavailable.");
            // The handoff token is prepared before launch because it is passed to the new process
            // on its command line.
            var handoffToken = guard.PrepareHandoff();
            var start = new ProcessStartInfo(staged)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(staged)!,
            };
            foreach (var argument in InstallerUpdateHandoff.BuildArguments(handoffToken))
                start.ArgumentList.Add(argument);
            // The receiving image is authenticated again immediately before
            // launch; this reduces the handoff to a verified startup.
            if (!await InstallerReleaseClient.MatchesAsync(staged, release, token))
                throw new InvalidOperationException("Prepared installer changed.");
            spawned = Process.Start(start) ??
                throw new InvalidOperationException("Updated installer could not start.");
            // Task.Run moves the blocking wait off the caller; 180,000 ms is three minutes.
            if (await Task.Run(() => guard.WaitHandoff(180_000))) return true;
            // A process can report Ready immediately before this wait is entered.
            if (guard.WaitHandoff(0)) return true;
            throw new InvalidOperationException("Updated installer did not become ready.");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        { throw; }
        catch (Exception error) when (error is HttpRequestException or IOException
        or TaskCanceledException)
        {
            // Network, I/O and timeout failures are logged as warnings; any other exception
            // reaches the next handler and is logged as an error.
            InstallerLog.Warning("self-update", error);
            if (spawned is not null)
            {
                try
                {
                    if (!spawned.HasExited)
                    {
                        spawned.Kill();
                        await spawned.WaitForExitAsync();
                    }
                    // A missing guard and a failed recovery both return true, as if the handoff
                    // had succeeded.
                    if (InstanceGuard.Current?.RecoverInstallerHandoff() != true) return true;
                }
                catch (Exception recovery)
                {
                    InstallerLog.Error("self-update-recovery", recovery);
                    return true;
                }
            }
            // Reached only with no process launched or after a successful recovery.
            if (confirmedNewer) throw new StartupUpdateException(error);
            return false;
        }
        catch (Exception error)
        {
            InstallerLog.Error("self-update", error);
            if (spawned is not null)
            {
                try
                {
                    if (!spawned.HasExited)
                    {
                        spawned.Kill();
                        await spawned.WaitForExitAsync();
                    }
                    if (InstanceGuard.Current?.RecoverInstallerHandoff() != true) return true;
                }
                catch (Exception recovery)
                {
                    InstallerLog.Error("self-update-recovery", recovery);
                    return true;
                }
            }
            if (confirmedNewer) throw new StartupUpdateException(error);
            return false;
        }
        finally
        {
            // Disposing releases only this process's handle; it does not stop the launched
            // installer.
            spawned?.Dispose();
        }
    }

    internal static async Task AcknowledgeAsync()
    {
        if (Incoming is null) return;
        // Failures are logged and never reach the caller.
        try { await Incoming.AcknowledgeReadyAndCleanupAsync(); }
        catch (Exception error) { InstallerLog.Error("self-update-cleanup", error); }
    }
}

/// <summary>
/// Wraps a post-confirmation update failure; Space is non-null only when the direct inner exception
/// is a DiskSpaceException, and deeper causes are not searched.
/// </summary>
internal sealed class StartupUpdateException(Exception cause)
    : Exception("Не вдалося оновити модпак.", cause)
{
    internal DiskSpaceException? Space => InnerException as DiskSpaceException;
}
