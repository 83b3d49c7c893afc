/*
 * Checks that a volume has enough free space and reports any shortfall as a localized message.
 * Require maps a path to its volume root and compares that root's free bytes with the need. When
 * space is short it throws DiskSpaceException, whose message Message builds from the missing
 * amount formatted by Amount.
 */
namespace Renmeren.Modpack.Core;

public static class DiskSpace
{
    /// <summary>
    /// Both reserves equal 1 MiB (1,048,576 bytes).
    /// </summary>
    public const long MetadataReserve = 1L << 20;
    public const long InstallerReserve = 1L << 20;

    /// <summary>
    /// Picks the longest drive root that prefixes the full path, so a nested mount point wins over
    /// the volume that holds it. With no match it falls back to the path's own root.
    /// </summary>
    public static string VolumeRoot(string path)
    {
        var full = Path.GetFullPath(path);
        return DriveInfo.GetDrives()
                   .Select(drive => drive.RootDirectory.FullName)
                   .Where(root => full.StartsWith(
                       root,
                       OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                   .OrderByDescending(root => root.Length)
                   .FirstOrDefault()
               ?? Path.GetPathRoot(full)!;
    }

    public static long AvailableBytes(string root) => new DriveInfo(root).AvailableFreeSpace;

    /// <summary>
    /// Trailing separators are trimmed, so "C:\" shows as "C:". A root made only of separators,
    /// such as "/", is kept as it is.
    /// </summary>
    public static string DiskName(string root) => root.TrimEnd('\\', '/') is { Length: > 0 } name ? name : root;

    /// <summary>
    /// Values always round up. Below 1 MiB the result is whole KiB with a minimum of 1, so 0 bytes
    /// reads 1 КБ. For example, 1,100,000 bytes is 1.049 MiB; times 10 that is 10.49, the ceiling
    /// is 11, and the shown value is 1.1 МБ.
    /// </summary>
    public static string Amount(long bytes)
    {
        const double mb = 1024d * 1024d;
        const double gb = mb * 1024d;
        return bytes < gb
            ? bytes < mb
                ? $"{Math.Max(1L, (long)Math.Ceiling(bytes / 1024d))} КБ"
                : $"{Math.Ceiling(bytes / mb * 10d) / 10d:0.#} МБ"
            : $"{Math.Ceiling(bytes / gb * 10d) / 10d:0.#} ГБ";
    }

    public static string Message(string root, long missing, StoragePurpose purpose)
    {
        var use = purpose switch
        {
            StoragePurpose.Service => "службових файлів модпака",
            StoragePurpose.InstallerUpdate => "оновлення модпака",
            _ => "встановлення модів"
        };
        var suffix = purpose == StoragePurpose.InstallerUpdate
            ? "Звільніть місце та запустіть модпак повторно."
            : "Звільніть місце, щоб продовжити.";
        return $"На диску {DiskName(root)} бракує {Amount(missing)} для {use}. {suffix}";
    }

    public static void Require(
        string path,
        long bytes,
        StoragePurpose purpose,
        Func<string, long>? availableBytes = null)
    {
        // A need of zero always passes, and free space exactly equal to the need also passes. When
        // availableBytes is given, it replaces the real free-space lookup.
        if (bytes < 0) throw new ArgumentOutOfRangeException(nameof(bytes));
        var root = VolumeRoot(path);
        var available = (availableBytes ?? AvailableBytes)(root);
        if (available < bytes) throw new DiskSpaceException(root, bytes, available, purpose);
    }
}

#pragma warning disable CA1032 // Public storage API exposes these typed facts.
/// <summary>
/// The shortfall is clamped at zero, by the same formula in both the message and MissingBytes.
/// </summary>
public sealed class DiskSpaceException(string root, long required, long available, StoragePurpose purpose)
    : IOException(DiskSpace.Message(root, Math.Max(0, required - available), purpose))
{
    public string Root { get; } = root;
    public long MissingBytes { get; } = Math.Max(0, required - available);
    public StoragePurpose Purpose { get; } = purpose;
}
#pragma warning restore CA1032
