/*
 * Checks Ed25519 signatures for signed server responses, using BouncyCastle. Verify parses an SPKI
 * PEM public key and decodes the URL-safe base64 signature. It then checks the signature over the
 * given message bytes and reports any exception as a failed check. The Sha256 and Hex helpers are
 * public and are also used elsewhere, for example to turn a hashed string into a lowercase hex id.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace TikTokLiveAssistant.Services.Licensing
{
    /// <summary>Ed25519 验签，基于 BouncyCastle.Cryptography。</summary>
    public static class Ed25519Verify
    {
        /// <summary>验 SPKI-PEM Ed25519 公钥。signature 是 URL-safe base64（无 padding）。</summary>
        public static bool Verify(string publicPem, byte[] message, string signatureB64Url)
        {
            try
            {
                // A malformed PEM or a key that is not Ed25519 throws inside ParsePublicKey, and
                // the catch below turns that into false.
                var key = ParsePublicKey(publicPem);
                var sig = Base64UrlDecode(signatureB64Url);
                if (sig.Length != 64) return false;     // Ed25519 固定 64 字节
                var v = new Ed25519Signer();
                v.Init(false, key);
                v.BlockUpdate(message, 0, message.Length);
                return v.VerifySignature(sig);
            }
            catch { return false; }   // 任何验签异常按不可信处理
        }

        // -----------------------------------------------------------------
        // SPKI PEM -> Ed25519PublicKeyParameters
        // -----------------------------------------------------------------
        private static Ed25519PublicKeyParameters ParsePublicKey(string pem)
        {
            // 抠掉 PEM 头尾和空白后解 base64，再交给 PublicKeyFactory 解析 SPKI。
            var base64 = new string(pem.Replace("-----BEGIN PUBLIC KEY-----", "")
                                       .Replace("-----END PUBLIC KEY-----", "")
                                       .Where(c => !char.IsWhiteSpace(c))
                                       .ToArray());
            var der = Convert.FromBase64String(base64);
            var spki = SubjectPublicKeyInfo.GetInstance(Asn1Object.FromByteArray(der));
            var key = PublicKeyFactory.CreateKey(spki);
            // The cast throws InvalidCastException when the SPKI holds another key algorithm.
            // Verify reports that as false.
            return (Ed25519PublicKeyParameters)key;
        }

        // -----------------------------------------------------------------
        // URL-safe base64（无 padding）
        // -----------------------------------------------------------------
        public static byte[] Base64UrlDecode(string s)
        {
            // Padding is restored from the length remainder. For example, a 22-character string
            // (16 bytes) has remainder 2 and gets "==". A remainder of 1 is left alone, so
            // FromBase64String throws.
            var t = s.Replace('-', '+').Replace('_', '/').Trim();
            switch (t.Length % 4)
            {
                case 2: t += "=="; break;
                case 3: t += "="; break;
            }
            return Convert.FromBase64String(t);
        }

        public static byte[] Sha256(byte[] data)
        {
            using var sha = SHA256.Create();
            return sha.ComputeHash(data);
        }

        /// <summary>
        /// Convert.ToHexString gives uppercase, so this is lowercased. Device ids are therefore
        /// lowercase hex, matching the lowercasing in UnbindAsync.
        /// </summary>
        public static string Hex(byte[] data) => Convert.ToHexString(data).ToLowerInvariant();
    }
}
