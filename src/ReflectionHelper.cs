/*
 * Reads and writes members of objects and types found by name at runtime through reflection.
 * FindType searches the loaded assemblies by simple type name and caches the result. Get, Set,
 * Static and Call look up members with the shared BF flags and catch every exception, so a failed
 * lookup gives null or does nothing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace StickHead
{
    // Type-agnostic reflection access for the game internals we don't ship an assembly for.
    internal static class ReflectionHelper
    {
        /// <summary>
        /// Covers public and non-public, instance and static members, so one lookup finds any of
        /// them.
        /// </summary>
        private const BindingFlags BF = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Also stores misses as null, so a name that was not found is not searched again even if
        /// its assembly loads later.
        /// </summary>
        private static readonly Dictionary<string, Type> _types = new Dictionary<string, Type>();

        public static Type FindType(string simpleName)
        {
            if (string.IsNullOrEmpty(simpleName)) return null;
            if (_types.TryGetValue(simpleName, out var cached)) return cached;
            Type found = null;
            try
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Assemblies whose types cannot be listed are skipped, not treated as a
                    // failure.
                    Type[] ts; try { ts = asm.GetTypes(); } catch { continue; }
                    // The first type with that simple name wins, in assembly load order;
                    // namespaces are ignored.
                    foreach (var t in ts) if (t.Name == simpleName) { found = t; break; }
                    if (found != null) break;
                }
            }
            catch { }
            _types[simpleName] = found;
            return found;
        }

        public static object Get(object o, string name)
        {
            if (o == null) return null;
            try
            {
                Type t = o.GetType();
                FieldInfo f = t.GetField(name, BF);
                // Fields are tried before properties. A static member is read with a null target.
                if (f != null) return f.GetValue(f.IsStatic ? null : o);
                PropertyInfo p = t.GetProperty(name, BF);
                if (p != null && p.CanRead) { var g = p.GetGetMethod(true); if (g != null) return p.GetValue(g.IsStatic ? null : o); }
            }
            catch { }
            // Null stands both for a missing member and for a member whose value is null.
            return null;
        }

        public static void Set(object o, string name, object v)
        {
            if (o == null) return;
            try
            {
                Type t = o.GetType();
                FieldInfo f = t.GetField(name, BF);
                if (f != null) { f.SetValue(f.IsStatic ? null : o, v); return; }
                PropertyInfo p = t.GetProperty(name, BF);
                if (p != null && p.CanWrite) { var s = p.GetSetMethod(true); if (s != null) p.SetValue(s.IsStatic ? null : o, v); }
            }
            catch { }
        }

        public static object Static(Type t, string name)
        {
            if (t == null) return null;
            try
            {
                // Unlike Get, this takes a Type rather than an instance and matches static members
                // only.
                foreach (var f in t.GetFields(BF)) if (f.Name == name && f.IsStatic) return f.GetValue(null);
                foreach (var p in t.GetProperties(BF)) { var g = p.GetGetMethod(true); if (p.Name == name && g != null && g.IsStatic) return p.GetValue(null); }
            }
            catch { }
            return null;
        }

        public static object Call(object o, string name, params object[] args)
        {
            if (o == null) return null;
            try
            {
                Type t = o.GetType();
                foreach (var m in t.GetMethods(BF))
                {
                    if (m.Name != name) continue;
                    var ps = m.GetParameters();
                    // Only the parameter count is compared. If Invoke throws, for example because
                    // of argument types, the loop moves on to the next overload with that name.
                    if (ps.Length != args.Length) continue;
                    try { return m.Invoke(m.IsStatic ? null : o, args); } catch { }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// True only for a boxed true. Null and non-bool values give false.
        /// </summary>
        public static bool Bool(object o) => o is bool b && b;
    }
}
