using Avalonia.Controls;
using Avalonia.Interactivity;
using VelroTia.ViewModels;
using System;
using System.Linq;

namespace VelroTia.Views
{
    public partial class MainView : UserControl
    {
        public MainView()
        {
            InitializeComponent();
            // Every handler below checks for this MainViewModel and does nothing if the
            // DataContext is anything else.
            DataContext = new MainViewModel();
        }

        private void OnShowScannerClick(object sender, RoutedEventArgs e)
        {
            ShowPanel(isScanner: true);
        }

        private void OnShowLogsClick(object sender, RoutedEventArgs e)
        {
            ShowPanel(isScanner: false);
        }

        /// <summary>
        /// Exactly one panel is visible at a time, and the "active" class follows the visible
        /// panel.
        /// </summary>
        private void ShowPanel(bool isScanner)
        {
            ScannerPanel.IsVisible = isScanner;
            LogsPanel.IsVisible = !isScanner;

            ScannerNavButton.Classes.Set("active", isScanner);
            LogsNavButton.Classes.Set("active", !isScanner);
        }

        private async void OnStartScanClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm)
            {
                System.Console.WriteLine("ERROR: DataContext is null!");
                return;
            }
            
            System.Console.WriteLine("Start button clicked!");
            
            // UI feedback - Disable start, enable stop
            StartButton.IsEnabled = false;
            StopButton.IsEnabled = true;
            ScanProgress.IsVisible = true;
            StopButton.Focus();
            
            // The reset below runs only when the StartScan task completes, so the buttons stay in
            // scanning state for the whole scan.
            await vm.StartScan();
            
            // Reset UI when done
            StartButton.IsEnabled = true;
            StopButton.IsEnabled = false;
            ScanProgress.IsVisible = false;
            StartButton.Focus();  // return focus to Start
        }

        private void OnStopScanClick(object sender, RoutedEventArgs e)
        {
            System.Console.WriteLine("Stop button clicked!");
            
            if (DataContext is not MainViewModel vm)
            {
                System.Console.WriteLine("ERROR: DataContext is null!");
                return;
            }
            
            // UI feedback - Enable start, disable stop
            StartButton.IsEnabled = true;
            StopButton.IsEnabled = false;
            ScanProgress.IsVisible = false;
            StartButton.Focus();
            
            // The UI is reset before stopping. When the StartScan await later finishes, the start
            // handler writes the same values again.
            vm.StopScan();
        }


        private void OnSubnetChipClick(object sender, RoutedEventArgs e)
        {
            // The chip's Tag holds the CIDR text. Chips without a string Tag are ignored.
            if (DataContext is MainViewModel vm && (sender as Button)?.Tag is string cidr)
            {
                vm.AppendSubnet(cidr);
            }
        }
        
        private void OnCloseDetailsClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
            {
                // Once the selection is cleared, copying camera info does nothing until a camera
                // is selected again.
                vm.SelectedCamera = null;
            }
        }
        
        
        private void OnOpenWebClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm) return;
            if ((sender as Button)?.Tag is VelroTia.Models.DiscoveredCamera cam)
            {
                vm.OpenWebInterfaceCommand.Execute(cam);
            }
        }
        
        private async void OnShowSslClick(object sender, RoutedEventArgs e)
        {
            // We stashed the bundle path in the button's Tag from XAML
            if ((sender as Button)?.Tag is not string path || path.Length == 0)
                return;
        
            try
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("Option 1: place chained.pem in the LocalApplicationFolder");
                sb.AppendLine($"Option 2: place chained.pem in the One Drive folder");
                sb.AppendLine("Option 3: edit headerStyles.htm");
                sb.AppendLine("");
                sb.AppendLine("The names of other files in the folder can be changed in headerStyles.htm");
                await MessageBox.Show(sb.ToString());
            }
            catch (Exception ex)
            {
                // Log instead of crashing if something odd happens
                System.Diagnostics.Debug.WriteLine("Failed to run instructions: " + ex);
            }
        }
        
        
        private async void OnCopyCameraInfo(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm) 
                return;
        
            var cam = vm.SelectedCamera;
            // Clipboard access needs the hosting top level. Without one, nothing is copied.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (cam == null || clipboard == null)
                return;
        
            // Only the first selected subnet is copied. If none is selected, the first suggestion
            // is used, and then an empty string.
            string subnet = vm.SelectedSubnets.FirstOrDefault() 
                            ?? vm.NetworkAddressSuggestions.FirstOrDefault() 
                            ?? "";
        
            var lines = new[]
            {
                $"Camera Name: {cam.Label}",
                $"IP Address: {cam.IP}",
                $"Model: {cam.Model}",
                $"Protocol: {cam.Protocol}",
                $"Subnet: {subnet}",
                $"Discovery Time: {cam.Timestamp:yyyy-MM-dd HH:mm:ss}",
                string.IsNullOrWhiteSpace(cam.Manufacturer) ? "" : $"Manufacturer: {cam.Manufacturer}"
            }.Where(s => s.Length > 0);
        
            // Lines are joined with "\n" on every platform, not Environment.NewLine.
            await clipboard.SetTextAsync(string.Join("\n", lines));
        
            // simple “Copied!” flash via text only (no Tag changes needed)
            if (sender is Button btn)
            {
                // The original content is kept so it can be restored after the 1200 ms flash.
                var old = btn.Content;
                btn.Content = "Copied!";
                await System.Threading.Tasks.Task.Delay(1200);
                btn.Content = old;
            }
        }
        
    }
}
