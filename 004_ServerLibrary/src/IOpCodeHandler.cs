/*
 * Handlers say via CanHandle which opcodes they take, then process them.
 */
namespace ServerLibrary
{

    public interface IOpCodeHandler
    {
        bool CanHandle(int opcode);
        Task HandleAsync(int receivedOpCode, Guid messageID, Guid clientId, IConnection connection, CancellationToken cancellationToken);
    }
}
