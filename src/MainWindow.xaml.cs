/*
 * This window holds the account list and the browser pane. Its constructor builds the settings,
 * account store, scheduler, browser switcher and view model on one data root, which it creates
 * first. Saved size, position and maximized flag are applied before the window shows. On closing
 * they are written back, followed by view-model shutdown and browser disposal. Heavier
 * initialization waits for the first Loaded event, and a five-minute timer sends a licence
 * heartbeat that either refreshes the title or closes the window.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using TikTokLiveAssistant.Controls;
using TikTokLiveAssistant.Services;
using TikTokLiveAssistant.Services.Licensing;
using TikTokLiveAssistant.ViewModels;

namespace TikTokLiveAssistant;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly BrowserSwitcher _browser;
    private readonly AppSettings _settings;
    private readonly string _root;
    /// <summary>
    /// Loaded can fire more than once, so this flag keeps InitializeAsync to a single run.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// The timer ticks on the UI thread. It starts at the end of the constructor and is stopped
    /// only when a revocation closes the window.
    /// </summary>
    private readonly DispatcherTimer _licenseTimer = new() { Interval = TimeSpan.FromSeconds(300) };

    public MainWindow()
    {
        InitializeComponent();
        this.Title = BuildInfo.AppTitle;
        VersionText.Text = "V" + BuildInfo.Version;
        if (string.IsNullOrEmpty(BuildInfo.Channel))
        {
            ChannelPill.Visibility = Visibility.Collapsed;
        }
        else
        {
            ChannelText.Text = BuildInfo.Channel;
        }
        this.Title += LicenseService.Instance.TitleSuffix;

        _licenseTimer.Tick += OnLicenseTick;

        _root = TkPaths.Root;
        // The root has to exist before settings load and the stores are built on it.
        TkPaths.EnsureRoot();
        _settings = AppSettings.Load(_root);

        var accounts = new AccountStore(_root);
        // The scheduler takes the concurrency limit as a value read from the settings loaded at
        // startup.
        var scheduler = new Services.Scheduler(_settings.MaxConcurrency);
        // The getter returns the same settings instance that the view model and the window-state
        // code modify.
        _browser = new BrowserSwitcher(WebViewHost, _root, () => _settings);
        _vm = new MainViewModel(accounts, scheduler, _settings, _root);
        DataContext = _vm;
        // This runs before Show, so the window first appears with the restored bounds.
        ApplyWindowState();
        _vm.Logs.CollectionChanged += OnLogsChanged;

        Loaded += OnLoaded;
        Closing += OnClosing;
        _licenseTimer.Start();
    }

    /// <summary>
    /// 还原上次窗口大小与位置。
    /// 保存的数值按屏幕坐标原样还原，并限制在虚拟屏幕范围内。
    /// </summary>
    private void ApplyWindowState()
    {
        var s = _settings;
        var vl = SystemParameters.VirtualScreenLeft;
        var vt = SystemParameters.VirtualScreenTop;
        var vw = SystemParameters.VirtualScreenWidth;
        var vh = SystemParameters.VirtualScreenHeight;

        double w = s.WindowWidth;
        double h = s.WindowHeight;
        // The saved size is used only if it lies between the minimum size and the virtual screen
        // size plus one unit. For example, if MinWidth were 800 on a 1920-wide screen, 1921 would
        // be accepted and 1922 ignored.
        if (w >= this.MinWidth && h >= this.MinHeight && w <= vw + 1 && h <= vh + 1)
        {
            this.Width = w;
            this.Height = h;
        }

        // A NaN coordinate skips positioning and keeps the default startup location.
        if (!double.IsNaN(s.WindowLeft) && !double.IsNaN(s.WindowTop))
        {
            // The clamp lets the window sit up to 8 units past the left or top edge, and keeps at
            // least 240 by 160 units of its corner on screen. For example, on a 0–1920 virtual
            // screen a Left of 3000 becomes 1680, and -50 becomes -8.
            double left = Math.Min(Math.Max(s.WindowLeft, vl - 8), vl + vw - 240);
            double top = Math.Min(Math.Max(s.WindowTop, vt - 8), vt + vh - 160);
            this.WindowStartupLocation = WindowStartupLocation.Manual;
            this.Left = left;
            this.Top = top;
        }

        // Maximize is applied last, so the bounds set above become the ones the window returns to
        // when restored.
        if (s.WindowMaximized)
        {
            this.WindowState = WindowState.Maximized;
        }
    }

    private void SaveWindowState()
    {
        try
        {
            // While the window is maximized or minimized, RestoreBounds holds its normal-state
            // bounds.
            var normal = RestoreBounds;
            if (WindowState == WindowState.Normal)
            {
                _settings.WindowWidth = ActualWidth;
                _settings.WindowHeight = ActualHeight;
                _settings.WindowLeft = Left;
                _settings.WindowTop = Top;
            }
            else if (!normal.IsEmpty && normal.Width >= MinWidth && normal.Height >= MinHeight)
            {
                _settings.WindowWidth = normal.Width;
                _settings.WindowHeight = normal.Height;
                _settings.WindowLeft = normal.Left;
                _settings.WindowTop = normal.Top;
            }

            // A minimized window saves false here, so it reopens in normal state.
            _settings.WindowMaximized = WindowState == WindowState.Maximized;
            _settings.Save(_root);
        }
        catch
        {
            // 保存窗口状态失败不影响正常使用，下次打开按默认大小即可
        }
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_initialized) return;
        _initialized = true;
        try
        {
            // This runs once WebViewHost is in the visual tree. On failure the error is shown and
            // the window stays open.
            await _vm.InitializeAsync(_browser);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("初始化失败：\n" + ex.Message, "TikTok 无人直播助手", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnLogsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // 不在此处滚动：那样切换选中时列表纵向位置会跟着进度日志跳动。
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Window state is saved first, while WindowState and RestoreBounds still describe the open
        // window.
        SaveWindowState();
        _vm.Logs.CollectionChanged -= OnLogsChanged;
        // Each teardown step is guarded on its own, so a failing shutdown still lets the browser
        // be disposed.
        try { _vm.Shutdown(); } catch { }
        try { _browser.Dispose(); } catch { }
    }

    /// <summary>
    /// 授权运行期持续校验：定期向登录服务器续期授权凭证。
    /// 令牌失效 / 设备被挤下线 / 账号被停用 / 授权到期 / 授权与本机绑定不符合规则 → 强制下线。
    /// 网络波动不算作失效。
    /// </summary>
    private async void OnLicenseTick(object? sender, EventArgs e)
    {
        var r = await LicenseService.Instance.HeartbeatAsync();
        if (r.Ok)
        {
            // The title is rebuilt from its base so a renewed suffix replaces the old one instead
            // of being appended again.
            this.Title = BuildInfo.AppTitle + LicenseService.Instance.TitleSuffix;
            return;
        }
        // Only these four outcomes close the window. Network errors and any other failure leave
        // the app running to retry on the next tick.
        bool kick = r.Check is LicenseCheck.NeedActivate or LicenseCheck.Revoked or LicenseCheck.Expired or LicenseCheck.DeviceMismatch;
        if (kick)
        {
            // The timer is stopped before the modal box, because ticks can still fire while the
            // message box pumps messages.
            _licenseTimer.Stop();
            System.Windows.MessageBox.Show("授权校验未通过：\n\n" + r.Message, "TikTok无人直播助手", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Closing ends the app, since startup set ShutdownMode to OnMainWindowClose.
            this.Close();
        }
    }
}
