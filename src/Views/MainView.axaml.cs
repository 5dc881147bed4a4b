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


        private void OnCloseDetailsClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
            {
                // With no selection, IP Test checks every listed device again.
                vm.SelectedDevice = null;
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
    }
}
