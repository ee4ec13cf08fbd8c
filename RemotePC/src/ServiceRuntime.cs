namespace RemotePC;

/// <summary>
/// The Windows service "RemotePCHost" (started as "ValnoZa.exe --service", running as LocalSystem).
/// Its data folder is the one the Host setup creates and migrates from ProgramData\RemotePC-Service.
/// </summary>
internal static class ServiceRuntime
{
    internal static string DataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValnoZa-Service");

    /// <summary>
    /// Creates the Host's parts in order, serves the HTTPS API and the two local pipes until the
    /// service manager stops it, then stops them in reverse order.
    /// </summary>
    internal static void Run(string[] args)
    {
        var directory = DataDirectory;
        Directory.CreateDirectory(directory);
        var audit = new AuditLog(directory);
        HostLicenseRuntime.Initialize(directory);
        var storage = new Storage(directory);
        var (desktop, video, audio) = SessionDesktop.Create();
        using var access = new Access(storage, audit, desktop, null, audio, video);
        RestoreAccess(storage, access);
        var updates = HostUpdates.Create();
        var transfer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "ValnoZa");
        using var files = new FileExchangeStore(transfer, [new(L.T("Transfer ValnoZa"), transfer),
            .. DriveInfo.GetDrives().Where(d => d.DriveType is DriveType.Fixed or DriveType.Removable).Select(d => new RemoteFolder(d.Name, d.RootDirectory.FullName))]);
        var app = HostApi.Build(access, updates, files);
        using var stop = new CancellationTokenSource();
        var pipes = Task.WhenAll(new LocalServiceControl(access, audit).Serve(stop.Token), HostChatServer.Serve(access, stop.Token));
        // The health file names this process only once the API listens, which is what the updater
        // waits for after a swap.
        app.Lifetime.ApplicationStarted.Register(UpdateInstaller.WriteHealth);
        try { app.Run(); }
        finally { stop.Cancel(); try { pipes.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { } }
    }

    /// <summary>
    /// The service starts with Windows, so the console's "including after restart" choice applies at
    /// every start. Without a valid licence access stays off and the console shows the licence message.
    /// </summary>
    internal static void RestoreAccess(Storage storage, Access access)
    {
        storage.State.StartWithWindows = true;
        try { access.RestoreAfterLogin(); }
        catch (AccessException) { }
    }
}
