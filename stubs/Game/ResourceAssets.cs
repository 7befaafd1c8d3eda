// Stand-in for the game's asset ids and resource paths (ResourceAssets), written for this plug-in.
using System;
using System.Collections.Generic;

namespace ResourceAssets
{
    public struct GUIDUnion : IEquatable<GUIDUnion>
    {
        private readonly ulong high;
        private readonly ulong low;

        public GUIDUnion(string hex32)
        {
            high = Convert.ToUInt64(hex32.Substring(0, 16), 16);
            low = Convert.ToUInt64(hex32.Substring(16, 16), 16);
        }

        public bool Equals(GUIDUnion other) => high == other.high && low == other.low;
        public override bool Equals(object obj) => obj is GUIDUnion other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(high, low);
        public static bool operator ==(GUIDUnion a, GUIDUnion b) => a.Equals(b);
        public static bool operator !=(GUIDUnion a, GUIDUnion b) => !a.Equals(b);
        public override string ToString() => high.ToString("x16") + low.ToString("x16");
    }

    public class ResourcePaths
    {
        public static ResourcePaths Instance { get; } = new ResourcePaths();

        private readonly Dictionary<GUIDUnion, string> paths = new Dictionary<GUIDUnion, string>();

        public void SetPath(GUIDUnion guid, string path)
        {
            paths[guid] = path;
        }

        public string GetPath(GUIDUnion guid) => paths.TryGetValue(guid, out string path) ? path : null;
    }
}
