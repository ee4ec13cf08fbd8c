using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace RemotePC;

/// <summary>
/// Framing for the service's local pipes: each message is a 4-byte little-endian length followed
/// by that many bytes. After reading a reply the client writes one byte (1), so the server knows
/// the reply arrived before it disconnects the pipe instance.
/// </summary>
internal static class PipeMessages
{
    /// <summary>
    /// One byte-mode instance that the service reuses. SYSTEM and Administrators get full control,
    /// interactive users read/write (the status console runs without elevation), and network logons
    /// are denied so the pipe stays local.
    /// </summary>
    internal static NamedPipeServerStream Create(string name)
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 0, 0, security);
    }

    /// <summary>
    /// A stream that ends before a whole message throws EndOfStreamException; a length above
    /// maxBytes throws IOException before anything else is read.
    /// </summary>
    internal static async Task<byte[]> Read(PipeStream pipe, int maxBytes, CancellationToken ct)
    {
        var header = new byte[4];
        await pipe.ReadExactlyAsync(header, ct);
        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length < 0 || length > maxBytes) throw new IOException(L.T("Mesaj local prea mare."));
        var data = new byte[length];
        await pipe.ReadExactlyAsync(data, ct);
        return data;
    }

    internal static async Task Write(PipeStream pipe, byte[] data, CancellationToken ct)
    {
        var message = new byte[4 + data.Length];
        BinaryPrimitives.WriteInt32LittleEndian(message, data.Length);
        data.CopyTo(message, 4);
        await pipe.WriteAsync(message, ct);
        await pipe.FlushAsync(ct);
    }

    /// <summary>
    /// Writes the reply and waits for the client's trailing byte (or its close), so disconnecting
    /// afterwards cannot discard a reply the client has not read yet.
    /// </summary>
    internal static async Task Reply(NamedPipeServerStream pipe, byte[] data, CancellationToken ct)
    {
        await Write(pipe, data, ct);
        _ = await pipe.ReadAsync(new byte[1], ct);
    }
}
