// Stand-in for the BepInEx loader's plug-in surface (BaseUnityPlugin, BepInPlugin, ManualLogSource),
// written from the plug-in's calls. The host program plays the loader: it finds the [BepInPlugin] class
// and adds it to a new GameObject.
using System;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private Logging.ManualLogSource logger;
        protected Logging.ManualLogSource Logger =>
            logger ??= new Logging.ManualLogSource(((BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin)))?.Name ?? GetType().Name);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public static event Action<string> Written;
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        private void Write(string level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            Console.WriteLine(line);
            Written?.Invoke(line);
        }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);
        public void LogMessage(object data) => Write("Message", data);
    }
}
