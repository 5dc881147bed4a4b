using System.Collections.ObjectModel;
using System.Net;
using System.Numerics;
using Avalonia.Controls.Documents;
using CommunityToolkit.Mvvm.ComponentModel;
using VelroTia.Services.Sadp;

namespace VelroTia.ViewModels
{
    /// <summary>
    /// Equality compares Cidr, IsLocal and Hint together; all three must match.
    /// </summary>
    public sealed record SubnetSuggestion(string Cidr, bool IsLocal, string Hint);

    /// <summary>
    /// A usable interface, as the picker and the header show it: "lab0 10.77.0.1/24".
    /// </summary>
    public sealed record NetworkInterfaceOption(SadpInterface Interface)
    {
        public string DisplayName => $"{Interface.Name} {Interface.Address}/{Subnet.PrefixLength(Interface.Mask)}";

        /// <summary>Material icon name for the picker.</summary>
        public string Icon => "Lan";

        /// <summary>The interface's network, such as "10.77.0.0/24".</summary>
        public string Cidr => Subnet.Cidr(Interface);

        public override string ToString() => DisplayName;
    }

    /// <summary>The network of one usable interface, for the subnet picker.</summary>
    public sealed record SubnetOption(IPNetwork IpNetwork, string Description)
    {
        /// <summary>A new collection on each read, since an inline belongs to one TextBlock only.</summary>
        public InlineCollection MulticastDetails =>
            new() { new Run($"SADP group {SadpMessage.GroupAddress}:{SadpMessage.Port}") };
    }

    public partial class SubnetsViewModel : ObservableObject
    {
        public SubnetsViewModel(IReadOnlyList<NetworkInterfaceOption> interfaces)
        {
            Options = interfaces.Select(i => new SubnetOption(IPNetwork.Parse(i.Cidr), i.DisplayName)).ToList();
            SelectedNetworkInterface = interfaces.FirstOrDefault();
        }

        public IReadOnlyList<SubnetOption> Options { get; }

        [ObservableProperty]
        private SubnetOption? selectedSubnet;

        [ObservableProperty]
        private NetworkInterfaceOption? selectedNetworkInterface;

        [ObservableProperty]
        private bool isSpecificMode;
    }

    /// <summary>The subnet chips above the grid.</summary>
    public partial class NetworkCameraRadarViewModel : ObservableObject
    {
        /// <summary>One chip per subnet that answered the last scan.</summary>
        public ObservableCollection<SubnetSuggestion> Devices { get; } = new();

        /// <summary>True while a scan is under way; the strip's radar icon shows it.</summary>
        [ObservableProperty]
        private bool isNextScanScheduled;
    }

    internal static class Subnet
    {
        public static int PrefixLength(IPAddress mask) => mask.GetAddressBytes().Sum(b => BitOperations.PopCount(b));

        public static string Cidr(SadpInterface net) => $"{net.Network}/{PrefixLength(net.Mask)}";
    }
}
