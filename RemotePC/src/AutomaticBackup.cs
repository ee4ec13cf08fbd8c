/*
 * Records for automatic backup: a settings snapshot, a history entry pairing a file name with a
 * hash, and a versioned state with stream id, password, last content hash and history.
 */
using System.Text.Json;

namespace RemotePC;

internal sealed record AutomaticBackupSettings(
    bool Enabled,
    string Folder,
    int KeepCopies,
    bool HasPassword,
    DateTimeOffset? LastSuccess);

internal sealed record AutomaticBackupFile(string Name, string Hash);

internal sealed record AutomaticBackupState(
    int Version,
    bool Enabled,
    string Folder,
    int KeepCopies,
    string StreamId,
    string Password,
    string? LastContentHash,
    DateTimeOffset? LastSuccess,
    List<AutomaticBackupFile> History);
