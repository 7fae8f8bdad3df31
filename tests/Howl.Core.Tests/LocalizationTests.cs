/*
 * Checks every embedded translation against English: each must define every English key with the
 * same placeholders, and switching to that language must show its own text. The tests share the
 * process-wide language and restore English at the end.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Howl.Core;

namespace Howl.Core.Tests;

/// <summary>The interface language is process-wide, so this collection runs alone.</summary>
[CollectionDefinition(nameof(Loc), DisableParallelization = true)]
public class LocCollection;

[Collection(nameof(Loc))]
public class LocalizationTests
{
    [Fact]
    public void EachLanguageHasEveryEnglishKeyWithItsPlaceholders_AndShowsItsOwnTexts()
    {
        var english = Texts("en");
        try
        {
            foreach (var language in Loc.Languages.Where(l => l != "en"))
            {
                var texts = Texts(language);
                foreach (var (key, text) in english)
                    Assert.True(texts.TryGetValue(key, out var own) && Placeholders(own).SequenceEqual(Placeholders(text)),
                        $"{language}: {key}");
                Loc.Use(language);
                Assert.Equal(texts["btn_cancel"], Loc.T("btn_cancel"));
                // Comparing btn_cancel against English proves that Use actually switched away from
                // English.
                Assert.NotEqual(english["btn_cancel"], Loc.T("btn_cancel"));
            }
        }
        finally { Loc.Use("en"); }
    }

    static Dictionary<string, string> Texts(string language)
    {
        var assembly = typeof(Loc).Assembly;
        using var stream = assembly.GetManifestResourceStream(
            assembly.GetManifestResourceNames().Single(n => n.EndsWith($"Localization.{language}.json")))!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }

    /// <summary>
    /// Matches indexed placeholders such as {0} or {1:N0}.
    /// </summary>
    static IEnumerable<string> Placeholders(string text)
        => Regex.Matches(text, @"\{\d+(:[^}]*)?\}").Select(m => m.Value).Order();
}
