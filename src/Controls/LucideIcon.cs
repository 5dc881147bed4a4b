using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Material.Icons;

namespace VelroTia.Controls;

/// <summary>
/// A square icon drawn from a path geometry (its Data) in its Foreground, styled as a PathIcon.
/// </summary>
public class LucideIcon : PathIcon
{
    public static readonly StyledProperty<double> SizeProperty =
        AvaloniaProperty.Register<LucideIcon, double>(nameof(Size), 16);

    static LucideIcon()
    {
        SizeProperty.Changed.AddClassHandler<LucideIcon>((icon, _) => icon.Width = icon.Height = icon.Size);
    }

    public LucideIcon()
    {
        Width = Height = Size;
    }

    public double Size
    {
        get => GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    protected override Type StyleKeyOverride => typeof(PathIcon);
}

/// <summary>
/// The icons the views name, from the Material Design set of the nearest kind.
/// </summary>
public static class LucideIcons
{
    public static Geometry Copy { get; } = FromKind(MaterialIconKind.ContentCopy);
    public static Geometry Cctv { get; } = FromKind(MaterialIconKind.Cctv);
    public static Geometry Download { get; } = FromKind(MaterialIconKind.TrayArrowDown);
    public static Geometry ExternalLink { get; } = FromKind(MaterialIconKind.OpenInNew);
    public static Geometry Globe { get; } = FromKind(MaterialIconKind.Web);
    public static Geometry Network { get; } = FromKind(MaterialIconKind.Lan);
    public static Geometry Play { get; } = FromKind(MaterialIconKind.Play);
    public static Geometry ScrollText { get; } = FromKind(MaterialIconKind.ScriptTextOutline);
    public static Geometry Server { get; } = FromKind(MaterialIconKind.Server);
    public static Geometry ShieldCheck { get; } = FromKind(MaterialIconKind.ShieldCheck);
    public static Geometry Trash2 { get; } = FromKind(MaterialIconKind.DeleteOutline);

    public static Geometry FromKind(MaterialIconKind kind) => Geometry.Parse(MaterialIconDataProvider.GetData(kind));
}
