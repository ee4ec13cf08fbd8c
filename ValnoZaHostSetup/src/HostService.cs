/*
 * Inspects, validates, creates, reconfigures, starts, stops and deletes the Windows service named
 * RemotePCHost through advapi32 P/Invoke. Every public operation opens its own Service Control
 * Manager connection and service handle, wrapping both in Handle so they close on exit. Read
 * captures the current configuration as a ServiceState, which Validate checks before Set writes a
 * new one. Stop, Start and Delete also block until the service reaches the target state, and throw
 * after 30 seconds.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ValnoZa.Viewer.Setup;

/// <summary>
/// Running is true only when the service reported the running state (4) at read time; Read never
/// builds one in a transitional state.
/// </summary>
sealed record ServiceState(string BinaryPath, uint StartType, uint ErrorControl, string DisplayName, string Account, string[] Dependencies, bool Running);

static class HostService
{
    internal const string Name = "RemotePCHost";
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern nint OpenSCManager(string machine, string database, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern nint OpenService(nint manager, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool CloseServiceHandle(nint handle);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool QueryServiceConfig(nint service, nint config, uint size, out uint needed);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool QueryServiceStatus(nint service, out ServiceStatus status);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool ControlService(nint service, uint control, out ServiceStatus status);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool StartService(nint service, uint count, nint args);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool DeleteService(nint service);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern nint CreateService(nint manager, string name, string display, uint access, uint type, uint start, uint error, string path, string? group, nint tag, string? deps, string? account, string? password);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool ChangeServiceConfig(nint service, uint type, uint start, uint error, string path, string? group, nint tag, string? deps, string? account, string? password, string? display);
    /// <summary>
    /// The quotes keep a path that contains spaces as a single token, and the result is compared
    /// verbatim against the stored binary path.
    /// </summary>
    internal static string Command(string executable) => "\"" + executable + "\" --service";
    internal static void Validate(ServiceState? state, params string[] executables)
    {
        // A null state passes. An existing service must run one of the given executables with
        // --service as LocalSystem, with no dependencies, and start automatically (2) or on demand
        // (3).
        if (state is not null && (!executables.Select(Command).Contains(state.BinaryPath, StringComparer.OrdinalIgnoreCase) || state.Account is not ("LocalSystem" or "NT AUTHORITY\\SYSTEM") || state.Dependencies.Length != 0 || state.StartType is not (2 or 3)))
            throw new IOException("Existing RemotePCHost configuration is not owned/compatible; no takeover allowed.");
    }
    internal static ServiceState? Read()
    {
        using Handle manager = Manager(1);
        using Handle? service = Open(manager, 5, true);
        if (service is null) return null;
        // The first call passes a zero-size buffer, so it is expected to fail with
        // ERROR_INSUFFICIENT_BUFFER (122) and report the size it needs in needed.
        QueryServiceConfig(service.Value, 0, 0, out uint needed);
        if (Marshal.GetLastWin32Error() != 122 || needed == 0) Fail();
        nint memory = Marshal.AllocHGlobal(checked((int)needed));
        try
        {
            if (!QueryServiceConfig(service.Value, memory, needed, out _)) Fail();
            var config = Marshal.PtrToStructure<Config>(memory);
            // Type 0x10 is a service that runs in its own process, and any non-empty load order
            // group is rejected.
            if (config.Type != 0x10 || (config.LoadGroup != 0 && !string.IsNullOrEmpty(Marshal.PtrToStringUni(config.LoadGroup)))) throw new IOException("Unsupported Host service type/group.");
            var dependencies = new List<string>();
            // Dependencies is a list of strings, each ending in a NUL and the whole list ending in
            // an extra NUL. For "Tcpip\0\0", the pointer advances (5+1)*2 = 12 bytes, reads 0 and
            // stops.
            for (var pointer = config.Dependencies; pointer != 0 && Marshal.ReadInt16(pointer) != 0; )
            {
                var dependency = Marshal.PtrToStringUni(pointer)!;
                dependencies.Add(dependency);
                pointer += (dependency.Length + 1) * 2;
            }
            var status = Status(service.Value);
            // Only stopped (1) or running (4) is accepted, so callers never act on a service that
            // is starting or stopping.
            if (status.State is not (1 or 4))
                throw new IOException("Host service is transitioning; retry only after it settles.");
            return new(Marshal.PtrToStringUni(config.Path)!, config.Start, config.Error, Marshal.PtrToStringUni(config.Display)!, Marshal.PtrToStringUni(config.Account)!, [.. dependencies], status.State == 4);
        }
        finally { Marshal.FreeHGlobal(memory); }
    }
    /// <summary>
    /// Does nothing when the service is missing or already stopped. Access 0x24 is stop plus query
    /// status.
    /// </summary>
    internal static void Stop()
    {
        using Handle manager = Manager(1);
        using Handle? service = Open(manager, 0x24, true);
        if (service is null || Status(service.Value).State == 1) return;
        // ERROR_SERVICE_NOT_ACTIVE (1062) means it stopped on its own in the meantime, so waiting
        // still works.
        if (!ControlService(service.Value, 1, out _) && Marshal.GetLastWin32Error() != 1062) Fail();
        Wait(service.Value, 1);
    }
    /// <summary>
    /// The service must exist, because a missing service makes the Handle constructor throw.
    /// ERROR_SERVICE_ALREADY_RUNNING (1056) is tolerated in the same way as in Stop.
    /// </summary>
    internal static void Start()
    {
        using Handle manager = Manager(1);
        using Handle service = Open(manager, 0x14, false)!;
        if (Status(service.Value).State == 4) return;
        if (!StartService(service.Value, 0, 0) && Marshal.GetLastWin32Error() != 1056) Fail();
        Wait(service.Value, 4);
    }
    internal static void Set(string executable, ServiceState? original)
    {
        using Handle manager = Manager(1 | 2);
        if (original is null)
        {
            // The handle is opened only so that a zero result throws through Handle and the new
            // handle is closed right away. The service starts automatically (2) with normal error
            // control (1).
            using var created = new Handle(CreateService(manager.Value, Name, "ValnoZa Host - acces remote autorizat", 0xF01FF, 16, 2, 1, Command(executable), null, 0, null, "LocalSystem", null));
            return;
        }
        using var service = Open(manager, 2, false)!;
        // uint.MaxValue means no change for type, start and error control, so only the binary path
        // is rewritten.
        if (!ChangeServiceConfig(service.Value, uint.MaxValue, uint.MaxValue, uint.MaxValue, Command(executable), null, 0, null, null, null, null)) Fail();
    }
    internal static void Delete()
    {
        using Handle manager = Manager(1);
        // The inner block closes the service handle before polling, because a service marked for
        // deletion is not removed while handles to it stay open.
        using (var service = Open(manager, 0x10000, true))
        {
            if (service is null) return;
            if (!DeleteService(service.Value) && Marshal.GetLastWin32Error() != 1072) Fail();
        }
        var stopwatch = Stopwatch.StartNew();
        while (true)
        {
            var reopened = OpenService(manager.Value, Name, 1);
            var error = Marshal.GetLastWin32Error();
            // ERROR_SERVICE_DOES_NOT_EXIST (1060) means deletion has finished.
            // ERROR_SERVICE_MARKED_FOR_DELETE (1072), or a handle that opens, means it is still
            // pending, and any other error throws.
            if (reopened == 0 && error == 1060) return;
            if (reopened != 0) CloseServiceHandle(reopened);
            else if (error != 1072) throw new Win32Exception(error);
            if (stopwatch.Elapsed > TimeSpan.FromSeconds(30)) throw new IOException("Host service deletion is pending; recovery must finish before another operation.");
            Thread.Sleep(100);
        }
    }
    /// <summary>
    /// Polls every 100 ms. A service that settles in a different state, such as a failed start
    /// ending stopped, keeps polling until the timeout.
    /// </summary>
    static void Wait(nint service, uint desired)
    {
        var stopwatch = Stopwatch.StartNew();
        while (Status(service).State != desired)
        {
            if (stopwatch.Elapsed > TimeSpan.FromSeconds(30)) throw new IOException("Host service transition timed out.");
            Thread.Sleep(100);
        }
    }
    static ServiceStatus Status(nint service)
    {
        if (!QueryServiceStatus(service, out var status)) Fail();
        return status;
    }
    static Handle Manager(uint access) => new(OpenSCManager(null!, null!, access));
    /// <summary>
    /// When optional is set, only a missing service yields null. Any other failure throws through
    /// the Handle constructor.
    /// </summary>
    static Handle? Open(Handle manager, uint access, bool optional)
    {
        var handle = OpenService(manager.Value, Name, access);
        if (handle == 0 && optional && Marshal.GetLastWin32Error() == 1060) return null;
        return new Handle(handle);
    }
    static void Fail() => throw new Win32Exception(Marshal.GetLastWin32Error());
    /// <summary>
    /// The constructor calls Fail on a zero handle before any other API call, so the last Win32
    /// error still belongs to the failed open.
    /// </summary>
    sealed class Handle : IDisposable
    {
        internal nint Value { get; }
        internal Handle(nint value) { if (value == 0) Fail(); Value = value; }
        public void Dispose() => CloseServiceHandle(Value);
    }
    /// <summary>
    /// Field order and types mirror QUERY_SERVICE_CONFIG, because PtrToStructure reads it straight
    /// from the native buffer.
    /// </summary>
    struct Config { public uint Type, Start, Error; public nint Path, LoadGroup; public uint Tag; public nint Dependencies, Account, Display; }
    struct ServiceStatus { public uint Type, State, Accepted, Exit, SpecificExit, Checkpoint, WaitHint; }
}
