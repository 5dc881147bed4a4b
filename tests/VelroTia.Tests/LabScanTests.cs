using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using VelroTia.Models;
using VelroTia.Services;
using VelroTia.Services.Sadp;
using VelroTia.ViewModels;
using VelroTia.Views;
using Xunit;

namespace VelroTia.Tests;

/// <summary>The scanner view's jobs against the stand-in devices, inside the lab only.</summary>
public class LabScanTests : IClassFixture<LabDevices>
{
    /// <summary>Opens the app and presses Start scan; returns when the scan has ended.</summary>
    private static async Task<(MainWindow Window, MainView View, MainViewModel Vm)> ScannedAppAsync()
    {
        // Fails at once outside the lab, before any UI is opened.
        LabDevices.AssertInsideLab();
        var app = Ui.OpenApp();
        Ui.Click(app.View.FindControl<Button>("StartButton")!);
        // Awaiting the scan ensures the grid is final, and UpdateLayout then realizes its rows so
        // the visual-tree lookups in callers can find them.
        await app.Vm.StartScan();
        app.Window.UpdateLayout();
        return app;
    }

    /// <summary>
    /// Single fails if the address is missing from the grid or listed twice.
    /// </summary>
    private static DiscoveredCamera Row(MainViewModel vm, string ip) => vm.FilteredDevices.Single(c => c.IpAddress == ip);

    /// <summary>
    /// Sorting makes the comparisons independent of the grid's row order.
    /// </summary>
    private static IEnumerable<string> ListedIps(MainViewModel vm) => vm.FilteredDevices.Select(c => c.IpAddress).Order();

    [AvaloniaFact]
    public async Task Start_scan_lists_both_devices_with_reported_fields_score_and_type_and_flags_the_recorder()
    {
        LabDevices.AssertInsideLab();
        var (_, view, vm) = Ui.OpenApp();
        var start = view.FindControl<Button>("StartButton")!;
        var progress = view.FindControl<ProgressBar>("ScanProgress")!;

        Ui.Click(start);
        var scan = vm.StartScan();
        // While a scan runs, Start is disabled and the progress bar is shown.
        Assert.False(start.IsEnabled);
        Assert.True(progress.IsVisible);
        var clock = Stopwatch.StartNew();
        // Polls every 50 ms, for at most 4 s, until both rows appear.
        while (vm.FilteredDevices.Count < 2 && clock.Elapsed < TimeSpan.FromSeconds(4))
            await Task.Delay(50);
        // The scan is still running at this point, which shows that rows are added during the
        // listen window and not only when it ends.
        Assert.True(vm.IsRunning, "both rows are listed before the listen window ends");
        Assert.Equal(2, vm.FilteredDevices.Count);
        // The grid is bound to the same collection the view model filters.
        Assert.Same(vm.FilteredDevices, view.FindControl<DataGrid>("DevicesGrid")!.ItemsSource);

        await scan;
        // Start and the progress bar are checked only after a further 50 ms pause past the end of
        // the scan.
        await Task.Delay(50);
        Assert.True(start.IsEnabled);
        Assert.False(progress.IsVisible);

        var camera = Row(vm, "10.77.0.2");
        // The row holds the MAC in lower case with colons, and in the firmware text the build
        // marker becomes a space.
        Assert.Equal("aa:bb:cc:00:00:02", camera.MacAddress);
        Assert.Equal("DS-2CD2143G2-I", camera.Model);
        Assert.Equal("V5.7.3 220112", camera.Firmware);
        Assert.Equal("SADP", camera.Services);
        // Open ports are listed in ascending order: the command port, then the HTTP port.
        Assert.Equal("8000, 8081", camera.OpenPorts);
        Assert.Equal(100, camera.ConfidenceScore);
        Assert.Equal(DeviceType.Camera, camera.DeviceType);
        // The camera accepts TCP on its HTTP port and sits on a local /24, so it is reachable and
        // on the right subnet.
        Assert.True(camera.Sadp!.Reachable);
        Assert.False(camera.Sadp.WrongSubnet);

        var recorder = Row(vm, "198.51.100.20");
        Assert.Equal("ACME", recorder.Manufacturer);
        Assert.Equal("DS-7608NI-K2", recorder.Model);
        Assert.Equal("V4.30.085 200916", recorder.Firmware);
        Assert.Equal(DeviceType.NvrDvr, recorder.DeviceType);
        Assert.True(recorder.Sadp!.IsNotActivated);
        // The recorder lies outside every local subnet and no TCP port answers, so both flags are
        // set.
        Assert.True(recorder.Sadp.WrongSubnet);
        Assert.False(recorder.Sadp.Reachable);
        Assert.NotNull(recorder.LastScannedTime);

        // The last warning in the shared log gathers every SADP problem of the recorder on one
        // line that starts with its IP.
        var warning = LoggingService.Instance.Logs.Last(e => e.Level == LogLevel.Warning);
        Assert.StartsWith("198.51.100.20", warning.Message);
        Assert.Contains("Not activated", warning.Message);
        Assert.Contains("Wrong subnet: 198.51.100.20 is outside every local subnet", warning.Message);
        Assert.Contains("Unreachable", warning.Message);
        // Both rows count as high confidence.
        Assert.Equal(2, vm.HighConfidenceCount);
    }

    [AvaloniaFact]
    public async Task Stop_ends_a_scan_before_its_listen_window()
    {
        LabDevices.AssertInsideLab();
        var (_, view, vm) = Ui.OpenApp();
        var clock = Stopwatch.StartNew();
        Ui.Click(view.FindControl<Button>("StartButton")!);
        var scan = vm.StartScan();
        // Waits up to 3 s for a first row, so the Stop click lands while the scan is still
        // listening.
        while (vm.FilteredDevices.Count == 0 && clock.Elapsed < TimeSpan.FromSeconds(3))
            await Task.Delay(20);

        Ui.Click(view.FindControl<Button>("StopButton")!);
        await scan;

        // The whole scan has to end in under 3 s, before its listen window would have closed.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(3), $"the scan took {clock.Elapsed}");
        Assert.False(vm.IsRunning);
        Assert.True(view.FindControl<Button>("StartButton")!.IsEnabled);
        Assert.False(view.FindControl<Button>("StopButton")!.IsEnabled);
    }

    /// <summary>
    /// A plain Fact that uses SadpDiscovery directly, with no window.
    /// </summary>
    [Fact]
    public async Task A_second_run_returns_and_reports_as_new_only_the_devices_that_answer_it()
    {
        LabDevices.AssertInsideLab();
        var discovery = new SadpDiscovery();
        using var gone = new CancellationTokenSource();
        _ = SadpDeviceStandIn.Program.RunAsync(new[] { "--ip", "10.77.0.9", "--mac", "AA-BB-CC-00-00-09" }, gone.Token);
        Assert.Contains(await discovery.RunAsync(CancellationToken.None), d => d.IPv4 == "10.77.0.9");
        gone.Cancel();
        var reportedNew = new ConcurrentBag<string>();
        // The handler is attached only for the second run, so it records just that run's isNew
        // reports.
        discovery.DeviceSeen += (device, isNew) => { if (isNew) reportedNew.Add(device.IPv4); };

        var found = await discovery.RunAsync(CancellationToken.None);

        // The silent device is left out of the second run's result.
        Assert.Equal(new[] { "10.77.0.2", "198.51.100.20" }, found.Select(d => d.IPv4).Order());
        // Both devices are reported as new again although the first run heard them, so "new" is
        // judged per run.
        Assert.Equal(new[] { "10.77.0.2", "198.51.100.20" }, reportedNew.Order());
    }

    [AvaloniaFact]
    public async Task Filters_narrow_the_grid_mark_it_filtered_and_update_the_counts()
    {
        var (_, view, vm) = await ScannedAppAsync();
        var boxes = view.GetLogicalDescendants().OfType<TextBox>().ToList();
        // The text boxes are told apart by their watermark.
        var subnetBox = boxes.Single(b => b.Watermark == "Subnet filter");
        var ipBox = boxes.Single(b => b.Watermark == "IP address");
        var typeBox = view.GetLogicalDescendants().OfType<ComboBox>().Single(c => c.ItemsSource == vm.Filter.DeviceTypes);
        // The toggle is found by the label text inside it.
        var responds = view.GetLogicalDescendants().OfType<ToggleButton>()
            .Single(t => t.GetLogicalDescendants().OfType<TextBlock>().Any(b => b.Text == "Responds to ping"));
        Assert.False(vm.HasActiveFilters);
        Assert.Equal(1, vm.CameraCount);

        ipBox.Text = "10.77";
        Assert.Equal(new[] { "10.77.0.2" }, ListedIps(vm));
        Assert.True(vm.HasActiveFilters);
        // Each filter is cleared before the next is set, because filters combine.
        ipBox.Text = "";

        typeBox.SelectedItem = vm.Filter.DeviceTypes.Single(t => t.Type == DeviceType.NvrDvr);
        Assert.Equal(new[] { "198.51.100.20" }, ListedIps(vm));
        // CameraCount counts only the rows that pass the filter, so it is 0 when only the recorder
        // is shown.
        Assert.Equal(0, vm.CameraCount);
        // Item 0 is the all-types entry.
        typeBox.SelectedIndex = 0;

        // Subnet text without a slash is matched as an address prefix.
        subnetBox.Text = "198.51.";
        Assert.Equal(new[] { "198.51.100.20" }, ListedIps(vm));
        subnetBox.Text = "";

        // Only the reachable camera passes the "Responds to ping" filter.
        responds.IsChecked = true;
        Assert.Equal(new[] { "10.77.0.2" }, ListedIps(vm));
        responds.IsChecked = false;

        Assert.Equal(2, vm.FilteredDevices.Count);
        // TotalDevicesFound stays at 2 whatever the filters hide.
        Assert.Equal(2, vm.TotalDevicesFound);
        Assert.False(vm.HasActiveFilters);
    }

    [AvaloniaFact]
    public async Task A_subnet_chip_filters_the_grid_to_its_subnet_and_a_second_click_clears_it()
    {
        var (_, view, vm) = await ScannedAppAsync();
        // Subnet chips are the buttons whose Tag holds a CIDR string.
        var chips = view.GetVisualDescendants().OfType<Button>().Where(b => b.Tag is string).ToList();
        // Each chip uses its device's mask: /24 for the camera and /16 for the recorder's
        // 255.255.0.0.
        Assert.Equal(new[] { "10.77.0.0/24", "198.51.0.0/16" }, chips.Select(c => (string)c.Tag!).Order());
        var local = chips.Single(c => (string)c.Tag! == "10.77.0.0/24");
        var remote = chips.Single(c => (string)c.Tag! == "198.51.0.0/16");
        Assert.Contains(local.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "This network" && t.IsVisible);
        Assert.DoesNotContain(remote.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "This network" && t.IsVisible);

        // The first click puts the chip's CIDR into the subnet filter, and a second click on the
        // same chip clears it.
        Ui.Click(local);
        Assert.Equal("10.77.0.0/24", vm.Filter.SubnetFilter);
        Assert.Equal(new[] { "10.77.0.2" }, ListedIps(vm));

        Ui.Click(local);
        Assert.Equal("", vm.Filter.SubnetFilter);
        Assert.Equal(2, vm.FilteredDevices.Count);
    }

    [AvaloniaFact]
    public async Task Preview_copies_the_rows_info_with_its_SADP_flags()
    {
        var (window, view, vm) = await ScannedAppAsync();
        // Each row's preview button carries that row as its Tag.
        var preview = view.GetVisualDescendants().OfType<Button>()
            .Single(b => b.Tag is DiscoveredCamera { IpAddress: "198.51.100.20" });

        Ui.Click(preview);
        var text = await window.Clipboard!.GetTextAsync();

        // Lines are separated by "\n", and the SADP block follows a blank line.
        Assert.StartsWith("IP: 198.51.100.20\nManufacturer: ACME\nModel: DS-7608NI-K2\n", text);
        Assert.Contains("\n\nSADP:\n", text);
        Assert.Contains("Activated: No (no admin password set)", text);
        Assert.Contains("Reported IP: 198.51.100.20 / 255.255.0.0", text);
        Assert.Contains("Wrong subnet: 198.51.100.20 is outside every local subnet on this computer", text);
        Assert.Contains("Unreachable: answers SADP but no TCP port responds", text);
    }

    [AvaloniaFact]
    public async Task List_Cache_lists_every_device_heard_since_the_start_with_its_last_seen_time()
    {
        LabDevices.AssertInsideLab();
        var (_, view, vm) = Ui.OpenApp();
        using var gone = new CancellationTokenSource();
        _ = SadpDeviceStandIn.Program.RunAsync(new[] { "--ip", "10.77.0.9", "--mac", "AA-BB-CC-00-00-09", "--model", "GONE" }, gone.Token);
        await vm.StartScan();
        // Records when the extra device was heard, before it goes silent.
        var heardAt = Row(vm, "10.77.0.9").LastScannedTime;
        gone.Cancel();
        await vm.StartScan();
        // After the second scan the grid lists only the devices that answered it.
        Assert.Equal(new[] { "10.77.0.2", "198.51.100.20" }, ListedIps(vm));

        var listCache = view.GetLogicalDescendants().OfType<Button>().Single(b => b.Command == vm.ListCacheCommand);
        Assert.True(listCache.IsVisible);
        // List Cache restores every device heard since the app opened.
        Ui.Click(listCache);

        Assert.Equal(new[] { "10.77.0.2", "10.77.0.9", "198.51.100.20" }, ListedIps(vm));
        // The silent device keeps the time it was last heard, while the camera's time moved on
        // with the second scan.
        Assert.Equal(heardAt, Row(vm, "10.77.0.9").LastScannedTime);
        Assert.True(Row(vm, "10.77.0.2").LastScannedTime > heardAt);
    }

    [AvaloniaFact]
    public async Task IP_Test_rechecks_the_selected_device_or_every_listed_one()
    {
        LabDevices.AssertInsideLab();
        var (_, view, vm) = Ui.OpenApp();
        using var late = new CancellationTokenSource();
        // A camera whose web server is down during the scan.
        _ = SadpDeviceStandIn.Program.RunAsync(new[] { "--ip", "10.77.0.1", "--mac", "AA-BB-CC-00-00-01", "--http-port", "8093", "--no-tcp" }, late.Token);
        await vm.StartScan();
        late.Cancel();
        var camera = Row(vm, "10.77.0.1");
        Assert.False(camera.Sadp!.Reachable);
        var ipTest = view.GetLogicalDescendants().OfType<Button>().Single(b => b.Command == vm.IpTestCommand);

        // The test opens port 8093 itself so that the recheck finds it open.
        var web = new TcpListener(IPAddress.Any, 8093);
        web.Start();
        try
        {
            // With a device selected, IP Test checks only that device.
            vm.SelectedDevice = camera;
            Ui.Click(ipTest);
            await vm.IpTestCommand.ExecutionTask!;
            Assert.True(camera.Sadp.Reachable);
            Assert.Contains(LoggingService.Instance.Logs, e => e.Message == "IP Test: 10.77.0.1 responds");
            // Once reachable, the camera passes the "Responds to ping" filter.
            vm.ShowResponding = true;
            Assert.Contains(camera, vm.FilteredDevices);
            vm.ShowResponding = false;
        }
        finally
        {
            web.Stop();
        }

        // With no selection IP Test checks every listed row; port 8093 is closed again by now, so
        // the camera drops back to unreachable.
        vm.SelectedDevice = null;
        Ui.Click(ipTest);
        await vm.IpTestCommand.ExecutionTask!;
        Assert.False(camera.Sadp.Reachable);
        Assert.True(Row(vm, "10.77.0.2").Sadp!.Reachable);
        Assert.Contains(LoggingService.Instance.Logs, e => e.Message == "IP Test: 198.51.100.20 does not respond on any TCP port");
    }

    [AvaloniaFact]
    public async Task Current_Subnet_scans_then_shows_the_selected_interfaces_subnet()
    {
        LabDevices.AssertInsideLab();
        var (_, view, vm) = Ui.OpenApp();
        var button = view.FindControl<Button>("CurrentScanButton")!;
        Assert.True(button.IsEffectivelyEnabled);

        Ui.Click(button);
        // The command cannot run again while it is running.
        Assert.False(vm.CanCurrentScan);
        await vm.CurrentScanCommand.ExecutionTask!;

        // The subnet filter takes the selected interface's CIDR, the local /24.
        Assert.Equal(vm.Subnets.SelectedNetworkInterface!.Cidr, vm.Filter.SubnetFilter);
        Assert.Equal("10.77.0.0/24", vm.Filter.SubnetFilter);
        Assert.Equal(new[] { "10.77.0.2" }, ListedIps(vm));
        // The scan found both devices, although the filter shows only one.
        Assert.Equal(2, vm.TotalDevicesFound);
    }

    [AvaloniaFact]
    public void Interface_picker_lists_the_usable_interfaces_and_the_header_shows_the_selected_one()
    {
        LabDevices.AssertInsideLab();
        var (window, view, vm) = Ui.OpenApp();
        // Each option shows the interface name and its address with prefix length.
        Assert.Equal(new[] { "lab0 10.77.0.1/24", "lab1 10.77.0.2/24" }, vm.NetworkInterfaceOptions.Select(o => o.DisplayName).Order());
        var picker = view.GetLogicalDescendants().OfType<ComboBox>().Single(c => c.ItemsSource == vm.NetworkInterfaceOptions);
        Assert.True(picker.IsVisible);
        Assert.NotNull(picker.SelectedItem);
        Assert.True(vm.IsConnected);

        var other = vm.NetworkInterfaceOptions.Single(o => o != picker.SelectedItem);
        // Choosing the other interface updates Subnets and the header text.
        picker.SelectedItem = other;
        window.UpdateLayout();
        Assert.Same(other, vm.Subnets.SelectedNetworkInterface);
        Assert.Contains(view.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == other.DisplayName && t.IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public async Task Web_interface_command_opens_the_devices_address()
    {
        var (_, _, vm) = await ScannedAppAsync();
        var opened = Ui.RecordOpenedUrls();

        // The address opened is built from the row's IP and the HTTP port, 8081, that the device
        // reported over SADP.
        vm.OpenWebInterfaceCommand.Execute(Row(vm, "10.77.0.2"));

        Assert.Equal("http://10.77.0.2:8081", (await Ui.WaitForTextAsync(opened)).Trim());
    }
}
