// Stand-in for MelonLoader, the mod loader that hosts the mod in the game: the mod base and its info attribute,
// the logger (to the console), preferences a user can change (read from the user's file as entries are made), the
// scene-loaded event and frame-stepped coroutines. The example program plays the loader's part and calls these.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        { SystemType = type; Name = name; Version = version; Author = author; }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    public abstract class MelonBase
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }

        /// <summary>What the loader does for a mod assembly: reads its MelonInfo, makes the mod, names its
        /// logger and initialises it.</summary>
        public static MelonMod Load(System.Reflection.Assembly asm)
        {
            var info = (MelonInfoAttribute)Attribute.GetCustomAttribute(asm, typeof(MelonInfoAttribute));
            if (info == null) throw new InvalidOperationException(asm.GetName().Name + " has no MelonInfo");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            MelonLogger.Msg("Loading " + info.Name + " v" + info.Version + " by " + info.Author);
            mod.OnInitializeMelon();
            return mod;
        }
    }

    public abstract class MelonMod : MelonBase { }

    public static class MelonLogger
    {
        /// <summary>Where log lines go; the console unless the host says otherwise.</summary>
        public static Action<string> Sink = Console.WriteLine;

        public static void Msg(string text) { Sink("[MelonLoader] " + text); }
        public static void Warning(string text) { Sink("[MelonLoader] [WARNING] " + text); }
        public static void Error(string text) { Sink("[MelonLoader] [ERROR] " + text); }

        public class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string text) { Sink("[" + _name + "] " + text); }
            public void Warning(string text) { Sink("[" + _name + "] [WARNING] " + text); }
            public void Error(string text) { Sink("[" + _name + "] [ERROR] " + text); }
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public string DisplayName { get; internal set; }
        public string Description { get; internal set; }
        public MelonPreferences_Category Category { get; internal set; }
        public abstract object BoxedValue { get; set; }
        public abstract Type GetReflectedType();
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        public T DefaultValue { get; internal set; }
        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
        public override Type GetReflectedType() { return typeof(T); }
    }

    public class MelonPreferences_Category
    {
        public string Identifier { get; internal set; }
        public string DisplayName { get; internal set; }
        public List<MelonPreferences_Entry> Entries { get; } = new List<MelonPreferences_Entry>();

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            if (GetEntry(identifier) is MelonPreferences_Entry<T> had) return had;
            var e = new MelonPreferences_Entry<T> { Identifier = identifier, DisplayName = display_name ?? identifier,
                Description = description, Category = this, Value = default_value, DefaultValue = default_value };
            if (MelonPreferences.TryRead(MelonPreferences.FromFile(Identifier, identifier), typeof(T), out object v)) e.Value = (T)v;
            Entries.Add(e);
            return e;
        }

        public MelonPreferences_Entry GetEntry(string identifier)
        {
            return Entries.Find(e => string.Equals(e.Identifier, identifier, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class MelonPreferences
    {
        public static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();

        public static MelonPreferences_Category GetCategory(string identifier)
        {
            return Categories.Find(c => string.Equals(c.Identifier, identifier, StringComparison.OrdinalIgnoreCase));
        }

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            var c = GetCategory(identifier);
            if (c != null) return c;
            c = new MelonPreferences_Category { Identifier = identifier, DisplayName = display_name ?? identifier };
            Categories.Add(c);
            return c;
        }

        /// <summary>Sets an entry (in any category) from its text, as a user editing the file would; false when
        /// there is no such entry or the text doesn't read as its type.</summary>
        public static bool SetFromText(string identifier, string text)
        {
            foreach (var c in Categories)
            {
                var e = c.GetEntry(identifier);
                if (e == null) continue;
                if (!TryRead(text, e.GetReflectedType(), out object v)) return false;
                e.BoxedValue = v;
                return true;
            }
            return false;
        }

        internal static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            if (text == null) return false;
            try { value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture); return true; }
            catch (Exception) { return false; }
        }

        // The user's file, UserData/MelonPreferences.cfg under the folder the game is started in, read once.
        private static readonly Lazy<string[]> FileLines = new Lazy<string[]>(() =>
        {
            string path = Path.Combine(Environment.CurrentDirectory, "UserData", "MelonPreferences.cfg");
            return File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>();
        });

        /// <summary>An entry's text in the user's file: "[Category]" lines, then "Entry = value" lines, strings in
        /// double quotes. Null when absent.</summary>
        internal static string FromFile(string category, string entry)
        {
            string at = null;
            foreach (string line in FileLines.Value)
            {
                string l = line.Trim();
                int eq = l.IndexOf('=');
                if (l.StartsWith("[") && l.EndsWith("]")) at = l.Substring(1, l.Length - 2).Trim();
                else if (eq > 0 && string.Equals(at, category, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(l.Substring(0, eq).Trim(), entry, StringComparison.OrdinalIgnoreCase))
                {
                    string v = l.Substring(eq + 1).Trim();
                    return v.Length >= 2 && v[0] == '"' && v[v.Length - 1] == '"' ? v.Substring(1, v.Length - 2) : v;
                }
            }
            return null;
        }
    }

    public delegate void LemonAction<T1, T2>(T1 a, T2 b);

    public class MelonEvent<T1, T2>
    {
        private readonly List<LemonAction<T1, T2>> _subs = new List<LemonAction<T1, T2>>();
        public void Subscribe(LemonAction<T1, T2> action, int priority = 0, bool unsubscribeOnFirstInvocation = false) { _subs.Add(action); }
        public void Invoke(T1 a, T2 b) { foreach (var s in _subs.ToArray()) s(a, b); }
    }

    public static class MelonEvents
    {
        public static readonly MelonEvent<int, string> OnSceneWasLoaded = new MelonEvent<int, string>();
    }

    /// <summary>Coroutines the host steps once a frame: each yield waits one frame.</summary>
    public static class MelonCoroutines
    {
        private static readonly List<IEnumerator> Running = new List<IEnumerator>();

        public static object Start(IEnumerator routine)
        {
            if (routine != null) Running.Add(routine);
            return routine;
        }

        /// <summary>Advances each running coroutine by one step; the host calls it once a frame.</summary>
        public static void Process()
        {
            foreach (var r in Running.ToArray())
            {
                bool more;
                try { more = r.MoveNext(); }
                catch (Exception e) { MelonLogger.Error("Coroutine: " + e); more = false; }
                if (!more) Running.Remove(r);
            }
        }
    }
}
