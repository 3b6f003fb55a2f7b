/*
 * Runs a practice plugin for the maze rooms: it binds settings, patches maze generation and door
 * methods through Harmony, and draws an editor window with a live room inspector. Awake binds the
 * configuration, loads the saved room presets from JSON, checks each against its room, and
 * installs the hooks; if any step throws, the patches are undone and ready stays false, which
 * Update, OnGUI, For and Training all check. Per-scene state lives in static collections keyed by
 * scene handle: For settles each handle once, either as a Visit built from a copy of the room's
 * preset or as passive, and Unload forgets both. A DebugArrival follows a DebugMod load from
 * BeginDebugLoad through TransitionStarted to the matching room entry, where For consumes it and
 * may restore its saved layout. All visible text goes through T, which picks English or Chinese on
 * every call, so labels follow a language change at once.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using HutongGames.PlayMaker.Actions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MistPractice
{
    [BepInDependency(DebugId, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(WarpId, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(Id, "Mist Practice", "1.4.2")]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Plugin id of the configuration manager. It is only looked up in Chainloader.PluginInfos
        /// and then reached by reflection, so the plugin works when that manager is not loaded.
        /// </summary>
        private const string ManagerId = "com.bepis.bepinex.configurationmanager";
        public const string Id = "local.silksong.mistpractice";
        public const string DebugId = "io.github.hk-speedrunning.debugmod";
        public const string WarpId = "io.github.hk-speedrunning.quickwarp";
        /// <summary>
        /// Lowest game version SelectJugglingMode accepts. An older or unparsable version makes
        /// Awake fail.
        /// </summary>
        internal const string OriginalGameVersion = "1.0.28324";
        /// <summary>
        /// Bound in Awake. While it is still null, UseChinese answers false, so text made before
        /// binding is English.
        /// </summary>
        private ConfigEntry<InterfaceLanguage> language;
        /// <summary>
        /// Set by the editor button drawn inside the configuration manager. The next UpdateManager
        /// hides the manager's window and opens this editor.
        /// </summary>
        private bool openFromManager;
        /// <summary>
        /// Set when the language changes, so that the next UpdateManager has the manager rebuild
        /// its list with the new display names.
        /// </summary>
        private bool refreshManager;
        /// <summary>
        /// One closure per Setting call. Each closure rewrites the display name and description of
        /// its entry in the current language.
        /// </summary>
        private readonly List<Action> settingLabels = new List<Action>();
        private Vector2 currentRoomScroll;
        /// <summary>
        /// Sections shown on the Current room page. They are rebuilt on layout events and reused by
        /// the other events of the same frame.
        /// </summary>
        private List<RoomSection> currentRoomSections;
        /// <summary>
        /// Unscaled time after which RefreshRoomObjects may scan the scene again.
        /// </summary>
        private float refreshLiveObjects;
        /// <summary>
        /// Handles of the scenes last inspected. Both start at -1; a changed handle resets the
        /// scroll position or forces an immediate rescan.
        /// </summary>
        private int inspectedScene = -1, inspectedLiveScene = -1;
        /// <summary>
        /// Live object caches filled by RefreshRoomObjects. They start as empty arrays, so an
        /// inspection before the first scan lists nothing and does not throw.
        /// </summary>
        private GameObject[] liveFlies = new GameObject[0];
        private HealthManager[] liveWraiths = new HealthManager[0];
        private Breakable[] liveSpools = new Breakable[0];
        /// <summary>
        /// An explicit English or Simplified Chinese setting wins. Auto, and any other value,
        /// follows Application.systemLanguage, where any of the three Chinese system languages
        /// counts as Chinese.
        /// </summary>
        private static bool UseChinese
        {
            get
            {
                if (!Instance || Instance.language == null) return false;
                switch (Instance.language.Value)
                {
                    case InterfaceLanguage.English:
                        return false;
                    case InterfaceLanguage.SimplifiedChinese:
                        return true;
                    default:
                        SystemLanguage system = Application.systemLanguage;
                        return system == SystemLanguage.Chinese
                            || system == SystemLanguage.ChineseSimplified
                            || system == SystemLanguage.ChineseTraditional;
                }
            }
        }

        /// <summary>
        /// Picks the text at call time. Callers build their strings every frame, so a language
        /// switch shows on the next repaint.
        /// </summary>
        internal static string T(string en, string zh)
        {
            return UseChinese ? zh : en;
        }

        /// <summary>
        /// Builds a ConfigDescription for the configuration manager. Its attributes object is kept
        /// and relabelled by a closure that runs whenever LocalizeSettings runs. When a custom
        /// drawer is given, the manager's default button is hidden, because the drawer supplies the
        /// whole control.
        /// </summary>
        private ConfigDescription Setting(
            string en,
            string zh,
            string enDescription,
            string zhDescription,
            int order,
            Action<ConfigEntryBase> drawer = null)
        {
            ConfigurationManagerAttributes tags = new ConfigurationManagerAttributes
            {
                Order = order,
                HideDefaultButton = drawer != null,
                CustomDrawer = drawer
            };
            // The closure captures the same attributes object that the manager holds. Rewriting
            // DispName and Description later therefore relabels the entry without binding it
            // again.
            settingLabels.Add(() =>
            {
                tags.DispName = T(en, zh);
                tags.Description = T(enDescription, zhDescription);
            });
            // The description text itself stays English; only the manager tags carry the localized
            // text.
            return new ConfigDescription(enDescription, null, tags);
        }

        private void LocalizeSettings()
        {
            foreach (Action update in settingLabels) update();
        }

        /// <summary>
        /// Relabels every entry right away, but leaves the manager's list rebuild to UpdateManager
        /// in the next Update.
        /// </summary>
        private void LanguageChanged(object sender, EventArgs args)
        {
            LocalizeSettings();
            refreshManager = true;
        }

        /// <summary>
        /// Reads the manager's DisplayingWindow property by reflection. The result is false when
        /// the manager is not loaded or has no such property; Equals with true also gives false for
        /// null or a non-bool value.
        /// </summary>
        private static bool ConfigurationManagerIsOpen()
        {
            PluginInfo manager;
            if (!Chainloader.PluginInfos.TryGetValue(ManagerId, out manager)) return false;
            PropertyInfo display = AccessTools.Property(manager.Instance.GetType(), "DisplayingWindow");
            return display != null && Equals(display.GetValue(manager.Instance, null), true);
        }

        /// <summary>
        /// Called at the start of every Update, even before ready, and returns early unless a
        /// refresh or an open was requested. Both flags are cleared at the end, even when the
        /// manager is absent, so each request is handled once.
        /// </summary>
        private void UpdateManager()
        {
            if (!openFromManager && !refreshManager) return;
            PluginInfo manager;
            if (Chainloader.PluginInfos.TryGetValue(ManagerId, out manager))
            {
                BaseUnityPlugin configurationManager = manager.Instance;
                if (refreshManager)
                {
                    // BuildSettingList is invoked by reflection so the new DispName values show.
                    // When the method does not exist, the step is skipped without an error.
                    MethodInfo rebuild = AccessTools.Method(
                        configurationManager.GetType(),
                        "BuildSettingList");
                    if (rebuild != null) rebuild.Invoke(configurationManager, null);
                }
                if (openFromManager)
                {
                    // When the editor is opened from the manager's button, the manager's own
                    // window is hidden if its property can be written.
                    PropertyInfo display = AccessTools.Property(
                        configurationManager.GetType(),
                        "DisplayingWindow");
                    if (display != null && display.CanWrite)
                        display.SetValue(configurationManager, false, null);
                }
            }
            refreshManager = false;
            // The editor opens even when the manager could not be found or closed.
            if (openFromManager) open = true;
            openFromManager = false;
        }

        private void DrawLanguage()
        {
            // The toolbar index is cast straight to InterfaceLanguage, so the Auto, English and
            // Chinese labels must stay in the same order as the enum values.
            language.Value = (InterfaceLanguage)GUILayout.Toolbar(
                (int)language.Value,
                new string[] { T("Auto", "自动"), "English", "简体中文" });
        }

        private void DrawLanguageSetting(ConfigEntryBase setting)
        {
            // Draws through WithInterfaceFont so that the Chinese label shows in the dynamic OS
            // font inside the manager's window.
            WithInterfaceFont(DrawLanguage);
        }

        private void DrawEditorButton(ConfigEntryBase setting)
        {
            WithInterfaceFont(() =>
            {
                // Only raises a flag here; UpdateManager acts on it in the next Update, outside
                // the manager's drawing code.
                if (GUILayout.Button(T("Open editor", "打开迷瘴编辑器"))) openFromManager = true;
            });
        }

        private void DrawCurrentRoom()
        {
            // Only a layout, or the very first call, rebuilds the list. Layout runs first in each
            // frame, so the repaint and input events after it draw the same controls, and the room
            // state is read once per frame and not once per IMGUI event.
            if (Event.current.type == EventType.Layout || currentRoomSections == null)
                currentRoomSections = ReadCurrentRoom();

            // New styles are built on each call from the current skin, with word wrap so that long
            // lines fit the scroll area's width.
            GUIStyle label = new GUIStyle(GUI.skin.label) { wordWrap = true };
            GUIStyle heading = new GUIStyle(label) { fontStyle = FontStyle.Bold };
            currentRoomScroll = GUILayout.BeginScrollView(
                currentRoomScroll,
                GUILayout.Height(482));
            foreach (RoomSection section in currentRoomSections)
            {
                GUILayout.BeginVertical(GUI.skin.box);
                GUILayout.Label(section.Title, heading);
                foreach (string line in section.Lines) GUILayout.Label(line, label);
                GUILayout.EndVertical();
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Checks the states in order: a running transition gives one line, and a scene with no
        /// observation gives an outside note. Otherwise it gives setup, progress, exits,
        /// lightmoths, wraiths, traps, extra groups and spools, in that order. Progress is left out
        /// for the cleared scene or when there is no player data.
        /// </summary>
        private List<RoomSection> ReadCurrentRoom()
        {
            List<RoomSection> sections = new List<RoomSection>();
            Scene scene = SceneManager.GetActiveScene();
            if (inspectedScene != scene.handle)
            {
                inspectedScene = scene.handle;
                // A new scene handle resets the scroll position, so a long list from the previous
                // room does not leave the view scrolled down.
                currentRoomScroll = Vector2.zero;
            }
            GameManager game = GameManager.UnsafeInstance;
            if (game && game.IsInSceneTransition)
            {
                sections.Add(new RoomSection(T("Room transition in progress", "正在切换房间")));
                return sections;
            }

            RoomObservation observation = RoomObservation.For(scene);
            if (observation == null)
            {
                sections.Add(new RoomSection(
                    T("Outside The Mist", "当前不在迷瘴"),
                    T("Enter a Mist room to inspect its live state.", "进入迷瘴房间后可查看实时状态。")));
                return sections;
            }

            MazeController controller = MazeController.NewestInstance;
            // NewestInstance can belong to another loaded scene. Such a controller is dropped, so
            // the counts shown always come from the inspected room.
            if (controller && controller.gameObject.scene != scene) controller = null;
            PlayerData player = PlayerData.instance;
            // Current looks up the visit by the controller's scene. It is only asked when a
            // controller of this scene exists; otherwise the room counts as a vanilla visit.
            Visit visit = controller ? Current() : null;
            RoomSection setup = new RoomSection(SceneLabel(scene.name) + "  ·  " + scene.name);
            // Until the observation is populated, only a waiting line shows. After that, a visit
            // with a replay reads as a restored DebugMod layout, a visit without one as a practice
            // visit, and no visit as vanilla. The cleared scene skips the waiting state.
            if (observation.Populated || scene.name == RoomObservation.Completed)
                setup.Lines.Add(visit == null
                    ? T("Vanilla visit", "原版布置")
                    : visit.Replay != null
                        ? T("Restored DebugMod layout", "已恢复 DebugMod 布置")
                        : T("Practice visit", "练习房间布置"));
            else
                setup.Lines.Add(T("Waiting for room generation", "等待房间生成完成"));
            sections.Add(setup);

            if (player != null && scene.name != RoomObservation.Completed)
            {
                RoomSection progress = new RoomSection(T("Progress", "计分与进度"));
                // The count of correct exits left is only known from a controller. Without one the
                // score line ends after the player's score, for example "Score 3".
                string score = controller
                    ? T("   ·   Correct exits left ", "   ·   剩余分数 ") + controller.CorrectDoorsLeft
                    : "";
                progress.Lines.Add(T("Score ", "当前分数 ")
                    + player.CorrectMazeDoorsEntered + score);
                progress.Lines.Add(T("Wrong exits ", "连续错门 ")
                    + player.IncorrectMazeDoorsEntered
                    + (controller ? T("   ·   Wrong-exit allowance left ", "   ·   距错门阈值 ")
                        + controller.IncorrectDoorsLeft : ""));
                progress.Lines.Add(T("Crossing entered ", "已进中途长廊 ")
                    + YesNo(player.EnteredMazeRestScene)
                    + T("   ·   Needolin obtained ", "   ·   已取得织忆弦针 ")
                    + YesNo(player.hasNeedolin));
                // The native multipliers are shown only for catalog rooms, and only after both
                // were captured for this scene.
                if (Catalog.Find(scene.name) != null
                    && observation.TrapMultiplier.HasValue
                    && observation.WraithMultiplier.HasValue)
                {
                    progress.Lines.Add(
                        T("Native trap multiplier ", "原版陷阱生成系数 ")
                        + DecimalValue(observation.TrapMultiplier.Value)
                        + T("   ·   Native wraith multiplier ", "   ·   原版丝魂生成系数 ")
                        + DecimalValue(observation.WraithMultiplier.Value));
                }
                if (Doors.IsRecovering(player))
                    progress.Lines.Add(T(
                        "A return exit is required to regain the lost point.",
                        "当前需走指定回走门补回扣除的一分。"));
                sections.Add(progress);
            }

            sections.Add(InspectDoors(scene, controller, player));
            // Rescans, subject to its throttle, before the actor sections read the cached arrays.
            RefreshRoomObjects(scene, observation.Populated);
            // Spawns[0] holds the lightmoth spawn points and Spawns[1] the wraith spawn points;
            // they are listed beside the live objects they belong to.
            sections.Add(InspectActors(
                T("Lightmoths", "丝蝇"),
                observation.Spawns[0], liveFlies));
            sections.Add(InspectActors(
                T("Wraiths", "丝魂"),
                observation.Spawns[1],
                liveWraiths.Where(w => w).Select(w => w.gameObject)));
            sections.Add(InspectTraps(observation));
            sections.Add(InspectExtraGroups(observation));
            sections.Add(InspectSpools());
            return sections;
        }

        /// <summary>
        /// Lists every transition point of the scene, sorted by ordinal name, with its correct-door
        /// number, an arrival mark and its destination. While a controller exists but has not
        /// linked its doors yet, only a waiting line is returned; with no controller the list is
        /// built with no correct doors.
        /// </summary>
        private static RoomSection InspectDoors(
            Scene scene,
            MazeController controller,
            PlayerData player)
        {
            RoomSection section = new RoomSection(T("Exits and destinations", "出入口与目的地"));
            if (controller && !controller.IsDoorLinkComplete)
            {
                section.Lines.Add(T("Waiting for door connections", "等待游戏连门"));
                return section;
            }

            // Destroyed entries of the correct-door list are filtered out. The remaining order
            // gives the numbers shown as Correct #1, #2 and so on.
            TransitionPoint[] correct = controller
                ? controller.EnumerateCorrectDoors().Where(g => g).ToArray()
                : new TransitionPoint[0];
            TransitionPoint[] gates = TransitionPoint.TransitionPoints
                .Where(g => g && g.gameObject.scene == scene)
                .OrderBy(g => g.name, StringComparer.Ordinal)
                .ToArray();
            string arrival = player == null ? null : player.PreviousMazeTargetDoor;
            // The arrival gate is named only when this scene has a gate with that name, so a stale
            // target from another room is not shown.
            if (gates.Any(g => g.name == arrival))
                section.Lines.Add(T("Arrival gate ", "来时门 ") + arrival);
            if (correct.Length == 0 && controller)
                section.Lines.Add(T("No gate marked correct", "本房无计分正确门"));

            foreach (TransitionPoint gate in gates)
            {
                // IndexOf gives -1 for gates not in the correct list, which then get no mark;
                // index 0 is shown as "Correct #1".
                int number = Array.IndexOf(correct, gate);
                string marks = number >= 0
                    ? T("Correct #", "正确 #") + (number + 1) + "   "
                    : "";
                if (gate.name == arrival) marks += T("Arrival   ", "来时门   ");
                // An empty target or "[dynamic]" reads as no destination. Otherwise it shows the
                // room label and, when present, the entry point, for example "M3 / door name".
                string target = string.IsNullOrEmpty(gate.targetScene)
                        || gate.targetScene == "[dynamic]"
                    ? T("No destination", "无连接目的地")
                    : SceneLabel(gate.targetScene)
                        + (string.IsNullOrEmpty(gate.entryPoint)
                            ? ""
                            : " / " + gate.entryPoint);
                section.Lines.Add(marks + gate.name + "   →   " + target);
            }
            if (gates.Length == 0) section.Lines.Add(T("No exits found", "未读到房间出口"));
            return section;
        }

        /// <summary>
        /// Rescans at most every 0.65 s after generation and every 0.2 s while waiting for it; a
        /// change of scene handle rescans at once. Unscaled time keeps the timer running while the
        /// game's time scale is zero.
        /// </summary>
        private void RefreshRoomObjects(Scene scene, bool populated)
        {
            // Inspection is a convenience view, not a production rescue scan.
            if (inspectedLiveScene == scene.handle
                && Time.unscaledTime < refreshLiveObjects) return;
            inspectedLiveScene = scene.handle;
            refreshLiveObjects = Time.unscaledTime + (populated ? 0.65f : 0.2f);
            GameObject[] roots = scene.GetRootGameObjects();
            // Lightmoths are matched only among root objects. Wraiths and spools are searched
            // through all children, inactive ones included, because GetComponentsInChildren is
            // called with true.
            liveFlies = roots.Where(root =>
                RoomObservation.IsInstanceOf(root, "Silkfly Mistmaze")).ToArray();
            liveWraiths = roots.SelectMany(root =>
                root.GetComponentsInChildren<HealthManager>(true))
                .Where(w => RoomObservation.IsInstanceOf(w.gameObject, "Wraith"))
                .ToArray();
            liveSpools = roots.SelectMany(root =>
                root.GetComponentsInChildren<Breakable>(true))
                .Where(s => SilkSpoolControl.IsSpool(s.name)).ToArray();
        }
        /// <summary>
        /// Numbers the spawn points from 1, then lists the positions of the actors active in the
        /// hierarchy. Objects whose names lack the "(Clone)" suffix are marked as scene objects.
        /// </summary>
        private static RoomSection InspectActors(
            string title,
            IList<Spot> spawns,
            IEnumerable<GameObject> actors)
        {
            RoomSection section = new RoomSection(
                title + T("   ·   Spawn points ", "   ·   生成点 ") + spawns.Count);
            for (int i = 0; i < spawns.Count; i++)
            {
                Spot spawn = spawns[i];
                section.Lines.Add((i + 1) + ". " + spawn.Name + " "
                    + Coordinates(spawn.X, spawn.Y));
            }
            string[] positions = actors
                .Where(obj => obj && obj.activeInHierarchy)
                .Select(obj => WorldPosition(obj.transform)
                    + (obj.name.EndsWith("(Clone)", StringComparison.Ordinal)
                        ? ""
                        : T(
                            " [scene object]",
                            "［场景预置］")))
                .ToArray();
            section.Lines.Add(T("Current positions", "当前坐标")
                + " (" + positions.Length + ")"
                + (positions.Length == 0
                    ? ""
                    : "   " + string.Join("   ", positions)));
            return section;
        }

        /// <summary>
        /// Each trap pick whose id has a group record is shown through AddGroup; picks without one
        /// are shown as single traps. The header count is the number of picks.
        /// </summary>
        private static RoomSection InspectTraps(RoomObservation observation)
        {
            RoomSection section = new RoomSection(
                T("Selected trap pool entries", "入选的普通陷阱")
                + " (" + observation.TrapPicks.Count + ")");
            foreach (RoomObservation.TrapPick pick in observation.TrapPicks)
            {
                RoomObservation.GroupPick group;
                if (observation.Groups.TryGetValue(pick.Id, out group))
                {
                    AddGroup(section, group);
                }
                else
                {
                    // A selected single trap is also a count pick. Show it even
                    // though its trap pool has no selection or variant group.
                    section.Lines.Add(TrapLabel(ShortName(pick.Path))
                        + T("   ·   Individual trap   ·   ", "   ·   单独陷阱   ·   ")
                        + ActiveLabel(pick.Object));
                }
            }
            if (observation.TrapPicks.Count == 0)
                section.Lines.Add(T(
                    "No trap pool entries selected",
                    "本次未抽中普通陷阱"));
            return section;
        }

        /// <summary>
        /// Only groups flagged Extra are listed, sorted by ordinal path, so the order stays the
        /// same between frames.
        /// </summary>
        private static RoomSection InspectExtraGroups(RoomObservation observation)
        {
            RoomObservation.GroupPick[] extras = observation.Groups.Values
                .Where(group => group.Extra)
                .OrderBy(group => group.Path, StringComparer.Ordinal)
                .ToArray();
            RoomSection section = new RoomSection(
                T("Extra groups", "额外组") + " (" + extras.Length + ")");
            foreach (RoomObservation.GroupPick extra in extras) AddGroup(section, extra);
            if (extras.Length == 0)
                section.Lines.Add(T(
                    "No extra groups activated",
                    "本次未启用额外组"));
            return section;
        }

        /// <summary>
        /// Adds a header line for the group, then one line per chosen variant, numbered from 1. A
        /// group with no choices gets a single "No active variant" line.
        /// </summary>
        private static void AddGroup(RoomSection section, RoomObservation.GroupPick group)
        {
            section.Lines.Add(ShortName(group.Path) + "   ·   "
                + ActiveLabel(group.Object));
            if (group.Choices.Length == 0)
                section.Lines.Add(T("    No active variant", "    未启用变体"));
            foreach (RoomObservation.VariantPick choice in group.Choices)
            {
                string line = T("    Variant #", "    变体 #") + (choice.Index + 1)
                    + "  " + TrapLabel(choice.Name);
                // An empty branch is labelled as such and gets no position. A present object gets
                // its world position. A missing or inactive object also gets the inactive label,
                // so an empty branch with no object shows both.
                if (choice.Empty) line += T("   ·   Empty branch", "   ·   空分支");
                else if (choice.Object)
                    line += "   " + WorldPosition(choice.Object.transform);
                if (!choice.Object || !choice.Object.activeInHierarchy)
                    line += "   ·   " + ActiveLabel(choice.Object);

                // Variant objects whose names start with "GameObject" are shown with the labels of
                // their direct children, joined with a comma, or with the Chinese list mark.
                if (!choice.Empty && choice.Object
                    && choice.Object.name.StartsWith(
                        "GameObject",
                        StringComparison.Ordinal))
                {
                    Transform content = choice.Object.transform;
                    List<string> parts = new List<string>();
                    for (int i = 0; i < content.childCount; i++)
                        parts.Add(TrapLabel(content.GetChild(i).name));
                    if (parts.Count > 0)
                        line += "   ·   " + string.Join(
                            T(", ", "、"),
                            parts.ToArray());
                }
                section.Lines.Add(line);
            }
        }

        /// <summary>
        /// Lists the cached spools that still exist, are active in the hierarchy and are not
        /// broken. A negative value from RemainingSilk is shown as unavailable instead of a number.
        /// </summary>
        private RoomSection InspectSpools()
        {
            Breakable[] active = liveSpools.Where(
                spool => spool && spool.gameObject.activeInHierarchy && !spool.IsBroken)
                .ToArray();
            RoomSection section = new RoomSection(
                T("Intact silk spools", "当前完好线轴")
                + " (" + active.Length + ")");
            foreach (Breakable spool in active)
            {
                int silk = SilkSpoolControl.RemainingSilk(spool);
                section.Lines.Add(TrapLabel(spool.name) + "  "
                    + WorldPosition(spool.transform) + "  ·  "
                    + (silk < 0
                        ? T("Silk amount unavailable", "读不到丝量")
                        : T("Silk left ", "剩余灵丝 ") + silk));
            }
            return section;
        }

        /// <summary>
        /// A catalog room at index i is shown as the name at the same index in RoomNames, for
        /// example index 0 as "M1". A few known non-catalog scenes get fixed labels; any other name
        /// is returned unchanged.
        /// </summary>
        private static string SceneLabel(string name)
        {
            int room = Array.FindIndex(Catalog.Rooms, r => r.Name == name);
            if (room >= 0) return RoomNames[room];
            switch (name)
            {
                case RoomObservation.Entrance:
                    return T("Mist Entrance", "入口长廊");
                case Doors.Cross: return T("Crossing", "中途长廊");
                case Doors.Hall: return T("Last Hall", "出口长廊");
                case RoomObservation.Completed: return T("Cleared Mist", "迷瘴消散后的房间");
                case "Dust_09": return T("Exhaust Organ", "废鸣管风琴");
                default: return name;
            }
        }
        private static string ActiveLabel(GameObject obj)
        {
            return obj && obj.activeInHierarchy
                ? T("Active", "已激活")
                : T("Inactive now", "当前不活动");
        }
        private static string YesNo(bool yes) { return yes ? T("Yes", "是") : T("No", "否"); }
        private static string ShortName(string path)
        {
            // With no slash, LastIndexOf returns -1 and the whole path is returned; "a/b/c" gives
            // "c".
            return path.Substring(path.LastIndexOf('/') + 1);
        }
        private static string WorldPosition(Transform t)
        {
            Vector3 p = t.position;
            return Coordinates(p.x, p.y);
        }

        private static string Coordinates(float x, float y)
        {
            return "(" + DecimalValue(x) + ", " + DecimalValue(y) + ")";
        }

        /// <summary>
        /// Formats with invariant culture and at most two decimals, so 3.456 gives "3.46", 2 gives
        /// "2" and -0.5 gives "-0.5", whatever the system locale.
        /// </summary>
        private static string DecimalValue(float value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// While the editor is open and the plugin is ready, the cursor is forced unlocked and
        /// visible on every frame. The game's previous cursor state is saved only on the first such
        /// frame, so it is not overwritten by the forced values. Once the editor closes,
        /// ReleaseCursor puts the saved state back.
        /// </summary>
        private void LateUpdate()
        {
            if (open && ready)
            {
                if (!cursorOwned)
                {
                    previousLock = Cursor.lockState;
                    previousCursor = Cursor.visible;
                    cursorOwned = true;
                }
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                return;
            }
            ReleaseCursor();
        }

        /// <summary>
        /// Does nothing unless the cursor state was saved, so closing twice, or OnDestroy without
        /// an open, leaves the cursor alone.
        /// </summary>
        private void ReleaseCursor()
        {
            if (!cursorOwned) return;
            Cursor.lockState = previousLock;
            Cursor.visible = previousCursor;
            cursorOwned = false;
        }
        /// <summary>
        /// One plan per catalog room name, filled in Awake. The editor edits these objects in
        /// place, and Persist writes all of them to the config as JSON.
        /// </summary>
        internal readonly Dictionary<string, Plan> Plans = new Dictionary<string, Plan>();
        /// <summary>
        /// Labels "M1" to "M8", used by index together with Catalog.Rooms.
        /// </summary>
        static readonly string[] RoomNames = Enumerable.Range(1, 8).Select(i => "M" + i).ToArray();
        internal static Plugin Instance;
        /// <summary>
        /// The DebugMod load being tracked, or null. At most one is tracked at a time;
        /// BeginDebugLoad replaces any earlier one.
        /// </summary>
        static DebugArrival debugArrival;
        /// <summary>
        /// Both texts are kept, so Message follows a later language switch.
        /// </summary>
        static string messageEnglish = "";
        static string messageChinese = "";
        /// <summary>
        /// Visits keyed by scene handle. A handle stays here until its scene unloads, so the setup
        /// of one stay is decided once and reused.
        /// </summary>
        static readonly Dictionary<int, Visit> visits = new Dictionary<int, Visit>();
        /// <summary>
        /// Handles already settled as vanilla. For checks them before building a visit, so a room
        /// never switches to practice in the middle of a stay.
        /// </summary>
        static readonly HashSet<int> passiveRooms = new HashSet<int>();
        /// <summary>
        /// Handles of rooms entered by the tracked DebugMod load.
        /// </summary>
        static readonly HashSet<int> debugRooms = new HashSet<int>();
        /// <summary>
        /// One generator shared by all visits.
        /// </summary>
        static readonly System.Random random = new System.Random();
        /// <summary>
        /// True from BeginDebugLoad until EndDebugLoad marks the same load finished.
        /// </summary>
        internal static bool LoadingDebug { get { return debugArrival != null && !debugArrival.Finished; } }

        internal static string Message { get { return T(messageEnglish, messageChinese); } }
        internal static string GameVersion { get; private set; }
        internal static bool AllowsJuggling { get; private set; }
        internal static string ModeLabel
        {
            get
            {
                return AllowsJuggling
                    ? T("Room juggling", "支持切房技巧")
                    : T("No room juggling", "不支持切房技巧");
            }
        }

        /// <summary>
        /// Stays true after practice is turned off while any visit still exists, so rooms already
        /// set up keep running until they unload.
        /// </summary>
        internal static bool MayRun
        {
            get { return Instance != null && Instance.ready && (Instance.enabledPractice.Value || visits.Count > 0); }
        }

        /// <summary>
        /// Stores both texts for the editor's status line and logs the text in the current
        /// language.
        /// </summary>
        internal static void Note(string en, string zh)
        {
            messageEnglish = en;
            messageChinese = zh;
            if (Instance) Instance.Logger.LogInfo(Message);
        }

        /// <summary>
        /// Uses DeclaredMethod, so only methods declared on that exact type match. A missing method
        /// throws, which makes Awake undo its patches and stay not ready.
        /// </summary>
        static MethodInfo Require(Type t, string method)
        {
            MethodInfo m = AccessTools.DeclaredMethod(t, method);
            if (m == null) throw new MissingMethodException(t.FullName, method);
            return m;
        }
        /// <summary>
        /// A null prefix or postfix name skips that side. The patch goes through the shared harmony
        /// instance, so UnpatchSelf removes it.
        /// </summary>
        void Hook(Type t, string m, Type target, string pre, string post)
        {
            harmony.Patch(Require(t, m),
                pre == null ? null : new HarmonyMethod(Require(target, pre)),
                post == null ? null : new HarmonyMethod(Require(target, post)));
        }
        ConfigEntry<bool> enabledPractice;
        ConfigEntry<bool> restoreSave;
        ConfigEntry<KeyboardShortcut> menuKey;
        ConfigEntry<KeyboardShortcut> warpKey;
        ConfigEntry<string> savedPlans;
        Harmony harmony;
        MethodInfo warpMethod;
        bool debugAttached, ready, open;
        /// <summary>
        /// The window position and size in GUI units before scaling; OnGUI clamps the position to
        /// the scaled screen.
        /// </summary>
        Rect window = new Rect(32, 28, 750, 586);
        Vector2 scroll;
        int editRoom, tab, page;
        Font font;
        /// <summary>
        /// triedFont makes the font be created only once, even if that fails; a null font leaves
        /// the skin's font in place.
        /// </summary>
        bool triedFont, cursorOwned, previousCursor;
        CursorLockMode previousLock;
        /// <summary>
        /// Each step depends on the one before: settings, game version, the juggling mode, the
        /// saved presets, then the hooks. ready is set only after all of them succeed.
        /// </summary>
        void Awake()
        {
            // Set first so that T and Note can reach the instance while the settings are bound.
            Instance = this;
            try
            {
                language = Config.Bind(
                    "Interface", "Language", InterfaceLanguage.Auto,
                    Setting(
                        "Language",
                        "界面语言",
                        "Auto follows the system language.",
                        "自动模式跟随系统语言。",
                        60,
                        DrawLanguageSetting));
                // The language entry is labelled before the version check, which can throw, so it
                // is already localized if startup stops there.
                LocalizeSettings();
                // Reads the game's GAME_VERSION constant by reflection. If the type or the field
                // is missing, the null dereference is caught below and startup fails.
                Type constants = typeof(MazeController).Assembly
                    .GetType("Constants");
                FieldInfo version = constants.GetField(
                    "GAME_VERSION",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                GameVersion = (string)version.GetRawConstantValue();
                AllowsJuggling = SelectJugglingMode(GameVersion);
                // Without room juggling the plugin needs the game's return flag, so a game build
                // without it is refused.
                if (!AllowsJuggling && !Doors.HasReturnFlag)
                    throw new NotSupportedException(T(
                        "The Mist return state is unavailable in game version " + GameVersion + ".",
                        "无法读取游戏版本 " + GameVersion + " 的迷瘴折返状态。"));
                enabledPractice = Config.Bind(
                    "Practice",
                    "Enabled",
                    false,
                    Setting(
                        "Enable Mist practice",
                        "启用迷瘴练习",
                        "Apply presets on entry to M1 through M8.",
                        "再次进入 M1 至 M8 时应用设置。",
                        40));
                enabledPractice.SettingChanged += TrainingChanged;
                restoreSave = Config.Bind(
                    "Practice",
                    "RestoreDebugLayout",
                    true,
                    Setting(
                        "Restore saved layout",
                        "读档时恢复房间布局",
                        "Restore the layout from a DebugMod savestate made on this game version. Turn off to use the current preset.",
                        "读取同版本的 DebugMod 存档时恢复保存的布局。关闭后使用当前房间方案。",
                        30));
                menuKey = Config.Bind(
                    "Practice",
                    "Menu",
                    new KeyboardShortcut(KeyCode.F7, KeyCode.LeftControl),
                    Setting(
                        "Editor shortcut",
                        "编辑器快捷键",
                        "Open or close the Mist Practice editor.",
                        "打开或收起迷瘴编辑器。",
                        20));
                warpKey = Config.Bind(
                    "Practice",
                    "WarpShortcut",
                    new KeyboardShortcut(KeyCode.None),
                    Setting(
                        "Enable & warp shortcut",
                        "启用并传送快捷键",
                        "Enable practice and warp to the selected room preset and entrance, even with the editor closed.",
                        "启用练习并传送到编辑器所选房间的指定入口，收起编辑器后也可使用。",
                        19));
                // A button-only entry: its value is never read, and its drawer only opens the
                // editor.
                Config.Bind(
                    "Practice",
                    "Editor",
                    false,
                    Setting(
                        "Room editor",
                        "房间编辑器",
                        "Inspect the current room, edit presets, or warp to an entrance.",
                        "查看当前房间、编辑方案或传送。",
                        50,
                        DrawEditorButton));
                // Hidden from the manager with Browsable false; it holds the JSON written by
                // Persist.
                savedPlans = Config.Bind(
                    "Practice",
                    "RoomPlans",
                    "{}",
                    new ConfigDescription(
                        "Presets saved in the room editor.",
                        null,
                        new ConfigurationManagerAttributes
                            { Browsable = false }));
                LocalizeSettings();
                language.SettingChanged += LanguageChanged;
                Dictionary<string, Plan> saved;
                try {
                    // Only JSON errors are caught here. Unreadable presets leave saved as null, so
                    // every room falls back to a new Plan.
                    saved = JsonConvert.DeserializeObject<Dictionary<string, Plan>>(savedPlans.Value);
                } catch (JsonException error) {
                    Logger.LogWarning(error);
                    Note(
                        "Room presets could not be read. Using defaults until you save again.",
                        "无法读取房间方案。重新保存方案前使用默认设置。");
                    saved = null;
                }
                // Every catalog room gets a plan. A missing entry or one that fails ValidPlan is
                // replaced by defaults, so Plans[room.Name] always finds a plan for catalog rooms.
                foreach (Room room in Catalog.Rooms)
                {
                    Plan plan;
                    if (saved == null || !saved.TryGetValue(room.Name, out plan)
                            || !ValidPlan(plan, room))
                        plan = new Plan();
                    Plans[room.Name] = plan;
                }

                // Each Hook throws if its target or handler is missing, and the catch below
                // removes any patches already applied.
                harmony = new Harmony(Id);
                Hook(typeof(MazeController), "Activate", typeof(Doors), "BeforeActivate", null);
                Hook(typeof(GameManager), "BeginSceneTransition", typeof(Plugin), null, "TransitionStarted");
                Hook(typeof(MazeController), "LinkDoors", typeof(Doors), null, "AfterLink");
                Hook(typeof(GameObjectIsNull), "DoIsGameObjectNull", typeof(Generation), "BeforeNull", null);
                Hook(typeof(MultiplyIntByFloat), "DoMultiply", typeof(Generation), null, "AfterCount");
                Hook(typeof(GetRandomChildSceneSeed), "DoGetRandomChild", typeof(Generation), null, "AfterPick");
                Hook(typeof(ActivateAllChildren), "OnEnter", typeof(Generation), "AtMusic", null);
                Hook(typeof(ActivateRandomChildren), "OnEnable", typeof(Generation), "BeforeVariant", "AfterVariant");
                // The two silk spool hooks are applied only when SilkSpoolControl reports support;
                // the spool tab shows a notice otherwise.
                if (SilkSpoolControl.Supported)
                {
                    Hook(typeof(PersistentBoolItem), "TryGetValue", typeof(SilkSpoolControl), "BeforeLoadSilk", null);
                    Hook(typeof(PersistentBoolItem), "SaveValue", typeof(SilkSpoolControl), "BeforeSaveSilk", null);
                }
                if (Chainloader.PluginInfos.ContainsKey(WarpId))
                {
                    // QuickWarp is optional. If it is loaded, GetType with throwOnError fails
                    // loudly when its Warp type is missing, and TryWarp is then kept for Warp to
                    // invoke.
                    Type warp = Chainloader.PluginInfos[WarpId].Instance.GetType().Assembly.GetType("QuickWarp.Warp", true);
                    warpMethod = Require(warp, "TryWarp");
                    if (!Doors.PatchQuickWarp(harmony, AccessTools.DeclaredMethod(warp, "TryWarpCoroutine")))
                        Logger.LogWarning("QuickWarp arrival detection is unavailable. Normal room transitions still use the game’s progress.");
                }
                if (Chainloader.PluginInfos.ContainsKey(DebugId))
                {
                    DebugBridge.Attach();
                    debugAttached = true;
                }
                SceneManager.sceneUnloaded += Unload;
                // Set last, so a failure at any earlier step leaves the plugin inert.
                ready = true;
                Logger.LogInfo(
                    "Mist Practice ready | game " + GameVersion
                    + " | " + ModeLabel
                    + " | QuickWarp=" + (warpMethod != null)
                    + " | DebugMod=" + debugAttached
                    + " | " + menuKey.Value);
            }
            catch (Exception error)
            {
                // Removes the patches already applied, so a partial start does not leave hooks
                // running with half of the state set.
                if (harmony != null) harmony.UnpatchSelf();
                Logger.LogError(error);
            }
        }

        /// <summary>
        /// Parses the version with System.Version. For example "1.0.28324" gives true and
        /// "1.0.29139" gives false, while "1.0.28000" and text that is not a version throw.
        /// </summary>
        internal static bool SelectJugglingMode(string gameVersion)
        {
            Version version;
            if (!Version.TryParse(gameVersion, out version)
                || version < new Version(OriginalGameVersion))
                throw new NotSupportedException(T(
                    "Could not determine the Mist rules for game version " + gameVersion + ".",
                    "无法识别游戏版本 " + gameVersion + " 的迷瘴规则。"));

            // 28324 is the original release.
            return version < new Version(1, 0, 29139);
        }
        /// <summary>
        /// Accepts a plan only if all of its collections are present, it has exactly three spawn
        /// choices with known modes, score is -1 to 8, wrong is -1 or more, rest is -1 to 1, and
        /// spool silk is -1 to 2. Each per-point silk override must have a key that is a valid
        /// spool index and a value from 0 to 2.
        /// </summary>
        static bool ValidPlan(Plan p, Room room)
        {
            return p != null && p.Spawn != null && p.Spawn.Length == 3
                && p.Spawn.All(s => s != null && s.Points != null
                    && Enum.IsDefined(typeof(PickMode), s.Mode))
                && p.Variants != null && p.Correct != null
                && p.Score >= -1 && p.Score <= 8
                && p.Wrong >= -1 && p.Rest >= -1 && p.Rest <= 1
                && p.SilkSpools != null && p.SilkSpools.Points != null
                && Enum.IsDefined(typeof(PickMode), p.SilkSpools.Mode)
                && p.SpoolSilk >= -1 && p.SpoolSilk <= 2
                && p.SpoolSilkByPoint != null
                && p.SpoolSilkByPoint.All(
                    v => v.Key >= 0 && v.Key < room.SilkSpools.Length
                        && v.Value >= 0 && v.Value <= 2);
        }
        /// <summary>
        /// Undoes what Awake set up: event handlers, the DebugMod bridge, the unload handler, the
        /// patches and all static per-scene state. Instance is cleared last.
        /// </summary>
        void OnDestroy()
        {
            ReleaseCursor();
            if (language != null) language.SettingChanged -= LanguageChanged;
            if (enabledPractice != null) enabledPractice.SettingChanged -= TrainingChanged;
            if (debugAttached) DebugBridge.Detach();
            SceneManager.sceneUnloaded -= Unload;
            if (harmony != null) harmony.UnpatchSelf();
            visits.Clear();
            passiveRooms.Clear();
            debugRooms.Clear();
            RoomObservation.Clear();
            debugArrival = null;
            Doors.ClearWarp();
            Instance = null;
        }
        /// <summary>
        /// Drops every record for the unloading handle, so a later scene that reuses the handle
        /// starts fresh.
        /// </summary>
        static void Unload(Scene scene)
        {
            visits.Remove(scene.handle);
            passiveRooms.Remove(scene.handle);
            debugRooms.Remove(scene.handle);
            RoomObservation.Unload(scene);
        }

        /// <summary>
        /// Harmony postfix on BeginSceneTransition; __0 is the SceneLoadInfo argument. Only a
        /// transition whose info is the game's LastSceneLoad can advance the tracked DebugMod
        /// arrival. A transition that is not DebugMod's, or that comes after the load has ended,
        /// drops the arrival.
        /// </summary>
        static void TransitionStarted(GameManager __instance, GameManager.SceneLoadInfo __0)
        {
            Doors.OnTransition(__instance, __0);
            DebugArrival arrival = debugArrival;
            SceneLoad load = __instance.LastSceneLoad;
            if (arrival == null || load == null || __0 == null
                || !ReferenceEquals(load.SceneLoadInfo, __0)) return;
            if (arrival.Finished || !DebugBridge.IsLoading(arrival.Load)
                    || !DebugBridge.IsDebugTransition(__0))
            {
                debugArrival = null;
                return;
            }
            // The target counts as started only when the scene is the recorded room and the entry
            // gate is "dreamGate". The scene being left is recorded so that IsTarget does not
            // match it when it has the same name.
            arrival.TargetStarted = __0.SceneName == arrival.Room
                && __0.EntryGateName == "dreamGate";
            if (arrival.TargetStarted)
                arrival.PreviousHandle = SceneManager.GetActiveScene().handle;
        }

        internal static bool IsDebugVisit(Scene scene)
        {
            return debugRooms.Contains(scene.handle);
        }

        /// <summary>
        /// Any pending warp is cleared, so only this load decides the next room's setup.
        /// </summary>
        internal static void BeginDebugLoad(object load, string room, Layout replay)
        {
            Doors.ClearWarp();
            debugArrival = new DebugArrival(load, room, replay);
        }

        /// <summary>
        /// Ignores calls for a load other than the tracked one. If the target has started but For
        /// has not consumed it yet, the record is kept after the load ends so that For can still
        /// use it.
        /// </summary>
        internal static void EndDebugLoad(object load)
        {
            DebugArrival arrival = debugArrival;
            if (arrival == null || !ReferenceEquals(arrival.Load, load)) return;
            arrival.Finished = true;
            if (!arrival.TargetStarted || arrival.Consumed) debugArrival = null;
        }

        /// <summary>
        /// Does nothing while the load is still running. After that, it drops the arrival if the
        /// load never finished or was already consumed, or if the active scene is not the target
        /// and no transition is in progress.
        /// </summary>
        static void ClearFinishedDebugLoad()
        {
            DebugArrival arrival = debugArrival;
            if (arrival == null || DebugBridge.IsLoading(arrival.Load)) return;
            GameManager game = GameManager.UnsafeInstance;
            if (!arrival.Finished || arrival.Consumed
                    || (!arrival.IsTarget(SceneManager.GetActiveScene())
                        && (!game || !game.IsInSceneTransition)))
                debugArrival = null;
        }

        /// <summary>
        /// Returns the stored visit or null for handles already settled. Otherwise it settles the
        /// handle now: practice must be on, and any pending DebugMod arrival must target this scene
        /// and allow overrides. For example, with practice on and no arrival, the first call
        /// creates and stores a visit; with practice off, the handle is marked passive, and the
        /// same stay keeps returning null after practice is turned on.
        /// </summary>
        internal static Visit For(Scene scene)
        {
            if (!Instance || !Instance.ready || !scene.IsValid()) return null;
            Visit visit;
            if (visits.TryGetValue(scene.handle, out visit)) return visit;
            if (passiveRooms.Contains(scene.handle)) return null;
            Room room = Catalog.Find(scene.name);
            if (room == null) return null;
            ClearFinishedDebugLoad();
            DebugArrival arrival = debugArrival;
            bool target = arrival != null && arrival.IsTarget(scene);
            if (!Training || (arrival != null && (!target || !arrival.AllowOverrides)))
            {
                passiveRooms.Add(scene.handle);
                return null;
            }
            // The saved layout is used only for the DebugMod target, and only while Restore saved
            // layout is on.
            Layout replay = target && Instance.restoreSave.Value
                ? arrival.Replay
                : null;
            // The preset is copied, so edits made in the editor during the stay do not change the
            // running visit.
            visit = new Visit(room, Instance.Plans[room.Name].Copy(), replay, random);
            visits[scene.handle] = visit;
            if (target)
            {
                debugRooms.Add(scene.handle);
                arrival.Consumed = true;
                if (replay != null)
                    Note(
                        "Restored the room layout from the DebugMod savestate.",
                        "已恢复 DebugMod 存档中的房间布局。");
            }
            return visit;
        }
        /// <summary>
        /// The visit of the scene that owns the newest maze controller, or null when there is no
        /// controller or no visit for its scene.
        /// </summary>
        internal static Visit Current()
        {
            MazeController c = MazeController.NewestInstance;
            Visit v;
            return c && visits.TryGetValue(c.gameObject.scene.handle, out v) ? v : null;
        }
        /// <summary>
        /// True only for a visit of this scene whose protected spool set holds the id; scenes
        /// without a visit protect nothing.
        /// </summary>
        internal static bool IsProtectedSpool(Scene scene, int stateId)
        {
            Visit visit;
            return visits.TryGetValue(scene.handle, out visit)
                && visit.ProtectedSpools.Contains(stateId);
        }
        internal static bool Training { get { return Instance && Instance.ready && Instance.enabledPractice.Value; } }
        /// <summary>
        /// Writes all plans to the hidden setting and saves the config file at once.
        /// </summary>
        internal void Persist()
        {
            savedPlans.Value = JsonConvert.SerializeObject(Plans);
            Config.Save();
        }

        /// <summary>
        /// Skips the write when the value has not changed, so the toggle Draw calls on every frame
        /// does not assign the entry each time.
        /// </summary>
        void SetTraining(bool value)
        {
            if (value == enabledPractice.Value) return;
            enabledPractice.Value = value;
        }

        /// <summary>
        /// Turning practice on marks the current catalog room passive if it has no visit. Turning
        /// it off stops a pending DebugMod arrival from applying overrides and clears any warp.
        /// </summary>
        void TrainingChanged(object sender, EventArgs args)
        {
            bool on = enabledPractice.Value;
            if (on)
            {
                // Do not retroactively shuffle or cache the room the player is
                // already standing in. It takes effect on the next natural entry.
                Scene current = SceneManager.GetActiveScene();
                if (Catalog.Find(current.name) != null && !visits.ContainsKey(current.handle))
                    passiveRooms.Add(current.handle);
            }
            else
            {
                if (debugArrival != null) debugArrival.AllowOverrides = false;
                Doors.ClearWarp();
            }
            Note(on
                    ? "Practice enabled. Presets apply on room entry."
                    : "Practice disabled. The next room uses the game's layout.",
                on
                    ? "练习已开启。再次进入房间时应用方案。"
                    : "练习已关闭。再次进入房间时恢复原版规则。");
        }

        /// <summary>
        /// Clears a finished debug load and serves manager requests before the ready check. The
        /// menu key toggles the editor; the warp key is read only when it is bound and the
        /// configuration manager window is closed.
        /// </summary>
        void Update()
        {
            ClearFinishedDebugLoad();
            UpdateManager();
            if (!ready) return;
            KeyboardShortcut key = menuKey.Value;
            if (key.IsDown()) open = !open;
            else if (warpKey.Value.MainKey != KeyCode.None && warpKey.Value.IsDown()
                && !ConfigurationManagerIsOpen()) WarpSelectedRoom();
        }

        void WarpSelectedRoom()
        {
            Room room = Catalog.Rooms[editRoom];
            Warp(room, Plans[room.Name]);
        }

        /// <summary>
        /// Needs a loaded game with a hero and no transition running, and QuickWarp's TryWarp. A
        /// warp gate not in the room is replaced by the room's first gate. Presets are saved and
        /// practice is turned on before warping, so the destination room is set up on entry. The
        /// base exception's message is shown, because reflection wraps errors thrown by the invoked
        /// method.
        /// </summary>
        void Warp(Room room, Plan plan)
        {
            GameManager game = GameManager.instance;
            if (!game || !HeroController.instance || game.IsInSceneTransition)
            {
                Note("Load a game save and wait for the room transition to finish.", "请载入游戏存档，等转场结束后再传送。");
                return;
            }
            if (warpMethod == null)
            {
                Note(
                    "QuickWarp is unavailable. Enable practice and enter through an in-game gate.",
                    "QuickWarp 未加载。可开启练习，再从游戏内进入目标房间。");
                return;
            }
            if (!room.Gates.Contains(plan.WarpGate)) plan.WarpGate = room.Gates[0];
            Persist();
            SetTraining(true);
            try { warpMethod.Invoke(null, new object[] { room.Name, plan.WarpGate }); open = false; }
            catch (Exception error)
            {
                Note("Warp failed. " + error.GetBaseException().Message,
                    "传送失败。" + error.GetBaseException().Message);
            }
        }

        /// <summary>
        /// The zoom is the smallest of 1.35, width/800 and height/650: 1920×1080 gives 1.35, and
        /// 1280×720 gives about 1.108. The window is kept inside the screen in scaled units, and
        /// the matrix is restored in finally even if drawing throws.
        /// </summary>
        void OnGUI()
        {
            if (!ready || !open) return;
            Matrix4x4 originalMatrix = GUI.matrix;
            try
            {
                float zoom = Mathf.Min(
                    1.35f,
                    Mathf.Min(Screen.width / 800f, Screen.height / 650f));
                // A zero screen size gives a zoom of 0, so nothing is drawn.
                if (zoom <= 0) return;
                GUI.matrix = Matrix4x4.Scale(new Vector3(zoom, zoom, 1f));
                window.x = Mathf.Clamp(
                    window.x,
                    0,
                    Mathf.Max(0, Screen.width / zoom - window.width));
                window.y = Mathf.Clamp(
                    window.y,
                    0,
                    Mathf.Max(0, Screen.height / zoom - window.height));
                WithInterfaceFont(() => window = GUILayout.Window(
                    1296651092,
                    window,
                    Draw,
                    T("Mist Practice", "迷瘴练习"),
                    GUILayout.Width(750),
                    GUILayout.Height(586)));
            }
            finally { GUI.matrix = originalMatrix; }
        }

        /// <summary>
        /// Sets the skin font only around the draw callback and restores it in finally, so other
        /// GUI code keeps its own font.
        /// </summary>
        void WithInterfaceFont(Action draw)
        {
            Font originalFont = GUI.skin.font;
            try
            {
                if (!triedFont)
                {
                    triedFont = true;
                    font = Font.CreateDynamicFontFromOSFont(
                        new[] { "Microsoft YaHei", "SimHei", "Arial" },
                        15);
                }
                if (font) GUI.skin.font = font;
                draw();
            }
            finally { GUI.skin.font = originalFont; }
        }

        /// <summary>
        /// Draws the header toggles, then either the Current room page or the preset editor. The
        /// plan being edited is looked up again on each call, so a reset shows on the next event.
        /// </summary>
        void Draw(int id)
        {
            GUILayout.BeginHorizontal();
            SetTraining(GUILayout.Toggle(
                enabledPractice.Value,
                T("Enable practice", "启用练习")));
            restoreSave.Value = GUILayout.Toggle(
                restoreSave.Value,
                T("Restore saved layout", "读档时恢复房间布局"));
            GUILayout.FlexibleSpace();
            GUILayout.Label(GameVersion + " · " + ModeLabel);
            if (GUILayout.Button(T("Close", "关闭"), GUILayout.Width(80))) open = false;
            GUILayout.EndHorizontal();

            page = GUILayout.Toolbar(
                page,
                new[] { T("Room presets", "房间方案"), T("Current room", "当前房间") });
            // The inspector page returns early but still sets the drag strip, so the window can be
            // moved from either page.
            if (page == 1)
            {
                DrawCurrentRoom();
                GUI.DragWindow(new Rect(0, 0, 650, 22));
                return;
            }

            MazeController controller = MazeController.NewestInstance;
            string visit = T(
                "Outside the editable maze rooms",
                "当前未进入可编辑的迷瘴房间");
            Room active = controller
                ? Catalog.Find(controller.gameObject.scene.name)
                : null;
            // A non-null active room implies the controller exists. The summary waits for the door
            // link so that the correct-door list is final.
            if (active != null && controller.IsDoorLinkComplete)
            {
                PlayerData player = PlayerData.instance;
                // Uses the room's catalog index to pick its M label.
                visit = RoomNames[Array.IndexOf(Catalog.Rooms, active)]
                    + T("   Entry ", "   入口 ") + player.PreviousMazeTargetDoor
                    + T("   Score ", "   当前分数 ") + player.CorrectMazeDoorsEntered
                    + T("   Left ", "   剩余分数 ") + controller.CorrectDoorsLeft
                    + T("   Correct exits ", "   正确出口 ")
                    + string.Join(T(", ", "、"), controller.EnumerateCorrectDoors()
                        .Select(g => g.name).ToArray());
            }
            GUILayout.Label(visit);

            int selected = GUILayout.Toolbar(editRoom, RoomNames);
            // Switching rooms resets the scroll position; the tab switch below does the same.
            if (selected != editRoom) { editRoom = selected; scroll = Vector2.zero; }
            Room room = Catalog.Rooms[editRoom];
            Plan p = Plans[room.Name];

            int selectedTab = GUILayout.Toolbar(tab, new[]
            {
                T("Progress & Exits", "进度与出口"),
                T("Lightmoths", "丝蝇"),
                T("Wraiths", "丝魂"),
                T("Traps", "陷阱"),
                T("Silk spools", "线轴")
            });
            if (selectedTab != tab) { tab = selectedTab; scroll = Vector2.zero; }

            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(345));
            // Tab 0 is progress and exits, tab 4 is spools, and tabs 1 to 3 map to spawn
            // categories 0 to 2: lightmoths, wraiths and traps.
            if (tab == 0) DoorPanel(room, p);
            else if (tab == 4) SpoolPanel(room, p);
            else SpawnPanel(room, p, tab - 1);
            GUILayout.EndScrollView();

            GUILayout.FlexibleSpace();
            GUILayout.Label(string.IsNullOrEmpty(Message)
                ? T("Presets apply on room entry. Warp below to start a new attempt.",
                    "再次进入房间时应用方案。可选下方入口开始练习。")
                : Message);
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("Warp entrance", "传送入口"), GUILayout.Width(115));
            // Edits the plan's warp gate in place; Persist saves it with the other changes.
            p.WarpGate = GateSelect(p.WarpGate, room.Gates);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(T("Save presets", "保存全部方案")))
            {
                Persist();
                Note(
                    "Presets saved. They apply on room entry.",
                    "方案已保存，再次进入对应房间时生效。");
            }
            if (GUILayout.Button(
                T("Enable & warp to ", "启用并传送到 ") + RoomNames[editRoom]))
                WarpSelectedRoom();
            if (GUILayout.Button(string.Format(
                T("Reset {0} preset", "重置 {0} 方案"),
                RoomNames[editRoom])))
            {
                // The reset replaces the plan in memory only; it is written when presets are saved
                // or a warp is made.
                Plans[room.Name] = new Plan();
                Note(
                    "Reset the room preset.",
                    "本房方案已重置。");
            }
            GUILayout.EndHorizontal();
            // Only the top 650×22 strip drags the window, so clicks on the controls below are not
            // taken as drags.
            GUI.DragWindow(new Rect(0, 0, 650, 22));
        }

        /// <summary>
        /// A current value not in the list shows as the first gate and is returned as that gate, so
        /// the value snaps to a valid one.
        /// </summary>
        static string GateSelect(string current, string[] gates)
        {
            int old = Array.IndexOf(gates, current);
            return gates[GUILayout.Toolbar(Math.Max(0, old), gates)];
        }
        /// <summary>
        /// A minus button, a value label and a plus button, clamped to min and max. A negative
        /// value shows the default label, and when min is below zero an extra button sets -1. For
        /// example, with min -1 and value 0, pressing minus gives -1, shown as "Vanilla".
        /// </summary>
        static int Step(
            string label,
            int val,
            int min,
            int max,
            string defaultLabel = null,
            float labelWidth = 146)
        {
            defaultLabel = defaultLabel ?? T("Vanilla", "沿用");
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(labelWidth));
            if (GUILayout.Button("−", GUILayout.Width(35))) val = Math.Max(min, val - 1);
            GUILayout.Label(val < 0 ? defaultLabel : val.ToString(), GUILayout.Width(112));
            if (GUILayout.Button("+", GUILayout.Width(35))) val = Math.Min(max, val + 1);
            if (min < 0 && GUILayout.Button(defaultLabel, GUILayout.Width(112))) val = -1;
            GUILayout.EndHorizontal();
            return val;
        }

        static void DoorPanel(Room room, Plan p)
        {
            // -1 leaves the player's own value; ValidPlan allows scores of 0 to 8.
            p.Score = Step(T("Score on entry", "进房分数"), p.Score, -1, 8);
            // -1 keeps the player's current count, as for score.
            p.Wrong = Step(T("Wrong exits on entry", "进房连续错门"), p.Wrong, -1, 8);
            // 0 or 1 sets whether the crossing counts as entered; -1 leaves it unchanged.
            p.Rest = Step(T("Crossing entered (1 = yes)", "已进中途长廊（1 = 是）"), p.Rest, -1, 1);
            p.ApplyProgressOnTraversal = GUILayout.Toggle(
                p.ApplyProgressOnTraversal,
                T("Apply progress on every entry, not only on a warp or a DebugMod load",
                    "每次进房都应用进度，不只在传送或 DebugMod 读档时"));
            p.FixedDoors = GUILayout.Toggle(p.FixedDoors, T("Fixed correct exits", "指定正确出口"));
            if (p.FixedDoors)
            {
                GUILayout.Label(AllowsJuggling
                    ? T("Correct exits", "正确出口")
                    : T("Correct exit (without room juggling only the first one counts)",
                        "正确出口（不支持切房技巧时只有第一个生效）"));
                GUILayout.BeginHorizontal();
                // Toggled gates are appended, so the list keeps the order they were chosen in.
                foreach (string gate in room.Gates)
                {
                    bool old = p.Correct.Contains(gate);
                    // Changes only when the toggle differs from membership, so an untouched gate
                    // keeps its place in the list.
                    if (GUILayout.Toggle(old, gate) != old)
                    {
                        if (old) p.Correct.Remove(gate);
                        else p.Correct.Add(gate);
                    }
                }
                GUILayout.EndHorizontal();
                GUILayout.Label(T("Correct exits lead to", "正确出口通往"));
                // The empty choice is shown as the game's choice. The other choices are the
                // catalog rooms plus the crossing and the last hall.
                p.Destination = SceneSelect(
                    p.Destination,
                    Catalog.Rooms.Select(r => r.Name).Concat(new[] { Doors.Cross, Doors.Hall }),
                    T("Game's choice", "由游戏决定"));
            }
            // Doors.BackLink reads these only with room juggling.
            if (!AllowsJuggling) return;
            GUILayout.Label(T("Return exit leads to", "回走门通往"));
            p.BackRoom = SceneSelect(
                p.BackRoom,
                Catalog.Rooms.Where(r => r != room).Select(r => r.Name),
                T("First room with a facing gate", "首个有相接入口的房间"));
            // The gate picker is shown only when the chosen return room is a catalog room; the
            // default choice has no gates to list.
            Room back = Catalog.Find(p.BackRoom);
            if (back != null) p.BackGate = GateSelect(p.BackGate, back.Gates);
        }

        static string SceneSelect(string current, IEnumerable<string> scenes, string none)
        {
            // Index 0 is the empty choice; an unknown current scene shows and returns it.
            string[] names = new[] { "" }.Concat(scenes).ToArray();
            int chosen = GUILayout.SelectionGrid(
                Math.Max(0, Array.IndexOf(names, current)),
                names.Select(n => n.Length == 0 ? none : SceneLabel(n)).ToArray(),
                4);
            return names[chosen];
        }

        /// <summary>
        /// The category picks both the plan's choice and the room's node list. In fixed mode the
        /// map is drawn only for lightmoths and wraiths, and each node also gets a toggle labelled
        /// with its position, or with its trap name for traps.
        /// </summary>
        void SpawnPanel(Room room, Plan p, int cat)
        {
            Choice choice = p.Spawn[cat];
            Spot[] nodes = room.Nodes[cat];
            PickControls(choice, nodes.Length, cat == 2);
            if (choice.Mode == PickMode.Fixed)
            {
                if (cat < 2) PointMap(room, choice, nodes);
                for (int n = 0; n < nodes.Length; n++)
                {
                    bool old = choice.Points.Contains(n);
                    bool now = GUILayout
                        .Toggle(old, (n + 1) + ". " + (cat == 2 ? TrapLabel(nodes[n].Name) : Position(nodes[n])));
                    if (now != old) Toggle(choice, n);
                }
            }
            if (cat != 2) return;
            if (GUILayout.Button(T(
                "Disable regular trap selection",
                "关闭普通陷阱抽选")))
            {
                // Fixed mode with no points selects no regular trap sets at all.
                choice.Mode = PickMode.Fixed;
                choice.Points.Clear();
            }
            GUILayout.Label(T(
                "Variants  ·  Extra groups are independent of trap count",
                "各组变体（额外组独立于抽选组数）"));
            foreach (Group group in room.Groups)
            {
                int selected;
                if (!p.Variants.TryGetValue(group.Path, out selected)) selected = -1;
                GUILayout.Label((group.Extra ? T(
                    "Extra group  ",
                    "额外组  ") : T("Trap set  ", "抽选组  ")) + group.Path.Split('/').Last());
                bool disable = Generation.CanDisableGroup(room, group);
                // Stored variant values are -2 for Off, -1 or absent for Vanilla, and k for child
                // k. The offset shifts them to grid indices: with Off available, index 0 is -2, 1
                // is -1 and 2 is child 0; without it, index 0 is -1 and 1 is child 0.
                int offset = disable ? 2 : 1;
                string[] choices = (disable
                    ? new[] { T("Off", "关闭"), T("Vanilla", "原版随机") }
                    : new[] { T(
                        "Vanilla (keeps room geometry)",
                        "原版随机（保留场景结构）") })
                    .Concat(group.Children.Select(x => TrapLabel(x.Name) + "  " + Position(x)))
                    .ToArray();
                // A stored value outside the valid range is shown as Vanilla.
                int displayed = selected >= -offset && selected < group.Children.Length
                    ? selected + offset
                    : offset - 1;
                int requested = GUILayout.SelectionGrid(
                    displayed, choices, 2) - offset;
                // Vanilla is stored by removing the key, so the variants map keeps only overrides.
                if (requested == -1) p.Variants.Remove(group.Path);
                else p.Variants[group.Path] = requested;
                if (requested == -2 && !group.Extra
                    && group.Children.Any(x => x.Name.StartsWith(
                        "greymoor_flip_bridge", StringComparison.Ordinal)))
                    GUILayout.Label(T(
                        "Off also removes this group's flip bridges.",
                        "关闭后，这个组的翻转桥板也不会出现。"));
            }
        }

        /// <summary>
        /// The toolbar index is cast to PickMode, so the labels follow the enum order: vanilla,
        /// fixed, then count. In count mode the count is limited to 0 through the number of nodes.
        /// </summary>
        static void PickControls(
            Choice choice,
            int count,
            bool traps)
        {
            choice.Mode = (PickMode)GUILayout.Toolbar((int)choice.Mode, new[] {
                T("Vanilla", "原版生成"),
                traps
                    ? T("Choose trap sets", "指定陷阱组")
                    : T("Choose positions", "指定点位"),
                T("Random by count", "按数量随机")
            });
            if (choice.Mode == PickMode.Count)
                choice.Count = Step(
                    traps
                        ? T("Trap set count", "抽选组数")
                        : T("Spawn count", "生成数量"),
                    choice.Count,
                    0,
                    count);
            if (choice.Mode == PickMode.Fixed)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(T("Selected ", "已选 ") + choice.Points.Count + " / " + count);
                // Select all replaces the list with every index from 0 to count - 1.
                if (GUILayout.Button(T("Select all", "全选"), GUILayout.Width(85))) choice.Points = Enumerable.Range(0, count).ToList();
                if (GUILayout.Button(T("Clear", "清空"), GUILayout.Width(70))) choice.Points.Clear();
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Shows a notice and stops when spool control is unsupported or the room has no spools.
        /// Otherwise it draws the pick controls, a room-wide silk value and a row for each spool;
        /// the per-spool override uses -1 for the room value.
        /// </summary>
        static void SpoolPanel(Room room, Plan plan)
        {
            Spot[] spools = room.SilkSpools;
            if (!SilkSpoolControl.Supported)
            {
                GUILayout.Label(T(
                    "Silk spool controls are unavailable in this game build.",
                    "当前游戏版本无法控制线轴。"));
                return;
            }
            if (spools.Length == 0)
            {
                GUILayout.Label(T(
                    "This room has no silk spool positions.",
                    "本房间没有线轴点位。"));
                return;
            }
            PickControls(plan.SilkSpools, spools.Length, false);
            if (plan.SilkSpools.Mode == PickMode.Fixed)
                PointMap(room, plan.SilkSpools, spools);
            plan.SpoolSilk = Step(
                T("Silk per spool", "每根线轴丝量"),
                plan.SpoolSilk,
                -1,
                2);
            GUILayout.Label(T(
                "Each valid needle hit grants one Silk. A spool set to 0 is empty.",
                "每次有效的织针命中补一格灵丝。丝量为 0 时是空线轴。"));
            for (int i = 0; i < spools.Length; i++)
            {
                string name = spools[i].Name.Split('/').Last();
                string label = (i + 1) + ". " + TrapLabel(name)
                    + " " + Position(spools[i]);
                if (plan.SilkSpools.Mode == PickMode.Fixed)
                {
                    bool old = plan.SilkSpools.Points.Contains(i);
                    if (GUILayout.Toggle(old, label) != old)
                        Toggle(plan.SilkSpools, i);
                }
                else GUILayout.Label(label);
                int override_;
                if (!plan.SpoolSilkByPoint.TryGetValue(i, out override_))
                    override_ = -1;
                override_ = Step(
                    T("Silk at point ", "点位丝量 ") + (i + 1),
                    override_,
                    -1,
                    2,
                    T("Use room value", "随房间设置"));
                // A negative value removes the override, so only spools set to 0, 1 or 2 are
                // stored, matching what ValidPlan accepts.
                if (override_ < 0) plan.SpoolSilkByPoint.Remove(i);
                else plan.SpoolSilkByPoint[i] = override_;
            }
        }

        /// <summary>
        /// Chinese labels for known object names, matched by ordinal comparison.
        /// </summary>
        static readonly Dictionary<string, string> TrapNames = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Dust Trap Spike Plate", "踏板尖刺" }, { "Dust Trap Spike Dropper", "落刺" }, { "Mite Trap", "捕兽夹" },
            { "greymoor_flip_bridge", "翻转桥板" },
            { "Spike Pendulum", "钉刺摆锤" }, { "Spike Pendulum Hanging", "悬挂钉刺摆锤" },
            { "Spike Pendulum Upright (1) fix", "直立钉刺摆锤 (1)" }, { "Drop Cage", "坠落吊笼" },
            { "Safe Cage", "固定吊笼" }, { "cage_mid_small_long_sway", "摆动吊笼" },
            { "cage_mid_small_long_sway drop", "坠落吊笼" }, { "cage_mid_small_longer_sway", "长摆吊笼" },
            { "break_spool_side", "横放线轴" }, { "break_spool_upright", "直立线轴" }
        };
        /// <summary>
        /// In English, spool prefixes are renamed and the rest of the name is kept; other names
        /// pass through. In Chinese, the full name is looked up first, then the part before a
        /// trailing " (n)", whose suffix is kept; for example "Mite Trap (2)" gets the label for
        /// "Mite Trap" followed by " (2)". Unknown names are returned as they are.
        /// </summary>
        static string TrapLabel(string name)
        {
            if (!UseChinese)
            {
                if (name.StartsWith("break_spool_side", StringComparison.Ordinal))
                    return "Sideways silk spool" + name.Substring("break_spool_side".Length);
                if (name.StartsWith("break_spool_upright", StringComparison.Ordinal))
                    return "Upright silk spool" + name.Substring("break_spool_upright".Length);
                return name;
            }
            string label;
            if (TrapNames.TryGetValue(name, out label)) return label;
            int suffix = name.LastIndexOf(" (", StringComparison.Ordinal);
            return suffix >= 0 && name.EndsWith(")", StringComparison.Ordinal)
                    && TrapNames.TryGetValue(name.Substring(0, suffix), out label)
                ? label + name.Substring(suffix) : name;
        }
        static string Position(Spot spot)
        {
            // One decimal in the current culture's format; the inspector's DecimalValue uses
            // invariant culture instead.
            return "(" + spot.X.ToString("0.#") + ", " + spot.Y.ToString("0.#") + ")";
        }
        /// <summary>
        /// Remove returns false when the index is absent, in which case it is added, so each call
        /// flips membership.
        /// </summary>
        static void Toggle(Choice c, int i) { if (!c.Points.Remove(i)) c.Points.Add(i); }

        /// <summary>
        /// Places numbered buttons for the nodes inside a box. Positions are scaled over the
        /// lightmoth, wraith and given nodes together, so every map of a room shares one frame. Y
        /// is inverted so that higher world Y is drawn higher. A span below 1 is divided by 1,
        /// which also avoids dividing by zero. For example, with minX 0 and maxX 100, a node at X
        /// 50 sits half of (width - 43) from the left edge plus 5.
        /// </summary>
        static void PointMap(Room room, Choice c, Spot[] nodes)
        {
            Rect r = GUILayoutUtility.GetRect(400, 142, GUILayout.ExpandWidth(true));
            GUI.Box(r, "");
            Spot[] all = room.Nodes[0].Concat(room.Nodes[1]).Concat(nodes).ToArray();
            float minX = all.Min(p => p.X), maxX = all.Max(p => p.X), minY = all.Min(p => p.Y), maxY = all.Max(p => p.Y);
            for (int i = 0; i < nodes.Length; i++)
            {
                float x = r.x + 5 + (r.width - 43) * (nodes[i].X - minX) / Mathf.Max(1, maxX - minX);
                float y = r.y + 4 + (r.height - 32) * (maxY - nodes[i].Y) / Mathf.Max(1, maxY - minY);
                Color old = GUI.backgroundColor;
                if (c.Points.Contains(i)) GUI.backgroundColor = new Color(.35f, .9f, .65f);
                if (GUI.Button(new Rect(x, y, 34, 24), (i + 1).ToString())) Toggle(c, i);
                GUI.backgroundColor = old;
            }
        }
        /// <summary>
        /// A heading and its lines, as drawn by DrawCurrentRoom; extra lines passed to the
        /// constructor become the first lines.
        /// </summary>
        sealed class RoomSection
        {
            internal readonly string Title;
            internal readonly List<string> Lines;
            internal RoomSection(string title, params string[] lines)
            {
                Title = title;
                Lines = new List<string>(lines);
            }
        }

        /// <summary>
        /// Tracks one DebugMod load. TargetStarted is set when its transition into the room begins,
        /// Finished when the load ends, and Consumed when For builds the visit. PreviousHandle
        /// keeps the scene that was left from being taken as the target.
        /// </summary>
        sealed class DebugArrival
        {
            internal readonly object Load;
            internal readonly string Room;
            internal readonly Layout Replay;
            internal bool AllowOverrides;
            internal bool TargetStarted;
            internal bool Finished;
            internal bool Consumed;
            internal int PreviousHandle;

            internal DebugArrival(object load, string room, Layout replay)
            {
                Load = load;
                Room = room;
                Replay = replay;
                // Records whether practice was on when the load began; turning practice off later
                // clears it in TrainingChanged.
                AllowOverrides = Training;
            }

            /// <summary>
            /// Matches only after the target transition has started and before the visit is built,
            /// for a scene with the recorded name whose handle differs from the scene that was
            /// left.
            /// </summary>
            internal bool IsTarget(Scene scene)
            {
                return TargetStarted && !Consumed && scene.name == Room
                    && scene.handle != PreviousHandle;
            }
        }

    }
}
