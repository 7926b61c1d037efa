/*
 * Resolves assemblies for scripts through the AppDomain. Registered assemblies are kept by full
 * name, and the AppDomain's AssemblyResolve event is answered from that table until Dispose
 * unsubscribes.
 */
namespace Innovation.Script
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    /// <summary>
    /// 基于 AppDomain 的程序集解析
    /// </summary>
    internal class AssemblyFrameworkResolver : AssemblyResolver
    {
        private readonly Dictionary<string, Assembly> m_dependencies = new Dictionary<string, Assembly>();
        private bool m_disposed;

        public AssemblyFrameworkResolver()
        {
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        internal override Assembly LoadFromFile(string path)
        {
            return Assembly.LoadFrom(path);
        }

        internal override Assembly LoadFromBytes(byte[] bytes)
        {
            return Assembly.Load(bytes);
        }

        internal override void RegisterDependency(Assembly assembly)
        {
            lock (m_dependencies)
            {
                m_dependencies[assembly.FullName] = assembly;
            }
        }

        private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            lock (m_dependencies)
            {
                Assembly assembly;
                if (m_dependencies.TryGetValue(args.Name, out assembly))
                {
                    return assembly;
                }
                // When no full name matches exactly, the lookup falls back to the simple name, so
                // a request for another version of a registered assembly still finds it. If
                // several assemblies share that name, the first one the dictionary enumerates
                // wins.
                string shortName = new AssemblyName(args.Name).Name;
                foreach (var pair in m_dependencies)
                {
                    if (pair.Value.GetName().Name == shortName)
                    {
                        return pair.Value;
                    }
                }
            }
            // Returning null tells the runtime that this handler cannot resolve the name.
            return null;
        }

        public override void Dispose()
        {
            if (m_disposed)
            {
                return;
            }
            m_disposed = true;
            // Unsubscribing also drops the AppDomain's reference to this resolver, and m_disposed
            // makes a second Dispose do nothing.
            AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;
            GC.SuppressFinalize(this);
        }
    }
}
