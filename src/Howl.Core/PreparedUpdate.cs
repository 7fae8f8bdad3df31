namespace Howl.Core;

/// <summary>A prepared program update.</summary>
public sealed record PreparedUpdate(
    string Path,
    string Version,
    long Size,
    string Sha256);
