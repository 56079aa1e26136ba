using System;
using System.Net;
using System.Net.Sockets;

namespace Norvirex;

// What the app's root decides about where it runs.
public static class MRoot
{
    /// <summary>
    /// A server on this machine or on the local network: localhost, a loopback address, a ".local"
    /// name, or a private IPv4 range (10/8, 172.16/12, 192.168/16). Such a server is a development
    /// one, and the mark says so.
    /// </summary>
    public static bool isDevServer(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        if (u.IsLoopback || u.IdnHost.EndsWith(".localhost") || u.IdnHost.EndsWith(".local")) return true;
        if (!IPAddress.TryParse(u.IdnHost, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork) return false;
        var b = ip.GetAddressBytes();
        return b[0] == 10 || b[0] == 172 && b[1] >= 16 && b[1] <= 31 || b[0] == 192 && b[1] == 168;
    }
}
