/*
 * Keeps the account list in one file, encrypted with Windows DPAPI for the current user and
 * serialized as JSON inside a small versioned wrapper. Every public method takes a one-permit
 * semaphore, reads the whole file, changes the list in memory and rewrites the whole file. As a
 * result, calls on one instance run one at a time and never interleave a read with another call's
 * write. A file that cannot be decrypted or parsed is renamed aside and treated as an empty list;
 * a read error such as a lock held by another process is thrown, so no save can replace the file.
 * Each write goes to a temporary file that then replaces the target.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TikTokLiveAssistant.Services;

/// <summary>一条账号记录。</summary>
public sealed record AccountRecord(
    string Id,
    string Name,
    string Note,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastLoginAt,
    DateTimeOffset? LastPushAt,
    string? PushUrl,
    bool Enabled)
{
    /// <summary>TikTok 用户名；运行时填写。</summary>
    public string? Handle { get; set; }
}

/// <summary>账号仓库：账号列表（含备注/登录态时间）持久化到 DPAPI 保护的 accounts.dat。</summary>
public sealed class AccountStore
{
    private readonly string _path;
    /// <summary>
    /// A single permit serializes every load-modify-save cycle of this instance; a second
    /// AccountStore on the same folder has its own semaphore and is not covered.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AccountStore(string root) => _path = Path.Combine(root, "accounts.dat");

    public string FilePath => _path;

    /// <summary>读取账号列表</summary>
    public async Task<List<AccountRecord>> LoadAsync(CancellationToken ct = default)
    {
        // Cancellation only applies while waiting for the permit; once it is held, the file work
        // runs to completion.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { return LoadCore(); }
        finally { _gate.Release(); }
    }

    /// <summary>写入新列表</summary>
    public async Task SaveAsync(IEnumerable<AccountRecord> accounts, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        // ToList enumerates the input once, inside the lock, before anything is written.
        try { SaveCore(accounts.ToList()); }
        finally { _gate.Release(); }
    }

    /// <summary>新增账号</summary>
    public async Task<AccountRecord> AddAsync(string name, string note = "", CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var list = LoadCore();
            // A blank or whitespace name becomes the default label, and other names are trimmed,
            // so "  main " is stored as "main". New records start enabled, with no login time,
            // push time or push URL.
            var acc = new AccountRecord(NewId(), string.IsNullOrWhiteSpace(name) ? "未命名账号" : name.Trim(),
                note ?? "", DateTimeOffset.Now, null, null, null, true);
            list.Add(acc);
            SaveCore(list);
            return acc;
        }
        finally { _gate.Release(); }
    }

    /// <summary>修改账号；找不到时返回 null</summary>
    public async Task<AccountRecord?> UpdateAsync(string id, Func<AccountRecord, AccountRecord> mutate, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var list = LoadCore();
            // Ids are matched by exact ordinal equality; if ids repeat, only the first match is
            // replaced.
            var i = list.FindIndex(a => a.Id == id);
            if (i < 0) return null;
            // The mutate callback runs while the permit is held, so it must not block on another
            // call to this store. If it throws, nothing is saved.
            var updated = mutate(list[i]);
            list[i] = updated;
            SaveCore(list);
            return updated;
        }
        finally { _gate.Release(); }
    }

    /// <summary>删除账号</summary>
    public async Task<bool> RemoveAsync(string id, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var list = LoadCore();
            // RemoveAll drops every record with this id, and the file is rewritten only when at
            // least one was removed.
            var removed = list.RemoveAll(a => a.Id == id);
            if (removed == 0) return false;
            SaveCore(list);
            return true;
        }
        finally { _gate.Release(); }
    }

    private List<AccountRecord> LoadCore()
    {
        // A missing file is a normal empty list, not an error.
        if (!File.Exists(_path)) return new List<AccountRecord>();
        try
        {
            var raw = ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser);
            var model = JsonSerializer.Deserialize<FileModel>(raw);
            // A JSON null document or a null Accounts property both yield an empty list.
            return model?.Accounts ?? new List<AccountRecord>();
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            // Moves the damaged file to a name with a timestamp suffix, overwriting any
            // same-second copy, so the next save starts fresh without destroying the old bytes. A
            // failed rename is ignored, and the empty list is still returned.
            try { File.Move(_path, _path + ".bad-" + DateTime.Now.ToString("yyyyMMddHHmmss"), true); }
            catch { }
            return new List<AccountRecord>();
        }
    }

    private void SaveCore(List<AccountRecord> accounts)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(new FileModel { Accounts = accounts });
        var enc = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
        // GetFullPath ensures a relative root still yields a directory name to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var tmp = _path + ".tmp";
        // The new content goes to a .tmp file and is then moved over the target, so the target
        // holds either the old or the complete new content; an interrupted write leaves only the
        // .tmp file.
        File.WriteAllBytes(tmp, enc);
        File.Move(tmp, _path, true);
    }

    /// <summary>
    /// Ids take the form "a", fourteen digits of local time, a hyphen, then the first six hex
    /// characters of a new GUID.
    /// </summary>
    private static string NewId() => "a" + DateTime.Now.ToString("yyyyMMddHHmmss") + "-"
                                      + Guid.NewGuid().ToString("N")[..6];

    private sealed class FileModel
    {
        /// <summary>
        /// Always written as 1; LoadCore does not read it back.
        /// </summary>
        public int Version { get; set; } = 1;
        public List<AccountRecord> Accounts { get; set; } = new();
    }
}
