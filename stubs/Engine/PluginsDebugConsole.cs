// Stand-in for the IngameDebugConsole plug-in: commands registered with AddCommand run when the user types a
// `console` line (see Player.Actions.cs). The arguments follow the command, split at spaces and read by the
// handler's parameter type; a single string parameter takes the rest of the line as typed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace IngameDebugConsole
{
    public static class DebugLogConsole
    {
        static readonly Dictionary<string, Delegate> s_Commands = new Dictionary<string, Delegate>(StringComparer.OrdinalIgnoreCase);

        public static void AddCommand(string command, string description, Action method) { s_Commands[command] = method; }
        public static void AddCommand<T1>(string command, string description, Action<T1> method) { s_Commands[command] = method; }

        /// <summary>Runs a typed console line. Returns an error, or null once the command ran.</summary>
        internal static string Execute(string line)
        {
            line = line.Trim();
            int sp = line.IndexOf(' ');
            string name = sp < 0 ? line : line.Substring(0, sp);
            string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            Delegate d;
            if (!s_Commands.TryGetValue(name, out d)) return "unknown console command: " + name;

            ParameterInfo[] ps = d.Method.GetParameters();
            string[] words = ps.Length == 1 && ps[0].ParameterType == typeof(string) ? new[] { rest }
                : rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length != ps.Length) return name + " takes " + ps.Length + " argument(s)";
            object[] args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                if (!Parse(words[i], ps[i].ParameterType, out args[i]))
                    return name + ": " + words[i] + " is not a " + ps[i].ParameterType.Name;
            }
            try { d.DynamicInvoke(args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            return null;
        }

        static bool Parse(string s, Type t, out object value)
        {
            value = null;
            if (t == typeof(string)) value = s;
            else if (t == typeof(bool))
            {
                if (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase)) value = true;
                else if (s == "0" || s.Equals("false", StringComparison.OrdinalIgnoreCase)) value = false;
            }
            else if (t == typeof(int))
            {
                int i;
                if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) value = i;
            }
            return value != null;
        }
    }
}
