// Stand-in for BepInEx's plug-in loader (BepInEx.Bootstrap), written for this plug-in's own use.
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static BaseUnityPlugin LoadPlugin(string dllPath)
        {
            var assembly = Assembly.LoadFrom(dllPath);
            var type = assembly.GetTypes().First(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)
                                                      && t.GetCustomAttribute<BepInPlugin>() != null);
            // Own object per plug-in; BepInEx shares one manager object.
            var holder = new GameObject(type.GetCustomAttribute<BepInPlugin>().Name);
            return (BaseUnityPlugin)holder.AddComponent(type);
        }
    }
}
