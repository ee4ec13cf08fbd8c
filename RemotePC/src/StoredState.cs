/*
 * Holds the persisted configuration: the server certificate, an optional browser authority, known
 * devices with hashed tokens and expiry, and three boolean settings.
 */
namespace RemotePC;

public sealed record Device(string Id, string Name, string TokenHash, DateTimeOffset? Expires)
{
    /// <summary>
    /// A null expiry never expires; at exactly the Expires instant the device is no longer
    /// authorized.
    /// </summary>
    public bool AuthorizedAt(DateTimeOffset time) => Expires is null || Expires > time;
}

public sealed class StoredState
{
    public string Certificate { get; set; } = "";
    public string? BrowserAuthority { get; set; }
    public List<Device> Devices { get; set; } = [];
    public bool StartWithWindows { get; set; }
    public bool ResumeAccess { get; set; }
    public bool AllowRemoteUpdates { get; set; }
}
