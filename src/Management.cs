/*
 * Caches debug info per assembly full name, so repeated log writes don't reread it; a null method
 * gives null.
 */
using AldeVik.Internals;
using System.Collections.Generic;
using System.Reflection;

namespace SyraRex
{
    class Management
    {
        private static readonly Dictionary<string, AssemblyDebugInfo> m_assemblyInfo = new Dictionary<string, AssemblyDebugInfo>();

        public static AssemblyDebugInfo GetAssemblyInfo(MethodBase method)
        {
            string fullname = method?.Module.Assembly.FullName;
            if (fullname == null)
                return null;

            lock (m_assemblyInfo)
            {
                if (m_assemblyInfo.ContainsKey(fullname))
                    return m_assemblyInfo[fullname];
            }

            // The read runs outside the lock so a slow read doesn't block other lookups. If two
            // threads race, both read and the first add wins the cache, but each returns its own
            // result.
            var dbi = AssemblyDebugInfo.ReadAssemblyDebugInfo(method.Module.Assembly);
            lock (m_assemblyInfo)
            {
                if (!m_assemblyInfo.ContainsKey(fullname))
                    m_assemblyInfo.Add(fullname, dbi);
            }
            return dbi;
        }
    }
}
