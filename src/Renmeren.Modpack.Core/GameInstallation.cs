namespace Renmeren.Modpack.Core;

/// <summary>Resolved client root and highest valid patch folder.</summary>
/// <param name="RootPath">Absolute WoT client root.</param>
/// <param name="PatchPath">Absolute highest patch folder below <c>mods</c>.</param>
/// <param name="PatchVersion">Semantic patch folder name.</param>
public sealed record GameInstallation(
    string RootPath,
    string PatchPath,
    string PatchVersion)
{
    /// <summary>Non-null when client root exists but its mods root cannot be resolved.</summary>
    public string? PatchError { get; init; }

    /// <summary>List client type, when game_info.xml exists.</summary>
    public string? ClientType { get; init; }

    /// <summary>Selected client metadata from the official launcher.</summary>
    public GameCenterRegistration? LauncherRegistration { get; init; }
}
