/*
 * Handles two per-row button actions in the camera list. Each handler reads the DiscoveredCamera
 * from the clicked button's Tag and does nothing when that is missing. One opens a modal read-only
 * window showing the certificate text, and the other copies a multi-line summary to the clipboard.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using VelroTia.ViewModels;
using VelroTia.Models;

namespace VelroTia.Views
{
    public partial class MainView : UserControl
    {
        private async void OnShowSslClick(object? sender, RoutedEventArgs e)
        {
            // A sender that is not a Button, or a Tag that is not a camera, yields null here, so
            // the click is ignored.
            var camera = (sender as Button)?.Tag as DiscoveredCamera;
            // Cameras without certificate text open no window at all.
            if (camera != null && !string.IsNullOrEmpty(camera.SslCertificateInfo))
            {
                var window = new Window
                {
                    Title = $"SSL Certificate Info - {camera.IpAddress}",
                    Width = 600,
                    Height = 400,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Content = new ScrollViewer
                    {
                        Content = new TextBox
                        {
                            Text = camera.SslCertificateInfo,
                            IsReadOnly = true,
                            FontFamily = new Avalonia.Media.FontFamily("Consolas,Monaco,monospace"),
                            Padding = new Avalonia.Thickness(10),
                            Background = Avalonia.Media.Brushes.White,
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap
                        }
                    }
                };
                // The nearest ancestor Window is the dialog's owner, which CenterOwner positions
                // against. The null-forgiving operator assumes the view is hosted in a Window.
                await window.ShowDialog(this.FindAncestorOfType<Window>()!);
            }
        }

        private async void OnCopyCameraInfo(object? sender, RoutedEventArgs e)
        {
            var camera = (sender as Button)?.Tag as DiscoveredCamera;
            if (camera != null)
            {
                // Writes one "Label: value" line per field, and a null property prints as nothing
                // after its label.
                var info = $"IP: {camera.IpAddress}\n" +
                          $"Manufacturer: {camera.Manufacturer}\n" +
                          $"Model: {camera.Model}\n" +
                          $"MAC: {camera.MacAddress}\n" +
                          $"MAC Vendor: {camera.MacVendor}\n" +
                          $"Open Ports: {camera.OpenPorts}\n" +
                          $"Services: {camera.Services}\n" +
                          $"Server: {camera.ServerHeader}\n" +
                          $"Firmware: {camera.Firmware}\n" +
                          $"Page Title: {camera.PageTitle}\n" +
                          $"Detection: {camera.DetectionMethod}";

                if (!string.IsNullOrEmpty(camera.SslCertificateInfo))
                {
                    // A blank line sets the certificate block apart, and it is added only when
                    // present.
                    info += $"\n\nSSL Certificate:\n{camera.SslCertificateInfo}";
                }

                // With no TopLevel or clipboard, nothing is copied and no console message is
                // written.
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard != null)
                {
                    await clipboard.SetTextAsync(info);
                    System.Console.WriteLine($"Copied camera info for {camera.IpAddress} to clipboard");
                }
            }
        }
    }
}
