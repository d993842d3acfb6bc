using System.Collections.Generic;

namespace DraviDor
{
    /// <summary>
    /// Process-wide registry for compound component factories. The built-in
    /// factories are registered on first use. Other code can call Register to
    /// plug in its own factories, replacing or extending the built-in set.
    /// </summary>
    public static class FactoryRegistry
    {
        private static readonly Dictionary<string, IFactory> factories =
            new Dictionary<string, IFactory>();
        private static bool initialized;

        public static void Register(IFactory factory)
        {
            // Names are case-sensitive and a repeated name replaces the earlier factory. To
            // replace a built-in, register after the first Get or List, because initialisation
            // overwrites an entry of the same name.
            factories[factory.Name] = factory;
        }

        public static IFactory Get(string name)
        {
            EnsureInitialized();
            factories.TryGetValue(name, out var factory);
            return factory;
        }

        public static IReadOnlyList<IFactory> List()
        {
            EnsureInitialized();
            // This is a copy, so later registrations do not change a list already returned.
            return new List<IFactory>(factories.Values);
        }

        private static void EnsureInitialized()
        {
            if (initialized) return;
            // The flag is set before registering, so the built-ins are added only once.
            initialized = true;
            Register(new HouseFactory());
        }
    }
}
