/*
 * Turns loosely typed boxed values (numbers, strings, bools) into float, int or bool, and reads
 * keys from an object dictionary with caller-supplied fallbacks. GetFloat hands its work to
 * ToFloat, while GetInt checks the numeric cases itself and does not parse strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DraviDor
{
    /// <summary>
    /// Shared conversion and dictionary extraction utilities.
    /// </summary>
    public static class ConversionHelpers
    {
        /// <summary>
        /// Unknown types and unparsable strings give 0f; strings parse with the invariant culture.
        /// </summary>
        public static float ToFloat(object val)
        {
            if (val is double d) return (float)d;
            if (val is int i) return i;
            if (val is long l) return l;
            if (val is float f) return f;
            if (val is string s && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
                return parsed;
            return 0f;
        }

        public static int ToInt(object val)
        {
            if (val is int i) return i;
            if (val is long l) return (int)l;
            // The cast truncates toward zero, e.g. 2.9 gives 2 and -2.9 gives -2.
            if (val is double d) return (int)d;
            if (val is float f) return (int)f;
            // int.TryParse uses the integer style, so "3.5" fails and the result is 0.
            if (val is string s && int.TryParse(s, out int parsed))
                return parsed;
            return 0;
        }

        public static string GetString(Dictionary<string, object> dict, string key, string defaultValue = null)
        {
            if (dict.TryGetValue(key, out var val) && val is string s) return s;
            return defaultValue;
        }

        public static int GetInt(Dictionary<string, object> dict, string key, int defaultValue = 0)
        {
            if (dict.TryGetValue(key, out var val))
            {
                if (val is int i) return i;
                if (val is long l) return (int)l;
                if (val is double d) return (int)d;
                if (val is float f) return (int)f;
            }
            return defaultValue;
        }

        public static float GetFloat(Dictionary<string, object> dict, string key, float defaultValue = 0f)
        {
            // A present key with an unconvertible value gives 0f, not defaultValue, unlike GetInt
            // and GetString.
            if (dict.TryGetValue(key, out var val))
                return ToFloat(val);
            return defaultValue;
        }

        public static bool GetBool(Dictionary<string, object> dict, string key, bool defaultValue = false)
        {
            if (dict.TryGetValue(key, out var val))
            {
                if (val is bool b) return b;
                // Any string other than a case-insensitive "true" gives false, e.g. "yes", rather
                // than defaultValue.
                if (val is string s) return s.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            return defaultValue;
        }
    }
}
