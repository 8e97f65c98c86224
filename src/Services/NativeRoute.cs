using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace AlveRex.Services;

/// <summary>
/// Reads the IPv4 routing table through iphlpapi's GetIpForwardTable, so a route can be checked
/// without starting route.exe or PowerShell.
/// </summary>
internal static class NativeRoute
{
    private const uint InsufficientBuffer = 122;
    /// <summary>MIB_IPFORWARDROW: fourteen DWORDs; destination at 0, mask at 4, interface index at 16.</summary>
    private const int RowSize = 56;

    [DllImport("iphlpapi.dll")]
    private static extern uint GetIpForwardTable(IntPtr table, ref uint size, bool order);

    /// <summary>
    /// The address as the routing table stores it: network byte order read as a native uint.
    /// </summary>
    public static bool TryParseIpv4(string text, out uint address)
    {
        address = 0;
        if (!IPAddress.TryParse(text, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork) return false;
        address = BitConverter.ToUInt32(ip.GetAddressBytes(), 0);
        return true;
    }

    /// <summary>True when a /32 route to the destination exists on that interface. Any failure reads as no route.</summary>
    public static bool HasHostRoute(uint destination, uint interfaceIndex)
    {
        uint size = 0;
        // The table can grow between the size query and the read, so the size is asked again.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (GetIpForwardTable(IntPtr.Zero, ref size, false) != InsufficientBuffer) return false;
            var buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                var status = GetIpForwardTable(buffer, ref size, false);
                if (status == InsufficientBuffer) continue;
                if (status != 0) return false;
                var count = Marshal.ReadInt32(buffer);
                for (var i = 0; i < count; i++)
                {
                    var row = buffer + 4 + i * RowSize;
                    if ((uint)Marshal.ReadInt32(row) == destination && (uint)Marshal.ReadInt32(row, 4) == uint.MaxValue
                        && (uint)Marshal.ReadInt32(row, 16) == interfaceIndex) return true;
                }
                return false;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        return false;
    }
}
