using System;
using System.Linq;
using System.Text;
using DebugMod.SaveStates;
using Newtonsoft.Json;

namespace MistPractice
{
    /// <summary>
    /// All DebugMod references stay in this class. NoInlining keeps these bodies out of callers, so
    /// DebugMod types are resolved only when one of these methods is compiled.
    /// </summary>
    internal static class DebugBridge
    {
        /// <summary>
        /// A savestate written under any other key carries no layout for this code.
        /// </summary>
        private const string Key = "MistPractice_layout_v1";

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void Attach()
        {
            SaveState.OnSave += Save;
            SaveState.BeforeLoad += Before;
            SaveState.AfterLoad += After;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void Detach()
        {
            SaveState.OnSave -= Save;
            SaveState.BeforeLoad -= Before;
            SaveState.AfterLoad -= After;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool IsLoading(object load)
        {
            // Reference identity with the savestate DebugMod is loading now.
            return ReferenceEquals(SaveState.loadingSavestate, load);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool IsDebugTransition(GameManager.SceneLoadInfo info)
        {
            // Matched by declaring type and name, so no compile-time reference to that nested type
            // is needed.
            Type type = info.GetType();
            return type.DeclaringType == typeof(SaveState) && type.Name == "DebugModSaveStateSceneLoadInfo";
        }

        private static void Save(SaveState s)
        {
            // A layout is saved only while training, in the visited room, with its controller in
            // the active scene and no transition under way.
            if (!Plugin.Training) return;
            try
            {
                Visit v = Plugin.Current();
                if (v == null || v.Room.Name != s.data.saveScene) return;
                MazeController controller = MazeController.NewestInstance;
                GameManager gm = GameManager.UnsafeInstance;
                if (!controller || controller.gameObject.scene != UnityEngine.SceneManagement.SceneManager.GetActiveScene()
                    || (gm && gm.IsInSceneTransition)) return;
                // Snapshot first so Valid checks the current spool silk.
                v.Seen.SpoolSilk = SilkSpoolControl.Snapshot(v);
                // Any gap leaves the key out, but DebugMod still saves its own state.
                if (!v.Linked || !v.Populated || v.CaptureFailed || !v.Seen.Valid(v.Room))
                {
                    Plugin.Note("Room setup is incomplete. DebugMod saved the baseline state.",
                        "房间布局尚未完整记录。已由 DebugMod 保存基本状态。"); return;
                }
                // Serialized as JSON, then encoded as UTF-8, then Base64.
                s.data.customData[Key] = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(v.Seen)));
                Plugin.Note("Saved the room layout and door links with the DebugMod savestate.",
                    "房间布局和出入口连接已写入 DebugMod 存档。");
            }
            catch (Exception e) { Plugin.Note("Could not save the room layout. " + e.Message, "保存房间布局失败。" + e.Message); }
        }

        private static void Before(SaveState s)
        {
            // Stays null on any failure or mismatch. The finally block still calls BeginDebugLoad,
            // so every load reaches the plugin with or without a layout.
            Layout layout = null;
            try
            {
                if (!Plugin.Training || s.data == null) return;
                string text;
                if (s.data.customData == null || !s.data.customData.TryGetValue(Key, out text)) return;
                var loaded = JsonConvert.DeserializeObject<Layout>(Encoding.UTF8.GetString(Convert.FromBase64String(text)));
                // A game version mismatch takes precedence over validation, so a layout from
                // another version is ignored even if it would pass.
                if (loaded != null && loaded.GameVersion != Plugin.GameVersion)
                    Plugin.Note("This layout was saved on game version " + loaded.GameVersion + ". Using the current preset.",
                        "存档中的布局来自游戏版本 " + loaded.GameVersion + "。本次读档使用当前房间方案。");
                else if (loaded != null && loaded.Valid(Catalog.Find(s.data.saveScene)))
                {
                    layout = loaded; Plugin.Note("Read the saved room layout.", "已读取存档中的房间布局。");
                }
                else Plugin.Note("The saved layout does not match this room. Using the current preset.", "存档布局与目标房间不匹配。本次读档使用当前房间方案。");
            }
            catch (Exception e) { Plugin.Note("Could not read the saved room layout. " + e.Message, "读取房间布局失败。" + e.Message); }
            finally { Plugin.BeginDebugLoad(s, s.data==null ? null : s.data.saveScene, layout); }
        }

        private static void After(SaveState s) { Plugin.EndDebugLoad(s); }
    }

    /// <summary>
    /// One record per loaded scene handle, so two loads of the same scene don't share state. Each
    /// record is kept until Unload or Clear.
    /// </summary>
    internal sealed class RoomObservation
    {
        internal const string Entrance = "Dust_Maze_09_entrance";
        internal const string Completed = "Dust_Maze_08_completed";
        private static readonly System.Collections.Generic.Dictionary<int, RoomObservation> Rooms =
            new System.Collections.Generic.Dictionary<int, RoomObservation>();
        internal readonly System.Collections.Generic.List<Spot>[] Spawns =
            { new System.Collections.Generic.List<Spot>(), new System.Collections.Generic.List<Spot>() };
        internal readonly System.Collections.Generic.List<TrapPick> TrapPicks =
            new System.Collections.Generic.List<TrapPick>();
        internal readonly System.Collections.Generic.Dictionary<int, GroupPick> Groups =
            new System.Collections.Generic.Dictionary<int, GroupPick>();
        internal float? TrapMultiplier;
        internal float? WraithMultiplier;
        internal bool Populated;

        /// <summary>
        /// The four fixed maze scenes plus every catalog room.
        /// </summary>
        internal static bool IsMist(string name)
        {
            return name == Entrance || name == Doors.Cross || name == Doors.Hall
                || name == Completed || Catalog.Find(name) != null;
        }
        internal static RoomObservation For(UnityEngine.SceneManagement.Scene scene)
        {
            if (!scene.IsValid() || !IsMist(scene.name)) return null;
            RoomObservation value;
            if (!Rooms.TryGetValue(scene.handle, out value)) { value = new RoomObservation(); Rooms.Add(scene.handle, value); }
            return value;
        }
        internal static void Unload(UnityEngine.SceneManagement.Scene scene) { Rooms.Remove(scene.handle); }
        internal static void Clear() { Rooms.Clear(); }
        /// <summary>
        /// Categories 0 and 1 are kept as spots in pick order, repeats included. Other categories
        /// are traps, kept once per instance ID.
        /// </summary>
        internal void RecordPick(int category, UnityEngine.GameObject selected)
        {
            if (category < 2)
            {
                UnityEngine.Vector3 p = selected.transform.position;
                Spawns[category].Add(new Spot { Name = selected.name, X = p.x, Y = p.y });
                return;
            }
            int id = selected.GetInstanceID();
            if (!TrapPicks.Any(x => x.Id == id))
                TrapPicks.Add(new TrapPick { Id = id, Path = Catalog.PathOf(selected.transform), Object = selected });
        }
        /// <summary>
        /// Replaces any earlier record for the same group object. Only active children are listed.
        /// Empty means no children and no component besides the Transform.
        /// </summary>
        internal void RecordGroup(UnityEngine.GameObject group, string path, bool extra, UnityEngine.GameObject[] children)
        {
            var choices = new System.Collections.Generic.List<VariantPick>();
            for (int i = 0; i < children.Length; i++)
            {
                var child = children[i];
                if (child && child.activeSelf)
                    choices.Add(new VariantPick { Index = i, Name = child.name, Object = child,
                        Empty = child.transform.childCount == 0 && child.GetComponents<UnityEngine.Component>().Length == 1 });
            }
            Groups[group.GetInstanceID()] = new GroupPick { Path = path, Extra = extra, Object = group,
                Choices = choices.ToArray() };
        }
        internal sealed class TrapPick { internal int Id; internal string Path; internal UnityEngine.GameObject Object; }
        internal sealed class GroupPick { internal string Path; internal bool Extra; internal UnityEngine.GameObject Object; internal VariantPick[] Choices; }
        internal sealed class VariantPick { internal int Index; internal string Name; internal bool Empty; internal UnityEngine.GameObject Object; }
        /// <summary>
        /// Also matches the "(Clone)" suffix Unity gives instantiated copies.
        /// </summary>
        internal static bool IsInstanceOf(UnityEngine.GameObject obj, string prefabName)
        {
            return obj.name == prefabName || obj.name == prefabName + "(Clone)";
        }
    }
}
