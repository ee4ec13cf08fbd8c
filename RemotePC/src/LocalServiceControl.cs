/*
 * Runs a local named-pipe control channel between an administration client and the host service.
 * The server accepts one connection at a time and reads a short JSON command. It impersonates the
 * caller to learn their SID and whether they hold the Administrator role, then passes both to
 * Dispatch. Dispatch checks permissions, acts on Access under its Gate lock and returns a
 * ServiceReply, which goes back as JSON. The client connects with impersonation allowed, checks
 * through the service control manager that the pipe's server process is the running service, then
 * sends the command and reads the reply.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;

namespace RemotePC;

/// <summary>
/// Error is passed as null on success; a failed dispatch yields Ok false with only Error set.
/// </summary>
public sealed record ServiceReply(bool Ok, string Error, LocalSnapshot? State = null, string? Code = null,
    string[]? Addresses = null, BrowserTrust? BrowserTrust = null, string? LicenseMessage = null, bool? LicenseValid = null);

internal sealed class LocalServiceControl(Access access, AuditLog audit)
{
    internal const string PipeName = "RemotePC-Service-Control-v1";
    /// <summary>
    /// Status, stop, revoke and a well-formed revoke-device command are open to any caller; the
    /// remaining commands need the administrator flag. License commands are absent here because
    /// Dispatch handles them before this check.
    /// </summary>
    public static bool Allowed(string command, bool administrator) => IsDeviceRevocation(command) ||
        command is "status" or "stop" or "revoke" || (administrator && command is "enable" or "pair" or "updates-on" or "updates-off" or "browser-prepare");
    /// <summary>
    /// The text after the 14-character prefix must be a 32-digit GUID without hyphens; a hyphenated
    /// GUID fails TryParseExact and the command is refused.
    /// </summary>
    private static bool IsDeviceRevocation(string command) => command.StartsWith("revoke-device:", StringComparison.Ordinal) &&
        Guid.TryParseExact(command[14..], "N", out _);
    public ServiceReply Dispatch(string command, bool administrator, string actor)
    {
        // License commands return early, outside the Gate lock and without audit, addresses or
        // license fields.
        if (administrator && command == "license-trial")
        {
            HostLicenseRuntime.StartTrial();
            return new(true, null!, access.Snapshot());
        }
        if (administrator && command.StartsWith("license:", StringComparison.Ordinal))
        {
            HostLicenseRuntime.Activate(command[8..]);
            return new(true, null!, access.Snapshot());
        }
        if (!Allowed(command, administrator)) throw new UnauthorizedAccessException(L.T("Pentru pornire și înrolare, deschide administrarea cu drepturi de administrator."));
        string? code = null; BrowserTrust? trust = null;
        lock (access.Gate)
        {
            // Every command except status is audited with the caller's SID before it runs.
            if (command != "status") audit.Write("local_service_" + command, actor);
            // Device revocation has no switch case, so it is handled here and the switch falls
            // through.
            if (IsDeviceRevocation(command)) access.RevokeDevice(command[14..]);
            switch (command)
            {
                case "browser-prepare": trust = access.PrepareBrowserTrust(); break;
                case "updates-on": access.SetRemoteUpdates(true); break;
                case "updates-off": access.SetRemoteUpdates(false); break;
                case "enable": access.RememberResumePermission(true); access.Enable(); break;
                case "pair": code = access.OpenShortPairing(); break;
                case "stop": access.Pause(); break;
                case "revoke": access.RevokeAll(); break;
            }
            // Distinct drops repeated addresses from Storage before they are sent to the client.
            return new(true, null!, access.Snapshot(), code, [.. Storage.Addresses().Select(a => a.ToString()).Distinct()],
                trust, HostLicenseRuntime.Message, HostLicenseRuntime.Valid);
        }
    }

    internal async Task Serve(CancellationToken ct, Func<NamedPipeServerStream>? pipeFactory = null)
    {
        // A single server pipe instance is reused; the Disconnect in finally readies it for the
        // next WaitForConnectionAsync.
        using var pipe = pipeFactory?.Invoke() ?? PipeMessages.Create(PipeName);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await pipe.WaitForConnectionAsync(ct);
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The 3-second deadline bounds reading the command (at most 256 bytes) and writing
                // the reply, so a stalled client cannot hold the only pipe instance.
                deadline.CancelAfter(3000);
                string command = JsonSerializer.Deserialize<string>(await PipeMessages.Read(pipe, 256, deadline.Token)) ?? "";
                // Slow commands restart the deadline at 20 seconds, covering dispatch and the
                // reply write.
                if (command == "browser-prepare") deadline.CancelAfter(20000);
                if (command == "license-trial" || command.StartsWith("license:", StringComparison.Ordinal)) deadline.CancelAfter(20000);
                ServiceReply reply;
                try
                {
                    var admin = false; var actor = "";
                    // RunAsClient makes GetCurrent return the caller's token, which needs the
                    // Impersonation level the client requests.
                    pipe.RunAsClient(() => { using var identity = WindowsIdentity.GetCurrent(); actor = identity.User?.Value ?? ""; admin = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator); });
                    reply = Dispatch(command, admin, actor);
                }
                catch (Exception ex) { reply = new(false, ex.Message); }
                await PipeMessages.Reply(pipe, JsonSerializer.SerializeToUtf8Bytes(reply), deadline.Token);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or JsonException or UnauthorizedAccessException)
            {
                // Audit failures are swallowed so that logging cannot end the serve loop.
                try { audit.Write("local_pipe_" + ex.GetType().Name); } catch { }
            }
            finally { if (pipe.IsConnected) pipe.Disconnect(); }
        }
    }
}

internal static class ServiceControlClient
{
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint pid);
    [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint OpenSCManager(string? machine, string? database, uint access);
    [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint OpenService(nint manager, string name, uint access);
    [System.Runtime.InteropServices.DllImport("advapi32.dll")]
    private static extern bool QueryServiceStatusEx(nint service, int info, [System.Runtime.InteropServices.Out] uint[] data, int size, out int needed);
    [System.Runtime.InteropServices.DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(nint handle);
    internal static void VerifyServer(NamedPipeClientStream pipe)
    {
        // Both handles are closed in the finally blocks even when verification throws.
        var manager = OpenSCManager(null, null, 0x0001); // connect-only, no ChangeConfig
        if (manager == nint.Zero) throw new UnauthorizedAccessException();
        try
        {
            var service = OpenService(manager, "RemotePCHost", 0x0004); // query only
            if (service == nint.Zero) throw new UnauthorizedAccessException();
            try
            {
                var status = new uint[9];
                // The 36-byte buffer holds the nine 32-bit fields of SERVICE_STATUS_PROCESS: index
                // 1 is the current state, where 4 means running, and index 7 is the service's
                // process ID, which must equal the pipe server's process ID.
                bool ok = QueryServiceStatusEx(service, 0, status, 36, out _) && status[1] == 0x00000004 &&
                    GetNamedPipeServerProcessId(pipe.SafePipeHandle, out uint pid) && pid == status[7];
                if (!ok) throw new UnauthorizedAccessException(L.T("Identitatea serviciului nu a putut fi verificată."));
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }
    internal static async Task<ServiceReply> Call(string command)
    {
        // Client timeouts of 22 seconds exceed the server's 20, and 4 exceeds its 3, so the
        // server's deadline runs out first.
        using var ct = new CancellationTokenSource(command == "browser-prepare" ? 22000 : 4000);
        if (command == "license-trial" || command.StartsWith("license:", StringComparison.Ordinal)) ct.CancelAfter(22000);
        using var pipe = new NamedPipeClientStream(".", LocalServiceControl.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Impersonation);
        await pipe.ConnectAsync(ct.Token);
        VerifyServer(pipe);
        await PipeMessages.Write(pipe, JsonSerializer.SerializeToUtf8Bytes(command), ct.Token);
        ServiceReply reply;
        try
        {
            reply = JsonSerializer.Deserialize<ServiceReply>(
                await PipeMessages.Read(pipe, 16384, ct.Token)) ?? throw new IOException(L.T("Răspuns invalid."));
        }
        catch (EndOfStreamException ex) { throw new IOException(L.T("Serviciul a închis legătura înainte de răspuns. Actualizează gazda la ValnoZa 0.5.1."), ex); }
        // Failures of this final one-byte write are ignored, so a reply already read is still
        // returned.
        try { await pipe.WriteAsync(new byte[] { 1 }, ct.Token); } catch (Exception ex) when (ex is IOException or OperationCanceledException) { }
        return reply;
    }
}
