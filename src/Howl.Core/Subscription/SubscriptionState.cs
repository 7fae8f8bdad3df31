/*
 * Persists, per subscription token, the last received and last applied subscription text as JSON,
 * with their SHA-256 hashes, timestamps and an empty marker. Every public operation takes one
 * process-wide lock and rereads the file. Read falls back to a fresh envelope on any inconsistency
 * or exception, and Write replaces the file through a temporary copy. Once ConfirmEmpty sets the
 * marker, the getters return null and Applied is ignored; only a new Receive starts a fresh state.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Howl.Core;

public static class SubscriptionState
{
    static readonly object Sync = new();

    private sealed record Envelope
    {
        public int Version { get; init; } = 1;
        public string TokenHash { get; init; } = "";
        public string? ReceivedRaw { get; init; }
        public string? ReceivedHash { get; init; }
        public DateTimeOffset? ReceivedAt { get; init; }
        public string? AppliedRaw { get; init; }
        public string? AppliedHash { get; init; }
        public DateTimeOffset? AppliedAt { get; init; }
        public DateTimeOffset? EmptyAt { get; init; }
    }

    /// <summary>
    /// Uppercase hex of the SHA-256 of the UTF-8 bytes, 64 characters, used both for file names and
    /// for integrity checks.
    /// </summary>
    public static string Hash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    public static string PathIn(string directory, string token) =>
        Path.Combine(directory, "subscription-" + Hash(token) + ".json");

    private static Envelope Read(string directory, string token)
    {
        try
        {
            var path = PathIn(directory, token);
            // Missing files and files above 16 MiB both read as a fresh version 1 envelope with no
            // content.
            if (!File.Exists(path) || new FileInfo(path).Length > 16 * 1024 * 1024)
                return new();

            var state = JsonSerializer.Deserialize<Envelope>(File.ReadAllText(path));
            // Any version other than 1, or a stored token hash that differs from the caller's
            // token, rejects the file.
            if (state?.Version != 1 || state.TokenHash != Hash(token)) return new();
            // Stored text whose hash no longer matches, or that inspects as empty, invalidates the
            // whole envelope, not just that field.
            if (state.ReceivedRaw is { } received &&
                (Hash(received) != state.ReceivedHash ||
                    SubscriptionProfile.Inspect(received).Empty))
                return new();
            if (state.AppliedRaw is { } applied &&
                (Hash(applied) != state.AppliedHash ||
                    SubscriptionProfile.Inspect(applied).Empty))
                return new();
            return state;
        }
        catch { return new(); }
    }

    private static void Write(string directory, string token, Envelope state)
    {
        Directory.CreateDirectory(directory);
        var path = PathIn(directory, token);
        // A random suffix keeps writers in separate processes, which the lock does not cover, from
        // sharing a temporary file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(state with { TokenHash = Hash(token) });
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                // The data reaches disk before the move, so the rename publishes complete content.
                stream.Flush(flushToDisk: true);
            }
            // After a successful move the temporary file is gone and the delete below does
            // nothing; after a failure the delete removes the leftover.
            File.Move(temporary, path, overwrite: true);
        }
        finally { try { File.Delete(temporary); } catch { } }
    }

    /// <summary>When the stored copy was received and applied, whether a received copy waits to be applied, and whether the subscription was confirmed empty.</summary>
    public static SubscriptionStateInfo Info(string directory, string? token)
    {
        if (string.IsNullOrEmpty(token)) return new(null, null, false, false);
        lock (Sync)
        {
            var state = Read(directory, token);
            // Pending means a received copy whose hash differs from the applied one; with nothing
            // received it is false.
            return new(state.ReceivedAt, state.AppliedAt,
                state.ReceivedHash is not null && state.ReceivedHash != state.AppliedHash, state.EmptyAt is not null);
        }
    }

    public static void Receive(string directory, string token, string raw)
    {
        if (SubscriptionProfile.Inspect(raw).Empty)
            throw new NoActiveSubscriptionException();

        lock (Sync)
        {
            var state = Read(directory, token);
            // Receiving after a confirmed-empty state also drops the earlier applied copy, because
            // it starts from a fresh envelope.
            if (state.EmptyAt is not null) state = new();
            Write(directory, token, state with
            {
                ReceivedRaw = raw,
                ReceivedHash = Hash(raw),
                ReceivedAt = DateTimeOffset.UtcNow,
                EmptyAt = null
            });
        }
    }

    public static void Applied(string directory, string token, string raw, bool appliedNow = true)
    {
        if (SubscriptionProfile.Inspect(raw).Empty)
            throw new NoActiveSubscriptionException();

        lock (Sync)
        {
            var current = Read(directory, token);
            // While the empty marker is set, applies are dropped silently rather than recorded.
            if (current.EmptyAt is not null) return;
            Write(directory, token, current with
            {
                AppliedRaw = raw,
                AppliedHash = Hash(raw),
                AppliedAt = appliedNow ? DateTimeOffset.UtcNow : current.AppliedAt
            });
        }
    }

    /// <summary>
    /// The stored texts are kept, but ForFallback, WorkingForEdit, ForApply and Owns ignore them
    /// until the next Receive.
    /// </summary>
    public static void ConfirmEmpty(string directory, string token)
    {
        lock (Sync)
            Write(directory, token, Read(directory, token) with { EmptyAt = DateTimeOffset.UtcNow });
    }

    public static string? ForFallback(string directory, string token)
    {
        lock (Sync)
        {
            var state = Read(directory, token);
            // ForFallback prefers the applied copy, while ForApply below prefers the received one.
            return state.EmptyAt is null ? state.AppliedRaw ?? state.ReceivedRaw : null;
        }
    }

    public static string? WorkingForEdit(string directory, string token)
    {
        lock (Sync)
        {
            var state = Read(directory, token);
            return state.EmptyAt is null ? state.AppliedRaw : null;
        }
    }

    public static string? ForApply(string directory, string token)
    {
        lock (Sync)
        {
            var state = Read(directory, token);
            return state.EmptyAt is null ? state.ReceivedRaw ?? state.AppliedRaw : null;
        }
    }

    public static bool Owns(string directory, string token, string raw, bool workingBackup = false)
    {
        lock (Sync)
        {
            var state = Read(directory, token);
            // The raw text must match the received hash, or the applied hash when nothing was
            // received; with received A and applied B, B is owned only when workingBackup is true.
            return state.EmptyAt is null &&
                (Hash(raw) == (state.ReceivedHash ?? state.AppliedHash) ||
                    (workingBackup && Hash(raw) == state.AppliedHash));
        }
    }
}
