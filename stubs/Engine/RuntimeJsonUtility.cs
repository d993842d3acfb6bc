// Stand-in for Unity's JsonUtility: reflection over the public (and [SerializeField]) instance fields of
// the object, nested [Serializable] classes, structs, arrays and lists. Object references are left out.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return string.Empty;
            using (MemoryStream ms = new MemoryStream())
            {
                using (Utf8JsonWriter w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4 }))
                    WriteObject(w, obj);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default(T);
            // T may be an array, a List or a primitive here. Unity's FromJson accepts only JSON
            // for an object type and throws an ArgumentException for anything else.
            using (JsonDocument doc = JsonDocument.Parse(json))
                return (T)ReadValue(doc.RootElement, typeof(T));
        }

        // The form for ScriptableObjects and MonoBehaviours, which are created by the engine, not by the text.
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            using (JsonDocument doc = JsonDocument.Parse(json))
                Fill(doc.RootElement, objectToOverwrite);
        }

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                if (!f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
                if (Skipped(f.FieldType)) continue;
                yield return f;
            }
        }

        // Object references, delegates and classes without [Serializable] are not written.
        static bool Skipped(Type t)
        {
            if (typeof(Object).IsAssignableFrom(t) || typeof(Delegate).IsAssignableFrom(t)) return true;
            Type e = ElementType(t);
            if (e != null) return Skipped(e);
            return t.IsClass && t != typeof(string) && !t.IsDefined(typeof(SerializableAttribute), false);
        }

        static Type ElementType(Type t)
        {
            if (t.IsArray) return t.GetElementType();
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return t.GetGenericArguments()[0];
            return null;
        }

        /// <summary>
        /// Fields come from the value's runtime type, so a subclass stored in a field also writes
        /// its extra fields. Unity serializes such a field by its declared type.
        /// </summary>
        static void WriteObject(Utf8JsonWriter w, object obj)
        {
            w.WriteStartObject();
            foreach (FieldInfo f in Fields(obj.GetType()))
            {
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(obj), f.FieldType);
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object v, Type t)
        {
            if (t == typeof(string)) w.WriteStringValue((string)v ?? string.Empty);
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)v);
            else if (t == typeof(float)) w.WriteNumberValue((float)v);
            else if (t == typeof(double)) w.WriteNumberValue((double)v);
            else if (t.IsEnum) w.WriteNumberValue(Convert.ToInt64(v));
            else if (t.IsPrimitive) w.WriteNumberValue(Convert.ToInt64(v));
            else if (ElementType(t) != null)
            {
                w.WriteStartArray();
                if (v != null)
                    foreach (object item in (IEnumerable)v) WriteValue(w, item, ElementType(t));
                w.WriteEndArray();
            }
            else WriteObject(w, v ?? Activator.CreateInstance(t, true));
        }

        static object ReadValue(JsonElement e, Type t)
        {
            if (t == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText();
            if (t == typeof(bool)) return e.ValueKind == JsonValueKind.True || (e.ValueKind == JsonValueKind.Number && e.GetDouble() != 0);
            if (t.IsEnum) return e.ValueKind == JsonValueKind.String ? Enum.Parse(t, e.GetString(), true) : Enum.ToObject(t, e.GetInt64());
            if (t.IsPrimitive)
            {
                double d = e.ValueKind == JsonValueKind.String ? double.Parse(e.GetString(), CultureInfo.InvariantCulture) : e.GetDouble();
                return Convert.ChangeType(t == typeof(float) || t == typeof(double) ? d : Math.Truncate(d), t, CultureInfo.InvariantCulture);
            }
            Type et = ElementType(t);
            if (et != null)
            {
                IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(et));
                if (e.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement item in e.EnumerateArray()) list.Add(ReadValue(item, et));
                if (!t.IsArray) return list;
                Array arr = Array.CreateInstance(et, list.Count);
                list.CopyTo(arr, 0);
                return arr;
            }
            // Fields missing from the text keep the values the class starts with.
            object obj = Activator.CreateInstance(t, true);
            if (e.ValueKind == JsonValueKind.Object) Fill(e, obj);
            return obj;
        }

        static void Fill(JsonElement e, object obj)
        {
            foreach (FieldInfo f in Fields(obj.GetType()))
            {
                if (e.TryGetProperty(f.Name, out JsonElement fe))
                    f.SetValue(obj, ReadValue(fe, f.FieldType));
            }
        }
    }
}
