namespace RemotePC;

/// <summary>
/// Tracks whether the host already holds what the local clipboard holds, by the Windows clipboard
/// sequence number: the one last pasted to the host, or the one current when a copy was made on the
/// host. Revision counts those remote copies and resets, so a paste that finishes after one of
/// them does not record a stale sequence.
/// </summary>
internal sealed class ViewerClipboardState
{
    private uint? known;

    [DllImport("user32.dll")]
    internal static extern uint GetClipboardSequenceNumber();

    internal long Revision { get; private set; }

    /// <summary>
    /// A copy or cut on the host replaces the host's clipboard; until the local clipboard changes,
    /// Ctrl+V should paste that remote copy.
    /// </summary>
    internal void RemoteCopy(uint sequence)
    {
        known = sequence;
        Revision++;
    }

    internal bool NeedsTransfer(uint sequence) => known != sequence;

    internal void Delivered(uint sequence, long revision)
    {
        if (revision == Revision) known = sequence;
    }

    /// <summary>A new connection may reach a restarted host, so its clipboard is unknown.</summary>
    internal void Reset()
    {
        known = null;
        Revision++;
    }
}
