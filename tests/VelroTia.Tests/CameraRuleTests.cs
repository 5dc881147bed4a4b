/*
 * Plain xUnit tests of rules that need no window: DiscoveredCamera scoring, device-type
 * classification and display text, IdentityEvidence and IdentityGuess text, and DeviceFilter
 * matching. Each case is built with object initializers, and the expected reason strings record
 * both the order and the sign of every scoring step.
 */
using VelroTia.Models;
using VelroTia.Services.Identification;
using VelroTia.Services.Sadp;
using VelroTia.ViewModels;
using Xunit;

namespace VelroTia.Tests;

public class DiscoveredCameraTests
{
    /// <summary>
    /// Runs scoring and then classification on the same camera and returns it, so a test can read
    /// ConfidenceScore, ConfidenceReason and DeviceType together.
    /// </summary>
    private static DiscoveredCamera Scored(DiscoveredCamera camera)
    {
        camera.CalculateConfidenceScore();
        camera.ClassifyDeviceType();
        return camera;
    }

    [Fact]
    public void The_score_is_clamped_to_0_to_100_and_the_reasons_keep_every_step()
    {
        // 95 + 85 + 90 = 270 is clamped to 100, yet the reason keeps all three steps; the SADP
        // step comes from the Sadp object even though "SADP" is not in DiscoveredServices.
        var strong = Scored(new DiscoveredCamera { DiscoveredServices = new() { "ONVIF", "RTSP" }, Ports = new() { 554 }, Sadp = new SadpDevice() });
        Assert.Equal(100, strong.ConfidenceScore);
        Assert.Equal("+95: ONVIF WS-Discovery, +85: RTSP on standard port, +90: SADP reply", strong.ConfidenceReason);

        var proxmox = Scored(new DiscoveredCamera
        {
            Ports = new() { 8006 }, PageTitle = "Proxmox Virtual Environment", MacVendor = "Proxmox Server Solutions",
        });
        // -100 - 100 = -200 is clamped to 0; the page-title step is listed before the MAC-vendor
        // step.
        Assert.Equal(0, proxmox.ConfidenceScore);
        Assert.Equal("-100: Proxmox server, -100: Proxmox MAC vendor", proxmox.ConfidenceReason);
    }

    [Fact]
    public void Camera_API_ports_count_once_and_each_server_port_counts()
    {
        // Three camera API ports score 40 in total, not 40 per port.
        Assert.Equal(40, Scored(new DiscoveredCamera { Ports = new() { 37777, 8000, 34567 } }).ConfidenceScore);

        var server = Scored(new DiscoveredCamera { DiscoveredServices = new() { "SADP" }, Ports = new() { 22, 3389 } });
        // 90 - 30 - 30 = 30; RDP is listed before SSH although port 22 comes first in Ports, so
        // the reasons follow the order of the rules, not the order of the ports.
        Assert.Equal(30, server.ConfidenceScore);
        Assert.Equal("+90: SADP reply, -30: RDP port 3389, -30: SSH port 22", server.ConfidenceReason);
    }

    [Fact]
    public void A_camera_win_flips_to_recorder_only_when_close_and_named_so()
    {
        // ONVIF alone leaves the camera lead small enough for an "NVR" page title to flip the type
        // to recorder.
        Assert.Equal(DeviceType.NvrDvr, Scored(new DiscoveredCamera { DiscoveredServices = new() { "ONVIF" }, PageTitle = "NVR login" }).DeviceType);
        // ONVIF plus RTSP widens the camera lead, so the same title no longer flips it.
        Assert.Equal(DeviceType.Camera,
            Scored(new DiscoveredCamera { DiscoveredServices = new() { "ONVIF", "RTSP" }, PageTitle = "NVR login" }).DeviceType);
    }

    [Fact]
    public void A_SADP_reply_makes_a_recorder_or_a_camera_and_no_signal_leaves_Unknown()
    {
        // A SADP reply with 8 digital channels classifies as a recorder, while one with a single
        // channel stays a camera.
        Assert.Equal(DeviceType.NvrDvr, Scored(new DiscoveredCamera { Sadp = new SadpDevice { DigitalChannels = 8 } }).DeviceType);
        Assert.Equal(DeviceType.Camera, Scored(new DiscoveredCamera { Sadp = new SadpDevice { DigitalChannels = 1 } }).DeviceType);
        // An unrelated port gives no signal either way, so the type stays Unknown.
        Assert.Equal(DeviceType.Unknown, Scored(new DiscoveredCamera { Ports = new() { 12345 } }).DeviceType);
    }

    [Fact]
    public void The_display_name_skips_placeholder_makers_and_the_subtitle_never_repeats_it()
    {
        // The placeholder maker "Unknown" is skipped and the MAC vendor is used instead.
        Assert.Equal("Hikvision", new DiscoveredCamera { Manufacturer = "Unknown", MacVendor = "Hikvision" }.DisplayName);
        // Lower-case "unknown" is not treated as a placeholder, so that check is case-sensitive.
        Assert.Equal("unknown", new DiscoveredCamera { Manufacturer = "unknown", MacVendor = "Hikvision" }.DisplayName);
        Assert.Equal("Resolved", new DiscoveredCamera { IdentityName = "Resolved", Manufacturer = "Acme" }.DisplayName);
        // "LAN Segmented" is also skipped as a vendor, which leaves the generic "Unknown device".
        Assert.Equal("Unknown device", new DiscoveredCamera { MacVendor = "LAN Segmented" }.DisplayName);

        var titled = new DiscoveredCamera { PageTitle = "Login" };
        // When the page title becomes the name, the subtitle is empty so the title is not shown
        // twice.
        Assert.Equal(("Login", ""), (titled.DisplayName, titled.DisplaySubtitle));
        Assert.Equal("Login", new DiscoveredCamera { Manufacturer = "Acme", PageTitle = "Login" }.DisplaySubtitle);
        // Model is preferred over IdentityModel; IdentityModel is used only when Model is unset.
        Assert.Equal("M1", new DiscoveredCamera { Model = "M1", IdentityModel = "M2" }.DisplaySubtitle);
        Assert.Equal("M2", new DiscoveredCamera { IdentityModel = "M2" }.DisplaySubtitle);
    }
}

public class IdentityTests
{
    [Fact]
    public void Evidence_text_drops_empty_parts_and_falls_back_to_the_label_then_a_question_mark()
    {
        // A null maker is dropped, so no extra space appears before the model.
        Assert.Equal("snmp: X (80%) - sysDescr", new IdentityEvidence("snmp", null, "X", 80, "sysDescr").ToString());
        Assert.Equal("snmp: Hik X (80%) - d", new IdentityEvidence("snmp", "Hik", "X", 80, "d").ToString());
        // With an empty maker and a null model, the sixth argument, the label, is shown instead.
        Assert.Equal("mdns: Label (50%) - d", new IdentityEvidence("mdns", "", null, 50, "d", "Label").ToString());
        // With no maker, model or label the text shows "?".
        Assert.Equal("http: ? (10%) - d", new IdentityEvidence("http", null, null, 10, "d").ToString());
    }

    [Fact]
    public void A_guess_is_named_by_its_maker_else_its_label()
    {
        var none = Array.Empty<IdentityEvidence>();
        Assert.Equal("Hik", new IdentityGuess("Hik", null, "Label", 90, "snmp", none).Name);
        // With no maker, the guess takes its name from the label.
        Assert.Equal("Label", new IdentityGuess(null, "M", "Label", 40, null, none).Name);
    }
}

public class DeviceFilterTests
{
    private static readonly DiscoveredCamera[] Rows =
    {
        new() { IpAddress = "10.77.0.2", DeviceType = DeviceType.Camera },
        new() { IpAddress = "10.77.1.2", DeviceType = DeviceType.NvrDvr },
        new() { IpAddress = "10.77.10.5", DeviceType = DeviceType.Camera },
    };

    /// <summary>
    /// Keeps the order of Rows, so the expected arrays are listed in that order.
    /// </summary>
    private static string[] Listed(DeviceFilter filter) => Rows.Where(filter.Matches).Select(r => r.IpAddress).ToArray();

    [Fact]
    public void The_subnet_box_takes_a_CIDR_as_a_network_and_other_text_as_an_address_prefix()
    {
        // Surrounding spaces are trimmed, and the /24 network matches only 10.77.0.x.
        Assert.Equal(new[] { "10.77.0.2" }, Listed(new DeviceFilter { SubnetFilter = " 10.77.0.0/24 " }));
        Assert.Equal(new[] { "10.77.1.2", "10.77.10.5" }, Listed(new DeviceFilter { SubnetFilter = "10.77.1" }));
    }

    [Fact]
    public void Filters_combine_and_count_as_active_only_while_set()
    {
        var filter = new DeviceFilter { SubnetFilter = "10.77.0.0/16" };
        // The /16 network covers all three rows, and the Camera type then removes the recorder.
        filter.DeviceTypeFilter = filter.DeviceTypes.Single(t => t.Type == DeviceType.Camera);
        Assert.Equal(new[] { "10.77.0.2", "10.77.10.5" }, Listed(filter));
        filter.IpFilter = "10.5";
        Assert.Equal(new[] { "10.77.10.5" }, Listed(filter));
        Assert.True(filter.IsActive);

        // Whitespace-only text counts as unset, and item 0 of DeviceTypes puts no limit on type.
        filter.SubnetFilter = filter.IpFilter = " ";
        filter.DeviceTypeFilter = filter.DeviceTypes[0];
        Assert.Equal(3, Listed(filter).Length);
        Assert.False(filter.IsActive);
    }
}
