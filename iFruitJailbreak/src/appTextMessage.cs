using GTA.Native;

namespace iFruitJailbreak
{
    /// <summary>
    /// Text messages in the phone's message slots. A slot holds the label whose text the message
    /// shows, the sender and recipient, an optional sender name, and its status (0 free, 1 unread).
    /// </summary>
    public static class appTextMessage
    {
        private const int LabelField = 0;          // 16 bytes
        private const int SenderField = 2;
        private const int RecipientField = 3;
        private const int SenderNameField = 4;     // 32 bytes
        private const int StatusField = 8;

        /// <summary>
        /// Puts a message showing <paramref name="label"/> into the first free slot and returns the
        /// slot, or -1 when every slot is taken.
        /// </summary>
        public static int SendLabel(string label, int senderID, int recipientID = -1, string customSenderName = null)
        {
            for (int slot = 0; slot < GtaMemory.TextMessageSlotCount; slot++)
            {
                if (GlobalVariable.Get(GtaMemory.TextMessageField(slot, StatusField)).Read<int>() != 0) continue;

                GlobalVariable.Get(GtaMemory.TextMessageField(slot, LabelField)).WriteString(label, 16);
                GlobalVariable.Get(GtaMemory.TextMessageField(slot, SenderField)).Write(senderID);
                GlobalVariable.Get(GtaMemory.TextMessageField(slot, RecipientField)).Write(recipientID);
                GlobalVariable.Get(GtaMemory.TextMessageField(slot, SenderNameField)).WriteString(customSenderName ?? "", 32);
                // The status goes last, so the slot only shows once the message is complete.
                GlobalVariable.Get(GtaMemory.TextMessageField(slot, StatusField)).Write(1);
                return slot;
            }
            return -1;
        }
    }
}
