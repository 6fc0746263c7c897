using System.Text.Json;

namespace NetworkProtocolLibrary;

/// <summary>
/// Packet layout is a 16-byte message id, a 4-byte op code, then an Int32 byte length followed by
/// that many UTF-8 JSON bytes, all in BitConverter byte order.
/// </summary>
public class PacketBuilder : IDisposable, IPacketBuilder
{
    private MemoryStream _memoryStream;
    public Guid MessageID { get; set; } = Guid.NewGuid();

    public PacketBuilder()
    {
        _memoryStream = new MemoryStream();
        WriteMessageId(MessageID);
    }

    public void SetMessageID(Guid messageId)
    {
        // Replaces the stream so the new id is the first 16 bytes; anything written before is
        // dropped and MessageID reports the new id.
        MessageID = messageId;
        _memoryStream = new MemoryStream();
        WriteMessageId(messageId);
    }

    // first 16 byte in the packet is the messageID
    private void WriteMessageId(Guid messageId)
    {
        byte[] data = messageId.ToByteArray();
        _memoryStream.Write(data, 0, data.Length);
    }

    public void WriteOpCode(int opCode)
    {
        byte[] data = BitConverter.GetBytes(opCode);
        _memoryStream.Write(data, 0, data.Length);
    }

    public void SerializeData(object data)
    {
        string jsonString = JsonSerializer.Serialize(data);
        SendJsonString(jsonString);
    }

    public void SendJsonString(string jsonString)
    {
        byte[] jsonStringBytes =
            System.Text.Encoding.UTF8.GetBytes(jsonString);

        // Prefix is the UTF-8 byte count, not the string length: "é" is 1 char but 2 bytes.
        _memoryStream.Write(BitConverter.GetBytes(jsonStringBytes.Length));
        _memoryStream.Write(jsonStringBytes);
    }


    public byte[] Build()
    {
        _memoryStream.Flush();
        return _memoryStream.ToArray();
    }

    public void Dispose()
    {
        _memoryStream.Dispose();
    }
}
