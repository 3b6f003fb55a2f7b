using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace MistPractice
{
    public sealed class Choice
    {
        public PickMode Mode;
        public int Count;
        public List<int> Points = new List<int>();

        /// <summary>
        /// Native gives null, meaning no override. Fixed drops out-of-range and repeated points
        /// but keeps their order. Otherwise a partial shuffle takes Count distinct indices: length
        /// 5 with Count 7 yields all 5, and Count -1 yields an empty array.
        /// </summary>
        public int[] Resolve(int length, System.Random rng)
        {
            if (Mode == PickMode.Native) return null;
            if (Mode == PickMode.Fixed)
                return Points.Where(n => n >= 0 && n < length).Distinct().ToArray();
            var available = Enumerable.Range(0, length).ToArray();
            int count = Math.Max(0, Math.Min(length, Count));
            for (int i = 0; i < count; i++)
            {
                int j = rng.Next(i, length);
                int v = available[i]; available[i] = available[j]; available[j] = v;
            }
            return available.Take(count).ToArray();
        }
    }

    public sealed class Plan
    {
        public int Score = -1;
        public int Wrong = -1;
        public int Rest = -1;
        public Choice[] Spawn = { new Choice(), new Choice(), new Choice() };
        public Choice SilkSpools = new Choice();
        public int SpoolSilk = -1;
        public Dictionary<int, int> SpoolSilkByPoint = new Dictionary<int, int>();
        public Dictionary<string, int> Variants = new Dictionary<string, int>();
        public List<string> Correct = new List<string>();
        public bool ApplyProgressOnTraversal;
        public bool FixedDoors;
        public string Destination = "";
        public string WarpGate = "";
        public string BackRoom = "";
        public string BackGate = "";

        public Plan Copy()
        {
            // The JSON round trip gives a deep copy, so lists and dictionaries aren't shared with
            // the source.
            return JsonConvert.DeserializeObject<Plan>(JsonConvert.SerializeObject(this));
        }
    }
}
