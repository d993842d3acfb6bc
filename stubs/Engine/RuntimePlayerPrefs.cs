// Stand-in for Unity's PlayerPrefs: the values are kept in a file under Application.persistentDataPath,
// written on every set, so a restarted app reads them back.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        class Store
        {
            public Dictionary<string, string> s { get; set; } = new Dictionary<string, string>();
            public Dictionary<string, int> i { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> f { get; set; } = new Dictionary<string, float>();
        }

        static Store store;
        static string storePath;
        static System.DateTime storeTime;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        // Reads the file again when the data folder or the file changed since the last read.
        static Store Load()
        {
            string path = FilePath;
            System.DateTime time = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : System.DateTime.MinValue;
            if (store == null || path != storePath || time != storeTime)
            {
                store = time == System.DateTime.MinValue ? new Store() : JsonSerializer.Deserialize<Store>(File.ReadAllText(path));
                storePath = path;
                storeTime = time;
            }
            return store;
        }

        static void Write()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(storePath));
            File.WriteAllText(storePath, JsonSerializer.Serialize(store));
            storeTime = File.GetLastWriteTimeUtc(storePath);
        }

        static void Remove(Store st, string key)
        {
            st.s.Remove(key);
            st.i.Remove(key);
            st.f.Remove(key);
        }

        public static string GetString(string key, string defaultValue)
        {
            return Load().s.TryGetValue(key, out string v) ? v : defaultValue;
        }

        public static int GetInt(string key, int defaultValue)
        {
            return Load().i.TryGetValue(key, out int v) ? v : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            Store st = Load();
            Remove(st, key);
            st.s[key] = value;
            // Unity itself keeps set values in memory and by default writes them to disk only on
            // PlayerPrefs.Save or when the application quits.
            Write();
        }

        public static void SetInt(string key, int value)
        {
            Store st = Load();
            Remove(st, key);
            st.i[key] = value;
            Write();
        }

        public static void SetFloat(string key, float value)
        {
            Store st = Load();
            Remove(st, key);
            st.f[key] = value;
            Write();
        }
    }
}
