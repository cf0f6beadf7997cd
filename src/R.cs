/*
 * Finds types and members by name through reflection and reads, writes or invokes them, caching
 * each lookup. Get, Set and Static resolve fields or properties through the shared Member cache,
 * and Call picks a method by name and argument count. Public methods catch their own exceptions
 * and return null or do nothing on failure, so a missing member looks the same as a member whose
 * value is null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace StickHead
{
    internal static class R
    {
        /// <summary>
        /// Lookups include non-public and static members, so a private instance field and a public
        /// static property are both found by name.
        /// </summary>
        private const BindingFlags BF = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        private readonly static Dictionary<string, Type> _types = new Dictionary<string, Type>();
        private readonly static Dictionary<Key, MemberInfo> _members = new Dictionary<Key, MemberInfo>();
        /// <summary>
        /// Remembers names that have neither a field nor a property, so a repeated failed lookup
        /// returns null without reflecting again.
        /// </summary>
        private readonly static HashSet<Key> _miss = new HashSet<Key>();
        /// <summary>
        /// Kept apart from _members, so a zero-argument method and a field with the same name never
        /// share an entry even though their keys are equal.
        /// </summary>
        private readonly static Dictionary<Key, MethodInfo> _methods = new Dictionary<Key, MethodInfo>();

        private struct Key : IEquatable<Key>
        {
            public Type T; public string N; public int Args;
            public Key(Type t, string n, int args) { T = t; N = n; Args = args; }
            public bool Equals(Key o) { return T == o.T && N == o.N && Args == o.Args; }
            public override bool Equals(object o) { return o is Key && Equals((Key)o); }
            public override int GetHashCode() { return ((T != null ? T.GetHashCode() : 0) * 397) ^ ((N != null ? N.GetHashCode() : 0) * 31 + Args); }
        }

        public static Type FindType(string simpleName)
        {
            if (string.IsNullOrEmpty(simpleName)) return null;
            Type cached;
            if (_types.TryGetValue(simpleName, out cached)) return cached;
            Type found = null;
            try
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int a = 0; a < assemblies.Length && found == null; a++)
                {
                    Type[] ts;
                    // Assemblies whose types cannot be loaded are skipped rather than ending the
                    // search.
                    try { ts = assemblies[a].GetTypes(); } catch { continue; }
                    // The first type whose Name matches wins, in the order the assemblies are
                    // returned, so same-named types in different namespaces resolve to whichever
                    // assembly comes first.
                    for (int i = 0; i < ts.Length; i++)
                        if (ts[i].Name == simpleName) { found = ts[i]; break; }
                }
            }
            catch { }
            // Misses are cached as null too, so later calls with this name return null at once,
            // even if a matching assembly loads afterwards.
            _types[simpleName] = found;
            return found;
        }

        private static MemberInfo Member(Type t, string name)
        {
            Key k = new Key(t, name, 0);
            MemberInfo m;
            if (_members.TryGetValue(k, out m)) return m;
            if (_miss.Contains(k)) return null;
            try
            {
                m = (MemberInfo)t.GetField(name, BF) ?? t.GetProperty(name, BF);
            }
            catch { m = null; }
            if (m == null) _miss.Add(k); else _members[k] = m;
            return m;
        }

        public static object Get(object o, string name)
        {
            if (o == null) return null;
            try
            {
                MemberInfo m = Member(o.GetType(), name);
                FieldInfo f = m as FieldInfo;
                // Static fields are read with a null target, so an instance can also reach its
                // type's static data through Get.
                if (f != null) return f.GetValue(f.IsStatic ? null : o);
                PropertyInfo p = m as PropertyInfo;
                if (p != null && p.CanRead && p.GetGetMethod(true) != null) return p.GetValue(p.GetGetMethod(true).IsStatic ? null : o);
            }
            catch { }
            return null;
        }

        public static void Set(object o, string name, object v)
        {
            if (o == null) return;
            try
            {
                MemberInfo m = Member(o.GetType(), name);
                FieldInfo f = m as FieldInfo;
                if (f != null) { f.SetValue(f.IsStatic ? null : o, v); return; }
                PropertyInfo p = m as PropertyInfo;
                if (p != null && p.CanWrite && p.GetSetMethod(true) != null) p.SetValue(p.GetSetMethod(true).IsStatic ? null : o, v);
            }
            catch { }
        }

        public static object Static(Type t, string name)
        {
            if (t == null) return null;
            try
            {
                MemberInfo m = Member(t, name);
                FieldInfo f = m as FieldInfo;
                // Instance members found under the name give null here, since there is no object
                // to read them from.
                if (f != null && f.IsStatic) return f.GetValue(null);
                PropertyInfo p = m as PropertyInfo;
                if (p != null && p.GetGetMethod(true) != null && p.GetGetMethod(true).IsStatic) return p.GetValue(null);
            }
            catch { }
            return null;
        }

        public static object Call(object o, string name, params object[] args)
        {
            if (o == null) return null;
            int ac = args != null ? args.Length : 0;
            Type t = o.GetType();
            Key k = new Key(t, name, ac);
            MethodInfo cached;
            if (_methods.TryGetValue(k, out cached))
            {
                try { return cached.Invoke(cached.IsStatic ? null : o, args); } catch { return null; }
            }
            try
            {
                MethodInfo[] ms = t.GetMethods(BF);
                for (int i = 0; i < ms.Length; i++)
                {
                    MethodInfo m = ms[i];
                    // Overloads are matched only by parameter count, not by parameter types.
                    if (m.Name != name || m.GetParameters().Length != ac) continue;
                    try
                    {
                        // If Invoke throws, the next overload with the same count is tried; the
                        // first call that returns is cached under type, name and count, and its
                        // result is returned.
                        object r = m.Invoke(m.IsStatic ? null : o, args);
                        _methods[k] = m;
                        return r;
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        public static bool Bool(object o) { return o is bool && (bool)o; }
    }
}
