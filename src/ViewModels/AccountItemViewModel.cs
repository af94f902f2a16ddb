/*
 * Wraps one saved AccountRecord for the account list, copying its fields in the constructor and
 * deriving display values from them (title, initial, cookie text, masked push address, status and
 * avatar colors). When a backing field changes, its setter also raises PropertyChanged for each
 * value derived from it, so bindings refresh. Only Name, Note and Handle can be set from outside.
 * Status, cookies and timestamps change only through SetStatus and the Mark methods. ToRecord
 * turns the current state back into a record for saving.
 */
using System;
using System.Windows.Media;
using TikTokLiveAssistant.Services;

namespace TikTokLiveAssistant.ViewModels;

/// <summary>一个账户在列表中的 VM：头像、状态、cookie 数、推流地址。</summary>
public sealed class AccountItemViewModel : ObservableObject
{
    public string Id { get; }
    public DateTimeOffset CreatedAt { get; }

    private string _name;
    public string Name
    {
        get => _name;
        // Initial and Title are computed from _name, so their changes are raised only when Set
        // reports that the name actually changed.
        set { if (Set(ref _name, value)) { OnPropertyChanged(nameof(Initial)); OnPropertyChanged(nameof(Title)); } }
    }

    private string _note;
    public string Note
    {
        get => _note;
        // A null note is stored as an empty string. NoteEdited fires only on a real change, so
        // committing the same text again raises nothing.
        set { if (Set(ref _note, value ?? "")) NoteEdited?.Invoke(this, EventArgs.Empty); }
    }
    /// <summary>备注被用户改掉（框失焦后）时触发 —— 持久化订阅这个，不订阅 PropertyChanged（那上面会把 Status/Cookie 变化一起吞掉）。</summary>
    public event EventHandler NoteEdited;

    /// <summary>TikTok 真实 @ID。</summary>
    private string _handle;
    public string Handle
    {
        get => _handle;
        set { if (Set(ref _handle, value)) OnPropertyChanged(nameof(Title)); }
    }

    /// <summary>列表/标题显示的「昵称(@真实ID)」；没回填就退化成昵称。</summary>
    public string Title => string.IsNullOrWhiteSpace(_handle) ? _name : $"{_name}(@{_handle})";

    // ---------- 状态 ----------
    private AccountStatus _status;
    public AccountStatus Status
    {
        get => _status;
        // StatusBrush and IsBusy both read _status, so both are re-raised with it.
        private set { if (Set(ref _status, value)) { OnPropertyChanged(nameof(StatusBrush)); OnPropertyChanged(nameof(IsBusy)); } }
    }

    private string _statusText = "未检查";
    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }

    private string _pushUrl;
    public string PushUrl
    {
        get => _pushUrl;
        private set { if (Set(ref _pushUrl, value)) { OnPropertyChanged(nameof(PushUrlMasked)); OnPropertyChanged(nameof(HasPushUrl)); } }
    }

    public bool HasPushUrl => !string.IsNullOrWhiteSpace(_pushUrl);

    private int _cookieCount;
    public int CookieCount
    {
        get => _cookieCount;
        private set { if (Set(ref _cookieCount, value)) OnPropertyChanged(nameof(CookieText)); }
    }

    private DateTimeOffset? _lastLoginAt;
    public DateTimeOffset? LastLoginAt
    {
        get => _lastLoginAt;
        private set { if (Set(ref _lastLoginAt, value)) OnPropertyChanged(nameof(LastLoginText)); }
    }

    private DateTimeOffset? _lastPushAt;
    public DateTimeOffset? LastPushAt
    {
        get => _lastPushAt;
        private set { if (Set(ref _lastPushAt, value)) OnPropertyChanged(nameof(LastPushText)); }
    }

    /// <summary>
    /// Login time shows in local time to the second, push time without year or seconds, and a
    /// missing time shows a dash.
    /// </summary>
    public string LastLoginText => _lastLoginAt is DateTimeOffset t ? t.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss") : "—";
    public string LastPushText  => _lastPushAt  is DateTimeOffset t ? t.LocalDateTime.ToString("MM-dd HH:mm")         : "—";
    public string CookieText    => _cookieCount > 0 ? $"{_cookieCount} cookie" : "无 cookie";
    /// <summary>
    /// For example, a name of "  bob" gives "B", and a blank name gives "?".
    /// </summary>
    public string Initial       => !string.IsNullOrWhiteSpace(_name) ? _name.Trim().Substring(0, 1).ToUpperInvariant() : "?";
    public bool IsBusy          => _status == AccountStatus.Busy;

    private readonly Brush _avatarBrush;

    /// <summary>
    /// Statuses not listed here, such as LoggedOut, fall through to gray.
    /// </summary>
    public Brush StatusBrush => _status switch
    {
        AccountStatus.LoggedIn => Green,
        AccountStatus.Live     => Cyan,
        AccountStatus.Busy     => Amber,
        AccountStatus.Error    => Red,
        _                      => Gray,
    };

    /// <summary>头像底色，按账户 Id 从调色板中选取。</summary>
    public Brush AvatarBrush => _avatarBrush;

    private static readonly SolidColorBrush Green = Freeze("#3DDC84");
    private static readonly SolidColorBrush Gray  = Freeze("#7C8595");
    private static readonly SolidColorBrush Amber = Freeze("#F5A623");
    private static readonly SolidColorBrush Red   = Freeze("#FF5C5C");
    private static readonly SolidColorBrush Cyan  = Freeze("#22D3B8");

    private static readonly string[] AvatarPalette = { "#22D3B8", "#4C8DFF", "#F5A623", "#B37BFF", "#3DDC84", "#FF7A9C" };

    /// <summary>
    /// A frozen brush is read-only, so the static brushes can be shared by every item.
    /// </summary>
    private static SolidColorBrush Freeze(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    public AccountItemViewModel(AccountRecord rec)
    {
        Id = rec.Id;
        CreatedAt = rec.CreatedAt;
        _name = rec.Name;
        _note = rec.Note;
        _pushUrl = rec.PushUrl;
        _handle = rec.Handle;
        _lastLoginAt = rec.LastLoginAt;
        _lastPushAt = rec.LastPushAt;
        // The color is picked from the six palette entries by the Id's hash. For example, a hash
        // of -13 gives 13 % 6 = 1, which is "#4C8DFF".
        _avatarBrush = Freeze(AvatarPalette[Math.Abs(rec.Id.GetHashCode()) % AvatarPalette.Length]);
        // A record with a saved login time starts as LoggedIn with a "previous session" text.
        // Otherwise the status keeps its default and the text stays "未检查". The cookie count always
        // starts at 0.
        if (_lastLoginAt != null) { _status = AccountStatus.LoggedIn; _statusText = "已登录（上次）"; }
    }

    /// <summary>相对路径的推流地址末尾一段一般就是串流密钥；只显示前缀。</summary>
    public string PushUrlMasked
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_pushUrl)) return "";
            // 截掉最后一段（含串流密钥）再给调用方显示。
            var s = _pushUrl;
            var i = s.LastIndexOf('/');
            return i > 10 ? s[..i] + "/***" : s + "***";
        }
    }

    public void SetStatus(AccountStatus status, string text) { Status = status; StatusText = text; }
    public void MarkLogin(DateTimeOffset when, int cookies) { LastLoginAt = when; CookieCount = cookies; SetStatus(AccountStatus.LoggedIn, "已登录"); }
    public void MarkLoggedOut(int cookies) { CookieCount = cookies; SetStatus(AccountStatus.LoggedOut, "未登录"); }
    /// <summary>
    /// Setting Live switches StatusBrush to cyan.
    /// </summary>
    public void MarkPush(string url, DateTimeOffset when) { PushUrl = url; LastPushAt = when; Status = AccountStatus.Live; StatusText = "推流地址就绪"; }

    /// <summary>
    /// Handle is not a positional parameter of the record, so it is copied through the initializer.
    /// </summary>
    public AccountRecord ToRecord() => new(Id, Name, Note, CreatedAt, LastLoginAt, LastPushAt, PushUrl, true) { Handle = Handle };
    public override string ToString() => $"{Name}（{StatusText}）";

}
