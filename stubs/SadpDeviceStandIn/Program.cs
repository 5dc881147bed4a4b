// Stand-in for a SADP device (a camera or recorder), run only inside the lab (stubs/sadp-lab.sh).
// It joins the SADP group on every local interface, answers each inquiry with a ProbeMatch built
// from its own options, echoing the inquiry's Uuid, and, unless told --no-tcp, accepts TCP on its
// HTTP port so that a reachability check finds it.
//
//   SadpDeviceStandIn --ip 10.77.0.2 --mask 255.255.255.0 --mac AA-BB-CC-00-00-02 --model DS-2CD2143G2-I
//       --serial S1 --firmware "V5.7.3build 220112" --http-port 8081 --command-port 8000 --activated true
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace SadpDeviceStandIn;

public static class Program
{
    private const int SadpPort = 37020;
    private static readonly IPAddress Group = IPAddress.Parse("239.255.255.250");

    /// <summary>Each option and the ProbeMatch field that carries it; absent options are left out.</summary>
    private static readonly (string Option, string Field)[] Fields =
    {
        ("ip", "IPv4Address"), ("mask", "IPv4SubnetMask"), ("gateway", "IPv4Gateway"), ("mac", "MAC"),
        ("model", "DeviceDescription"), ("serial", "DeviceSN"), ("firmware", "SoftwareVersion"), ("oem", "OEMInfo"),
        ("http-port", "HttpPort"), ("https-port", "HttpsPort"), ("command-port", "CommandPort"), ("dhcp", "DHCP"),
        ("activated", "Activated"), ("analog-channels", "AnalogChannelNum"), ("digital-channels", "DigitalChannelNum"),
        ("disks", "DiskNumber"),
    };

    public static Task Main(string[] args) => RunAsync(args, CancellationToken.None);

    /// <summary>Answers inquiries until the token is cancelled.</summary>
    public static async Task RunAsync(string[] args, CancellationToken token)
    {
        var options = ParseOptions(args);
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        // The app under test binds the same port on the same host.
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, SadpPort));
        foreach (var address in LocalAddresses())
            udp.JoinMulticastGroup(Group, address);

        TcpListener? http = null;
        if (options.TryGetValue("http-port", out var httpPort) && !options.ContainsKey("no-tcp"))
        {
            http = new TcpListener(IPAddress.Any, int.Parse(httpPort));
            http.Start();
            _ = AcceptAsync(http, token);
        }
        Console.WriteLine($"SADP stand-in {options.GetValueOrDefault("ip", "?")} answering on UDP {SadpPort}");
        try
        {
            while (!token.IsCancellationRequested)
            {
                var request = await udp.ReceiveAsync(token);
                if (InquiryUuid(request.Buffer) is not { } uuid)
                    continue;
                var reply = Encoding.UTF8.GetBytes(ProbeMatch(options, uuid));
                await udp.SendAsync(reply, request.RemoteEndPoint, token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            http?.Stop();
        }
    }

    /// <summary>"--name value" pairs; an option followed by another option, or by nothing, is a flag.</summary>
    private static Dictionary<string, string> ParseOptions(string[] args)
    {
        var options = new Dictionary<string, string>();
        for (var i = 0; i < args.Length; i++)
        {
            var name = args[i].TrimStart('-');
            var hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("--");
            options[name] = hasValue ? args[++i] : "";
        }
        return options;
    }

    private static IEnumerable<IPAddress> LocalAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(ni => ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork);

    /// <summary>The Uuid of a Probe whose Types is "inquiry"; null for anything else.</summary>
    private static string? InquiryUuid(byte[] datagram)
    {
        try
        {
            var root = XDocument.Parse(Encoding.UTF8.GetString(datagram)).Root!;
            var isInquiry = root.Name.LocalName.Equals("Probe", StringComparison.OrdinalIgnoreCase)
                            && (string?)root.Element("Types") == "inquiry";
            return isInquiry ? (string?)root.Element("Uuid") ?? "" : null;
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
    }

    private static string ProbeMatch(Dictionary<string, string> options, string uuid)
    {
        var match = new XElement("ProbeMatch", new XElement("Uuid", uuid), new XElement("Types", "inquiry"));
        foreach (var (option, field) in Fields)
        {
            if (options.TryGetValue(option, out var value))
                match.Add(new XElement(field, value));
        }
        return new XDeclaration("1.0", "utf-8", null) + "\r\n" + match;
    }

    private static async Task AcceptAsync(TcpListener listener, CancellationToken token)
    {
        try
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync(token);
            }
        }
        catch (Exception)
        {
            // The listener was stopped or the token cancelled.
        }
    }
}
