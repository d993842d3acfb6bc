// Stand-in for the user at the screen: the player loop reads the user's actions, one a line, and runs frames
// between them (frames keep running, paced to the wall clock, while it waits for the next line).
//   call Object.Method args   call a public handler of a script on the object, as a button would; or operate a
//                             widget on it: onClick (click), isOn / value (set, raising onValueChanged), text (type)
//   wait seconds              let time pass
//   show Object               print what the object and its active children show, one line each, indented by depth
//   pick path...              answer the open file dialog (pick alone cancels)
//   console line              type a line into the in-game debug console
//   quit                      (also at the end of the input)
// Object is a name (an active object first, else any) or a path Name/Child/#index. Arguments with spaces go in
// double quotes; an object argument is named the same way, and one for a drop handler names the dragged object.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using IngameDebugConsole;
using Leguar.SegmentDisplay;
using SimpleFileBrowser;
using TMPro;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static partial class Player
    {
        /// <summary>Runs the scene with the user's actions from input until quit, Application.Quit or the end of input.</summary>
        public static void Run(TextReader input)
        {
            bool echo = input != Console.In || Console.IsInputRedirected;
            BlockingCollection<string> lines = new BlockingCollection<string>();
            Thread reader = new Thread(() =>
            {
                string l;
                while ((l = input.ReadLine()) != null) lines.Add(l);
                lines.CompleteAdding();
            });
            reader.IsBackground = true;
            reader.Start();

            Wait(0.1f);
            while (!QuitRequested)
            {
                string line;
                if (lines.TryTake(out line))
                {
                    if (echo) Console.WriteLine("> " + line);
                    bool go;
                    try { go = Act(line.Trim()); }
                    catch (Exception e) { Debug.LogException(e); go = true; }
                    if (!go) break;
                    Wait(0.1f);
                }
                else if (lines.IsCompleted) break;
                else Wait(FrameDelta());
            }
        }

        /// <summary>Does one action; false for quit.</summary>
        static bool Act(string line)
        {
            if (line.Length == 0 || line.StartsWith("#")) return true;
            int sp = line.IndexOf(' ');
            string verb = sp < 0 ? line : line.Substring(0, sp);
            string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            string error = null;
            switch (verb)
            {
                case "quit": return false;
                case "call": error = Call(Split(rest)); break;
                case "show": error = Show(rest); break;
                case "console": error = DebugLogConsole.Execute(rest); break;
                case "pick": error = FileBrowser.Answer(Split(rest).ToArray()); break;
                case "wait":
                    float s;
                    if (float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out s)) Wait(s);
                    else error = "wait takes seconds";
                    break;
                default: error = "unknown action " + verb + " (call, wait, show, pick, console, quit)"; break;
            }
            if (error != null) Console.WriteLine("! " + verb + ": " + error);
            return true;
        }

        static List<string> Split(string s)
        {
            List<string> words = new List<string>();
            foreach (Match m in Regex.Matches(s, "\"([^\"]*)\"|(\\S+)"))
                words.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
            return words;
        }

        /// <summary>Name/Child/#index: the first part by name (active objects first), then children by name or index.</summary>
        static GameObject Find(string path)
        {
            string[] parts = path.Split('/');
            GameObject go = GameObject.Find(parts[0]);
            if (go == null)
                foreach (GameObject o in GameObject.AllInOrder())
                    if (o.name == parts[0]) { go = o; break; }
            for (int i = 1; i < parts.Length && go != null; i++)
            {
                Transform t = go.transform;
                int index;
                if (parts[i].StartsWith("#") && int.TryParse(parts[i].Substring(1), out index))
                    go = index >= 0 && index < t.childCount ? t.GetChild(index).gameObject : null;
                else
                {
                    Transform c = t.Find(parts[i]);
                    go = c != null ? c.gameObject : null;
                }
            }
            return go;
        }

        static string Call(List<string> words)
        {
            if (words.Count == 0) return "call Object.Method args";
            int dot = words[0].LastIndexOf('.');
            if (dot <= 0) return "call Object.Method args";
            string path = words[0].Substring(0, dot), member = words[0].Substring(dot + 1);
            GameObject go = Find(path);
            if (go == null) return "no object " + path;
            string[] args = words.GetRange(1, words.Count - 1).ToArray();

            // A handler of one of the object's scripts.
            string error = null;
            foreach (Component c in go.GetComponents<Component>())
            {
                foreach (MethodInfo m in c.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (m.Name != member || m.DeclaringType.Assembly == typeof(Player).Assembly) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length != args.Length) continue;
                    object[] values = Convert(args, ps, out error);
                    if (values == null) continue;
                    try { m.Invoke(c, values); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                    return null;
                }
            }
            if (error != null) return error;

            // A widget: its event, or a value the user sets.
            foreach (Selectable w in go.GetComponents<Selectable>())
            {
                PropertyInfo p = w.GetType().GetProperty(member);
                FieldInfo f = w.GetType().GetField(member);
                if (p == null && f == null) continue;
                if (!go.activeInHierarchy || !Interactable(w)) return path + " is not interactable";
                object value = p != null ? p.GetValue(w) : f.GetValue(w);
                if (value is UnityEventBase)
                {
                    MethodInfo invoke = value.GetType().GetMethod("Invoke");
                    object[] values = Convert(args, invoke.GetParameters(), out error);
                    if (values == null) return error ?? member + " takes " + invoke.GetParameters().Length + " argument(s)";
                    try { ((UnityEventBase)value).Fire(values); }
                    catch (Exception e) { Debug.LogException(e); }
                    return null;
                }
                if (p == null || !p.CanWrite || args.Length != 1) return member + " cannot be set";
                if (w is TMP_InputField && member == "text") { ((TMP_InputField)w).Type(args[0]); return null; }
                object[] v = Convert(args, new[] { p.SetMethod.GetParameters()[0] }, out error);
                if (v == null) return error;
                try { p.SetValue(w, v[0]); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                return null;
            }
            return path + " has no handler or widget member " + member + " taking " + args.Length + " argument(s)";
        }

        static object[] Convert(string[] args, ParameterInfo[] ps, out string error)
        {
            error = null;
            if (args.Length != ps.Length) return null;
            object[] values = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                Type t = ps[i].ParameterType;
                string s = args[i];
                try
                {
                    if (t == typeof(string)) values[i] = s;
                    else if (t == typeof(bool)) values[i] = s == "1" || (s != "0" && bool.Parse(s));
                    else if (t.IsEnum) values[i] = Enum.Parse(t, s, true);
                    else if (t.IsPrimitive) values[i] = System.Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
                    else if (t == typeof(GameObject) || typeof(Component).IsAssignableFrom(t) || t == typeof(PointerEventData))
                    {
                        GameObject go = Find(s);
                        if (go == null) { error = "no object " + s; return null; }
                        if (t == typeof(GameObject)) values[i] = go;
                        else if (t == typeof(PointerEventData)) values[i] = new PointerEventData { pointerDrag = go, position = go.transform.position };
                        else if ((values[i] = go.GetComponent(t)) == null) { error = s + " has no " + t.Name; return null; }
                    }
                    else { error = "cannot give a " + t.Name; return null; }
                }
                catch (Exception) { error = s + " is not a " + t.Name; return null; }
            }
            return values;
        }

        /// <summary>The widget and every canvas group above it let the user operate it.</summary>
        static bool Interactable(Selectable w)
        {
            if (!w.interactable) return false;
            for (Transform t = w.transform; t != null; t = t.parent)
                foreach (CanvasGroup g in t.gameObject.GetComponents<CanvasGroup>())
                    if (!g.interactable) return false;
            return true;
        }

        static string Show(string path)
        {
            GameObject go = Find(path);
            if (go == null) return "no object " + path;
            StringBuilder sb = new StringBuilder();
            ShowTree(go, 0, sb);
            Console.Write(sb.ToString());
            return null;
        }

        static void ShowTree(GameObject go, int depth, StringBuilder sb)
        {
            sb.Append(' ', depth * 2).Append(go.name);
            if (!go.activeInHierarchy)
            {
                sb.Append("  inactive\n");
                return;
            }
            foreach (Component c in go.GetComponents<Component>())
            {
                string s = Shows(c);
                if (s != null) sb.Append("  ").Append(s);
            }
            sb.Append('\n');
            foreach (Transform child in go.transform.m_Children)
                if (child.gameObject.activeSelf) ShowTree(child.gameObject, depth + 1, sb);
        }

        /// <summary>What one component shows, or null.</summary>
        static string Shows(Component c)
        {
            if (c is Text) return Quote(((Text)c).text) + Colour(((Text)c).color);
            if (c is TMP_Text) return Quote(((TMP_Text)c).text) + Colour(((TMP_Text)c).color);
            if (c is TMP_InputField) return "input " + Quote(((TMP_InputField)c).text) + Enabled((Selectable)c);
            if (c is Toggle) return (((Toggle)c).isOn ? "[x]" : "[ ]") + Enabled((Selectable)c);
            if (c is TMP_Dropdown) return "dropdown " + Quote(((TMP_Dropdown)c).captionText) + Enabled((Selectable)c);
            if (c is Slider) return "slider " + ((Slider)c).value.ToString("0.00", CultureInfo.InvariantCulture) + Enabled((Selectable)c);
            if (c is Selectable) return "button" + Enabled((Selectable)c);
            if (c is SegmentDisplay) return "display " + Quote(((SegmentDisplay)c).shown);
            if (c is CanvasGroup && ((CanvasGroup)c).alpha != 1f)
                return "alpha " + ((CanvasGroup)c).alpha.ToString("0.##", CultureInfo.InvariantCulture);
            if (c is Animator) return ((Animator)c).m_True.Count > 0 ? string.Join(" ", ((Animator)c).m_True) : null;
            return null;
        }

        static string Enabled(Selectable w) { return Interactable(w) ? "" : " disabled"; }

        // Rich-text tags are not shown, only the text between them.
        static string Quote(string s)
        {
            s = Regex.Replace(s ?? "", "<[^<>]*>", "");
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";
        }

        static string Colour(Color c)
        {
            if (c == Color.white) return "";
            Color32 k = c;
            return " #" + k.r.ToString("X2") + k.g.ToString("X2") + k.b.ToString("X2") + (k.a != 255 ? k.a.ToString("X2") : "");
        }
    }
}
