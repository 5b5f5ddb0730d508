// Stand-in for MelonLoader, the mod loader that hosts this mod inside the game: only the members the
// mod calls, plus the loader's own step of starting a mod assembly.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public readonly Type SystemType;
        public MelonInfoAttribute(Type type, string name, string version, string author)
            => SystemType = type;
    }

    public static class MelonLogger
    {
        /// <summary>A mod's logger; the stand-in writes each line to the console.</summary>
        public class Instance
        {
            public void Msg(object message) => Console.WriteLine($"[log] {message}");
            public void Warning(object message) => Console.WriteLine($"[warning] {message}");
            public void Error(object message) => Console.WriteLine($"[error] {message}");
        }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; } = new();
        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnDeinitializeMelon() { }
    }

    /// <summary>The loader's step: create the assembly's mod, apply its Harmony patches once per process, initialize it.</summary>
    public static class Loader
    {
        private static readonly HashSet<Assembly> patched = new();

        public static MelonMod Load(Assembly assembly)
        {
            var mod = (MelonMod)Activator.CreateInstance(assembly.GetCustomAttribute<MelonInfoAttribute>().SystemType);
            if (patched.Add(assembly)) new HarmonyLib.Harmony(assembly.GetName().Name).PatchAll(assembly);
            mod.OnInitializeMelon();
            return mod;
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory { get; set; } = System.IO.Path.Combine(Environment.CurrentDirectory, "UserData");
    }
}
