/*
 * Runs the program in one of two modes chosen from the command line. In apply-update mode it only
 * applies the update, reports a failure in a message box and quits without opening a window.
 * Otherwise it builds every service on one shared set of game paths and passes them to the main
 * view model. It then shows the window before the model loads its data. The two update services
 * are kept in fields so that OnExit can release them.
 */
using System.Text;
using System.Windows;
using CalreRix.KF.Launcher.Services;
using CalreRix.KF.Launcher.ViewModels;

namespace CalreRix.KF.Launcher;

public partial class App : Application
{
    private P2PUpdateService? _p2pUpdateService;
    private LauncherUpdateService? _launcherUpdateService;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The downloaded copy is started in this mode to replace the installed launcher; no window opens.
        if (LauncherUpdateApplier.IsApplyUpdateMode(e.Args))
        {
            try
            {
                LauncherUpdateApplier.Apply(e.Args);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось применить обновление лаунчера: " + ex.Message,
                    "Обновление CalreRix Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // No window was ever opened, so without an explicit shutdown the application would
            // keep running.
            Shutdown();
            return;
        }

        // rev.ini may be stored in code page 1251.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var paths = new GameRootPaths();
        _p2pUpdateService = new P2PUpdateService(paths);
        _launcherUpdateService = new LauncherUpdateService();
        var viewModel = new MainViewModel(
            paths,
            new RevIniService(paths),
            new GameLaunchService(paths),
            new SettingsService(),
            new ExternalLinkService(),
            new NewsFeedService(),
            _p2pUpdateService,
            _launcherUpdateService);

        MainWindow = new MainWindow(viewModel);
        MainWindow.Show();
        await viewModel.InitializeAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Both fields stay null after apply-update mode, which is why the calls are
        // null-conditional.
        _p2pUpdateService?.DisposeForProcessExit();
        _launcherUpdateService?.Dispose();
        base.OnExit(e);
    }
}
