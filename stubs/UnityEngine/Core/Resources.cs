// Stand-in for Unity's Resources and ResourcesAPI (UnityEngine): a path table the host fills; written for this plug-in.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class Resources
    {
        internal static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static void Register(string path, Object asset) => assets[path] = asset;

        public static Object Load(string path, Type systemTypeInstance) => ResourcesAPI.ActiveAPI.Load(path, systemTypeInstance);

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
    }

    public class ResourcesAPI
    {
        /// <summary>
        /// Always this one instance: the stub has no overrideAPI setter, so Unity's way of swapping
        /// in a custom ResourcesAPI is absent.
        /// </summary>
        internal static ResourcesAPI ActiveAPI { get; } = new ResourcesAPI();

        protected internal ResourcesAPI()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected internal virtual Object Load(string path, Type systemTypeInstance)
        {
            if (path == null || !Resources.assets.TryGetValue(path, out var asset) || asset == null) return null;
            if (systemTypeInstance.IsInstanceOfType(asset)) return asset;
            if (asset is GameObject go && typeof(Component).IsAssignableFrom(systemTypeInstance)) return go.GetComponent(systemTypeInstance);
            return null;
        }
    }
}
