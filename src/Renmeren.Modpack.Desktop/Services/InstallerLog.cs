/*
 * Appends redacted, length-bounded diagnostic lines to a per-user log file under the roaming
 * application data folder, and routes process-wide unhandled and unobserved-task exceptions into
 * it. Info, Warning and Error each call Initialize first, so the first log call subscribes the
 * handlers once. Each then passes through Write, which builds a UTC-timestamped line, redacts it
 * and caps its length. WriteEntry serializes writers with an in-process lock and a per-user named
 * mutex, rotating the file when the next append would pass 2 MiB. Every failure on this path is
 * swallowed.
 */
namespace Renmeren.Modpack.Desktop.Services;

using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Renmeren.Modpack.Core;

internal static class InstallerLog
{
    /// <summary>
    /// 2 MiB cap, checked against the file size plus the new entry before each append.
    /// </summary>
    private const long MaximumFileBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Applies to the whole line, timestamp and level tags included.
    /// </summary>
    private const int MaximumEntryCharacters = 2048;
    private static readonly object Gate = new();
    private static readonly Regex HttpsUrl = new(
        "https?://[^\\s\"'<>]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches key=value or key: value with a quoted or bare value; the key is kept and only the
    /// value is replaced.
    /// </summary>
    private static readonly Regex SecretValue = new(
        "\\b(password|passwd|pwd|token|access_token|refresh_token|authorization|nonce)\\s*[:=]\\s*(?:\"[^\"]*\"|'[^']*'|[^\\s,;]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex BearerToken = new(
        "\\bBearer\\s+[A-Za-z0-9._~+/-]+=*",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Computed once; on Windows the name sits in the session-local namespace and carries the
    /// user's SID. If the SID is missing, reading Value throws inside WriteEntry's catch, so that
    /// entry is silently dropped.
    /// </summary>
    private static readonly Lazy<string> MutexName = new(() =>
    {
        var name = string.Empty;
        if (OperatingSystem.IsWindows())
        {
            using var identity = WindowsIdentity.GetCurrent();
            name = @"Local\Renmeren.Modpack.Log." +
                (identity.User?.Value ?? throw new IOException("Current user identity unavailable."));
        }
        else
        {
            name = "Renmeren.Modpack.Log." + Environment.UserName;
        }
        return name;
    });
    private static int _initialized;

    internal static void Initialize()
    {
        // The exchange lets only the first caller, even under concurrency, subscribe; later calls
        // return at once, and the flag is set before subscribing, so a failed subscription is not
        // retried.
        if (Interlocked.Exchange(ref _initialized, 1) != 0) return;
        try
        {
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            Info("startup", "version=" + (Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown"));
        }
        catch
        {
            // Logging must never prevent startup.
        }
    }

    internal static void Info(string stage, string message)
    {
        Initialize();
        Write("INFO", stage, message);
    }

    internal static void Warning(string stage, Exception error)
    {
        Initialize();
        Write("WARN", stage, Describe(error));
    }

    internal static void Error(string stage, Exception error)
    {
        // User cancellation and deliberate stop-game prompts are control flow.
        if (error is OperationCanceledException or RunningGameException or MaintenanceException) return;
        Initialize();
        Write("ERROR", stage, Describe(error));
    }

    private static string Describe(Exception error)
    {
        if (error is null) return "exception=<null>";
        // X8 prints negative HResults as eight-digit two's-complement hex, for example -2147024864
        // becomes 80070020.
        var result = error.GetType().Name + "; hresult=0x" + error.HResult.ToString("X8", CultureInfo.InvariantCulture);
        if (error is HttpRequestException request && request.StatusCode is { } status)
            result += "; http=" + ((int)status);
        if (error is Win32Exception native) result += "; win32=" + native.NativeErrorCode;
        result += "; " + error.Message;
        // GetBaseException walks InnerException to the innermost one; it is added only when it
        // differs from the logged exception itself.
        var cause = error.GetBaseException();
        if (!ReferenceEquals(cause, error)) result += "; cause=" + cause.GetType().Name + "; " + cause.Message;
        return result;
    }

    private static void OnUnhandledException(object? sender, UnhandledExceptionEventArgs args)
    {
        // Objects that are not Exceptions are logged without detail and bypass Error's filter.
        if (args.ExceptionObject is Exception error) Error("unhandled", error);
        else Write("ERROR", "unhandled", "non-Exception unhandled object");
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs args)
        => Error("unobserved-task", args.Exception);

    private static void Write(string level, string stage, string message)
    {
        try
        {
            var entry = $"{DateTimeOffset.UtcNow:O} [{level}] [{Redact(stage)}] {Redact(message)}";
            // A 3000-character line keeps its first 2036 characters plus the 12-character "
            // [truncated]", exactly 2048.
            if (entry.Length > MaximumEntryCharacters) entry = entry[..(MaximumEntryCharacters - 12)] + " [truncated]";
            Span<string> parts = [Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Wargaming.net", "Soltevex", "Modpack", "modpack.log"];
            WriteEntry(Path.Combine(parts), entry + Environment.NewLine);
        }
        catch
        {
            // Diagnostic writes never affect installation or game startup.
        }
    }

    // Entry text is pre-bounded and pre-redacted; keeping only the file write
    // under the shared mutex prevents parallel lock waits from stalling callers.
    internal static void WriteEntry(string path, string entry)
    {
        try
        {
            lock (Gate)
            {
                // A fresh handle is opened per write; the lock keeps threads of this process from
                // queueing on the mutex, and the 100 ms wait bounds cross-process contention.
                using var mutex = new Mutex(false, MutexName.Value);
                var owns = false;
                try
                {
                    try
                    {
                        owns = mutex.WaitOne(100);
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex means its last owner exited while holding it; the
                        // wait still grants ownership, so the finally block must release it.
                        owns = true;
                    }
                    if (!owns) return; // Another installer is writing; omit only this diagnostic.
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    // For example, a 2,097,000-byte file plus a 200-byte entry exceeds 2,097,152
                    // bytes, so the file is rotated before appending.
                    if (File.Exists(path) && new FileInfo(path).Length + Encoding.UTF8.GetByteCount(entry) > MaximumFileBytes) Rotate(path);
                    // Written as UTF-8 without a byte-order mark.
                    File.AppendAllText(path, entry, new UTF8Encoding(false));
                }
                finally
                {
                    if (owns) mutex.ReleaseMutex();
                }
            }
        }
        catch
        {
            // Diagnostic writes never affect installation or game startup.
        }
    }

    private static void Rotate(string path)
    {
        // "modpack.log" becomes "modpack.previous.log"; only one earlier generation is kept.
        var previous = Path.ChangeExtension(path, ".previous.log");
        // The usual case: the whole file replaces the previous generation and the next append
        // starts a new file.
        if (new FileInfo(path).Length <= MaximumFileBytes)
        {
            File.Move(path, previous, true);
            return;
        }
        // A file already over the cap keeps only its last 2 MiB in the previous generation before
        // the original is deleted.
        using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var target = new FileStream(previous, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            source.Seek(-MaximumFileBytes, SeekOrigin.End);
            source.CopyTo(target);
        }
        File.Delete(path);
    }

    // The helper may receive exception messages from third-party components; the
    // persisted diagnostic log must never contain authentication material.
    private static string Redact(string value)
    {
        // URLs go first so tokens in query strings are gone before secret matching; then drive
        // paths up to a newline or semicolon, UNC paths, key-value secrets and bearer tokens are
        // replaced, and line breaks are flattened so one entry stays one line.
        var result = HttpsUrl.Replace(value ?? string.Empty, "<url>");
        result = Regex.Replace(result, @"[A-Z]:[\\/][^\r\n;]+", "<local-path>", RegexOptions.IgnoreCase);
        result = Regex.Replace(result, @"\\\\[^\s\r\n;]+", "<network-path>");
        result = SecretValue.Replace(result, "$1=<redacted>");
        return BearerToken.Replace(result, "Bearer <redacted>").Replace('\r', ' ').Replace('\n', ' ');
    }
}
