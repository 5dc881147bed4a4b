/*
 * Builds the control tree that shows one discovered camera per list row, as part of MainView.
 * CreateCameraRowTemplate wraps BuildCameraRow in a FuncDataTemplate. BuildCameraRow lays out a
 * ten-column grid inside a row border and binds each cell to a property of the row's
 * DiscoveredCamera. Some of these bindings pass through converters that GetConverter looks up in
 * the view's resources. Nothing is copied from the item by hand, so displayed values follow the
 * bound properties. Three buttons carry the row's item in their Tag and route clicks to MainView
 * handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Channels;
using VelroTia.Models;
using VelroTia.Services;

namespace VelroTia.Views
{
    public partial class MainView : UserControl
    {
        /// <summary>
        /// A comma-separated list of families, which Avalonia's FontFamily treats as fallbacks in
        /// order. The MAC address, port list and server header text all share it, so they render in
        /// whichever listed font is available first.
        /// </summary>
        private const string MonospaceFonts = "Consolas,Monaco,monospace";

        // ==========================================
        // Camera row template
        // ==========================================
        private FuncDataTemplate<DiscoveredCamera> CreateCameraRowTemplate()
        {
            // The template ignores the item it is given and builds a fresh control tree for each
            // row. Every value comes through bindings against the row's data context, so the same
            // builder serves every DiscoveredCamera.
            return new FuncDataTemplate<DiscoveredCamera>((device, scope) => BuildCameraRow());
        }

        /// <summary>
        /// Looks up a converter by key, searching up the logical tree from this view and then the
        /// application resources. The `as` cast turns anything that is not an IValueConverter into
        /// null, including a missing key. The keys used below must therefore be defined as
        /// converters in a reachable resource dictionary.
        /// </summary>
        private IValueConverter GetConverter(string key)
        {
            return this.FindResource(key) as IValueConverter;
        }

        /// <summary>
        /// Each call creates new controls and attaches new click handlers, so every row owns its
        /// own tree. The returned root is the outer Border, with the grid as its only child.
        /// </summary>
        private Control BuildCameraRow()
        {
            // A one-pixel bottom border only, so that stacked rows are separated by a single line
            // rather than doubled borders.
            var row = new Border
            {
                BorderBrush = Brush.Parse("#E0E0E0"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(5, 6, 5, 6),
                Background = Brushes.White
            };

            // Nine fixed columns total 850 pixels, and column 8, the star column, takes whatever
            // is left. For example, a grid 1000 pixels wide leaves 150 for the details column.
            // Children below are placed in columns 0 to 9, one cell group each.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("40,100,70,60,140,130,90,140,*,80")
            };
            row.Child = grid;

            // Snapshot or placeholder icon
            var thumbnailBorder = new Border
            {
                Padding = new Thickness(2),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(thumbnailBorder, 0);
            grid.Children.Add(thumbnailBorder);

            // A Panel stacks its children in the same space, so the image and the emoji
            // placeholder share the thumbnail cell. Which one shows is decided by the two
            // visibility bindings below.
            var thumbnailPanel = new Panel();
            thumbnailBorder.Child = thumbnailPanel;

            var thumbnail = new Image
            {
                Width = 24,
                Height = 24,
                Stretch = Stretch.Uniform
            };
            // The thumbnail is bound twice: once through the ByteArrayToImage converter for the
            // picture, and once for visibility, so a null Thumbnail hides the image entirely.
            thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail") { Converter = GetConverter("ByteArrayToImage") });
            thumbnail.Bind(Visual.IsVisibleProperty, new Binding("Thumbnail") { Converter = ObjectConverters.IsNotNull });
            thumbnail.Bind(ToolTip.TipProperty, new Binding("ThumbnailTooltip"));
            thumbnailPanel.Children.Add(thumbnail);

            var placeholder = new TextBlock
            {
                Text = "📷",
                FontSize = 18,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // IsNull here mirrors the IsNotNull binding on the image. For any Thumbnail value,
            // exactly one of the two is visible.
            placeholder.Bind(Visual.IsVisibleProperty, new Binding("Thumbnail") { Converter = ObjectConverters.IsNull });
            thumbnailPanel.Children.Add(placeholder);

            // IP address
            var ipText = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            ipText.Bind(TextBlock.TextProperty, new Binding("IpAddress"));
            Grid.SetColumn(ipText, 1);
            grid.Children.Add(ipText);

            // Score badge
            var scoreBorder = new Border
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(4, 2, 4, 2)
            };
            // The badge colour comes from the ScoreToColor converter applied to the same
            // ConfidenceScore that the text shows.
            scoreBorder.Bind(Border.BackgroundProperty, new Binding("ConfidenceScore") { Converter = GetConverter("ScoreToColor") });
            Grid.SetColumn(scoreBorder, 2);
            grid.Children.Add(scoreBorder);

            var scoreText = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                FontSize = 11,
                Foreground = Brushes.White
            };
            // StringFormat appends a percent sign, so a score of 85 reads "85%". The tooltip shows
            // ScoreDetails instead of the number.
            scoreText.Bind(TextBlock.TextProperty, new Binding("ConfidenceScore") { StringFormat = "{0}%" });
            scoreText.Bind(ToolTip.TipProperty, new Binding("ScoreDetails"));
            scoreBorder.Child = scoreText;

            // Device type badge
            var typeBorder = new Border
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(4, 2, 4, 2)
            };
            // DeviceType drives three separate converters: one for the badge colour, one for the
            // icon and one for the label text.
            typeBorder.Bind(Border.BackgroundProperty, new Binding("DeviceType") { Converter = GetConverter("DeviceTypeToColor") });
            Grid.SetColumn(typeBorder, 3);
            grid.Children.Add(typeBorder);

            var typePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 3
            };
            typeBorder.Child = typePanel;

            var typeIcon = new TextBlock { FontSize = 10 };
            typeIcon.Bind(TextBlock.TextProperty, new Binding("DeviceType") { Converter = GetConverter("DeviceTypeToIcon") });
            typePanel.Children.Add(typeIcon);

            var typeText = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                FontSize = 10,
                Foreground = Brushes.White
            };
            typeText.Bind(TextBlock.TextProperty, new Binding("DeviceType") { Converter = GetConverter("DeviceTypeToText") });
            typePanel.Children.Add(typeText);

            // Manufacturer, model and description
            var makerPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(makerPanel, 4);
            grid.Children.Add(makerPanel);

            var manufacturerText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11
            };
            manufacturerText.Bind(TextBlock.TextProperty, new Binding("Manufacturer"));
            makerPanel.Children.Add(manufacturerText);

            var modelText = new TextBlock
            {
                FontSize = 10,
                Foreground = Brush.Parse("#666666"),
                TextWrapping = TextWrapping.Wrap
            };
            modelText.Bind(TextBlock.TextProperty, new Binding("Model"));
            makerPanel.Children.Add(modelText);

            var descriptionText = new TextBlock
            {
                FontSize = 9,
                Foreground = Brush.Parse("#999999"),
                FontStyle = FontStyle.Italic,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // With both wrapping and CharacterEllipsis set, the description wraps onto new lines.
            // Text that still overflows the available space ends in an ellipsis.
            descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
            makerPanel.Children.Add(descriptionText);

            // MAC address and vendor
            var macPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(macPanel, 5);
            grid.Children.Add(macPanel);

            var macText = new TextBlock
            {
                FontFamily = new FontFamily(MonospaceFonts),
                FontSize = 9
            };
            // TargetNullValue shows a dash when MacAddress is null, so the cell is not blank for
            // devices without a known MAC.
            macText.Bind(TextBlock.TextProperty, new Binding("MacAddress") { TargetNullValue = "—" });
            macPanel.Children.Add(macText);

            var vendorText = new TextBlock
            {
                FontSize = 9,
                Foreground = Brush.Parse("#666666"),
                TextWrapping = TextWrapping.Wrap
            };
            // A null vendor becomes an empty string, so the line under the MAC stays empty.
            vendorText.Bind(TextBlock.TextProperty, new Binding("MacVendor") { TargetNullValue = "" });
            macPanel.Children.Add(vendorText);

            // Open ports
            var portsText = new TextBlock
            {
                FontFamily = new FontFamily(MonospaceFonts),
                FontSize = 9,
                Foreground = Brush.Parse("#0066CC"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            portsText.Bind(TextBlock.TextProperty, new Binding("OpenPortsText"));
            Grid.SetColumn(portsText, 6);
            grid.Children.Add(portsText);

            // Protocols
            var protocolsText = new TextBlock
            {
                FontSize = 10,
                Foreground = Brush.Parse("#4CAF50"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            protocolsText.Bind(TextBlock.TextProperty, new Binding("Protocols"));
            Grid.SetColumn(protocolsText, 7);
            grid.Children.Add(protocolsText);

            // Details and certificate button
            var detailsPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(detailsPanel, 8);
            grid.Children.Add(detailsPanel);

            var serverText = new TextBlock
            {
                FontFamily = new FontFamily(MonospaceFonts),
                FontSize = 9,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            serverText.Bind(TextBlock.TextProperty, new Binding("ServerHeader"));
            // The server header line is hidden when ServerHeader is null or empty, so it takes no
            // space in the details stack.
            serverText.Bind(Visual.IsVisibleProperty, new Binding("ServerHeader") { Converter = StringConverters.IsNotNullOrEmpty });
            detailsPanel.Children.Add(serverText);

            var infoText = new TextBlock
            {
                FontSize = 9,
                Foreground = Brush.Parse("#666666"),
                TextWrapping = TextWrapping.Wrap
            };
            infoText.Bind(TextBlock.TextProperty, new Binding("AdditionalInfo"));
            infoText.Bind(Visual.IsVisibleProperty, new Binding("AdditionalInfo") { Converter = StringConverters.IsNotNullOrEmpty });
            detailsPanel.Children.Add(infoText);

            var sslButton = new Button
            {
                Content = "🔒 SSL",
                FontSize = 9,
                Background = Brush.Parse("#4CAF50"),
                Foreground = Brushes.White,
                Padding = new Thickness(4, 2, 4, 2),
                Margin = new Thickness(0, 2, 0, 2),
                CornerRadius = new CornerRadius(3),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            sslButton.Click += OnShowSslClick;
            // An empty binding sets Tag to the whole DiscoveredCamera for this row. The click handler
            // reads the device from the button's Tag rather than from any selection.
            sslButton.Bind(Control.TagProperty, new Binding());
            // The SSL button appears only for devices whose SslCertificateInfo is non-empty.
            sslButton.Bind(Visual.IsVisibleProperty, new Binding("SslCertificateInfo") { Converter = StringConverters.IsNotNullOrEmpty });
            detailsPanel.Children.Add(sslButton);

            // Action buttons
            var actionsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2
            };
            Grid.SetColumn(actionsPanel, 9);
            grid.Children.Add(actionsPanel);

            var copyButton = new Button
            {
                Content = "📋",
                Background = Brush.Parse("#757575"),
                Foreground = Brushes.White,
                Padding = new Thickness(6, 4, 6, 4),
                CornerRadius = new CornerRadius(4),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            ToolTip.SetTip(copyButton, "Copy camera info");
            copyButton.Click += OnCopyCameraInfo;
            // As with the SSL button, the empty binding puts the row's DiscoveredCamera into Tag
            // for OnCopyCameraInfo.
            copyButton.Bind(Control.TagProperty, new Binding());
            actionsPanel.Children.Add(copyButton);

            var webButton = new Button
            {
                Content = "🌐",
                Background = Brush.Parse("#2196F3"),
                Foreground = Brushes.White,
                Padding = new Thickness(6, 4, 6, 4),
                CornerRadius = new CornerRadius(4),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            ToolTip.SetTip(webButton, "Open web interface");
            webButton.Click += OnOpenWebClick;
            // Same whole-item Tag binding, here for OnOpenWebClick. Unlike the SSL button, this
            // button has no visibility binding, so it shows on every row.
            webButton.Bind(Control.TagProperty, new Binding());
            actionsPanel.Children.Add(webButton);

            // The Border is returned as the template's root, so its background and bottom line
            // frame every cell of the row.
            return row;
        }
    }
}
