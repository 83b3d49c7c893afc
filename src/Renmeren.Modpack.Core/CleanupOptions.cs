namespace Renmeren.Modpack.Core;

/// <summary>Вибір категорій очищення гри; файловий план готується окремо.</summary>
public sealed record CleanupOptions(bool CurrentPatch, bool PreviousPatches, bool Logs, bool Replays);

/// <summary>Перевірений фіксований план очищення для рівно того ж клієнта і патча.</summary>
public sealed class CleanupPreparation
{
    /// <summary>
    /// Internal so a plan can only come from GameCleanup.Prepare, which runs the safety checks
    /// first.
    /// </summary>
    internal CleanupPreparation(GameInstallation installation, CleanupOptions options,
        IReadOnlyList<string> trees, IReadOnlyList<string> logs)
    {
        Installation = installation; Options = options; CleanupTreePaths = trees; LogPaths = logs;
    }

    public GameInstallation Installation { get; }
    public CleanupOptions Options { get; }
    public IReadOnlyList<string> CleanupTreePaths { get; }
    public IReadOnlyList<string> LogPaths { get; }

    /// <summary>Число файлів у вже збереженому виконуваному плані.</summary>
    public int PlannedFileCount => LogPaths.Count + CleanupTreePaths.Sum(GamePathSafety.CountFilesWithoutFollowingLinks);
}

/// <summary>Підсумок очищення.</summary>
public sealed record CleanupResult(int DeletedFiles, int DeletedDirectories);
