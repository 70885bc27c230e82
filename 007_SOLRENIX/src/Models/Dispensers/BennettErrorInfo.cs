/*
 * Carries one error as a byte code plus text and detail strings, both defaulting to empty.
 */
namespace SOLRENIX.Models.Dispensers
{
    public sealed class BennettErrorInfo
    {
        public byte Code { get; set; }
        public string Text { get; set; } = string.Empty;
        public string Details { get; set; } = string.Empty;
    }
}
