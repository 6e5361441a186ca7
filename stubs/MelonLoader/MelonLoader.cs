// Stand-in for the MelonLoader API the mods use: MelonMod with its lifecycle callbacks, the
// MelonInfo/MelonGame assembly attributes, Melon<T>, MelonLogger (written to stdout) and
// MelonEnvironment. The host (stubs/Host) plays the loader: it registers each melon and calls it.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using HarmonyLib;

[assembly: InternalsVisibleTo("Host")]

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
            DownloadLink = downloadLink;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public string DownloadLink { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null)
        {
            Developer = developer;
            Name = name;
        }

        public string Developer { get; }
        public string Name { get; }
    }

    public abstract class MelonBase
    {
        public MelonInfoAttribute Info { get; internal set; }
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public Harmony HarmonyInstance { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnApplicationQuit() { }
    }

    public abstract class MelonMod : MelonBase { }

    /// <summary>The registered instance of a melon type.</summary>
    public static class Melon<T> where T : MelonBase
    {
        public static T Instance { get; internal set; }
        public static MelonLogger.Instance Logger => Instance?.LoggerInstance;
    }

    public static class MelonLogger
    {
        /// <summary>
        /// The static Msg, Warning and Error print every line under this one name, while
        /// MelonLoader itself puts the name of the melon whose code made the call in front.
        /// </summary>
        private static readonly Instance Loader = new("MelonLoader");

        public static void Msg(string txt) => Loader.Msg(txt);
        public static void Warning(string txt) => Loader.Warning(txt);
        public static void Error(string txt) => Loader.Error(txt);

        /// <summary>A named logger; every line goes to stdout with the name in front.</summary>
        public class Instance
        {
            private readonly string _name;

            public Instance(string name) { _name = name; }

            /// <summary>
            /// Each line goes only to stdout with the name in front, unlike MelonLoader, which also
            /// stamps the time on it and writes it to its log file.
            /// </summary>
            public void Msg(string txt) => Console.WriteLine($"[{_name}] {txt}");
            public void Msg(object obj) => Msg(obj?.ToString());
            public void Warning(string txt) => Console.WriteLine($"[{_name}] [Warning] {txt}");
            public void Error(string txt) => Console.WriteLine($"[{_name}] [Error] {txt}");
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string GameRootDirectory { get; internal set; } = AppContext.BaseDirectory;
        public static string UserDataDirectory => Path.Combine(GameRootDirectory, "UserData");
        public static string UserLibsDirectory => Path.Combine(GameRootDirectory, "UserLibs");
        public static string ModsDirectory => Path.Combine(GameRootDirectory, "Mods");
    }
}
