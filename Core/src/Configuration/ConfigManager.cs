/*
 * Stores an AppConfig as one encrypted text file. Save serializes it to compact JSON, encrypts
 * that string with the injected cipher and passphrase, and writes the ciphertext. Load reverses
 * these steps. Both methods share the path, cipher and passphrase fixed at construction, so a file
 * can be read back only with the same cipher and passphrase that wrote it.
 */
using System;
using System.IO;
using System.Text.Json;
using Core.Abstractions;

namespace Core.Configuration;

/// <summary>
/// 加密配置文件加载器。
///
/// 磁盘格式：先 JSON 序列化 AppConfig 为明文字符串，再用 IConfigCipher 加密，
/// 密文字符串直接落盘。
/// </summary>
public sealed class ConfigManager : IConfigManager
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = false,
    };

    private readonly IConfigCipher _cipher;
    private readonly string _configFilePath;
    private readonly string _passphrase;

    public ConfigManager(IConfigCipher cipher, string configFilePath, string passphrase)
    {
        ArgumentNullException.ThrowIfNull(cipher);
        ArgumentException.ThrowIfNullOrEmpty(configFilePath);
        // Only null is rejected here, so an empty passphrase is accepted, unlike an empty path.
        ArgumentNullException.ThrowIfNull(passphrase);

        _cipher = cipher;
        _configFilePath = configFilePath;
        _passphrase = passphrase;
    }

    /// <summary>
    /// 加载并解密配置。文件不存在时抛出 <see cref="FileNotFoundException"/>，
    /// 内容不是有效 JSON 或反序列化结果为空时抛出 <see cref="InvalidOperationException"/>。
    /// </summary>
    public AppConfig Load()
    {
        if (!File.Exists(_configFilePath))
        {
            throw new FileNotFoundException("配置文件不存在。", _configFilePath);
        }

        var ciphertext = File.ReadAllText(_configFilePath);
        var plaintext = _cipher.Decrypt(ciphertext, _passphrase);

        AppConfig config;
        try
        {
            // A plaintext of the JSON literal null deserializes to null; this throw is not a
            // JsonException, so it leaves the catch unchanged.
            config = JsonSerializer.Deserialize<AppConfig>(plaintext, SerializerOptions)
                ?? throw new InvalidOperationException("配置内容反序列化结果为空。");
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("配置内容不是有效的 JSON。", ex);
        }

        return config;
    }

    public void Save(AppConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);

        var plaintext = JsonSerializer.Serialize(config, SerializerOptions);
        var ciphertext = _cipher.Encrypt(plaintext, _passphrase);

        // For a bare file name such as "config.dat" this is empty, so no directory is created and
        // the file lands in the current directory.
        var directory = Path.GetDirectoryName(_configFilePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(_configFilePath, ciphertext);
    }
}
