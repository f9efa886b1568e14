// Stands in for the plug-in loader (BepInEx, BepInEx.Logging, BepInEx.Unity.IL2CPP).
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    public static class Paths
    {
        public static string GameRootPath { get; internal set; } = Environment.CurrentDirectory;
        /// <summary>
        /// Both paths follow the process's working directory, whereas the loader takes them from
        /// the game's install folder.
        /// </summary>
        public static string ConfigPath { get; internal set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    // Writes each line to standard output, as the loader's console does.
    public class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;
        public void Log(LogLevel level, object data) { lock (Console.Out) Console.WriteLine($"[{level,-7}:{SourceName}] {data}"); }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin() => Log = new(GetType().GetCustomAttributes(typeof(BepInPlugin), false) is [BepInPlugin p, ..] ? p.Name : GetType().Name);
        public Logging.ManualLogSource Log { get; }
        public abstract void Load();

        // The component lives on its own object that survives scene loads.
        public T AddComponent<T>() where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
        {
            var go = new GameObject(typeof(T).Name) { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            return (T)(object)go.AddComponent(typeof(T));
        }
    }
}
