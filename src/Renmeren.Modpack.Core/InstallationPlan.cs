namespace Renmeren.Modpack.Core;
/// <summary>
/// What an install of the mods needs: the files reused from the previous patch and the space on each volume.
/// </summary>
public sealed record InstallationPlan(
    GameInstallation Game,
    IReadOnlyList<CatalogMod> Mods,
    IReadOnlyList<ReusablePackage> ReusedFiles,
    IReadOnlyList<PreviousOwnedFile> PreviousFiles,
    string? PreviousPatchVersion,
    bool HasPreviousInstallation,
    bool HasKnownSizes,
    long TotalBytes,
    long ReusableBytes,
    long RequiredFreeBytes,
    long TemporaryBytes,
    IReadOnlyList<InstallationVolume> Volumes)
{
    /// <summary>
    /// Clamped at zero so reuse larger than the total never yields a negative need.
    /// </summary>
    public long GameRequiredBytes =>
        Math.Max(0L, TotalBytes - ReusableBytes);

    public bool HasEnoughSpace =>
        Volumes.All(v =>
            v.AvailableBytes >= v.RequiredBytes);

    /// <summary>
    /// Only shortfalls are summed, so spare space on one volume never offsets a deficit on another.
    /// </summary>
    public long MissingBytes =>
        Volumes.Sum(v =>
            Math.Max(0L,
                v.RequiredBytes - v.AvailableBytes));

    /// <summary>
    /// Checks current free space before installation begins.
    /// </summary>
    public void CheckSpace()
    {
        foreach (var volume in Volumes)
        {
            // Free space is read again here rather than taken from AvailableBytes, because it may
            // have changed since the plan was built.
            var available =
                InstallationPlanner.AvailableBytes(
                    volume.Root);

            if (available < volume.RequiredBytes)
            {
                // The purpose depends on whether this volume holds the game's patch path: a
                // shortfall there is reported as game storage, any other volume as the modpack's
                // service files.
                throw new DiskSpaceException(
                    volume.Root,
                    volume.RequiredBytes,
                    available,
                    InstallationPlanner.Same(
                        volume.Root,
                        InstallationPlanner.VolumeRoot(
                            Game.PatchPath))
                    ? StoragePurpose.Game
                    : StoragePurpose.Service);
            }
        }
    }
}
