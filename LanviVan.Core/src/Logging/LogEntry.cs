/*
 * Turns one log record into text: a header of local timestamp, upper-case level padded to seven
 * characters and module (or "app"), joined by " | " with the message, then indented command, exit
 * code and result lines when each is set.
 */
namespace LanviVan.Core.Logging;

public sealed class LogEntry
{
    public required DateTimeOffset TimestampLocal { get; init; }

    public required LogLevel Level { get; init; }

    public required string Message { get; init; }

    public string? ModuleId { get; init; }

    public string? Command { get; init; }

    public int? ExitCode { get; init; }

    public string? Result { get; init; }

    public string ToLogLine()
    {
        var parts = new List<string>
        {
            TimestampLocal.ToString("yyyy-MM-dd HH:mm:ss.fff zzz"),
            Level.ToString().ToUpperInvariant().PadRight(7),
            ModuleId ?? "app"
        };

        var text = string.Join(" | ", parts) + " | " + Message;

        if (!string.IsNullOrWhiteSpace(Command))
            text += Environment.NewLine + "    command: " + Command;

        if (ExitCode.HasValue)
            text += Environment.NewLine + $"    exit code: {ExitCode.Value}";

        // Each line break in Result is followed by eight spaces, so a multi-line result stays
        // indented deeper than the four-space labels.
        if (!string.IsNullOrWhiteSpace(Result))
        {
            var indented = Result.Replace(Environment.NewLine, Environment.NewLine + "        ");
            text += Environment.NewLine + "    result: " + indented;
        }

        return text;
    }
}
