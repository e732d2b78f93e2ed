using System.Windows;
using OBMETO.MachineMonitor.Core.Domain;
using OBMETO.MachineMonitor.Core.Licensing;
using OBMETO.MachineMonitor.Core.Services;

namespace OBMETO.MachineMonitor;

/// <summary>
/// The start: logs each phase, shows the splash while the shop opens, keeps a claim handed in on
/// the command line, starts collection when licensed, then shows the main window.
/// </summary>
public partial class App : Application
{
    public static ShopService Shop { get; private set; } = null!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        StartupCrashLog.Info("App.start", string.Join(' ', e.Args));
        DispatcherUnhandledException += (_, ex) => StartupCrashLog.Error("App.dispatcher", ex.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, ex) =>
        {
            if (ex.ExceptionObject is Exception error) StartupCrashLog.Error("App.domain", error);
        };
        TaskScheduler.UnobservedTaskException += (_, ex) => StartupCrashLog.Error("App.task", ex.Exception);

        var splash = new SplashWindow();
        splash.Show();
        try
        {
            splash.SetStatus("Registering obmeto-monitor links…");
            ProtocolRegistration.EnsureRegistered();
            if (PendingClaimStore.TryExtractClaim(e.Args, out var claim))
                PendingClaimStore.Save(claim);
            StartupCrashLog.Info("App.claim");

            splash.SetStatus("Opening the shop database…");
            Shop = new ShopService();
            // Sign-in stand-in: the program has no sign-in service, so the start signs the current
            // OS user in as an Operator, which lets Log good parts and Assign order run.
            Shop.Auth.SignIn(new AppUser { Username = Environment.UserName, DisplayName = Environment.UserName, Role = "Operator" });
            StartupCrashLog.Info("App.shop");

            if (Shop.License.IsLicensed)
            {
                splash.SetStatus("Starting collection…");
                Shop.StartCollection();
                StartupCrashLog.Info("App.collection");
            }

            splash.SetStatus("Loading the shop board…");
            var window = new MainWindow();
            MainWindow = window;
            window.Show();
            splash.Close();
            if (!Shop.License.IsLicensed)
                window.ShowStartupMessage("Activate a license on the License tab to begin.");
            StartupCrashLog.Info("App.shown");
            await window.TryProcessPendingClaimAsync();
            // A claim handed in on the command line may have changed the licence: rebuild the board.
            window.RequestShopRefreshFromApp(includeHeavy: true);
        }
        catch (Exception ex)
        {
            StartupCrashLog.Error("App.start", ex);
            // Shown before the splash closes: closing it, still the main window here, shuts down.
            MessageBox.Show("OBMETO Machine Monitor could not start:\n" + ex.Message + "\n\nLog: " + StartupCrashLog.LogPath,
                "OBMETO Machine Monitor", MessageBoxButton.OK, MessageBoxImage.Error);
            splash.Close();
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Collection stops before Dispose, so the notifier loop never uses the closed database.
        Shop?.StopCollection();
        Shop?.Dispose();
        StartupCrashLog.Info("App.exit");
        base.OnExit(e);
    }
}
