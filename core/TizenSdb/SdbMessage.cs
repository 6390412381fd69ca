using System.Buffers.Binary;
using System.Text;

namespace TizenSdb.SdbClient;

/// <summary>
/// One message of SDB's wire protocol (ADB's): a 24-byte header of six little-endian uint32
/// (command, arg0, arg1, data length, data checksum, command ^ 0xFFFFFFFF), then the data.
/// </summary>
public sealed record SdbMessage(uint Command, uint Arg0, uint Arg1, byte[] Data)
{
    public const uint Cnxn = 0x4e584e43, Auth = 0x48545541, Open = 0x4e45504f, Okay = 0x59414b4f, Wrte = 0x45545257, Clse = 0x45534c43;

    /// <summary>More than any TV sends in one message; a longer length means the stream is out of step.</summary>
    private const int MaxData = 1024 * 1024;

    public SdbMessage(uint command, uint arg0, uint arg1, string text) : this(command, arg0, arg1, Encoding.UTF8.GetBytes(text)) { }

    public byte[] ToBytes()
    {
        var bytes = new byte[24 + Data.Length];
        var header = bytes.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(header, Command);
        BinaryPrimitives.WriteUInt32LittleEndian(header[4..], Arg0);
        BinaryPrimitives.WriteUInt32LittleEndian(header[8..], Arg1);
        BinaryPrimitives.WriteUInt32LittleEndian(header[12..], (uint)Data.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(header[16..], Checksum(Data));
        BinaryPrimitives.WriteUInt32LittleEndian(header[20..], Command ^ 0xFFFFFFFF);
        Data.CopyTo(bytes, 24);
        return bytes;
    }

    /// <summary>
    /// Reads one whole message, however the network splits it.
    /// </summary>
    /// <exception cref="EndOfStreamException">the TV closed the connection.</exception>
    /// <exception cref="InvalidDataException">the bytes are not an SDB message.</exception>
    public static async Task<SdbMessage> ReadAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[24];
        await stream.ReadExactlyAsync(header, ct);
        var command = BinaryPrimitives.ReadUInt32LittleEndian(header);
        var length = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12));
        if (BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(20)) != (command ^ 0xFFFFFFFF) || length > MaxData)
            throw new InvalidDataException("the TV sent something that is not an SDB message");
        var data = new byte[length];
        await stream.ReadExactlyAsync(data, ct);
        return new SdbMessage(command, BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4)), BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8)), data);
    }

    private static uint Checksum(byte[] data)
    {
        uint sum = 0;
        foreach (var b in data) sum += b;
        return sum;
    }
}
