using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using RadialMenuApp.Localization;
using RadialMenuApp.Models;
using RadialMenuApp.Services;
using Forms = System.Windows.Forms;

namespace RadialMenuApp;

/// <summary>The resident start: tray icon, global hotkey, menu and settings windows.</summary>
public partial class App : Application
{
    private const int HotkeyId = 0x5244;
    private const int WmHotkey = 0x0312;
    private const uint ModAlt = 0x1;
    private const uint ModControl = 0x2;
    private const uint ModNoRepeat = 0x4000;
    private const uint VirtualKeySpace = 0x20;

    private AppConfig _config = null!;
    private LicenseService _license = null!;
    private MainWindow _menu = null!;
    private SettingsWindow? _settings;
    private Forms.NotifyIcon? _trayIcon;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _config = AppConfig.Load();
        Strings.SetLanguage(_config.Language);
        _license = new LicenseService();
        _menu = new MainWindow(_config, () => ShowSettings(atLicense: false));
        CreateTrayIcon();

        // With no window handle the hotkey message arrives in this thread's queue.
        ComponentDispatcher.ThreadFilterMessage += OnThreadMessage;
        if (!RegisterHotKey(IntPtr.Zero, HotkeyId, ModControl | ModAlt | ModNoRepeat, VirtualKeySpace))
            MessageBox.Show(Strings.Get("HotkeyUnavailable"), "RadialMenuApp", MessageBoxButton.OK, MessageBoxImage.Warning);

        if (!_license.CanOpenMenuNow) ShowSettings(atLicense: true);
        _ = RefreshLicenseAsync();
        // A resident program outlives its token; RefreshAsync itself decides whether the server is due.
        _ = new DispatcherTimer(TimeSpan.FromHours(1), DispatcherPriority.Background, (_, _) => _ = RefreshLicenseAsync(), Dispatcher);
    }

    private async Task RefreshLicenseAsync()
    {
        // Failures keep the stored state; the settings show whatever the refresh left.
        await _license.RefreshAsync();
        _settings?.UpdateLicenseView();
    }

    private void OnThreadMessage(ref MSG msg, ref bool handled)
    {
        if (msg.message != WmHotkey || (int)msg.wParam != HotkeyId) return;
        handled = true;
        // The licence is judged again at every press, so an expiry is seen without a restart.
        _license.Reevaluate();
        if (_license.CanOpenMenuNow) _menu.ShowMenu();
        else ShowSettings(atLicense: true);
    }

    private void ShowSettings(bool atLicense)
    {
        if (_settings is null)
        {
            _settings = new SettingsWindow(_config, _license, _menu.RequestRebuild);
            _settings.Closed += (_, _) => _settings = null;
        }

        // The state is judged now, so a trial that ran out since the last hotkey press shows as expired.
        _license.Reevaluate();
        _settings.UpdateLicenseView();
        if (atLicense)
        {
            _settings.ShowLicenseSection();
            return;
        }
        _settings.Show();
        _settings.Activate();
    }

    private void CreateTrayIcon()
    {
        var menu = new Forms.ContextMenuStrip();
        var settings = menu.Items.Add(Strings.Get("TraySettings"), null, (_, _) => ShowSettings(atLicense: false));
        var exit = menu.Items.Add(Strings.Get("TrayExit"), null, (_, _) => ExitApplication());
        _trayIcon = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = Strings.Get("TrayTooltip"),
            ContextMenuStrip = menu,
            Visible = true
        };
        // The tray menu is not WPF, so it follows a language change by hand.
        Strings.Current.PropertyChanged += (_, _) =>
        {
            settings.Text = Strings.Get("TraySettings");
            exit.Text = Strings.Get("TrayExit");
            _trayIcon.Text = Strings.Get("TrayTooltip");
        };
    }

    private void ExitApplication()
    {
        UnregisterHotKey(IntPtr.Zero, HotkeyId);
        ComponentDispatcher.ThreadFilterMessage -= OnThreadMessage;
        _trayIcon?.Dispose();
        _license.Dispose();
        Shutdown();
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnregisterHotKey(IntPtr window, int id);
}
