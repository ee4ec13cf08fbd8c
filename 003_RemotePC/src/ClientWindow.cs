namespace RemotePC;

/// <summary>
/// TO BE FILLED (viewer issue): the Viewer's main window — saved PCs, pairing through
/// ShortPairClient, reachability through the check delegate, and the result of a Viewer update
/// (updateResult is the job id passed with --viewer-update-result). Only the constructor exists so
/// far, so the start-up modes and the update self-test compile.
/// </summary>
internal sealed class ClientWindow : Form
{
    internal ClientWindow(string profileDirectory, Func<SavedPc, CancellationToken, Task<PcReachability>> check, string? updateResult)
    {
        Text = "ValnoZa Viewer";
        Icon = AppBranding.Icon;
    }
}
