/*
 * Builds the selected device's details panel in code as one scrollable vertical stack: header,
 * status chips, action buttons, three warning boxes and a run of labelled sections. No control is
 * handed the device directly; each one binds to a path on the DataContext it inherits, so changing
 * the DataContext updates the whole panel at once. Optional parts show or hide through their own
 * bindings, using converters or a FallbackValue of false so that a missing Sadp object hides them.
 * Converters, brushes and chip tones are looked up by key through Resource, which tries this
 * control's resource tree first and then the application's. Buttons get the current item bound
 * into Tag so their click handlers receive it along with the sender.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using VelroTia.Controls;
using VelroTia.Models;

namespace VelroTia.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Entry point for the panel. The order of the Children.Add calls below is the top-to-bottom
    /// order on screen.
    /// </summary>
    private Control BuildCameraDetails()
    {
        var content = new StackPanel
        {
            Spacing = 18,
            Margin = new Thickness(20, 18, 20, 32),
        };

        content.Children.Add(BuildDetailsHeader());
        content.Children.Add(BuildStatusChips());
        content.Children.Add(BuildDetailsActions());
        // Each warning box takes a background hex string, a border hex string and a boolean path
        // that controls its visibility. The message is either fixed text or a bound path.
        content.Children.Add(WarningBox("#1AD29922", "#4DD29922", "Sadp.NotActivated",
            text: "This device has never been activated, so it has no admin password. Anyone on this network can set one and take it over."));
        // This message comes from Sadp.WrongSubnetMessage rather than fixed text, so it can
        // include values particular to the device.
        content.Children.Add(WarningBox("#1AF85149", "#4DF85149", "Sadp.WrongSubnet",
            textPath: "Sadp.WrongSubnetMessage"));
        content.Children.Add(WarningBox("#1AF85149", "#4DF85149", "Sadp.Unreachable",
            text: "Answers SADP but no TCP port responds from this computer. It is on the wire but not reachable by IP from here."));
        content.Children.Add(BuildDeviceSection());
        content.Children.Add(BuildCluesSection());
        content.Children.Add(BuildNetworkSection());
        content.Children.Add(BuildPortsSection());
        content.Children.Add(BuildServicesSection());
        content.Children.Add(BuildSadpSection());
        content.Children.Add(BuildScoreSection());
        content.Children.Add(BuildCertificateSection());

        // Horizontal scrolling is disabled, so wrapping text blocks wrap to the panel width
        // instead of widening the content. AllowAutoHide false keeps the vertical scrollbar
        // permanently shown.
        return new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            AllowAutoHide = false,
            Content = content,
        };
    }

    private Control BuildDetailsHeader()
    {
        // The icon box takes its natural width, the title column takes the remaining space, and
        // the close button sits at the right edge.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        var favicon = new Image { Width = 24, Height = 24, Stretch = Stretch.Uniform };
        // The favicon and the type icon are stacked in the same Panel.
        favicon.Bind(Image.SourceProperty, BindingTo("Favicon", Converter("ByteArrayToImage")));
        // Visibility depends on whether the Favicon bytes decode, so a favicon that is present but
        // undecodable does not leave an empty box.
        favicon.Bind(Visual.IsVisibleProperty, BindingTo("Favicon", Converter("ImageDecodes")));

        var typeIcon = new LucideIcon { Size = 20, HorizontalAlignment = HorizontalAlignment.Center };
        typeIcon.Bind(LucideIcon.DataProperty, BindingTo("DeviceType", Converter("DeviceTypeToIcon")));
        // SetValue takes the raw resource object. If the key is not found, Foreground is set to
        // null.
        typeIcon.SetValue(LucideIcon.ForegroundProperty, Resource("WinkTextSecondary"));
        // This uses the same Favicon binding and converter as the favicon's visibility and differs
        // only in the "invert" parameter, which ties the type icon's visibility to the favicon's.
        typeIcon.Bind(Visual.IsVisibleProperty, BindingTo("Favicon", Converter("ImageDecodes"), "invert"));

        header.Children.Add(new Border
        {
            Width = 42,
            Height = 42,
            CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Top,
            Background = Resource("WinkBgTertiary") as IBrush,
            BorderBrush = Resource("WinkBorder") as IBrush,
            BorderThickness = new Thickness(1),
            Child = new Panel { Children = { favicon, typeIcon } },
        });

        var title = new SelectableTextBlock { FontSize = 18, FontWeight = FontWeight.SemiBold };
        // The IP is the title and sits in a SelectableTextBlock so it can be selected and copied.
        title.Bind(TextBlock.TextProperty, BindingTo("Ip"));

        var nameRun = new Run();
        nameRun.Bind(Run.TextProperty, BindingTo("Name"));
        var vendorRun = new Run();
        vendorRun.Bind(Run.TextProperty, BindingTo("Vendor"));

        var subtitle = new TextBlock
        {
            Classes = { "muted" },
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        };
        // Two separately bound runs are joined by a literal space. With an empty Vendor the
        // subtitle shows the name followed by a trailing space.
        subtitle.Inlines!.Add(nameRun);
        subtitle.Inlines.Add(" ");
        subtitle.Inlines.Add(vendorRun);

        var titleBlock = new StackPanel
        {
            Margin = new Thickness(12, 0, 8, 0),
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { title, subtitle },
        };
        Grid.SetColumn(titleBlock, 1);
        header.Children.Add(titleBlock);

        var close = new Button
        {
            Classes = { "icon" },
            VerticalAlignment = VerticalAlignment.Top,
            Content = new LucideIcon { Data = LucideIcons.X, Size = 15 },
        };
        Grid.SetColumn(close, 2);
        ToolTip.SetTip(close, "Close");
        // The click is routed to OnCloseDetailsClick.
        close.Click += OnCloseDetailsClick;
        header.Children.Add(close);

        return header;
    }

    private Control BuildStatusChips()
    {
        // All three properties of the type chip come from DeviceType through separate converters:
        // text, tone and icon.
        var typeChip = Chip();
        typeChip.Bind(StatusChip.TextProperty, BindingTo("DeviceType", Converter("DeviceTypeToText")));
        typeChip.Bind(StatusChip.ToneProperty, BindingTo("DeviceType", Converter("DeviceTypeToColor")));
        typeChip.Bind(StatusChip.IconProperty, BindingTo("DeviceType", Converter("DeviceTypeToIcon")));

        var scoreChip = Chip();
        // StringFormat turns a Confidence of 87 into "87% confidence".
        scoreChip.Bind(StatusChip.TextProperty, new Binding("Confidence") { StringFormat = "{0}% confidence" });
        scoreChip.Bind(StatusChip.ToneProperty, BindingTo("Confidence", Converter("ScoreToColor")));

        var sadpChip = Chip("SADP", "ChipPurple");
        // The SADP chip shows whenever a Sadp report exists, whatever its contents.
        sadpChip.Bind(Visual.IsVisibleProperty, BindingTo("Sadp", ObjectConverters.IsNotNull));

        var inactiveChip = Chip("Not activated", "ChipWarning");
        inactiveChip.Icon = LucideIcons.TriangleAlert;
        // When Sadp is null the path cannot resolve. FallbackValue false then hides the chip
        // instead of leaving it at its default visible state. The same applies to the two chips
        // below.
        inactiveChip.Bind(Visual.IsVisibleProperty, new Binding("Sadp.NotActivated") { FallbackValue = false });

        var subnetChip = Chip("Wrong subnet", "ChipDanger");
        subnetChip.Bind(Visual.IsVisibleProperty, new Binding("Sadp.WrongSubnet") { FallbackValue = false });

        var unreachableChip = Chip("Unreachable", "ChipDanger");
        unreachableChip.Bind(Visual.IsVisibleProperty, new Binding("Sadp.Unreachable") { FallbackValue = false });

        // The WrapPanel moves chips to new lines as needed. The 6-pixel right and bottom margin
        // set in Chip supplies the gaps both across and down.
        return new WrapPanel
        {
            Children = { typeChip, scoreChip, sadpChip, inactiveChip, subnetChip, unreachableChip },
        };
    }

    private Control BuildDetailsActions()
    {
        // Two equal columns separated by a fixed 8-pixel gutter. The buttons go in columns 0 and
        // 2.
        var actions = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*") };

        var openWeb = new Button
        {
            Classes = { "primary" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Content = IconLabel(LucideIcons.ExternalLink, "Open web page"),
        };
        Grid.SetColumn(openWeb, 0);
        openWeb.Click += OnOpenWebClick;
        // An empty Binding binds to the DataContext itself, so the current item travels with the
        // button as its Tag.
        openWeb.Bind(Control.TagProperty, new Binding());
        actions.Children.Add(openWeb);

        var copyInfo = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Content = IconLabel(LucideIcons.Copy, "Copy info"),
        };
        Grid.SetColumn(copyInfo, 2);
        copyInfo.Click += OnCopyCameraInfo;
        copyInfo.Bind(Control.TagProperty, new Binding());
        actions.Children.Add(copyInfo);

        return actions;
    }

    /// <summary>
    /// If both text and textPath are passed, textPath wins. With neither, the message stays empty.
    /// </summary>
    private Border WarningBox(string background, string border, string visiblePath, string? text = null, string? textPath = null)
    {
        var message = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = Resource("WinkTextPrimary") as IBrush,
        };
        if (textPath != null)
            message.Bind(TextBlock.TextProperty, new Binding(textPath) { FallbackValue = "" });
        else
            message.Text = text;

        var box = new Border
        {
            Background = Brush.Parse(background),
            BorderBrush = Brush.Parse(border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 10),
            Child = message,
        };
        // A FallbackValue of false keeps the box hidden whenever the visibility path cannot
        // resolve.
        box.Bind(Visual.IsVisibleProperty, new Binding(visiblePath) { FallbackValue = false });
        return box;
    }

    private Control BuildDeviceSection()
    {
        // Rows using positional arguments read as (hideWhenEmpty, withFallback, classes…). For
        // example, Server is hidden when empty and shown in the "mono" class.
        return new StackPanel
        {
            Spacing = 4,
            Children =
            {
                Section("DEVICE", spaced: true),
                KeyValueRow("Name", "Name"),
                KeyValueRow("Model", "Model", hideWhenEmpty: true),
                KeyValueRow("Firmware", "Firmware", hideWhenEmpty: true),
                KeyValueRow("Page title", "PageTitle", hideWhenEmpty: true),
                KeyValueRow("Server", "Server", true, false, "mono"),
                KeyValueRow("Found by", "FoundBy"),
                KeyValueRow("Identified by", "IdentifiedBy", hideWhenEmpty: true),
            },
        };
    }

    private Control BuildCluesSection()
    {
        var clues = new SelectableTextBlock
        {
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 17,
            Foreground = Resource("WinkTextSecondary") as IBrush,
        };
        clues.Bind(TextBlock.TextProperty, BindingTo("IdentificationClues"));

        var section = new StackPanel
        {
            Spacing = 6,
            Children = { Section("IDENTIFICATION CLUES"), clues },
        };
        // The whole section, heading included, is hidden when IdentificationClues is null or
        // empty.
        section.Bind(Visual.IsVisibleProperty, BindingTo("IdentificationClues", StringConverters.IsNotNullOrEmpty));
        return section;
    }

    private Control BuildNetworkSection()
    {
        return new StackPanel
        {
            Spacing = 4,
            Children =
            {
                Section("NETWORK", spaced: true),
                KeyValueRow("IP address", "Ip", false, false, "mono"),
                KeyValueRow("MAC", "Mac", true, false, "mono"),
                KeyValueRow("MAC vendor", "MacVendor", hideWhenEmpty: true),
            },
        };
    }

    private Control BuildPortsSection()
    {
        // The template ignores the item and the name scope and builds a fresh control for each
        // port. The ItemsControl gives that control the port number as its DataContext.
        var ports = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildPortsItemsPanel),
            ItemTemplate = new FuncDataTemplate<int>((_, _) => BuildPortItem()),
        };
        // The port list passes through the SortedPorts converter, so the display order comes from
        // that converter rather than from the OpenPorts collection itself.
        ports.Bind(ItemsControl.ItemsSourceProperty, BindingTo("OpenPorts", Converter("SortedPorts")));

        var none = new TextBlock { Classes = { "faint" }, FontSize = 12, Text = "None found" };
        // The "!" negates Count: a Count of 0 becomes true and shows "None found", while a Count
        // of 3 becomes false and hides it.
        none.Bind(Visual.IsVisibleProperty, new Binding("!OpenPorts.Count"));

        return new StackPanel
        {
            Spacing = 8,
            Children = { Section("OPEN PORTS"), ports, none },
        };
    }

    private Control BuildServicesSection()
    {
        var services = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildServicesItemsPanel),
            ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildServiceItem()),
        };
        services.Bind(ItemsControl.ItemsSourceProperty, BindingTo("Services"));

        var none = new TextBlock { Classes = { "faint" }, FontSize = 12, Text = "None identified" };
        // The same negation applies here, so "None identified" shows only when Services is empty.
        none.Bind(Visual.IsVisibleProperty, new Binding("!Services.Count"));

        return new StackPanel
        {
            Spacing = 8,
            Children = { Section("SERVICES"), services, none },
        };
    }

    private Control BuildSadpSection()
    {
        // Every row here passes hideWhenEmpty false and withFallback true, so empty values still
        // show their label. A null Sadp yields blank values rather than binding errors, although
        // the whole section is hidden then anyway. Serial gets both the "mono" and "serial"
        // classes.
        var section = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                Section("SADP REPORT", spaced: true),
                KeyValueRow("Model", "Sadp.Model", false, true),
                KeyValueRow("Serial", "Sadp.Serial", false, true, "mono", "serial"),
                KeyValueRow("Firmware", "Sadp.Firmware", false, true),
                KeyValueRow("Activated", "Sadp.Activated", false, true),
                KeyValueRow("Reported IP", "Sadp.Ip", false, true, "mono"),
                KeyValueRow("Subnet mask", "Sadp.SubnetMask", false, true, "mono"),
                KeyValueRow("Gateway", "Sadp.Gateway", false, true, "mono"),
                KeyValueRow("Addressing", "Sadp.Addressing", false, true),
                KeyValueRow("HTTP port", "Sadp.HttpPort", false, true, "mono"),
                KeyValueRow("Command port", "Sadp.CommandPort", false, true, "mono"),
                KeyValueRow("Heard on", "Sadp.HeardOn", false, true),
            },
        };
        // The section's visibility follows the same null check as the SADP chip.
        section.Bind(Visual.IsVisibleProperty, BindingTo("Sadp", ObjectConverters.IsNotNull));
        return section;
    }

    private Control BuildScoreSection()
    {
        var explanation = new SelectableTextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Resource("WinkTextSecondary") as IBrush,
        };
        explanation.Bind(TextBlock.TextProperty, BindingTo("ScoreExplanation"));

        var section = new StackPanel
        {
            Spacing = 6,
            Children = { Section("WHY THIS SCORE"), explanation },
        };
        // The section is hidden when there is no explanation text.
        section.Bind(Visual.IsVisibleProperty, BindingTo("ScoreExplanation", StringConverters.IsNotNullOrEmpty));
        return section;
    }

    private Control BuildCertificateSection()
    {
        var certificate = new SelectableTextBlock
        {
            Classes = { "mono" },
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Resource("WinkTextSecondary") as IBrush,
        };
        certificate.Bind(TextBlock.TextProperty, BindingTo("TlsCertificate"));

        // MaxHeight 160 together with ClipToBounds cuts off a long certificate instead of letting
        // it stretch the panel. The button below offers the full text.
        var certificateBox = new Border
        {
            Background = Resource("WinkBgPrimary") as IBrush,
            BorderBrush = Resource("WinkBorder") as IBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10),
            MaxHeight = 160,
            ClipToBounds = true,
            Child = certificate,
        };

        var showFull = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = IconLabel(LucideIcons.Lock, "View full certificate"),
        };
        showFull.Click += OnShowSslClick;
        // As with the other action buttons, the current item is passed through Tag to
        // OnShowSslClick.
        showFull.Bind(Control.TagProperty, new Binding());

        var section = new StackPanel
        {
            Spacing = 8,
            Children = { Section("TLS CERTIFICATE"), certificateBox, showFull },
        };
        // The whole section is hidden when TlsCertificate is null or empty.
        section.Bind(Visual.IsVisibleProperty, BindingTo("TlsCertificate", StringConverters.IsNotNullOrEmpty));
        return section;
    }

    /// <summary>
    /// When text or toneKey is null, the property is left unset so the caller can bind it instead,
    /// as the type and score chips do.
    /// </summary>
    private StatusChip Chip(string? text = null, string? toneKey = null)
    {
        var chip = new StatusChip { Margin = new Thickness(0, 0, 6, 6) };
        if (text != null)
            chip.Text = text;
        if (toneKey != null)
            chip.SetValue(StatusChip.ToneProperty, Resource(toneKey));
        return chip;
    }

    private static StackPanel IconLabel(Geometry icon, string text)
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                new LucideIcon { Data = icon, Size = 14 },
                new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center },
            },
        };
    }

    /// <summary>
    /// Spaced headings get a 4-pixel bottom margin, used on sections whose rows sit in a StackPanel
    /// with tighter spacing.
    /// </summary>
    private static TextBlock Section(string text, bool spaced = false)
    {
        var section = new TextBlock { Classes = { "section" }, Text = text };
        if (spaced)
            section.Margin = new Thickness(0, 0, 0, 4);
        return section;
    }

    /// <summary>
    /// Builds a two-column row: the label in a fixed 112-pixel column and the selectable value
    /// filling the rest. The valueClasses are added to the value, not to the label.
    /// </summary>
    private static Grid KeyValueRow(string label, string path, bool hideWhenEmpty = false, bool withFallback = false, params string[] valueClasses)
    {
        var value = new SelectableTextBlock();
        value.Classes.AddRange(valueClasses);
        // withFallback shows an empty string when the path cannot resolve, for example when a
        // parent object in the path is null.
        value.Bind(TextBlock.TextProperty, withFallback ? new Binding(path) { FallbackValue = "" } : new Binding(path));

        var row = new Grid
        {
            Classes = { "kv" },
            ColumnDefinitions = new ColumnDefinitions("112,*"),
        };
        if (hideWhenEmpty)
            row.Bind(Visual.IsVisibleProperty, BindingTo(path, StringConverters.IsNotNullOrEmpty));

        row.Children.Add(new TextBlock { Text = label });
        row.Children.Add(value);
        return row;
    }

    /// <summary>
    /// A null converter or parameter leaves the Binding without one, so the value is used as is.
    /// </summary>
    private static Binding BindingTo(string path, IValueConverter? converter = null, object? parameter = null)
    {
        return new Binding(path) { Converter = converter, ConverterParameter = parameter };
    }

    /// <summary>
    /// Returns null if the key is missing or the resource is not an IValueConverter. The binding
    /// then runs with no converter.
    /// </summary>
    private IValueConverter? Converter(string key) => Resource(key) as IValueConverter;

    private object? Resource(string key)
    {
        // Searches this control and its ancestors' resources first, so a local resource overrides
        // an application resource with the same key.
        if (this.TryFindResource(key, out var value))
            return value;
        // The application-level lookup is the fallback. It is skipped when there is no current
        // Application, and null is returned if neither scope has the key.
        if (Application.Current != null && Application.Current.TryFindResource(key, out value))
            return value;
        return null;
    }
}
