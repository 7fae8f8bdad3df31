/*
 * Searches and reformats the text of a profile JSON draft. Find returns the positions of
 * case-insensitive, non-overlapping matches of a query as spans. Format first runs the draft
 * through ProfileEditorSession.ValidateJson, then re-parses it and rewrites it indented by walking
 * the tree with Write into LimitedOutput. Both methods check the cancellation token between steps.
 * Both report oversized text as a ProfileEditorException with the editor_invalid_json key.
 */
namespace Howl.Core;

using System.Text.Encodings.Web;
using System.Text.Json;

public static class ProfileDraftTools
{
    public static IReadOnlyList<TextSpan> Find(string draft, string query, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(query);
        ct.ThrowIfCancellationRequested();
        // Without this early return an empty query would never end the loop, because IndexOf would
        // keep matching at the same offset and the offset would advance by zero.
        if (query.Length == 0)
            return [];
        // The limit is counted in UTF-8 bytes, not characters, so a short draft made of multi-byte
        // characters can still be rejected.
        if (System.Text.Encoding.UTF8.GetByteCount(draft) > SubscriptionProfile.MaxBytes)
            throw new ProfileEditorException("editor_invalid_json");
        var matches = new List<TextSpan>();
        var offset = 0;
        // The loop stops once fewer characters remain than the query has, since no further match
        // could fit.
        while (offset <= draft.Length - query.Length)
        {
            ct.ThrowIfCancellationRequested();
            var start = draft.IndexOf(query, offset, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
                break;
            matches.Add(new TextSpan(start, query.Length));
            // Skipping past the whole match keeps matches from overlapping: searching "aa" in
            // "aaaa" gives spans (0,2) and (2,2), not three spans.
            offset = start + query.Length;
        }
        return matches.AsReadOnly();
    }

    public static string Format(string draft, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // A draft reaching the parse below has passed every ValidateJson rule, so the document is
        // parsed twice, with the same depth limit of 64.
        ProfileEditorSession.ValidateJson(draft);
        ct.ThrowIfCancellationRequested();
        using var document = JsonDocument.Parse(
            draft,
            new JsonDocumentOptions { MaxDepth = 64 });
        using var output = new LimitedOutput();
        using (var writer = new Utf8JsonWriter(output, new JsonWriterOptions
        {
            Indented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            MaxDepth = 64
        }))
        {
            Write(document.RootElement, writer, ct);
            // Flushing inside the using block moves all buffered bytes into output before its
            // buffer is read below.
            writer.Flush();
        }
        ct.ThrowIfCancellationRequested();
        // GetBuffer returns the whole underlying array, which can be longer than the data, so only
        // the first Length bytes are decoded.
        return System.Text.Encoding.UTF8.GetString(output.GetBuffer(), 0, checked((int)output.Length));
    }

    /// <summary>
    /// Rebuilds objects and arrays node by node so the token is checked at every element and
    /// property, keeping the original property order. Scalars are copied as they are through
    /// WriteTo.
    /// </summary>
    private static void Write(JsonElement node, Utf8JsonWriter writer, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        switch (node.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in node.EnumerateObject())
                {
                    ct.ThrowIfCancellationRequested();
                    writer.WritePropertyName(property.Name);
                    Write(property.Value, writer, ct);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in node.EnumerateArray())
                    Write(item, writer, ct);
                writer.WriteEndArray();
                break;
            default:
                node.WriteTo(writer);
                break;
        }
    }

    /// <summary>
    /// Indentation adds bytes, so a draft that passed the size check can still fail here once its
    /// formatted form grows past SubscriptionProfile.MaxBytes.
    /// </summary>
    private sealed class LimitedOutput : MemoryStream
    {
        private void CheckCount(int count)
        {
            // The check runs before anything is stored, so a write that would end beyond the limit
            // is refused as a whole rather than cut short.
            if (Position + count > SubscriptionProfile.MaxBytes)
                throw new ProfileEditorException("editor_invalid_json");
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            CheckCount(count);
            base.Write(buffer, offset, count);
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            CheckCount(buffer.Length);
            base.Write(buffer);
        }
    }
}
