using System.Collections;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Material.Icons;
using VelroTia.Controls;
using VelroTia.Models;
using VelroTia.ViewModels;

namespace VelroTia.Converters;

/// <summary>
/// The converters the views name. Each reads what its callers bind (a DeviceType, a row, a filter
/// item, a score) and returns what the target takes: a Color for a chip's Tone, a brush for a
/// Background or Foreground, a geometry for an icon, or text.
/// </summary>
public abstract class OneWayConverter : IValueConverter
{
    public abstract object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    protected static object ColorFor(Type targetType, Color color) =>
        targetType == typeof(Color) ? color : new SolidColorBrush(color);

    protected static bool Inverts(object? parameter) => "invert".Equals(parameter);
}

public sealed class ByteArrayToImageConverter : OneWayConverter
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => Decode(value);

    /// <summary>null when there are no bytes, or they are not an image this platform decodes.</summary>
    public static Bitmap? Decode(object? value)
    {
        if (value is not byte[] { Length: > 0 } bytes)
            return null;
        try
        {
            return new Bitmap(new MemoryStream(bytes));
        }
        catch (Exception)
        {
            return null;
        }
    }
}

/// <summary>Whether the bytes decode to an image; "invert" asks whether they don't.</summary>
public sealed class ImageDecodesConverter : OneWayConverter
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        (ByteArrayToImageConverter.Decode(value) != null) != Inverts(parameter);
}

/// <summary>Scores of 70 and up are green, 40 to 69 amber, below 40 red.</summary>
public sealed class ScoreToColorConverter : OneWayConverter
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var score = value is int n ? n : 0;
        return ColorFor(targetType, score >= 70 ? Legend.Green : score >= 40 ? Legend.Amber : Legend.Red);
    }
}

/// <summary>An arrow on the column header whose key (the parameter) is the current sort column.</summary>
public sealed class SortIndicatorConverter : OneWayConverter
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value != null && value.Equals(parameter) ? "▲" : "";
}

/// <summary>A port list ("8000, 80") in number order; text that is not a port list passes through.</summary>
public sealed class SortedPortsConverter : OneWayConverter
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string text)
            return value;
        var ports = text.Split(',').Select(p => int.TryParse(p, out var port) ? port : -1).ToList();
        return ports.Contains(-1) ? text : string.Join(", ", ports.Order());
    }
}

/// <summary>
/// The truth of an int or bool. The parameter "invert" negates it, a number is compared with the
/// value, and a list of two picks its first item for false and its second for true.
/// </summary>
public sealed class IntToBoolConverter : OneWayConverter
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var number = value switch { bool flag => flag ? 1 : 0, int n => n, _ => 0 };
        return parameter switch
        {
            IList { Count: 2 } choices => choices[number != 0 ? 1 : 0],
            string text when int.TryParse(text, out var wanted) => number == wanted,
            _ => (number != 0) != Inverts(parameter),
        };
    }
}

public sealed class DeviceTypeToColorConverter : OneWayConverter
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        ColorFor(targetType, Legend.Of(value).Color);
}

public sealed class DeviceTypeToIconConverter : OneWayConverter
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        LucideIcons.FromKind(Legend.Of(value).Icon);
}

public sealed class DeviceTypeToTextConverter : OneWayConverter
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Legend.Of(value).Label;
}

/// <summary>The label of a device-type filter item, or with the parameter "ToolTip" what it shows.</summary>
public sealed class DeviceTypeFilterToTextConverter : OneWayConverter
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var label = Legend.Of(value).Label;
        if (!"ToolTip".Equals(parameter))
            return label;
        return value is DeviceTypeFilterItem { Type: null } ? "Show every device" : $"Show only {label} devices";
    }
}

public sealed class LogLevelToColorConverter : OneWayConverter
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        ColorFor(targetType, value switch
        {
            LogLevel.Info => Legend.Blue,
            LogLevel.Warning => Legend.Amber,
            LogLevel.Error => Legend.Red,
            _ => Legend.Grey,
        });
}

/// <summary>
/// Colour, label and icon of each device type, as the device-type legend gives them. A row or a
/// filter item stands for its type; the "all devices" filter item has its own entry.
/// </summary>
internal static class Legend
{
    public static readonly Color Green = Color.Parse("#4CAF50");
    public static readonly Color Amber = Color.Parse("#FF9800");
    public static readonly Color Red = Color.Parse("#F44336");
    public static readonly Color Blue = Color.Parse("#2196F3");
    public static readonly Color Grey = Color.Parse("#9E9E9E");

    private static readonly (Color Color, string Label, MaterialIconKind Icon) All = (Grey, "All devices", MaterialIconKind.FilterVariant);

    private static readonly Dictionary<DeviceType, (Color Color, string Label, MaterialIconKind Icon)> Types = new()
    {
        [DeviceType.Camera] = (Green, "Camera", MaterialIconKind.Cctv),
        [DeviceType.NvrDvr] = (Blue, "NVR/DVR", MaterialIconKind.VideoBox),
        [DeviceType.Server] = (Color.Parse("#9C27B0"), "Server", MaterialIconKind.Server),
        [DeviceType.NetworkDevice] = (Amber, "Network", MaterialIconKind.Router),
        [DeviceType.IoTDevice] = (Grey, "IoT", MaterialIconKind.Chip),
        [DeviceType.Printer] = (Grey, "Printer", MaterialIconKind.Printer),
        [DeviceType.StorageDevice] = (Grey, "Storage", MaterialIconKind.Nas),
        [DeviceType.Unknown] = (Grey, "Unknown", MaterialIconKind.HelpCircleOutline),
    };

    public static (Color Color, string Label, MaterialIconKind Icon) Of(object? value) => value switch
    {
        DeviceType type => Types[type],
        DiscoveredCamera camera => Types[camera.DeviceType],
        DeviceTypeFilterItem { Type: { } type } => Types[type],
        DeviceTypeFilterItem => All,
        _ => Types[DeviceType.Unknown],
    };
}
