using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using VelroTia.Models;

namespace VelroTia.ViewModels;

/// <summary>An entry of the device-type filter; a null Type shows every device.</summary>
public sealed record DeviceTypeFilterItem(DeviceType? Type);

/// <summary>
/// The filter boxes above the grid: subnet, IP address and device type.
/// </summary>
public partial class DeviceFilter : ObservableObject
{
    public DeviceFilter()
    {
        DeviceTypeFilter = DeviceTypes[0];
    }

    public IReadOnlyList<DeviceTypeFilterItem> DeviceTypes { get; } =
        Enum.GetValues<DeviceType>().Select(t => new DeviceTypeFilterItem(t)).Prepend(new DeviceTypeFilterItem(null)).ToList();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsActive))]
    private string subnetFilter = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsActive))]
    private string ipFilter = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsActive))]
    private DeviceTypeFilterItem? deviceTypeFilter;

    public bool IsActive =>
        !string.IsNullOrWhiteSpace(SubnetFilter) || !string.IsNullOrWhiteSpace(IpFilter) || DeviceTypeFilter?.Type != null;

    public bool Matches(DiscoveredCamera camera)
    {
        if (DeviceTypeFilter?.Type is { } type && camera.DeviceType != type)
            return false;
        if (!string.IsNullOrWhiteSpace(IpFilter) && !camera.IpAddress.Contains(IpFilter.Trim()))
            return false;
        if (string.IsNullOrWhiteSpace(SubnetFilter))
            return true;
        // A CIDR such as "10.77.0.0/24" matches by network; other text is an address prefix.
        var subnet = SubnetFilter.Trim();
        if (IPNetwork.TryParse(subnet, out var network))
            return IPAddress.TryParse(camera.IpAddress, out var ip) && network.Contains(ip);
        return camera.IpAddress.StartsWith(subnet);
    }
}
