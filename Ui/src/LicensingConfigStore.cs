/*
 * Stores a licensing client configuration as compact JSON, encrypted with a caller-supplied
 * passphrase by the injected cipher, at one file path fixed at construction. Save serializes,
 * encrypts and writes the text. Load reads, decrypts and deserializes in the reverse order, then
 * normalizes the result. Load needs the passphrase that Save used to get the data back.
 */
using System.Security.Cryptography;
using System.Text.Json;

using Core.Abstractions;

using Licensing.Models;

namespace Ui;

/// <summary>
/// 将 <see cref="LicensingClientConfig"/> 以口令加密持久化到指定路径。
/// </summary>
public sealed class LicensingConfigStore
{
    /// <summary>
    /// The same options are used to write and to read, so the stored text round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = false };

    /// <summary>默认产品编码。</summary>
    public const string DefaultProductCode = "DBM";

    /// <summary>默认激活服务器地址。</summary>
    public const string DefaultApiBaseUrl = "https://licensing.vendor.example";

    /// <summary>默认接口访问密钥。</summary>
    public const string DefaultApiKey = "YOUR_API_KEY";

    private readonly IConfigCipher _cipher;
    private readonly string _filePath;

    public LicensingConfigStore(IConfigCipher cipher, string filePath)
    {
        ArgumentNullException.ThrowIfNull(cipher);
        ArgumentException.ThrowIfNullOrEmpty(filePath);

        _cipher = cipher;
        _filePath = filePath;
    }

    /// <summary>创建一份默认激活配置（默认地址、产品编码与接口密钥）。</summary>
    public static LicensingClientConfig CreateDefault()
        => new(DefaultApiBaseUrl, DefaultProductCode, DefaultApiKey, null);

    /// <summary>
    /// 解密并返回配置快照；文件不存在、口令错误或内容损坏时返回 <c>null</c>。
    /// </summary>
    /// <remarks>
    /// 接口密钥与产品编码固定为默认值；存档内的地址为空时回落到默认地址。
    /// </remarks>
    public LicensingClientConfig? Load(string passphrase)
    {
        ArgumentException.ThrowIfNullOrEmpty(passphrase);

        // A missing file returns null without calling the cipher, just as a corrupt file does, so
        // a null result does not tell the caller which case happened.
        if (!File.Exists(_filePath))
        {
            return null;
        }

        try
        {
            var encoded = File.ReadAllText(_filePath);
            var payload = _cipher.Decrypt(encoded, passphrase);
            var config = JsonSerializer.Deserialize<LicensingClientConfig>(payload, SerializerOptions);
            // A stored JSON null is returned as null. Otherwise ProductCode and ApiKey always
            // become the defaults, whatever was saved. A blank or whitespace-only ApiBaseUrl, such
            // as "  ", becomes DefaultApiBaseUrl, and the other values keep their stored form.
            return config is null
                ? null
                : config with
                {
                    ApiBaseUrl = string.IsNullOrWhiteSpace(config.ApiBaseUrl)
                        ? DefaultApiBaseUrl
                        : config.ApiBaseUrl,
                    ApiKey = DefaultApiKey,
                    ProductCode = DefaultProductCode,
                };
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or ArgumentException or IOException)
        {
            // Only cryptographic, JSON, argument and I/O failures become null. Any other exception
            // from the cipher or the file access reaches the caller.
            return null;
        }
    }

    /// <summary>加密并落盘激活配置；目标目录不存在时自动创建。</summary>
    public void Save(LicensingClientConfig config, string passphrase)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentException.ThrowIfNullOrEmpty(passphrase);

        var payload = JsonSerializer.Serialize(config, SerializerOptions);
        var encoded = _cipher.Encrypt(payload, passphrase);

        // For a bare file name such as config.dat this is empty, so no directory is created and
        // the file is written relative to the current directory.
        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Replaces the whole content of any existing file.
        File.WriteAllText(_filePath, encoded);
    }
}
