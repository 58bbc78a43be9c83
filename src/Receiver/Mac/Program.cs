using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using LansaLin.Broadcast.Transport;
using System.Threading.Tasks;

namespace LansaLin.Receiver.Mac;

internal static class Program
{
    /// <summary>
    /// Starts the app with the classic desktop lifetime. A launch uri may arrive as a command line
    /// argument.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        BuildApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildApp() => AppBuilder.Configure<ReceiverApp>()
        .UsePlatformDetect();
}

/// <summary>
/// Two activations feed the same window: a uri activation while the app is running (the uri
/// arrives as <see cref="ProtocolActivatedEventArgs"/>), and a cold launch with the uri on the
/// command line. The latest uri wins and is handed over once the window is up.
/// </summary>
public sealed class ReceiverApp : Application
{
    private ReceiverWindow window;
    /// <summary>Launch uri held until the window exists, and whether that hand-off is allowed yet.</summary>
    private string pendingUri;
    /// <summary>
    /// Set once the startup launch has run. After that, Open posts uris directly instead of holding
    /// them.
    /// </summary>
    private bool initialLaunchReady;
    /// <summary>Where the held uri came from, passed on to the window with it.</summary>
    private string pendingSource;
    /// <summary>Set when a launch uri arrives, so the cold-launch path can wait briefly for it.</summary>
    private readonly TaskCompletionSource launchReceived =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public ReceiverApp()
    {
        Name = "LansaLin LTXA";
    }

    public override void Initialize()
    {
        // One light Fluent theme with the app's accent, whatever the OS theme.
        var theme = new FluentTheme();
        // Only the light palette is customised, and the variant is forced to Light, so the OS dark
        // mode never applies.
        theme.Palettes[ThemeVariant.Light] = new ColorPaletteResources { Accent = MacAppearance.AccentColor };
        Styles.Add(theme);
        // The colour picker's controls have no look until their Fluent styles are included.
        Styles.Add(new StyleInclude((Uri?)null) { Source = new Uri("avares://Avalonia.Controls.ColorPicker/Themes/Fluent/Fluent.xaml") });
        RequestedThemeVariant = ThemeVariant.Light;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime lifetime)
        {
            // Registered before the window exists. Open holds any uri that arrives this early.
            lifetime.Activated += (_, args) =>
            {
                if (args is ProtocolActivatedEventArgs protocol &&
                    protocol.Kind == ActivationKind.OpenUri)
                {
                    Open(protocol.Uri.AbsoluteUri, "macOS URL 활성화");
                }
            };
        }

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            window = new ReceiverWindow();
            // Shutdown is explicit: closing the window quits the app.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            window.Closed += (_, _) => desktop.Shutdown();

            // A uri passed on the command line is taken too.
            var commandUri = desktop.Args?.FirstOrDefault(
                a => a.StartsWith("lansalin2027:", StringComparison.OrdinalIgnoreCase));

            // Runs once the app has started.
            Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                // On macOS the launch uri arrives as an activation shortly after startup; wait briefly for it.
                if (OperatingSystem.IsMacOS() && pendingUri is null && commandUri is null)
                {
                    // Waits up to 750 ms; an activation that arrives sooner ends the wait early.
                    await Task.WhenAny(launchReceived.Task, Task.Delay(TimeSpan.FromMilliseconds(750)));
                }
                // An activation uri is preferred over one on the command line.
                var launchUri = pendingUri ?? commandUri;
                var launchSource = pendingSource ?? "명령줄 실행";
                pendingUri = null;
                pendingSource = null;
                initialLaunchReady = true;
                if (launchUri is not null)
                {
                    // With a uri, the window is shown or kept hidden depending on the kind of
                    // launch.
                    await OpenAfterUpdateCheckAsync(launchUri, launchSource);
                }
                else
                {
                    window.Show();
                    await window.CheckUpdateAsync(passive: false);
                }
            });
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void Open(string uri, string source)
    {
        if (window is null || !initialLaunchReady)
        {
            // A uri can arrive before the startup launch has run. Keep the newest one and let the scheduled launch present it.
            pendingUri = uri;
            pendingSource = source;
            // Wakes the startup wait so it does not spend the full 750 ms.
            launchReceived.TrySetResult();
            return;
        }

        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            await OpenAfterUpdateCheckAsync(uri, source));
    }

    /// <summary>Shows the window for a non-teacher launch, checks for updates (except for the self-test), then opens the launch uri.</summary>
    private async Task OpenAfterUpdateCheckAsync(string uri, string source)
    {
        if (!BroadcastSession.IsTeacherLaunch(uri))
        {
            // A student session needs the normal UI; a teacher's main window stays hidden.
            if (window.ActiveTeacher is null && !window.IsVisible)
            {
                window.Show();
            }
        }
        // The self-test launch does not depend on the network.
        if (uri != "lansalin2027://selftest" && uri != "lansalin2027://selftest/")
        {
            await window.CheckUpdateAsync(passive: false);
        }
        // Runs only after the update check has finished.
        await window.OpenLaunchAsync(uri, source);
    }
}
