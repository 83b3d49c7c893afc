/*
 * Maintenance-window state, and an IOException carrying that state so ordinary I/O error handling
 * can read it.
 */
namespace Renmeren.Modpack.Core;

public sealed record MaintenanceStatus(
    bool Active,
    DateTimeOffset? EndsAt,
    DateTimeOffset? StartedAt,
    int? RetryAfterSeconds,
    string Message,
    string Code);

public sealed class MaintenanceException(MaintenanceStatus status) : IOException(status.Message)
{
    public MaintenanceStatus Status { get; } = status ?? throw new ArgumentNullException(nameof(status));
}
