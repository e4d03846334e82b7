/*
 * Runs the mod through scripted host sessions, one test per job. Each test passes
 * newline-separated commands to Play, then asserts on the text it returns and on live state such
 * as classes, invincibility, skeleton flags, positions and Scoutmaster targets. State carries over
 * from one Play call to the next within a test, so a later script continues the same room and
 * level. Fight and Run are script strings that later commands are appended to.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RollOfTheScout;
using UnityEngine;
using Xunit;

namespace RollOfTheScoutPandora.Tests
{
    /// <summary>One test a job, each played through the example host.</summary>
    public class JobTests : Session
    {
        /// <summary>
        /// Start writes the config file. The regex matches one block per key: an ASCII description
        /// line, then a line with CJK ideographs, then the type and default lines, then the key
        /// itself. Ten matches means every key carries both descriptions.
        /// </summary>
        [Fact]
        public void Start_WritesTheTenKeysInBothLanguagesAndReadsAUsersValue()
        {
            Start();
            string file = Path.Combine(Folder, "BepInEx", "config", "RollOfTheScoutPandora.cfg");
            string text = File.ReadAllText(file);
            Assert.StartsWith("[PandoraBattleRoyale潘多拉大乱斗]", text);
            Assert.Equal(10, Regex.Matches(text, @"## [ -~]+\n## .*\p{IsCJKUnifiedIdeographs}.*\n# Setting type: \w+\n# Default value: .*\n\S+ = ").Count);

            // The file is edited on disk and Start is called again, so the 42 in the output proves
            // the stored value is read rather than reset to the default of 150.
            File.WriteAllText(file, text.Replace("PreparationSeconds准备期时长 = 150", "PreparationSeconds准备期时长 = 42"));
            Start();
            string output = Play("set Enabled启用 true\nroom\njoin Alice\nscene Airport\nscene Level_1");
            Assert.Contains("准备期 42 秒", output);
        }

        [Fact]
        public void RunLatch_ArmsOnlyOnTheFirstLevelFrameAfterTheAirportAndResetsOnLeavingTheRoom()
        {
            // Entering Level_1 without passing the Airport scene first must not start a level.
            Assert.DoesNotContain("关开始", Play("set Enabled启用 true\nroom\njoin Alice\nscene Level_1\nwait 1"));
            // Visiting the Airport arms the latch, and before any level this shows as
            // SuppressAssignments=True.
            Assert.Contains("SuppressAssignments=True", Play("scene Airport\nshow"));
            Assert.Contains("第 1 关开始", Play("scene Level_1"));

            // Leaving the room clears every flag shown, so the next room starts unarmed.
            string left = Play("room leave\nwait 0.1\nshow");
            Assert.Contains("Active=False DisplayActive=False OverridesActive=False ReclassDisabled=False SuppressAssignments=False", left);
        }

        [Fact]
        public void LevelStart_MakesEveryoneClasslessSkeletonAndInvincibleEveryTenSecondsOfPreparation()
        {
            // After Fight, Bob holds Pandora, so the asserts after the segment change prove that
            // the level start strips the class.
            Play(Fight + "set PreparationSeconds准备期时长 150");
            Assert.Equal(ClassType.Pandora, ClassOf("Bob"));

            Assert.Contains("第 2 关开始", Play("segment 1\nwait 0.1"));
            Assert.All(Character.AllCharacters, c => Assert.Equal(ClassType.None, HostClassManager.Instance.GetClassOf(c)));
            Assert.All(Character.AllCharacters, c => Assert.True(c.data.isSkeleton));
            // Fifteen seconds in, everyone is still invincible, so the protection keeps being
            // reapplied during the 150-second preparation.
            Play("wait 15");
            Assert.All(Character.AllCharacters, c => Assert.True(HostClassManager.Instance.IsInvincible(c)));
        }

        [Fact]
        public void PreparationEnd_TurnsTheLivePlayersIntoPandoraAndOverridesTheBox()
        {
            // Carol passes out before preparation ends within the 5-second wait. Only the two live
            // players are converted, and Carol stays classless.
            string output = Play(Run + "passout Carol\nwait 5\nshow");

            Assert.Contains("2 名存活玩家转为潘多拉之子", output);
            Assert.Equal(ClassType.Pandora, ClassOf("Alice"));
            Assert.Equal(ClassType.None, ClassOf("Carol"));
            // Default box settings as shown: 99 players, a 5-second interval and radius 30.
            Assert.Contains("PandoraMaxPlayers=99 PandoraBoxIntervalSeconds=5 PandoraBoxRadius=30", output);
            // The box radius follows the effect radius setting on the next tick. A negative
            // setting shows as 0.
            Assert.Contains("PandoraBoxRadius=12 ", Play("set PandoraEffectRadius潘多拉作用半径 12\nwait 0.1\nshow"));
            Assert.Contains("PandoraBoxRadius=0 ", Play("set PandoraEffectRadius潘多拉作用半径 -3\nwait 0.1\nshow"));
        }

        [Fact]
        public void JoinsAndLeaves_FollowThePhaseOfTheLevel()
        {
            // Dave joins during preparation, so he is classless and invincible like the others
            // until preparation ends.
            Play(Run + "join Dave\nwait 0.1");
            Assert.Equal(ClassType.None, ClassOf("Dave"));
            Assert.True(HostClassManager.Instance.IsInvincible(Of("Dave")));
            Play("wait 5");
            Assert.Equal(ClassType.Pandora, ClassOf("Dave"));

            // A join after preparation becomes a Pandora skeleton at once.
            Play("join Eve\nwait 0.1");
            Assert.Equal(ClassType.Pandora, ClassOf("Eve"));
            Assert.True(Of("Eve").data.isSkeleton);

            // Once everyone else has left, Alice is the last Pandora and wins. Anyone who joins
            // after the winner stays classless.
            Assert.Contains("Round winner: 【Alice】", Play("leave Bob\nleave Carol\nleave Dave\nleave Eve\nwait 0.1"));
            Play("join Frank\nwait 0.1");
            Assert.Equal(ClassType.None, ClassOf("Frank"));
        }

        [Fact]
        public void Deaths_ToastInBothLanguagesAndThePanelSyncsOnlyWhenAStatusChanges()
        {
            // The death toast is printed twice, once in English and once in Chinese.
            string death = Play(Fight + "join Dave\nwait 0.1\ndie Bob");
            Assert.Contains("[toast] 【Bob】died", death);
            Assert.Contains("[toast] 【Bob】死亡", death);
            // The panel line lists every player's status. It prints once after a change and is not
            // repeated on the next idle second.
            Assert.Contains("[panel] Alice: Pandora | Bob: dead | Carol: Pandora | Dave: Pandora", Play("wait 0.1"));
            Assert.DoesNotContain("[panel]", Play("wait 1"));
            // Passing out counts as a status change, so the panel syncs again.
            Assert.Contains("[panel] Alice: Pandora | Bob: dead | Carol: passed out | Dave: Pandora", Play("passout Carol\nwait 0.1"));

            // A player who joins already dead raises no toast.
            Assert.DoesNotContain("【Erin】", Play("join Erin\ndie Erin\nwait 0.1"));
        }

        [Fact]
        public void ReviveTheModeDidNotMake_LeavesThePlayerClasslessHumanAndOutOfTheFight()
        {
            // Carol is revived by a plain revive that the mode did not make. She gets no class,
            // stays human and no longer counts, so Bob's death leaves Alice the winner.
            string output = Play(Fight + "die Carol\nwait 0.1\nrevive Carol\nwait 0.1");

            Assert.Contains("违规复活：Carol", output);
            Assert.Equal(ClassType.None, ClassOf("Carol"));
            Assert.False(Of("Carol").data.isSkeleton);
            Assert.Contains("Round winner: 【Alice】", Play("die Bob\nwait 0.1"));
        }

        [Fact]
        public void CheckpointFlag_PlantedAsPandoraRevivesAsPandoraWithTheItems()
        {
            // Carol plants a checkpoint flag while she is Pandora and holds a Rope. Regaining at
            // the flag brings her back alive as a Pandora skeleton with the Rope in slot 0.
            string output = Play(Fight + "give Carol Rope\nplant Carol\ndie Carol\nwait 0.1\nregain Carol\nwait 0.1");

            Assert.Contains("Carol 恢复为潘多拉之子", output);
            Assert.Equal(ClassType.Pandora, ClassOf("Carol"));
            Assert.False(Of("Carol").data.dead);
            Assert.True(Of("Carol").data.isSkeleton);
            Assert.Equal("Rope", Of("Carol").data.slots[0]);
        }

        [Fact]
        public void Victory_LastPandoraWinsIsProtectedTeleportedToTheCampfireRewardedAndTheDeadRevived()
        {
            // Two deaths leave Alice as the last Pandora. Classes clear and she is made invincible
            // at once, but she stays at y=0 until the teleport.
            string output = Play(Fight + "die Bob\ndie Carol\nwait 0.1");
            Assert.Contains("[toast] Round winner: 【Alice】", output);
            Assert.Contains("[toast] 本轮最终获胜玩家：【Alice】", output);
            Assert.All(Character.AllCharacters, c => Assert.Equal(ClassType.None, HostClassManager.Instance.GetClassOf(c)));
            Assert.True(HostClassManager.Instance.IsInvincible(Of("Alice")));
            Assert.Equal(0f, Of("Alice").Center.y);

            // Three seconds later she stands at the campfire (y=100, x within 3) with the
            // checkpoint flag reward in slot 0, and Bob is revived 1 to 2.5 units from her.
            Play("wait 3");
            Vector3 alice = Of("Alice").Center;
            Assert.Equal(100f, alice.y);
            Assert.InRange(alice.x, -3f, 3f);
            Assert.Equal("Flag_Plantable_Checkpoint", Of("Alice").data.slots[0]);
            Assert.False(Of("Bob").data.dead);
            Assert.InRange(Distance("Bob", "Alice"), 1f, 2.5f);
        }

        [Fact]
        public void WinnerProtection_RevivesADeadWinnerWhereItDiedAndTeleportsItAgain()
        {
            // Alice dies at (7, 120, 7) while under protection. She is revived on that spot within
            // 0.5 seconds and then teleported again 3.1 seconds later.
            Play(Fight + "die Bob\ndie Carol\nwait 3.1\nwait 10\nmove Alice 7 120 7\ndie Alice\nwait 0.5");
            Assert.False(Of("Alice").data.dead);
            Assert.Equal(new Vector3(7f, 120f, 7f), Of("Alice").Center);

            Play("wait 3.1");
            Assert.Equal(100f, Of("Alice").Center.y);
        }

        [Fact]
        public void Overtime_RevivesOnlyTheLatestDeathBatchAsPandora()
        {
            // Carol dies 2 seconds before Alice and Bob die together. Only that latest batch of 2
            // comes back as Pandora, and Carol stays dead.
            string output = Play(Fight + "die Carol\nwait 2\ndie Alice\ndie Bob\nwait 1.2");

            Assert.Contains("复活最近死亡批次的 2 名潘多拉之子", output);
            Assert.Equal(ClassType.Pandora, ClassOf("Alice"));
            Assert.False(Of("Bob").data.dead);
            Assert.True(Of("Carol").data.dead);
        }

        [Fact]
        public void AntiIsolation_TeleportsAnIsolatedPandoraToAnotherEveryTenSeconds()
        {
            // At x=500, Carol is far from every other Pandora. Within 5 seconds she is moved to
            // within 1.2 units of Alice.
            string output = Play(Fight + "move Carol 500 0 0\nwait 5");

            Assert.Contains("防孤立传送：Carol", output);
            Assert.True(Distance("Carol", "Alice") < 1.2f);
        }

        [Fact]
        public void IsolatedScoutmaster_ChasesAnIsolatedPandoraTwoAtMostUntilTheTimeIsUp()
        {
            // The anti-isolation teleport is switched off so that Carol stays isolated and draws a
            // chaser instead.
            Play("set IsolatedScoutmasterEnabled孤立童军领队启用 true\nset AntiIsolationTeleportEnabled防孤立传送启用 false\n"
                + Fight + "move Carol 500 0 0\nwait 10");
            Assert.Equal(1, Chasing("Carol"));
            // The first chaser appears 10 units from Carol, within a tolerance of 0.1.
            Assert.InRange(Distance(Object.FindObjectsOfType<Scoutmaster>()[0].transform.position, Of("Carol").Center), 9.9f, 10.1f);

            // A second chaser joins after another 15 seconds, and a further 15 seconds never adds
            // a third.
            Play("wait 15");
            Assert.Equal(2, Chasing("Carol"));
            Play("wait 15");
            Assert.Equal(2, Chasing("Carol"));
            // Exactly one Scoutmaster is back at the hidey spot with no target.
            Assert.Single(Object.FindObjectsOfType<Scoutmaster>(), s => s.transform.position == Character.ScoutmasterHideySpot && s.currentTarget == null);
        }

        [Fact]
        public void AfterLevelFive_TheModeEndsAndEveryoneStaysClassless()
        {
            // Segment 4 is level 5. Its winner is placed at (0, 601.5, 0) instead of the campfire,
            // and the mode then ends.
            string output = Play(Fight + "segment 4\nwait 10.1\ndie Bob\ndie Carol\nwait 3.1");

            Assert.Contains("第 5 关开始", output);
            Assert.Equal(new Vector3(0f, 601.5f, 0f), Of("Alice").Center);
            Assert.Contains("模式结束：第五关赢家流程完成", output);
            // After the end, a new join and segment 5 give no class, and a death raises no toast.
            Play("join Dave\nsegment 5\nwait 10.1");
            Assert.All(Character.AllCharacters, c => Assert.Equal(ClassType.None, HostClassManager.Instance.GetClassOf(c)));
            Assert.DoesNotContain("[toast]", Play("die Dave\nwait 0.1"));
        }

        [Fact]
        public void MainSwitchOff_AbortsTheRun()
        {
            // Turning Enabled off in the middle of a run logs a warning and clears every flag.
            // Later deaths produce no winner toast.
            string output = Play(Fight + "set Enabled false\nwait 0.1\nshow");

            Assert.Contains("[Warning:RollOfTheScoutPandora] [RollOfTheScoutPandora] 模式已停止：主模组总开关已关闭。", output);
            Assert.Contains("Active=False DisplayActive=False OverridesActive=False ReclassDisabled=False SuppressAssignments=False", output);
            Assert.DoesNotContain("[toast]", Play("die Bob\ndie Carol\nwait 5"));
        }

        [Fact]
        public void AncientStatue_GivesNoItemsUnlessRevivesAreAllowedAndSomeoneIsDown()
        {
            // No one is down, so the statue gives 0 items. Once Carol has passed out it gives 2,
            // and with canReviveDead off it gives 0 again.
            Assert.Contains("opens the ancient statue: 0 items", Play(Fight + "statue Alice"));
            Assert.Contains("opens the ancient statue: 2 items", Play("passout Carol\nstatue Alice"));
            Assert.Contains("opens the ancient statue: 0 items", Play("set canReviveDead false\nstatue Alice"));
        }

        /// <summary>
        /// Counts the Scoutmasters that target the named player and whose chaseUntil is still ahead
        /// of Time.time, so expired chases are not counted.
        /// </summary>
        private static int Chasing(string name) =>
            Object.FindObjectsOfType<Scoutmaster>().Count(s => s.currentTarget == Of(name) && Time.time < s.chaseUntil);
    }
}
