using NetworkProtocolLibrary;

namespace ClientLibrary
{
    /// <summary>
    /// Handles specific client OpCodes with multiple receivers (Interface Segregation).
    /// Enables extensible message handling without modifying the main client.
    /// </summary>
    public interface IOpCodeHandler
    {
        /// <summary>
        /// Determines if this handler can process the given operation code.
        /// </summary>
        bool CanHandle(int opcode);

        /// <summary>
        /// Processes a packet with the specified operation code.
        /// </summary>
        /// <param name="packetReader">Reader for packet contents</param>
        /// <param name="receivedOpCode">The OpCode value</param>
        /// <param name="messageId">Unique message identifier for tracking</param>
        /// <param name="cancellationToken">Cancellation token for graceful shutdown</param>
        Task HandleAsync(IPacketReader packetReader, int receivedOpCode, Guid messageId, CancellationToken cancellationToken);
    }
}
