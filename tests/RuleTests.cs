/*
 * Unit tests for the rules behind practice visits, run without a scene: how a Choice resolves
 * spawn points, which saved Layouts fit a catalog room, and how gates face each other by name
 * prefix. They also cover which game versions select juggling mode, how the back link is chosen,
 * which groups may be disabled, and that copying a Plan shares nothing with the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace MistPractice.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Rooms are numbered from 1, so M(1) is Catalog.Rooms[0].
        /// </summary>
        static Room M(int n) => Catalog.Rooms[n - 1];

        [Fact]
        public void ChoiceResolvesEachMode()
        {
            // Only Count draws use the seeded Random, and the checks sort or ignore order, so they
            // do not depend on the draw.
            var rng = new Random(1);
            Assert.Null(new Choice { Mode = PickMode.Native, Points = { 1 } }.Resolve(5, rng));
            // Fixed keeps in-range points (0 to 4 here) in listed order and drops repeats, so 3,
            // 9, -1, 0, 3 gives 3, 0.
            Assert.Equal(new[] { 3, 0 }, new Choice { Mode = PickMode.Fixed, Points = { 3, 9, -1, 0, 3 } }.Resolve(5, rng));
            // A count above the pool size of 5 yields every index once, and a negative count
            // yields none.
            int[] all = new Choice { Mode = PickMode.Count, Count = 7 }.Resolve(5, rng);
            Assert.Equal(Enumerable.Range(0, 5), all.OrderBy(i => i));
            Assert.Empty(new Choice { Mode = PickMode.Count, Count = -1 }.Resolve(5, rng));
        }

        /// <summary>
        /// A layout that passes Valid for M(1): spawn lists in range without repeats, group 0 off,
        /// every gate linked, gate 1 correct, and silk 2 on spool 0.
        /// </summary>
        static Layout ValidLayout(Room room) => new Layout
        {
            Room = room.Name,
            Spawn = new[] { new List<int> { 0, 2 }, new List<int> { 1 }, new List<int> { 0 } },
            Variants = { [room.Groups[0].Path] = -2 },
            Links = room.Gates.ToDictionary(g => g, g => new DoorLink("Dust_Maze_02", "left1")),
            Correct = { room.Gates[1] },
            SpoolSilk = new Dictionary<int, int> { [0] = 2 }
        };

        /// <summary>
        /// Each action breaks one thing: the room name, the version, a point out of range or
        /// repeated, a group path or variant value, a spool entry, a missing gate link, or an empty
        /// scene or correct gate.
        /// </summary>
        public static IEnumerable<object[]> BrokenLayouts() => new Action<Layout>[]
        {
            l => l.Room = "Dust_Maze_02",
            l => l.Version = 2,
            l => l.Spawn[0].Add(99),
            l => l.Spawn[1].Add(1),
            l => l.Variants["Trap Sets/Nothing"] = 0,
            l => l.Variants[M(1).Groups[0].Path] = 5,
            l => l.SpoolSilk[1] = 3,
            l => l.SpoolSilk[7] = 1,
            l => l.Links.Remove("top1"),
            l => l.Links["left1"] = new DoorLink("", "left1"),
            l => l.Correct.Add(""),
        }.Select(a => new object[] { a });

        [Theory]
        [MemberData(nameof(BrokenLayouts))]
        public void LayoutRejectsWhatDoesNotFitTheRoom(Action<Layout> breakIt)
        {
            Layout layout = ValidLayout(M(1));
            Assert.True(layout.Valid(M(1)));
            breakIt(layout);
            Assert.False(layout.Valid(M(1)));
        }

        [Fact]
        public void LayoutAcceptsNoSpoolSilkAndExtraLinks()
        {
            Layout layout = ValidLayout(M(1));
            // A null SpoolSilk and a link for a gate the room lacks are both accepted, while a
            // null room always fails.
            layout.SpoolSilk = null;
            layout.Links["right9"] = new DoorLink("Dust_Maze_03", "left1");
            Assert.True(layout.Valid(M(1)));
            Assert.False(layout.Valid(null));
        }

        [Fact]
        public void CatalogFacesGatesByPrefix()
        {
            // Opposite drops the trailing digits and swaps left with right and top with bot; names
            // without such a prefix, and null, give null.
            Assert.Equal("right", Catalog.Opposite("left2"));
            Assert.Equal("top", Catalog.Opposite("bot"));
            Assert.Null(Catalog.Opposite("door1"));
            Assert.Null(Catalog.Opposite(null));
            // Match returns the first listed gate facing the arrival, or null when none faces it
            // or the arrival has no known prefix.
            Assert.Equal("right1", Catalog.Match(new[] { "left1", "right1", "right2" }, "left1"));
            Assert.Equal("bot1", Catalog.Match(M(2).Gates, "top1"));
            Assert.Null(Catalog.Match(M(1).Gates, "top1"));
            Assert.Null(Catalog.Match(M(1).Gates, "dreamGate"));
        }

        [Fact]
        public void JugglingModeFollowsTheGameVersion()
        {
            // Only these two versions are known: the earlier one enables juggling and the later
            // one disables it, while an unlisted number or a non-numeric string throws.
            Assert.True(Plugin.SelectJugglingMode("1.0.28324"));
            Assert.False(Plugin.SelectJugglingMode("1.0.29139"));
            Assert.Throws<NotSupportedException>(() => Plugin.SelectJugglingMode("1.0.28000"));
            Assert.Throws<NotSupportedException>(() => Plugin.SelectJugglingMode("latest"));
        }

        [Fact]
        public void BackLinkPrefersThePlannedFacingGate()
        {
            // Builds a plan with only BackRoom and BackGate set, then asks for the back link out
            // of room M(from).
            DoorLink Back(string room, string gate, string arrival, int from = 1)
            {
                DoorLink link = Doors.BackLink(M(from), new Plan { BackRoom = room, BackGate = gate }, arrival);
                return link;
            }
            Assert.Equal(("Dust_Maze_03", "right2"), Pair(Back("Dust_Maze_03", "right2", "left1")));
            // A gate that does not face the arrival gives the back room's first facing gate.
            Assert.Equal(("Dust_Maze_03", "right1"), Pair(Back("Dust_Maze_03", "top1", "left1")));
            // This room, or none, gives the first other catalog room with a facing gate.
            Assert.Equal(("Dust_Maze_02", "right1"), Pair(Back("Dust_Maze_01", "right1", "left1")));
            Assert.Equal(("Dust_Maze_02", "bot1"), Pair(Back("", "", "top1")));
            // A back room without a facing gate falls back the same way.
            Assert.Equal(("Dust_Maze_02", "bot1"), Pair(Back("Dust_Maze_01", "", "top1", 3)));
        }

        static (string, string) Pair(DoorLink link) => (link.Scene, link.Gate);

        [Fact]
        public void OnlyListedExtraGroupsMayBeSwitchedOff()
        {
            Room m4 = M(4);
            // In M(4), any non-extra group and the extra Level Set (15) may be switched off, but
            // the extra Level Set (3) may not, and a group missing from the room's list is
            // refused.
            Assert.True(Generation.CanDisableGroup(m4, m4.Groups.First(g => !g.Extra)));
            Assert.True(Generation.CanDisableGroup(m4, m4.Groups.First(g => g.Path.EndsWith("Level Set (15)"))));
            Assert.False(Generation.CanDisableGroup(m4, m4.Groups.First(g => g.Path.EndsWith("Level Set (3)"))));
            Assert.False(Generation.CanDisableGroup(M(1), new Group { Path = "Level Set (15)", Extra = true }));
        }

        [Fact]
        public void PlanCopySharesNothingWithItsSource()
        {
            var plan = new Plan { Correct = { "left1" }, Variants = { ["a"] = 1 } };
            plan.Spawn[0].Points.Add(2);
            plan.SpoolSilkByPoint[0] = 1;
            // Each collection is changed on the copy, so these checks pass only if Copy duplicates
            // the lists, the dictionaries and every spawn Choice.
            Plan copy = plan.Copy();
            copy.Correct.Add("top1");
            copy.Variants["a"] = 2;
            copy.Spawn[0].Points.Add(3);
            copy.SpoolSilkByPoint[0] = 2;
            Assert.Equal(new[] { "left1" }, plan.Correct);
            Assert.Equal(1, plan.Variants["a"]);
            Assert.Equal(new[] { 2 }, plan.Spawn[0].Points);
            Assert.Equal(1, plan.SpoolSilkByPoint[0]);
        }
    }
}
