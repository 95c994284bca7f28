/*
 * Keeps a process-wide list of plug-in classes. LoadSinglePlugin loads an assembly from a path,
 * picks its public non-abstract classes and, when asked, registers a token for each.
 * GetLoadedPlugins filters that list by an interface, and a token's CreateInstance builds an
 * object through the type's public parameterless constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Daldarix.Common.PlugIns
{
    public class PlugInToken
    {
        public Type Type { get; private set; }

        // The class's [DisplayName], else its type name.
        public string FriendlyName { get; private set; }

        public PlugInToken(Type type)
        {
            Type = type;
            FriendlyName = type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? type.Name;
        }

        public T CreateInstance<T>()
        {
            return (T)Activator.CreateInstance(Type);
        }
    }

    public static class PlugInStore
    {
        private static readonly List<PlugInToken> Registered = new List<PlugInToken>();

        // Loads the assembly; false when it can't be loaded or holds no public concrete class.
        public static bool LoadSinglePlugin(string path, bool autoRegisterForInterfaces)
        {
            Type[] types;
            try { types = Assembly.LoadFrom(path).GetExportedTypes().Where(t => t.IsClass && !t.IsAbstract).ToArray(); }
            catch (Exception exc) when (exc is ArgumentException || exc is System.IO.IOException || exc is BadImageFormatException) { return false; }

            // Tokens are not deduplicated: loading the same path twice with registering on adds a
            // second token for each class.
            if (autoRegisterForInterfaces)
                Registered.AddRange(types.Select(t => new PlugInToken(t)));
            return types.Length > 0;
        }

        // The registered classes that implement the interface.
        public static IEnumerable<PlugInToken> GetLoadedPlugins(Type pluginInterface)
        {
            // The query is lazy and runs when enumerated, so classes registered later still show
            // up.
            return Registered.Where(token => pluginInterface.IsAssignableFrom(token.Type));
        }
    }
}
