// Stands in for MelonLoader here; it is not MelonLoader. The host registers and starts the melons;
// the logger prints to standard output; preferences are kept for real as TOML in
// UserData/MelonPreferences.cfg.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader.Utils;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    public abstract class MelonBase
    {
        /// <summary>Every loaded melon, in load order; the host adds each.</summary>
        public static readonly List<MelonBase> RegisteredMelons = new();
        public MelonInfoAttribute Info { get; set; }
        public MelonLogger.Instance LoggerInstance { get; set; }
    }

    public abstract class MelonMod : MelonBase
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer, string name) { }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            readonly string name;
            public Instance(string name) { this.name = name; }
            public void Msg(string s) => Console.WriteLine($"[{name}] {s}");
            public void Error(string s) => Console.WriteLine($"[{name}] [ERROR] {s}");
        }
    }

    public static class MelonPreferences
    {
        internal static readonly List<MelonPreferences_Category> Categories = new();
        internal static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        /// <summary>A category made a second time gives back the first.</summary>
        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            var c = Categories.FirstOrDefault(x => x.Identifier == identifier);
            if (c == null) Categories.Add(c = new MelonPreferences_Category(identifier));
            return c;
        }

        internal static TomlDocument Read()
            => File.Exists(FilePath) ? new TomlParser().Parse(File.ReadAllText(FilePath)) : TomlDocument.CreateEmpty();
    }

    public class MelonPreferences_Category
    {
        public string Identifier { get; }
        internal readonly List<MelonPreferences_Entry> Entries = new();
        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }

        /// <summary>Starts from the file's value where the file has one; an entry made a second time gives back the first.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string description = null)
        {
            if (Entries.FirstOrDefault(e => e.Identifier == identifier) is MelonPreferences_Entry<T> old) return old;
            var e = new MelonPreferences_Entry<T> { Identifier = identifier, Description = description, Value = default_value };
            var doc = MelonPreferences.Read();
            if (doc.ContainsKey(Identifier) && doc.GetSubTable(Identifier).TryGetValue(identifier, out var v))
                e.Value = TomletMain.To<T>(v);
            Entries.Add(e);
            return e;
        }

        /// <summary>Writes every entry of every category, one table each.</summary>
        public void SaveToFile(bool printmsg = true)
        {
            var doc = TomlDocument.CreateEmpty();
            foreach (var c in MelonPreferences.Categories)
            {
                var t = new TomlTable { ForceNoInline = true };
                foreach (var e in c.Entries)
                {
                    // Through decimal, so 0.1f is written as 0.1.
                    object v = e.Boxed is float f ? (double)(decimal)f : e.Boxed;
                    var tv = TomletMain.ValueFrom(v.GetType(), v);
                    tv.Comments.PrecedingComment = e.Description;
                    t.PutValue(e.Identifier, tv);
                }
                doc.PutValue(c.Identifier, t);
            }
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            File.WriteAllText(MelonPreferences.FilePath, doc.SerializedValue);
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public string Description { get; internal set; }
        internal abstract object Boxed { get; }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        internal override object Boxed => Value;
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>The folder "UserData" beside the running program, unless the host sets another.</summary>
        public static string UserDataDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "UserData");
    }
}
