/*
 * Handles clicks from camera thumbnails and subnet chips in the main view. Each handler reads a
 * DiscoveredCamera or a subnet string from the clicked button's Tag. One handler turns a camera's
 * details, plus SADP and certificate sections when present, into text for the clipboard. Another
 * toggles the view model's subnet filter, and a third opens a read-only window with the
 * certificate text.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using VelroTia.Controls;
using VelroTia.Models;
using VelroTia.ViewModels;

namespace VelroTia.Views;

public partial class MainView : UserControl
{
    private async void Thumb_CopyInfo(object? sender, RoutedEventArgs e)
    {
        // Senders that are not buttons, or whose Tag is not a camera, are ignored with nothing
        // copied.
        if (sender is Button { Tag: DiscoveredCamera cam })
        {
            var info = $"IP: {cam.IpAddress}\n" +
                      $"Manufacturer: {cam.Manufacturer}\n" +
                      $"Model: {cam.Model}\n" +
                      $"MAC: {cam.MacAddress}\n" +
                      $"MAC Vendor: {cam.MacVendor}\n" +
                      $"Open Ports: {cam.OpenPorts}\n" +
                      $"Services: {cam.Services}\n" +
                      $"Server: {cam.ServerHeader}\n" +
                      $"Firmware: {cam.Firmware}\n" +
                      $"Page Title: {cam.PageTitle}\n" +
                      $"Detection: {cam.DetectionMethod}";
            // The SADP block is appended only when the camera has SADP data.
            var sadp = cam.Sadp;
            if (sadp != null)
            {
                info += "\n\nSADP:\n" +
                       $"Model: {sadp.Model}\n" +
                       $"Serial: {sadp.Serial}\n" +
                       $"Firmware: {sadp.Firmware}\n" +
                       $"Activated: {sadp.ActivatedText}\n" +
                       $"Reported IP: {sadp.IPv4} / {sadp.SubnetMask}, gateway {sadp.Gateway}\n" +
                       $"Addressing: {sadp.DhcpText}\n" +
                       $"HTTP port: {sadp.HttpPort}, command port: {sadp.CommandPort}\n" +
                       $"Heard on: {sadp.Interface}";
                if (sadp.WrongSubnet)
                    info += $"\nWrong subnet: {sadp.WrongSubnetReason}";
                // Reachable is compared to false so that a null value, meaning not yet known, adds
                // no line.
                if (sadp.Reachable == false)
                    info += "\nUnreachable: answers SADP but no TCP port responds";
            }
            if (!string.IsNullOrEmpty(cam.SslCertificateInfo))
            {
                info += "\n\nSSL Certificate:\n" + cam.SslCertificateInfo;
            }
            // When the view is not attached to a top-level, there is no clipboard, so nothing is
            // copied and nothing is logged.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard != null)
            {
                await clipboard.SetTextAsync(info);
                Console.WriteLine($"Copied camera info for {cam.IpAddress} to clipboard");
            }
        }
    }

    /// <summary>
    /// Click a subnet chip to filter the device list to that subnet; click it again to clear.
    /// </summary>
    private void OnSubnetChipClick(object? sender, RoutedEventArgs e)
    {
        // Clicking the chip that is already active sets the filter to an empty string, for example
        // "10.0.1" then "10.0.1" again clears it.
        if (DataContext is MainViewModel vm && sender is Button { Tag: string subnet })
            vm.Filter.SubnetFilter = vm.Filter.SubnetFilter == subnet ? "" : subnet;
    }

    private async void Thumb_ShowCertDialog(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (sender is Button { Tag: DiscoveredCamera cam })
        {
            // Cameras without certificate text open no window at all.
            if (string.IsNullOrEmpty(cam.SslCertificateInfo))
                return;

            var window = new Window
            {
                Title = $"TLS certificate - {cam.IpAddress}",
                Width = 640,
                Height = 440,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            window.Content = new TextBox
            {
                Text = cam.SslCertificateInfo,
                IsReadOnly = true,
                AcceptsReturn = true,
                FontFamily = new FontFamily("Menlo, Consolas, DejaVu Sans Mono, monospace"),
                FontSize = 12,
                Margin = new Avalonia.Thickness(16),
                TextWrapping = TextWrapping.Wrap
            };
            // With an owner window the dialog is modal and awaited; otherwise it opens as a
            // free-standing window.
            var owner = this.FindAncestorOfType<Window>();
            if (owner is not null)
                await window.ShowDialog(owner);
            else
                window.Show();
        }
    }
}
