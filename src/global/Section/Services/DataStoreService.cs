using Newtonsoft.Json.Linq;

namespace OpenGLBrickPile.global.Section.Services
{
    /// <summary>
    /// Keeps the user's values across restarts: every key in one JSON object, in
    /// UserData/DataStore.json beside the executable.
    /// </summary>
    class DataStoreService
    {
        static string storePath => Path.Combine(Program.exePath, "UserData", "DataStore.json");

        static JObject load()
        {
            return File.Exists(storePath) ? JObject.Parse(File.ReadAllText(storePath)) : new JObject();
        }

        public static void saveKey(string key, object value)
        {
            JObject store = load();
            store[key] = JToken.FromObject(value);
            Directory.CreateDirectory(Path.GetDirectoryName(storePath));
            File.WriteAllText(storePath, store.ToString());
        }

        public static JToken loadKey(string key)
        {
            return load()[key];
        }
    }
}
