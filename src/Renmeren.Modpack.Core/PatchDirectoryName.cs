using System.Text.RegularExpressions;

namespace Renmeren.Modpack.Core;

/// <summary>
/// Розпізнає назви папок патчів без прив'язки до цифрових префіксів.
/// </summary>
/// <remarks>
/// Патч визначається версією гри у назві, зокрема formами <c>1.15.12</c>,
/// <c>2.2.0</c> або <c>1.6.28.x</c>. Окрема група <c>Common Test</c>
/// визначається службовою назвою папки і в регулярний патч не входить.
/// </remarks>
public static class PatchDirectoryName
{
    /// <summary>
    /// Names like "1.15.12", "1.6.28", "1.6.28.x" or "2.2.0 Common Test 2" match, and the version
    /// of "1.6.28.x" is "1.6.28"; a suffix other than a common-test label makes the whole name
    /// fail, so Version returns null.
    /// </summary>
    private static readonly Regex Pattern =
        new(@"^(?<version>[0-9]+(?:\.[0-9]+)+)(?:\.x)?(?:[ _-]+(?:(?<test>\(?common[ _-]+test\)?))(?:[ _-]+[0-9]+)?)?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Повертає версію патча з назви каталогу.
    /// </summary>
    public static string? Version(string name)
    {
        Match match = Pattern.Match(name);
        return match.Success ? match.Groups["version"].Value : null;
    }

    /// <summary>
    /// Визначає, що каталог належить до службової групи Common Test.
    /// </summary>
    public static bool IsCommonTest(string name)
    {
        // A common-test folder still yields a version, so IsPatch is also true for it; callers
        // must check this first to keep it out of regular patches.
        Match match = Pattern.Match(name);
        return match.Success && match.Groups["test"].Success;
    }

    /// <summary>
    /// Визначає, що каталог є звичайним патчем гри.
    /// </summary>
    public static bool IsPatch(string name)
    {
        return Version(name) is not null;
    }
}
