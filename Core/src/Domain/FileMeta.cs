namespace Core.Domain;

/// <summary>Minimal metadata for a file: relative path, size and last write time.</summary>
public sealed record FileMeta(string RelativePath, long Size, DateTime LastWriteUtc);
