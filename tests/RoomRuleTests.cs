/*
 * Tests the rules a practice visit follows when a preset cannot be honoured: correct exits that
 * name the arrival gate, a destination with no matching entrance, spawn pools that differ from the
 * bundled catalog, variant overrides on groups that must stay on, and the two juggling modes. Each
 * test opens a Session, enters a maze scene with a Plan, and drives later scenes with Run
 * commands. It then checks the log, the gate links and the PlayerData counters.
 * Plugin.Instance.Plans is edited before a later entry so that the next room picks up its own
 * preset.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static MistPractice.Tests.Session;

namespace MistPractice.Tests
{
    public class RoomRuleTests
    {
        /// <summary>
        /// Flips the non-public static AllowsJuggling property by reflection, so one test can
        /// compare both modes in the same session. If the name does not match exactly, GetProperty
        /// returns null and the SetValue call throws.
        /// </summary>
        static void Juggling(bool on) =>
            typeof(Plugin).GetProperty("AllowsJuggling", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, on);

        [Fact]
        public void UnusableFixedExitsLeaveTheGamesLinks()
        {
            using var s = new Session();
            // left1 is the arrival gate here, so a preset whose only correct exit is the arrival
            // cannot be used, and the game's own answer is expected to stand.
            s.Enter("Dust_Maze_01", new Plan { FixedDoors = true, Correct = { "left1" } });
            Assert.Contains("Choose a correct exit other than the arrival gate. The game chose the answer for this visit.", s.Log);
            Assert.DoesNotContain("left1", Correct());
            // The destination is expected to have no entrance matching these exits, so none of
            // right1, top1 or bot1 may point at it, and the game leaves exactly one correct exit.
            Plugin.Instance.Plans["Dust_Maze_05"] = new Plan { FixedDoors = true, Correct = { "top1" }, Destination = Doors.Cross };
            s.Run("enter Dust_Maze_05 left1", "frame");
            Assert.Contains("Choose another room with a matching entrance. Using the game's door links.", s.Log);
            Assert.DoesNotContain(Doors.Cross, new[] { "right1", "top1", "bot1" }.Select(g => Gate(g).targetScene));
            Assert.Single(Correct());
        }

        [Fact]
        public void FixedExitsWithoutDestinationFollowTheScoreToCrossingOrHall()
        {
            using var s = new Session();
            // With score 3 and no Destination, right1 is expected to lead into the crossing's
            // left1 gate, while top1 leads to some room the catalog knows.
            s.Enter("Dust_Maze_03", new Plan { Score = 3, ApplyProgressOnTraversal = true, FixedDoors = true, Correct = { "right1", "top1" } });
            Assert.Equal((Doors.Cross, "left1"), Link("right1"));
            Assert.NotNull(Catalog.Find(Gate("top1").targetScene));
            // The same kind of preset at score 6 leads to the hall instead of the crossing.
            Plugin.Instance.Plans["Dust_Maze_05"] = new Plan { Score = 6, ApplyProgressOnTraversal = true, FixedDoors = true, Correct = { "right1" } };
            s.Run("enter Dust_Maze_05 left1", "frame");
            Assert.Equal((Doors.Hall, "left1"), Link("right1"));
            // Once the crossing was entered, a score under six leads to an ordinary room.
            Plugin.Instance.Plans["Dust_Maze_07"] = new Plan { Score = 3, Rest = 1, ApplyProgressOnTraversal = true, FixedDoors = true, Correct = { "right1" } };
            s.Run("enter Dust_Maze_07 left1", "frame");
            Assert.NotNull(Catalog.Find(Gate("right1").targetScene));
            // The visit came in from Dust_Maze_05, so the arrival gate left1 links back to that
            // room's right1.
            Assert.Equal(("Dust_Maze_05", "right1"), Link("left1"));
        }

        [Fact]
        public void PoolThatDiffersFromTheCatalogFallsBackToTheGame()
        {
            using var s = new Session();
            Room room = Catalog.Find("Dust_Maze_01");
            // Builds a Visit by hand with fixed point 0 for every spawn kind and a seeded Random,
            // so the draw is repeatable.
            var visit = new Visit(room, RoomTests.Spawns(PickMode.Fixed, 0), null, new System.Random(1));
            var pool = new GameObject("Silkfly Spawns");
            // The pool holds one child named after node [0][1] instead of the catalog's full set,
            // so its contents no longer match the bundled data.
            new GameObject(room.Nodes[0][1].Name).transform.SetParent(pool.transform, true);
            // Binding the mismatched pool for kind 0 is expected to clear that desired pick, mark
            // the capture failed, and keep only the one child found in the scene.
            visit.BindPool(0, pool.transform);
            Assert.Null(visit.Desired[0]);
            Assert.True(visit.CaptureFailed);
            Assert.Single(visit.Pools[0]);
            Assert.Contains("Spawn points differ from the bundled room data. Using vanilla generation. Dust_Maze_01/Silkfly Spawns", s.Log);
            // Kind 1 is unaffected by the failure and still resolves to fixed point 0.
            Assert.Equal(new[] { 0 }, visit.Desired[1]);
        }

        [Fact]
        public void VariantOverrideIsRefusedForManyChildGroupsAndSolidTerrain()
        {
            using var s = new Session();
            const string many = "Mist Maze Controller/Level Set (15)", solid = "Mist Maze Controller/Level Set (16)";
            // The override -2 is expected to leave every child of the many-child group off at
            // first.
            s.Enter("Dust_Maze_04", new Plan { Variants = { [many] = -2, [solid] = -2 } });
            Assert.Equal(new[] { false, false }, Children(many));
            GameObject group = Find(many);
            group.SetActive(false);
            // Raising the private amountMax to 2 while the group is inactive makes the next
            // activation draw more children; the override is refused, so at least one child comes
            // on.
            typeof(ActivateRandomChildren).GetField("amountMax", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(group.GetComponent<ActivateRandomChildren>(), 2);
            group.SetActive(true);
            Assert.Contains(true, Children(many));

            group = Find(solid);
            group.SetActive(false);
            GameObject wall = group.transform.GetChild(0).gameObject;
            // A Terrain-layer child with a collider makes the group solid terrain; after
            // reactivation its override is refused too, and a child comes on.
            wall.layer = LayerMask.NameToLayer("Terrain");
            wall.AddComponent<Collider2D>();
            group.SetActive(true);
            Assert.Contains(true, Children(solid));
        }

        [Fact]
        public void WithoutJugglingOnlyOneExitCountsAndAForcedWrongArrivalStands()
        {
            using var s = new Session();
            // With juggling off, only the first of the two listed correct exits, top1, is expected
            // to count.
            Juggling(false);
            s.Enter("Dust_Maze_03", new Plan { FixedDoors = true, Correct = { "top1", "right1" } });
            Assert.Equal(new[] { "top1" }, Correct());
            // The game marks the arrival as the only correct door: the fixed exits don't apply.
            TransitionPoint[] gates = new[] { "left1", "right1", "right2", "top1" }.Select(Gate).ToArray();
            var correct = new List<TransitionPoint> { Gate("left1") };
            // AfterLink is called directly with the game's list holding just the arrival gate
            // left1; with juggling off the list is left as it is.
            Doors.AfterLink(MazeController.NewestInstance, gates, correct);
            Assert.Equal(new[] { "left1" }, correct.Select(g => g.name));
            Juggling(true);
            // With juggling on, the same call replaces the list with the preset's exits, in the
            // preset's order.
            Doors.AfterLink(MazeController.NewestInstance, gates, correct);
            Assert.Equal(new[] { "top1", "right1" }, correct.Select(g => g.name));
        }

        [Fact]
        public void WithoutJugglingTheReturnFlagKeepsTheReturnExitUntilAWarp()
        {
            using var s = new Session();
            Juggling(false);
            s.Run("load", "frame");
            // DidEnterPreviousMazeDoor is set by reflection on the live PlayerData before entry,
            // so the room starts with the return flag raised.
            FieldInfo flag = typeof(PlayerData).GetField("DidEnterPreviousMazeDoor", BindingFlags.NonPublic | BindingFlags.Instance);
            flag.SetValue(PlayerData.instance, true);
            s.Enter("Dust_Maze_01", new Plan { Score = 4, ApplyProgressOnTraversal = true });
            // Although the preset asks for score 4, the counter stays 0 and left1 remains the
            // return exit into the entrance.
            Assert.Equal(0, PlayerData.instance.CorrectMazeDoorsEntered);
            Assert.Equal((RoomObservation.Entrance, "right1"), Link("left1"));
            Assert.Contains("A return exit is required to regain the lost point.", s.Run("keys LeftControl F7", "click Current room", "screen"));

            Plugin.Instance.Plans["Dust_Maze_03"] = new Plan { Score = 2, BackRoom = "Dust_Maze_08" };
            // Warping through the Room presets page is expected to clear the flag and apply score
            // 2. left1 then links to Dust_Maze_01, not to the planned BackRoom.
            s.Run("click Room presets", "click M3", "click Enable & warp to M3", "frame 2");
            Assert.Equal("Dust_Maze_03", SceneManager.GetActiveScene().name);
            Assert.False((bool)flag.GetValue(PlayerData.instance));
            Assert.Equal(2, PlayerData.instance.CorrectMazeDoorsEntered);
            Assert.Equal(("Dust_Maze_01", "right1"), Link("left1"));
        }
    }
}
