// Stand-in for MelonLoader, the mod loader: mod base class, console logging and TOML-backed preferences.
using System;
using System.Collections.Generic;
using System.IO;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author) { SystemType = type; }

        // The mod's class, which the loader creates
        public Type SystemType { get; }
    }

    public abstract class MelonMod
    {
        protected MelonMod()
        {
            var name = GetType().Assembly.GetName().Name;
            LoggerInstance = new MelonLogger.Instance(name);
            HarmonyInstance = new HarmonyLib.Harmony(name);
        }

        public MelonLogger.Instance LoggerInstance { get; }
        public HarmonyLib.Harmony HarmonyInstance { get; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
    }

    public static class MelonLogger
    {
        /// <summary>
        /// Prints only to the console, with a plain text tag for warnings and errors; the real
        /// MelonLogger also writes each line to its log file with a timestamp and colours.
        /// </summary>
        public static void Msg(string text) { Console.WriteLine(text); }
        public static void Warning(string text) { Console.WriteLine("[Warning] " + text); }
        public static void Error(string text) { Console.WriteLine("[Error] " + text); }

        public class Instance
        {
            private readonly string _prefix;

            public Instance(string name) { _prefix = "[" + name + "] "; }

            public void Msg(string text) { MelonLogger.Msg(_prefix + text); }
            public void Warning(string text) { MelonLogger.Warning(_prefix + text); }
            public void Error(string text) { MelonLogger.Error(_prefix + text); }
        }
    }

    public static class MelonPreferences
    {
        private const string FilePath = "UserData/MelonPreferences.cfg";
        private static readonly Dictionary<string, MelonPreferences_Category> _categories = new Dictionary<string, MelonPreferences_Category>();

        public static MelonPreferences_Category CreateCategory(string name)
        {
            var saved = File.Exists(FilePath) ? TomlParser.ParseFile(FilePath) : null;
            var category = new MelonPreferences_Category(saved != null && saved.ContainsKey(name) ? saved.GetSubTable(name) : null);
            _categories[name] = category;
            return category;
        }

        public static void Save()
        {
            var document = TomlDocument.CreateEmpty();
            foreach (var category in _categories)
            {
                var table = new TomlTable();
                foreach (var entry in category.Value.Entries) table.PutValue(entry.Key, entry.Value());
                document.PutValue(category.Key, table);
            }
            Directory.CreateDirectory("UserData");
            File.WriteAllText(FilePath, document.SerializedValue);
        }
    }

    public class MelonPreferences_Category
    {
        private readonly TomlTable _saved;

        internal MelonPreferences_Category(TomlTable saved) { _saved = saved; }

        internal Dictionary<string, Func<TomlValue>> Entries { get; } = new Dictionary<string, Func<TomlValue>>();

        // Starts from the saved value, else from the default
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue)
        {
            var entry = new MelonPreferences_Entry<T> { Value = defaultValue };
            if (_saved != null && _saved.TryGetValue(identifier, out var value)) entry.Value = TomletMain.To<T>(value);
            Entries[identifier] = () => TomletMain.ValueFrom(entry.Value);
            return entry;
        }
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }
}
