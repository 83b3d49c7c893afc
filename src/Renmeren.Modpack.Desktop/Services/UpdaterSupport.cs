/*
 * Places the updater executable in the store root through the same helper used for the
 * uninstaller, discarding the returned path.
 */
using System.Threading;
using System.Threading.Tasks;
using Renmeren.Modpack.Core;

namespace Renmeren.Modpack.Desktop.Services;

internal static class UpdaterSupport
{
    internal static async Task PrepareAsync(SelectionStore store, CancellationToken token)
    {
        await NativeHelperFiles.PrepareAsync(store.Root, "updater.exe", "Renmeren.Modpack.Updater", token);
    }
}
