/*
 * Compile-time constants that identify the plugin: its GUID, display name and version string.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace VoidBreach
{
    internal static class MyPluginInfo
    {
        public const string GUID = "VoidBreach";
        public const string Name = "Void Breach";
        public const string Version = "0.1.1";
    }
}
