/*
 * Drives practice visits to maze rooms. When a room activates, it rewrites the player's maze
 * return record and can preset progress counters. After the game links the room's doors, it
 * applies saved links, applies planned correct exits, or keeps the game's choice, and records what
 * was used. Quick-warp tracking works in three steps: a patched coroutine step raises a depth
 * counter, OnTransition remembers a load seen while that counter is up, and BeforeActivate
 * consumes it once when the matching room activates. Visit holds one room visit's plan, replay,
 * spawn choices and captured result.
 */
using BepInEx;
using BepInEx.Configuration;
using DebugMod;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.SceneManagement;
using Logger = BepInEx.Logging.Logger;

namespace MistPractice
{
    /// <summary>
    /// The static warp depth and pending warp load are shared across all visits and persist until
    /// they are cleared.
    /// </summary>
    static class Doors
    {
        const string Entrance = "Dust_Maze_09_entrance";
        internal const string Cross = "Dust_Maze_crossing";
        internal const string Hall = "Dust_Maze_Last_Hall";
        /// <summary>
        /// ReturnFlag is null when PlayerData has no such field; HasReturnFlag reports this, and
        /// IsRecovering then returns false.
        /// </summary>
        static readonly FieldInfo ReturnFlag = AccessTools.Field(typeof(PlayerData), "DidEnterPreviousMazeDoor");
        static readonly string[] CorridorGates = { "left1", "right1" };
        internal static bool HasReturnFlag { get { return ReturnFlag != null; } }

        /// <summary>
        /// A set flag means the player came back through the recorded previous door; the flag is
        /// ignored while juggling is allowed.
        /// </summary>
        internal static bool IsRecovering(PlayerData player)
        {
            return !Plugin.AllowsJuggling && ReturnFlag != null && (bool)ReturnFlag.GetValue(player);
        }

        /// <summary>
        /// Returns false if the factory is null or its MoveNext cannot be found; a lookup that
        /// throws also adds a note. Otherwise every MoveNext call is bracketed by BeginWarpStep and
        /// EndWarpStep.
        /// </summary>
        internal static bool PatchQuickWarp(Harmony harmony, MethodInfo coroutineFactory)
        {
            if (coroutineFactory == null) return false;
            MethodInfo step;
            try { step = AccessTools.EnumeratorMoveNext(coroutineFactory); }
            catch (Exception e)
            {
                Plugin.Note("Could not track QuickWarp's scene transition. " + e.Message,
                    "无法跟踪 QuickWarp 的转场。" + e.Message);
                return false;
            }
            if (step == null) return false;
            harmony.Patch(step,
                prefix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(Doors), "BeginWarpStep")),
                finalizer: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(Doors), "EndWarpStep")));
            return true;
        }

        /// <summary>
        /// The depth is above zero only while a warp coroutine step is running; a finalizer runs
        /// even when the step throws, so the count stays balanced.
        /// </summary>
        static int quickWarpDepth;
        static GameManager.SceneLoadInfo warpLoad;
        static void BeginWarpStep() { quickWarpDepth++; }
        static void EndWarpStep() { quickWarpDepth--; }
        internal static void ClearWarp() { warpLoad = null; }

        /// <summary>
        /// Acts only on the game's current last load. Any such load first drops a pending warp, so
        /// a stale warp cannot carry into a later ordinary load. A new warp is kept only inside a
        /// warp step, in training, and when the target is a catalog room entered through one of its
        /// gates.
        /// </summary>
        internal static void OnTransition(GameManager game, GameManager.SceneLoadInfo info)
        {
            if (info == null || game.LastSceneLoad == null
                || !ReferenceEquals(game.LastSceneLoad.SceneLoadInfo, info)) return;
            ClearWarp();
            if (quickWarpDepth == 0 || !Plugin.Training) return;
            var room = Catalog.Find(info.SceneName);
            if (room != null && room.Gates.Contains(info.EntryGateName))
                warpLoad = info;
        }
        /// <summary>
        /// Scene, entry gate and load object must all match; the load is compared by reference, so
        /// an equal but newer load fails. A match is consumed once.
        /// </summary>
        static bool ConsumeWarp(GameManager game, string room, string gate)
        {
            if (warpLoad == null || warpLoad.SceneName != room || warpLoad.EntryGateName != gate
                || game.LastSceneLoad == null
                || !ReferenceEquals(game.LastSceneLoad.SceneLoadInfo, warpLoad)) return false;
            ClearWarp();
            return true;
        }

        internal static void BeforeActivate(MazeController __instance, bool ___isActive)
        {
            // The room is already active; running again would rewrite the return record and
            // reapply presets a second time.
            if (___isActive) return;
            Scene scene = __instance.gameObject.scene;
            GameManager game = GameManager.UnsafeInstance;
            string entering = game ? game.GetEntryGateName() : null;
            // The warp is consumed before the Visit check, so a warp into a room with no Visit is
            // still cleared.
            bool quickWarp = game && ConsumeWarp(game, scene.name, entering);
            Visit v = Plugin.For(scene);
            if (v == null) return;
            PlayerData p = PlayerData.instance;
            Plan plan = v.Plan;
            EnsureOrigin(p);
            bool debugVisit = Plugin.IsDebugVisit(scene);
            // A return record exists only if its target door is a gate of this room and both the
            // scene and the door are non-empty.
            bool hadReturn = v.Room.Gates.Contains(p.PreviousMazeTargetDoor)
                && !string.IsNullOrEmpty(p.PreviousMazeScene) && !string.IsNullOrEmpty(p.PreviousMazeDoor);
            bool recovering = hadReturn && IsRecovering(p);
            // The record is rewritten after a warp, or on a fresh entry that is not a recovery and
            // does not come back through the recorded target door. Example: recorded target
            // right1, entering left1, not recovering, so the record is replaced.
            if (!debugVisit && v.Room.Gates.Contains(entering))
            {
                if (quickWarp || (!recovering && (!hadReturn || p.PreviousMazeTargetDoor != entering)))
                {
                    var insert = Plugin.AllowsJuggling ? BackLink(v.Room, plan, entering) : Ordinary(v.Room, entering);
                    if (insert != null)
                    {
                        p.PreviousMazeScene = insert.Scene;
                        p.PreviousMazeDoor = insert.Gate;
                        p.PreviousMazeTargetDoor = entering;
                        // Clearing the flag makes later IsRecovering checks read false for this
                        // new record.
                        if (!Plugin.AllowsJuggling) ReturnFlag.SetValue(p, false);
                        recovering = false;
                    }
                }
            }
            // Presets never apply during a replay or a recovery. Otherwise they need a warp, a
            // debug visit or ApplyProgressOnTraversal. A negative field keeps the game's value;
            // Rest 1 gives true and any other non-negative value gives false.
            if (v.Replay == null && !recovering
                && (quickWarp || debugVisit || plan.ApplyProgressOnTraversal))
            {
                int before = p.CorrectMazeDoorsEntered;
                if (plan.Score >= 0) p.CorrectMazeDoorsEntered = plan.Score;
                if (plan.Wrong >= 0) p.IncorrectMazeDoorsEntered = plan.Wrong;
                if (plan.Rest >= 0) p.EnteredMazeRestScene = plan.Rest == 1;
                // Only a change in score is reported.
                if (before != p.CorrectMazeDoorsEntered)
                {
                    Plugin.Note(v.Room.Name + " entry preset: score " + before + " → " + p.CorrectMazeDoorsEntered,
                        v.Room.Name + " 进房方案将分数由 " + before + " 设为 " + p.CorrectMazeDoorsEntered + "。");
                }
            }
        }

        /// <summary>
        /// Keeps the current entrance when it maps to a hall side. Otherwise it repairs it from the
        /// initial values, first replacing those with Dust_05/left1 (side "left") when they are
        /// unusable too.
        /// </summary>
        static void EnsureOrigin(PlayerData player)
        {
            if (HallSide(player.MazeEntranceScene, player.MazeEntranceDoor) != null) return;
            if (HallSide(player.MazeEntranceInitialScene, player.MazeEntranceInitialDoor) == null)
            {
                player.MazeEntranceInitialScene = "Dust_05";
                player.MazeEntranceInitialDoor = "left1";
            }
            player.MazeEntranceScene = player.MazeEntranceInitialScene;
            player.MazeEntranceDoor = player.MazeEntranceInitialDoor;
        }

        /// <summary>
        /// Example: Dust_09 with right1 gives "left", and with left1 gives "right"; any other scene
        /// gives null.
        /// </summary>
        static string HallSide(string scene, string door)
        {
            if (scene == "Dust_05" && Starts(door, "left")) return "left";
            if (scene == "Shadow_04" && Starts(door, "left")) return "right";
            if (scene == "Dust_09")
            {
                if (Starts(door, "left")) return "right";
                if (Starts(door, "right")) return "left";
            }
            return null;
        }

        static bool Starts(string s, string prefix)
        {
            return s != null && s.StartsWith(prefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Tries, in order: the plan's back gate, if it is a gate of the back room starting with
        /// the side opposite the arrival; then the back room gate matched to the arrival; then
        /// Ordinary. A back room equal to the current room is skipped.
        /// </summary>
        internal static DoorLink BackLink(Room room, Plan plan, string arrival)
        {
            Room back = Catalog.Find(plan.BackRoom);
            if (back != null && back != room)
            {
                if (back.Gates.Contains(plan.BackGate) && Starts(plan.BackGate, Catalog.Opposite(arrival)))
                    return new DoorLink(back.Name, plan.BackGate);
                string side = Catalog.Match(back.Gates, arrival);
                if (side != null) return new DoorLink(back.Name, side);
            }
            return Ordinary(room, arrival);
        }

        /// <summary>
        /// Returns the first other catalog room, in catalog order, that has a matching gate, or
        /// null if there is none.
        /// </summary>
        static DoorLink Ordinary(Room room, string gate)
        {
            foreach (Room candidate in Catalog.Rooms)
                if (candidate != room)
                {
                    string side = Catalog.Match(candidate.Gates, gate);
                    if (side != null) return new DoorLink(candidate.Name, side);
                }
            return null;
        }

        static bool Special(string scene)
        {
            return scene == Cross || scene == Hall;
        }

        /// <summary>
        /// The crossing, the hall and the entrance use the fixed left1/right1 gates; unknown scenes
        /// give null, which makes To and replay checks reject them.
        /// </summary>
        static string[] DestinationGates(string scene)
        {
            if (Special(scene) || scene == Entrance) return CorridorGates;
            Room room = Catalog.Find(scene);
            return room == null ? null : room.Gates;
        }

        static DoorLink To(string scene, string from)
        {
            // The entrance is never returned as a destination.
            if (scene == Entrance) return null;
            string[] gates = DestinationGates(scene);
            if (gates == null) return null;
            string side = Catalog.Match(gates, from);
            return side == null ? null : new DoorLink(scene, side);
        }

        static bool SameLink(DoorLink a, DoorLink b)
        {
            return a.Scene == b.Scene && a.Gate == b.Gate;
        }

        /// <summary>
        /// Rejects a replay that marks the arrival gate correct when the game did not, or that
        /// lists a correct door twice. Each link must have a native counterpart, and a wrong door
        /// may not lead to the crossing or the hall. A changed link may not sit on the arrival gate
        /// or lead back into this room, and it must land on a real gate on the opposite side.
        /// </summary>
        static bool ReplayDoorsValid(Room room, Layout replay,
            Dictionary<string, DoorLink> native, List<string> nativeCorrect, string arrival)
        {
            if ((replay.Correct.Contains(arrival) && !nativeCorrect.Contains(arrival))
                || replay.Correct.Count != replay.Correct.Distinct().Count()) return false;
            foreach (var item in replay.Links)
            {
                DoorLink link = item.Value, original;
                if (link == null || !native.TryGetValue(item.Key, out original)) return false;
                if (item.Key != arrival && Special(link.Scene) && !replay.Correct.Contains(item.Key))
                    return false;
                if (SameLink(original, link)) continue;
                if (item.Key == arrival || link.Scene == room.Name) return false;
                string[] gates = DestinationGates(link.Scene);
                if (gates == null || !gates.Contains(link.Gate) || !Starts(link.Gate, Catalog.Opposite(item.Key)))
                    return false;
            }
            return true;
        }

        internal static void AfterLink(MazeController __instance,
            IReadOnlyList<TransitionPoint> __0, List<TransitionPoint> ___correctDoors)
        {
            Visit v = Plugin.For(__instance.gameObject.scene);
            if (v == null) return;
            // Null points and foreign gates are dropped. The room must then show each of its gates
            // exactly once, and every correct door must belong to the room; otherwise the capture
            // fails and nothing is recorded.
            var gates = __0.Where(g => g && v.Room.Gates.Contains(g.name)).ToArray();
            if (gates.Length != v.Room.Gates.Length || gates.Select(g => g.name).Distinct().Count() != gates.Length
                || ___correctDoors.Any(g => g && !v.Room.Gates.Contains(g.name)))
            { v.CaptureFailed = true; return; }

            var map = gates.ToDictionary(g => g.name);
            var links = map.ToDictionary(k => k.Key, k => new DoorLink(k.Value.targetScene, k.Value.entryPoint));
            var correct = ___correctDoors.Where(g => g).Select(g => g.name).ToList();
            string arrival = PlayerData.instance.PreviousMazeTargetDoor;
            // When the game's only correct door is the one the player came in through, the game's
            // result is kept unchanged.
            bool forcedWrong = !Plugin.AllowsJuggling && correct.Count == 1 && correct[0] == arrival;
            bool changed = false;
            if (!forcedWrong && v.Replay != null)
            {
                if (ReplayDoorsValid(v.Room, v.Replay, links, correct, arrival))
                { links = new Dictionary<string, DoorLink>(v.Replay.Links); correct = new List<string>(v.Replay.Correct); changed = true; }
                else Plugin.Note("Saved door links do not match the room or arrival gate. The game's door links were kept.",
                    "存档中的门连接与房间或来时门不符。本次沿用游戏生成的连接。");
            }
            else if (!forcedWrong && v.Plan.FixedDoors)
            {
                var choices = v.Plan.Correct.Where(g => g != null && map.ContainsKey(g) && g != arrival).Distinct().ToList();
                // Without juggling, at most one correct exit is used: the first in plan order.
                if (!Plugin.AllowsJuggling && choices.Count > 1) choices.RemoveRange(1, choices.Count - 1);
                if (choices.Count == 0)
                    Plugin.Note("Choose a correct exit other than the arrival gate. The game chose the answer for this visit.",
                        "请指定一个不同于来时入口的出口。本次采用游戏选出的正确出口。");
                else
                {
                    // Configure edits a copy, so a failure partway through leaves the game's links
                    // untouched.
                    var proposal = new Dictionary<string, DoorLink>(links);
                    if (Configure(v, choices, proposal))
                    {
                        links = proposal;
                        correct = choices;
                        changed = true;
                    }
                }
            }
            // The target scene is set only when it differs, but the entry point is always written;
            // correctDoors is rebuilt in the order of the correct list.
            if (changed)
            {
                foreach (var item in map)
                {
                    DoorLink link = links[item.Key];
                    if (item.Value.targetScene != link.Scene) item.Value.SetTargetScene(link.Scene);
                    item.Value.entryPoint = link.Gate;
                }
                ___correctDoors.Clear();
                foreach (string name in correct) ___correctDoors.Add(map[name]);
            }
            // Seen records the final links and correct doors, whether or not anything was
            // overridden.
            v.Seen.Correct = correct;
            v.Seen.Links = links;
            v.Linked = true;
        }

        static bool Configure(Visit v, List<string> selected, Dictionary<string, DoorLink> links)
        {
            PlayerData p = PlayerData.instance;
            string destination = v.Plan.Destination;
            // The arrival gate keeps the game's link.
            foreach (string gate in v.Room.Gates)
            {
                if (gate == p.PreviousMazeTargetDoor) continue;
                bool correct = selected.Contains(gate);
                DoorLink original = links[gate];
                if (correct && !string.IsNullOrEmpty(destination))
                {
                    DoorLink chosen = To(destination, gate);
                    if (chosen == null || chosen.Scene == v.Room.Name)
                    {
                        Plugin.Note("Choose another room with a matching entrance. Using the game's door links.",
                            "请选有相接入口的其他房间。本次采用游戏生成的出入口连接。");
                        return false;
                    }
                    links[gate] = chosen;
                }
                else if (correct)
                {
                    string opposite = Catalog.Opposite(gate);
                    string recordedSide = HallSide(p.MazeEntranceScene, p.MazeEntranceDoor);
                    // With a score of at least 6 and the gate's opposite side equal to the
                    // recorded hall side, the exit leads to the hall. With a score from 2 to 5, no
                    // rest scene and a left/right opposite, it leads to the crossing; for example,
                    // score 4 with EnteredMazeRestScene false. Otherwise a special target is
                    // swapped for an ordinary room.
                    if (p.CorrectMazeDoorsEntered >= 6 && opposite == recordedSide)
                        links[gate] = To(Hall, gate);
                    else if (p.CorrectMazeDoorsEntered >= 2 && p.CorrectMazeDoorsEntered < 6
                        && !p.EnteredMazeRestScene && (opposite == "left" || opposite == "right"))
                        links[gate] = To(Cross, gate);
                    else if (Special(original.Scene))
                        links[gate] = Ordinary(v.Room, gate);
                }
                else if (Special(original.Scene)) links[gate] = Ordinary(v.Room, gate);
            }
            return true;
        }
    }

    /// <summary>
    /// Per-visit state; when a replay is present it takes precedence over the plan for spawns,
    /// spools and variants.
    /// </summary>
    internal sealed class Visit
    {
        internal readonly Room Room;
        internal readonly Plan Plan;
        internal readonly Layout Replay;
        internal readonly Layout Seen;
        /// <summary>
        /// Indexed by Category (0 silkflies, 1 wraiths, 2 traps); an entry becomes null after a
        /// BindPool mismatch, which means vanilla generation for that category.
        /// </summary>
        internal readonly int[][] Desired;
        internal readonly int[] PlannedSpools;
        internal readonly GameObject[][] Pools = new GameObject[3][];
        internal readonly Dictionary<int, Group> Groups = new Dictionary<int, Group>();
        internal readonly HashSet<int> ProtectedSpools = new HashSet<int>();
        internal Breakable[] SilkSpools;
        internal float? NativeWraithMultiplier;
        internal bool InitializedMoths, Populated, Linked, CaptureFailed;

        internal Visit(Room room, Plan plan, Layout replay, System.Random random)
        {
            Room = room; Plan = plan; Replay = replay;
            Seen = new Layout { Room = room.Name, GameVersion = Plugin.GameVersion };
            // Random numbers are drawn only without a replay, first for categories 0 to 2 and then
            // for spools, so that order fixes the results for a given generator.
            Desired = Enumerable.Range(0, 3).Select(i => replay == null
                ? plan.Spawn[i].Resolve(room.Nodes[i].Length, random)
                : replay.Spawn[i].ToArray()).ToArray();
            // Replay spool keys are used only when the replay has a SpoolSilk map; otherwise the
            // plan resolves against the room's spool count.
            PlannedSpools = replay != null && replay.SpoolSilk != null
                ? replay.SpoolSilk.Keys.ToArray()
                : plan.SilkSpools.Resolve(room.SilkSpools.Length, random);
        }

        /// <summary>
        /// Maps state names to spawn categories; any unknown state gives -1.
        /// </summary>
        internal static int Category(string state)
        {
            switch (state)
            {
                case "Set Silkflies": return 0;
                case "Set Wraiths":
                case "Get Wraith Count": return 1;
                case "Set Traps":
                case "Get Trap Count": return 2;
            }
            return -1;
        }

        internal void BindPool(int cat, Transform parent)
        {
            // The first non-null parent bound for a category wins; later calls do nothing.
            if (Pools[cat] != null || parent == null) return;
            GameObject[] children = new GameObject[parent.childCount];
            for (int i = 0; i < children.Length; i++) children[i] = parent.GetChild(i).gameObject;
            Spot[] expected = Room.Nodes[cat];
            // Child names are compared with the room data position by position, so a reordering
            // also counts as a mismatch.
            if (children.Length != expected.Length ||
                children.Where((o, i) => o.name != expected[i].Name).Any())
            {
                Desired[cat] = null;
                CaptureFailed = true;
                string label = Room.Name + "/" + parent.name;
                Plugin.Note("Spawn points differ from the bundled room data. Using vanilla generation. " + label,
                    "生成点位与内置房间数据不符。该类对象沿用原版生成。 " + label);
            }
            // The pool is stored even after a mismatch, so the note is not repeated for later
            // calls.
            Pools[cat] = children;
        }

        internal Group ResolveGroup(Transform t)
        {
            Group g;
            // Lookups are cached by instance id, but a miss is not cached, so the path search runs
            // again on each call.
            if (Groups.TryGetValue(t.GetInstanceID(), out g)) return g;
            string path = Catalog.PathOf(t);
            g = Array.Find(Room.Groups, x => x.Path == path);
            if (g != null) Groups[t.GetInstanceID()] = g;
            return g;
        }

        internal int Variant(string path)
        {
            int value;
            // Returns -1 when the path has no variant.
            return (Replay == null ? Plan.Variants : Replay.Variants).TryGetValue(path, out value) ? value : -1;
        }
    }
}
