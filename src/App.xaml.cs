/*
 * Two checks must pass before the main window opens: a probe for the WebView2 runtime, and a
 * licence restore that can fall back to an activation dialog. A missing runtime ends the process
 * with exit code 2, and a refused licence ends it with 0. During these checks the shutdown mode
 * stays explicit, so closing a dialog cannot end the process early. It switches to main-window
 * close only once the window is shown. Exceptions on the UI thread are shown with their type and
 * message, then marked handled so the app keeps running.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using TikTokLiveAssistant.Dialogs;
using TikTokLiveAssistant.Services.Licensing;

namespace TikTokLiveAssistant;

public sealed class App : System.Windows.Application
{
    /// <summary>
    /// Awaits here resume on the dispatcher, so MainWindow is created on the UI thread.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        this.DispatcherUnhandledException += this.OnDispatcherUnhandled;
        // 有登录令牌时延后关窗口：RestoreAsync 里的联机校验比冷启动慢，若注册对话框一瞬开一瞬关会误判「软件崩溃」。
        this.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        if (!EnsureWebView2Runtime())
        {
            this.Shutdown(2);
            return;
        }

        if (!await CheckLicenseAsync())
        {
            this.Shutdown(0);
            return;
        }
        var main = new MainWindow();
        this.MainWindow = main;
        main.Show();
        // This is switched only after Show, because from here on the main window closing is what
        // should end the process.
        this.ShutdownMode = ShutdownMode.OnMainWindowClose;
    }

    /// <summary>
    /// 授权检查：本地授权签名校验 + 注册/登录界面。
    /// 返回 true 才允许进入主界面。
    /// </summary>
    private static async Task<bool> CheckLicenseAsync()
    {
        var lic = LicenseService.Instance;
        try
        {
            var r = await lic.RestoreAsync();
            if (r.Ok) return true;
            // A network failure still passes when a licence state is already held. Without one,
            // the user falls through to the activation dialog.
            if (r.Check == LicenseCheck.Network && lic.State != null)
            {
                return true; // 凭证已签名，网络抖动不挡界面
            }

            // NeedActivate opens the dialog with an empty message, and any other failure passes
            // its message in for display.
            var dialog = new ActivationWindow(r.Check == LicenseCheck.NeedActivate ? "" : r.Message);
            // ShowDialog returns a nullable bool, and only an explicit true counts as activated,
            // so simply closing the dialog yields false.
            var ok = dialog.ShowDialog() == true;
            return ok;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("授权检查失败：\n\n" + ex.Message, "TikTok无人直播助手", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// 缺少 WebView2 运行时时软件界面是灰的。
    /// 这里在启动第一时刻探测；没装就弹窗一键打开微软官方下载页。
    /// </summary>
    private static bool EnsureWebView2Runtime()
    {
        string? ver = null;
        try
        {
            ver = CoreWebView2Environment.GetAvailableBrowserVersionString();
        }
        catch
        {
            // 探测失败按「没装」处理
        }

        // Any non-blank version string counts as installed. A null or blank result, or a probe
        // that threw, falls through to the prompt.
        if (!string.IsNullOrWhiteSpace(ver)) return true;

        var answer = System.Windows.MessageBox.Show(
            "这台电脑缺少 Microsoft Edge WebView2 运行时，软件界面无法加载。\n\n" +
            "点「是」打开微软官方下载页，下载「常青版独立安装程序 / Evergreen Bootstrapper」\n" +
            "（很小，装完不用重启），装好再打开本软件即可。\n\n" +
            "说明：Windows 11 自带；Windows 10 只要装过或更新过 Edge 一般也有，极少数精简版系统会缺。",
            "TikTok无人直播助手 — 缺少 WebView2 运行时",
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes);

        if (answer == MessageBoxResult.Yes)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://go.microsoft.com/fwlink/p/?LinkId=2124703") { UseShellExecute = true });
            }
            catch
            {
            }
        }

        // This stays false even after the download page opens, since the runtime has to be
        // installed and the app relaunched.
        return false;
    }

    private void OnDispatcherUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // 不让异常直接「静默崩进程」：弹出主因 + 类型，防止用户只看到「软件崩溃」没有线索
        try
        {
            System.Windows.MessageBox.Show(
                "界面线程未处理的异常：\n\n" + e.Exception.GetType().Name + ": " + e.Exception.Message + "\n\n程序会继续运行，但当前操作可能没完成。",
                "TikTok 无人直播助手",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        catch
        {
            // 弹窗本身失败就别雪上加霜
        }
        // Marking the exception handled keeps the dispatcher running instead of letting it
        // terminate the process.
        e.Handled = true;
    }
}
