/*
 * Contract for pulling one packet's fields off a connection, in order: message id, opcode, then a
 * length-prefixed JSON payload.
 */
namespace NetworkProtocolLibrary; 

public interface IPacketReader {
    Task<T> DeserializeJsonStringAsync<T>(CancellationToken cancellationToken);
    void Dispose();
    Task<string> ReadJsonStringAsync(CancellationToken cancellationToken);
    Task<Guid> ReadMessageIdAsync(CancellationToken cancellationToken);
    Task<int> ReadOpCodeAsync(CancellationToken cancellationToken);
}
