/*
 * Writes timestamped communication log lines to a daily UTF-8 file in a Log folder under the
 * application base directory, and raises LogChanged once for each line written. State held per
 * async flow in AsyncLocal fields shapes each line: a nested source label set by BeginScope, a
 * suppression depth that drops lines, and a deferred buffer that holds lines until its scope's
 * Flush appends them. File writes, and the pruning of files past the retention period, happen
 * under a single lock, and events are raised after that lock is released.
 */
using System.Diagnostics;
using System.Text;

namespace Inverter.Core.Diagnostics;

public static class CommunicationLogService
{
    /// <summary>
    /// A file is deleted when the date in its name is earlier than today minus 30 days; the file
    /// dated exactly 30 days back is kept.
    /// </summary>
    private const int RetentionDays = 30;
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Each async flow sees its own value here, and async calls it starts inherit that value; a
    /// change made in a child flow does not reach its caller.
    /// </summary>
    private static readonly System.Threading.AsyncLocal<string?> CurrentSource = new();
    private static readonly System.Threading.AsyncLocal<int> SuppressionDepth = new();
    private static readonly System.Threading.AsyncLocal<DeferredLogBuffer?> CurrentDeferredLogBuffer = new();
    /// <summary>
    /// Emitting the identifier makes GetPreamble return the byte order mark that starts each new
    /// file.
    /// </summary>
    private static readonly Encoding LogEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);

    /// <summary>
    /// Raised with a null sender.
    /// </summary>
    public static event EventHandler<CommunicationLogChangedEventArgs>? LogChanged;

    public static string LogFilePath
    {
        get
        {
            var directory = GetLogDirectory();
            // Recomputed on each access from the local date, so writes made after midnight go to a
            // new file.
            var fileName = $"communication-{DateTime.Now:yyyyMMdd}.log";
            return Path.Combine(directory, fileName);
        }
    }

    public static string LogDirectory
        => GetLogDirectory();

    public static IDisposable BeginScope(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return NoopDisposable.Instance;
        }

        var previousSource = CurrentSource.Value;
        // Scopes nest: an outer "A" and an inner "B" give the label "A / B", and disposing the
        // inner scope restores "A".
        CurrentSource.Value = string.IsNullOrWhiteSpace(previousSource)
            ? source
            : $"{previousSource} / {source}";

        // The scope restores the source it captured here, rather than stripping its own segment.
        return new LogScope(previousSource);
    }

    public static IDisposable SuppressCurrentAsyncLogs()
    {
        // This is a depth counter, so suppressions nest, and lines resume only after every open
        // suppression scope is disposed.
        SuppressionDepth.Value += 1;
        return new LogSuppressionScope();
    }

    public static IDeferredCommunicationLogScope DeferCurrentAsyncLogs()
    {
        // The outer buffer is restored on Dispose. The inner buffer's lines are not merged into
        // it: Flush writes them straight to the file even while an outer deferral is active, and
        // Dispose alone never writes them.
        var previousBuffer = CurrentDeferredLogBuffer.Value;
        var buffer = new DeferredLogBuffer();
        CurrentDeferredLogBuffer.Value = buffer;
        return new DeferredCommunicationLogScope(buffer, previousBuffer);
    }

    /// <summary>
    /// Calls are removed at compile time from callers built without the DEBUG symbol, and their
    /// arguments are not evaluated.
    /// </summary>
    [Conditional("DEBUG")]
    public static void WriteFrame(string direction, string endpoint, string protocol, byte[] data)
    {
        // Bytes 0x01 and 0xA3 are logged as "01 A3".
        WriteLine(direction, endpoint, protocol, ToHex(data));

        // After a frame whose direction matches this exact literal (ordinal comparison), a blank
        // line is written to separate exchanges.
        if (string.Equals(direction, "应答帧：", StringComparison.Ordinal))
        {
            WriteBlankLine();
        }
    }

    [Conditional("DEBUG")]
    public static void WriteText(string level, string endpoint, string protocol, string message)
        => WriteLine(level, endpoint, protocol, message);

    [Conditional("DEBUG")]
    public static void Clear()
    {
        // Truncates today's file and prunes old files under the lock, then raises a cleared event
        // with an empty line outside the lock.
        lock (SyncRoot)
        {
            var directory = LogDirectory;
            Directory.CreateDirectory(directory);
            CleanupExpiredLogs(directory);
            File.WriteAllText(LogFilePath, string.Empty, LogEncoding);
        }

        RaiseLogChanged(string.Empty, isCleared: true);
    }

    /// <summary>
    /// Formats "time | level | endpoint | protocol | scope | message"; suppressed flows write
    /// nothing, and a deferred flow keeps the line in its buffer until Flush.
    /// </summary>
    private static void WriteLine(string level, string endpoint, string protocol, string message)
    {
        // Suppression is checked before anything is formatted, so suppressed calls cost little.
        if (SuppressionDepth.Value > 0)
        {
            return;
        }

        // With no active scope, "-" keeps the column count fixed.
        var source = string.IsNullOrWhiteSpace(CurrentSource.Value) ? "-" : CurrentSource.Value;
        AppendOrDefer($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} | {level} | {endpoint} | {protocol} | {source} | {message}");
    }

    private static void WriteBlankLine()
    {
        if (SuppressionDepth.Value == 0)
        {
            AppendOrDefer(string.Empty);
        }
    }

    private static void AppendOrDefer(string line)
    {
        // A deferred line raises no event until its buffer is flushed.
        if (CurrentDeferredLogBuffer.Value is { } buffer)
        {
            buffer.Add(line);
            return;
        }

        AppendLines([line]);
    }

    private static void AppendLines(IReadOnlyList<string> lines)
    {
        if (lines.Count == 0)
        {
            return;
        }

        // The file-creation check and the append share one lock, so two threads cannot both create
        // the file and write its byte order mark twice.
        lock (SyncRoot)
        {
            EnsureLogFileCreatedWithEncoding();
            File.AppendAllLines(LogFilePath, lines, LogEncoding);
        }

        // Events are raised after the lock is released, in the order the lines were written.
        foreach (var line in lines)
        {
            RaiseLogChanged(line);
        }
    }

    /// <summary>
    /// Called under SyncRoot. A new daily file starts with the byte order mark, and its creation
    /// is when files past the retention period are pruned.
    /// </summary>
    private static void EnsureLogFileCreatedWithEncoding()
    {
        var path = LogFilePath;
        if (File.Exists(path))
        {
            return;
        }

        var directory = LogDirectory;
        Directory.CreateDirectory(directory);
        CleanupExpiredLogs(directory);
        // The file starts non-empty, so appends with this encoding do not add a second byte order
        // mark.
        File.WriteAllBytes(path, LogEncoding.GetPreamble());
    }

    private static void RaiseLogChanged(string line, bool isCleared = false)
        => LogChanged?.Invoke(null, new CommunicationLogChangedEventArgs(line, isCleared));

    private static string GetLogDirectory()
        => Path.Combine(AppContext.BaseDirectory, "Log");

    private static void CleanupExpiredLogs(string directory)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }

        var cutoffDate = DateTime.Today.AddDays(-RetentionDays);
        foreach (var filePath in Directory.EnumerateFiles(directory, "communication-*.log"))
        {
            var fileName = Path.GetFileNameWithoutExtension(filePath);
            const string prefix = "communication-";

            // Names whose suffix is not a yyyyMMdd date fail to parse and are left alone.
            var datePart = fileName[prefix.Length..];
            if (!DateTime.TryParseExact(datePart, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out var logDate))
            {
                continue;
            }

            if (logDate >= cutoffDate)
            {
                continue;
            }

            try
            {
                File.Delete(filePath);
            }
            catch
            {
                // Ignore cleanup failures and keep logging available.
            }
        }
    }

    /// <summary>
    /// A null or empty array yields an empty message.
    /// </summary>
    private static string ToHex(byte[]? data)
        => data is null || data.Length == 0
            ? string.Empty
            : BitConverter.ToString(data).Replace('-', ' ');

    private sealed class LogScope : IDisposable
    {
        private readonly string? _previousSource;
        private int _disposed;

        public LogScope(string? previousSource)
        {
            _previousSource = previousSource;
        }

        public void Dispose()
        {
            // Interlocked makes Dispose idempotent, so a second call does not restore the source
            // again.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                CurrentSource.Value = _previousSource;
            }
        }
    }

    private sealed class LogSuppressionScope : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                // Clamped at zero.
                CommunicationLogService.SuppressionDepth.Value = Math.Max(0, CommunicationLogService.SuppressionDepth.Value - 1);
            }
        }
    }

    private sealed class DeferredCommunicationLogScope : IDeferredCommunicationLogScope
    {
        private readonly DeferredLogBuffer _buffer;
        private readonly DeferredLogBuffer? _previousBuffer;
        private int _disposed;
        private int _flushed;

        public DeferredCommunicationLogScope(DeferredLogBuffer buffer, DeferredLogBuffer? previousBuffer)
        {
            _buffer = buffer;
            _previousBuffer = previousBuffer;
        }

        public void Flush()
        {
            // Only the first call drains the buffer; lines buffered after it are not written by
            // this scope.
            if (Interlocked.Exchange(ref _flushed, 1) != 0)
            {
                return;
            }

            CommunicationLogService.AppendLines(_buffer.Drain());
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                // Dispose does not flush.
                CurrentDeferredLogBuffer.Value = _previousBuffer;
            }
        }
    }

    private sealed class DeferredLogBuffer
    {
        /// <summary>
        /// Child flows inherit a reference to the same buffer, so concurrent tasks can add lines at
        /// once; hence the lock.
        /// </summary>
        private readonly object _syncRoot = new();
        private readonly List<string> _lines = [];

        public void Add(string line)
        {
            lock (_syncRoot)
            {
                _lines.Add(line);
            }
        }

        public IReadOnlyList<string> Drain()
        {
            lock (_syncRoot)
            {
                if (_lines.Count == 0)
                {
                    // An empty drain makes AppendLines return early, without creating the file or
                    // raising events.
                    return Array.Empty<string>();
                }

                var result = _lines.ToArray();
                _lines.Clear();
                return result;
            }
        }
    }

    private sealed class NoopDisposable : IDisposable
    {
        public static NoopDisposable Instance { get; } = new();

        public void Dispose()
        {
        }
    }

    public interface IDeferredCommunicationLogScope : IDisposable
    {
        void Flush();
    }
}
