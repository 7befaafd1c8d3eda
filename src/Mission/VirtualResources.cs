/*
 * Lets assets made at runtime be found by the game's resource lookup: Add stores an asset under a
 * path starting with VoidBreach/ and maps its GUID to that path, and a Harmony prefix on
 * Resources' Load answers those paths from the dictionary before Unity searches.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using ResourceAssets;
using UnityEngine;

namespace VoidBreach.Mission
{
    // A place in the game's own resource system for things that aren't in it:
    // an asset under a virtual path, loaded by Resources.Load like any other.
    internal static class VirtualResources
    {
        private const string Prefix = "VoidBreach/";
        private static readonly Dictionary<string, UnityEngine.Object> Assets = new Dictionary<string, UnityEngine.Object>();

        public static string Add(GUIDUnion guid, UnityEngine.Object asset)
        {
            // Two assets with the same name share a path, and the later one replaces the earlier.
            string path = Prefix + asset.name;
            Assets[path] = asset;
            ResourcePaths.Instance.SetPath(guid, path);
            return path;
        }

        public static bool TryLoad(string path, Type type, out UnityEngine.Object result)
        {
            result = null;
            if (path == null || !path.StartsWith(Prefix, StringComparison.Ordinal))
                return false;
            if (!Assets.TryGetValue(path, out var asset))
                return false;

            // A prefab asked for as a component type yields that component from its root; any
            // other mismatch yields null but still returns true, so Unity's own loader is never
            // asked for a registered path.
            if (type == null || type.IsInstanceOfType(asset))
                result = asset;
            else if (asset is GameObject prefab && typeof(Component).IsAssignableFrom(type))
                result = prefab.GetComponent(type);

            return true;
        }
    }

    [HarmonyPatch(typeof(UnityEngine.ResourcesAPI), "Load", typeof(string), typeof(Type))]
    internal static class ResourcesLoadPatch
    {
        static bool Prefix(string __0, Type __1, ref UnityEngine.Object __result)
        {
            if (VirtualResources.TryLoad(__0, __1, out var asset))
            {
                __result = asset;
                // Returning false skips the original Load and hands back the virtual asset.
                return false;
            }
            return true;
        }
    }
}
