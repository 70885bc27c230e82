/*
 * Pairs an AID string with a softkey label; both start null.
 */
namespace SOLRENIX.Models.Readers
{
    public class RemoteAIDFilter
    {
        public string AID { get; set; }
        public string SoftkeyLabel { get; set; }
    }
}
