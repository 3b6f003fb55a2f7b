/*
 * Drives the practice plug-in through a Session and checks what it records: the log, the config
 * file text and the screen text. A Session takes commands as strings, such as keys, click, frame,
 * load, restart, enter and screen, and Run returns the text they produced. A click names a control
 * by its text, and a trailing number such as "+ 3" picks the Nth control with that text in the
 * frame, as GuiRecorder.Click does. Each test opens its own Session and reads the edited plans
 * through Plugin.Instance.Plans, which is keyed by scene name, so M4 is "Dust_Maze_04".
 */
using UnityEngine;
using Xunit;

namespace MistPractice.Tests
{
    public class EditorTests
    {
        [Fact]
        public void StartsWithOrWithoutTheOtherPlugins()
        {
            using (var s = new Session())
                Assert.Contains("Mist Practice ready | game 1.0.28324 | Room juggling | QuickWarp=True | DebugMod=True | LeftControl + F7", s.Log);
            // Only the configuration manager and Plugin are loaded here, so both flags read False,
            // and the warp button logs that QuickWarp is unavailable.
            using (var s = new Session(null, typeof(ConfigurationManager.ConfigurationManager), typeof(Plugin)))
            {
                Assert.Contains("| QuickWarp=False | DebugMod=False |", s.Log);
                s.Run("load", "frame", "keys LeftControl F7", "click Enable & warp to M1");
                Assert.Contains("QuickWarp is unavailable.", s.Log);
            }
        }

        [Fact]
        public void ShortcutAndCloseButtonOpenAndCloseTheEditorAndItsCursor()
        {
            using var s = new Session();
            // F7 alone must not open the editor, because the shortcut needs LeftControl held.
            s.Run("keys F7");
            Assert.DoesNotContain("=== Mist Practice ===", s.Screen());
            s.Run("keys LeftControl F7");
            Assert.Contains("=== Mist Practice ===", s.Screen());
            // Opening the editor frees and shows the cursor, and closing it by either the shortcut
            // or the Close button locks and hides it again.
            Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
            s.Run("keys LeftControl F7");
            Assert.DoesNotContain("=== Mist Practice ===", s.Screen());
            Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
            s.Run("keys LeftControl F7", "click Close");
            Assert.DoesNotContain("=== Mist Practice ===", s.Screen());
            Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
        }

        [Fact]
        public void EachTabEditsTheChosenRoomsPlan()
        {
            using var s = new Session();
            // bot1 is clicked twice, which toggles it on and off again, so right1 is the only
            // correct exit left; "M2 3" and "bot1 2" press later same-text buttons, which here set
            // the back room and its gate.
            s.Run("keys LeftControl F7", "click M4", "click +", "click + 3", "click Apply progress on every entry, not only on a warp or a DebugMod load",
                "click Fixed correct exits", "click bot1", "click right1", "click bot1", "click Crossing", "click M2 3", "click bot1 2");
            Plan p = Plugin.Instance.Plans["Dust_Maze_04"];
            Assert.Equal((0, -1, 0, true, true), (p.Score, p.Wrong, p.Rest, p.ApplyProgressOnTraversal, p.FixedDoors));
            Assert.Equal(new[] { "right1" }, p.Correct);
            Assert.Equal(("Dust_Maze_crossing", "Dust_Maze_02", "bot1"), (p.Destination, p.BackRoom, p.BackGate));

            // Positions 2 then 1 are stored as [1, 0], which is zero-based and in click order.
            s.Run("click Lightmoths", "click Choose positions", "click 2", "click 1", "click Wraiths", "click Random by count", "click +");
            Assert.Equal(PickMode.Fixed, p.Spawn[0].Mode);
            Assert.Equal(new[] { 1, 0 }, p.Spawn[0].Points);
            Assert.Equal((PickMode.Count, 1), (p.Spawn[1].Mode, p.Spawn[1].Count));

            // Disabling regular selection leaves the trap spawn Fixed with no points, and Off
            // stores -2 as the flip bridge variant.
            string traps = s.Run("click Traps", "click Disable regular trap selection", "click Off", "screen");
            Assert.Equal((PickMode.Fixed, 0), (p.Spawn[2].Mode, p.Spawn[2].Points.Count));
            Assert.Equal(-2, p.Variants["Trap Sets/greymoor_flip_bridge"]);
            Assert.Contains("Off also removes this group's flip bridges.", traps);
            // Off is offered for the listed extra group (15) and not for (3).
            Assert.Contains("Extra group  Level Set (3)\n{ *Vanilla (keeps room geometry)* | Safe Cage", traps.Replace("\r", ""));
            Assert.Contains("Extra group  Level Set (15)\n{ Off | *Vanilla* | Safe Cage", traps.Replace("\r", ""));

            // Choosing position 3 stores index 2; M1's Score staying -1 shows that every edit went
            // to M4 only.
            s.Run("click Silk spools", "click Choose positions", "click 3", "click +", "click + 3");
            Assert.Equal(new[] { 2 }, p.SilkSpools.Points);
            Assert.Equal(0, p.SpoolSilk);
            Assert.Equal(0, p.SpoolSilkByPoint[1]);
            Assert.Equal(-1, Plugin.Instance.Plans["Dust_Maze_01"].Score);
        }

        [Fact]
        public void SavedPresetsComeBackAfterARestartAndResetOneRoom()
        {
            using var s = new Session();
            // The editor opens on M1, so the first "+" sets Dust_Maze_01's Score to 0 before M2's
            // "+ 2" sets its Wrong to 0.
            s.Run("keys LeftControl F7", "click +", "click M2", "click + 2", "click Save presets");
            Assert.Contains("RoomPlans = {\"Dust_Maze_01\":{\"Score\":0,\"Wrong\":-1", s.Config);
            s.Run("restart", "keys LeftControl F7", "click M2");
            Assert.Contains("Wrong exits on entry   [−]   0   [+]", s.Screen());
            // Reset returns M2's Wrong to -1 and leaves M1's saved Score at 0.
            s.Run("click Reset M2 preset");
            Assert.Equal(-1, Plugin.Instance.Plans["Dust_Maze_02"].Wrong);
            Assert.Equal(0, Plugin.Instance.Plans["Dust_Maze_01"].Score);
        }

        [Fact]
        public void UnreadablePresetsFallBackToDefaults()
        {
            // The unreadable value is logged, every plan falls back to Score -1, and the config
            // line is left as it was.
            using (var s = new Session("[Practice]\nRoomPlans = not json\n"))
            {
                Assert.Contains("Room presets could not be read. Using defaults until you save again.", s.Log);
                Assert.All(Plugin.Instance.Plans.Values, p => Assert.Equal(-1, p.Score));
                Assert.Contains("RoomPlans = not json", s.Config);
            }
            // M1's stored Score of 9 is not kept and reads -1, while M2's 8 is kept.
            using (var s = new Session("[Practice]\nRoomPlans = {\"Dust_Maze_01\":{\"Score\":9},\"Dust_Maze_02\":{\"Score\":8}}\n"))
                Assert.Equal((-1, 8), (Plugin.Instance.Plans["Dust_Maze_01"].Score, Plugin.Instance.Plans["Dust_Maze_02"].Score));
        }

        [Fact]
        public void EnablingPracticeChangesTheSettingOnce()
        {
            using var s = new Session();
            // Three frames pass after the click, yet the message appears once.
            string on = s.Run("keys LeftControl F7", "click Enable practice", "frame 3");
            Assert.Single(on.Split('\n'), l => l.Contains("Practice enabled. Presets apply on room entry."));
            Assert.Contains("Enabled = true", s.Config);
            Assert.Contains("Practice disabled. The next room uses the game's layout.", s.Run("click Enable practice"));
            Assert.Contains("Enabled = false", s.Config);
        }

        [Fact]
        public void LanguageSettingSwitchesLabelsAndOpensTheEditor()
        {
            using var s = new Session();
            // F1 opens the configuration manager, where Language is drawn as a toolbar with Auto
            // selected.
            string english = s.Run("keys F1", "screen");
            Assert.Contains("Language  ·  Auto follows the system language.\n{ *Auto* | English | 简体中文 }", english.Replace("\r", ""));
            string chinese = s.Run("click 简体中文", "screen");
            Assert.Contains("界面语言  ·  自动模式跟随系统语言。", chinese);
            Assert.Contains("启用迷瘴练习", chinese);
            // The editor button closes the configuration manager and opens the editor, now with
            // Chinese labels.
            string editor = s.Run("click 打开迷瘴编辑器", "screen");
            Assert.DoesNotContain("Configuration Manager", editor);
            Assert.Contains("=== 迷瘴练习 ===", editor);
            Assert.Contains("{ *进度与出口* | 丝蝇 | 丝魂 | 陷阱 | 线轴 }", editor);
            Assert.Contains("Enable Mist practice", s.Run("keys F1", "click English", "screen"));
        }

        [Fact]
        public void CurrentRoomOutsideTheMist()
        {
            using var s = new Session();
            Assert.Contains("Outside The Mist", s.Run("keys LeftControl F7", "click Current room", "screen"));
            // The open page follows the room into the Mist without a layout error (the session checks the log).
            Assert.Contains("Vanilla visit", s.Run("load", "frame", "enter Dust_Maze_03 left1", "frame", "screen"));
        }
    }
}
