/*
 * The files the program keeps on disk: the DPAPI account table, the DPAPI cookie jar and the
 * plain settings file.
 */
using System.IO;
using TikTokLiveAssistant.Services;
using Xunit;

namespace TikTokLiveAssistant.Tests;

public sealed class StoreTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own directory.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "la-tests-" + Guid.NewGuid().ToString("N"));

    public StoreTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        // Cleanup is best effort. A failed delete is ignored.
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public async Task AccountStore_AddUpdateRemove_RoundTripsThroughEncryptedFile()
    {
        var store = new AccountStore(_dir);
        // Names are trimmed, and a blank name becomes the default "未命名账号".
        var a = await store.AddAsync("  主号 ");
        var b = await store.AddAsync(" ");
        Assert.Equal("主号", a.Name);
        Assert.Equal("未命名账号", b.Name);
        // The plain name must not appear in the file text, because the table is stored encrypted.
        Assert.DoesNotContain("主号", File.ReadAllText(store.FilePath));

        // UpdateAsync applies the given function and returns the new record. An unknown id returns
        // null.
        var updated = await store.UpdateAsync(a.Id, r => r with { Note = "备注" });
        Assert.Equal("备注", updated!.Note);
        Assert.Null(await store.UpdateAsync("missing", r => r));

        Assert.True(await store.RemoveAsync(b.Id));
        // Removing the same id again reports false.
        Assert.False(await store.RemoveAsync(b.Id));

        // A second store instance reads only from disk, so this shows the changes persisted.
        var reread = await new AccountStore(_dir).LoadAsync();
        var only = Assert.Single(reread);
        Assert.Equal((a.Id, "备注"), (only.Id, only.Note));
    }

    [Fact]
    public async Task AccountStore_DamagedFile_IsMovedAsideAndReadsEmpty()
    {
        var store = new AccountStore(_dir);
        // The file holds four bytes that cannot be read back as the table.
        File.WriteAllBytes(store.FilePath, new byte[] { 1, 2, 3, 4 });

        Assert.Empty(await store.LoadAsync());
        Assert.False(File.Exists(store.FilePath));
        // A damaged file is renamed with a "bad-" suffix instead of deleted, so exactly one such
        // file appears.
        Assert.Single(Directory.GetFiles(_dir, "accounts.dat.bad-*"));

        await store.AddAsync("新账号");
        Assert.Single(await store.LoadAsync());
    }

    [Fact]
    public async Task AccountStore_LockedFile_FailsWithoutLosingAccounts()
    {
        var store = new AccountStore(_dir);
        await store.AddAsync("主号");
        // Opening with FileShare.None makes AddAsync fail to write. Afterwards the first account
        // is still there and no "bad-" file exists, so a locked file is not treated as damaged.
        using (new FileStream(store.FilePath, FileMode.Open, FileAccess.Read, FileShare.None))
            await Assert.ThrowsAnyAsync<IOException>(() => store.AddAsync("小号"));

        Assert.Equal("主号", Assert.Single(await store.LoadAsync()).Name);
        Assert.Empty(Directory.GetFiles(_dir, "accounts.dat.bad-*"));
    }

    [Fact]
    public void CookieStore_SaveThenLoad_KeepsEveryField()
    {
        // The "sub" directory does not exist yet, so Save has to create it.
        var path = Path.Combine(_dir, "sub", "a.cookies");
        var expires = new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero);
        // The two records cover a set and a null expiry and both values of each flag.
        var records = new List<CookieStore.Record>
        {
            new("sessionid", "abc", ".tiktok.com", "/", expires, true, true),
            new("tt_lang", "zh", "www.tiktok.com", "/", null, false, false),
        };
        CookieStore.Save(path, records);

        Assert.DoesNotContain("sessionid", File.ReadAllText(path));
        // Record equality compares every field, so any field lost in the round trip fails this
        // check.
        Assert.Equal(records, CookieStore.Load(path));
        // A missing cookie file loads as an empty list.
        Assert.Empty(CookieStore.Load(Path.Combine(_dir, "none.cookies")));
    }

    [Fact]
    public void AppSettings_FallsBackToDefaults()
    {
        // With no settings file, the defaults apply, so MaxConcurrency is 3.
        Assert.Equal(3, AppSettings.Load(_dir).MaxConcurrency);

        // A file that sets only ProxyAddress keeps the defaults for every other field.
        File.WriteAllText(Path.Combine(_dir, "settings.json"), "{\"ProxyAddress\":\"127.0.0.1:8080\"}");
        var partial = AppSettings.Load(_dir);
        Assert.Equal("127.0.0.1:8080", partial.ProxyAddress);
        Assert.Equal("https://www.tiktok.com/tiktokstudio", partial.StudioUrl);
        Assert.True(double.IsNaN(partial.WindowLeft));

        // Malformed JSON falls back to the defaults without throwing.
        File.WriteAllText(Path.Combine(_dir, "settings.json"), "{not json");
        Assert.Equal("", AppSettings.Load(_dir).ProxyAddress);

        // The settings are saved and loaded again, so MaxConcurrency reads back as 7.
        partial.MaxConcurrency = 7;
        partial.Save(_dir);
        Assert.Equal(7, AppSettings.Load(_dir).MaxConcurrency);
    }
}
