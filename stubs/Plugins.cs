// Stand-ins for the other plug-ins (DebugMod's savestates of the scene and the player's data, QuickWarp, the configuration manager) and for the one
// member src calls that Lib.Harmony lacks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using DebugMod.SaveStates;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

namespace DebugMod
{
    [BepInPlugin("io.github.hk-speedrunning.debugmod", "DebugMod", "1.0.0")]
    public sealed class DebugModPlugin : BaseUnityPlugin
    {
        SaveState slot;

        /// <summary>Stand-in member for the start: the quick savestate.</summary>
        public void QuickSave()
        {
            if (!GameManager.instance) { Logger.LogWarning("Load a game before saving a state."); return; }
            slot = SaveState.Save();
            Logger.LogInfo("Saved state in " + slot.data.saveScene);
        }

        /// <summary>Stand-in member for the start: loads the quick savestate.</summary>
        public void QuickLoad()
        {
            if (slot == null || !GameManager.instance) { Logger.LogWarning("No savestate to load."); return; }
            StartCoroutine(slot.Load());
        }
    }
}

namespace DebugMod.SaveStates
{
    public sealed class SaveState
    {
        public static event Action<SaveState> OnSave, BeforeLoad, AfterLoad;
        public static SaveState loadingSavestate;
        public readonly SaveStateData data = new SaveStateData();
        string playerData;

        public sealed class SaveStateData
        {
            public string saveScene;
            public Dictionary<string, string> customData = new Dictionary<string, string>();
        }

        sealed class DebugModSaveStateSceneLoadInfo : GameManager.SceneLoadInfo { }

        internal static SaveState Save()
        {
            var state = new SaveState();
            state.data.saveScene = SceneManager.GetActiveScene().name;
            state.playerData = JsonConvert.SerializeObject(PlayerData.instance);
            OnSave?.Invoke(state);
            return state;
        }

        internal IEnumerator Load()
        {
            BeforeLoad?.Invoke(this);
            loadingSavestate = this;
            PlayerData.instance = JsonConvert.DeserializeObject<PlayerData>(playerData);
            GameManager.instance.BeginSceneTransition(new DebugModSaveStateSceneLoadInfo { SceneName = data.saveScene, EntryGateName = "dreamGate" });
            while (GameManager.instance.IsInSceneTransition) yield return null;
            AfterLoad?.Invoke(this);
            loadingSavestate = null;
        }
    }
}

namespace QuickWarp
{
    [BepInPlugin("io.github.hk-speedrunning.quickwarp", "QuickWarp", "1.0.0")]
    public sealed class QuickWarpPlugin : BaseUnityPlugin
    {
        internal static QuickWarpPlugin Instance;
        void Awake() => Instance = this;
    }

    public static class Warp
    {
        public static void TryWarp(string scene, string gate) => QuickWarpPlugin.Instance.StartCoroutine(TryWarpCoroutine(scene, gate));

        static IEnumerator TryWarpCoroutine(string scene, string gate)
        {
            GameManager.instance.BeginSceneTransition(new GameManager.SceneLoadInfo { SceneName = scene, EntryGateName = gate });
            while (GameManager.instance.IsInSceneTransition) yield return null;
        }
    }
}

namespace ConfigurationManager
{
    /// <summary>F1 shows a window of every plug-in's browsable settings, highest Order first.</summary>
    [BepInPlugin("com.bepis.bepinex.configurationmanager", "Configuration Manager", "1.0.0")]
    public sealed class ConfigurationManager : BaseUnityPlugin
    {
        sealed class Setting
        {
            internal ConfigEntryBase Entry;
            internal string Name, Description;
            internal int Order;
            internal bool Browsable = true, HideDefaultButton;
            internal Action<ConfigEntryBase> Drawer;
        }

        List<Setting> settings = new List<Setting>();
        bool displaying;

        public bool DisplayingWindow
        {
            get => displaying;
            set { if (value) BuildSettingList(); displaying = value; }
        }

        void Update()
        {
            // The F1 key is fixed here, whereas the public Configuration Manager lets the user set
            // its shortcut.
            if (Input.GetKeyDown(KeyCode.F1)) DisplayingWindow = !DisplayingWindow;
        }

        void BuildSettingList()
        {
            settings = Chainloader.PluginInfos.Values.Where(p => p.Instance).SelectMany(p => p.Instance.Config.Entries)
                .Select(Read).Where(s => s.Browsable).OrderByDescending(s => s.Order).ToList();
        }

        /// <summary>The attributes are read by field name, as from any plug-in's own class.</summary>
        static Setting Read(ConfigEntryBase entry)
        {
            object tags = entry.Description?.Tags.FirstOrDefault(t => t.GetType().Name == "ConfigurationManagerAttributes");
            T Field<T>(string name, T fallback) => tags?.GetType().GetField(name)?.GetValue(tags) is T value ? value : fallback;
            return new Setting
            {
                Entry = entry,
                Name = Field("DispName", entry.Key),
                Description = Field("Description", entry.Description?.Description),
                Order = Field("Order", 0),
                Browsable = Field("Browsable", true),
                HideDefaultButton = Field("HideDefaultButton", false),
                Drawer = Field<Action<ConfigEntryBase>>("CustomDrawer", null)
            };
        }

        void OnGUI()
        {
            if (displaying) GUILayout.Window(-68, new Rect(0, 0, 650, 600), DrawWindow, "Configuration Manager");
        }

        void DrawWindow(int id)
        {
            foreach (Setting s in settings)
            {
                GUILayout.Label(s.Name + "  ·  " + s.Description);
                if (s.Drawer != null) s.Drawer(s.Entry);
                else if (s.Entry.BoxedValue is bool on) s.Entry.BoxedValue = GUILayout.Toggle(on, on ? "Enabled" : "Disabled");
                else if (s.Entry.BoxedValue is Enum)
                {
                    string[] names = Enum.GetNames(s.Entry.SettingType);
                    int chosen = GUILayout.Toolbar(Array.IndexOf(names, s.Entry.BoxedValue.ToString()), names);
                    s.Entry.BoxedValue = Enum.Parse(s.Entry.SettingType, names[chosen]);
                }
                else GUILayout.Label(s.Entry.BoxedValue.ToString());
                if (!s.HideDefaultButton && GUILayout.Button("Reset")) s.Entry.BoxedValue = s.Entry.DefaultValue;
            }
        }
    }
}
