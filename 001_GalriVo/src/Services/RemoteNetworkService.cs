/*
 * Finds the IPv4 addresses through which a phone could reach this PC: one in Tailscale's shared
 * range and one on a private LAN. Both public getters filter the same list of addresses, taken
 * from interfaces that are up and not loopback, and pick the first match in the order the system
 * reports them.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace GalriVo.Services;

/// <summary>Addresses under which the phone reaches this PC.</summary>
public static class RemoteNetworkService
{
    /// <summary>The PC's Tailscale address (100.64.0.0/10), or null when Tailscale is not connected.</summary>
    public static string? GetTailscaleIPv4() =>
        UpIPv4Addresses().FirstOrDefault(IsTailscale)?.ToString();

    /// <summary>The first private LAN address that is not Tailscale's, or null.</summary>
    public static string? GetLanIPv4() =>
        UpIPv4Addresses().FirstOrDefault(a => !IsTailscale(a) && IsPrivate(a))?.ToString();

    private static IEnumerable<IPAddress> UpIPv4Addresses()
    {
        NetworkInterface[] interfaces;
        try
        {
            interfaces = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch (NetworkInformationException)
        {
            // When the interface list cannot be read, both getters end up returning null.
            return [];
        }
        return interfaces
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(u => u.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
            .ToList();
    }

    private static bool IsTailscale(IPAddress address)
    {
        var b = address.GetAddressBytes();
        return b[0] == 100 && (b[1] & 0xC0) == 64;
    }

    private static bool IsPrivate(IPAddress address)
    {
        // The ranges are 10/8, 172.16/12 and 192.168/16. For example, 172.31 gives 31 & 0xF0 = 16,
        // which matches, while 172.32 gives 32, which does not.
        var b = address.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && (b[1] & 0xF0) == 16) || (b[0] == 192 && b[1] == 168);
    }
}
