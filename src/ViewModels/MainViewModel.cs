/*
 * Drives the main window. It holds the account list, the current selection, the settings fields,
 * the status texts and a capped log, and exposes them as bindable properties and commands. Each
 * row wraps a stored record, and changes reach disk only when PersistAsync rewrites the whole
 * account table. Browser work goes through the IBrowserPane handed to InitializeAsync, and every
 * command that touches a session returns early until then. Session calls are marshalled onto the
 * UI dispatcher, and batch login checks fan out through the Scheduler, which limits how many run
 * at once.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TikTokLiveAssistant.Dialogs;
using TikTokLiveAssistant.Services;
using TikTokLiveAssistant.Services.Licensing;

namespace TikTokLiveAssistant.ViewModels;

/// <summary>
/// 窗口外壳：账号列表 + 右侧「信息/地址 + 浏览器」二合一。
/// 这一层只做状态与命令，所有 CDP/抓取细节在 AccountSession 里。
/// </summary>
public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Account table storage. Full writes go through PersistAsync, which replaces the stored list
    /// with the current rows; a resolved handle is written alone through UpdateAsync.
    /// </summary>
    private readonly AccountStore _store;
    private readonly Scheduler _scheduler;
    private readonly AppSettings _settings;
    /// <summary>
    /// Data directory passed to _settings.Save and shown in the startup log.
    /// </summary>
    private readonly string _root;
    /// <summary>
    /// Null until InitializeAsync runs, and every browser-facing method checks it and silently
    /// returns while it is missing.
    /// </summary>
    private IBrowserPane? _pane;
    /// <summary>
    /// Set once InitializeAsync has read the account table. Until then PersistAsync writes nothing,
    /// so a failed read (a file locked for a moment) never lets the empty rows replace the table.
    /// </summary>
    private bool _loaded;
    private AccountItemViewModel? _selected;
    /// <summary>
    /// Proxy value as of startup or the last settings save. SaveSettingsAsync compares the edited
    /// value against it to decide whether to print the restart hint.
    /// </summary>
    private string _appliedProxy;
    /// <summary>
    /// OpenSelectedAsync compares its own copy after awaiting the session, so an older call stops
    /// before running a login check.
    /// </summary>
    private int _selectionToken;   // 自增，用来丢弃慢了的切换结果
    private bool _toastVisible;
    /// <summary>
    /// Every command built by NewAsync, NewRelay or NewRelayP lands in one of these lists, so
    /// RefreshCommands can re-raise CanExecuteChanged for all of them at once.
    /// </summary>
    private readonly List<RelayCommand> _relay = new();
    private readonly List<AsyncRelayCommand> _async = new();

    public ObservableCollection<AccountItemViewModel> Accounts { get; } = new();
    public ObservableCollection<LogEntry> Logs { get; } = new();

    public MainViewModel(AccountStore store, Scheduler scheduler, AppSettings settings, string root)
    {
        _store = store;
        _scheduler = scheduler;
        _settings = settings;
        _root = root;
        _appliedProxy = settings.ProxyAddress;

        // The list binds to this default view of Accounts. FilterAccount decides which rows are
        // visible, and the SearchText setter re-runs it.
        AccountsView = CollectionViewSource.GetDefaultView(Accounts);
        AccountsView.Filter = FilterAccount;

        // Keeps StatsText in step with the scheduler's active and waiting counts. The direct call
        // replaces the initial placeholder before any event fires.
        _scheduler.StatsChanged += (_, _) => UpdateStats();
        UpdateStats();

        SaveSettingsCommand = NewAsync(SaveSettingsAsync);
        AddAccountCommand = NewAsync(AddAccountAsync);
        // Predicates that read SelectedAccount are re-evaluated only when RefreshCommands runs,
        // which the SelectedAccount setter does on every real change.
        RenameAccountCommand = NewAsync(RenameAccountAsync, () => SelectedAccount != null);
        DeleteAccountCommand = NewAsync(DeleteAccountAsync, () => SelectedAccount != null);
        ExportCookieCommand = NewAsync(ExportCookieAsync, () => SelectedAccount != null);
        ImportCookieCommand = NewAsync(ImportCookieAsync, () => SelectedAccount != null);
        OpenHomeCommand = NewAsync(OpenHomeAsync, () => SelectedAccount != null);
        OpenStudioCommand = NewAsync(OpenStudioAsync, () => SelectedAccount != null);
        SaveCookieCommand = NewAsync(SaveCookieAsync, () => SelectedAccount != null);
        CheckLoginCommand = NewAsync(CheckLoginAsync, () => SelectedAccount != null);
        CapturePushCommand = NewAsync(CapturePushAsync, () => SelectedAccount != null);
        CopyPushCommand = NewRelay(CopyPush, () => SelectedAccount?.HasPushUrl == true);
        CopyAllCommand = NewRelay(CopyAll, () => SelectedAccount?.HasPushUrl == true);
        BatchCheckCommand = NewAsync(BatchCheckAsync, () => Accounts.Count > 0);
        OpenSiteCommand = NewRelay(OpenSite);
        UnbindCommand = NewAsync(UnbindCurrentAsync, () => LicenseService.Instance.State != null);
        // The parameter is the row's item. Anything that is not an AccountItemViewModel becomes
        // null, and then UseAccountAsync falls back to the selection while DeleteAccountRowAsync
        // does nothing.
        UseAccountCommand = NewRelayP(p => UseAccountAsync(p as AccountItemViewModel));
        DeleteAccountRowCommand = NewRelayP(p => DeleteAccountRowAsync(p as AccountItemViewModel));
        BackToListCommand = NewRelay(BackToList);
        GoCommand = NewAsync(GoAsync);
        NavBackCommand = NewAsync(NavBackAsync);
        NavForwardCommand = NewAsync(NavForwardAsync);
        CopyStreamKeyCommand = NewRelay(CopyStreamKey, () => SelectedAccount?.HasPushUrl == true);
        ToggleSettingsCommand = NewRelay(() => SettingsVisible = !SettingsVisible);
    }

    public ICollectionView AccountsView { get; }

    public AccountItemViewModel? SelectedAccount
    {
        get => _selected;
        set
        {
            // Set returns false when the value is unchanged, so choosing the same account again
            // raises nothing and skips the panel refresh. Callers that need a refresh anyway call
            // RefreshPanels themselves.
            if (!Set(ref _selected, value)) return;
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(SelectedTitle));
            RefreshPanels();
            RefreshCommands();
        }
    }

    public bool HasSelection => _selected != null;
    public string SelectedTitle => _selected?.Name ?? "未选择账号";

    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        // Re-runs FilterAccount over every row whenever the text actually changes.
        set { if (Set(ref _searchText, value)) AccountsView.Refresh(); }
    }

    private string _newAccountName = "";
    public string NewAccountName
    {
        get => _newAccountName;
        // Re-raises CanExecuteChanged on all commands whenever the pending name changes.
        set { if (Set(ref _newAccountName, value)) RefreshCommands(); }
    }

    public string ProxyAddress
    {
        get => _settings.ProxyAddress;
        set
        {
            // The value is trimmed and stored in the settings object only. Nothing reaches disk
            // until SaveSettingsCommand runs.
            var v = (value ?? "").Trim();
            if (v == _settings.ProxyAddress) return;
            _settings.ProxyAddress = v;
            OnPropertyChanged();
        }
    }

    public string StudioUrl
    {
        get => _settings.StudioUrl;
        set
        {
            // Stored the same way as ProxyAddress, so an unsaved edit is still what
            // CapturePushAsync, OpenStudioAsync and the login watcher read.
            var v = (value ?? "").Trim();
            if (v == _settings.StudioUrl) return;
            _settings.StudioUrl = v;
            OnPropertyChanged();
        }
    }

    public int MaxConcurrency
    {
        get => _settings.MaxConcurrency;
        set
        {
            // Clamped to 1..32, so 0 becomes 1 and 50 becomes 32. Unlike the other settings, this
            // one is pushed to the scheduler and saved immediately.
            var v = Math.Max(1, Math.Min(32, value));
            if (v == _settings.MaxConcurrency) return;
            _settings.MaxConcurrency = v;
            _scheduler.MaxConcurrency = v;
            _settings.Save(_root);
            OnPropertyChanged();
            UpdateStats();
            Log($"并发上限改为 {v}");
        }
    }

    private string _statsText = "并发 0/3";
    public string StatsText { get => _statsText; private set => Set(ref _statsText, value); }

    private string _statusLine = "就绪";
    public string StatusLine { get => _statusLine; private set => Set(ref _statusLine, value); }

    // 账号列表 / 右侧浏览器 二选一：选账号后 IsAccountsMode=false，右侧换成内嵌浏览器
    private bool _isAccountsMode = true;
    public bool IsAccountsMode
    {
        get => _isAccountsMode;
        // IsWebMode is derived from this field, so its change notification has to be raised by
        // hand alongside it.
        private set { if (Set(ref _isAccountsMode, value)) OnPropertyChanged(nameof(IsWebMode)); }
    }
    public bool IsWebMode => !_isAccountsMode;

    private string _currentAccountText = "未选择账号";
    public string CurrentAccountText { get => _currentAccountText; private set => Set(ref _currentAccountText, value); }

    // 右侧面板：当前账号的推流地址 / 密钥
    private string _streamInfoText = "";
    public string StreamInfoText { get => _streamInfoText; set => Set(ref _streamInfoText, value); }

    // 顶栏地址框
    private string _addressText = "";
    public string AddressText { get => _addressText; set => Set(ref _addressText, value); }

    private string _toastText = "已复制";
    public string ToastText { get => _toastText; private set => Set(ref _toastText, value); }

    public bool ToastVisible { get => _toastVisible; private set => Set(ref _toastVisible, value); }

    /// <summary>
    /// Used as the row status text, as a log line and as StreamInfoText whenever a capture returns
    /// no push URL.
    /// </summary>
    private const string NoPushMessage = "未获取到推流信息，请确保已开启直播并再次尝试";

    private bool _settingsVisible;
    public bool SettingsVisible { get => _settingsVisible; set => Set(ref _settingsVisible, value); }

    public RelayCommand ToggleSettingsCommand { get; }

    public AsyncRelayCommand SaveSettingsCommand { get; }
    public AsyncRelayCommand AddAccountCommand { get; }
    public AsyncRelayCommand RenameAccountCommand { get; }
    public AsyncRelayCommand DeleteAccountCommand { get; }
    public AsyncRelayCommand ExportCookieCommand { get; }
    public AsyncRelayCommand ImportCookieCommand { get; }
    public AsyncRelayCommand OpenHomeCommand { get; }
    public AsyncRelayCommand OpenStudioCommand { get; }
    public AsyncRelayCommand SaveCookieCommand { get; }
    public AsyncRelayCommand CheckLoginCommand { get; }
    public AsyncRelayCommand CapturePushCommand { get; }
    public RelayCommand CopyPushCommand { get; }
    public RelayCommand CopyAllCommand { get; }
    public AsyncRelayCommand BatchCheckCommand { get; }
    public AsyncRelayCommand UnbindCommand { get; }
    public RelayCommand OpenSiteCommand { get; }
    public RelayCommand UseAccountCommand { get; }
    public RelayCommand DeleteAccountRowCommand { get; }
    public RelayCommand BackToListCommand { get; }
    public AsyncRelayCommand GoCommand { get; }
    public AsyncRelayCommand NavBackCommand { get; }
    public AsyncRelayCommand NavForwardCommand { get; }
    public RelayCommand CopyStreamKeyCommand { get; }

    // ---------------- 启动 ----------------

    public async Task InitializeAsync(IBrowserPane pane)
    {
        // Rebuilds Accounts from the store and hooks NoteEdited on every row, so a note edit is
        // debounced into a table save.
        _pane = pane;
        pane.Log += (_, e) => Log("[浏览器] " + e.Message);

        var records = await _store.LoadAsync();
        Accounts.Clear();
        foreach (var r in records)
        {
            var item = new AccountItemViewModel(r);
            item.NoteEdited += OnNoteEdited;
            Accounts.Add(item);
        }
        _loaded = true;

        Log($"载入 {Accounts.Count} 个账号　数据目录 {_root}");
        Log(!string.IsNullOrWhiteSpace(_appliedProxy)
            ? "代理：" + _appliedProxy
            : "代理：直连（tiktok.com 在国内直连不通，先填代理端口）");

        // 不自动打开账号、也不自动切换——等用户双击某个账号
        SelectedAccount = null;
        // Re-evaluates CanExecute now that Accounts is filled. For example, BatchCheckCommand
        // becomes enabled once at least one account has loaded.
        RefreshCommands();
    }

    public void Shutdown()
    {
        // Blocks the calling thread until the account table is written, so row changes made just
        // before closing are kept.
        try { PersistAsync().GetAwaiter().GetResult(); } catch { /* 退出路径忽略 */ }
    }

    // ---------------- 账号表 ----------------

    private async Task AddAccountAsync()
    {
        // A name typed in the side box is used directly. Only an empty box opens the prompt, and
        // cancelling it or entering blank text aborts.
        var name = (NewAccountName ?? "").Trim();
        if (name.Length == 0)
        {
            // 弹窗让用户自己起名字（默认「新账号」，直接回车也行）
            var entered = PromptDialog.Show(Application.Current?.MainWindow, "添加新账号", "请输入账号显示名称（可自定义）：", "新账号");
            if (string.IsNullOrWhiteSpace(entered)) return;
            name = entered.Trim();
        }
        // The store creates the record, including its Id. The new row gets the same NoteEdited
        // hook as loaded rows, and selecting it refreshes the panels and commands.
        var record = await _store.AddAsync(name);
        var item = new AccountItemViewModel(record);
        item.NoteEdited += OnNoteEdited;
        Accounts.Add(item);

        NewAccountName = "";
        SelectedAccount = item;
        Log($"新增账号「{name}」（{record.Id}）");
    }

    private async Task RenameAccountAsync()
    {
        if (SelectedAccount is not { } acc) return;
        var entered = PromptDialog.Show(Application.Current.MainWindow, "重命名账号", "新名称：", acc.Name);
        // Nothing changes when the prompt is cancelled, left blank, or returns the current name
        // after trimming.
        if (string.IsNullOrWhiteSpace(entered) || entered.Trim() == acc.Name) return;
        acc.Name = entered.Trim();
        RefreshPanels();
        await PersistAsync();
        Log($"账号改名为「{acc.Name}」");
    }

    private async Task DeleteAccountAsync()
    {
        if (SelectedAccount is not { } acc) return;
        var ok = MessageBox.Show(
            $"删除账号「{acc.Name}」？\n\n会同时删除：\n· 本地 cookie 文件\n· 该账号的 WebView 浏览器数据目录",
            "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (ok != MessageBoxResult.Yes) return;

        // The pane's session for this Id is recycled before its profile directory and cookie file
        // are removed. Both removals swallow errors, so files that cannot be deleted stay on disk.
        _pane?.Recycle(acc.Id);
        await _store.RemoveAsync(acc.Id);
        Accounts.Remove(acc);

        TryDeleteDir(TkPaths.ProfileOf(acc.Id));
        try { File.Delete(TkPaths.CookieFileOf(acc.Id)); } catch { /* ignore */ }

        // Selection moves to the first remaining account, or to null when the list is now empty.
        SelectedAccount = Accounts.FirstOrDefault();
        Log($"已删除账号「{acc.Name}」");
    }

    // ---------------- cookie ----------------

    private async Task ExportCookieAsync()
    {
        if (SelectedAccount is not { } acc || _pane == null) return;
        // Cookies are read from the account's live session, which is opened if needed. An empty
        // list ends the command before any dialog appears.
        var session = await _pane.EnsureSessionAsync(acc.Id);
        var list = await CookieStore.ExportAsync(session.Core);
        if (list.Count == 0) { Log($"{acc.Name}：当前没有 cookie 可导出"); return; }

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "导出 cookie",
            FileName = SafeFileName(acc.Name) + "-cookies.dat",
            Filter = "cookie 文件 (*.dat)|*.dat|所有文件 (*.*)|*.*"
        };
        // Cancelling the dialog writes nothing.
        if (dlg.ShowDialog(Application.Current.MainWindow) != true) return;

        CookieStore.Save(dlg.FileName, list);
        Log($"{acc.Name}：导出 {list.Count} 条 cookie → {dlg.FileName}（DPAPI 加密，换 Windows 用户读不出）");
    }

    private async Task ImportCookieAsync()
    {
        if (SelectedAccount is not { } acc || _pane == null) return;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "导入 cookie",
            Filter = "cookie 文件 (*.dat)|*.dat|所有文件 (*.*)|*.*"
        };
        if (dlg.ShowDialog(Application.Current.MainWindow) != true) return;

        List<CookieStore.Record> list;
        // An unreadable file is reported by exception type only and leaves the session untouched.
        try { list = CookieStore.Load(dlg.FileName); }
        catch (Exception ex) { Log($"{acc.Name}：cookie 文件读不出来（{ex.GetType().Name}）"); return; }
        if (list.Count == 0) { Log($"{acc.Name}：文件里没有 cookie"); return; }

        var session = await _pane.EnsureSessionAsync(acc.Id);
        // Imported cookies go into the session first and are then written to the account's cookie
        // file. A non-quiet login check then updates the row status and persists the table.
        var n = await CookieStore.ImportAsync(session.Core, list);
        await session.SaveAsync();
        Log($"{acc.Name}：导入 {n} 条 cookie");
        await CheckLoginCoreAsync(acc, false);
    }

    private async Task SaveCookieAsync()
    {
        if (SelectedAccount is not { } acc || _pane == null) return;
        var session = await _pane.EnsureSessionAsync(acc.Id);
        // Login state is read before saving, so the row can be marked logged in or out together
        // with the saved count. A count of zero is logged as nothing to save.
        var logged = await session.IsLoggedInAsync();
        var saved = await session.SaveAsync();   // 未登录态也保存
        var now = DateTimeOffset.Now;
        if (logged) acc.MarkLogin(now, saved); else acc.MarkLoggedOut(saved);
        Log(saved == 0
            ? $"{acc.Name}：没有 cookie 可保存（还没登录）"
            : $"{acc.Name}：已保存 {saved} 条 cookie → {session.CookiePath}{(logged ? "" : "（未登录态也存了）")}");
        await PersistAsync();
    }

    // ---------------- 浏览器 ----------------

    private async Task OpenSelectedAsync()
    {
        if (SelectedAccount is not { } acc || _pane == null) return;
        // Each call takes a fresh token. If another call has started by the time the session is
        // ready, this one returns without checking the login.
        var token = ++_selectionToken;
        try
        {
            await _pane.EnsureSessionAsync(acc.Id);
            if (token != _selectionToken) return;           // 期间切走了
            // Only accounts whose status was never determined get an automatic quiet login check.
            if (acc.Status == AccountStatus.Unknown)
                await CheckLoginCoreAsync(acc, quiet: true);
        }
        catch (Exception ex)
        {
            Fail(acc, "打开账号失败：" + ex.Message);
        }
    }

    private async Task OpenHomeAsync()
    {
        if (SelectedAccount is not { } acc || _pane == null) return;
        await _pane.EnsureSessionAsync(acc.Id);
        // Both navigation commands first make sure the account's session exists and then load the
        // address from settings.
        await _pane.NavigateAsync(acc.Id, _settings.HomeUrl);
    }

    private async Task OpenStudioAsync()
    {
        if (SelectedAccount is not { } acc || _pane == null) return;
        await _pane.EnsureSessionAsync(acc.Id);
        await _pane.NavigateAsync(acc.Id, _settings.StudioUrl);
        Log($"{acc.Name}：打开开播后台 {_settings.StudioUrl}");
    }

    private async Task CheckLoginAsync()
    {
        if (SelectedAccount is not { } acc) return;
        await CheckLoginCoreAsync(acc, quiet: false);
    }

    /// <summary>
    /// Shared by the manual check, cookie import and account opening. It counts the session's
    /// cookies, asks the session whether it is logged in, updates the row and persists. With
    /// quiet=true, only failures are logged through Fail.
    /// </summary>
    private async Task CheckLoginCoreAsync(AccountItemViewModel acc, bool quiet)
    {
        if (_pane == null) return;
        try
        {
            var session = await _pane.EnsureSessionAsync(acc.Id);
            var cookies = await CookieStore.ExportAsync(session.Core);
            var logged = await session.IsLoggedInAsync();
            if (logged) acc.MarkLogin(DateTimeOffset.Now, cookies.Count);
            else acc.MarkLoggedOut(cookies.Count);
            if (!quiet) Log($"{acc.Name}：{(logged ? "已登录" : "未登录")}，cookie {cookies.Count} 条");
            await PersistAsync();
        }
        catch (Exception ex) { Fail(acc, "检查登录失败：" + ex.Message); }
    }

    // 抓推流地址：起会话 → 等 webcast/room/enter 的响应体里出现 push_url
    private async Task CapturePushAsync()
    {
        if (SelectedAccount is not { } acc || _pane == null) return;
        // Saved before the row is marked Busy, so a failed capture can restore it.
        var prevStatus = acc.Status;
        try
        {
            // Both session callbacks below are assigned, not added, so each capture replaces the
            // ones set by the previous capture on the same session.
            var session = await _pane.EnsureSessionAsync(acc.Id);
            acc.SetStatus(AccountStatus.Busy, "抓取推流地址…");
            StatusLine = $"抓取 {acc.Name} 的推流地址…";

            // 把会话的日志接到账号日志区：这样「停在 404」这类真实原因能直接看到，不用猜
            session.Log = msg => OnUiThread(() => Log($"{acc.Name}：{msg}"));
            // 自动识别到用户名 → 写进这个账号（下次按 @用户名 起会话）
            session.OnHandleResolved = async h =>
            {
                // Runs when the session reports a resolved handle. The row is updated on the UI
                // thread, and the stored record gets the handle through a record copy, so it is
                // kept even before the next full save.
                OnUiThread(() => acc.Handle = h);
                await _store.UpdateAsync(acc.Id, r => r with { Handle = h });
                OnUiThread(() => Log($"{acc.Name}：识别到用户名 @{h}（已保存）"));
            };

            // An explicit handle wins. Otherwise the name is used when HandleOf accepts it:
            // "@my_name" gives "my_name", while a name with spaces gives null and the session
            // starts from FallbackStartUrl.
            session.UserName = string.IsNullOrWhiteSpace(acc.Handle) ? HandleOf(acc.Name) : acc.Handle;
            session.HandleHint = acc.Name;
            // 没有用户名时去开播后台；有用户名就直接 /@用户名/live
            session.FallbackStartUrl = _settings.StudioUrl;
            var startUrl = session.UserName != null ? $"https://www.tiktok.com/@{session.UserName}/live" : $"(先自动识别用户名) {session.FallbackStartUrl}";
            Log($"{acc.Name}：打开 {startUrl}，等 webcast room/enter 里的推流地址（最多 90 秒）");

            // Waits up to 90 seconds for a push URL. The outcome also carries the diagnostic
            // traces, the final page URL, the navigation status and a summary.
            var outcome = await session.CapturePushAsync(timeout: TimeSpan.FromSeconds(90));
            string? push = outcome.PushUrl;

            // 诊断：把每一条尝试都打出来
            foreach (var t in outcome.Traces.Take(12))
                Log($"{acc.Name}：[抓取] {t}");
            // Only the first 12 traces are logged. With 15 traces, the remaining 3 are reported as
            // a single count line.
            if (outcome.Traces.Count > 12)
                Log($"{acc.Name}：[抓取] 另有 {outcome.Traces.Count - 12} 条诊断未显示");

            Log($"{acc.Name}：{outcome.Summary}");
            if (!string.IsNullOrWhiteSpace(outcome.FinalUrl))
                Log($"{acc.Name}：finalUrl={outcome.FinalUrl}");

            // A 403 is handled before the general no-push case and sets the status to Unknown with
            // a 403 label instead of restoring the earlier status.
            if (push == null && outcome.NavStatus == 403)
            {
                // 页面返回 403：不是「没开播」，页面根本没加载出来，抓推流这条路走不通。
                acc.SetStatus(AccountStatus.Unknown, "403 拒绝访问");
                StreamInfoText = "TikTok 拒绝访问（403）：这个账号当前没有登录态，或者代理 IP 被风控。先在浏览器里扫码登录，登录成功后点「保存 Cookie」，再点一次「获取推流码」。";
                Log($"{acc.Name}：页面返回 403 拒绝访问（不是「没开播」——页面根本没加载出来，不会有 room/enter 请求）");
                Log($"{acc.Name}：TikTok 拒绝访问（403）：这个账号当前没有登录态，或者代理 IP 被风控。先在浏览器里扫码登录，登录成功后点「保存 Cookie」，再点一次「获取推流码」。");
                return;
            }

            if (push == null)
            {
                // 没抓到：状态恢复成抓取前的（抓取前是「忙」就标回「未知」）
                acc.SetStatus(prevStatus == AccountStatus.Busy ? AccountStatus.Unknown : prevStatus, NoPushMessage);
                var finalUrl = outcome.FinalUrl;
                if (!string.IsNullOrWhiteSpace(finalUrl)) Log($"{acc.Name}：最后停在 {Shorten(finalUrl)}");
                // Each extra hint depends only on a substring of the final URL, compared ignoring
                // case, and is logged only when the URL is present.
                if (finalUrl?.Contains("/404", StringComparison.OrdinalIgnoreCase) == true)
                    Log($"{acc.Name}：这个地址被 TikTok 重定向到 404（不是开播页）。把浏览器里真实的开播页地址粘到顶栏「开播后台」，再点抓取。");
                Log($"{acc.Name}：{NoPushMessage}");
                StreamInfoText = NoPushMessage;
                if (finalUrl?.Contains("studio/download", StringComparison.OrdinalIgnoreCase) == true)
                    Log($"{acc.Name}：这个页面是 TikTok 的 LIVE Studio 下载页（open_ls=1），说明网页端不再给开播表单；推流地址只能从 LIVE Studio 客户端或手机 App 那边出。");
            }
            else
            {
                // The URL is stored first so RefreshPanels can split it into address and key for
                // the panel. Only the address part is copied to the clipboard.
                acc.MarkPush(push, DateTimeOffset.Now);
                RefreshPanels();
                RefreshCommands();
                TryCopy(PushAddressOf(push));   // 抓到就自动复制
                var saved = await session.SaveAsync();   // 把本次拿到的 cookie 一并落盘
                if (saved > 0) Log($"{acc.Name}：已自动保存 {saved} 条 cookie");
                Log($"{acc.Name}：抓到推流地址（已复制） {acc.PushUrlMasked}");
                await PersistAsync();
            }
        }
        catch (Exception ex) { Fail(acc, "抓推流失败：" + ex.Message); }
        finally { StatusLine = "就绪"; }
    }

    private async Task UseAccountAsync(AccountItemViewModel? acc)
    {
        // A null parameter falls back to the current selection, and with neither the method does
        // nothing.
        acc ??= SelectedAccount;
        if (acc == null) return;
        SelectedAccount = acc;
        // Called explicitly because the setter skips the refresh when the same account is chosen
        // again.
        RefreshPanels();
        // The view switches to the browser before the session is ready. Any failure below switches
        // it back to the list.
        IsAccountsMode = false;
        if (_pane == null) return;
        try
        {
            await _pane.EnsureSessionAsync(acc.Id);
            if (acc.Status == AccountStatus.Unknown)
                await CheckLoginCoreAsync(acc, quiet: true);
            // After the optional quiet check, any status other than LoggedIn (logged out, error or
            // still unknown) opens the login page and starts the background watcher.
            if (acc.Status != AccountStatus.LoggedIn)
            {
                var session = await _pane.EnsureSessionAsync(acc.Id);
                var opened = await session.OpenLoginPageAsync();
                AddressText = AccountSession.LoginUrl;
                Log(opened
                    ? $"{acc.Name}：未登录，已打开扫码登录页，用手机 TikTok 扫描二维码即可"
                    : $"{acc.Name}：未登录，已打开登录页（没检测到二维码，可能在别的登录方式，手动切一下）");
                StartLoginWatch(acc, session);
            }
            // Replaces the fixed login address with the session's actual URL when one can be read.
            try { AddressText = _pane.TryGetSession(acc.Id)?.CurrentUrl ?? AddressText; }
            catch { /* 读不到当前地址就保留原值 */ }
        }
        catch (Exception ex)
        {
            Fail(acc, "打开账号失败：" + ex.Message);
            IsAccountsMode = true;
        }
    }

    private void BackToList()
    {
        IsAccountsMode = true;
        RefreshPanels();
    }

    // 账号列表里单条的右侧「推流地址」信息
    private void RefreshPanels()
    {
        // With no selection, both panel texts are cleared.
        if (SelectedAccount is not { } acc)
        {
            CurrentAccountText = "未选择账号";
            StreamInfoText = "";
            return;
        }
        CurrentAccountText = acc.Name + (string.IsNullOrWhiteSpace(acc.Handle) ? "" : "\n@" + acc.Handle) + "\n最后使用：" + acc.LastLoginText;
        StreamInfoText = acc.HasPushUrl && acc.PushUrl != null
            ? "推流地址：" + PushAddressOf(acc.PushUrl) + Environment.NewLine + "推流密钥：" + PushKeyOf(acc.PushUrl)
            : "";
    }

    private void StartLoginWatch(AccountItemViewModel acc, AccountSession session)
    {
        // The Id stays in the set until WatchLoginAsync exits. A new watch can start only after
        // the previous one sees a login or times out.
        if (!_loginWatch.Add(acc.Id)) return;   // 同一账号只保留一个监视任务（反复切换不会堆出多个）
        // The task is started and not awaited. Failed polls are retried inside WatchLoginAsync.
        _ = WatchLoginAsync(acc, session);
    }

    private readonly HashSet<string> _loginWatch = new();

    private async Task WatchLoginAsync(AccountItemViewModel acc, AccountSession session)
    {
        try
        {
            // Polls every 5 seconds, and session calls run on the UI thread through OnUi. On the
            // first logged-in result it records the login with the cookie count, persists, and
            // sends the session to StudioUrl. If no login is seen, the row is left unchanged.
            for (var i = 0; i < 60; i++)   // 最多 5 分钟
            {
                await Task.Delay(5000);
                bool logged;
                try { logged = await OnUi(async () => await session.IsLoggedInAsync()); }
                catch { continue; }   // 这一轮检查失败，下一轮再试
                if (!logged) continue;
                var saved = await OnUi(async () => await CookieStore.ExportAsync(session.Core));
                await OnUi(() => { acc.MarkLogin(DateTimeOffset.Now, saved.Count); return Task.CompletedTask; });
                await PersistAsync();
                Log($"{acc.Name}：扫码登录成功，已保存 {saved.Count} 条 cookie");
                try
                {
                    await OnUi(() => _pane == null ? Task.CompletedTask : _pane.NavigateAsync(acc.Id, _settings.StudioUrl));
                }
                catch { /* 会话若已被回收就不再跳转 */ }
                return;
            }
        }
        finally { _loginWatch.Remove(acc.Id); }
    }
    private async Task GoAsync()
    {
        if (SelectedAccount is not { } acc || _pane == null) return;
        var url = (AddressText ?? "").Trim();
        if (url.Length == 0) return;
        if (!url.Contains("://")) url = "https://" + url;
        try
        {
            await _pane.NavigateAsync(acc.Id, url);
        }
        catch (Exception ex) { Fail(acc, "打开地址失败：" + ex.Message); }
    }

    private async Task NavBackAsync()
    {
        if (SelectedAccount is not { } acc || _pane == null) return;
        // History navigation failures are dropped without a log entry.
        try { await _pane.GoBackAsync(acc.Id); } catch { /* ignore */ }
    }

    private async Task NavForwardAsync()
    {
        if (SelectedAccount is not { } acc || _pane == null) return;
        try { await _pane.GoForwardAsync(acc.Id); } catch { /* ignore */ }
    }

    private async Task DeleteAccountRowAsync(AccountItemViewModel? acc)
    {
        if (acc == null) return;
        // Selects the row first because DeleteAccountAsync, including its confirmation dialog,
        // works on SelectedAccount.
        SelectedAccount = acc;
        await DeleteAccountAsync();
    }

    private void CopyStreamKey()
    {
        // Copies only the key part. A URL with no key segment gives an empty key, and then nothing
        // is copied or shown.
        if (SelectedAccount?.PushUrl == null) return;
        var key = PushKeyOf(SelectedAccount.PushUrl);
        if (key.Length == 0) return;
        TryCopy(key);
        ShowToast("已复制密钥");
    }

    private void ShowToast(string text)
    {
        // Each call starts its own 1.6 second hide timer. OnUiThread runs the hide directly when
        // already on the UI thread and otherwise invokes it there.
        ToastText = text;
        ToastVisible = true;
        _ = HideToastAsync();
    }

    private async Task HideToastAsync()
    {
        await Task.Delay(1600);
        OnUiThread(() => ToastVisible = false);
    }

    private void CopyPush()
    {
        if (SelectedAccount?.PushUrl is not { } url) return;
        // Copies the address part only, while CopyAll copies the address and key as two labelled
        // lines.
        TryCopy(PushAddressOf(url));
        ShowToast("已复制地址");
        Log($"{SelectedAccount.Name}：推流地址已复制到剪贴板");
    }

    private void CopyAll()
    {
        if (SelectedAccount?.PushUrl is not { } url) return;
        TryCopy($"推流地址：{PushAddressOf(url)}{Environment.NewLine}推流密钥：{PushKeyOf(url)}");
        ShowToast("已复制全部");
        Log($"{SelectedAccount.Name}：推流地址 + 推流密钥已复制到剪贴板");
    }

    private static string PushAddressOf(string url)
    {
        var mark = url.Contains("/stage/") ? "/stage/" : "/game/";
        var i = url.IndexOf(mark, StringComparison.Ordinal);
        return i < 0 ? url.TrimEnd('/') : url[..(i + mark.Length - 1)];
    }

    private static string PushKeyOf(string url)
    {
        var mark = url.Contains("/stage/") ? "/stage/" : "/game/";
        var i = url.IndexOf(mark, StringComparison.Ordinal);
        return i < 0 ? "" : url[(i + mark.Length)..].TrimEnd('/');
    }

    // 账号名本身就是用户名（可带 @）时直接拿来用
    private static string? HandleOf(string name)
    {
        // After trimming spaces and leading @, accepts 2 to 24 ASCII letters, digits, dots or
        // underscores. Anything else returns null, for example "a" or a name in CJK characters.
        var h = (name ?? "").Trim().TrimStart('@');
        if (h.Length is < 2 or > 24) return null;
        foreach (var c in h)
            if (!char.IsAsciiLetterOrDigit(c) && c != '.' && c != '_') return null;
        return h;
    }

    // 走调度器，避免同时打开几十个真实登录态浏览器会话
    private async Task BatchCheckAsync()
    {
        if (_pane == null) return;
        var list = Accounts.ToList();   // 先拍快照：检查过程中不会再动列表（跑起来要几分钟）
        if (list.Count == 0) return;
        StatusLine = $"批量检查登录（并发 {_scheduler.MaxConcurrency}）…";
        Log($"开始批量检查 {list.Count} 个账号，并发上限 {_scheduler.MaxConcurrency}");

        // 每个账号跑完立刻落状态，最后才统一保存一次账号表
        int ok = 0, bad = 0, err = 0;
        // One scheduler job runs per account, and Task.WhenAll waits for all of them. Session
        // creation, cookie export, the login check and row updates go through OnUi, since a job
        // that waited for a slot resumes on a pool thread. The counters use Interlocked because
        // several jobs run concurrently.
        await Task.WhenAll(list.Select(acc =>
            _scheduler.RunAsync(async ct =>
            {
                try
                {
                    var session = await OnUi(() => _pane.EnsureSessionAsync(acc.Id, ct));
                    var cookies = await OnUi(async () => await CookieStore.ExportAsync(session.Core));
                    var logged = await OnUi(async () => await session.IsLoggedInAsync());
                    await OnUi(() =>
                    {
                        if (logged) acc.MarkLogin(DateTimeOffset.Now, cookies.Count);
                        else acc.MarkLoggedOut(cookies.Count);
                        return Task.CompletedTask;
                    });
                    if (logged) Interlocked.Increment(ref ok); else Interlocked.Increment(ref bad);
                }
                catch (Exception ex)
                {
                    // A failing account counts as an error and is marked through Fail, while the
                    // other accounts keep running.
                    Interlocked.Increment(ref err);
                    await OnUi(() => { Fail(acc, ex.Message); return Task.CompletedTask; });
                }
            })));

        // The table is saved once, after every job has finished.
        await PersistAsync();
        StatusLine = "就绪";
        Log($"批量检查完成：已登录 {ok} / 未登录 {bad} / 失败 {err}");
    }

    private async Task SaveSettingsAsync()
    {
        // Compared ignoring case against the last saved value, so changing only letter case does
        // not count as a proxy change.
        var proxyChanged = !string.Equals(_appliedProxy, _settings.ProxyAddress, StringComparison.OrdinalIgnoreCase);
        // Saves every setting, including an edited StudioUrl, and then records the saved proxy as
        // the applied one.
        _settings.Save(_root);
        _appliedProxy = _settings.ProxyAddress;
        await Task.CompletedTask;
        Log($"设置已保存：" + (string.IsNullOrWhiteSpace(_settings.ProxyAddress) ? "直连" : "代理 " + _settings.ProxyAddress) + $"，并发 {_settings.MaxConcurrency}");
        if (proxyChanged) Log("代理只对之后新开/重开的账号生效（WebView2 的代理是环境级参数），已开着的账号请点删除后重开。");
        // Raised so the bound fields show the trimmed values.
        OnPropertyChanged(nameof(ProxyAddress));
        OnPropertyChanged(nameof(StudioUrl));
    }

    private async Task UnbindCurrentAsync()
    {
        // Cancelling the dialog keeps the license state and leaves the app running.
        var dlg = new UnbindWindow { Owner = Application.Current?.MainWindow };
        if (dlg.ShowDialog() != true) return;

        // The command is enabled only while LicenseService.Instance.State is not null. After the
        // state is cleared, the app exits with code 0 after a 400 ms pause.
        LicenseService.Instance.ClearState();
        Log("已解绑本机授权。到新电脑上用同一张卡密激活即可。");
        StatusLine = "已解绑，正在退出…";
        await Task.Delay(400);
        Application.Current?.Shutdown(0);
    }

    private void OpenSite()
    {
        try
        {
            // UseShellExecute is required under .NET for a URL to open in the default browser. A
            // failure is only logged.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://www.vendor-site.example/",
                UseShellExecute = true
            });
        }
        catch (Exception ex) { Log($"打不开官网：{ex.Message}"); }
    }

    // ---------------- 日志 ----------------

    // 同一份内容落一份到本地文件：关窗口就没了的界面日志，事后没法查
    private static readonly object _logLock = new();

    /// <summary>
    /// The window keeps at most 500 entries by dropping the oldest, while every entry is also
    /// appended to the log file.
    /// </summary>
    private void Log(string text)
    {
        var entry = new LogEntry(DateTime.Now, text);
        Logs.Add(entry);
        while (Logs.Count > 500) Logs.RemoveAt(0);
        AppendToFile(entry);
    }

    private static void AppendToFile(LogEntry entry)
    {
        try
        {
            // File lines carry only HH:mm:ss. Once tk.log passes 4 MiB it is moved to tk.log.1,
            // replacing any older copy, and a new file starts. The lock serialises rotation and
            // appends within this process.
            TkPaths.EnsureRoot();
            var file = Path.Combine(TkPaths.Root, "tk.log");
            lock (_logLock)
            {
                var info = new FileInfo(file);
                if (info.Exists && info.Length > 4 * 1024 * 1024) File.Move(file, file + ".1", overwrite: true);
                File.AppendAllText(file, $"{entry.Time:HH:mm:ss}  {entry.Text}{Environment.NewLine}");
            }
        }
        catch { /* 日志落盘失败不该影响业务 */ }
    }

    private void Fail(AccountItemViewModel acc, string message)
    {
        // The row shows a short error label while the full message goes to the log.
        acc.SetStatus(AccountStatus.Error, "出错");
        Log($"{acc.Name}：{message}");
    }

    // 备注编辑防抖：停手 500ms 后整张表一起保存
    private void OnNoteEdited(object? sender, EventArgs e)
    {
        // Each edit cancels the previous delay and starts a new one. For example, edits at 0, 200
        // and 400 ms produce a single save at about 900 ms.
        _noteCts?.Cancel();
        var cts = new CancellationTokenSource();
        _noteCts = cts;
        _ = PersistNoteLaterAsync(cts.Token);
    }

    private CancellationTokenSource? _noteCts;

    private async Task PersistNoteLaterAsync(CancellationToken ct)
    {
        // A cancelled delay returns without saving, so only the last edit's timer reaches
        // PersistAsync.
        try { await Task.Delay(500, ct); } catch (OperationCanceledException) { return; }
        await PersistAsync();
    }

    // 把当前列表写回账号表
    private async Task PersistAsync()
    {
        // Rewrites the whole table from the current rows, so any row change needs this call to
        // survive a restart. Failures are logged, not thrown, so callers carry on. Nothing is
        // written before the table has been read.
        if (!_loaded) return;
        try { await _store.SaveAsync(Accounts.Select(a => a.ToRecord())); }
        catch (Exception ex) { Log("保存账号表失败：" + ex.Message); }
    }

    private void TryCopy(string text)
    {
        // Clipboard.SetText throws when another process holds the clipboard open. The failure is
        // logged, and the caller still shows its toast.
        try { Clipboard.SetText(text); }
        catch { Log("复制到剪贴板失败（被别的程序占用？）"); }
    }

    // ---------------- 细节 ----------------

    private bool FilterAccount(object o)
    {
        // An empty or whitespace search shows every row. Otherwise the Name or Note must contain
        // the text, ignoring case.
        if (string.IsNullOrWhiteSpace(_searchText)) return true;
        if (o is not AccountItemViewModel a) return false;
        return a.Name.Contains(_searchText, StringComparison.OrdinalIgnoreCase)
               || a.Note.Contains(_searchText, StringComparison.OrdinalIgnoreCase);
    }

    private void UpdateStats()
    {
        StatsText = $"并发 {_scheduler.Active}/{_scheduler.MaxConcurrency}　等待 {_scheduler.Waiting}";
    }

    private void RefreshCommands()
    {
        foreach (var c in _relay) c.RaiseCanExecuteChanged();
        foreach (var c in _async) c.RaiseCanExecuteChanged();
    }

    private AsyncRelayCommand NewAsync(Func<Task> exec, Func<bool>? can = null)
    {
        // Exceptions escaping an async command are logged instead of propagating.
        var c = new AsyncRelayCommand(exec, can) { OnError = ex => Log("命令异常：" + ex.Message) };
        _async.Add(c);
        return c;
    }

    private RelayCommand NewRelay(Action exec, Func<bool>? can = null)
    {
        var c = new RelayCommand(exec, can);
        _relay.Add(c);
        return c;
    }

    private RelayCommand NewRelayP(Action<object?> exec, Func<object?, bool>? can = null)
    {
        var c = new RelayCommand(exec, can);
        _relay.Add(c);
        return c;
    }

    // 浏览器会话要在 UI 线程上调用；后台线程上的继续执行先切回 Dispatcher 再动账号状态。
    private static Task<T?> OnUi<T>(Func<Task<T?>> action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Runs the action directly when there is no dispatcher or the caller is already on the UI
        // thread. Otherwise InvokeAsync queues it, and Unwrap turns the nested task into one that
        // completes when the action's own task does.
        if (dispatcher == null || dispatcher.CheckAccess()) return action();
        return dispatcher.InvokeAsync(action).Task.Unwrap();
    }

    /// <summary>
    /// Wraps the action so it returns null and then reuses the generic path.
    /// </summary>
    private static Task OnUi(Func<Task> action) =>
        OnUi(async () => { await action(); return (object?)null; });

    private static void OnUiThread(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Invoke blocks the calling thread until the action has run on the UI thread.
        if (dispatcher == null || dispatcher.CheckAccess()) action();
        else dispatcher.Invoke(action);
    }

    private static void TryDeleteDir(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); } catch { /* ignore */ }
    }

    /// <summary>
    /// A 150-character URL becomes its first 100 characters followed by an ellipsis.
    /// </summary>
    private static string Shorten(string s) => s.Length <= 100 ? s : s[..100] + "…";

    private static string SafeFileName(string name)
    {
        // Replaces every character that is invalid in file names with '_'. A blank result falls
        // back to "account".
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return string.IsNullOrWhiteSpace(name) ? "account" : name;
    }
}
