/*
 * Checks how practice layouts travel with DebugMod savestates. Saving stores the room's Layout as
 * Base64 JSON in the slot's customData under a fixed key, and loading either replays it or falls
 * back to the current preset. Slot reads the plugin's private slot, and Tamper rewrites the stored
 * layout to simulate mismatches. Saved builds a session that saved in M3 and then left, so each
 * load test starts from the same savestate with a different preset waiting.
 */
using System;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using DebugMod;
using DebugMod.SaveStates;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;
using static MistPractice.Tests.Session;

namespace MistPractice.Tests
{
    public class SaveStateTests
    {
        /// <summary>
        /// Key under which the layout is stored in customData; tests read and rewrite that entry
        /// directly.
        /// </summary>
        const string Key = "MistPractice_layout_v1";

        /// <summary>
        /// Reads the private slot field of the DebugMod plugin instance that the BepInEx
        /// Chainloader holds under Plugin.DebugId.
        /// </summary>
        static SaveState Slot() => (SaveState)typeof(DebugModPlugin).GetField("slot", BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(Chainloader.PluginInfos[Plugin.DebugId].Instance);

        /// <summary>
        /// Decodes the stored layout from Base64 and UTF-8 JSON, applies one change, and stores it
        /// back in the same encoding.
        /// </summary>
        static void Tamper(Action<Layout> change)
        {
            var data = Slot().data.customData;
            Layout layout = JsonConvert.DeserializeObject<Layout>(Encoding.UTF8.GetString(Convert.FromBase64String(data[Key])));
            change(layout);
            data[Key] = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(layout)));
        }

        /// <summary>M3 with lightmoths and wraiths drawn by count, a chosen variant and a spool hit once.</summary>
        static Session Saved(out string room)
        {
            // The saved plan uses score 5 and count draws, while the preset stored afterwards has
            // score 2 and a fixed lightmoth at point 4, so a load shows which of the two applied.
            var s = new Session();
            Plan plan = RoomTests.Spawns(PickMode.Count, 0, 1);
            plan.Variants["Trap Sets/Spike Pendulum"] = 1;
            plan.Score = 5;
            plan.ApplyProgressOnTraversal = true;
            s.Enter("Dust_Maze_03", plan);
            // The spool is hit once before saving, so the load must restore that partly broken
            // state as well.
            s.Run("hit break_spool_side (1)");
            room = RoomState();
            Assert.Contains("Saved the room layout and door links with the DebugMod savestate.", s.Run("savestate"));
            Plugin.Instance.Plans["Dust_Maze_03"] = new Plan { Score = 2, Spawn = { [0] = new Choice { Mode = PickMode.Fixed, Points = { 4 } } } };
            s.Run("exit right1", "frame");
            return s;
        }

        [Fact]
        public void SaveStoresTheLayoutOnlyInACompletePracticeVisit()
        {
            using var s = new Session();
            s.Enter("Dust_Maze_01", new Plan());
            s.Run("savestate");
            Layout layout = JsonConvert.DeserializeObject<Layout>(Encoding.UTF8.GetString(Convert.FromBase64String(Slot().data.customData[Key])));
            Assert.True(layout.Valid(Catalog.Find("Dust_Maze_01")));
            Assert.Equal(new[] { "right1" }, layout.Correct);

            // A pick outside the room's pool marks the capture failed.
            new GetRandomChildSceneSeed
            {
                Fsm = new Fsm { Name = "mist_maze_controller", Owner = MazeController.NewestInstance.gameObject },
                State = new FsmState("Set Silkflies"),
                gameObject = new FsmGameObject { Value = new GameObject("Elsewhere") }
            }.DoGetRandomChild();
            Assert.True(Plugin.Current().CaptureFailed);
            Assert.Contains("Room setup is incomplete. DebugMod saved the baseline state.", s.Run("savestate"));
            // After a failed capture, the save writes no custom data, only DebugMod's own state.
            Assert.Empty(Slot().data.customData);

            // With practice switched off, a save in the next room writes no layout either.
            s.Run("keys LeftControl F7", "click Enable practice", "exit right1", "frame", "savestate");
            Assert.Empty(Slot().data.customData);
        }

        [Fact]
        public void LoadRestoresTheSavedRoomAndKeepsTheCounters()
        {
            using Session s = Saved(out string room);
            string load = s.Run("loadstate", "frame 2");
            Assert.Contains("Read the saved room layout.", load);
            Assert.Contains("Restored the room layout from the DebugMod savestate.", load);
            Assert.Equal(room, RoomState());
            // The hit spool comes back with its first child off and its second on, as it was when
            // saved.
            Assert.Equal((false, true), (Spool("break_spool_side (1)").transform.GetChild(0).gameObject.activeSelf, Spool("break_spool_side (1)").transform.GetChild(1).gameObject.activeSelf));
            // The savestate's counters stand; the preset's score 2 does not apply.
            Assert.Equal(5, PlayerData.instance.CorrectMazeDoorsEntered);
            Assert.Contains("Restored DebugMod layout", s.Run("keys LeftControl F7", "click Current room", "screen"));
        }

        [Fact]
        public void LoadWithRestoreOffAppliesTheCurrentPreset()
        {
            using Session s = Saved(out _);
            // Clicking Restore saved layout turns restoring off, so the load applies the waiting
            // preset: score 2 and one lightmoth at node [0][4].
            s.Run("keys LeftControl F7", "click Restore saved layout", "loadstate", "frame 2");
            Assert.Equal(2, PlayerData.instance.CorrectMazeDoorsEntered);
            Assert.Equal(new[] { Catalog.Find("Dust_Maze_03").Nodes[0][4].X }, Array.ConvertAll(Roots("Silkfly Mistmaze(Clone)"), o => o.transform.position.x));
            Assert.Null(Plugin.Current().Replay);
        }

        [Fact]
        public void LayoutFromAnotherVersionOrRoomGivesWayToThePreset()
        {
            using Session s = Saved(out _);
            // A layout stamped with another game version is ignored, and the preset's score 2
            // applies.
            Tamper(l => l.GameVersion = "1.0.99999");
            Assert.Contains("This layout was saved on game version 1.0.99999. Using the current preset.", s.Run("loadstate", "frame 2"));
            Assert.Equal(2, PlayerData.instance.CorrectMazeDoorsEntered);
            // With a known version but naming M1, the layout is refused as belonging to another
            // room.
            Tamper(l => { l.GameVersion = "1.0.28324"; l.Room = "Dust_Maze_01"; });
            Assert.Contains("The saved layout does not match this room. Using the current preset.", s.Run("loadstate", "frame 2"));
            Assert.Null(Plugin.Current().Replay);
            // A layout whose links loop back into this room keeps the game's links.
            Tamper(l => { l.Room = "Dust_Maze_03"; l.Links["top1"] = new DoorLink("Dust_Maze_03", "bot1"); });
            Assert.Contains("Saved door links do not match the room or arrival gate. The game's door links were kept.", s.Run("loadstate", "frame 2"));
            // top1 must still lead to another scene, not back into M3.
            Assert.NotEqual("Dust_Maze_03", Gate("top1").targetScene);
        }

        [Fact]
        public void LoadWithPracticeOffStaysVanilla()
        {
            using Session s = Saved(out _);
            // Practice is switched off before loading, so no layout is restored and the page
            // reports a vanilla visit.
            string load = s.Run("keys LeftControl F7", "click Enable practice", "loadstate", "frame 2", "click Current room", "screen");
            Assert.DoesNotContain("Restored the room layout", load);
            Assert.Contains("Vanilla visit", load);
            Assert.Null(Plugin.Current());
        }
    }
}
