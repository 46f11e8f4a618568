/*
 * Tests LogService's in-memory entries, change events and text formatting. It also checks that
 * disposing the service writes each entry logged before Dispose to a per-day file in its folder.
 */
using JalraVel.Models;
using JalraVel.Services;

namespace JalraVel.Tests;

public sealed class LogServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("jalravel-log-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Add_KeepsEntriesAndRaisesEvents_ClearEmptiesThem()
    {
        using var log = new LogService(_folder);
        var events = new List<LogService.EntriesChangedEventArgs>();
        log.EntriesChanged += (_, e) => events.Add(e);

        log.Info("SYSTEM", "hello");
        // A non-empty byte array is appended to the display text as space-separated hex after a
        // pipe; an empty array adds nothing, as the third entry shows.
        log.Debug("TX", "sent", [0x0F, 0xA0]);
        log.Warn("RX", "empty", []);

        var entries = log.GetEntries();
        Assert.Equal(3, entries.Count);
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \[Debug\] \[TX\] sent \| 0F A0$", entries[1].DisplayText);
        Assert.EndsWith("[Warn] [RX] empty", entries[2].ToDisplayText());
        Assert.All(events, e => Assert.Equal(LogService.ChangeKind.Added, e.Kind));
        Assert.Same(entries[0], events[0].Entry);
        Assert.Equal(
            entries[0].ToDisplayText() + Environment.NewLine + entries[1].ToDisplayText() + Environment.NewLine,
            LogService.BuildText(entries.Take(2)));

        log.Clear();

        Assert.Empty(log.GetEntries());
        // Clear raises one more event, with kind Cleared and no entry.
        Assert.Equal(LogService.ChangeKind.Cleared, events[^1].Kind);
        Assert.Null(events[^1].Entry);
    }

    [Fact]
    public void Dispose_WritesEveryLineToTheDayFile()
    {
        var log = new LogService(_folder);
        log.Info("SYSTEM", "first");
        log.Error("SYSTEM", "second", [0x01]);
        log.Dispose();
        // Logging after Dispose must not throw and must not reach the file.
        log.Info("SYSTEM", "after dispose");

        // The file is named from the local date as yyyyMMdd.log inside the folder.
        Assert.Equal(Path.Combine(_folder, $"{DateTime.Now:yyyyMMdd}.log"), log.LogFilePath);
        var lines = File.ReadAllLines(log.LogFilePath!);
        // Only the two lines logged before Dispose are written.
        Assert.Equal(2, lines.Length);
        Assert.EndsWith("[Error] [SYSTEM] second | 01", lines[1]);
    }
}
