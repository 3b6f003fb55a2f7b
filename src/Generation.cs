using System;
using System.Collections.Generic;
using System.Linq;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MistPractice
{
    internal static class Generation
    {
        /// <summary>
        /// Extra groups that may be switched off entirely, keyed by room name plus the group's last
        /// path segment.
        /// </summary>
        private static readonly HashSet<string> RemovableExtraGroups =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "Dust_Maze_04/Level Set (15)",
                "Dust_Maze_04/Level Set (16)",
                "Dust_Maze_05/Level Set (7)",
                "Dust_Maze_05/Level Set (15)",
                "Dust_Maze_05/Level Set (17)",
                "Dust_Maze_05/Level Set (18)",
                "Dust_Maze_06/Level Set (9)",
                "Dust_Maze_06/Level Set (14)",
                "Dust_Maze_07/Level Set (14)",
                "Dust_Maze_07/Level Set (15)",
            };
        /// <summary>
        /// Non-extra groups can always be disabled. An extra group with path "X/Level Set (15)" in
        /// room Dust_Maze_04 gives the key "Dust_Maze_04/Level Set (15)". A path without '/' is
        /// used whole, since LastIndexOf gives -1.
        /// </summary>
        internal static bool CanDisableGroup(Room room, Group group)
        {
            if (!group.Extra) return true;
            string local = group.Path.Substring(group.Path.LastIndexOf('/') + 1);
            return RemovableExtraGroups.Contains(room.Name + "/" + local);
        }
        /// <summary>
        /// Inactive children are included. Returns false when no "Terrain" layer exists, because
        /// NameToLayer then gives -1.
        /// </summary>
        internal static bool ContainsSolidTerrain(GameObject root)
        {
            int layer = LayerMask.NameToLayer("Terrain");
            return layer >= 0
                && root.GetComponentsInChildren<Collider2D>(true)
                    .Any(collider => !collider.isTrigger && collider.gameObject.layer == layer);
        }

        /// <summary>
        /// Null means leave the action alone: either the plugin may not run or the action belongs
        /// to another FSM.
        /// </summary>
        private static Visit For(FsmStateAction a)
        {
            if (!Plugin.MayRun || a.Fsm.Name != "mist_maze_controller") return null;
            return Plugin.For(a.Owner.scene);
        }

        /// <summary>
        /// Harmony prefix: returning false skips the original action. A category below zero is a
        /// state this code does not handle.
        /// </summary>
        internal static bool BeforeNull(GameObjectIsNull __instance)
        {
            Visit v = For(__instance);
            if (v == null) return true;
            int c = Visit.Category(__instance.State.Name);
            if (c < 0) return true;
            GameObject pool = __instance.gameObject.Value;
            if (!pool) return true;
            // The pool is bound even without an override, so ApplyPick can index later picks into
            // it.
            v.BindPool(c, pool.transform);
            int[] wanted = v.Desired[c];
            if (wanted == null) return true;
            // An empty fixed list fires isNull as if the pool were absent, so nothing of this
            // category spawns.
            if (wanted.Length == 0)
            {
                __instance.Fsm.Event(__instance.isNull);
                return false;
            }
            // Set once per visit, so Silkflies equals the number of fixed points.
            if (c == 0 && !v.InitializedMoths)
            {
                v.InitializedMoths = true;
                __instance.Fsm.Variables.FindFsmInt("Silkflies").Value = wanted.Length;
            }
            if (c == 1)
            {
                FsmFloat wraithMultiplier = __instance.Fsm.Variables.FindFsmFloat("Wraith Multiplier");
                // A multiplier of zero or below is parked and replaced by 1 for the count step.
                // AfterCount restores the native value.
                if (wraithMultiplier.Value <= 0f)
                {
                    v.NativeWraithMultiplier = wraithMultiplier.Value;
                    wraithMultiplier.Value = 1f;
                }
            }
            return true;
        }

        /// <summary>
        /// Harmony postfix. For categories 1 and 2 the multiplied count becomes the number of fixed
        /// points. Category 0 goes through Silkflies instead.
        /// </summary>
        internal static void AfterCount(MultiplyIntByFloat __instance)
        {
            Visit v = For(__instance);
            if (v == null) return;
            int c = Visit.Category(__instance.State.Name);
            if (c > 0 && v.Desired[c] != null)
                __instance.storeResult.Value = v.Desired[c].Length;
            if (c == 1 && v.NativeWraithMultiplier.HasValue)
            {
                __instance.Fsm.Variables.FindFsmFloat("Wraith Multiplier").Value = v.NativeWraithMultiplier.Value;
                // Cleared so the native value is restored only once.
                v.NativeWraithMultiplier = null;
            }
        }

        internal static void AfterPick(GetRandomChildSceneSeed __instance)
        {
            if (__instance.Fsm.Name != "mist_maze_controller") return;
            int c = Visit.Category(__instance.State.Name);
            if (c < 0) return;
            Scene scene = __instance.Owner.scene;
            RoomObservation observation = RoomObservation.For(scene);
            if (observation == null) return;
            // Without a visit the game's pick is only recorded. ApplyPick runs first, so the
            // recorded object is the one finally used.
            Visit v = Plugin.For(scene);
            if (v != null) ApplyPick(__instance, v, c);
            GameObject selected = __instance.StoreResult.Value;
            if (selected) observation.RecordPick(c, selected);
        }

        private static void ApplyPick(GetRandomChildSceneSeed action, Visit v, int c)
        {
            GameObject gamePick = action.StoreResult.Value;
            if (!gamePick) { v.CaptureFailed = true; return; }
            v.BindPool(c, gamePick.transform.parent);
            GameObject[] pool = v.Pools[c];
            if (pool == null) { v.CaptureFailed = true; return; }
            // The nth pick in a category takes the nth fixed index.
            int ordinal = v.Seen.Spawn[c].Count;
            if (v.Desired[c] != null && ordinal < v.Desired[c].Length)
            {
                GameObject desired = pool[v.Desired[c][ordinal]];
                // The fixed point must share a parent with the game's pick. Otherwise the game's
                // choice stands and capture is marked failed.
                if (desired && desired.transform.parent == gamePick.transform.parent) action.StoreResult.Value = desired;
                else { v.CaptureFailed = true; Plugin.Note("The selected spawn point is unavailable. Using the game's choice.", "所选点位不可用。本次沿用游戏抽到的点位。"); }
            }
            int index = Array.IndexOf(pool, action.StoreResult.Value);
            // A pick outside the pool, or one already taken, marks capture failed, which stops
            // Save from writing the layout.
            if (index < 0 || v.Seen.Spawn[c].Contains(index)) { v.CaptureFailed = true; return; }
            v.Seen.Spawn[c].Add(index);
        }

        internal static void AtMusic(ActivateAllChildren __instance)
        {
            if (__instance.Fsm.Name != "mist_maze_controller" || __instance.State.Name != "Check Music Level") return;
            Scene scene = __instance.Owner.scene;
            Visit v = Plugin.For(scene);
            // Spools are placed once per visit, but the multipliers are read every time this state
            // runs.
            if (v != null && !v.Populated)
            {
                SilkSpoolControl.Apply(v, scene);
                v.Populated = true;
            }
            RoomObservation observation = RoomObservation.For(scene);
            if (observation == null) return;
            foreach (FsmFloat value in __instance.Fsm.Variables.FloatVariables)
            {
                if (value.Name == "Trap Multiplier") observation.TrapMultiplier = value.Value;
                else if (value.Name == "Wraith Multiplier") observation.WraithMultiplier = value.Value;
            }
            observation.Populated = true;
        }

        /// <summary>
        /// Carries data from BeforeVariant to AfterVariant. Run and Group stay null when the group
        /// is only observed.
        /// </summary>
        internal sealed class VariantState
        {
            internal Visit Run;
            internal Group Group;
            internal RoomObservation Observation;
            internal string Path;
            internal bool Extra;
            internal GameObject[] Children;
        }

        /// <summary>
        /// Harmony prefix with injected private fields. Returning false replaces the random
        /// activation with the chosen variant.
        /// </summary>
        internal static bool BeforeVariant(ActivateRandomChildren __instance, int ___amountMin, int ___amountMax, bool ___deparentAfterActivated, out VariantState __state)
        {
            __state = null;
            Transform branch = __instance.transform;
            Transform parent = branch.parent;
            Scene scene = branch.gameObject.scene;
            RoomObservation observation = RoomObservation.For(scene);
            if (observation == null) return true;
            RoomObservation.GroupPick observed;
            observation.Groups.TryGetValue(branch.gameObject.GetInstanceID(), out observed);
            bool extra = observed != null ? observed.Extra :
                parent && parent.name.StartsWith("Mist Maze Controller", StringComparison.Ordinal);
            // Only groups already observed, extra groups and groups under "Trap Sets" are tracked.
            if (observed == null && !extra && (!parent || parent.name != "Trap Sets")) return true;
            // Children are captured now, because a deparented pick leaves the branch.
            GameObject[] children = new GameObject[branch.childCount];
            for (int i = 0; i < children.Length; i++) children[i] = branch.GetChild(i).gameObject;
            __state = new VariantState { Observation = observation, Path = observed != null ? observed.Path : Catalog.PathOf(branch), Extra = extra, Children = children };
            Visit v = Plugin.For(scene);
            Group group = v == null ? null : v.ResolveGroup(branch);
            if (group == null) return true;
            // Child names must match the catalog in order, or a stored index would point at a
            // different child.
            if (children.Length != group.Children.Length
                || children.Where((o, i) => o.name != group.Children[i].Name).Any())
            { v.CaptureFailed = true; return true; }
            __state.Run = v; __state.Group = group;
            // -1 keeps the game's pick, -2 disables every child, and 0 or more activates that
            // child. Only groups that activate exactly one child are overridden.
            int selected = v.Variant(group.Path);
            if (selected == -1 || selected >= children.Length || selected < -2
                || children.Length == 0 || ___amountMin != 1 || ___amountMax != 1) return true;
            // Disabling is refused for extra groups that are not listed or that hold solid
            // terrain.
            if (selected == -2 && (!CanDisableGroup(v.Room, group) || (group.Extra && children.Any(ContainsSolidTerrain)))) return true;
            var gm = GameManager.UnsafeInstance;
            System.Random rng = gm ? gm.SceneSeededRandom : null;
            foreach (var obj in children) obj.SetActive(false);
            // Two draws, one for the amount and one for the child index, keep later scene-seeded
            // draws at the same positions.
            if (rng != null) { rng.Next(___amountMin, ___amountMax); rng.Next(0, branch.childCount); }
            if (selected >= 0)
            {
                children[selected].SetActive(true);
                if (___deparentAfterActivated) children[selected].transform.SetParent(null, true);
            }
            return false;
        }

        internal static void AfterVariant(ActivateRandomChildren __instance, VariantState __state)
        {
            if (__state == null) return;
            __state.Observation.RecordGroup(__instance.gameObject, __state.Path, __state.Extra, __state.Children);
            if (__state.Run == null) return;
            // The first active child is stored. If none is active, -2 is stored.
            int active = Array.FindIndex(__state.Children, c => c && c.activeSelf);
            __state.Run.Seen.Variants[__state.Group.Path] = active < 0 ? -2 : active;
        }

    }
}
