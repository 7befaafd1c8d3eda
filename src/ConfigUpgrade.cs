using System.Collections.Generic;
using BepInEx.Configuration;

namespace VoidBreach
{
    // Move a value still at an older build's default to the new default (BepInEx otherwise keeps the
    // value saved in the config file).
    internal static class ConfigUpgrade
    {
        public static void Raise<T>(ConfigEntry<T> entry, T earlierDefault)
        {
            // The second check leaves an entry alone when the earlier and current defaults are
            // equal, so the value isn't set needlessly.
            if (EqualityComparer<T>.Default.Equals(entry.Value, earlierDefault) &&
                !EqualityComparer<T>.Default.Equals(entry.Value, (T)entry.DefaultValue))
                entry.Value = (T)entry.DefaultValue;
        }
    }
}
