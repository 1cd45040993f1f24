// Part of the stand-in for the revival API: JSON reading and writing, with helpers to pick
// typed values out of parsed objects (the same shape as the launcher's own Json class).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace EvreBex.StandIn
{
    public static class Json
    {
        private static readonly JavaScriptSerializer Serializer =
            new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024, RecursionLimit = 200 };

        // The top level must be a JSON object; anything else gives null.
        public static Dictionary<string, object> Parse(string text)
            => Serializer.DeserializeObject(text) as Dictionary<string, object>;
        public static string Write(object value) => Serializer.Serialize(value);

        public static string Str(this Dictionary<string, object> d, string key)
            => d != null && d.TryGetValue(key, out var v) && v != null
                ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;

        // A missing key, null or a value that is not a number gives the fallback.
        public static long Long(this Dictionary<string, object> d, string key, long fallback = 0)
        {
            if (d == null || !d.TryGetValue(key, out var v) || v == null) return fallback;
            try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); }
            catch (Exception) { return fallback; }
        }

        public static double Double(this Dictionary<string, object> d, string key, double fallback = 0)
        {
            if (d == null || !d.TryGetValue(key, out var v) || v == null) return fallback;
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
            catch (Exception) { return fallback; }
        }

        // Only a JSON true counts.
        public static bool Bool(this Dictionary<string, object> d, string key)
            => d != null && d.TryGetValue(key, out var v) && v is bool b && b;
        public static bool Has(this Dictionary<string, object> d, string key)
            => d != null && d.ContainsKey(key) && d[key] != null;
        public static Dictionary<string, object> Obj(this Dictionary<string, object> d, string key)
            => d != null && d.TryGetValue(key, out var v) ? v as Dictionary<string, object> : null;
        public static IEnumerable<Dictionary<string, object>> Objs(this Dictionary<string, object> d, string key)
            => d != null && d.TryGetValue(key, out var v) && v is object[] a ? a.OfType<Dictionary<string, object>>()
                                                                              : Enumerable.Empty<Dictionary<string, object>>();
        public static IEnumerable<string> Strs(this Dictionary<string, object> d, string key)
            => d != null && d.TryGetValue(key, out var v) && v is object[] a
                ? a.Where(x => x != null).Select(x => Convert.ToString(x, CultureInfo.InvariantCulture))
                : Enumerable.Empty<string>();
        public static IEnumerable<long> Longs(this Dictionary<string, object> d, string key)
            => d != null && d.TryGetValue(key, out var v) && v is object[] a
                ? a.Where(x => x != null).Select(x => Convert.ToInt64(x, CultureInfo.InvariantCulture))
                : Enumerable.Empty<long>();

        // A deep copy made through the serializer: what the state keeps is never the caller's.
        public static Dictionary<string, object> Copy(Dictionary<string, object> d)
            => d == null ? null : Parse(Write(d));

        // Times travel as ISO 8601 UTC strings.
        public static string Time(DateTime t) => t.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        public static string Time(DateTime? t) => t == null ? null : Time(t.Value);

        // Stamps that the launcher compares as numbers: milliseconds since 1970.
        public static long Stamp(DateTime t) => (long)(t.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
    }
}
