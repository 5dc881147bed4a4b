using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless;
using VelroTia.Services.Sadp;
using VelroTia.ViewModels;
using VelroTia.Views;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(VelroTia.Tests.TestApp))]
// The tests share one UI thread, one log and one theme; async tests would otherwise interleave.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelroTia.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

internal static class Ui
{
    /// <summary>The main window as the app opens it, with its welcome window closed by Get started.</summary>
    public static (MainWindow Window, MainView View, MainViewModel Vm) OpenApp()
    {
        var window = new MainWindow();
        window.Show();
        window.UpdateLayout();
        Click(window.OwnedWindows.OfType<SplashWindow>().Single().FindControl<Button>("CloseButton")!);
        var view = (MainView)window.Content!;
        return (window, view, (MainViewModel)view.DataContext!);
    }

    /// <summary>Clicks as a user does: Click handlers run and the command executes.</summary>
    public static void Click(Button button) =>
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(button)).Invoke();

    public static string RepoPath(string relative)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "VelroTia.sln")))
            dir = dir.Parent!;
        return Path.Combine(dir.FullName, relative);
    }

    /// <summary>
    /// Puts the stand-in URL opener first on PATH and returns the file it records addresses in.
    /// </summary>
    public static string RecordOpenedUrls()
    {
        var log = Path.GetTempFileName();
        Environment.SetEnvironmentVariable("XDG_OPEN_LOG", log);
        Environment.SetEnvironmentVariable("PATH", RepoPath("stubs/bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        return log;
    }

    public static async Task<string> WaitForTextAsync(string file)
    {
        for (var i = 0; i < 100 && new FileInfo(file).Length == 0; i++)
            await Task.Delay(50);
        return File.ReadAllText(file);
    }
}

/// <summary>
/// Two stand-in SADP devices inside the lab: a camera at 10.77.0.2 that answers TCP on its HTTP
/// port, and a recorder that reports 198.51.100.20/16, is not activated and answers no TCP.
/// </summary>
public sealed class LabDevices : IDisposable
{
    public static readonly string[] Camera =
    {
        "--ip", "10.77.0.2", "--mask", "255.255.255.0", "--gateway", "10.77.0.254", "--mac", "AA-BB-CC-00-00-02",
        "--model", "DS-2CD2143G2-I", "--serial", "CAM0002", "--firmware", "V5.7.3build 220112",
        "--http-port", "8081", "--command-port", "8000", "--activated", "true", "--dhcp", "false", "--digital-channels", "1",
    };

    public static readonly string[] Recorder =
    {
        "--ip", "198.51.100.20", "--mask", "255.255.0.0", "--mac", "aa:bb:cc:00:00:14", "--model", "DS-7608NI-K2",
        "--serial", "NVR0020", "--firmware", "V4.30.085build 200916", "--oem", "ACME", "--http-port", "80",
        "--command-port", "8000", "--activated", "false", "--digital-channels", "8", "--disks", "1", "--no-tcp",
    };

    private readonly CancellationTokenSource _stop = new();

    public LabDevices()
    {
        // The devices join the SADP group on every interface, so they start only inside the lab.
        AssertInsideLab();
        _ = SadpDeviceStandIn.Program.RunAsync(Camera, _stop.Token);
        _ = SadpDeviceStandIn.Program.RunAsync(Recorder, _stop.Token);
    }

    /// <summary>Fails unless the usable interfaces are the lab's alone (stubs/sadp-lab.sh).</summary>
    public static void AssertInsideLab()
    {
        var interfaces = SadpDiscovery.UsableInterfaces();
        Assert.NotEmpty(interfaces);
        Assert.All(interfaces, i => Assert.StartsWith("10.77.0.", i.Address.ToString()));
    }

    public void Dispose() => _stop.Cancel();
}
