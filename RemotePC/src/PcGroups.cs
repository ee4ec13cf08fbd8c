namespace RemotePC;

/// <summary>A user-owned grouping preference.</summary>
internal sealed record PcGroup(string Id, string Name, bool Collapsed = false);

/// <summary>Local dashboard organization.</summary>
internal sealed record PcOrganization
{
    /// <summary>
    /// Group definitions; Membership values refer to their Id.
    /// </summary>
    public List<PcGroup> Groups { get; init; } = [];
    /// <summary>
    /// Dashboard ordering of computers.
    /// </summary>
    public List<string> Order { get; init; } = [];
    /// <summary>SavedPc Id → PcGroup Id.</summary>
    public Dictionary<string, string> Membership { get; init; } = [];
}
