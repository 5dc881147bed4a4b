/*
 * Builds in code the visual for one row of the detected-device list and returns it, unbound, for
 * the caller to give a per-device DataContext. Every child binds by property path to that context:
 * Icon, Name, MacAddress, DeviceType, Alert.*, Score, Model, Firmware, IpAddress and HostName.
 * Brushes and converters come from resources through FindBrush and FindConverter, which look up
 * the key on this view. The two action buttons carry the row's data item in Tag and route clicks
 * to OnCopyCameraInfo and OnOpenWebClick.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using VelroTia.Controls;

namespace VelroTia.Views
{
    public partial class MainView : UserControl
    {
        // 検出されたデバイス一覧の1行分
        private Control BuildDeviceRow()
        {
            // The "row" class lets styles target the grid. It has seven columns: icon, name, type
            // and alert chips, score, model, address and actions.
            var grid = new Grid();
            grid.Classes.Add("row");
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34, GridUnitType.Pixel) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(132, GridUnitType.Pixel) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(124, GridUnitType.Pixel) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62, GridUnitType.Pixel) });
            // Model and address share the space left after the five pixel columns
            // (34+132+124+62+64 = 416) in a 3:2 ratio. If 500 px remain, model gets 300 and
            // address 200. MinWidth keeps them at 190 and 140 when space is short.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star), MinWidth = 190 });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star), MinWidth = 140 });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64, GridUnitType.Pixel) });

            // The Border, not the grid, is what the method returns. Its background has a zero
            // alpha byte, so it paints nothing while still giving the whole padded row a fill. The
            // bottom-only border draws a divider line between rows.
            var row = new Border
            {
                BorderBrush = FindBrush("WinkBorder"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(14, 9, 14, 9),
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                MinHeight = 58,
                Child = grid
            };

            // アイコン
            var iconImage = new Image
            {
                Width = 16,
                Height = 16,
                Stretch = Stretch.Uniform
            };
            // The raw Icon value goes through the "ByteArrayToImage" converter to become an image
            // source. Visibility is bound separately through "ImageDecodes".
            iconImage.Bind(Image.SourceProperty, new Binding("Icon") { Converter = FindConverter("ByteArrayToImage") });
            iconImage.Bind(Visual.IsVisibleProperty, new Binding("Icon") { Converter = FindConverter("ImageDecodes") });
            iconImage.Bind(ToolTip.TipProperty, new Binding("IconToolTip"));

            var typeIcon = new LucideIcon
            {
                Size = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = FindBrush("WinkTextSecondary")
            };
            typeIcon.Bind(LucideIcon.DataProperty, new Binding("DeviceType") { Converter = FindConverter("DeviceTypeToIcon") });
            // This uses the same Icon value and the same converter as the image's visibility, with
            // ConverterParameter "invert". One check therefore drives which of the two overlaid
            // icons shows.
            typeIcon.Bind(Visual.IsVisibleProperty, new Binding("Icon") { Converter = FindConverter("ImageDecodes"), ConverterParameter = "invert" });

            // A plain Panel places both children in the same spot, so the image and the type icon
            // overlap inside the 28x28 box.
            var iconPanel = new Panel();
            iconPanel.Children.Add(iconImage);
            iconPanel.Children.Add(typeIcon);

            var iconBorder = new Border
            {
                Width = 28,
                Height = 28,
                CornerRadius = new CornerRadius(6),
                Background = FindBrush("WinkBgTertiary"),
                BorderBrush = FindBrush("WinkBorder"),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Child = iconPanel
            };
            Grid.SetColumn(iconBorder, 0);
            grid.Children.Add(iconBorder);

            // 名前
            var namePanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // Grid.SetColumn only records the column index. The panel reaches the grid when it is
            // added after its children.
            Grid.SetColumn(namePanel, 1);

            var nameText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            namePanel.Children.Add(nameText);

            var macText = new TextBlock
            {
                FontSize = 10.5,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            macText.Classes.Add("mono");
            macText.Classes.Add("faint");
            macText.Bind(TextBlock.TextProperty, new Binding("MacAddress"));
            // The MAC line is collapsed when the address is null or empty, which leaves the name
            // alone and vertically centred.
            macText.Bind(Visual.IsVisibleProperty, new Binding("MacAddress") { Converter = StringConverters.IsNotNullOrEmpty });
            namePanel.Children.Add(macText);
            grid.Children.Add(namePanel);

            // 種別・警告
            var chipPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 4,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(chipPanel, 2);

            var typeChip = new StatusChip();
            typeChip.Bind(StatusChip.TextProperty, new Binding("DeviceType") { Converter = FindConverter("DeviceTypeToText") });
            typeChip.Bind(StatusChip.ToneProperty, new Binding("DeviceType") { Converter = FindConverter("DeviceTypeToColor") });
            // One DeviceType value feeds three converters, giving the chip its label, tone and
            // icon. The type icon in column 0 uses the same icon converter.
            typeChip.Bind(StatusChip.IconProperty, new Binding("DeviceType") { Converter = FindConverter("DeviceTypeToIcon") });
            chipPanel.Children.Add(typeChip);

            var warningChip = new StatusChip();
            // The warning and danger chips both show Alert.Text and Alert.Detail. They differ only
            // in fixed tone and in which flag makes them visible. The fallbacks ("" and false)
            // apply when Alert is null, so both chips stay hidden and empty.
            warningChip.Bind(StatusChip.TextProperty, new Binding("Alert.Text") { FallbackValue = "" });
            // The tone is set once, not bound. It is applied only if the resource exists and is a
            // Color; otherwise the chip keeps its default tone.
            if (this.FindResource("ChipWarning") is Color warningTone)
                warningChip.Tone = warningTone;
            warningChip.Bind(ToolTip.TipProperty, new Binding("Alert.Detail") { FallbackValue = "" });
            warningChip.Bind(Visual.IsVisibleProperty, new Binding("Alert.IsWarning") { FallbackValue = false });
            chipPanel.Children.Add(warningChip);

            var dangerChip = new StatusChip();
            dangerChip.Bind(StatusChip.TextProperty, new Binding("Alert.Text") { FallbackValue = "" });
            if (this.FindResource("ChipDanger") is Color dangerTone)
                dangerChip.Tone = dangerTone;
            dangerChip.Bind(ToolTip.TipProperty, new Binding("Alert.Detail") { FallbackValue = "" });
            dangerChip.Bind(Visual.IsVisibleProperty, new Binding("Alert.IsError") { FallbackValue = false });
            chipPanel.Children.Add(dangerChip);
            grid.Children.Add(chipPanel);

            // スコア
            var scoreChip = new StatusChip();
            Grid.SetColumn(scoreChip, 3);
            // StringFormat turns a Score of 87 into "87%". The tone comes from the "ScoreToColor"
            // converter, and ScoreDetail gives the hover text.
            scoreChip.Bind(StatusChip.TextProperty, new Binding("Score") { StringFormat = "{0}%" });
            scoreChip.Bind(StatusChip.ToneProperty, new Binding("Score") { Converter = FindConverter("ScoreToColor") });
            scoreChip.Bind(ToolTip.TipProperty, new Binding("ScoreDetail"));
            grid.Children.Add(scoreChip);

            // 機種
            var modelPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2,
                Margin = new Thickness(0, 0, 12, 0)
            };
            Grid.SetColumn(modelPanel, 4);

            var modelText = new TextBlock
            {
                FontWeight = FontWeight.Medium,
                FontSize = 12.5,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            modelText.Bind(TextBlock.TextProperty, new Binding("Model"));
            // Model, firmware, IP and host text all trim with an ellipsis. Each also binds the
            // same value as its tooltip, so the full text is still readable on hover.
            modelText.Bind(ToolTip.TipProperty, new Binding("Model"));
            modelPanel.Children.Add(modelText);

            var firmwareText = new TextBlock
            {
                FontSize = 11.5,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            firmwareText.Classes.Add("muted");
            firmwareText.Bind(TextBlock.TextProperty, new Binding("Firmware"));
            firmwareText.Bind(ToolTip.TipProperty, new Binding("Firmware"));
            // As with the MAC line, firmware collapses when null or empty.
            firmwareText.Bind(Visual.IsVisibleProperty, new Binding("Firmware") { Converter = StringConverters.IsNotNullOrEmpty });
            modelPanel.Children.Add(firmwareText);
            grid.Children.Add(modelPanel);

            // アドレス
            var addressPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(addressPanel, 5);

            var ipText = new TextBlock
            {
                FontSize = 11.5,
                Foreground = new ImmutableSolidColorBrush(0xFF79C0FFu),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            ipText.Classes.Add("mono");
            ipText.Bind(TextBlock.TextProperty, new Binding("IpAddress"));
            ipText.Bind(ToolTip.TipProperty, new Binding("IpAddress"));
            addressPanel.Children.Add(ipText);

            var hostText = new TextBlock
            {
                FontSize = 11.5,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            hostText.Classes.Add("muted");
            hostText.Bind(TextBlock.TextProperty, new Binding("HostName"));
            hostText.Bind(ToolTip.TipProperty, new Binding("HostName"));
            addressPanel.Children.Add(hostText);
            grid.Children.Add(addressPanel);

            // 操作ボタン
            var actionPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(actionPanel, 6);

            // Each call creates new buttons and subscribes the handlers again, so every row has
            // its own subscriptions.
            var copyButton = new Button
            {
                Content = new LucideIcon { Data = LucideIcons.Copy, Size = 14 }
            };
            copyButton.Classes.Add("icon");
            ToolTip.SetTip(copyButton, "Copy device info");
            copyButton.Click += OnCopyCameraInfo;
            // A Binding with no path binds Tag to the DataContext itself. A click handler can then
            // read the row's device item from the sender's Tag.
            copyButton.Bind(Control.TagProperty, new Binding());
            actionPanel.Children.Add(copyButton);

            var webButton = new Button
            {
                Content = new LucideIcon { Data = LucideIcons.ExternalLink, Size = 14 }
            };
            webButton.Classes.Add("icon");
            ToolTip.SetTip(webButton, "Open web interface");
            webButton.Click += OnOpenWebClick;
            webButton.Bind(Control.TagProperty, new Binding());
            actionPanel.Children.Add(webButton);
            grid.Children.Add(actionPanel);

            // The caller gets the outer Border with the grid already filled. Only the DataContext
            // remains to be set.
            return row;
        }

        /// <summary>
        /// The "as" cast yields null when the key is missing or the resource is not a brush. A null
        /// brush simply leaves that property unset.
        /// </summary>
        private IBrush? FindBrush(string key) => this.FindResource(key) as IBrush;

        /// <summary>
        /// This follows the same pattern as FindBrush. A missing converter gives a null Converter,
        /// and the binding then passes the raw value through.
        /// </summary>
        private IValueConverter? FindConverter(string key) => this.FindResource(key) as IValueConverter;
    }
}
