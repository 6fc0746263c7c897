/*
 * Contract for assembling one packet (message id, opcode, length-prefixed JSON) and returning it
 * as bytes.
 */
namespace NetworkProtocolLibrary;

public interface IPacketBuilder
{
    Guid MessageID { get; set; }
    byte[] Build();
    void Dispose();
    void SendJsonString(string jsonString);
    void SerializeData(object data);
    void WriteOpCode(int opCode);
    void SetMessageID(Guid messageId);
}
