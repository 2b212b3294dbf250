/*
 * Builds a thread-safe, cumulative store of controller objects from parsed JSON objectList
 * payloads. Ingest walks each item and its nested "changes" recursively, stores scalar params as
 * strings, and reports whether anything changed. Readers get cloned objects from Snapshot or
 * single values from GetParam, all under one lock.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TorvaNex
{
    // One thing on the controller (light, valve, spa, system object...), with its raw
    // detail exactly as IntelliCenter sent it - key names stay the controller's own.
    internal sealed class IcObject
    {
        public string Name;
        /// <summary>
        /// Keys compare ordinally, so they are case-sensitive, and each value is a string produced
        /// by ValueText.
        /// </summary>
        public Dictionary<string, string> P = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// A missing key and a null value both read as "", so callers never get null.
        /// </summary>
        public string Get(string key) { string v; return P.TryGetValue(key, out v) && v != null ? v : ""; }
        public string Type { get { return Get("OBJTYP"); } }
        public string SubType { get { return Get("SUBTYP"); } }
        /// <summary>
        /// Falls back to objnam when SNAME is missing or empty.
        /// </summary>
        public string DisplayName { get { string s = Get("SNAME"); return s.Length > 0 ? s : Name; } }
        public bool IsOn { get { return String.Equals(Get("STATUS"), "ON", StringComparison.OrdinalIgnoreCase); } }

        public IcObject Clone()
        {
            IcObject c = new IcObject();
            c.Name = Name;
            // Copies the dictionary so callers of a snapshot cannot change the model's own
            // objects.
            foreach (KeyValuePair<string, string> kv in P) c.P[kv.Key] = kv.Value;
            return c;
        }
    }

    // Everything IntelliCenter has reported so far, merged cumulatively; nested
    // "changes" arrays are merged as well.
    internal sealed class IcModel
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, IcObject> _objects = new Dictionary<string, IcObject>(StringComparer.Ordinal);

        // Merges one objectList message's payload; returns true if anything changed.
        // forcedType pins OBJTYP.
        public bool Ingest(object objectList, string forcedType = null)
        {
            List<object> items = MiniJson.AsArray(objectList);
            if (items == null) return false;
            bool changed = false;
            lock (_lock)
                foreach (object o in items)
                    changed |= IngestOne(o, forcedType);
            return changed;
        }

        private bool IngestOne(object item, string forcedType)
        {
            bool changed = false;
            string name = MiniJson.GetString(item, "objnam");
            object ps = MiniJson.Get(item, "params");
            // Items without objnam or without an object params store nothing, but their "changes"
            // are still walked below.
            if (!String.IsNullOrEmpty(name) && MiniJson.AsObject(ps) != null)
            {
                IcObject o;
                if (!_objects.TryGetValue(name, out o))
                {
                    // A newly seen name counts as a change even when none of its params can be
                    // stored.
                    o = new IcObject(); o.Name = name; _objects[name] = o;
                    changed = true;
                }
                // An OBJTYP inside the params is skipped while a type is forced, so it stays pinned.
                if (forcedType != null && (!o.P.ContainsKey("OBJTYP") || o.P["OBJTYP"] != forcedType))
                { o.P["OBJTYP"] = forcedType; changed = true; }
                foreach (KeyValuePair<string, object> kv in MiniJson.AsObject(ps))
                {
                    // OBJLIST is never stored.
                    if (kv.Key == "OBJLIST" || (forcedType != null && kv.Key == "OBJTYP")) continue;
                    string vs = ValueText(kv.Value);
                    // Non-scalar values are skipped, as is a value equal to its own key:
                    // {"SNAME":"SNAME"} leaves any stored SNAME untouched.
                    if (vs == null || vs == kv.Key) continue;
                    string cur;
                    if (!o.P.TryGetValue(kv.Key, out cur) || cur != vs) { o.P[kv.Key] = vs; changed = true; }
                }
            }
            List<object> ch = MiniJson.GetArray(item, "changes");
            if (ch != null)
                foreach (object c in ch)
                    changed |= IngestOne(c, forcedType);
            return changed;
        }

        // JSON scalars back to string form; arrays and nested objects give null.
        private static string ValueText(object v)
        {
            if (v == null) return null;
            string s = v as string;
            if (s != null) return s;
            // Invariant culture keeps 1.5 as "1.5" under any thread culture.
            if (v is double) return ((double)v).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Gives lowercase "true"/"false", unlike bool.ToString.
            if (v is bool) return (bool)v ? "true" : "false";
            return null;
        }

        public List<IcObject> Snapshot()
        {
            lock (_lock)
            {
                List<IcObject> l = new List<IcObject>();
                foreach (IcObject o in _objects.Values) l.Add(o.Clone());
                return l;
            }
        }

        public int Count { get { lock (_lock) return _objects.Count; } }

        public string GetParam(string objnam, string key)
        {
            lock (_lock)
            {
                IcObject o;
                // An unknown objnam yields "", the same as a missing key.
                return _objects.TryGetValue(objnam, out o) ? o.Get(key) : "";
            }
        }
    }
}
