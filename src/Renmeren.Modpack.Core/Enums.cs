/*
 * Declares four enumerations whose members all carry explicit values starting at zero, fixing each
 * name's number.
 */
namespace Renmeren.Modpack.Core;

public enum GameCenterKind
{
    Standard = 0,
    Steam = 1
}

public enum InstallReceiptMode
{
    None = 0,
    Full = 1,
    Update = 2
}

public enum InstalledFileFailure
{
    Missing = 0,
    Unreadable = 1,
    SizeMismatch = 2,
    HashMismatch = 3
}

public enum StoragePurpose
{
    Game = 0,
    Service = 1,
    InstallerUpdate = 2
}
