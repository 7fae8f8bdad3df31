/*
 * Sends and receives length-prefixed JSON messages over a stream: WriteAsync writes a four-byte
 * little-endian length, then the UTF-8 JSON body, then flushes, and ReadAsync reads the same
 * layout back through ReadExactAsync. Reading returns default instead of throwing on end of
 * stream, an out-of-range length or malformed JSON.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace Howl.Core;

public static class PipeFraming
{
    private const int MaxMessage = 8 * 1024 * 1024; // 8 MiB

    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken ct = default)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(message);
        var lenBuf = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(lenBuf, json.Length);
        await stream.WriteAsync(lenBuf, ct);
        await stream.WriteAsync(json, ct);
        await stream.FlushAsync(ct);
    }

    public static async Task<T?> ReadAsync<T>(Stream stream, CancellationToken ct = default)
    {
        var lenBuf = await ReadExactAsync(stream, 4, ct);
        if (lenBuf is null) return default;
        var length = BinaryPrimitives.ReadInt32LittleEndian(lenBuf);
        // Zero, negative or above-8-MiB lengths are refused before the body buffer is allocated.
        if (length <= 0 || length > MaxMessage) return default;
        var body = await ReadExactAsync(stream, length, ct);
        if (body is null) return default;
        try
        {
            return JsonSerializer.Deserialize<T>(body);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    private static async Task<byte[]?> ReadExactAsync(Stream stream, int count, CancellationToken ct)
    {
        var buffer = new byte[count];
        var read = 0;
        while (read < count)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(read, count - read), ct);
            // A zero-byte read means the stream ended, so a partial frame yields null.
            if (n == 0) return null;
            read += n;
        }
        return buffer;
    }
}
