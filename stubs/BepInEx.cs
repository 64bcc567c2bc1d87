/*
 * Stand-in for BepInEx, the plug-in loader, which cannot be had here: the attribute that names a
 * plug-in, the base class that gives it a logger, and that logger. Only the members that the
 * plug-in and its start call.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// A plug-in is a MonoBehaviour whose Logger is named after its [BepInPlugin].
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name);
        }

        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Writes each message as a line on standard output, after its level and source name.
    /// </summary>
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) => Console.WriteLine($"[Info: {_sourceName}] {data}");

        public void LogError(object data) => Console.WriteLine($"[Error: {_sourceName}] {data}");
    }
}
