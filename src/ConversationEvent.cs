/*
 * Records the packets exchanged with a reader as timestamped events and keeps them in arrival
 * order in an enumerable log. Each ConversationEvent pairs packet text with its direction and
 * time. ConversationLog appends events to a list and enumerates that list.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace VendconnectTestApp
{
    public class ConversationEvent
    {
        public string data;
        public LogEventType type;
        public DateTime time;

        public ConversationEvent(string packet, LogEventType direction, DateTime time)
        {
            data = packet;
            type = direction;
            this.time = time;
        }

       public override string ToString()
        {
            string typeString = null;
            // Any type other than TxPacket is labelled Rx. A TxPacket event at time t with data
            // "AB" prints as "[t]Tx: AB", with no space after the closing bracket.
            if (type == LogEventType.TxPacket)
                typeString = "Tx";
            else
                typeString = "Rx";
            return "[" + time.ToString()+ "]"+typeString + ": " + data;
        }
    }
    [Serializable]
       public class ConversationLog : IEnumerable<ConversationEvent>
    {
        public List<ConversationEvent> conversation;

        public ConversationLog()
        {
            conversation = new List<ConversationEvent>();
        }
        public void AddNewEvent(ConversationEvent evt)
        {
            conversation.Add(evt);
        }
        public IEnumerator<ConversationEvent> GetEnumerator()
        {
            return conversation.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
