/*
 * Appends audit entries as JSON lines to audit.jsonl in the given directory, each stamped with the
 * current UTC time and an optional device and IP. A lock serializes writers, and rotation keeps at
 * most one older file.
 */
using System.Text.Json;

namespace RemotePC;

public sealed class AuditLog
{
    private readonly string directory;
    private readonly object gate = new();

    public AuditLog(string directory)
    {
        this.directory = directory;
    }

    public void Write(string action, string? device = null, string? ip = null)
    {
        lock (gate)
        {
            System.IO.Directory.CreateDirectory(directory);
            var file = Path.Combine(directory, "audit.jsonl");
            // Once the log passes 5,000,000 bytes it is renamed to audit.jsonl.previous, replacing
            // any earlier one, so the next write starts a fresh file.
            if (File.Exists(file) && new FileInfo(file).Length > 5_000_000)
                File.Move(file, file + ".previous", true);
            File.AppendAllText(file, JsonSerializer.Serialize(new { time = DateTimeOffset.UtcNow, action, device, ip }) + Environment.NewLine);
        }
    }
}
