// Stand-in for BepInEx, the plugin loader that hosts this mod: the plugin attribute, the plugin base and its logger
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin : System.Attribute
    {
        /// <summary>
        /// GUID and Version are dropped here, whereas the BepInEx attribute keeps them.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogWarning(object data) => System.Console.WriteLine($"[Warning:{sourceName}] {data}");

        public void LogError(object data) => System.Console.WriteLine($"[Error  :{sourceName}] {data}");
    }
}
