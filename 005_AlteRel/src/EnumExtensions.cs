/*
 * Gives an enum value a display text taken from its Description attribute, falling back to the
 * value's name. Results are cached per enum type and value in a concurrent dictionary, so the
 * reflection runs about once per value.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;

namespace AlteRel
{
    public static class EnumExtensions
    {
        private static readonly ConcurrentDictionary<string, string> DisplayNameCache = new();

        public static string DisplayName(this Enum value)
        {
            var key = $"{value.GetType().FullName}.{value}";

            return DisplayNameCache.GetOrAdd(key, _ =>
            {
                var field = value.GetType().GetTypeInfo().GetField(value.ToString());
                if (field == null) return value.ToString();

                var attributes = (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), false);
                return attributes.Length > 0 ? attributes[0].Description : value.ToString();
            });
        }
    }
}
