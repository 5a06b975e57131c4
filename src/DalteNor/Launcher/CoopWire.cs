namespace DalteNor.Launcher;

using System.Net.Sockets;

/// <summary>
/// Moves length-prefixed data over a gate connection: 4 bytes of length and
/// then the data.
/// </summary>
internal static class CoopWire
{
    /// <summary>
    /// A ceiling on what one peer may claim to be about to send.
    /// </summary>
    public const int BlobLimit = 8 * 1024 * 1024;

    public static async Task WriteBlobAsync(NetworkStream stream, byte[] data, CancellationToken cancel)
    {
        // The length prefix uses the machine's byte order; both ends must agree on it.
        await stream.WriteAsync(BitConverter.GetBytes(data.Length), cancel);
        await stream.WriteAsync(data, cancel);
    }

    public static async Task<byte[]> ReadBlobAsync(NetworkStream stream, CancellationToken cancel)
    {
        // 4 bytes must not become a 2 GiB allocation.
        var length = BitConverter.ToInt32(await ReadExactlyAsync(stream, 4, cancel), 0);
        // Example: the ceiling is 8 * 1024 * 1024 = 8388608 bytes; a larger or negative length is
        // refused before any allocation.
        if (length < 0 || length > BlobLimit)
            throw new InvalidOperationException("The transfer was too large.");

        return await ReadExactlyAsync(stream, length, cancel);
    }

    // One ceiling for a gate transfer actually in progress.
    public static readonly TimeSpan TransferTimeout = TimeSpan.FromSeconds(60);

    private static async Task<byte[]> ReadExactlyAsync(NetworkStream stream, int count, CancellationToken cancel)
    {
        var buffer = new byte[count];
        var read = 0;
        while (read < count)
        {
            var got = await stream.ReadAsync(buffer.AsMemory(read, count - read), cancel);
            // A peer closing mid-blob raises an error instead of returning a short buffer.
            if (got == 0)
                throw new InvalidOperationException("The connection closed during the transfer.");

            read += got;
        }
        return buffer;
    }
}
