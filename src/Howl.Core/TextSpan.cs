namespace Howl.Core;

/// <summary>Zero-based text range in a string.</summary>
public readonly record struct TextSpan(int Start, int Length);
