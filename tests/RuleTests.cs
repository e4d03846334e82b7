/*
 * Checks the branches the jobs rest on: the main switch and latch, the master-client gate, the
 * level limit, which revives earn a class, checkpoint flag records, the winner reward fallbacks, a
 * winner who leaves, and the limits of anti-isolation and chasers. Each test sends scripts through
 * Play, with state kept between calls, and asserts on the returned text and on live objects.
 */
using System.Linq;
using RollOfTheScout;
using UnityEngine;
using Xunit;

namespace RollOfTheScoutPandora.Tests
{
    /// <summary>The rules, branches and error paths the jobs rest on.</summary>
    public class RuleTests : Session
    {
        [Fact]
        public void ARunWithEitherSwitchOffStaysOffUntilTheNextAirport()
        {
            // With Enabled never set, reaching Level_1 through the Airport starts nothing.
            Assert.DoesNotContain("关开始", Play("room\njoin Alice\nscene Airport\nscene Level_1\nwait 1"));

            // Turning Enabled on and then off at the Airport disarms the latch. Turning it back on
            // in the middle of the level does not start a run before the next Airport.
            string output = Play("scene Airport\nset Enabled启用 true\nset Enabled false\nwait 0.1\nshow\nscene Level_1\nwait 1\nset Enabled true\nwait 1");
            Assert.Contains("SuppressAssignments=False", output);
            Assert.DoesNotContain("关开始", output);
        }

        [Fact]
        public void AClientThatIsNotTheMasterDoesNothing()
        {
            // A room joined as client is not the master, so no Info log, toast or class appears.
            string output = Play("set Enabled启用 true\nroom client\njoin Alice\njoin Bob\nscene Airport\nscene Level_1\nwait 1\ndie Bob\nwait 1\nshow");

            Assert.DoesNotContain("[Info", output);
            Assert.DoesNotContain("[toast]", output);
            Assert.Equal(ClassType.None, ClassOf("Alice"));
        }

        [Fact]
        public void SegmentFiveIsLevelSixAndEndsTheModeAtOnce()
        {
            // Segment 5 is level 6, past the last mode level, so the mode ends on arrival.
            string output = Play(Fight + "segment 5\nwait 0.1");

            Assert.Contains("模式结束：进入第 5 关之后的关卡", output);
            Assert.All(Character.AllCharacters, c => Assert.Equal(ClassType.None, HostClassManager.Instance.GetClassOf(c)));
        }

        [Fact]
        public void RevivesDuringPreparationAndAfterTheWinnerGiveNoClass()
        {
            // Dave is revived during preparation: he comes back a skeleton but classless.
            Play(Run + "join Dave\ndie Dave\nwait 0.1\nrevive Dave\nwait 0.1");
            Assert.Equal(ClassType.None, ClassOf("Dave"));
            Assert.True(Of("Dave").data.isSkeleton);

            // Ten seconds later preparation is over and the deaths produce a winner. Bob, revived
            // after that, is classless and human.
            Play("wait 10\ndie Dave\ndie Bob\ndie Carol\nwait 0.1\nrevive Bob\nwait 0.1");
            Assert.Equal(ClassType.None, ClassOf("Bob"));
            Assert.False(Of("Bob").data.isSkeleton);
        }

        [Fact]
        public void FlagsAreTakenNewestFirstAPickedUpFlagIsDroppedAndAMissingRecordRevivesClassless()
        {
            // Carol plants once during preparation and again after it. Unplant picks up the second
            // flag, so the revive uses the first flag's classless record.
            string output = Play(Run + "plant Carol\nwait 10.1\nplant Carol\nunplant Carol\ndie Carol\nwait 0.1\nregain Carol\nwait 0.1");
            Assert.Contains("Carol 恢复为插旗时的无职业状态", output);
            Assert.Equal(ClassType.None, ClassOf("Carol"));
            Assert.True(Of("Carol").data.isSkeleton);

            // A player who leaves loses its flag records; back and revived at its flag, it has none.
            output = Play("join Dave\nwait 0.1\nplant Bob\nleave Bob\nwait 0.1\njoin Bob\nwait 0.1\ndie Bob\nwait 0.1\nregain Bob\nwait 0.1");
            Assert.Contains("检查点复活缺少插旗记录：Bob", output);
            Assert.Equal(ClassType.None, ClassOf("Bob"));
            Assert.False(Of("Bob").data.isSkeleton);
        }

        [Fact]
        public void TheRewardFallsBackFromSlotsToHandToWorldAndHandlesAnEmptyUnknownOrZeroItem()
        {
            // Each later case moves to a new segment and replays a win: 10.1 seconds of
            // preparation, two deaths, then 3.1 seconds until the teleport.
            const string NextLevelWinner = "wait 10.1\ndie Bob\ndie Carol\nwait 3.1\n";
            // Alice already holds two Ropes. With a count of 3, the reward goes to free slots,
            // then her hand, and the third item lands in the world within 1.2 units of her.
            string output = Play(Fight + "give Alice Rope\ngive Alice Rope\nset WinnerRewardCount赢家奖励物品倍数 3\ndie Bob\ndie Carol\nwait 3.1");
            Assert.Contains("Alice 获得 3/3 个 Flag_Plantable_Checkpoint", output);
            Assert.Equal("Flag_Plantable_Checkpoint", Of("Alice").data.hand);
            Assert.Single(Object.FindObjectsOfType<Item>(), i => Distance(i.transform.position, Of("Alice").Center) < 1.2f);

            // An empty reward item name falls back to Flag_Plantable_Checkpoint.
            output = Play("set WinnerRewardCount赢家奖励物品倍数 1\nset WinnerRewardItem赢家奖励物品\nsegment 1\n" + NextLevelWinner);
            Assert.Contains("Alice 获得 1/1 个 Flag_Plantable_Checkpoint", output);

            // An unknown item name logs a warning instead of giving anything.
            output = Play("set WinnerRewardItem赢家奖励物品 Nope\nsegment 2\n" + NextLevelWinner);
            Assert.Contains("[Warning:RollOfTheScoutPandora] [RollOfTheScoutPandora] 赢家奖励发放失败：物品 Nope", output);

            // A count of 0 still teleports the winner but gives nothing.
            output = Play("set WinnerRewardCount赢家奖励物品倍数 0\nsegment 3\n" + NextLevelWinner);
            Assert.Contains("赢家已传送", output);
            Assert.DoesNotContain("[RollOfTheScoutPandora] 赢家奖励", output);
        }

        [Fact]
        public void AWinnerWhoLeavesStopsTheTeleportRewardAndRevives()
        {
            // Alice leaves during the wait before the teleport, so no teleport follows and Bob
            // stays dead.
            string output = Play(Fight + "die Bob\ndie Carol\nwait 0.1\nleave Alice\nwait 5");

            Assert.Contains("赢家已离开", output);
            Assert.DoesNotContain("赢家已传送", output);
            Assert.True(Of("Bob").data.dead);
        }

        [Fact]
        public void AntiIsolationNeedsTheSwitchAndTheRadiusAndNeverPicksTheVictimAsTarget()
        {
            // With the switch off, Carol stays at x=500.
            Play(Fight + "set AntiIsolationTeleportEnabled防孤立传送启用 false\nmove Carol 500 0 0\nwait 5");
            Assert.Equal(500f, Of("Carol").Center.x);

            // At x=100 Carol is not treated as isolated under the radius in effect, so she is not
            // moved.
            Play("set AntiIsolationTeleportEnabled防孤立传送启用 true\nmove Carol 100 0 0\nwait 10");
            Assert.Equal(100f, Of("Carol").Center.x);

            // With the radius at 50 she is isolated again. Alice is dead, so Carol is sent to Bob,
            // the only valid target besides herself.
            Play("set AntiIsolationTeleportRadius防孤立传送半径 50\ndie Alice\nwait 10");
            Assert.True(Distance("Bob", "Carol") < 1.2f);
        }

        [Fact]
        public void AChaserIsRecalledWhenItsTargetDiesOrTheSwitchGoesOff()
        {
            const string Setup = "set IsolatedScoutmasterEnabled孤立童军领队启用 true\nset AntiIsolationTeleportEnabled防孤立传送启用 false\n";
            // Two isolated players draw three chasers, two at most on one target.
            Play(Setup + Fight + "move Carol 500 0 0\nmove Bob -500 0 0\nwait 10");
            Assert.Equal(3, Object.FindObjectsOfType<Scoutmaster>().Count(s => s.currentTarget != null));

            // Carol's death recalls her chaser and leaves the other two targeting Bob.
            Play("die Carol\nwait 0.1");
            Assert.Equal(2, Object.FindObjectsOfType<Scoutmaster>().Count(s => s.currentTarget != null));
            Assert.DoesNotContain(Object.FindObjectsOfType<Scoutmaster>(), s => s.currentTarget == Of("Carol"));

            // Turning the chaser switch off sends every Scoutmaster back to the hidey spot.
            Play("set IsolatedScoutmasterEnabled孤立童军领队启用 false\nwait 0.1");
            Assert.All(Object.FindObjectsOfType<Scoutmaster>(), s => Assert.Equal(Character.ScoutmasterHideySpot, s.transform.position));
        }
    }
}
