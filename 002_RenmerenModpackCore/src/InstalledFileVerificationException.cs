namespace Renmeren.Modpack.Core;

/// <summary>
/// Окремо повідомляє про пошкоджений файл уже готового встановлення.
/// </summary>
public sealed class InstalledFileVerificationException : IOException
{
    public string ModKey { get; }

    public string Filename { get; }

    public InstalledFileFailure Failure { get; }
}
