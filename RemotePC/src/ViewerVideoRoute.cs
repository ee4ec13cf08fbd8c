/*
 * Works out which local address the OS uses to reach a literal IP taken from a URI, and filters an
 * SDP answer by the remote address.
 */
using System.Net;
using System.Net.Sockets;

namespace RemotePC;

sealed record ViewerVideoRoute(IPAddress RemoteAddress, IPAddress LocalAddress)
{
    internal static ViewerVideoRoute? ForAddress(Uri address)
    {
        if (!IPAddress.TryParse(address.DnsSafeHost, out var remote)) return null;
        if (remote.IsIPv4MappedToIPv6) remote = remote.MapToIPv4();
        using var socket = new Socket(remote.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        // Connecting a UDP socket sends nothing; it makes the OS pick a route, so LocalEndPoint
        // reveals the source address.
        socket.Connect(new IPEndPoint(remote, address.Port));
        var local = ((IPEndPoint)socket.LocalEndPoint!).Address;
        return new ViewerVideoRoute(remote, local);
    }
    internal string FilterAnswer(string sdp) => VideoPeer.FilterOffer(sdp, RemoteAddress.ToString());
}
