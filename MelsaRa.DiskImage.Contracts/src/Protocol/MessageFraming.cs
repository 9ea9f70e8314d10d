using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelsaRa.DiskImage.Contracts.Protocol;

/// <summary>
/// One message on the service pipe: a 4-byte little-endian length, then that many bytes of UTF-8 JSON.
/// Client and service both read and write through here.
/// </summary>
public static class MessageFraming
{
    /// <summary>The largest message either side accepts.</summary>
    public const int MaxMessageSizeBytes = 16 * 1024 * 1024;

    /// <summary>camelCase names, case-insensitive reading, enums as their names.</summary>
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken cancellationToken = default)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message, JsonOptions);
        if (body.Length > MaxMessageSizeBytes)
            throw new InvalidDataException($"The message is {body.Length} bytes; at most {MaxMessageSizeBytes} are allowed.");
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The next message, or default when the other side closed the stream before one began.</summary>
    public static async Task<T?> ReadAsync<T>(Stream stream, CancellationToken cancellationToken = default)
    {
        var header = new byte[4];
        if (!await ReadFullyAsync(stream, header, cancellationToken).ConfigureAwait(false))
            return default;
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length < 0 || length > MaxMessageSizeBytes)
            throw new InvalidDataException($"A message of {length} bytes is outside the allowed size.");
        var body = new byte[length];
        if (!await ReadFullyAsync(stream, body, cancellationToken).ConfigureAwait(false) && length > 0)
            throw new EndOfStreamException("The pipe closed in the middle of a message.");
        return JsonSerializer.Deserialize<T>(body, JsonOptions);
    }

    /// <summary>False when the stream ended before the first byte; a stream ending later throws.</summary>
    private static async Task<bool> ReadFullyAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(read), cancellationToken).ConfigureAwait(false);
            if (n == 0)
            {
                if (read == 0) return false;
                throw new EndOfStreamException("The pipe closed in the middle of a message.");
            }
            read += n;
        }
        return true;
    }
}
