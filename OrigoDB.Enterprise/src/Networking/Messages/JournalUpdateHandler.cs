/*
 * Brings a lagging node's journal up to date. The serving node streams the missing commands as
 * JournalUpdateResponse batches of ten, which the receiver executes in order. It then sends its
 * NodeInfo and a JournalUpdateComplete and marks the requester Connected, and the completion sets
 * the receiver's server Active. Most commands are read from the store outside context.LockObject,
 * while the last gap and the completion are sent holding it, so nothing else holding that lock
 * runs in between.
 */
using System.Collections.Generic;
using System.Linq;
using OrigoDB.Core;

namespace OrigoDB.Enterprise.Networking.Messages
{
    public class JournalUpdateHandler : MessageHandler<JournalUpdateRequest, JournalUpdateResponse, JournalUpdateComplete>
    {
        public override void HandleImpl(JournalUpdateRequest message)
        {
            var context = MessageContext.Current;

            // Highest entry id the requester is known to have; advanced as entries are sent.
            long sentId = message.CurrentEntryId;
            var jobCount = 0;
            string node = context.Sender.Name;

            var chunk = new List<Command>();

            context.Log.Info(context.Configuration.Name + " : Starting journal update for {0}", node);


            // At most two passes over the stored journal, each catching up on entries appended
            // during the one before. Example: requester at 5, end 27: pass one sends 6–15, 16–25
            // and 26–27; if the end reached 30 meanwhile, pass two sends 28–30.
            for (int i = 0; i < 2; i++)
            {
                long logEndId;
                long remaining;

                lock (context.LockObject)
                {
                    logEndId = context.Engine.Kernel.CommandJournal.LastEntryId;
                    remaining = logEndId - sentId;

                    // Nothing left to send: this break ends the for loop, not just the lock block.
                    if (sentId == logEndId)
                        break;
                }
                // Starts after the requester's last entry, or at 0 if it has none; only command
                // entries are taken.
                foreach (JournalEntry<Command> entry in context.Engine.Kernel.Store.GetJournalEntriesFrom(sentId == 0L ? sentId : sentId + 1).OfType<JournalEntry<Command>>())
                {
                    // Holds the pass to the count taken under the lock; entries appended later
                    // wait for the next pass.
                    if (remaining < 1)
                        break;
                    
                    remaining--;
                    jobCount++;
                    sentId++;
                    chunk.Add(entry.Item);

                    // The chunk is cleared after each send, so this fires on every tenth command.
                    if (chunk.Count % 10 == 0)
                    {
                        context.Sender.Send(new JournalUpdateResponse(chunk.ToArray()), true);
                        chunk.Clear();
                    }
                }

                if (chunk.Count > 0)
                {
                    context.Sender.Send(new JournalUpdateResponse(chunk.ToArray()), true);
                }

                chunk.Clear();

                //detect changes during sync then safe + repeat    
            }

            // The final gap and the completion are sent while holding the lock, reading
            // Kernel.CommandJournal instead of the store.
            lock (context.LockObject)
            {
                if (sentId < context.Engine.Kernel.CommandJournal.LastEntryId)
                {
                    foreach (var entry in context.Engine.Kernel.CommandJournal.GetEntriesFrom(sentId == 0L ? sentId : sentId + 1))
                    {
                        jobCount++;
                        chunk.Add(entry.Item);
                        if (chunk.Count % 10 == 0)
                        {
                            context.Sender.Send(new JournalUpdateResponse(chunk.ToArray()), true);
                            chunk.Clear();
                        }
                    }
                    if (chunk.Count > 0)
                    {
                        context.Sender.Send(new JournalUpdateResponse(chunk.ToArray()), true);
                    }
                }

                var response = new NetworkMessage
                {
                    Payload = new NodeInfo(context.Configuration)
                };

                context.Sender.Send(response, true);
                // Payload is the total number of commands sent across all passes.
                context.Sender.SendAndReceive(new JournalUpdateComplete
                {
                    Payload = jobCount,
                    LastEntryId = context.Engine.Kernel.CommandJournal.LastEntryId
                });
                context.Sender.State = NodeState.Connected;

                context.Log.Info(context.Configuration.Name + " : Completed journal update for {0} ({1}) with {2} updates to {3}", context.Sender.Name, node, jobCount, context.Engine.Kernel.CommandJournal.LastEntryId);
            }
        }

        public override void HandleImpl(JournalUpdateResponse message)
        {
            var context = MessageContext.Current;

            context.Log.Info("Journal update segment with {0} commands", message.Commands.Length);
            foreach (var command in message.Commands)
            {
                context.Engine.Execute(command);
            }
        }

        public override void HandleImpl(JournalUpdateComplete message)
        {
            var context = MessageContext.Current;

            context.Log.Info(context.Configuration.Name + " : Journal update complete with {0} additions now {1}", message.Payload,
                         context.Engine.Kernel.CommandJournal.LastEntryId);
            if (message.RequiresAcknowledgement)
            {
                context.Sender.Send(new NetworkMessage
                {
                    Payload = new NodeInfo(context.Configuration)
                }, true);
            }
            // The update has finished on this side, so the receiving server goes Active.
            context.Server.State = Server.ServerState.Active;
        }
    }
}
