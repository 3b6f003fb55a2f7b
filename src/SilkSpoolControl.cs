/*
 * Overrides how much silk the breakable spools in a loaded scene hold, following a plan or a saved
 * replay, by reflecting on private Breakable fields. Apply finds the scene's spools by transform
 * path, matches them to the room's bundled spool points, shows or hides planned spools and writes
 * silk amounts. Each spool it changes has its persistence item recorded as protected, and the load
 * and save hooks then skip that item's stored state. Snapshot reads back current amounts, indexed
 * like the room points, for later replay.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MistPractice {
    internal static class SilkSpoolControl {
        internal const int MaxSilk = 2;
        static readonly FieldInfo silkHits = AccessTools.Field(typeof(Breakable), "silkHits");
        static readonly FieldInfo startSilkHits = AccessTools.Field(typeof(Breakable), "startSilkHits");
        static readonly FieldInfo hitsToBreak = AccessTools.Field(typeof(Breakable), "hitsToBreak");
        static readonly FieldInfo thickSilk = AccessTools.Field(typeof(Breakable), "silkDropsCondition");
        static readonly FieldInfo thinSilk = AccessTools.Field(typeof(Breakable), "threadThinObject");
        static readonly FieldInfo silkState = AccessTools.Field(typeof(Breakable), "silkDropsPersistent");

        /// <summary>
        /// All reflected members must resolve; otherwise Apply does nothing and the game keeps its
        /// own spools.
        /// </summary>
        internal static bool Supported => silkHits != null && startSilkHits != null && hitsToBreak != null &&
            thickSilk != null && thinSilk != null && silkState != null && AccessTools.DeclaredMethod(typeof(
                PersistentBoolItem), "TryGetValue") != null && AccessTools.DeclaredMethod(typeof(
                PersistentBoolItem), "SaveValue") != null;
        internal static bool IsSpool(string name) => name.StartsWith("break_spool_upright",
            StringComparison.Ordinal) || name.StartsWith("break_spool_side", StringComparison.Ordinal);
        /// <summary>
        /// Returns -1 when the silkHits field could not be found.
        /// </summary>
        internal static int RemainingSilk(Breakable spool) => silkHits != null ? (int)silkHits.GetValue(spool) : -1;

        internal static void Apply(Visit visit, Scene scene) {
            if (!Supported) return;
            // Assigning an empty array here makes Snapshot return an empty dictionary rather than
            // null.
            if (visit.Room.SilkSpools.Length == 0) { visit.SilkSpools = new Breakable[0]; return; }
            // Inactive children are included, and spools are grouped by transform path so
            // duplicate paths can be detected.
            var points = scene.GetRootGameObjects().SelectMany(root => root.GetComponentsInChildren<Breakable>(true))
                .Where(spool => IsSpool(spool.name)).ToLookup(spool => Catalog.PathOf(spool.transform), StringComparer.Ordinal);
            var spots = visit.Room.SilkSpools;
            // Counts must match and each room point must name exactly one spool; for example,
            // three points against three spools where two share a path fails.
            if (points.Count != spots.Length || spots.Any(point => points[point.Name].Count() != 1)) {
                visit.CaptureFailed = true;
                Plugin.Note("Silk spool positions differ from the bundled data. Using the game's spools.",
                    "线轴点位与内置数据不符，本房沿用游戏的线轴设置。");
                return;
            }
            // Array order follows the room data, so index i lines up with plan and replay indexes.
            visit.SilkSpools = spots.Select(point => points[point.Name].Single()).ToArray();
            if (visit.PlannedSpools != null && visit.SilkSpools.Any(spool => Generation.ContainsSolidTerrain(spool.gameObject))) {
                visit.CaptureFailed = true;
                Plugin.Note("A silk spool contains room terrain. Using the game's spool placement.",
                    "有线轴物件包含房间地形，本房沿用游戏的线轴布置。");
                return;
            }
            // Replay amounts, when present, replace the plan's amounts entirely.
            var saved = visit.Replay == null ? null : visit.Replay.SpoolSilk;
            for (var i = 0; i < visit.SilkSpools.Length; i++) {
                var spool = visit.SilkSpools[i];
                var active = visit.PlannedSpools == null ? spool.gameObject.activeInHierarchy : visit.PlannedSpools.Contains(i);
                var amount = AmountFor(visit.Plan, saved, i);
                if (visit.PlannedSpools != null) {
                    // Unplanned spools are still protected, so their saved state is neither loaded
                    // nor saved while hidden.
                    if (!active) { Protect(visit, spool); spool.gameObject.SetActive(false); continue; }
                    if (amount >= 0) Protect(visit, spool);
                    var parent = spool.transform.parent;
                    // A spool under an inactive parent is detached, keeping its world position, so
                    // activating it makes it visible.
                    if (parent != null && !parent.gameObject.activeInHierarchy) spool.transform.SetParent(null, true);
                    spool.gameObject.SetActive(true);
                }
                // A negative amount means the game's own silk is left alone.
                if (!active || amount < 0 || spool.IsBroken) continue;
                Protect(visit, spool);
                SetSilk(spool, amount);
            }
        }

        /// <summary>
        /// With a replay, a missing index yields -1. Without one, a per-point value wins over
        /// plan.SpoolSilk. For example, saved {0:2} gives index 1 the value -1.
        /// </summary>
        static int AmountFor(Plan plan, Dictionary<int, int> saved, int index) =>
            saved != null ? (saved.TryGetValue(index, out var amount) ? amount : -1)
                : (plan.SpoolSilkByPoint.TryGetValue(index, out amount) ? amount : plan.SpoolSilk);
        static void Protect(Visit visit, Breakable spool) {
            var state = (PersistentBoolItem)silkState.GetValue(spool);
            if (state) visit.ProtectedSpools.Add(state.GetInstanceID());
        }
        static void SetSilk(Breakable spool, int amount) {
            // Keeps the hits not owed to silk: with hitsToBreak 5 and silkHits 2, required is 3,
            // so an amount of 1 sets hitsToBreak to 4.
            var required = Math.Max(1, (int)hitsToBreak.GetValue(spool) - (int)silkHits.GetValue(spool));
            silkHits.SetValue(spool, amount);
            startSilkHits.SetValue(spool, amount);
            spool.SetHitsToBreak(required + amount);
            var thick = (GameObject)thickSilk.GetValue(spool);
            if (thick) {
                // Random deactivation is turned off so the visuals follow the amount: thick silk
                // shows only at 2, thin only at 1, and neither at 0.
                var random = thick.GetComponent<DeactivateRandomly>();
                if (random) random.enabled = false;
                thick.SetActive(amount == 2);
            }
            var thin = (GameObject)thinSilk.GetValue(spool);
            if (thin) thin.SetActive(amount == 1);
        }

        internal static Dictionary<int, int> Snapshot(Visit visit) {
            // This is null when Apply never assigned spools, including when the positions did not
            // match.
            if (visit.SilkSpools == null) return null;
            var values = new Dictionary<int, int>();
            for (var i = 0; i < visit.SilkSpools.Length; i++) {
                var spool = visit.SilkSpools[i];
                if (spool && spool.gameObject.activeInHierarchy && !spool.IsBroken)
                    values.Add(i, Math.Max(0, Math.Min(MaxSilk, RemainingSilk(spool))));
            }
            return values;
        }

        static bool Protected(PersistentBoolItem state) => Plugin.IsProtectedSpool(state.gameObject.scene, state.GetInstanceID());
        /// <summary>
        /// Shaped as a Harmony prefix: for a protected item it reports false and skips the original
        /// load.
        /// </summary>
        internal static bool BeforeLoadSilk(PersistentBoolItem __instance, ref bool __result) {
            if (!Protected(__instance)) return true;
            __result = false;
            return false;
        }
        /// <summary>
        /// Returning false skips the original save for protected items.
        /// </summary>
        internal static bool BeforeSaveSilk(PersistentBoolItem __instance) => !Protected(__instance);
    }
}
