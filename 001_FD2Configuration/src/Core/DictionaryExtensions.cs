/*
 * Reads a key's value, or gives an empty string when the dictionary is null or lacks the key.
 */
namespace FD2Configuration.Core;

public static class DictionaryExtensions
{
    public static string GetOrEmpty(this IDictionary<string, string> dictionary, string key)
    {
        return dictionary != null && dictionary.TryGetValue(key, out var value) ? value : "";
    }
}
