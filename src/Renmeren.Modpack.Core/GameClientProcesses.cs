/*
 * Force-closes the game client processes found by name on Windows, then checks that none remain.
 * CloseAllAsync takes a snapshot, and CloseProcessesAsync kills each process tree and waits for
 * it. A second query by name follows, and GameInstallationException is thrown if anything it finds
 * is still alive. Both snapshots are disposed in finally blocks. The returned count is the number
 * of processes this call saw exit.
 */
namespace Renmeren.Modpack.Core;

public static class GameClientProcesses
{
    public static async Task<int> CloseAllAsync(CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Закриття клієнтів доступне тільки у Windows.");
        }

        var processes = System.Diagnostics.Process.GetProcessesByName("WorldOfTanks");
        try
        {
            var closed = await CloseProcessesAsync(processes, cancellationToken).ConfigureAwait(false);
            // A fresh query also catches clients that started while the first batch was being
            // closed.
            var rechecked = System.Diagnostics.Process.GetProcessesByName("WorldOfTanks");
            try
            {
                if (rechecked.Any(IsAlive))
                {
                    throw new GameInstallationException(
                        "Не вдалося закрити всі клієнти World of Tanks. Закрийте їх вручну та повторіть спробу.");
                }
            }
            finally
            {
                foreach (var process in rechecked)
                {
                    process.Dispose();
                }
            }

            return closed;
        }
        finally
        {
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// A process whose state can no longer be read is treated as exited.
    /// </summary>
    private static bool IsAlive(System.Diagnostics.Process process)
    {
        try
        {
            process.Refresh();
            return !process.HasExited;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private static async Task<int> CloseProcessesAsync(
        IEnumerable<System.Diagnostics.Process> processes,
        CancellationToken cancellationToken)
    {
        var closed = 0;
        Exception? failure = null;
        foreach (var process in processes)
        {
            // Cancellation is checked between processes, and the linked token also cuts short each
            // wait.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                if (!IsAlive(process))
                {
                    continue;
                }

                process.Kill(entireProcessTree: true);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Each process gets at most 8 seconds to exit after the kill.
                timeout.CancelAfter(TimeSpan.FromSeconds(8));
                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
                closed++;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                failure ??= new TimeoutException("Клієнт не завершився вчасно.");
            }
            catch (Exception exception) when (
                exception is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException)
            {
                // A failed kill counts only if the process is still alive afterwards, so one that
                // exited between the check and Kill is ignored.
                if (IsAlive(process))
                {
                    failure ??= exception;
                }
            }
        }

        // Every process is attempted before throwing. Only the first failure is kept, and it
        // becomes the inner exception.
        return failure is null
            ? closed
            : throw new GameInstallationException(
                "Не вдалося закрити всі клієнти World of Tanks. Закрийте їх вручну. Якщо Windows відмовляє в доступі, запустіть інсталятор від імені адміністратора.",
                failure);
    }
}
