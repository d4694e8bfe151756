/*
 * Encrypts and decrypts text under a passphrase. Both directions derive the same pair of keys from
 * the passphrase and the salt carried in the output, and Decrypt checks the HMAC over salt, IV and
 * ciphertext before it decrypts anything.
 */
using System.Security.Cryptography;
using System.Text;
using Core.Abstractions;

namespace Core.Security;

/// <summary>
/// 口令加密：PBKDF2-SHA256 由口令与随机盐派生密钥，AES-256-CBC 加密后以 HMAC-SHA256 认证
/// （先加密后认证）。输出为 Base64：盐(16) | IV(16) | 密文 | MAC(32)。
/// 口令错误或密文被篡改时抛出 <see cref="CryptographicException"/>。
/// </summary>
public sealed class AesConfigCipher : IConfigCipher
{
    private const int SaltSize = 16;
    private const int IvSize = 16;
    private const int MacSize = 32;
    private const int Iterations = 50_000;

    public string Encrypt(string plaintext, string passphrase)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        ArgumentNullException.ThrowIfNull(passphrase);

        var salt = RandomBytes(SaltSize);
        var (encKey, macKey) = DeriveKeys(passphrase, salt);
        using var aes = Aes.Create();
        aes.Key = encKey;
        // A fresh random salt and IV on every call mean encrypting the same text twice gives
        // different output.
        aes.GenerateIV();
        byte[] cipher;
        using (var encryptor = aes.CreateEncryptor())
        {
            var data = Encoding.UTF8.GetBytes(plaintext);
            cipher = encryptor.TransformFinalBlock(data, 0, data.Length);
        }

        var body = Concat(salt, aes.IV, cipher);
        // The MAC covers salt, IV and ciphertext together, so changing any of them makes Decrypt
        // reject the value.
        using var hmac = new HMACSHA256(macKey);
        return Convert.ToBase64String(Concat(body, hmac.ComputeHash(body)));
    }

    public string Decrypt(string ciphertext, string passphrase)
    {
        ArgumentNullException.ThrowIfNull(ciphertext);
        ArgumentNullException.ThrowIfNull(passphrase);

        byte[] all;
        try
        {
            // Surrounding whitespace is trimmed, and bad Base64 is reported as a
            // CryptographicException like every other decrypt failure.
            all = Convert.FromBase64String(ciphertext.Trim());
        }
        catch (FormatException ex)
        {
            throw new CryptographicException("密文格式无效。", ex);
        }

        // 80 bytes is the floor: 16 salt, 16 IV, 32 MAC and one 16-byte AES block, since padding
        // makes even empty plaintext encrypt to one block.
        if (all.Length < SaltSize + IvSize + MacSize + 16)
        {
            throw new CryptographicException("密文长度无效。");
        }

        var bodyLength = all.Length - MacSize;
        var salt = all.Take(SaltSize).ToArray();
        var (encKey, macKey) = DeriveKeys(passphrase, salt);
        using (var hmac = new HMACSHA256(macKey))
        {
            var expected = hmac.ComputeHash(all, 0, bodyLength);
            // A wrong passphrase yields a different MAC key, so it fails here just like tampered
            // data, before any decryption is tried.
            if (!FixedTimeEquals(expected, all.Skip(bodyLength).ToArray()))
            {
                throw new CryptographicException("口令错误或密文已被篡改。");
            }
        }

        using var aes = Aes.Create();
        aes.Key = encKey;
        aes.IV = all.Skip(SaltSize).Take(IvSize).ToArray();
        using var decryptor = aes.CreateDecryptor();
        var plain = decryptor.TransformFinalBlock(all, SaltSize + IvSize, bodyLength - SaltSize - IvSize);
        return Encoding.UTF8.GetString(plain);
    }

    private static (byte[] EncKey, byte[] MacKey) DeriveKeys(string passphrase, byte[] salt)
    {
        using var kdf = new Rfc2898DeriveBytes(passphrase, salt, Iterations, HashAlgorithmName.SHA256);
        // Both keys come from one PBKDF2 stream: the first 32 bytes are the AES-256 key and the
        // next 32 are the HMAC key.
        return (kdf.GetBytes(32), kdf.GetBytes(32));
    }

    internal static byte[] RandomBytes(int count)
    {
        var bytes = new byte[count];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);
        return bytes;
    }

    internal static bool FixedTimeEquals(byte[] a, byte[] b)
    {
        if (a.Length != b.Length)
        {
            return false;
        }

        // Differences are OR-ed together over every byte rather than returning at the first
        // mismatch, so the loop time does not depend on where the bytes differ.
        var diff = 0;
        for (var i = 0; i < a.Length; i++)
        {
            diff |= a[i] ^ b[i];
        }

        return diff == 0;
    }

    private static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
}
