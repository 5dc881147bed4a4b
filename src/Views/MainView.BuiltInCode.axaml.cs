/*
 * Builds the main view's entire interface in code: a header, a two-band footer, and a tab control
 * whose scanner tab pairs a scrolling sidebar of setting cards with a results table. Nearly every
 * changing value is a binding, by property or command name, against the DataContext, so the layout
 * itself never names a view-model type. InitializeComponent registers the value converters in
 * Resources first, because later builders fetch them by key. It also gathers the start, stop and
 * progress controls into a NameScope, which the two click handlers search with FindControl. Start
 * and Stop use Click handlers instead of command bindings, and those handlers switch the buttons
 * and progress bar by hand around the scan commands.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System.Windows.Input;
using VelroTia.ViewModels;

namespace VelroTia.Views
{
    public partial class MainView : UserControl
    {
        /// <summary>
        /// Set by LoadLogo to the control it finds under the name LogoImage; it stays null until
        /// then, or if no such control is found.
        /// </summary>
        private Image? _logoImage;

        /// <summary>
        /// The Loaded handler is never detached, so LoadLogo runs again on every Loaded event, not
        /// only the first.
        /// </summary>
        public MainView()
        {
            InitializeComponent();

            // Load logo after window/control is loaded
            Loaded += (s, e) => LoadLogo();
        }

        /// <summary>
        /// The converters are added to Resources before any builder runs, because
        /// CreateExportButton and CreateSortHeaderButton read Resources["IntToBool"] and
        /// Resources["SortIndicatorConverter"] while building. Header and footer are docked and
        /// added before the TabControl because a DockPanel gives its remaining space to its last
        /// child, so the tabs fill whatever lies between them. BuildScannerTab fills the NameScope;
        /// the scope is then attached to this control and completed, so every registration must
        /// happen before Complete.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            Resources.Add("ByteArrayToImage", CreateByteArrayToImageConverter());
            Resources.Add("ScoreToColorConverter", CreateScoreToColorConverter());
            Resources.Add("SortIndicatorConverter", CreateSortIndicatorConverter());
            Resources.Add("DeviceTypeToColor", CreateDeviceTypeToColorConverter());
            Resources.Add("DeviceTypeToIcon", CreateDeviceTypeToIconConverter());
            Resources.Add("DeviceTypeToText", CreateDeviceTypeToTextConverter());
            Resources.Add("DeviceTypeFilterToText", CreateDeviceTypeFilterToTextConverter());
            Resources.Add("IntToBool", CreateIntToBoolConverter());

            var root = new DockPanel();
            Content = root;

            var header = BuildHeader();
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            var footer = BuildFooter();
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);

            var tabs = new TabControl();
            tabs.Items.Add(new TabItem { Header = "🔍 Scanner", Content = BuildScannerTab(nameScope) });
            tabs.Items.Add(new TabItem { Header = "📋 Logs", Content = new LogViewerView() });
            root.Children.Add(tabs);

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Returns the dark top bar: logo and title stacked on the left, the bound version string
        /// on the right.
        /// </summary>
        private Control BuildHeader()
        {
            var header = new Border
            {
                Background = Brush.Parse("#1A1A2E"),
                Padding = new Thickness(20),
                BoxShadow = BoxShadows.Parse("0 2 10 0 #00000040")
            };

            // Three columns, with the star column in the middle taking all spare width, so
            // whatever sits in column 2 is pushed to the right edge.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            header.Child = grid;

            var brandPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 15 };
            // The bitmap is opened from the application's assets at build time, before the control
            // is loaded, and is not inside a try block.
            brandPanel.Children.Add(new Image
            {
                Source = new Bitmap(AssetLoader.Open(new Uri("avares://VelroTia/Assets/wink_logo_red.png"))),
                Width = 65,
                Height = 65,
                Stretch = Stretch.Uniform
            });

            // Centered vertically so the two title lines line up with the middle of the 65-pixel
            // logo.
            var titlePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titlePanel.Children.Add(new TextBlock
            {
                Text = "Contoso LAN Camera Finder",
                FontSize = 24,
                FontWeight = FontWeight.Bold,
                Foreground = Brushes.White
            });
            titlePanel.Children.Add(new TextBlock
            {
                Text = "Network Camera Discovery & Management Tool",
                FontSize = 13,
                Foreground = Brush.Parse("#A0A0A0")
            });
            brandPanel.Children.Add(titlePanel);
            // Grid.SetColumn is never called here, so the brand panel takes the default column 0.
            grid.Children.Add(brandPanel);

            var versionText = new TextBlock
            {
                Foreground = Brush.Parse("#888888"),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Reads Version from the DataContext and prefixes it with the word "Version"; the text
            // stays empty until a DataContext supplies the property.
            versionText.Bind(TextBlock.TextProperty, new Binding("Version") { StringFormat = "Version {0}" });
            // Column 2 is the right-hand Auto column, past the stretching middle one.
            Grid.SetColumn(versionText, 2);
            grid.Children.Add(versionText);

            return header;
        }

        private Control BuildFooter()
        {
            var footer = new Border { Background = Brush.Parse("#16213E") };
            var footerPanel = new StackPanel();
            footer.Child = footerPanel;

            // The star first column lets the status message take all width not needed by the
            // network info and camera count.
            var statusGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };

            var statusText = new TextBlock
            {
                Foreground = Brushes.White,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            };
            // StatusMessage is shown exactly as the view model provides it, with no formatting.
            statusText.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
            statusGrid.Children.Add(statusText);

            var networkText = new TextBlock
            {
                Foreground = Brush.Parse("#A0A0A0"),
                Margin = new Thickness(20, 0),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            networkText.Bind(TextBlock.TextProperty, new Binding("NetworkInfo"));
            // Column 1 sits between the status message and the count; its 20-pixel horizontal
            // margin keeps the three texts apart.
            Grid.SetColumn(networkText, 1);
            statusGrid.Children.Add(networkText);

            var countPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 15 };
            var countText = new TextBlock
            {
                Foreground = Brush.Parse("#4CAF50"),
                FontWeight = FontWeight.Bold,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            };
            // StringFormat wraps the number, so a CameraCount of 3 is shown as "🎥 3 Cameras
            // Found".
            countText.Bind(TextBlock.TextProperty, new Binding("CameraCount") { StringFormat = "🎥 {0} Cameras Found" });
            countPanel.Children.Add(countText);
            // Column 2 is the rightmost Auto column.
            Grid.SetColumn(countPanel, 2);
            statusGrid.Children.Add(countPanel);

            // The status grid is wrapped in its own padded Border so it gets its own background,
            // distinct from the links band below.
            footerPanel.Children.Add(new Border
            {
                Background = Brush.Parse("#1A1A2E"),
                Padding = new Thickness(10, 8),
                Child = statusGrid
            });

            // No columns are defined, so both panels share one cell and are kept apart only by
            // their Left and Right alignments.
            var linksGrid = new Grid();

            var copyrightPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                Spacing = 20
            };
            copyrightPanel.Children.Add(new TextBlock
            {
                Text = "© 2006-2026 Contoso Media",
                Foreground = Brush.Parse("#888888"),
                FontSize = 11
            });
            linksGrid.Children.Add(copyrightPanel);

            var linksPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 20
            };
            // Each link runs whatever command the DataContext exposes under the given name; none
            // of them sets a CommandParameter.
            linksPanel.Children.Add(CreateFooterLink("🌐 contoso.example", "OpenWebsiteCommand"));
            linksPanel.Children.Add(CreateFooterLink("📧 Support", "OpenSupportCommand"));
            linksPanel.Children.Add(CreateFooterLink("🔒 Privacy Policy", "OpenPrivacyPolicyCommand"));
            linksPanel.Children.Add(CreateFooterLink("📜 Terms of Service", "OpenTermsOfServiceCommand"));
            linksGrid.Children.Add(linksPanel);

            // Added second, so the links band sits below the status band inside the footer's
            // StackPanel.
            footerPanel.Children.Add(new Border
            {
                Background = Brush.Parse("#0F1923"),
                Padding = new Thickness(15, 8),
                Child = linksGrid
            });

            return footer;
        }

        /// <summary>
        /// Makes a button with a transparent background and a hand cursor, styled to look like a
        /// hyperlink; its action comes only from the bound command.
        /// </summary>
        private static Button CreateFooterLink(string text, string commandPath)
        {
            var link = new Button
            {
                Content = text,
                Background = Brushes.Transparent,
                Foreground = Brush.Parse("#4A9EFF"),
                FontSize = 11,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            // The binding is resolved against the inherited DataContext, so the button does
            // nothing until that object offers a command under this path.
            link.Bind(Button.CommandProperty, new Binding(commandPath));
            return link;
        }

        /// <summary>
        /// The sidebar gets a fixed width of 350 and the results panel takes the rest; nameScope is
        /// passed through only to BuildScanControlsCard, which registers the scan controls.
        /// </summary>
        private Control BuildScannerTab(NameScope nameScope)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("350,*") };

            var sidebarPanel = new StackPanel { Spacing = 20 };
            // The cards appear from top to bottom in the order they are added.
            sidebarPanel.Children.Add(BuildNetworkConfigurationCard());
            sidebarPanel.Children.Add(BuildResultsFilterCard());
            sidebarPanel.Children.Add(BuildDiscoveryMethodsCard());
            sidebarPanel.Children.Add(BuildScanControlsCard(nameScope));
            sidebarPanel.Children.Add(BuildDeviceTypesCard());
            sidebarPanel.Children.Add(BuildConfidenceScoringCard());
            // An empty 80-pixel Border pads the bottom of the scrolling list, so the last card can
            // be scrolled clear of the bottom edge.
            sidebarPanel.Children.Add(new Border { Height = 80 });

            // The ScrollViewer sits inside the Border, so the right-hand divider line stays fixed
            // while the cards scroll.
            var sidebar = new Border
            {
                Background = Brush.Parse("#F5F5F5"),
                BorderBrush = Brush.Parse("#DDDDDD"),
                BorderThickness = new Thickness(0, 0, 1, 0),
                Child = new ScrollViewer { Padding = new Thickness(20), Content = sidebarPanel }
            };
            grid.Children.Add(sidebar);

            var results = BuildResultsPanel();
            // Column 1 is the star column, so the results panel fills all width not taken by the
            // sidebar.
            Grid.SetColumn(results, 1);
            grid.Children.Add(results);

            return grid;
        }

        /// <summary>
        /// Shared wrapper that gives every sidebar card the same white background, rounded corners,
        /// padding and shadow.
        /// </summary>
        private static Border CreateCard(StackPanel content)
        {
            return new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(15),
                BoxShadow = BoxShadows.Parse("0 2 5 0 #00000020"),
                Child = content
            };
        }

        private static TextBlock CreateCardTitle(string text, double fontSize)
        {
            return new TextBlock { Text = text, FontWeight = FontWeight.Bold, FontSize = fontSize };
        }

        /// <summary>
        /// The color string goes through Brush.Parse, so callers pass hex values such as "#666666".
        /// </summary>
        private static TextBlock CreateText(string text, double fontSize, string color)
        {
            return new TextBlock { Text = text, FontSize = fontSize, Foreground = Brush.Parse(color) };
        }

        /// <summary>
        /// Builds the subnet input, the preset buttons and the deep-scan switch, all bound to the
        /// view model.
        /// </summary>
        private Control BuildNetworkConfigurationCard()
        {
            var panel = new StackPanel { Spacing = 10 };
            panel.Children.Add(CreateCardTitle("Network Configuration", 16));
            panel.Children.Add(CreateText("Subnet(s) - Supports CSV for multiple:", 12, "#666666"));

            // AcceptsReturn and wrapping allow several subnets on more than one line inside the
            // 60-pixel-high box.
            var subnetBox = new TextBox
            {
                Watermark = "e.g., 192.168.1.0/24, 10.0.0.0/24",
                Height = 60,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap
            };
            // The text is handed to SubnetInput as typed; this view does no parsing or checking of
            // it.
            subnetBox.Bind(TextBox.TextProperty, new Binding("SubnetInput"));
            // The leading "!" is Avalonia's negation syntax, so the box is editable only while
            // IsScanning is false.
            subnetBox.Bind(InputElement.IsEnabledProperty, new Binding("!IsScanning"));
            panel.Children.Add(subnetBox);

            var presets = new WrapPanel();
            // Each preset string serves as both the button label and the CommandParameter passed
            // to SetSubnetCommand.
            foreach (var subnet in new[] { "192.168.1.0/24", "192.168.0.0/24", "10.0.0.0/24", "172.16.0.0/24" })
            {
                var presetButton = new Button
                {
                    Content = subnet,
                    Margin = new Thickness(0, 0, 5, 5),
                    CommandParameter = subnet
                };
                presetButton.Bind(Button.CommandProperty, new Binding("SetSubnetCommand"));
                presets.Children.Add(presetButton);
            }
            panel.Children.Add(presets);

            var deepScan = new CheckBox
            {
                Content = "🔍 Deep Scan (90+ ports, MAC resolution, enhanced detection - slower but more thorough)"
            };
            // A two-way checkbox binding writes the user's choice back to IsDeepScanEnabled, which
            // BuildDiscoveryMethodsCard also reads.
            deepScan.Bind(CheckBox.IsCheckedProperty, new Binding("IsDeepScanEnabled"));
            // Locked while a scan runs, like the subnet box, through the same negated IsScanning
            // binding.
            deepScan.Bind(InputElement.IsEnabledProperty, new Binding("!IsScanning"));
            ToolTip.SetTip(deepScan, "Deep Scan: Scans 22+ initial ports, 90+ extended ports on found cameras, MAC address resolution, favicon retrieval, and vendor-based detection");
            panel.Children.Add(deepScan);

            return CreateCard(panel);
        }

        /// <summary>
        /// Builds the device-type filter and a "Showing X of Y devices" summary.
        /// </summary>
        private Control BuildResultsFilterCard()
        {
            var panel = new StackPanel { Spacing = 10 };
            panel.Children.Add(CreateCardTitle("Results Filter", 16));
            panel.Children.Add(CreateText("Show devices:", 12, "#666666"));

            // The items are drawn with the template from CreateDeviceTypeFilterItemTemplate
            // instead of their default text.
            var filterBox = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ItemTemplate = CreateDeviceTypeFilterItemTemplate()
            };
            // Items come from DeviceTypeFilters, and the chosen one is written to
            // SelectedDeviceTypeFilter; the filtering itself happens in the view model.
            filterBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("DeviceTypeFilters"));
            filterBox.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedDeviceTypeFilter"));
            panel.Children.Add(filterBox);

            var summary = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            summary.Children.Add(CreateText("Showing:", 11, "#666666"));

            var shownCount = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                FontSize = 11,
                Foreground = Brush.Parse("#1976D2")
            };
            // The same CameraCount shown elsewhere is the "shown" number, so with 3 matching
            // devices out of 10 the line reads "Showing: 3 of 10 devices".
            shownCount.Bind(TextBlock.TextProperty, new Binding("CameraCount"));
            summary.Children.Add(shownCount);

            summary.Children.Add(CreateText("of", 11, "#666666"));

            var totalCount = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                FontSize = 11,
                Foreground = Brush.Parse("#666666")
            };
            // TotalDeviceCount supplies the second number, the count before filtering.
            totalCount.Bind(TextBlock.TextProperty, new Binding("TotalDeviceCount"));
            summary.Children.Add(totalCount);

            summary.Children.Add(CreateText("devices", 11, "#666666"));
            panel.Children.Add(summary);

            return CreateCard(panel);
        }

        /// <summary>
        /// Apart from the last entry, this card is static text and does not reflect which probes
        /// actually run.
        /// </summary>
        private Control BuildDiscoveryMethodsCard()
        {
            var panel = new StackPanel { Spacing = 10 };
            panel.Children.Add(CreateCardTitle("Discovery Methods", 16));
            panel.Children.Add(CreateText("✓ WS-Discovery (ONVIF)", 12, "#4CAF50"));
            panel.Children.Add(CreateText("✓ RTSP OPTIONS probe", 12, "#4CAF50"));
            panel.Children.Add(CreateText("✓ HTTP/HTTPS fingerprinting", 12, "#4CAF50"));
            panel.Children.Add(CreateText("✓ Port scanning (80, 443, 554, 8000, 8080, 8554)", 12, "#4CAF50"));

            var macLookup = CreateText("✓ MAC OUI vendor lookup", 12, "#4CAF50");
            // The MAC OUI line is shown only while IsDeepScanEnabled is true, so it appears and
            // disappears as the deep-scan checkbox changes.
            macLookup.Bind(Visual.IsVisibleProperty, new Binding("IsDeepScanEnabled"));
            panel.Children.Add(macLookup);

            return CreateCard(panel);
        }

        /// <summary>
        /// Builds the start and stop buttons, the progress bar, and the clear and export actions.
        /// The first three are registered in nameScope under the exact names that OnStartScanClick
        /// and OnStopScanClick later pass to FindControl.
        /// </summary>
        private Control BuildScanControlsCard(NameScope nameScope)
        {
            var panel = new StackPanel { Spacing = 12 };
            var title = CreateCardTitle("Scan Controls", 16);
            title.Margin = new Thickness(0, 0, 0, 5);
            panel.Children.Add(title);

            var scanButtons = new StackPanel { Spacing = 8 };

            var startButton = new Button
            {
                Name = "StartButton",
                Content = "▶ START SCANNING",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Height = 45,
                Background = Brush.Parse("#4CAF50"),
                Foreground = Brushes.White,
                FontWeight = FontWeight.Bold,
                FontSize = 14
            };
            // Start has no Command binding; its whole behavior, including the enable and disable
            // switching, lives in OnStartScanClick.
            startButton.Click += OnStartScanClick;
            // The registered name must match the string passed to FindControl in both handlers, or
            // those lookups return null and the UI is not switched.
            nameScope.Register("StartButton", startButton);
            scanButtons.Children.Add(startButton);

            // Created disabled so that only Start can be clicked before the first scan; the
            // handlers switch it afterward.
            var stopButton = new Button
            {
                Name = "StopButton",
                Content = "■ STOP SCANNING",
                IsEnabled = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Height = 45,
                Background = Brush.Parse("#F44336"),
                Foreground = Brushes.White,
                FontWeight = FontWeight.Bold,
                FontSize = 14
            };
            stopButton.Click += OnStopScanClick;
            nameScope.Register("StopButton", stopButton);
            scanButtons.Children.Add(stopButton);

            // Indeterminate because the view has no progress figure to show; it is hidden until
            // OnStartScanClick makes it visible.
            var scanProgress = new ProgressBar
            {
                Name = "ScanProgress",
                IsIndeterminate = true,
                IsVisible = false,
                Height = 4,
                Foreground = Brush.Parse("#2196F3")
            };
            // Registered for the same reason as the buttons: the handlers look it up by this name
            // to show or hide it.
            nameScope.Register("ScanProgress", scanProgress);
            scanButtons.Children.Add(scanProgress);

            panel.Children.Add(scanButtons);
            panel.Children.Add(new Separator { Margin = new Thickness(0, 5) });

            var clearButton = new Button
            {
                Content = "🗑 Clear Results",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Height = 36,
                Background = Brush.Parse("#FF9800"),
                Foreground = Brushes.White
            };
            // Unlike Start and Stop, Clear uses a plain command binding, and it is disabled while
            // IsScanning is true.
            clearButton.Bind(Button.CommandProperty, new Binding("ClearResultsCommand"));
            clearButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsScanning"));
            panel.Children.Add(clearButton);

            // The second export button gets a 5-pixel top margin; the first relies on the panel's
            // 12-pixel spacing alone.
            panel.Children.Add(CreateExportButton("📊", "Export to CSV", "ExportCsvCommand", "#2196F3", new Thickness(0)));
            panel.Children.Add(CreateExportButton("💾", "Export to JSON", "ExportJsonCommand", "#9C27B0", new Thickness(0, 5, 0, 0)));

            return CreateCard(panel);
        }

        /// <summary>
        /// An instance method rather than static because it reads the IntToBool converter from this
        /// control's Resources.
        /// </summary>
        private Button CreateExportButton(string icon, string text, string commandPath, string color, Thickness margin)
        {
            // An icon and a bold label side by side, centered within the stretched button.
            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 8
            };
            content.Children.Add(new TextBlock { Text = icon, FontSize = 14 });
            content.Children.Add(new TextBlock
            {
                Text = text,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center
            });

            var exportButton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Height = 36,
                Margin = margin,
                Background = Brush.Parse(color),
                Foreground = Brushes.White,
                Content = content
            };
            exportButton.Bind(Button.CommandProperty, new Binding(commandPath));
            // The enabled state follows CameraCount through the IntToBool converter instead of the
            // command's own CanExecute. The lookup uses the null-forgiving operator, so this
            // method depends on InitializeComponent having added the resource beforehand.
            exportButton.Bind(InputElement.IsEnabledProperty, new Binding("CameraCount")
            {
                Converter = (IValueConverter)Resources["IntToBool"]!
            });
            return exportButton;
        }

        /// <summary>
        /// A fixed color legend with five entries; nothing in it is bound.
        /// </summary>
        private Control BuildDeviceTypesCard()
        {
            var panel = new StackPanel { Spacing = 5 };
            var title = CreateCardTitle("Device Types", 14);
            title.Margin = new Thickness(0, 0, 0, 5);
            panel.Children.Add(title);

            panel.Children.Add(CreateDeviceTypeLegend("#4CAF50", "📷 Camera"));
            panel.Children.Add(CreateDeviceTypeLegend("#2196F3", "📼 NVR/DVR"));
            panel.Children.Add(CreateDeviceTypeLegend("#9C27B0", "🖥\uFE0F Server"));
            panel.Children.Add(CreateDeviceTypeLegend("#FF9800", "🌐 Network"));
            panel.Children.Add(CreateDeviceTypeLegend("#9E9E9E", "❓ Unknown"));

            return CreateCard(panel);
        }

        /// <summary>
        /// Each entry is a small colored badge with white text, inside a horizontal row.
        /// </summary>
        private static Control CreateDeviceTypeLegend(string color, string text)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            row.Children.Add(new Border
            {
                Background = Brush.Parse(color),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(4, 1),
                Child = new TextBlock { Text = text, FontSize = 10, Foreground = Brushes.White }
            });
            return row;
        }

        /// <summary>
        /// A static explanation of score weights as text; nothing in this method computes or reads
        /// those values.
        /// </summary>
        private Control BuildConfidenceScoringCard()
        {
            var panel = new StackPanel { Spacing = 3 };
            var title = CreateCardTitle("Confidence Scoring", 14);
            title.Margin = new Thickness(0, 0, 0, 5);
            panel.Children.Add(title);

            panel.Children.Add(new TextBlock
            {
                Text = "Positive Indicators:",
                FontWeight = FontWeight.SemiBold,
                FontSize = 11,
                Margin = new Thickness(0, 2, 0, 0)
            });
            panel.Children.Add(CreateText("• ONVIF Discovery: +95", 10, "#4CAF50"));
            panel.Children.Add(CreateText("• RTSP Stream: +70-85", 10, "#4CAF50"));
            panel.Children.Add(CreateText("• Camera API Port: +40", 10, "#4CAF50"));
            panel.Children.Add(CreateText("• Camera Keywords: +30", 10, "#4CAF50"));
            panel.Children.Add(CreateText("• Camera MAC: +15", 10, "#4CAF50"));
            panel.Children.Add(CreateText("• Web Interface: +5", 10, "#4CAF50"));

            panel.Children.Add(new TextBlock
            {
                Text = "Negative Indicators:",
                FontWeight = FontWeight.SemiBold,
                FontSize = 11,
                Margin = new Thickness(0, 5, 0, 0)
            });
            // The negative weights are shown in red, the positive ones above in green.
            panel.Children.Add(CreateText("• Proxmox Server: -100", 10, "#F44336"));
            panel.Children.Add(CreateText("• Server Software: -50", 10, "#F44336"));
            panel.Children.Add(CreateText("• Server Ports: -30", 10, "#F44336"));

            panel.Children.Add(new Border
            {
                Height = 1,
                Background = Brush.Parse("#E0E0E0"),
                Margin = new Thickness(0, 5)
            });

            // The italic hints describe behavior found elsewhere, the score tooltip and the filter
            // ComboBox, not anything this card does.
            var scoreHint = CreateText("💡 Hover over score for breakdown", 10, "#666666");
            scoreHint.FontStyle = FontStyle.Italic;
            panel.Children.Add(scoreHint);

            var filterHint = CreateText("💡 Use filter to show/hide devices", 10, "#666666");
            filterHint.FontStyle = FontStyle.Italic;
            panel.Children.Add(filterHint);

            return CreateCard(panel);
        }

        /// <summary>
        /// Builds the results area: a title card with the live count, docked to the top, above a
        /// scrollable table.
        /// </summary>
        private Control BuildResultsPanel()
        {
            var container = new Border
            {
                Background = Brush.Parse("#F5F5F5"),
                Padding = new Thickness(10)
            };
            var dock = new DockPanel();
            container.Child = dock;

            var titlePanel = new StackPanel();
            titlePanel.Children.Add(new TextBlock
            {
                Text = "📷 DISCOVERED CAMERAS",
                FontSize = 20,
                FontWeight = FontWeight.Bold,
                Foreground = Brush.Parse("#1976D2")
            });
            var foundText = new TextBlock { FontSize = 14, Foreground = Brush.Parse("#666666") };
            // With a CameraCount of 2 the text reads "Found 2 camera(s)".
            foundText.Bind(TextBlock.TextProperty, new Binding("CameraCount") { StringFormat = "Found {0} camera(s)" });
            titlePanel.Children.Add(foundText);

            var titleBorder = new Border
            {
                Background = Brushes.White,
                Padding = new Thickness(15, 10),
                Margin = new Thickness(0, 0, 0, 10),
                CornerRadius = new CornerRadius(8),
                BoxShadow = BoxShadows.Parse("0 2 4 0 #00000015"),
                Child = titlePanel
            };
            // Docked to the top and added first; the table Border added after it becomes the
            // DockPanel's last child and fills the space left over.
            DockPanel.SetDock(titleBorder, Dock.Top);
            dock.Children.Add(titleBorder);

            // The header and the rows share one StackPanel inside the ScrollViewer, so the header
            // scrolls out of view together with the rows.
            var tablePanel = new StackPanel();
            tablePanel.Children.Add(BuildTableHeader());

            // Every row is drawn by CreateCameraRowTemplate; this header only supplies the column
            // titles.
            var cameraList = new ItemsControl { ItemTemplate = CreateCameraRowTemplate() };
            // The list shows FilteredCameras, so the results filter and the sort header buttons
            // change what appears here through the view model.
            cameraList.Bind(ItemsControl.ItemsSourceProperty, new Binding("FilteredCameras"));
            tablePanel.Children.Add(cameraList);

            dock.Children.Add(new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(8),
                BoxShadow = BoxShadows.Parse("0 2 4 0 #00000015"),
                Child = new ScrollViewer { Content = tablePanel }
            });

            return container;
        }

        /// <summary>
        /// Builds ten header cells over a grid with fixed widths, except column 8 (Server/SSL),
        /// which takes the remaining width.
        /// </summary>
        private Control BuildTableHeader()
        {
            var columns = new Grid { ColumnDefinitions = new ColumnDefinitions("40,100,70,60,140,130,90,140,*,80") };

            columns.Children.Add(CreateHeaderText("Logo", 0, HorizontalAlignment.Center));
            // Only these six columns are sortable; Logo, Type, Server/SSL and Actions are plain
            // text. The second argument is the key passed to SortByCommand.
            columns.Children.Add(CreateSortHeaderButton("IP Address", "IpAddress", 1, HorizontalAlignment.Left));
            columns.Children.Add(CreateSortHeaderButton("Score", "ConfidenceScore", 2, HorizontalAlignment.Center));
            columns.Children.Add(CreateHeaderText("Type", 3, HorizontalAlignment.Center));
            columns.Children.Add(CreateSortHeaderButton("Manufacturer", "Manufacturer", 4, HorizontalAlignment.Left));
            columns.Children.Add(CreateSortHeaderButton("MAC/Vendor", "MacAddress", 5, HorizontalAlignment.Left));
            columns.Children.Add(CreateSortHeaderButton("Ports", "Ports", 6, HorizontalAlignment.Left));
            columns.Children.Add(CreateSortHeaderButton("Services", "Services", 7, HorizontalAlignment.Left));
            // Stretch lets this title span its star-width column.
            columns.Children.Add(CreateHeaderText("Server/SSL", 8, HorizontalAlignment.Stretch));
            columns.Children.Add(CreateHeaderText("Actions", 9, HorizontalAlignment.Center));

            return new Border
            {
                Background = Brush.Parse("#1976D2"),
                Padding = new Thickness(5, 6),
                CornerRadius = new CornerRadius(8, 8, 0, 0),
                Child = columns
            };
        }

        /// <summary>
        /// Places a bold white header label in the given grid column, with the given alignment.
        /// </summary>
        private static TextBlock CreateHeaderText(string text, int column, HorizontalAlignment alignment)
        {
            var headerText = new TextBlock
            {
                Text = text,
                FontWeight = FontWeight.Bold,
                FontSize = 11,
                Foreground = Brushes.White,
                HorizontalAlignment = alignment
            };
            Grid.SetColumn(headerText, column);
            return headerText;
        }

        /// <summary>
        /// Makes a clickable header cell: the title followed by an indicator text that shows this
        /// column's sort state. An instance method because it reads the sort converter from
        /// Resources.
        /// </summary>
        private Button CreateSortHeaderButton(string title, string column, int gridColumn, HorizontalAlignment contentAlignment)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(new TextBlock
            {
                Text = title,
                FontWeight = FontWeight.Bold,
                FontSize = 11,
                Foreground = Brushes.White
            });

            var indicator = new TextBlock
            {
                FontSize = 10,
                Foreground = Brushes.White,
                Margin = new Thickness(4, 0, 0, 0)
            };
            // Every header's indicator binds the same CurrentSortColumn; the converter receives
            // this column's key as its parameter, so each indicator can render differently for the
            // same current value.
            indicator.Bind(TextBlock.TextProperty, new Binding("CurrentSortColumn")
            {
                Converter = (IValueConverter)Resources["SortIndicatorConverter"]!,
                ConverterParameter = column
            });
            content.Children.Add(indicator);

            // The button is borderless with a transparent background and no padding, so it looks
            // like the plain header labels next to it.
            var sortButton = new Button
            {
                CommandParameter = column,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand),
                HorizontalContentAlignment = contentAlignment,
                Padding = new Thickness(0),
                Content = content
            };
            // Clicking runs SortByCommand with the column key, so the "Score" header sends
            // "ConfidenceScore".
            sortButton.Bind(Button.CommandProperty, new Binding("SortByCommand"));
            Grid.SetColumn(sortButton, gridColumn);
            return sortButton;
        }

        /// <summary>
        /// Runs on Loaded. It looks up the control named LogoImage, fills it from the logo.png
        /// asset, and then hides the control named TitleText if one exists.
        /// </summary>
        private void LoadLogo()
        {
            // Any failure, whether from a lookup or from opening the asset, is caught here and
            // written to debug output, so nothing escapes the Loaded handler.
            try
            {
                System.Diagnostics.Debug.WriteLine("LoadLogo called");
                // FindControl searches the NameScope attached in InitializeComponent.
                _logoImage = this.FindControl<Image>("LogoImage");
                System.Diagnostics.Debug.WriteLine($"LogoImage found: {_logoImage != null}");

                if (_logoImage != null)
                {
                    System.Diagnostics.Debug.WriteLine("Creating logo bitmap from AvaloniaResource URI...");

                    // Use AvaloniaResource URI format
                    var logoPath = "avares://VelroTia/Assets/logo.png";
                    System.Diagnostics.Debug.WriteLine($"Logo path: {logoPath}");

                    // AssetLoader.Open reads the file from the application's embedded resources
                    // through the avares scheme, not from disk.
                    var logoBitmap = new Avalonia.Media.Imaging.Bitmap(
                        Avalonia.Platform.AssetLoader.Open(new Uri(logoPath)));

                    System.Diagnostics.Debug.WriteLine($"Logo bitmap created successfully");

                    _logoImage.Source = logoBitmap;
                    System.Diagnostics.Debug.WriteLine("Logo assigned to Image control");

                    // Hide the text since image loaded
                    var titleText = this.FindControl<TextBlock>("TitleText");
                    // The title text is hidden only after the bitmap has been created and
                    // assigned, so a failed load leaves the text in place.
                    if (titleText != null)
                    {
                        titleText.IsVisible = false;
                        System.Diagnostics.Debug.WriteLine("Title text hidden");
                    }
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine("LogoImage control is null!");
                }
            }
            catch (Exception ex)
            {
                // Debug.WriteLine is a conditional call, so these messages appear only in builds
                // compiled with DEBUG.
                System.Diagnostics.Debug.WriteLine($"Logo loading failed: {ex.GetType().Name} - {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"Stack: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Does nothing unless the DataContext is a MainViewModel whose StartScanCommand can
        /// execute now. It is async void because it is an event handler; it awaits the scan so it
        /// can restore the controls when the scan finishes.
        /// </summary>
        private async void OnStartScanClick(object? sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel viewModel && viewModel.StartScanCommand.CanExecute(null))
            {
                // The task is stored before it is awaited, so the controls below switch to the
                // scanning state right away instead of after the scan ends.
                var scan = viewModel.StartScanCommand.ExecuteAsync(null);

                // Update UI
                var startButton = this.FindControl<Button>("StartButton");
                var stopButton = this.FindControl<Button>("StopButton");
                var scanProgress = this.FindControl<ProgressBar>("ScanProgress");

                // Each lookup result is checked for null, so a missing named control is simply
                // skipped.
                if (startButton != null) startButton.IsEnabled = false;
                if (stopButton != null) stopButton.IsEnabled = true;
                if (scanProgress != null) scanProgress.IsVisible = true;

                // A scan that ends by itself, without Stop, resets the buttons here.
                await scan;
                // The Stop handler may already have reset these controls; setting them again to
                // the same values is harmless.
                if (startButton != null) startButton.IsEnabled = true;
                if (stopButton != null) stopButton.IsEnabled = false;
                if (scanProgress != null) scanProgress.IsVisible = false;
            }
        }

        private void OnStopScanClick(object? sender, RoutedEventArgs e)
        {
            // This mirrors the start handler: the UI switches back only when StopScanCommand
            // accepted the call. A scan that ends by itself is reset by the start handler.
            if (DataContext is MainViewModel viewModel && viewModel.StopScanCommand.CanExecute(null))
            {
                // Execute is called without awaiting anything; the controls are reset right after
                // the command has been called.
                viewModel.StopScanCommand.Execute(null);

                // Update UI
                var startButton = this.FindControl<Button>("StartButton");
                var stopButton = this.FindControl<Button>("StopButton");
                var scanProgress = this.FindControl<ProgressBar>("ScanProgress");

                // Same final state that OnStartScanClick sets once its awaited scan finishes.
                if (startButton != null) startButton.IsEnabled = true;
                if (stopButton != null) stopButton.IsEnabled = false;
                if (scanProgress != null) scanProgress.IsVisible = false;
            }
        }
    }
}
