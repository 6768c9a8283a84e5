// Stand-in for Xamarin.Essentials.Preferences: key/value settings kept in a JSON file
// (preferences.json) in the app's data folder (PCLStorage.AppDataFolder).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Unlike Xamarin.Essentials, which uses the platform's settings store (SharedPreferences on
    /// Android), this stub keeps every value as text in one JSON file in the app data folder. It
    /// also has no ContainsKey, Remove, Clear, float or DateTime overloads, and no sharedName
    /// variants.
    /// </summary>
    public static class Preferences
    {
        public const string FileName = "preferences.json";

        private static readonly object Gate = new object();

        /// <summary>Full path of the file the preferences are kept in.</summary>
        public static string FilePath => Path.Combine(PCLStorage.AppDataFolder.Path, FileName);

        public static string Get(string key, string defaultValue) => Read(key, defaultValue, s => s);
        public static bool Get(string key, bool defaultValue) => Read(key, defaultValue, s => bool.Parse(s));
        public static int Get(string key, int defaultValue) => Read(key, defaultValue, s => int.Parse(s, CultureInfo.InvariantCulture));
        public static long Get(string key, long defaultValue) => Read(key, defaultValue, s => long.Parse(s, CultureInfo.InvariantCulture));
        public static double Get(string key, double defaultValue) => Read(key, defaultValue, s => double.Parse(s, CultureInfo.InvariantCulture));

        public static void Set(string key, string value) => Write(key, value);
        public static void Set(string key, bool value) => Write(key, value ? "true" : "false");
        public static void Set(string key, int value) => Write(key, value.ToString(CultureInfo.InvariantCulture));
        public static void Set(string key, long value) => Write(key, value.ToString(CultureInfo.InvariantCulture));
        public static void Set(string key, double value) => Write(key, value.ToString("R", CultureInfo.InvariantCulture));

        private static T Read<T>(string key, T defaultValue, Func<string, T> parse)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            lock (Gate)
            {
                if (!Load().TryGetValue(key, out string text) || text == null)
                {
                    return defaultValue;
                }

                try
                {
                    return parse(text);
                }
                catch (FormatException)
                {
                    return defaultValue;
                }
                catch (OverflowException)
                {
                    return defaultValue;
                }
            }
        }

        private static void Write(string key, string value)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            lock (Gate)
            {
                Dictionary<string, string> values = Load();
                if (value == null)
                {
                    // Setting null removes the key, so Get returns its default again.
                    values.Remove(key);
                }
                else
                {
                    values[key] = value;
                }

                Save(values);
            }
        }

        private static DataContractJsonSerializer Serializer() =>
            new DataContractJsonSerializer(typeof(Dictionary<string, string>),
                new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });

        private static Dictionary<string, string> Load()
        {
            string path = FilePath;
            if (!File.Exists(path))
            {
                return new Dictionary<string, string>();
            }

            using (var stream = File.OpenRead(path))
            {
                if (stream.Length == 0)
                {
                    return new Dictionary<string, string>();
                }

                return (Dictionary<string, string>)Serializer().ReadObject(stream) ?? new Dictionary<string, string>();
            }
        }

        private static void Save(Dictionary<string, string> values)
        {
            string path = FilePath;
            string temp = path + ".tmp";
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write))
            {
                Serializer().WriteObject(stream, values);
            }

            if (File.Exists(path))
            {
                File.Replace(temp, path, null);
            }
            else
            {
                File.Move(temp, path);
            }
        }
    }
}
