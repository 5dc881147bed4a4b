// Stand-in for the Projektanker.Icons.Avalonia package, which no registry here serves (see README).
// It maps the package's XAML namespace to an Icon control and a Material markup extension that draw
// the Material Design icon of a name from Material.Icons path data, and nothing when the name is
// unknown.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Metadata;
using Material.Icons;

[assembly: XmlnsDefinition("https://github.com/projektanker/icons.avalonia", "Projektanker.Icons.Avalonia")]

namespace Projektanker.Icons.Avalonia;

/// <summary>
/// Draws <see cref="Value"/>: a Material icon name, a geometry, or an image made by
/// <see cref="MaterialExtension"/>. It is themed as a PathIcon, so it takes the Foreground and the
/// PathIcon styles of its host.
/// </summary>
public class Icon : PathIcon
{
    public static readonly StyledProperty<object?> ValueProperty =
        AvaloniaProperty.Register<Icon, object?>(nameof(Value));

    public static readonly StyledProperty<double> IconSizeProperty =
        AvaloniaProperty.Register<Icon, double>(nameof(IconSize), double.NaN);

    static Icon()
    {
        ValueProperty.Changed.AddClassHandler<Icon>((icon, _) => icon.Data = MaterialGeometry.Of(icon.Value));
        IconSizeProperty.Changed.AddClassHandler<Icon>((icon, _) => icon.Width = icon.Height = icon.IconSize);
    }

    public object? Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double IconSize
    {
        get => GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }

    protected override Type StyleKeyOverride => typeof(PathIcon);
}

/// <summary>
/// <c>{ts:Material Kind=Radar}</c>: the icon as an image, for an Image's Source or an Icon's Value.
/// Kind may be a binding; the image then follows it.
/// </summary>
public class MaterialExtension : MarkupExtension
{
    public object? Kind { get; set; }
    public IBrush? Foreground { get; set; }
    public double Width { get; set; } = MaterialGeometry.Side;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        if (Kind is IBinding binding)
        {
            return new MultiBinding
            {
                Bindings = { binding },
                Converter = new FuncMultiValueConverter<object?, IImage?>(kinds => Image(kinds.FirstOrDefault())),
            };
        }
        // An unknown name leaves the target unset, so nothing is drawn.
        return (object?)Image(Kind) ?? AvaloniaProperty.UnsetValue;
    }

    private DrawingImage? Image(object? kind)
    {
        if (MaterialGeometry.Of(kind) is not { } geometry)
            return null;
        var scale = Width / MaterialGeometry.Side;
        geometry.Transform = new ScaleTransform(scale, scale);
        return new DrawingImage(new GeometryDrawing { Geometry = geometry, Brush = Foreground ?? Brushes.Black });
    }
}

internal static class MaterialGeometry
{
    /// <summary>Material Design paths are drawn on a 24 by 24 grid.</summary>
    public const double Side = 24;

    public static Geometry? Of(object? value) => value switch
    {
        Geometry geometry => geometry,
        DrawingImage { Drawing: GeometryDrawing drawing } => drawing.Geometry,
        string name when Enum.TryParse<MaterialIconKind>(name, true, out var kind)
            => Geometry.Parse(MaterialIconDataProvider.GetData(kind)),
        _ => null,
    };
}
