// Stand-in for the engine's Instantiate of a GameObject: a deep copy of the hierarchy and its components.
// Fields are copied (all but [NonSerialized] ones). References to objects inside the original hierarchy point at
// their clones; [Serializable] member objects, lists and arrays are copied deeply, and a delegate whose target is
// an original is bound to the clone, so a listener on a template row calls the new row.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

// [Serializable]/[NonSerialized] are read here as the engine reads them, not for formatter serialization.
#pragma warning disable SYSLIB0050

namespace UnityEngine
{
    internal static class SceneCloner
    {
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> s_Deep = new Dictionary<Type, bool>();

        public static GameObject Clone(GameObject src, Transform parent, Dictionary<object, object> map)
        {
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = Structure(src, map, pairs);
            root.name = src.name + "(Clone)";
            foreach (var p in pairs) CopyFields(p.Key, p.Value, map, true);

            Transform t = root.transform;
            if (parent != null) t.SetParent(parent, false);
            else
            {
                t.position = src.transform.position;
                t.rotation = src.transform.rotation;
            }
            foreach (Behaviour b in root.GetComponentsInChildren<Behaviour>(true)) Player.Added(b);
            return root;
        }

        static GameObject Structure(GameObject src, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(src.name);
            if (!src.activeSelf) go.SetActive(false);
            Type tt = src.transform.GetType();
            if (tt != typeof(Transform)) go.ReplaceTransform((Transform)Activator.CreateInstance(tt, true));
            map[src] = go;
            foreach (Component c in src.m_Components)
            {
                Component copy;
                if (c is Transform) copy = go.transform;
                else
                {
                    copy = (Component)Activator.CreateInstance(c.GetType(), true);
                    copy.m_GameObject = go;
                    go.m_Components.Add(copy);
                }
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (Transform child in src.transform.m_Children)
            {
                GameObject cc = Structure(child.gameObject, map, pairs);
                cc.transform.m_Parent = go.transform;
                go.transform.m_Children.Add(cc.transform);
            }
            return go;
        }

        static FieldInfo[] Fields(Type type)
        {
            FieldInfo[] fields;
            if (s_Fields.TryGetValue(type, out fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    list.Add(f);
            fields = list.ToArray();
            s_Fields[type] = fields;
            return fields;
        }

        // Components skip [NonSerialized] fields (they keep what their constructor set); plain member objects copy them as they are.
        static void CopyFields(object src, object dst, Dictionary<object, object> map, bool skipNonSerialized)
        {
            // Every instance field is copied, private ones included. Unity copies only serialized
            // fields (public or [SerializeField]), so there a private field without the attribute
            // keeps its initializer.
            foreach (FieldInfo f in Fields(src.GetType()))
            {
                bool nonSerialized = f.IsNotSerialized;
                if (nonSerialized && skipNonSerialized) continue;
                object v = f.GetValue(src);
                f.SetValue(dst, nonSerialized ? v : Copy(v, map));
            }
        }

        static object Copy(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal) return v;
            if (t.IsValueType)
            {
                if (!NeedsDeep(t)) return v;
                CopyFields(v, v, map, false); // v is a fresh box
                return v;
            }
            object done;
            if (map.TryGetValue(v, out done)) return done;
            if (v is Object || v is MemberInfo) return v;
            // Unity does not serialize delegate fields, so its clone keeps their initial value.
            // This stub copies them and rebinds their targets.
            if (v is Delegate) return Rebind((Delegate)v, map);
            if (v is Array)
            {
                var a = (Array)v;
                if (a.Rank != 1) return a.Clone();
                Array copy = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = copy;
                for (int i = 0; i < a.Length; i++) copy.SetValue(Copy(a.GetValue(i), map), i);
                return copy;
            }
            if (t.IsSerializable)
            {
                object copy = RuntimeHelpers.GetUninitializedObject(t);
                map[v] = copy;
                CopyFields(v, copy, map, false);
                return copy;
            }
            return v;
        }

        static bool NeedsDeep(Type t)
        {
            bool deep;
            if (s_Deep.TryGetValue(t, out deep)) return deep;
            s_Deep[t] = false;
            foreach (FieldInfo f in Fields(t))
            {
                Type ft = f.FieldType;
                if (!(ft.IsPrimitive || ft.IsEnum || (ft.IsValueType && !NeedsDeep(ft)))) { deep = true; break; }
            }
            s_Deep[t] = deep;
            return deep;
        }

        static Delegate Rebind(Delegate d, Dictionary<object, object> map)
        {
            Delegate[] list = d.GetInvocationList();
            if (list.Length > 1)
            {
                Delegate result = null;
                foreach (Delegate part in list) result = Delegate.Combine(result, Rebind(part, map));
                return result;
            }
            object target;
            if (d.Target != null && map.TryGetValue(d.Target, out target))
                return Delegate.CreateDelegate(d.GetType(), target, d.Method);
            return d;
        }
    }
}
