namespace Renmeren.Modpack.Core;

/// <summary>Знайдений launcher, який може відкрити WoT client через Game Center.</summary>
/// <param name="Kind">Тип Game Center entrypoint.</param>
/// <param name="ExecutablePath">Абсолютний шлях до launcher executable.</param>
public sealed record GameCenterLauncher(GameCenterKind Kind, string ExecutablePath);
