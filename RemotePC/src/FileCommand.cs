namespace RemotePC;

/// <summary>One file command for the agent. Keeps the field names the dashboard contract depends on.</summary>
internal sealed record FileCommand(string Operation, string? Id = null, string? Name = null, long Length = 0, long Offset = 0, byte[]? Data = null, string? Sha256 = null, string? Folder = null);

/// <summary>One file in a listing reply. Length is the file's size in bytes.</summary>
internal sealed record RemoteFile(string Name, long Length);

/// <summary>One directory in a listing reply. Path is the path the next read should pass as Folder.</summary>
internal sealed record RemoteFolder(string Name, string Path);

/// <summary>One reply to a file command. Keeps every field name the dashboard depends on.</summary>
internal sealed record FileReply(string? Id = null, string? Name = null, long Length = 0, byte[]? Data = null, string? Sha256 = null, RemoteFile[]? Files = null, string? Folder = null, RemoteFolder[]? Folders = null, RemoteFolder[]? Locations = null, string? Parent = null, bool Truncated = false);
