using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net;
using Avalonia;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelroTia.Models;
using VelroTia.Services;
using VelroTia.Services.Sadp;

namespace VelroTia.ViewModels;

/// <summary>
/// The scanner view: SADP replies as grid rows, with the filters, subnet chips and counts over them.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private const string LogSource = "Scanner";

    /// <summary>One discovery for the app's life.</summary>
    private readonly SadpDiscovery _discovery = new();

    private readonly LoggingService _log = LoggingService.Instance;

    /// <summary>Every device heard since the app started, by SadpDevice.Key, for List Cache.</summary>
    private readonly Dictionary<string, SadpDevice> _cache = new();

    private CancellationTokenSource? _scanCts;
    private Task _scanTask = Task.CompletedTask;
    private bool _hasScanned;

    public MainViewModel()
    {
        NetworkInterfaceOptions = SadpDiscovery.UsableInterfaces().Select(i => new NetworkInterfaceOption(i)).ToList();
        Subnets = new SubnetsViewModel(NetworkInterfaceOptions);
        Filter.PropertyChanged += (_, _) => ApplyFilters();
        _discovery.Status += message => _log.LogInfo(message, "SADP");
        // Replies arrive on socket threads; rows change on the UI thread, and only while a scan
        // runs, so a late reply cannot replace a row that the finished scan has evaluated.
        _discovery.DeviceSeen += (device, _) => Dispatcher.UIThread.Post(() =>
        {
            if (_scanCts != null)
                Upsert(device);
        });
    }

    /// <summary>The rows of the current scan, or of List Cache.</summary>
    public ObservableCollection<DiscoveredCamera> Devices { get; } = new();

    /// <summary>The rows the filters let through; the grid lists these.</summary>
    public ObservableCollection<DiscoveredCamera> FilteredDevices { get; } = new();

    public DeviceFilter Filter { get; } = new();

    public SubnetsViewModel Subnets { get; }

    public NetworkCameraRadarViewModel NetworkCameraRadarViewModel { get; } = new();

    public IReadOnlyList<NetworkInterfaceOption> NetworkInterfaceOptions { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCurrentScan), nameof(ReadyState), nameof(ReadyStateSubtitle))]
    private bool isRunning;

    [ObservableProperty]
    private DiscoveredCamera? selectedDevice;

    /// <summary>Lists only the devices whose last reachability check found an open TCP port.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActiveFilters))]
    private bool showResponding;

    /// <summary>0 shows the interface picker, 1 the subnet picker.</summary>
    [ObservableProperty]
    private int searchMode;

    public bool IsConnected => NetworkInterfaceOptions.Count > 0;

    public bool IsDarkMode => Application.Current?.ActualThemeVariant == ThemeVariant.Dark;

    public bool CanCurrentScan => !IsRunning && Subnets.SelectedNetworkInterface != null;

    public bool HasActiveFilters => Filter.IsActive || ShowResponding;

    public int TotalDevicesFound => Devices.Count;

    public int HighConfidenceCount => FilteredDevices.Count(c => c.ConfidenceScore >= 70);

    public int TpLinkDeviceCount =>
        FilteredDevices.Count(c => c.MacVendor.Contains("TP-Link", StringComparison.OrdinalIgnoreCase));

    /// <summary>Distinct MAC prefixes (OUIs) of listed devices whose vendor is not known.</summary>
    public List<string> UnknownHardwarePrefixes { get; private set; } = new();

    public int CameraCount => FilteredDevices.Count(c => c.DeviceType == DeviceType.Camera);

    public int NetworkDeviceCount => FilteredDevices.Count(c => c.DeviceType == DeviceType.NetworkDevice);

    /// <summary>Listed devices whose model or maker names a KVM.</summary>
    public int Count => FilteredDevices.Count(c =>
        c.Model.Contains("KVM", StringComparison.OrdinalIgnoreCase)
        || c.Manufacturer.Contains("KVM", StringComparison.OrdinalIgnoreCase));

    public string ReadyState =>
        IsRunning ? "Scanning…" : _hasScanned ? "No devices answered" : "Ready to scan";

    public string ReadyStateSubtitle =>
        IsRunning ? $"Sending SADP probes on {InterfaceNames}"
        : _hasScanned ? $"No SADP device replied on {InterfaceNames}"
        : $"Press Start scan to look for cameras on {InterfaceNames}";

    private string InterfaceNames => IsConnected
        ? string.Join(", ", NetworkInterfaceOptions.Select(o => o.DisplayName))
        : "no usable network interface";

    /// <summary>
    /// Runs one SADP scan, or returns the one that is running. Rows appear as replies arrive.
    /// </summary>
    public Task StartScan()
    {
        if (_scanCts == null)
            _scanTask = ScanAsync();
        return _scanTask;
    }

    public void StopScan() => _scanCts?.Cancel();

    partial void OnIsRunningChanged(bool value)
    {
        NetworkCameraRadarViewModel.IsNextScanScheduled = value;
        // The Run toggle binds IsRunning: checking it starts a scan, unchecking it stops one.
        if (value)
            _ = StartScan();
        else
            StopScan();
    }

    partial void OnShowRespondingChanged(bool value) => ApplyFilters();

    private async Task ScanAsync()
    {
        _scanCts = new CancellationTokenSource();
        IsRunning = true;
        Devices.Clear();
        NetworkCameraRadarViewModel.Devices.Clear();
        ApplyFilters();
        _log.LogInfo("Scan started", LogSource);
        try
        {
            var found = await _discovery.RunAsync(_scanCts.Token);
            _hasScanned = true;
            // The discovery returns the devices heard in this scan, evaluated for subnet and
            // reachability; they become or update its rows.
            foreach (var device in found)
            {
                Upsert(device);
                if (device.StatusTooltip.Length > 0)
                    _log.LogWarning($"{device.IPv4} {device.Model}: {device.StatusTooltip.Replace("\n", "; ")}", "SADP");
            }
            foreach (var subnet in Devices.GroupBy(c => SubnetOf(c.Sadp!)))
            {
                var isLocal = _discovery.Interfaces.Any(i => Subnet.Cidr(i) == subnet.Key);
                NetworkCameraRadarViewModel.Devices.Add(
                    new SubnetSuggestion(subnet.Key, isLocal, $"{subnet.Count()} device(s) answered on {subnet.Key}"));
            }
            _log.LogInfo($"Scan finished: {Devices.Count} device(s) answered", LogSource);
        }
        catch (Exception ex)
        {
            _log.LogError($"Scan failed: {ex.Message}", LogSource, ex.ToString());
        }
        finally
        {
            _scanCts.Dispose();
            _scanCts = null;
            IsRunning = false;
            ApplyFilters();
        }
    }

    /// <summary>Makes or updates the row of a device, matched by its SADP key.</summary>
    private void Upsert(SadpDevice device)
    {
        _cache[device.Key()] = device;
        var row = Devices.FirstOrDefault(c => c.Sadp?.Key() == device.Key());
        if (row != null)
        {
            Fill(row, device);
        }
        else
        {
            row = NewRow(device);
            Devices.Add(row);
            _log.LogInfo($"Found {device.IPv4} {device.Model} ({device.Mac}) on {device.Interface}", "SADP");
            _ = LookUpHostnameAsync(row);
        }
        ApplyFilters();
    }

    private static DiscoveredCamera NewRow(SadpDevice device)
    {
        var row = new DiscoveredCamera();
        Fill(row, device);
        return row;
    }

    private static void Fill(DiscoveredCamera row, SadpDevice device)
    {
        row.IpAddress = device.IPv4;
        row.MacAddress = device.Mac;
        row.Model = device.Model;
        row.Firmware = device.Firmware;
        if (device.OemInfo.Length > 0)
            row.Manufacturer = device.OemInfo;
        row.DetectionMethod = "SADP";
        row.DiscoveredServices = new() { "SADP" };
        row.Ports = new[] { device.HttpPort, device.HttpsPort, device.CommandPort }.Where(p => p > 0).Distinct().ToList();
        row.Sadp = device;
        row.LastScannedTime = device.LastSeen;
        row.CalculateConfidenceScore();
        row.ClassifyDeviceType();
    }

    private static async Task LookUpHostnameAsync(DiscoveredCamera row)
    {
        try
        {
            row.Hostname = (await Dns.GetHostEntryAsync(IPAddress.Parse(row.IpAddress))).HostName;
        }
        catch (Exception)
        {
            // No reverse entry, or no usable address: the column stays empty.
        }
    }

    /// <summary>The network a device reports for itself, such as "10.77.0.0/24".</summary>
    private static string SubnetOf(SadpDevice device)
    {
        var ip = IPAddress.TryParse(device.IPv4, out var parsed) ? parsed : IPAddress.Any;
        // An unreported mask is taken as /24, as SadpDiscovery does for interfaces.
        var mask = IPAddress.TryParse(device.SubnetMask, out var reported) ? reported : IPAddress.Parse("255.255.255.0");
        return Subnet.Cidr(new SadpInterface(device.Interface, ip, mask));
    }

    private void ApplyFilters()
    {
        FilteredDevices.Clear();
        foreach (var camera in Devices.Where(c => Filter.Matches(c) && (!ShowResponding || c.Sadp?.Reachable == true)))
            FilteredDevices.Add(camera);
        UnknownHardwarePrefixes = FilteredDevices
            .Where(c => c.MacVendor.Length == 0 && c.MacAddress.Length >= 8)
            .Select(c => c.MacAddress[..8])
            .Distinct()
            .ToList();
        foreach (var name in new[]
                 {
                     nameof(TotalDevicesFound), nameof(HighConfidenceCount), nameof(TpLinkDeviceCount),
                     nameof(UnknownHardwarePrefixes), nameof(CameraCount), nameof(NetworkDeviceCount), nameof(Count),
                     nameof(HasActiveFilters), nameof(ReadyState), nameof(ReadyStateSubtitle),
                 })
            OnPropertyChanged(name);
    }

    /// <summary>Lists every device heard since the app started, with when it was last heard.</summary>
    [RelayCommand]
    private void ListCache()
    {
        Devices.Clear();
        foreach (var device in _cache.Values)
            Devices.Add(NewRow(device));
        ApplyFilters();
        _log.LogInfo($"Listed {Devices.Count} cached device(s)", LogSource);
    }

    /// <summary>Scans, then shows only the subnet of the selected interface.</summary>
    [RelayCommand]
    private async Task CurrentScan()
    {
        await StartScan();
        if (Subnets.SelectedNetworkInterface is { } selected)
            Filter.SubnetFilter = selected.Cidr;
    }

    /// <summary>
    /// Checks again whether a TCP port of the selected device answers, or of every listed device
    /// when none is selected.
    /// </summary>
    [RelayCommand]
    private async Task IpTest()
    {
        var rows = (SelectedDevice != null ? new[] { SelectedDevice } : FilteredDevices.ToArray())
            .Where(c => c.Sadp != null).ToList();
        await Task.WhenAll(rows.Select(c => _discovery.CheckReachableAsync(c.Sadp!, CancellationToken.None)));
        foreach (var row in rows)
        {
            _log.LogInfo(row.Sadp!.Reachable == true
                ? $"IP Test: {row.IpAddress} responds"
                : $"IP Test: {row.IpAddress} does not respond on any TCP port", LogSource);
        }
        ApplyFilters();
    }

    [RelayCommand]
    private void ToggleDarkMode()
    {
        if (Application.Current is not { } app)
            return;
        app.RequestedThemeVariant = IsDarkMode ? ThemeVariant.Light : ThemeVariant.Dark;
        OnPropertyChanged(nameof(IsDarkMode));
    }

    /// <summary>Opens http://ip:port of a device in the system's browser.</summary>
    [RelayCommand]
    private void OpenWebInterface(DiscoveredCamera camera)
    {
        var port = camera.Sadp is { HttpPort: > 0 } sadp ? sadp.HttpPort : 80;
        var url = $"http://{camera.IpAddress}:{port}";
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            _log.LogInfo($"Opened {url}", LogSource);
        }
        catch (Exception ex)
        {
            _log.LogError($"Could not open {url}: {ex.Message}", LogSource);
        }
    }
}
