using System.Collections.Generic;
using System.Linq;

namespace MistPractice
{
    public sealed class DoorLink
    {
        public string Scene;
        public string Gate;
        public DoorLink() { }
        public DoorLink(string scene, string gate) { Scene = scene; Gate = gate; }
    }

    public sealed class Layout
    {
        public int Version = 1;
        public string GameVersion = Plugin.OriginalGameVersion;
        public string Room;
        public List<int>[] Spawn = { new List<int>(), new List<int>(), new List<int>() };
        public Dictionary<string, int> Variants = new Dictionary<string, int>();
        public Dictionary<string, DoorLink> Links = new Dictionary<string, DoorLink>();
        public List<string> Correct = new List<string>();
        /// <summary>
        /// Null is accepted by Valid.
        /// </summary>
        public Dictionary<int, int> SpoolSilk;

        /// <summary>
        /// Rejects a layout that doesn't fit this catalog room. Spawn lists 0 and 1 must be in
        /// range and unique. Every variant key must be a group path whose value is -2 or a child
        /// index. Spool silk values must be 0 to 2, and every gate needs a non-empty link. Extra
        /// links are allowed.
        /// </summary>
        internal bool Valid(Room r)
        {
            if (r == null || Version != 1 || Room != r.Name) return false;
            if (Spawn == null || Spawn.Length != 3 || Variants == null || Links == null
                || Correct == null || Correct.Any(string.IsNullOrEmpty)) return false;
            for (int i = 0; i < 2; i++)
            {
                var s = Spawn[i];
                if (s == null || !s.All(v => v >= 0 && v < r.Nodes[i].Length) || s.Distinct().Count() != s.Count)
                    return false;
            }
            if (Variants.Any(v => !r.Groups.Any(g => g.Path == v.Key
                && (v.Value == -2 || (v.Value >= 0 && v.Value < g.Children.Length)))))
                return false;
            return (SpoolSilk == null || SpoolSilk.All(v => v.Key >= 0 && v.Key < r.SilkSpools.Length
                && v.Value >= 0 && v.Value <= 2))
                && r.Gates.All(g => Links.ContainsKey(g) && Links[g] != null
                    && !string.IsNullOrEmpty(Links[g].Scene) && !string.IsNullOrEmpty(Links[g].Gate));
        }
    }
}
