/*
 * Exception types for client checks. Because GameInstallationException derives from IOException,
 * handlers for IOException also catch it, and RunningGameException singles out a client that is
 * still running.
 */
namespace Renmeren.Modpack.Core;

/// <summary>Помилка перевірки встановлення гри.</summary>
public class GameInstallationException : IOException
{
    public GameInstallationException(string message) : base(message)
    {
    }

    public GameInstallationException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>Клієнт гри ще запущений.</summary>
public sealed class RunningGameException : GameInstallationException
{
    public RunningGameException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
