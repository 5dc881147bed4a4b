namespace VelroTia.Models;

/// <summary>
/// What kind of device a host most likely is; see DiscoveredCamera.ClassifyDeviceType.
/// </summary>
public enum DeviceType
{
    Camera,
    NvrDvr,
    Server,
    NetworkDevice,
    IoTDevice,
    Printer,
    StorageDevice,
    Unknown,
}
