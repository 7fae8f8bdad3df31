namespace Howl.Core;

/// <summary>An import's result: a token for <see cref="ImportKind.Howl"/>, else the profile JSON; <see cref="Summary"/> is the short text shown after import.</summary>
public sealed record ImportOutcome(ImportKind Kind, string? Token, string? ConfigJson, string Summary)
{
    /// <summary>Where a <see cref="ImportKind.ForeignConfig"/> was fetched from, so it can be refreshed.</summary>
    public string? SourceUrl { get; init; }
}
