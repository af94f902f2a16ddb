/*
 * The licence check's local rules. Nothing here reaches the licence server, and no state written
 * here would pass the check.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using TikTokLiveAssistant.Services.Licensing;
using Xunit;

namespace TikTokLiveAssistant.Tests;

public sealed class LicensingTests
{
    /// <summary>Mono 的 LocalApplicationData 跟随 XDG_DATA_HOME：把授权状态放进临时目录。</summary>
    private static readonly string DataHome = Path.Combine(Path.GetTempPath(), "la-lic-" + Guid.NewGuid().ToString("N"));

    static LicensingTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);

    [Fact]
    public void CanonicalJson_SortsKeysOrdinally_DropsWhitespace_KeepsNumberText()
    {
        using var doc = JsonDocument.Parse("{ \"b\": [1.50, true, null], \"B\": \"x\\u0001\\\"\", \"a\": {\"z\":1,\"y\":\"é\"} }");
        var text = Encoding.UTF8.GetString(CanonicalJson.ToUtf8Bytes(doc.RootElement));
        Assert.Equal("{\"B\":\"x\\u0001\\\"\",\"a\":{\"y\":\"é\",\"z\":1},\"b\":[1.50,true,null]}", text);
    }

    [Fact]
    public void Ed25519Verify_AcceptsOnlyTheSignedMessage()
    {
        var gen = new Ed25519KeyPairGenerator();
        gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        var spki = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetDerEncoded();
        var pem = "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(spki) + "\n-----END PUBLIC KEY-----";
        var msg = Encoding.UTF8.GetBytes("{\"nonce\":\"n\"}");
        var signer = new Ed25519Signer();
        signer.Init(true, (Ed25519PrivateKeyParameters)pair.Private);
        signer.BlockUpdate(msg, 0, msg.Length);
        var sig = Convert.ToBase64String(signer.GenerateSignature()).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        Assert.True(Ed25519Verify.Verify(pem, msg, sig));
        Assert.False(Ed25519Verify.Verify(pem, Encoding.UTF8.GetBytes("{\"nonce\":\"m\"}"), sig));
        Assert.False(Ed25519Verify.Verify(pem, msg, sig.Substring(4)));
        Assert.False(Ed25519Verify.Verify("not a key", msg, sig));
    }

    [Fact]
    public async Task Restore_RefusesWithoutState_AndForExpiredOrRolledBackState()
    {
        var lic = LicenseService.Instance;
        var statePath = Path.Combine(DataHome, "TYLicense", "state_3.json");
        Assert.StartsWith(DataHome, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

        lic.ClearState();
        Assert.Equal(LicenseCheck.NeedActivate, (await lic.RestoreAsync()).Check);

        WriteState(statePath, lic.DeviceId, expireAt: "2001-01-01 00:00:00", lastSuccessAt: 0);
        Assert.Equal(LicenseCheck.Expired, (await lic.RestoreAsync()).Check);
        Assert.False(File.Exists(statePath));

        var future = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds();
        WriteState(statePath, lic.DeviceId, expireAt: "2001-01-01 00:00:00", lastSuccessAt: future);
        Assert.Equal(LicenseCheck.ClockRollback, (await lic.RestoreAsync()).Check);

        WriteState(statePath, "another-device", expireAt: "2001-01-01 00:00:00", lastSuccessAt: 0);
        Assert.Equal(LicenseCheck.NeedActivate, (await lic.RestoreAsync()).Check);
        lic.ClearState();
    }

    [Fact]
    public async Task Unbind_ChecksItsInputBeforeAnyRequest()
    {
        var (ok1, msg1) = await LicenseService.Instance.UnbindAsync(" abc ", new string('a', 32));
        var (ok2, msg2) = await LicenseService.Instance.UnbindAsync("TK-ABCDEFG", "short");
        Assert.False(ok1);
        Assert.Contains("卡密", msg1);
        Assert.False(ok2);
        Assert.Contains("32", msg2);
    }

    private static void WriteState(string path, string deviceId, string expireAt, long lastSuccessAt)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(new LicenseState
        {
            AppId = LicenseService.AppId, DeviceId = deviceId, ExpireAt = expireAt, LastSuccessAt = lastSuccessAt,
        }));
    }
}
