/*
 * Pairs a message text with an integer tid, both supplied through the only constructor.
 */
namespace SOLRENIX.Models
{
    public class IFSFUnsolicitedMessage
    {
        public int tid = 0;
        public string message = string.Empty;
        /// <summary>
        /// Takes the message first and the tid second, the reverse of the field order.
        /// </summary>
        public IFSFUnsolicitedMessage(string message, int tid)
        {
            this.tid = tid;
            this.message = message;
        }
    }
}
