/*
 * Messages for a journal update: the request carries the requester's last entry id, and each
 * response carries one batch of commands for the receiver to execute.
 */
using System;
using OrigoDB.Core;

namespace OrigoDB.Enterprise.Networking.Messages
{
    [Serializable]
    public class JournalUpdateRequest : NetworkMessage
    {
        public long CurrentEntryId { get; set; }
    }

    [Serializable]
    public class JournalUpdateResponse : NetworkMessage
    {
        public JournalUpdateResponse(Command[] commands)
        {
            Commands = commands;
        }

        public Command[] Commands { get; private set; }
    }
}
