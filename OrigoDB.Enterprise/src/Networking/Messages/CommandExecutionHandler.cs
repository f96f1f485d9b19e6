/*
 * Applies a command sent by another node to the local engine and, if acknowledgement is requested,
 * answers with the id of the last journal entry after execution.
 */
using OrigoDB.Core;

namespace OrigoDB.Enterprise.Networking.Messages
{
    public class CommandExecutionHandler : MessageHandler<CommandExecutionRequest>
    {
        public override void HandleImpl(CommandExecutionRequest message)
        {
            MessageContext.Current.Log.Debug("Executing command {0} from master.", message.Id);
            var context = MessageContext.Current;

            context.Engine.Execute(message.Command);

            if (message.RequiresAcknowledgement)
            {
                // Read after Execute, so the id returned includes the command just run.
                context.Sender.Send(
                    new CommandExecutionResponse
                        {
                            Id = context.Engine.Kernel.CommandJournal.LastEntryId
                        }, true);
            }
        }
    }
}
