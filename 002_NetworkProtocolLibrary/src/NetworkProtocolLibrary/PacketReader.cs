/*
 * Reads a packet's fields from a stream asynchronously, and callers must request them in the order
 * the sender wrote them: a 16-byte message id, a 4-byte opcode, then a 4-byte length followed by
 * that many UTF-8 JSON bytes. Each read loops until exactly the needed count has arrived, because
 * ReadAsync may return fewer bytes than asked. A zero-byte read means the peer closed the
 * connection and surfaces as an IOException. The reader owns the stream it is given and disposes
 * it.
 */
using System.Text.Json;

namespace NetworkProtocolLibrary;

public class PacketReader : IDisposable, IPacketReader
{
    /// <summary>
    /// Upper bound on the scratch buffer used per payload read, so a large announced length does
    /// not allocate a buffer of that size at once.
    /// </summary>
    private const int ReadChunkSize = 81920;

    private readonly Stream _stream;

    public PacketReader(Stream stream)
    {
        _stream = stream;
    }

    public async Task<Guid> ReadMessageIdAsync(CancellationToken cancellationToken)
    {
        byte[] dataBuffer = new byte[16];

        int totalBytesRead = 0;
        while (totalBytesRead < 16)
        {
            // Read data from the stream
            int bytesRead =
                await _stream.ReadAsync(dataBuffer, totalBytesRead,
                    16 - totalBytesRead, cancellationToken);
            if (bytesRead == 0)
            {
                // End of stream reached
                throw new IOException("Connection closed");
            }

            totalBytesRead += bytesRead;
        }

        // The Guid(byte[]) constructor uses the same byte layout as Guid.ToByteArray, so an id
        // written that way reads back unchanged.
        return new Guid(dataBuffer);
    }

    public async Task<int> ReadOpCodeAsync(
        CancellationToken cancellationToken)
    {
        return await ReadInt32Async(cancellationToken);
    }

    public async Task<string> ReadJsonStringAsync(
        CancellationToken cancellationToken)
    {
        int dataSize = await ReadInt32Async(cancellationToken);
        byte[] data = await ReadDataBufferAsync(dataSize, cancellationToken);
        return System.Text.Encoding.UTF8.GetString(data);
    }

    public async Task<T> DeserializeJsonStringAsync<T>(
        CancellationToken cancellationToken)
    {
        // An announced length of 0 hands JsonSerializer empty input, which it rejects with a
        // JsonException.
        int dataSize = await ReadInt32Async(cancellationToken);
        byte[] data = await ReadDataBufferAsync(dataSize, cancellationToken);
        return JsonSerializer.Deserialize<T>(data)!;
    }

    private async Task<int> ReadInt32Async(
        CancellationToken cancellationToken)
    {
        byte[] dataBuffer = new byte[4];
        int totalBytesRead = 0;
        while (totalBytesRead < 4)
        {
            // Read data from the stream
            int bytesRead =
                await _stream.ReadAsync(dataBuffer, totalBytesRead,
                    4 - totalBytesRead, cancellationToken);
            if (bytesRead == 0)
            {
                // End of stream reached
                throw new IOException("Connection closed");
            }

            totalBytesRead += bytesRead;
        }

        // BitConverter uses the machine's byte order, so the writer must have encoded with the
        // same order.
        return BitConverter.ToInt32(dataBuffer);
    }

    private async Task<byte[]> ReadDataBufferAsync(int length,
        CancellationToken cancellationToken)
    {
        // Negative lengths are rejected here. A length of 0 is allowed: the chunk is empty, the
        // loop is skipped and an empty array is returned.
        if (length < 0)
        {
            throw new InvalidDataException("Invalid data length");
        }

        // Grow the buffer with the data actually received instead of
        // allocating the announced length up front
        using MemoryStream dataBuffer = new MemoryStream();
        // Example: length 200000 gives a chunk of 81920, and successive full reads take 81920,
        // 81920, then 36160 bytes.
        byte[] chunk = new byte[Math.Min(length, ReadChunkSize)];

        int totalBytesRead = 0;
        while (totalBytesRead < length)
        {
            int bytesRead =
                await _stream.ReadAsync(chunk, 0,
                Math.Min(chunk.Length, length - totalBytesRead), cancellationToken);
            if (bytesRead == 0)
            {
                // End of stream reached
                throw new IOException("Connection closed");
            }

            dataBuffer.Write(chunk, 0, bytesRead);
            totalBytesRead += bytesRead;
        }

        return dataBuffer.ToArray();
    }

    public void Dispose()
    {
        // Disposing the reader also closes the connection stream it wraps.
        _stream.Dispose();
    }
}
