/*
 * Stores short secrets in files protected with DPAPI at machine scope, so any process on the same
 * machine, including a service with no logged-on user, can read them back. Both public classes go
 * through ProtectedFile, which creates the directory on write, returns null for a missing file,
 * and deletes only a file that exists.
 */
using System.Security.Cryptography;
using System.Text;

namespace Core.Security;

/// <summary>
/// 服务启动口令文件：以 DPAPI（LocalMachine 范围）保护后落盘，供无人登录时的 Windows 服务解密配置。
/// </summary>
public static class ServicePassphraseProtector
{
    public static void Save(string path, string passphrase)
    {
        ArgumentException.ThrowIfNullOrEmpty(passphrase);
        ProtectedFile.Write(path, passphrase);
    }

    /// <summary>文件不存在时返回 null。</summary>
    public static string? Load(string path) => ProtectedFile.Read(path);

    public static void Delete(string path) => ProtectedFile.Delete(path);
}

/// <summary>
/// 服务安装凭据文件：提权安装时由管理端临时写入运行账户与密码，服务的 --install 读取，管理端在安装结束后删除。
/// </summary>
public static class ServiceInstallCredentials
{
    public static void Save(string path, string account, string password)
    {
        ArgumentException.ThrowIfNullOrEmpty(account);
        // Account and password are stored as one string separated by a newline, and a null
        // password is stored as empty.
        ProtectedFile.Write(path, account + "\n" + (password ?? string.Empty));
    }

    /// <summary>文件不存在时返回 null。</summary>
    public static (string Account, string Password)? Load(string path)
    {
        var text = ProtectedFile.Read(path);
        if (text is null)
        {
            return null;
        }

        var split = text.IndexOf('\n');
        // The split is at the first newline, so the password may contain newlines but the account
        // may not; text without a newline is read as an account with an empty password.
        return split < 0 ? (text, string.Empty) : (text.Substring(0, split), text.Substring(split + 1));
    }

    public static void Delete(string path) => ProtectedFile.Delete(path);
}

internal static class ProtectedFile
{
    public static void Write(string path, string text)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.LocalMachine));
    }

    public static string? Read(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        // An existing file that cannot be unprotected, such as one written on another machine,
        // throws rather than returning null.
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.LocalMachine));
    }

    public static void Delete(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
