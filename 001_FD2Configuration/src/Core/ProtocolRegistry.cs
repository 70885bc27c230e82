/*
 * Builds six lookup tables of protocol handlers, one per handler interface, by scanning an
 * assembly with reflection, then answers lookups by key. InitializeFromAssembly must run before
 * the Try methods or key lists return anything; until then every table is empty. Each concrete
 * type is instantiated once and stored under its own Key. Each type goes only into the first
 * matching table, in the order the interfaces are checked. The tables are static and shared by all
 * callers.
 */
namespace FD2Configuration.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Registry of protocol handlers. Implementers are discovered by reflection
    /// so adding a new protocol class is all that's needed.
    /// </summary>
    public static class ProtocolRegistry
    {
        /// <summary>
        /// Every table compares keys with OrdinalIgnoreCase, so "Abc" and "ABC" name the same entry
        /// both when storing and when looking up.
        /// </summary>
        private static readonly Dictionary<string, IDispenserProtocol> dispenserProtocols = new Dictionary<string, IDispenserProtocol>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, IPosProtocol> posProtocols = new Dictionary<string, IPosProtocol>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, IReaderProtocol> readerProtocols = new Dictionary<string, IReaderProtocol>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, IAtgProtocol> atgProtocols = new Dictionary<string, IAtgProtocol>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, IPriceSignProtocol> priceSignProtocols = new Dictionary<string, IPriceSignProtocol>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, ICarWashProtocol> carWashProtocols = new Dictionary<string, ICarWashProtocol>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each read builds a new list sorted by the default string comparer, so callers get a
        /// snapshot rather than a live view.
        /// </summary>
        public static IReadOnlyList<string> DispenserKeys => dispenserProtocols.Keys.OrderBy(k => k).ToList();
        public static IReadOnlyList<string> PosKeys => posProtocols.Keys.OrderBy(k => k).ToList();
        public static IReadOnlyList<string> ReaderKeys => readerProtocols.Keys.OrderBy(k => k).ToList();
        public static IReadOnlyList<string> AtgKeys => atgProtocols.Keys.OrderBy(k => k).ToList();
        public static IReadOnlyList<string> PriceSignKeys => priceSignProtocols.Keys.OrderBy(k => k).ToList();
        public static IReadOnlyList<string> CarWashKeys => carWashProtocols.Keys.OrderBy(k => k).ToList();

        /// <summary>
        /// Scans a loaded assembly for concrete types implementing each protocol
        /// interface and instantiates them into the registry.
        /// </summary>
        public static void InitializeFromAssembly(Assembly assembly = null)
        {
            // With no argument, the assembly that contains this registry is scanned.
            assembly ??= Assembly.GetExecutingAssembly();

            foreach (var type in assembly.GetTypes())
            {
                // Abstract types and interfaces are skipped because Activator.CreateInstance
                // cannot construct them.
                if (type.IsAbstract || type.IsInterface)
                {
                    continue;
                }

                // Activator.CreateInstance needs a parameterless constructor, and a type without
                // one throws here. Because of the continue, a class that implements, say, both
                // IDispenserProtocol and IPosProtocol is stored only as a dispenser.
                if (typeof(IDispenserProtocol).IsAssignableFrom(type) && Activator.CreateInstance(type) is IDispenserProtocol d)
                {
                    // Indexer assignment overwrites instead of throwing. A later type whose Key
                    // matches an earlier one, ignoring case, replaces it, and a second scan
                    // replaces all entries with new instances.
                    dispenserProtocols[d.Key] = d;
                    continue;
                }

                if (typeof(IPosProtocol).IsAssignableFrom(type) && Activator.CreateInstance(type) is IPosProtocol p)
                {
                    posProtocols[p.Key] = p;
                    continue;
                }

                if (typeof(IReaderProtocol).IsAssignableFrom(type) && Activator.CreateInstance(type) is IReaderProtocol r)
                {
                    readerProtocols[r.Key] = r;
                    continue;
                }

                if (typeof(IAtgProtocol).IsAssignableFrom(type) && Activator.CreateInstance(type) is IAtgProtocol a)
                {
                    atgProtocols[a.Key] = a;
                    continue;
                }

                if (typeof(IPriceSignProtocol).IsAssignableFrom(type) && Activator.CreateInstance(type) is IPriceSignProtocol sp)
                {
                    priceSignProtocols[sp.Key] = sp;
                    continue;
                }

                if (typeof(ICarWashProtocol).IsAssignableFrom(type) && Activator.CreateInstance(type) is ICarWashProtocol cw)
                {
                    carWashProtocols[cw.Key] = cw;
                    continue;
                }
            }
        }

        /// <summary>
        /// A null key becomes the empty string, because Dictionary.TryGetValue throws on null. The
        /// call then finds a handler only if one has an empty Key. Otherwise it returns false and
        /// sets protocol to null.
        /// </summary>
        public static bool TryGetDispenser(string key, out IDispenserProtocol protocol) => dispenserProtocols.TryGetValue(key ?? "", out protocol);
        public static bool TryGetPos(string key, out IPosProtocol protocol) => posProtocols.TryGetValue(key ?? "", out protocol);
        public static bool TryGetReader(string key, out IReaderProtocol protocol) => readerProtocols.TryGetValue(key ?? "", out protocol);
        public static bool TryGetAtg(string key, out IAtgProtocol protocol) => atgProtocols.TryGetValue(key ?? "", out protocol);
        public static bool TryGetPriceSign(string key, out IPriceSignProtocol protocol) => priceSignProtocols.TryGetValue(key ?? "", out protocol);
        public static bool TryGetCarWash(string key, out ICarWashProtocol protocol) => carWashProtocols.TryGetValue(key ?? "", out protocol);
    }
}
