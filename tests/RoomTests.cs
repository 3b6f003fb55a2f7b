/*
 * Checks a whole room visit from entry to exit. A vanilla visit must leave the game's draws and
 * links untouched, while a practice visit applies the Plan's counters, correct exits, spawn
 * points, trap and group variants, and silk spool settings. Tests drive the game with Session
 * commands such as enter, exit, hit, keys and click. They read the scene back through Gate, Link,
 * Roots, Children and Spool, and compare the menu's screen text. Plugin.Instance.Plans is keyed by
 * scene name, so a test stores the next room's plan before it exits.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using DebugMod;
using QuickWarp;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static MistPractice.Tests.Session;

namespace MistPractice.Tests
{
    public class RoomTests
    {
        /// <summary>
        /// Gives every spawn Choice the same mode and point list, with Count equal to the number of
        /// points; Spawns(PickMode.Fixed) with no points therefore asks for zero of each kind.
        /// </summary>
        internal static Plan Spawns(PickMode mode, params int[] points)
        {
            var plan = new Plan();
            foreach (Choice c in plan.Spawn) { c.Mode = mode; c.Points.AddRange(points); c.Count = points.Length; }
            return plan;
        }

        [Fact]
        public void VanillaVisitKeepsTheGamesDrawsAndLinks()
        {
            string game;
            // The first session, built with the listed plugin types, records the state of
            // Dust_Maze_05 as the baseline for the vanilla comparison.
            using (var s = new Session(null, typeof(DebugModPlugin), typeof(QuickWarpPlugin), typeof(ConfigurationManager.ConfigurationManager)))
            {
                s.Run("load", "frame", "enter Dust_Maze_05 left1", "frame");
                game = RoomState();
            }
            using (var s = new Session())
            {
                Plan plan = Spawns(PickMode.Fixed, 1);
                plan.FixedDoors = true;
                plan.Correct.Add("top1");
                // With practice off, Enter returns no Visit, and the plan's spawn point and
                // correct exit must change nothing in the recorded state.
                Assert.Null(s.Enter("Dust_Maze_05", plan, practice: false));
                Assert.Equal(game, RoomState());
                Assert.Contains("Vanilla visit", s.Run("keys LeftControl F7", "click Current room", "screen"));
            }
        }

        [Fact]
        public void PracticeVisitSetsProgressAndFixedExits()
        {
            using var s = new Session();
            // Correct lists left1, the arrival gate, among its three exits; it is expected to be
            // dropped, leaving right1 and top1.
            var plan = new Plan { Score = 3, Wrong = 1, Rest = 1, ApplyProgressOnTraversal = true, FixedDoors = true, Correct = { "right1", "left1", "top1" }, Destination = "Dust_Maze_02" };
            Visit visit = s.Enter("Dust_Maze_01", plan);
            Assert.Contains("Dust_Maze_01 entry preset: score 0 → 3", s.Log);
            PlayerData p = PlayerData.instance;
            // Score, Wrong and Rest map to CorrectMazeDoorsEntered, IncorrectMazeDoorsEntered and
            // EnteredMazeRestScene, with Rest 1 becoming true.
            Assert.Equal((3, 1, true), (p.CorrectMazeDoorsEntered, p.IncorrectMazeDoorsEntered, p.EnteredMazeRestScene));
            Assert.Equal(new[] { "right1", "top1" }, Correct());
            // Each exit reaches Destination through the gate facing it: right1 arrives at left1,
            // and top1 arrives at bot1.
            Assert.Equal(("Dust_Maze_02", "left1"), Link("right1"));
            Assert.Equal(("Dust_Maze_02", "bot1"), Link("top1"));
            Assert.Equal((RoomObservation.Entrance, "right1"), Link("left1"));
            // The visit runs on a copy: editing the preset now changes nothing of this room.
            plan.Correct.Clear();
            // The copied plan still lists all three exits, left1 included; the arrival gate is
            // dropped only when exits are applied to the room.
            Assert.Equal(3, visit.Plan.Correct.Count);

            Plugin.Instance.Plans["Dust_Maze_02"] = new Plan { FixedDoors = true, Correct = { "right1" }, Destination = Doors.Cross };
            s.Run("exit right1", "frame");
            // ApplyProgressOnTraversal adds one for the correct exit taken, so 3 becomes 4.
            Assert.Equal(4, p.CorrectMazeDoorsEntered);
            Assert.Equal((Doors.Cross, "left1"), Link("right1"));
            Assert.Equal(new[] { "right1" }, Correct());
        }

        [Fact]
        public void PracticeVisitPlacesTheChosenSpawnsAndTraps()
        {
            using var s = new Session();
            Room room = Catalog.Find("Dust_Maze_04");
            // Lightmoths go to points 2, 0 and 3 in that order, and the wraith choice is then
            // replaced with a random draw of two.
            Plan plan = Spawns(PickMode.Fixed, 2, 0, 3);
            plan.Spawn[1] = new Choice { Mode = PickMode.Count, Count = 2 };
            // A value of 0 or more turns on the child at that index, and -2 turns every child off,
            // as the Children checks below confirm.
            plan.Variants["Trap Sets/greymoor_flip_bridge"] = 1;
            plan.Variants["Mist Maze Controller/Level Set (15)"] = -2;
            plan.Variants["Mist Maze Controller/Level Set (3)"] = 0;
            s.Enter("Dust_Maze_04", plan);
            // Clones must sit at the x of the chosen catalog nodes, in the order the points were
            // listed.
            Assert.Equal(new[] { room.Nodes[0][2].X, room.Nodes[0][0].X, room.Nodes[0][3].X },
                Roots("Silkfly Mistmaze(Clone)").Select(o => o.transform.position.x));
            Assert.Equal(2, Roots("Wraith(Clone)").Length);
            Transform traps = Roots("Trap Sets")[0].transform;
            // Of the first four trap set children, only the three selected entries may stay
            // active.
            Assert.Equal(new[] { "Safe Cage", "cage_mid_small_longer_sway (2)", "greymoor_flip_bridge" },
                Enumerable.Range(0, 4).Select(traps.GetChild).Where(t => t.gameObject.activeSelf).Select(t => t.name));
            Assert.Equal(new[] { false, true }, Children("Trap Sets/greymoor_flip_bridge"));
            Assert.Equal(new[] { false, false }, Children("Mist Maze Controller/Level Set (15)"));
            Assert.Equal(new[] { true, false }, Children("Mist Maze Controller/Level Set (3)"));

            string next = Gate("right1").targetScene;
            // The next room asks for zero of every spawn kind, so no clone or active trap child
            // from the previous visit may remain after the exit.
            Plugin.Instance.Plans[next] = Spawns(PickMode.Fixed);
            s.Run("exit right1", "frame");
            Assert.Empty(Roots("Silkfly Mistmaze(Clone)").Concat(Roots("Wraith(Clone)")));
            Transform none = Roots("Trap Sets")[0].transform;
            Assert.DoesNotContain(Enumerable.Range(0, none.childCount).Select(none.GetChild), t => t.gameObject.activeSelf);
        }

        /// <summary>
        /// Returns whether a spool's first and second children are active, and the silk the spool
        /// still holds.
        /// </summary>
        static (bool, bool, int) Silk(string spool)
        {
            Breakable b = Spool(spool);
            return (b.transform.GetChild(0).gameObject.activeSelf, b.transform.GetChild(1).gameObject.activeSelf, SilkSpoolControl.RemainingSilk(b));
        }

        [Fact]
        public void PracticeVisitSetsSpoolsAndTheirSilk()
        {
            using (var s = new Session())
            {
                // SpoolSilk is the default, and SpoolSilkByPoint overrides it per spool. Index 1
                // is the spool named (1) and index 2 is the one named (2); silk 0 leaves both
                // children off.
                s.Enter("Dust_Maze_06", new Plan { SpoolSilk = 1, SpoolSilkByPoint = { [1] = 0, [2] = 2 } });
                Assert.Equal((false, true, 1), Silk("break_spool_upright"));
                Assert.Equal((false, false, 0), Silk("break_spool_side (1)"));
                Assert.Equal((true, false, 2), Silk("break_spool_upright (2)"));
            }
            using (var s = new Session())
            {
                // A fixed SilkSpools choice of point 1 keeps only that spool active and hides the
                // other two.
                s.Enter("Dust_Maze_08", new Plan { SilkSpools = new Choice { Mode = PickMode.Fixed, Points = { 1 } } });
                Assert.Equal(new[] { false, true, false }, new[] { "break_spool_upright", "break_spool_side (1)", "break_spool_upright (2)" }
                    .Select(n => Spool(n).gameObject.activeInHierarchy));
            }
        }

        [Fact]
        public void PracticeSilkIsKeptApartFromTheSave()
        {
            using var s = new Session();
            string[] breakIt = { "hit break_spool_upright", "hit break_spool_upright", "hit break_spool_upright" };
            string[] again = { "exit right1", "frame", "enter Dust_Maze_01 left1", "frame 2" };
            // toggle opens the menu, flips Enable practice and closes it. again leaves and
            // re-enters Dust_Maze_01, so the room loads afresh.
            string[] toggle = { "keys LeftControl F7", "click Enable practice", "keys LeftControl F7" };
            s.Enter("Dust_Maze_01", new Plan { SpoolSilk = 2 });
            s.Run(breakIt);
            Assert.True(Spool("break_spool_upright").IsBroken);
            s.Run(toggle);
            s.Run(again);
            Assert.Null(Plugin.Current());
            // A spool broken during practice is not kept: once practice is off, the re-entered
            // room shows it whole.
            Assert.False(Spool("break_spool_upright").IsBroken);
            s.Run(breakIt);
            s.Run(again);
            // A spool broken in a vanilla visit stays broken across re-entry.
            Assert.True(Spool("break_spool_upright").IsBroken);
            s.Run(toggle);
            s.Run(again);
            Assert.NotNull(Plugin.Current());
            // Back in practice, the practice settings show the spool whole even though the vanilla
            // visit left it broken.
            Assert.False(Spool("break_spool_upright").IsBroken);
        }

        [Fact]
        public void PracticeSwitchedOnInARoomWaitsForTheNextEntry()
        {
            using var s = new Session();
            s.Enter("Dust_Maze_01", new Plan(), practice: false);
            // Enabling practice from inside a vanilla room leaves this room vanilla, and Current
            // stays null until the next entry.
            Assert.Contains("Vanilla visit", s.Run("keys LeftControl F7", "click Enable practice", "click Current room", "frame", "screen"));
            Assert.Null(Plugin.Current());
            Assert.Contains("Practice visit", s.Run("exit right1", "frame", "screen"));
            Assert.NotNull(Plugin.Current());
        }

        [Fact]
        public void CurrentRoomPageShowsTheLiveRoom()
        {
            using var s = new Session();
            Plan plan = Spawns(PickMode.Fixed, 1);
            // One lightmoth point, one wraith drawn by count, and point 3 in place of point 1 for
            // the third spawn kind.
            plan.Spawn[1] = new Choice { Mode = PickMode.Count, Count = 1 };
            plan.Spawn[2].Points[0] = 3;
            plan.Variants["Trap Sets/Spike Pendulum"] = 1;
            plan.FixedDoors = true;
            plan.Correct.Add("top1");
            plan.SpoolSilk = 1;
            s.Enter("Dust_Maze_01", plan);
            string page = s.Run("keys LeftControl F7", "click Current room", "frame", "screen");
            // Each expected line is matched as a substring of the rendered page, so its spacing
            // and separators must match the menu output exactly.
            foreach (string line in new[] { "M1  ·  Dust_Maze_01", "Practice visit", "Score 0   ·   Correct exits left 8", "Arrival gate left1",
                "Arrival   left1   →   Mist Entrance / right1", "Correct #1   top1   →   ", "Lightmoths   ·   Spawn points 1",
                "1. Silkfly Spawn (1) (79.9, 9)", "Current positions (1)   (79.9, 9)", "Wraiths   ·   Spawn points 1", "Current positions (1)",
                "Selected trap pool entries (1)", "Spike Pendulum   ·   Active", "    Variant #2  Spike Pendulum Upright (1) fix",
                "Extra groups (1)", "Level Set (3)   ·   Active", "Intact silk spools (2)", "Upright silk spool  (11.9, 16.3)  ·  Silk left 1" })
                Assert.Contains(line, page);
        }

        [Fact]
        public void WarpSwitchesPracticeOnAndRewritesTheReturnExit()
        {
            // The settings text binds the warp shortcut to F8; before a save is loaded, the key
            // only prints a hint.
            using var s = new Session("[Practice]\nWarpShortcut = F8\n");
            Assert.Contains("Load a game save and wait for the room transition to finish.", s.Run("keys F8"));
            s.Run("load", "frame");
            // The warp arrives through WarpGate right2, which becomes the return exit linked to
            // BackRoom's BackGate.
            Plugin.Instance.Plans["Dust_Maze_03"] = new Plan { Score = 2, WarpGate = "right2", BackRoom = "Dust_Maze_08", BackGate = "left1" };
            s.Run("keys LeftControl F7", "click M3", "click Enable & warp to M3", "frame 2");
            Assert.True(Plugin.Training);
            Assert.Equal("Dust_Maze_03", SceneManager.GetActiveScene().name);
            Assert.Equal(2, PlayerData.instance.CorrectMazeDoorsEntered);
            Assert.Equal(("Dust_Maze_08", "left1"), Link("right2"));
            // The F8 warp to M1 is expected to arrive at left1, link it to Dust_Maze_02, and
            // record left1 as WarpGate in the M1 plan.
            s.Run("keys LeftControl F7", "click M1", "keys F8", "frame 2");
            Assert.Equal("Dust_Maze_01", SceneManager.GetActiveScene().name);
            Assert.Equal(("Dust_Maze_02", "right1"), Link("left1"));
            Assert.Equal("left1", Plugin.Instance.Plans["Dust_Maze_01"].WarpGate);
        }

        [Fact]
        public void LeavingARoomDropsItsState()
        {
            using var s = new Session();
            s.Enter("Dust_Maze_01", new Plan());
            // visits is a private static dictionary keyed by scene handle. Reading it shows that
            // the room's entry is removed on exit and only the new room's entry remains.
            var visits = (IDictionary)typeof(Plugin).GetField("visits", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            int left = SceneManager.GetActiveScene().handle;
            Assert.True(visits.Contains(left));
            s.Run("exit right1");
            Assert.False(visits.Contains(left));
            Assert.Single(visits.Keys);
        }
    }
}
