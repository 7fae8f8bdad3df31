namespace Howl.Core;

/// <summary>A profile is accepted only when it passes the core's own check (a Howl subscription is inspected when it is fetched).</summary>
public static class SubscriptionCoreValidator
{
    public static async Task CheckAsync(string raw, CancellationToken ct = default)
    {
        var core = CoreLocator.Find() ?? throw new FileNotFoundException(Loc.T("err_core_missing"));
        // A unique name keeps concurrent checks apart. The file is always removed afterwards, and
        // a failed delete is ignored.
        var path = Path.Combine(Path.GetTempPath(), "howl-check-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            await File.WriteAllTextAsync(path, raw, ct);
            try { await Task.Run(() => CoreCheck.Run(core, path), ct); }
            catch (InvalidOperationException) { throw new SubscriptionProfileException(); }
        }
        finally { try { File.Delete(path); } catch { } }
    }
}
