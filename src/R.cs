/*
 * These helpers read a field or property, or call a parameterless method, by name on any object.
 * They return null when the object is null, the member is missing or the call throws. Field and
 * property lookups are cached per pair of runtime type and name, and missing members are cached
 * too.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace HostToolkit
{
    // 反射小工具
    internal static class R
    {
        /// <summary>
        /// The flags match public and non-public members, both instance and static.
        /// </summary>
        private const BindingFlags BF = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        private static readonly Dictionary<(Type, string), MemberInfo> _m = new Dictionary<(Type, string), MemberInfo>();

        static MemberInfo Find(Type t, string name)
        {
            var key = (t, name);
            if (_m.TryGetValue(key, out var mi)) return mi;
            // When a field and a property share a name, the field wins. A null result is cached as
            // well, so a missing member is only searched for once per type.
            mi = (MemberInfo)t.GetField(name, BF) ?? t.GetProperty(name, BF);
            _m[key] = mi;
            return mi;
        }

        public static object Get(object o, string name)
        {
            if (o == null) return null;
            try
            {
                var mi = Find(o.GetType(), name);
                // A static field is read with a null target, so the object is only used to find
                // its type.
                if (mi is FieldInfo f) return f.GetValue(f.IsStatic ? null : o);
                // A write-only property yields null rather than throwing.
                if (mi is PropertyInfo p) return p.CanRead ? p.GetValue(o) : null;
            }
            catch { }
            return null;
        }

        public static object Call(object o, string name)
        {
            if (o == null) return null;
            try
            {
                var t = o.GetType();
                // Only the overload with no parameters matches. Unlike Find, this lookup is not
                // cached.
                var m = t.GetMethod(name, BF, null, Type.EmptyTypes, null);
                return m?.Invoke(o, null);
            }
            catch { return null; }
        }

        /// <summary>
        /// A null or empty name becomes "?". Otherwise every "(Clone)" is removed and the ends are
        /// trimmed, so "Gun(Clone) " becomes "Gun".
        /// </summary>
        public static string Clean(string name) => string.IsNullOrEmpty(name) ? "?" : name.Replace("(Clone)", "").Trim();
    }
}
