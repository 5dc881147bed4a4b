/*
 * Tests pin down the SADP parsing and interpretation rules in three xUnit classes.
 * SadpMessageTests check how TryParse turns XML text or bytes into a kind plus ordered fields, and
 * how Get resolves aliases. SadpDeviceTests feed parsed messages to SadpDevice.FromMessage with a
 * fixed clock and check normalising, keys, merging and status text. SadpSubnetTests check
 * interface address arithmetic and the verdicts EvaluateSubnet writes onto a device. The device
 * tests build their input through TryParse, so a change in message parsing can fail them too.
 */
using System.Net;
using System.Text;
using VelroTia.Services.Sadp;
using Xunit;

namespace VelroTia.Tests;

public class SadpMessageTests
{
    [Fact]
    public void A_byte_order_mark_before_the_declaration_is_skipped()
    {
        var xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><ProbeMatch><MAC>aa</MAC></ProbeMatch>";
        // A UTF-8 preamble is put before the declaration, so the byte overload must skip it before
        // reading the XML.
        var bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(xml)).ToArray();

        var message = SadpMessage.TryParse(bytes);

        Assert.Equal(SadpMessage.KindProbeMatch, message!.Kind);
        Assert.Equal("aa", message.Get("MAC"));
    }

    [Fact]
    public void A_parse_error_keeps_the_fields_read_before_it_and_drops_a_message_without_any()
    {
        // The Model element closes with a mismatched tag, so parsing stops there: MAC was complete
        // and is kept, while Model is never recorded.
        var message = SadpMessage.TryParse("<ProbeMatch><MAC>aa</MAC><Model>x</Mismatch></ProbeMatch>");
        Assert.Equal(new[] { "MAC" }, message!.Order);
        Assert.Equal("aa", message.Get("MAC"));

        // Here the error comes before any field completes, so TryParse gives null instead of an
        // empty message.
        Assert.Null(SadpMessage.TryParse("<ProbeMatch><MAC>aa</Oops>"));
    }

    [Fact]
    public void An_unknown_root_counts_only_with_fields_and_a_known_one_even_without()
    {
        // An unknown root without fields gives null. The lower-case probe below is still
        // recognised with no fields, which shows known kinds match regardless of case.
        Assert.Null(SadpMessage.TryParse("<Hello />"));
        var unknown = SadpMessage.TryParse("<Hello><X>1</X></Hello>");
        Assert.Equal("Hello", unknown!.Kind);
        Assert.Equal(SadpMessage.KindProbe, SadpMessage.TryParse("<probe/>")!.Kind);
    }

    [Fact]
    public void An_empty_repeat_keeps_the_earlier_value_and_a_filled_one_replaces_it()
    {
        // Both empty repeats, one closed explicitly and one self-closed, leave "aa" in place, and
        // a repeated key never adds a second Order entry.
        var kept = SadpMessage.TryParse("<ProbeMatch><MAC>aa</MAC><MAC></MAC><MAC/></ProbeMatch>")!;
        Assert.Equal("aa", kept.Get("MAC"));
        Assert.Single(kept.Order);

        Assert.Equal("bb", SadpMessage.TryParse("<ProbeMatch><MAC>aa</MAC><MAC>bb</MAC></ProbeMatch>")!.Get("MAC"));
    }

    [Fact]
    public void Get_tries_every_alias_in_exact_case_before_any_in_other_case_and_skips_empty_values()
    {
        // The document holds only a lower-case mac, so no exact "MAC" key exists.
        var message = SadpMessage.TryParse(
            "<ProbeMatch><mac>lower</mac><MACAddress>exact</MACAddress><Model></Model><Description>d</Description></ProbeMatch>")!;

        // The exact match on the second alias beats the case-insensitive match on the first, even
        // though mac comes first in the document.
        Assert.Equal("exact", message.Get("MAC", "MACAddress"));
        Assert.Equal("lower", message.Get("Mac"));
        // Model is present but empty, so Get moves on to Description. A key found nowhere gives an
        // empty string, not null.
        Assert.Equal("d", message.Get("Model", "Description"));
        Assert.Equal("", message.Get("Serial"));
    }

    [Fact]
    public void The_inquiry_reads_back_as_a_Probe_with_its_Uuid()
    {
        var uuid = SadpMessage.NewUuid();

        // This round-trips the built inquiry through the parser, so both methods must agree on
        // root and field names.
        var message = SadpMessage.TryParse(SadpMessage.BuildInquiry(uuid))!;

        Assert.Equal(SadpMessage.KindProbe, message.Kind);
        Assert.Equal(uuid, message.Get("Uuid"));
        Assert.Equal("inquiry", message.Get("Types"));
    }
}

public class SadpDeviceTests
{
    /// <summary>
    /// The clock is fixed so FirstSeen and LastSeen can be compared exactly after a merge.
    /// </summary>
    private static readonly DateTime Now = new(2026, 12, 18, 9, 30, 0);

    /// <summary>
    /// Wraps the fields in a ProbeMatch root. A null source passes a null IPAddress to FromMessage.
    /// </summary>
    private static SadpDevice FromXml(string fields, string? source = "10.77.0.50") =>
        SadpDevice.FromMessage(SadpMessage.TryParse($"<ProbeMatch>{fields}</ProbeMatch>")!,
            source == null ? null : IPAddress.Parse(source), Now);

    [Fact]
    public void FromMessage_reads_the_alias_keys()
    {
        var device = FromXml(
            "<MACAddress>AA-BB-CC-DD-EE-FF</MACAddress><SerialNumber>S1</SerialNumber><DeviceModel>M1</DeviceModel>" +
            "<FirmwareVersion>V1.0 build 1</FirmwareVersion><IPAddress>10.0.0.5</IPAddress><SubnetMask>255.0.0.0</SubnetMask>" +
            "<Gateway>10.0.0.1</Gateway><HTTPPort>81</HTTPPort><HTTPSPort>444</HTTPSPort><ServerPort>8001</ServerPort>" +
            "<IPv4DHCP>on</IPv4DHCP><Active>no</Active><OEMCode>O1</OEMCode>");

        Assert.Equal("aa:bb:cc:dd:ee:ff", device.Mac);
        Assert.Equal(("S1", "M1", "O1"), (device.Serial, device.Model, device.OemInfo));
        // Firmware holds the ShortFirmware form and FirmwareRaw holds the reported text unchanged.
        Assert.Equal(("V1.0 1", "V1.0 build 1"), (device.Firmware, device.FirmwareRaw));
        Assert.Equal(("10.0.0.5", "255.0.0.0", "10.0.0.1"), (device.IPv4, device.SubnetMask, device.Gateway));
        // ServerPort is read as CommandPort. Just above, IPv4DHCP "on" becomes true and Active
        // "no" becomes false.
        Assert.Equal((81, 444, 8001), (device.HttpPort, device.HttpsPort, device.CommandPort));
        Assert.True(device.Dhcp);
        Assert.False(device.Activated);
    }

    [Fact]
    public void The_source_address_stands_in_for_a_missing_IPv4_only()
    {
        // With no IPv4 reported, the source address fills IPv4. A reported IPv4 wins, and SourceIp
        // still holds the source. A null source leaves IPv4 empty.
        Assert.Equal("10.77.0.50", FromXml("<MAC>aa</MAC>").IPv4);
        var reported = FromXml("<IPv4Address>10.77.0.9</IPv4Address>");
        Assert.Equal(("10.77.0.9", "10.77.0.50"), (reported.IPv4, reported.SourceIp));
        Assert.Equal("", FromXml("<MAC>aa</MAC>", source: null).IPv4);
    }

    [Fact]
    public void Bad_numbers_become_zero_and_bad_booleans_unknown()
    {
        var device = FromXml("<HttpPort>eighty</HttpPort><CommandPort> 8000 </CommandPort><DiskNumber>-5</DiskNumber>" +
                             "<DHCP>maybe</DHCP><Activated>2</Activated>");

        // "eighty" gives 0, " 8000 " is trimmed to 8000, and -5 is kept as is, not clamped.
        Assert.Equal((0, 8000, -5), (device.HttpPort, device.CommandPort, device.Disks));
        Assert.Null(device.Dhcp);
        Assert.Null(device.Activated);
        Assert.Equal(("Not reported", "Not reported"), (device.DhcpText, device.ActivatedText));
    }

    [Fact]
    public void Key_prefers_MAC_then_serial_then_IPv4_then_source()
    {
        // A MAC without separators is normalised to colon pairs inside the key. With nothing to
        // identify the device and a null source, the key is "src:" with an empty suffix.
        Assert.Equal("mac:aa:bb:cc:dd:ee:ff", FromXml("<MAC>AABBCCDDEEFF</MAC><DeviceSN>S</DeviceSN>").Key());
        Assert.Equal("sn:S", FromXml("<DeviceSN>S</DeviceSN><IPv4Address>10.0.0.5</IPv4Address>").Key());
        Assert.Equal("ip:10.0.0.5", FromXml("<IPv4Address>10.0.0.5</IPv4Address>").Key());
        Assert.Equal("src:", FromXml("<Model>M</Model>", source: null).Key());
    }

    [Fact]
    public void Merge_keeps_the_first_reply_fills_what_it_lacked_appends_new_fields_and_counts()
    {
        var first = FromXml("<MAC>aa</MAC><DeviceSN>S1</DeviceSN><SoftwareVersion>V1</SoftwareVersion><X>1</X>");
        // The later reply has a different serial, a model under an alias, another firmware, a
        // changed X and a new Y.
        var later = SadpDevice.FromMessage(SadpMessage.TryParse(
            "<ProbeMatch><MAC>aa</MAC><DeviceSN>S2</DeviceSN><DeviceDescription>M2</DeviceDescription>" +
            "<SoftwareVersion>V2</SoftwareVersion><X>9</X><Y>2</Y></ProbeMatch>")!, null, Now.AddSeconds(3));
        later.Interface = "lab0";

        // Expected result: serial S1 and firmware V1 stay from the first reply, model M2 fills the
        // gap, Interface lab0 is taken, X stays 1 and Y is added.
        first.Merge(later);

        Assert.Equal(("S1", "M2", "V1", "lab0"), (first.Serial, first.Model, first.Firmware, first.Interface));
        Assert.Equal(("1", "2"), (first.Fields["X"], first.Fields["Y"]));
        // The first reply's order is kept, and keys new to it are appended in the later reply's
        // order.
        Assert.Equal(new[] { "MAC", "DeviceSN", "SoftwareVersion", "X", "DeviceDescription", "Y" }, first.Order);
        // Replies counts both replies, LastSeen moves to the later time, and FirstSeen is
        // unchanged.
        Assert.Equal((2, Now.AddSeconds(3), Now), (first.Replies, first.LastSeen, first.FirstSeen));
    }

    /// <summary>
    /// " AB-CD " is not six pairs, so it comes back trimmed and lowercased. Whitespace alone gives
    /// an empty string.
    /// </summary>
    [Theory]
    [InlineData("AA-BB-CC-DD-EE-FF", "aa:bb:cc:dd:ee:ff")]
    [InlineData(" AB-CD ", "ab-cd")]
    [InlineData("  ", "")]
    public void NormalizeMac_gives_colon_pairs_or_the_lowercased_input(string input, string expected) =>
        Assert.Equal(expected, SadpDevice.NormalizeMac(input));

    /// <summary>
    /// Only the lower-case word is dropped, so "Build" passes through unchanged.
    /// </summary>
    [Theory]
    [InlineData("V1.3.57 build 200117", "V1.3.57 200117")]
    [InlineData("V2.0 Build 5", "V2.0 Build 5")]
    [InlineData(" ", "")]
    public void ShortFirmware_drops_the_word_build(string input, string expected) =>
        Assert.Equal(expected, SadpDevice.ShortFirmware(input));

    /// <summary>
    /// Input is trimmed and case is ignored, and a value outside the known words gives null.
    /// </summary>
    [Theory]
    [InlineData(" TRUE ", true)]
    [InlineData("Off", false)]
    [InlineData("2", null)]
    public void ParseBool_knows_the_usual_words(string input, bool? expected) =>
        Assert.Equal(expected, SadpDevice.ParseBool(input));

    /// <summary>
    /// Priority is not activated, then wrong subnet, then unreachable. The tooltip joins every
    /// active condition with newlines in that same order.
    /// </summary>
    [Fact]
    public void The_status_shows_the_gravest_condition_and_the_tooltip_lists_them_all()
    {
        var device = new SadpDevice { Activated = false, WrongSubnet = true, WrongSubnetReason = "outside", Reachable = false };
        Assert.Equal("Not activated", device.StatusText);
        Assert.True(device.StatusIsWarning);
        // Not activated counts as a warning but not as danger.
        Assert.False(device.StatusIsDanger);
        Assert.Equal("Not activated: no admin password set\nWrong subnet: outside\nUnreachable: answers SADP but no TCP port responds",
            device.StatusTooltip);

        device.Activated = true;
        Assert.Equal("Wrong subnet", device.StatusText);
        Assert.True(device.StatusIsDanger);
        device.WrongSubnet = false;
        Assert.Equal("Unreachable", device.StatusText);
        // With every condition clear and reachability unknown, both texts are empty and nothing
        // counts as danger.
        device.Reachable = null;
        Assert.Equal(("", ""), (device.StatusText, device.StatusTooltip));
        Assert.False(device.StatusIsDanger);
    }

    /// <summary>
    /// One digital channel without a disk is a camera. Any analog channels or a disk make a
    /// recorder.
    /// </summary>
    [Fact]
    public void One_channel_and_no_disk_is_a_camera_more_channels_or_a_disk_a_recorder()
    {
        Assert.False(new SadpDevice { DigitalChannels = 1 }.LooksLikeRecorder);
        Assert.True(new SadpDevice { AnalogChannels = 4 }.LooksLikeRecorder);
        Assert.True(new SadpDevice { DigitalChannels = 1, Disks = 1 }.LooksLikeRecorder);
    }
}

public class SadpSubnetTests
{
    private static readonly SadpInterface Lab0 = new("lab0", IPAddress.Parse("10.77.0.1"), IPAddress.Parse("255.255.255.0"));

    [Fact]
    public void An_interface_knows_its_network_broadcast_and_members()
    {
        Assert.Equal(IPAddress.Parse("10.77.0.0"), Lab0.Network);
        Assert.Equal(IPAddress.Parse("10.77.0.255"), Lab0.DirectedBroadcast);
        // The with-expression widens the mask to /16, which moves the broadcast to 10.77.255.255.
        // An IPv6 address below is never contained.
        Assert.Equal(IPAddress.Parse("10.77.255.255"), (Lab0 with { Mask = IPAddress.Parse("255.255.0.0") }).DirectedBroadcast);
        Assert.True(Lab0.Contains(IPAddress.Parse("10.77.0.200")));
        Assert.False(Lab0.Contains(IPAddress.Parse("10.77.1.1")));
        Assert.False(Lab0.Contains(IPAddress.IPv6Loopback));
    }

    /// <summary>
    /// Empty or IPv6 addresses count as unusable. A matching network with a different mask names
    /// the interface. An empty mask gives no verdict.
    /// </summary>
    [Theory]
    [InlineData("", "255.255.255.0", "No usable IPv4 address reported")]
    [InlineData("fe80::1", "255.255.255.0", "No usable IPv4 address reported")]
    [InlineData("198.51.100.20", "255.255.255.0", "198.51.100.20 is outside every local subnet on this computer")]
    [InlineData("10.77.0.9", "255.255.0.0", "Netmask 255.255.0.0 differs from 255.255.255.0 on lab0")]
    [InlineData("10.77.0.9", "", "")]
    public void EvaluateSubnet_gives_the_reason_a_device_is_on_a_wrong_subnet(string ip, string mask, string reason)
    {
        var device = new SadpDevice { IPv4 = ip, SubnetMask = mask };

        SadpDiscovery.EvaluateSubnet(device, new[] { Lab0 });

        // WrongSubnet is true exactly when a reason is given.
        Assert.Equal(reason.Length > 0, device.WrongSubnet);
        Assert.Equal(reason, device.WrongSubnetReason);
    }

    /// <summary>
    /// Each call clears the earlier verdict first. With no interfaces, even an outside address is
    /// not judged wrong.
    /// </summary>
    [Fact]
    public void EvaluateSubnet_clears_an_earlier_verdict_and_judges_nothing_without_interfaces()
    {
        var device = new SadpDevice { IPv4 = "198.51.100.20" };
        SadpDiscovery.EvaluateSubnet(device, new[] { Lab0 });
        Assert.True(device.WrongSubnet);

        device.IPv4 = "10.77.0.9";
        SadpDiscovery.EvaluateSubnet(device, new[] { Lab0 });
        Assert.Equal((false, ""), (device.WrongSubnet, device.WrongSubnetReason));

        device.IPv4 = "198.51.100.20";
        SadpDiscovery.EvaluateSubnet(device, Array.Empty<SadpInterface>());
        Assert.False(device.WrongSubnet);
    }
}
