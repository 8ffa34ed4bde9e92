/*
 * Appends sanitized text records to one log file per local day and prunes files beyond a fixed
 * retention window. Log and LogDiagnostic each filter by minimum level, then pass a formatting
 * callback to Write. Write stamps the time, picks the file, and does the append and cleanup under
 * a lock. That lock is shared by every logger in the process that targets the same directory.
 * Across processes only the file sharing mode coordinates writers.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace AgentDashboard.Bootstrap.Diagnostics;

public sealed partial class BootstrapLogger
{
    /// <summary>
    /// Today plus 30 earlier days are kept: expiration is today minus 30, so a file 30 days old
    /// stays and one 31 days old is deleted.
    /// </summary>
    private const int RetainedDailyLogCount = 31;
    /// <summary>
    /// Static so separate logger instances share locks. Keyed case-insensitively by full path so
    /// differently cased spellings of one directory map to one lock.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> DirectoryLocks =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly BootstrapLoggingOptions _options;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Injected so deletion can be replaced through the internal constructor; the public
    /// constructor uses File.Delete.
    /// </summary>
    private readonly Action<string> _deleteFile;

    public BootstrapLogger(BootstrapLoggingOptions options, TimeProvider? timeProvider = null)
        : this(options, timeProvider ?? TimeProvider.System, file => File.Delete(file))
    {
    }

    internal BootstrapLogger(BootstrapLoggingOptions options, TimeProvider timeProvider, Action<string> deleteFile)
    {
        _options = options;
        _timeProvider = timeProvider;
        _deleteFile = deleteFile;
    }

    public static BootstrapLogger CreateDefault() =>
        new(new BootstrapLoggingOptions
        {
            LogDirectory = GetDefaultLogDirectory(),
            MinimumLevel = BootstrapLogLevel.Warning
        });

    public BootstrapLoggingOptions Options => _options;

    public void Log(BootstrapLogLevel level, string message, Exception? exception = null)
    {
        // Filtering relies on the numeric order of the level enum.
        if (level < _options.MinimumLevel)
        {
            return;
        }

        Write(builder =>
        {
            // Each record is one line of timestamp, bracketed level and message; exception message
            // and stack trace, when present, follow on their own lines.
            builder.Append(" [").Append(level).Append("] ");
            builder.AppendLine(BootstrapLogSanitizer.Sanitize(message));
            if (exception is not null)
            {
                builder.AppendLine(BootstrapLogSanitizer.Sanitize(exception.Message));
                if (!string.IsNullOrWhiteSpace(exception.StackTrace))
                {
                    builder.AppendLine(BootstrapLogSanitizer.Sanitize(exception.StackTrace));
                }
            }
        });
    }

    public void LogDiagnostic(AgentDashboard.Diagnostics.AppDiagnosticEvent diagnosticEvent)
    {
        // Every severity other than Information and Warning maps to Error, and the minimum-level
        // filter applies to the mapped level.
        var level = diagnosticEvent.Severity switch
        {
            AgentDashboard.Diagnostics.AppErrorSeverity.Information => BootstrapLogLevel.Information,
            AgentDashboard.Diagnostics.AppErrorSeverity.Warning => BootstrapLogLevel.Warning,
            _ => BootstrapLogLevel.Error
        };
        if (level < _options.MinimumLevel)
        {
            return;
        }

        Write(builder =>
        {
            builder.Append(" [").Append(level).Append("] ");
            // These fixed fields are written unsanitized; only context values, the safe message
            // and exception text pass through the sanitizer.
            builder.Append($"code={diagnosticEvent.Code}");
            builder.Append($" category={diagnosticEvent.Category}");
            builder.Append($" operation={diagnosticEvent.Operation}");
            builder.Append($" stage={diagnosticEvent.Stage}");
            builder.Append($" impact={diagnosticEvent.Impact}");
            builder.Append($" correlation={diagnosticEvent.CorrelationId}");
            if (diagnosticEvent.DashboardId is int dashboardId)
            {
                builder.Append($" dashboardId={dashboardId}");
            }

            if (!string.IsNullOrWhiteSpace(diagnosticEvent.Outcome))
            {
                builder.Append($" outcome={diagnosticEvent.Outcome}");
            }

            if (diagnosticEvent.Context is not null)
            {
                // Ordinal key order makes the same context print identically every time; entries
                // with blank values are left out.
                foreach (var (key, value) in diagnosticEvent.Context.OrderBy(entry => entry.Key, StringComparer.Ordinal))
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        builder.Append($" {key}={BootstrapLogSanitizer.Sanitize(value)}");
                    }
                }
            }

            builder.Append(" message=").AppendLine(BootstrapLogSanitizer.Sanitize(diagnosticEvent.SafeMessage));
            if (diagnosticEvent.Exception is not null)
            {
                builder.AppendLine(BootstrapLogSanitizer.Sanitize(diagnosticEvent.Exception.Message));
                if (!string.IsNullOrWhiteSpace(diagnosticEvent.Exception.StackTrace))
                {
                    builder.AppendLine(BootstrapLogSanitizer.Sanitize(diagnosticEvent.Exception.StackTrace));
                }
            }
        });
    }

    /// <summary>
    /// Appends one record, opened by its local timestamp, to the day's file and then removes the
    /// files past retention, both under the directory's lock.
    /// </summary>
    private void Write(Action<StringBuilder> appendRecord)
    {
        // One timestamp feeds both the record header and the file name, so a record written around
        // midnight lands in the file of the date it shows.
        var now = _timeProvider.GetLocalNow();
        var builder = new StringBuilder(now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture));
        appendRecord(builder);

        // Normalizing to a full path lets relative and absolute spellings share a lock and lets
        // cleanup recognize the active file.
        var directory = Path.GetFullPath(_options.LogDirectory);
        // The file name is bootstrap- followed by the eight-digit local date and .log.
        var path = Path.Combine(directory, "bootstrap-" + now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
        lock (DirectoryLocks.GetOrAdd(directory, _ => new object()))
        {
            // Creating the directory inside the lock does nothing when it already exists and
            // recreates it if it was removed.
            Directory.CreateDirectory(directory);
            AppendShared(path, builder.ToString());
            // Cleanup runs after every write. Errors from creating the directory or appending are
            // not caught here, so they reach the caller of Log.
            CleanupExpiredLogs(directory, now.Date, path);
        }
    }

    private static void AppendShared(string path, string contents)
    {
        // Append creates the file when missing, and ReadWrite sharing lets other processes read or
        // write it while this record is written.
        using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        using var writer = new StreamWriter(stream);
        writer.Write(contents);
    }

    private void CleanupExpiredLogs(string directory, DateTime localDate, string activePath)
    {
        var expirationDate = localDate.AddDays(-(RetainedDailyLogCount - 1));

        foreach (var file in Directory.EnumerateFiles(directory, "bootstrap-*.log", SearchOption.TopDirectoryOnly))
        {
            var path = Path.GetFullPath(file);
            if (string.Equals(path, activePath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var name = Path.GetFileNameWithoutExtension(path);
            // A file is left alone if its name does not start with bootstrap- in exact case, or if
            // the rest is not an exact yyyyMMdd date. So is a file dated on or after the
            // expiration date.
            if (!name.StartsWith("bootstrap-", StringComparison.Ordinal) ||
                !DateTime.TryParseExact(
                    name["bootstrap-".Length..],
                    "yyyyMMdd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var fileDate) ||
                fileDate >= expirationDate)
            {
                continue;
            }

            try
            {
                // Only I/O, access and security failures are swallowed; any other exception from
                // deletion propagates out of Write.
                _deleteFile(path);
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // Cleanup must never prevent diagnostics from being recorded.
            }
        }
    }

    /// <summary>
    /// Builds LocalApplicationData\Company\Product\Logs from the entry assembly's attributes, using
    /// the executing assembly when there is no entry assembly. Fixed names fill in for a missing
    /// attribute, but an empty attribute value is used as is.
    /// </summary>
    public static string GetDefaultLogDirectory()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var company = assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
        var product = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;

        return Path.Combine(
            localAppData,
            company ?? "Elribex",
            product ?? "AgentDashboard",
            "Logs");
    }
}

/// <summary>
/// LogDirectory may be relative; Write resolves it against the current directory on every call.
/// </summary>
public sealed class BootstrapLoggingOptions
{
    public required string LogDirectory { get; init; }

    // Records below the configured threshold are not written.
    public BootstrapLogLevel MinimumLevel { get; init; } = BootstrapLogLevel.Warning;
}
