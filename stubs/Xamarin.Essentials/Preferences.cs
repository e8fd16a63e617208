// Stand-in for Xamarin.Essentials.Preferences: the values live in preferences.json under the
// LocalApplicationData folder, so that they outlive a restart of the app.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Only string, bool and DateTime overloads exist in this stub, with no sharedName, ContainsKey
    /// or Clear; Xamarin.Essentials also offers int, long, float and double.
    /// </summary>
    public static class Preferences
    {
        static readonly object gate = new object();

        static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "preferences.json");

        static Dictionary<string, string> Load()
        {
            var path = FilePath;
            if (!File.Exists(path))
                return new Dictionary<string, string>();
            var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path), settings) ?? new Dictionary<string, string>();
        }

        static string Read(string key)
        {
            lock (gate)
                return Load().TryGetValue(key, out var value) ? value : null;
        }

        static void Write(string key, string value)
        {
            lock (gate)
            {
                var values = Load();
                if (value == null)
                    values.Remove(key);
                else
                    values[key] = value;
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(values, Formatting.Indented));
            }
        }

        public static string Get(string key, string defaultValue) => Read(key) ?? defaultValue;

        public static bool Get(string key, bool defaultValue) => Read(key) is string s ? bool.Parse(s) : defaultValue;

        public static DateTime Get(string key, DateTime defaultValue) =>
            Read(key) is string s ? DateTime.FromBinary(long.Parse(s, CultureInfo.InvariantCulture)) : defaultValue;

        public static void Set(string key, string value) => Write(key, value);

        public static void Set(string key, bool value) => Write(key, value.ToString());

        public static void Set(string key, DateTime value) => Write(key, value.ToBinary().ToString(CultureInfo.InvariantCulture));

        public static void Remove(string key) => Write(key, null);
    }
}
