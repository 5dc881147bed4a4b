/*
 * Calls each value converter directly through IValueConverter.Convert with the invariant culture,
 * the same entry point the bindings use, and checks what it returns for each target type: a Color
 * or a brush, a bool or a chosen item, text, or a geometry. AvaloniaFact and AvaloniaTheory run
 * each case on the headless Avalonia dispatcher, which the brush, geometry and image results are
 * created under.
 */
using System.Collections;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Headless.XUnit;
using VelroTia.Converters;
using VelroTia.Models;
using VelroTia.ViewModels;
using Xunit;

namespace VelroTia.Tests;

public class ConverterTests
{
    /// <summary>
    /// Passes the invariant culture so the results do not depend on the machine's locale.
    /// </summary>
    private static object? Convert(IValueConverter converter, object? value, Type target, object? parameter = null) =>
        converter.Convert(value, target, parameter, CultureInfo.InvariantCulture);

    /// <summary>
    /// Both bounds are inclusive: 70 and above is green, 40 to 69 is orange, and below 40 is red.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(70, "#4CAF50")]
    [InlineData(69, "#FF9800")]
    [InlineData(40, "#FF9800")]
    [InlineData(39, "#F44336")]
    public void Score_colours_change_at_70_and_40(int score, string colour)
    {
        Assert.Equal(Color.Parse(colour), Convert(new ScoreToColorConverter(), score, typeof(Color)));
        // With an IBrush target the same converter returns a solid brush of that colour instead of
        // a bare Color.
        var brush = Assert.IsAssignableFrom<ISolidColorBrush>(Convert(new ScoreToColorConverter(), score, typeof(IBrush)));
        Assert.Equal(Color.Parse(colour), brush.Color);
    }

    [AvaloniaFact]
    public void IntToBool_reads_invert_a_number_or_a_pair_of_choices()
    {
        var converter = new IntToBoolConverter();
        // Without a parameter any nonzero number is true.
        Assert.Equal(true, Convert(converter, 3, typeof(bool)));
        // "invert" flips the result, so 0 becomes true and 2 becomes false.
        Assert.Equal(true, Convert(converter, 0, typeof(bool), "invert"));
        Assert.Equal(false, Convert(converter, 2, typeof(bool), "invert"));
        // A numeric parameter turns the check into equality: 0 matches "0" but not "1".
        Assert.Equal(true, Convert(converter, 0, typeof(bool), "0"));
        Assert.Equal(false, Convert(converter, 0, typeof(bool), "1"));
        // A two-item list chooses between values: item 0 for false and item 1 for true.
        var choices = new ArrayList { "WhenFalse", "WhenTrue" };
        Assert.Equal("WhenTrue", Convert(converter, true, typeof(object), choices));
        Assert.Equal("WhenFalse", Convert(converter, false, typeof(object), choices));
    }

    [AvaloniaFact]
    public void Device_type_converters_read_a_type_a_row_or_a_filter_item()
    {
        var recorder = new DiscoveredCamera { DeviceType = DeviceType.NvrDvr };
        // The converters accept a whole row, reading its DeviceType, as well as a bare type or a
        // filter item.
        Assert.Equal("NVR/DVR", Convert(new DeviceTypeToTextConverter(), recorder, typeof(string)));
        Assert.Equal("Camera", Convert(new DeviceTypeToTextConverter(), DeviceType.Camera, typeof(string)));
        Assert.Equal(Color.Parse("#2196F3"), Convert(new DeviceTypeToColorConverter(), recorder, typeof(Color)));
        Assert.Equal(Color.Parse("#9C27B0"),
            ((ISolidColorBrush)Convert(new DeviceTypeToColorConverter(), new DeviceTypeFilterItem(DeviceType.Server), typeof(IBrush))!).Color);
        Assert.IsAssignableFrom<Geometry>(Convert(new DeviceTypeToIconConverter(), DeviceType.Printer, typeof(Geometry)));

        var filterText = new DeviceTypeFilterToTextConverter();
        // A filter item with a null type stands for all devices, and the "ToolTip" parameter
        // switches to the longer tooltip wording.
        Assert.Equal("All devices", Convert(filterText, new DeviceTypeFilterItem(null), typeof(string)));
        Assert.Equal("Show every device", Convert(filterText, new DeviceTypeFilterItem(null), typeof(string), "ToolTip"));
        Assert.Equal("Show only Network devices",
            Convert(filterText, new DeviceTypeFilterItem(DeviceType.NetworkDevice), typeof(string), "ToolTip"));
    }

    [AvaloniaFact]
    public void Ports_sort_by_number_and_other_text_passes_through()
    {
        var converter = new SortedPortsConverter();
        // The sort is numeric; a text sort would give "554, 80, 8000".
        Assert.Equal("80, 554, 8000", Convert(converter, "8000, 80, 554", typeof(string)));
        // Text that is not a list of ports comes back unchanged.
        Assert.Equal("None", Convert(converter, "None", typeof(string)));
    }

    [AvaloniaFact]
    public void Image_bytes_that_do_not_decode_give_no_image_and_the_fallback_icon()
    {
        byte[] notAnImage = { 1, 2, 3 };
        // Bytes that do not decode yield null rather than an exception.
        Assert.Null(Convert(new ByteArrayToImageConverter(), notAnImage, typeof(IImage)));
        Assert.Equal(false, Convert(new ImageDecodesConverter(), notAnImage, typeof(bool)));
        // Null bytes count as not decoding, so with "invert" the fallback icon is shown.
        Assert.Equal(true, Convert(new ImageDecodesConverter(), null, typeof(bool), "invert"));
    }

    [AvaloniaFact]
    public void Log_levels_have_their_own_tones_and_sort_marks_the_current_column()
    {
        var tones = new[] { LogLevel.Debug, LogLevel.Info, LogLevel.Warning, LogLevel.Error }
            .Select(level => Convert(new LogLevelToColorConverter(), level, typeof(Color)));
        // The four levels must map to four distinct colours.
        Assert.Equal(4, tones.Distinct().Count());
        // The arrow appears only when the parameter names the column that is currently sorted; any
        // other column gets an empty string.
        Assert.Equal("▲", Convert(new SortIndicatorConverter(), "IpAddress", typeof(string), "IpAddress"));
        Assert.Equal("", Convert(new SortIndicatorConverter(), "Model", typeof(string), "IpAddress"));
    }
}
