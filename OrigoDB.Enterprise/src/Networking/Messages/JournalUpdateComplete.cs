/*
 * Marks the end of a journal update, carrying the sender's final journal entry id.
 */
using System;
using OrigoDB.Core;

namespace OrigoDB.Enterprise.Networking.Messages
{
    [Serializable]
    public class JournalUpdateComplete : NetworkMessage
    {
        public long LastEntryId { get; set; }
    }
}
