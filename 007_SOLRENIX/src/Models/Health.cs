/*
 * Records the last UTC time each name reported in, safe across threads; Get returns
 * DateTime.MinValue for a name that never reported.
 */
using System.Collections.Concurrent;

#pragma warning disable CS8625
namespace SOLRENIX.Models
{
    public static class Health
    {
        private static readonly ConcurrentDictionary<string, DateTime> beats = new();

        public static void Beat(string name)
        {
            beats[name] = DateTime.UtcNow;
        }

        public static DateTime Get(string name)
        {
            return beats.TryGetValue(name, out var t) ? t : DateTime.MinValue;
        }
    }
}
