using System;
using System.IO;
using Newtonsoft.Json;

namespace MistPractice
{
    public sealed class Spot
    {
        public string Name;
        public float X;
        public float Y;
        /// <summary>
        /// Name "Gate" at (12.34, -5) gives "Gate  (12.3, -5)", since "0.#" keeps at most one
        /// decimal.
        /// </summary>
        public string Label { get { return Name + "  (" + X.ToString("0.#") + ", " + Y.ToString("0.#") + ")"; } }
    }

    public sealed class Group
    {
        public string Path;
        public Spot[] Children;
        public bool Extra;
    }

    public sealed class Room
    {
        public string Name;
        public string[] Gates;
        public Spot[][] Nodes;
        public Group[] Groups;
        public Spot[] SilkSpools = new Spot[0];
    }

    public static class Catalog
    {
        /// <summary>
        /// Read once when Catalog is first used. A missing "rooms.json" resource makes the
        /// StreamReader constructor throw.
        /// </summary>
        public static readonly Room[] Rooms = Read();

        private static Room[] Read()
        {
            using (var reader = new StreamReader(typeof(Catalog).Assembly.GetManifestResourceStream("rooms.json")))
                return JsonConvert.DeserializeObject<Room[]>(reader.ReadToEnd());
        }

        public static Room Find(string name)
        {
            // Null for names not in the catalog, which RoomObservation.IsMist relies on.
            return Array.Find(Rooms, r => r.Name == name);
        }

        internal static string PathOf(UnityEngine.Transform transform)
        {
            string path = transform.name;
            for (UnityEngine.Transform parent = transform.parent; parent != null; parent = parent.parent)
                path = parent.name + "/" + path;
            return path;
        }

        public static string Opposite(string door)
        {
            if (door == null) return null;
            foreach (var pair in new[] { "left:right", "right:left", "top:bot", "bot:top" })
            {
                var parts = pair.Split(':');
                // Prefix match: "left2" gives "right" and "bot" gives "top". Anything else gives
                // null.
                if (door.StartsWith(parts[0], StringComparison.Ordinal)) return parts[1];
            }
            return null;
        }

        public static string Match(string[] gates, string from)
        {
            string prefix = Opposite(from);
            // First gate facing the other way, e.g. from "top1" the first gate starting with
            // "bot".
            return prefix == null ? null : Array.Find(gates, g => g.StartsWith(prefix, StringComparison.Ordinal));
        }
    }
}
