/*
 * Finds devices on the local network by sending SADP inquiry probes from each usable IPv4
 * interface and collecting the ProbeMatch replies. RunAsync picks the interfaces, binds one shared
 * receiver on the SADP port and one sender per interface, and starts a read loop on each socket.
 * It then sends the probe rounds and waits until the listen window ends, and disposing the sockets
 * stops the loops. Each reply is parsed, merged by device key into a dictionary guarded by a lock,
 * and raised through DeviceSeen as a clone. After the window, a cloned snapshot of the devices is
 * checked against the local subnets and probed over TCP for reachability.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace VelroTia.Services.Sadp;

/// <summary>
/// Holds the state of one run (interfaces and collected devices), which RunAsync resets at its
/// start.
/// </summary>
public sealed class SadpDiscovery
{
    /// <summary>How long we keep listening after the last probe round.</summary>
    public TimeSpan ListenWindow { get; set; } = TimeSpan.FromSeconds(4.5);

    /// <summary>How many times each interface fires the group probe.</summary>
    public int Rounds { get; set; } = 3;

    /// <summary>Gap between rounds, so a slow reply is not missed on the last round.</summary>
    public TimeSpan RoundInterval { get; set; } = TimeSpan.FromMilliseconds(700);

    /// <summary>Per-device connect timeout for the reachability check.</summary>
    public TimeSpan ReachabilityTimeout { get; set; } = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// Guards _devices, which the read loops update concurrently from separate tasks.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Keyed by SadpDevice.Key(), so repeated replies from one device merge into a single entry
    /// instead of adding new ones.
    /// </summary>
    private readonly Dictionary<string, SadpDevice> _devices = new();
    /// <summary>
    /// Replaced with a new list at the start of each run rather than changed in place, so
    /// Interfaces shows the latest run's list, which is empty before the first run.
    /// </summary>
    private List<SadpInterface> _interfaces = new();

    /// <summary>
    /// The flag is true the first time a key is seen in a run. Handlers get a clone and run on
    /// whichever read loop received the reply.
    /// </summary>
    public event Action<SadpDevice, bool>? DeviceSeen;
    public event Action<string>? Status;

    public IReadOnlyList<SadpInterface> Interfaces => _interfaces;

    // ---- Interface helpers -------------------------------------------------

    public static List<SadpInterface> UsableInterfaces()
    {
        var result = new List<SadpInterface>();
        foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            // An exception from one adapter skips only that adapter; the rest are still examined.
            try
            {
                if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                    continue;
                if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    continue;
                if (!ni.SupportsMulticast)
                    continue;

                var props = ni.GetIPProperties();
                var v4 = props.UnicastAddresses.FirstOrDefault(a =>
                    a.Address.AddressFamily == AddressFamily.InterNetwork
                    && !IPAddress.IsLoopback(a.Address)
                    && !a.Address.ToString().StartsWith("169.254."));
                if (v4 == null)
                    continue;

                // When the OS reports no mask, a /24 mask is assumed for the subnet checks.
                result.Add(new SadpInterface(ni.Name, v4.Address, v4.IPv4Mask ?? IPAddress.Parse("255.255.255.0")));
            }
            catch
            {
                // Interfaces (VPN tunnels, virtual adapters) fail queries randomly.
            }
        }
        return result;
    }

    // ---- Discovery ---------------------------------------------------------

    public async Task<List<SadpDevice>> RunAsync(CancellationToken cancellationToken)
    {
        // Interfaces are queried again on each run, so adapters that came up since the last run
        // are included.
        _interfaces = UsableInterfaces();
        // Each run starts empty, so it returns, and reports as new, only the devices that answer it.
        lock (_lock)
            _devices.Clear();
        if (_interfaces.Count == 0)
        {
            Status?.Invoke("SADP: no usable IPv4 interface");
            return new();
        }

        Status?.Invoke("SADP search on " + string.Join(", ", _interfaces.Select(i => i.Name)));

        // The linked token ends on caller cancellation or when ListenWindow expires. The window is
        // counted from here, so probe rounds use part of it: with the defaults, two 700 ms gaps
        // leave about 3.1 s after the last round.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(ListenWindow);
        var token = cts.Token;

        var listeners = new List<Task>();
        var sockets = new List<UdpClient>();
        try
        {
            // Receiving side: 0.0.0.0:37020, membership on every interface.
            UdpClient? receiver = null;
            try
            {
                receiver = new UdpClient(AddressFamily.InterNetwork);
                // ReuseAddress allows binding the port alongside other programs where the OS
                // permits it.
                receiver.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                receiver.Client.Bind(new IPEndPoint(IPAddress.Any, SadpMessage.Port));
                foreach (var iface in _interfaces)
                {
                    try
                    {
                        // A failed join on one interface is only reported; the receiver still
                        // listens on the others.
                        receiver.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                            new MulticastOption(IPAddress.Parse(SadpMessage.GroupAddress), iface.Address));
                    }
                    catch (SocketException ex)
                    {
                        Status?.Invoke($"SADP: could not join {SadpMessage.GroupAddress} on {iface.Name} ({ex.SocketErrorCode})");
                    }
                }
                sockets.Add(receiver);
                // A null interface makes Attribute fall back to subnet matching for replies on
                // this socket.
                listeners.Add(ReadLoopAsync(receiver, null, token));
            }
            catch (SocketException ex)
            {
                // Another app (SADPTool, iVMS) holds 37020; carry on with the per-interface sockets.
                receiver?.Dispose();
                receiver = null;
                Status?.Invoke($"SADP: UDP port {SadpMessage.Port} is busy ({ex.SocketErrorCode}). " +
                               "Close SADPTool or iVMS-4200 if it is running; some devices may be missed.");
            }

            // Sending side: one socket per interface, bound to that interface's address.
            var senders = new List<(SadpInterface Iface, UdpClient Client)>();
            foreach (var iface in _interfaces)
            {
                UdpClient? sender = null;
                try
                {
                    sender = new UdpClient(AddressFamily.InterNetwork);
                    // Binding to the interface address with an ephemeral port means replies sent
                    // back to that port arrive here, so the read loop knows which interface they
                    // came from.
                    sender.Client.Bind(new IPEndPoint(iface.Address, 0));
                    sender.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface,
                        iface.Address.GetAddressBytes());
                    // A TTL of 1 keeps the multicast probe on the local segment.
                    sender.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
                    // Needed to send to the limited and directed broadcast addresses.
                    sender.EnableBroadcast = true;
                    senders.Add((iface, sender));
                    sockets.Add(sender);
                    listeners.Add(ReadLoopAsync(sender, iface, token));
                }
                catch (SocketException ex)
                {
                    // Not yet in sockets, so it is closed here.
                    sender?.Dispose();
                    Status?.Invoke($"SADP: interface {iface.Name} unusable ({ex.SocketErrorCode})");
                }
            }

            try
            {
                // With no usable sender, the run still waits out the window, so the shared
                // receiver can catch replies.
                if (senders.Count > 0)
                    await SendProbesAsync(senders, token);
                try
                {
                    await Task.Delay(Timeout.Infinite, token);
                }
                catch (OperationCanceledException)
                {
                    // Expected at the end of the window.
                }
            }
            finally
            {
                // Disposing the sockets ends read loops blocked in ReceiveAsync, so WhenAll below
                // can complete.
                foreach (var s in sockets)
                    s.Dispose();
                try { await Task.WhenAll(listeners); }
                catch { /* sockets are gone; listeners throw once */ }
            }

            List<SadpDevice> found;
            // Clones are taken under the lock, so the evaluation below works on copies and not on
            // the stored entries.
            lock (_lock)
                found = _devices.Values.Select(d => d.Clone()).ToList();

            foreach (var d in found)
                EvaluateSubnet(d, _interfaces);

            // Reachability is a final check on the collected devices.
            if (!cancellationToken.IsCancellationRequested)
                await Task.WhenAll(found.Select(d => CheckReachableAsync(d, cancellationToken)));

            return found;
        }
        finally
        {
            cts.Dispose();
        }
    }

    private async Task SendProbesAsync(List<(SadpInterface Iface, UdpClient Client)> senders, CancellationToken token)
    {
        var group = new IPEndPoint(IPAddress.Parse(SadpMessage.GroupAddress), SadpMessage.Port);

        // Each round builds a fresh inquiry with a new UUID and sends it from every sender. With
        // the defaults, that is three rounds of two or three targets per interface.
        for (int round = 0; round < Rounds && !token.IsCancellationRequested; round++)
        {
            var payload = SadpMessage.BuildInquiry(SadpMessage.NewUuid());

            foreach (var (iface, client) in senders)
            {
                // Multicast first, then the broadcasts. Many switches drop one or
                // the other depending on IGMP snooping, and we cannot know which.
                var targets = new List<IPEndPoint>
                {
                    group,
                    new IPEndPoint(IPAddress.Broadcast, SadpMessage.Port),
                };
                var directed = iface.DirectedBroadcast;
                if (!directed.Equals(IPAddress.Broadcast))            // already added as limited broadcast
                    targets.Add(new IPEndPoint(directed, SadpMessage.Port));

                foreach (var target in targets)
                {
                    // Send failures are ignored per target, so one failing path does not stop the
                    // remaining targets or interfaces.
                    try { await client.SendAsync(payload, payload.Length, target); }
                    catch (Exception) { /* unreachable path is not our problem here */ }
                }
            }

            // No delay follows the last round; RunAsync keeps listening until the window ends.
            if (round < Rounds - 1)
            {
                try { await Task.Delay(RoundInterval, token); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// Ends on cancellation or socket disposal. Other socket errors are skipped unless the window
    /// has already ended.
    /// </summary>
    private async Task ReadLoopAsync(UdpClient client, SadpInterface? iface, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            UdpReceiveResult reply;
            try
            {
                reply = await client.ReceiveAsync(token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException)
            {
                if (token.IsCancellationRequested) break;
                continue;
            }

            HandleDatagram(reply.Buffer, reply.RemoteEndPoint.Address, iface);
        }
    }

    private void HandleDatagram(byte[] payload, IPAddress source, SadpInterface? receivedOn)
    {
        var msg = SadpMessage.TryParse(payload);
        // A null result means the datagram could not be parsed; any kind other than ProbeMatch is
        // ignored.
        if (msg == null || msg.Kind != SadpMessage.KindProbeMatch)
            return;                                   // our own probe loops back as a Probe

        var device = SadpDevice.FromMessage(msg, source, DateTime.Now);

        var attributed = Attribute(receivedOn, source);
        if (attributed != null)
        {
            device.Interface = attributed.Name;
            device.InterfaceAddress = attributed.Address.ToString();
        }

        SadpDevice snapshot;
        bool isNew;
        lock (_lock)
        {
            var key = device.Key();
            // A known key merges the new reply into the stored entry, and DeviceSeen then reports
            // false.
            if (_devices.TryGetValue(key, out var existing))
            {
                existing.Merge(device);
                device = existing;
                isNew = false;
            }
            else
            {
                _devices[key] = device;
                isNew = true;
            }
            // The clone is taken inside the lock, so handlers get a consistent copy while other
            // loops keep updating the entry.
            snapshot = device.Clone();
        }

        // Raised outside the lock, so a slow handler does not block other read loops from
        // recording replies.
        DeviceSeen?.Invoke(snapshot, isNew);
    }

    private SadpInterface? Attribute(SadpInterface? receivedOn, IPAddress source)
    {
        // Priority: the interface of the receiving socket, then the first interface whose subnet
        // contains the source, then the sole interface if there is only one.
        if (receivedOn != null) return receivedOn;
        var bySubnet = _interfaces.FirstOrDefault(i => i.Contains(source));
        if (bySubnet != null) return bySubnet;
        // With a single interface there is nothing to be ambiguous about.
        return _interfaces.Count == 1 ? _interfaces[0] : null;
    }

    // ---- Evaluation --------------------------------------------------------

    public static void EvaluateSubnet(SadpDevice d, IReadOnlyList<SadpInterface> interfaces)
    {
        // The flags are reset first, so evaluating the same device again does not keep a stale
        // result.
        d.WrongSubnet = false;
        d.WrongSubnetReason = "";

        if (!IPAddress.TryParse(d.IPv4, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
        {
            d.WrongSubnet = true;
            d.WrongSubnetReason = "No usable IPv4 address reported";
            return;
        }
        if (interfaces.Count == 0)
            return;                                    // nothing to compare against

        var iface = interfaces.FirstOrDefault(i => i.Contains(ip));
        if (iface == null)
        {
            d.WrongSubnet = true;
            d.WrongSubnetReason = $"{ip} is outside every local subnet on this computer";
            return;
        }
        if (IPAddress.TryParse(d.SubnetMask, out var mask) && !mask.Equals(iface.Mask))
        {
            d.WrongSubnet = true;
            d.WrongSubnetReason = $"Netmask {d.SubnetMask} differs from {iface.Mask} on {iface.Name}";
        }
    }

    public async Task CheckReachableAsync(SadpDevice d, CancellationToken cancellationToken)
    {
        if (!IPAddress.TryParse(d.IPv4, out var ip))
        {
            d.Reachable = false;
            return;
        }

        // Reported ports plus 80 and 554, with non-positive values and duplicates dropped. For
        // example, HTTP 80, HTTPS 443 and command port 8000 give 80, 443, 8000 and 554.
        var ports = new[] { d.HttpPort, d.HttpsPort, d.CommandPort, 80, 554 }
            .Where(p => p > 0).Distinct().ToList();

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One timeout covers all port attempts, so each device takes at most ReachabilityTimeout.
        cts.CancelAfter(ReachabilityTimeout);

        var results = await Task.WhenAll(ports.Select(async port =>
        {
            try
            {
                using var tcp = new TcpClient();
                await tcp.ConnectAsync(ip, port, cts.Token);
                return true;
            }
            catch
            {
                return false;
            }
        }));

        // Reachable if any connection succeeded; an empty port list gives false.
        d.Reachable = results.Any(r => r);
    }
}
