/*
 * Log record whose display text is rebuilt on every read from the timestamp to the millisecond,
 * the level, the category and the message.
 */
namespace JalraVel.Models;

public sealed class LogEntry
{
    public DateTime Timestamp { get; init; }
    public DemoLogLevel Level { get; init; }
    public string Category { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string Hex { get; init; } = string.Empty;

    public string DisplayText => ToDisplayText();

    public string ToDisplayText()
    {
        var text = $"{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level}] [{Category}] {Message}";
        // The hex, when present, follows the message after " | ".
        return Hex.Length == 0 ? text : text + " | " + Hex;
    }
}
