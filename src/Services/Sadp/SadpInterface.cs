/*
 * Describes a local IPv4 adapter by its address and mask. It derives the network and directed
 * broadcast addresses and tests whether another address lies on the same subnet.
 */
using System.Net;
using System.Net.Sockets;

namespace VelroTia.Services.Sadp;

/// <summary>
/// A local IPv4 interface with address and mask.
/// </summary>
public sealed record SadpInterface(string Name, IPAddress Address, IPAddress Mask)
{
    /// <summary>Network address: IP AND mask.</summary>
    public IPAddress Network => new(And(Address.GetAddressBytes(), Mask.GetAddressBytes()));

    /// <summary>Directed broadcast: network | ~mask.</summary>
    public IPAddress DirectedBroadcast
    {
        get
        {
            var a = Address.GetAddressBytes();
            var m = Mask.GetAddressBytes();
            var b = new byte[4];
            for (int i = 0; i < 4; i++) b[i] = (byte)(a[i] | ~m[i]);
            return new IPAddress(b);
        }
    }

    public bool Contains(IPAddress ip)
    {
        // IPv6 addresses never count as on this subnet.
        if (ip.AddressFamily != AddressFamily.InterNetwork) return false;
        var mask = Mask.GetAddressBytes();
        return And(ip.GetAddressBytes(), mask).SequenceEqual(And(Address.GetAddressBytes(), mask));
    }

    private static byte[] And(byte[] a, byte[] m)
    {
        var b = new byte[4];
        for (int i = 0; i < 4; i++) b[i] = (byte)(a[i] & m[i]);
        return b;
    }
}
