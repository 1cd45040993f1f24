/*
 * Wraps one shared JavaScriptSerializer that allows up to 64 MiB of JSON. Its extension lookups
 * turn the serializer's loosely typed output (dictionaries, object arrays, boxed numbers) into
 * typed values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace EvreBex
{
    // JSON reading and writing, with helpers to pick typed values out of parsed objects.
    internal static class Json
    {
        private static readonly JavaScriptSerializer Serializer =
            new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };

        /// <summary>
        /// Throws InvalidCastException when the top-level JSON is not an object.
        /// </summary>
        public static Dictionary<string, object> Parse(string text)
            => (Dictionary<string, object>)Serializer.DeserializeObject(text);
        public static string Write(object value) => Serializer.Serialize(value);

        /// <summary>
        /// Returns null for a null dictionary, a missing key or a JSON null; numbers are formatted
        /// with the invariant culture.
        /// </summary>
        public static string Str(this Dictionary<string, object> d, string key)
            => d != null && d.TryGetValue(key, out var v) && v != null
                ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        /// <summary>
        /// Unlike the other lookups, a missing key throws instead of giving a default.
        /// </summary>
        public static long Long(this Dictionary<string, object> d, string key)
            => Convert.ToInt64(d[key], CultureInfo.InvariantCulture);
        /// <summary>
        /// Only a JSON true counts; the string "true" gives false.
        /// </summary>
        public static bool Bool(this Dictionary<string, object> d, string key)
            => d.TryGetValue(key, out var v) && v is bool b && b;
        public static Dictionary<string, object> Obj(this Dictionary<string, object> d, string key)
            => d.TryGetValue(key, out var v) ? v as Dictionary<string, object> : null;
        /// <summary>
        /// Elements that are not objects are skipped; a missing key or a non-array value gives an
        /// empty sequence.
        /// </summary>
        public static IEnumerable<Dictionary<string, object>> Objs(this Dictionary<string, object> d, string key)
            => d.TryGetValue(key, out var v) && v is object[] a ? a.OfType<Dictionary<string, object>>()
                                                                : Enumerable.Empty<Dictionary<string, object>>();
        /// <summary>
        /// Convert.ToString turns a null element into an empty string.
        /// </summary>
        public static IEnumerable<string> Strs(this Dictionary<string, object> d, string key)
            => d.TryGetValue(key, out var v) && v is object[] a ? a.Select(x => Convert.ToString(x))
                                                                : Enumerable.Empty<string>();
    }
}
