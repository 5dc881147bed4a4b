/*
 * Holds one device found by SADP discovery, with its reply turned into typed properties plus a
 * copy of every raw field. FromMessage builds a device from a single message, and Key gives the
 * identity used to match repeated replies. Merge folds a later reply into the device already held,
 * counting replies and filling empty values. Derived properties turn the activation, subnet and
 * reachability flags into status and tooltip text, and Clone copies the collections so a copy can
 * change independently.
 */
using System.Net;

namespace VelroTia.Services.Sadp;

/// <summary>
/// A device as discovered with the SADP protocol.
/// </summary>
public sealed class SadpDevice
{
    /// <summary>
    /// Filled through NormalizeMac, so "AA-BB-CC-DD-EE-FF" is stored as "aa:bb:cc:dd:ee:ff".
    /// </summary>
    public string Mac { get; set; } = "";
    public string Serial { get; set; } = "";
    public string Model { get; set; } = "";
    public string DeviceType { get; set; } = "";
    public string OemInfo { get; set; } = "";
    public string Firmware { get; set; } = "";
    /// <summary>
    /// The firmware string as reported; Firmware holds the shortened form made by ShortFirmware.
    /// </summary>
    public string FirmwareRaw { get; set; } = "";
    public string DspVersion { get; set; } = "";
    public string BootTime { get; set; } = "";
    public string IPv4 { get; set; } = "";
    public string SubnetMask { get; set; } = "";
    public string Gateway { get; set; } = "";
    public string IPv6 { get; set; } = "";
    public bool? Dhcp { get; set; }
    public int HttpPort { get; set; }
    public int HttpsPort { get; set; }
    public int CommandPort { get; set; }
    public bool? Activated { get; set; }
    public int AnalogChannels { get; set; }
    public int DigitalChannels { get; set; }
    public int Disks { get; set; }
    public string SourceIp { get; set; } = "";

    public DateTime FirstSeen { get; set; }
    public DateTime LastSeen { get; set; }
    /// <summary>
    /// Starts at 1 in FromMessage and each Merge adds one, whatever the merged device's own count
    /// is.
    /// </summary>
    public int Replies { get; set; }

    /// <summary>Which local adapter answered.</summary>
    public string Interface { get; set; } = "";
    public string InterfaceAddress { get; set; } = "";
    /// <summary>This device's subnet is not a local one.</summary>
    public bool WrongSubnet { get; set; }
    public string WrongSubnetReason { get; set; } = "";
    /// <summary>Set during the TCP probe. null: not yet performed.</summary>
    public bool? Reachable { get; set; }

    /// <summary>Everything SADP said: field => value.</summary>
    public Dictionary<string, string> Fields { get; set; } = new();

    /// <summary>Field order as it was described (stable output).</summary>
    public List<string> Order { get; set; } = new();

    /// <summary>
    /// Not activated: no administrator password set. SADP works without
    /// authentication, but nothing that needs a login works afterwards.
    /// </summary>
    public bool IsNotActivated => Activated == false;

    public bool IsUnreachable => Reachable == false;

    public string ActivatedText => Activated switch
    {
        true => "Yes",
        false => "No (no admin password set)",
        _ => "Not reported",
    };

    /// <summary>
    /// Only one status is shown, by priority: not activated wins over wrong subnet, which wins over
    /// unreachable.
    /// </summary>
    public string StatusText =>
        IsNotActivated ? "Not activated" :
        WrongSubnet ? "Wrong subnet" :
        IsUnreachable ? "Unreachable" :
        "";

    public bool StatusIsWarning => IsNotActivated;
    /// <summary>
    /// Excludes not-activated devices, so a status is never both warning and danger.
    /// </summary>
    public bool StatusIsDanger => !IsNotActivated && (WrongSubnet || IsUnreachable);

    /// <summary>
    /// Unlike StatusText, this lists every condition that applies, one per line, and is empty when
    /// none does.
    /// </summary>
    public string StatusTooltip => string.Join("\n", new[]
    {
        IsNotActivated ? "Not activated: no admin password set" : null,
        WrongSubnet ? "Wrong subnet: " + WrongSubnetReason : null,
        IsUnreachable ? "Unreachable: answers SADP but no TCP port responds" : null,
    }.Where(x => x != null));

    public string DhcpText => Dhcp switch { true => "DHCP", false => "Static", _ => "Not reported" };

    public static SadpDevice FromMessage(SadpMessage m, IPAddress? source, DateTime now)
    {
        // Each property passes alternative field names to Get. Fields and Order are copied into
        // new collections rather than shared with the message.
        var d = new SadpDevice
        {
            Mac = NormalizeMac(m.Get("MAC", "MACAddress", "Mac")),
            Serial = m.Get("DeviceSN", "SerialNumber", "SN"),
            Model = m.Get("DeviceDescription", "DeviceModel", "Description"),
            DeviceType = m.Get("DeviceType"),
            OemInfo = m.Get("OEMInfo", "OEMCode"),
            FirmwareRaw = m.Get("SoftwareVersion", "FirmwareVersion", "Version"),
            DspVersion = m.Get("DSPVersion"),
            BootTime = m.Get("BootTime"),
            IPv4 = m.Get("IPv4Address", "IPAddress"),
            SubnetMask = m.Get("IPv4SubnetMask", "SubnetMask"),
            Gateway = m.Get("IPv4Gateway", "Gateway"),
            IPv6 = m.Get("IPv6Address"),
            FirstSeen = now,
            LastSeen = now,
            Replies = 1,
            Fields = new(m.Fields),
            Order = new(m.Order),
        };
        if (source != null)
        {
            d.SourceIp = source.ToString();
            // When the reply names no IPv4 address, the packet's sender address is used instead.
            if (d.IPv4.Length == 0) d.IPv4 = d.SourceIp;
        }
        d.Firmware = ShortFirmware(d.FirmwareRaw);
        // Missing or non-numeric values become 0, so 0 means a port or count that was not
        // reported.
        d.HttpPort = AtoiDefault(m.Get("HttpPort", "HTTPPort"));
        d.HttpsPort = AtoiDefault(m.Get("HttpsPort", "HTTPSPort"));
        d.CommandPort = AtoiDefault(m.Get("CommandPort", "ServerPort"));
        d.AnalogChannels = AtoiDefault(m.Get("AnalogChannelNum"));
        d.DigitalChannels = AtoiDefault(m.Get("DigitalChannelNum"));
        d.Disks = AtoiDefault(m.Get("DiskNumber"));
        d.Dhcp = ParseBool(m.Get("DHCP", "IPv4DHCP"));
        d.Activated = ParseBool(m.Get("Activated", "Active"));
        return d;
    }

    /// <summary>MAC when present, otherwise serial number, IP, source IP.</summary>
    public string Key()
    {
        // For example, an empty MAC with serial "ABC" gives "sn:ABC". The prefixes keep a serial
        // from matching an IP that happens to be the same text.
        if (Mac.Length > 0) return "mac:" + Mac;
        if (Serial.Length > 0) return "sn:" + Serial;
        if (IPv4.Length > 0) return "ip:" + IPv4;
        return "src:" + SourceIp;
    }

    public void Merge(SadpDevice other)
    {
        // Keeps the first non-empty values and only moves LastSeen forward with the later reply.
        LastSeen = other.LastSeen;
        Replies++;
        if (Model.Length == 0) Model = other.Model;
        if (Serial.Length == 0) Serial = other.Serial;
        if (Firmware.Length == 0)
        {
            Firmware = other.Firmware;
            FirmwareRaw = other.FirmwareRaw;
        }
        if (Interface.Length == 0)
        {
            Interface = other.Interface;
            InterfaceAddress = other.InterfaceAddress;
        }
        // Existing field values are never overwritten; new keys are appended to Order in the other
        // dictionary's enumeration order.
        foreach (var kv in other.Fields)
        {
            if (!Fields.ContainsKey(kv.Key))
            {
                Fields[kv.Key] = kv.Value;
                Order.Add(kv.Key);
            }
        }
    }

    public SadpDevice Clone()
    {
        // MemberwiseClone would share Fields and Order with the original, so both are copied next.
        var d = (SadpDevice)MemberwiseClone();
        d.Fields = new(Fields);
        d.Order = new(Order);
        return d;
    }

    /// <summary>
    /// More than one channel of either kind, or any disk.
    /// </summary>
    public bool LooksLikeRecorder => DigitalChannels > 1 || AnalogChannels > 1 || Disks > 0;

    /// <summary>
    /// Lowercase, colon-separated MAC. Unparseable input -> "" or lowercased original.
    /// </summary>
    public static string NormalizeMac(string s)
    {
        s = (s ?? "").Trim();
        if (s.Length == 0) return "";
        var hex = new System.Text.StringBuilder();
        foreach (var ch in s.ToLowerInvariant())
            if (ch is >= '0' and <= '9' or >= 'a' and <= 'f')
                hex.Append(ch);
        var h = hex.ToString();
        // For example, "AA-BB-CC-DD-EE-FF" keeps 12 hex digits and becomes "aa:bb:cc:dd:ee:ff".
        // Any other digit count returns the trimmed input, lowercased.
        if (h.Length != 12) return s.ToLowerInvariant();
        return string.Join(":", Enumerable.Range(0, 6).Select(i => h.Substring(i * 2, 2)));
    }

    /// <summary>"V1.3.57 build 200117" -> "V1.3.57 200117". Unknown versions stay unchanged.</summary>
    public static string ShortFirmware(string s)
    {
        s = (s ?? "").Trim();
        if (s.Length == 0) return "";
        // "V1.3.57 build 200117" becomes "V1.3.57   200117". The split and join then collapse
        // every whitespace run to one space, giving "V1.3.57 200117".
        s = s.Replace("build", " ");
        var parts = s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" ", parts);
    }

    private static int AtoiDefault(string s) => int.TryParse((s ?? "").Trim(), out var n) ? n : 0;

    /// <summary>null when unknown.</summary>
    public static bool? ParseBool(string s)
    {
        // Trimmed and case-insensitive, so " YES " is true; anything unrecognised, including
        // empty, gives null.
        return (s ?? "").Trim().ToLowerInvariant() switch
        {
            "true" or "yes" or "on" or "1" => true,
            "false" or "no" or "off" or "0" => false,
            _ => null,
        };
    }
}
