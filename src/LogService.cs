/*
 * Keeps an in-memory list of log entries, mirrors each one as a text line to a per-day file, and
 * notifies listeners through EntriesChanged. Add builds the entry under a lock, queues its text on
 * an unbounded channel and raises the event after the lock is released, while one background task
 * drains the channel into the file. File logging is optional: if the constructor cannot open the
 * file, entries stay in memory only and FileLoggingError holds the reason. Dispose completes the
 * channel and waits for pending lines to be written.
 */
using System.IO;
using System.Text;
using System.Threading.Channels;
using JalraVel.Models;

namespace JalraVel.Services;

public sealed class LogService : IDisposable
{
    /// <summary>
    /// Once the list grows past this count, the oldest MemoryTrimBatchSize entries are dropped at
    /// once, e.g. the 50,001st entry trims the list to 45,001.
    /// </summary>
    private const int MaximumInMemoryEntries = 50000;
    private const int MemoryTrimBatchSize = 5000;

    /// <summary>
    /// Guards only _entries; the channel write and the event run outside it.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<LogEntry> _entries = [];
    private readonly Channel<string>? _fileLogChannel;
    private readonly Task? _fileLogTask;
    private bool _disposed;

    public LogService(string? logDirectory = null)
    {
        try
        {
            var directory = string.IsNullOrWhiteSpace(logDirectory) ? AppContext.BaseDirectory : logDirectory;
            Directory.CreateDirectory(directory);
            // The date in the name is taken once, so a long-running process keeps writing to the
            // file named for its start day.
            LogFilePath = Path.Combine(directory, $"{DateTime.Now:yyyyMMdd}.log");
            // Append keeps earlier lines from the same day, and FileShare.ReadWrite lets other
            // processes read the file while it is open.
            var stream = new FileStream(
                LogFilePath,
                FileMode.Append,
                FileAccess.Write,
                FileShare.ReadWrite,
                bufferSize: 4096,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            // Unbounded, so TryWrite neither blocks nor drops lines while the channel is open;
            // many threads may write, only the background task reads.
            _fileLogChannel = Channel.CreateUnbounded<string>(new UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = false
            });
            _fileLogTask = Task.Run(() => WriteFileLogAsync(writer, _fileLogChannel.Reader));
        }
        catch (Exception exception)
        {
            // Any failure above disables file logging: the channel and task stay null, so Add
            // skips the file write.
            LogFilePath = null;
            FileLoggingError = $"{exception.GetType().Name}: {exception.Message}";
        }
    }

    public string? LogFilePath { get; }
    public string? FileLoggingError { get; }

    public event EventHandler<EntriesChangedEventArgs>? EntriesChanged;

    public IReadOnlyList<LogEntry> GetEntries()
    {
        lock (_gate)
        {
            // Returns a copy taken under the lock, so callers can enumerate it while other threads
            // keep adding.
            return [.. _entries];
        }
    }

    public void Debug(string category, string message, byte[]? bytes = null) => Add(DemoLogLevel.Debug, category, message, bytes);
    public void Info(string category, string message, byte[]? bytes = null) => Add(DemoLogLevel.Info, category, message, bytes);
    public void Warn(string category, string message, byte[]? bytes = null) => Add(DemoLogLevel.Warn, category, message, bytes);
    public void Error(string category, string message, byte[]? bytes = null) => Add(DemoLogLevel.Error, category, message, bytes);

    public void Add(DemoLogLevel level, string category, string message, byte[]? bytes = null)
    {
        LogEntry entry;
        lock (_gate)
        {
            entry = new LogEntry
            {
                Timestamp = DateTime.Now,
                Level = level,
                Category = category,
                Message = message,
                Hex = bytes is { Length: > 0 } ? FormatBytes(bytes) : string.Empty
            };
            _entries.Add(entry);
            if (_entries.Count > MaximumInMemoryEntries)
            {
                _entries.RemoveRange(0, MemoryTrimBatchSize);
            }
        }

        // After Dispose the channel is completed and TryWrite returns false, so later entries
        // reach memory and listeners but not the file.
        _fileLogChannel?.Writer.TryWrite(entry.DisplayText);
        // Raised on the calling thread once the lock is released.
        EntriesChanged?.Invoke(this, new EntriesChangedEventArgs { Kind = ChangeKind.Added, Entry = entry });
    }

    public void Clear()
    {
        lock (_gate)
        {
            _entries.Clear();
        }

        // Affects memory only; lines already queued or written to the file remain.
        EntriesChanged?.Invoke(this, new EntriesChangedEventArgs { Kind = ChangeKind.Cleared });
    }

    public static string FormatBytes(byte[] bytes)
    {
        // Two upper-case hex digits per byte, space-separated, e.g. {0x0A, 0xFF} becomes "0A FF".
        return string.Join(" ", bytes.Select(x => x.ToString("X2")));
    }

    public static string BuildText(IEnumerable<LogEntry> entries)
    {
        var builder = new StringBuilder();
        foreach (var entry in entries)
        {
            builder.AppendLine(entry.ToDisplayText());
        }

        return builder.ToString();
    }

    /// <summary>
    /// Writes every line already queued before a single flush, so a burst of entries costs one
    /// flush; the loop ends once the channel is completed and empty, and disposing the writer
    /// closes the file.
    /// </summary>
    private static async Task WriteFileLogAsync(StreamWriter writer, ChannelReader<string> reader)
    {
        await using var _ = writer.ConfigureAwait(false);
        await foreach (var line in reader.ReadAllAsync().ConfigureAwait(false))
        {
            await writer.WriteLineAsync(line).ConfigureAwait(false);
            while (reader.TryRead(out var queuedLine))
            {
                await writer.WriteLineAsync(queuedLine).ConfigureAwait(false);
            }

            await writer.FlushAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Blocks until the background writer finishes and ignores any exception from it; a second call
    /// returns at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _fileLogChannel?.Writer.TryComplete();
        try
        {
            _fileLogTask?.GetAwaiter().GetResult();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Entry is set for Added and left null for Cleared.
    /// </summary>
    public sealed class EntriesChangedEventArgs : EventArgs
    {
        public required ChangeKind Kind { get; init; }
        public LogEntry? Entry { get; init; }
    }

    public enum ChangeKind
    {
        Added = 0,
        Cleared = 1
    }
}
