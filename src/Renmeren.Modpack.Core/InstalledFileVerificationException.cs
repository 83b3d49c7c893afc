/*
 * Reports a damaged file of a finished installation as an IOException whose message is picked by
 * the failure kind; any kind other than missing, unreadable or size mismatch gets the checksum
 * message.
 */
namespace Renmeren.Modpack.Core;

/// <summary>
/// Окремо повідомляє про пошкоджений файл уже готового встановлення.
/// </summary>
public sealed class InstalledFileVerificationException(string modKey, string filename, InstalledFileFailure failure)
    : IOException(failure switch
    {
        InstalledFileFailure.Missing => $"Після встановлення бракує файла {filename}.",
        InstalledFileFailure.Unreadable => $"Не вдалося прочитати встановлений файл {filename}.",
        InstalledFileFailure.SizeMismatch => $"Розмір встановленого файла {filename} відрізняється від очікуваного.",
        _ => $"Контрольна сума встановленого файла {filename} відрізняється від очікуваної."
    })
{
    // The mod key appears only here, not in the message text.
    public string ModKey { get; } = modKey;

    public string Filename { get; } = filename;

    public InstalledFileFailure Failure { get; } = failure;
}
