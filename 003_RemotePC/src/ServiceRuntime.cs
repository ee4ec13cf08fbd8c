namespace RemotePC;

/// <summary>
/// The Windows service "RemotePCHost" (started as "ValnoZa.exe --service", running as LocalSystem).
/// Its data folder is the one the Host setup creates and migrates from ProgramData\RemotePC-Service.
/// </summary>
internal static partial class ServiceRuntime
{
    internal static string DataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValnoZa-Service");

    /// <summary>
    /// Placeholder for the service start (the service issue fills it: data folder, licence, storage,
    /// Access, updates, files, HTTPS API, control and chat pipes, health file).
    /// </summary>
    internal static void Run(string[] args) => throw new NotImplementedException("ServiceRuntime.Run: to be filled in the service issue.");
}
