/*
 * Holds the two saved tool paths under fixed JSON keys; either may be null when unset.
 */
using System.Text.Json.Serialization;

namespace FD2GUI.Services
{
    public sealed class AppSettings
    {
        [JsonPropertyName("fd2Path")]
        public string? Fd2Path { get; set; }

        [JsonPropertyName("configToolPath")]
        public string? ConfigToolPath { get; set; }
    }
}
