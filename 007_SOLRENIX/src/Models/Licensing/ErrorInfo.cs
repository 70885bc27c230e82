/*
 * Licensing error details; the strings default to empty rather than null, and Origin defaults to
 * Licensing unless overwritten.
 */
namespace SOLRENIX.Models.Licensing
{
    public sealed class ErrorInfo
    {
        public int Code { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string SuggestedAction { get; set; } = string.Empty;
        public string Origin { get; set; } = "Licensing";
    }
}
