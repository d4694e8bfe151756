/*
 * Reads and writes one AuthConfig as indented JSON at a path fixed at construction; Load returns
 * null when the file is absent, and Save creates missing parent folders before overwriting it.
 */
using System.IO;
using System.Text.Json;
using Core.Configuration;

namespace Ui;

/// <summary>
/// Persists the desktop addin authentication descriptor as a JSON file.
/// </summary>
public sealed class AuthDescriptorStore
{
    /// <summary>
    /// Shared by Load and Save, though indentation only affects writing.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _descriptorPath;

    public AuthDescriptorStore(string descriptorPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(descriptorPath);
        _descriptorPath = descriptorPath;
    }

    public bool Exists()
    {
        return File.Exists(_descriptorPath);
    }

    public AuthConfig? Load()
    {
        if (!File.Exists(_descriptorPath))
        {
            return null;
        }

        string json = File.ReadAllText(_descriptorPath);
        // Can still return null if the file holds the JSON literal null.
        return JsonSerializer.Deserialize<AuthConfig>(json, SerializerOptions);
    }

    public void Save(AuthConfig authConfig)
    {
        ArgumentNullException.ThrowIfNull(authConfig);

        string? directory = Path.GetDirectoryName(_descriptorPath);
        // A bare file name yields an empty directory part, so nothing is created and the path
        // resolves against the current working directory.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        string json = JsonSerializer.Serialize(authConfig, SerializerOptions);
        // Replaces any existing file content entirely.
        File.WriteAllText(_descriptorPath, json);
    }
}
