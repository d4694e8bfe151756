/*
 * Hashes passwords into a self-describing string and verifies them by rederiving with the salt and
 * iteration count read back from that string. It shares the random and comparison helpers of
 * AesConfigCipher.
 */
using System.Globalization;
using System.Security.Cryptography;
using Core.Abstractions;

namespace Core.Security;

/// <summary>
/// 加盐迭代哈希（PBKDF2-SHA256），存为一个字符串：<c>pbkdf2-sha256$迭代次数$盐$哈希</c>（Base64）。
/// </summary>
public sealed class Pbkdf2PasswordHasher : IPasswordHasher
{
    private const string Scheme = "pbkdf2-sha256";
    private const int Iterations = 50_000;

    public string Hash(string password)
    {
        ArgumentNullException.ThrowIfNull(password);
        var salt = AesConfigCipher.RandomBytes(16);
        var hash = Derive(password, salt, Iterations);
        return string.Join("$", Scheme, Iterations.ToString(CultureInfo.InvariantCulture), Convert.ToBase64String(salt), Convert.ToBase64String(hash));
    }

    public bool Verify(string password, string storedHash)
    {
        if (password is null || string.IsNullOrEmpty(storedHash))
        {
            return false;
        }

        // A string from another scheme, with a missing field, or with a non-positive or signed
        // iteration count fails here without throwing.
        var parts = storedHash.Split('$');
        if (parts.Length != 4 || parts[0] != Scheme
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var iterations) || iterations <= 0)
        {
            return false;
        }

        try
        {
            var expected = Convert.FromBase64String(parts[3]);
            // The stored iteration count is used, so hashes made with another count still verify;
            // a stored hash that is not 32 bytes never matches.
            return AesConfigCipher.FixedTimeEquals(Derive(password, Convert.FromBase64String(parts[2]), iterations), expected);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static byte[] Derive(string password, byte[] salt, int iterations)
    {
        using var kdf = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256);
        return kdf.GetBytes(32);
    }
}
