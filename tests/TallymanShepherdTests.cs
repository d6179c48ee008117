/*
 * Drives the Tallyman and the Shepherd through their behaviour states in a landed round and checks
 * the Tallyman's helpers. The Tallyman counts a player's carried scrap aloud, turns hostile when
 * ship plus carried scrap falls short of what is owed after a set hour, and calms once it is
 * covered. The Shepherd walks to a distant node crying, hunts players within range, kills on
 * contact and gives up after losing them. Tests read behaviour through the scan subtext, state
 * index, target and the voice clips played, and they set scrap values and the clock directly.
 */
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using MobPack.Mobs;
using UnityEngine;
using Xunit;

namespace MobPack.Tests
{
    [Collection("host")]
    public class TallymanShepherdTests
    {
        /// <summary>
        /// Takes up to n unheld scrap items from the scene. It can return fewer than n if the level
        /// has less scrap.
        /// </summary>
        static GrabbableObject[] Scrap(int n) => Object.FindObjectsOfType<GrabbableObject>()
            .Where(g => g.itemProperties != null && g.itemProperties.isScrap && !g.isHeld).Take(n).ToArray();

        /// <summary>
        /// Drops a fixed eight-character prefix from each clip name, leaving keys such as
        /// "tally_tick".
        /// </summary>
        static string[] Heard(EnemyAI mob) => mob.creatureVoice.played.Select(c => c.clip.name.Substring(8)).ToArray();

        /// <summary>
        /// Day time counts from hour 6. For example, hour 17 gives 11 * lengthOfHours.
        /// </summary>
        static void SetClock(float hour) => TimeOfDay.Instance.currentDayTime = (hour - 6f) * TimeOfDay.Instance.lengthOfHours;

        [Fact]
        public void Tallyman_CountsAloud_AuditsUnderQuota_CalmsWhenCovered_Dies()
        {
            HostFixture.Land();
            var p = HostFixture.Player(0);
            HostFixture.DropAll(p);
            var loot = Scrap(3);
            // The player carries 100 + 23 = 123. The zero-value third item stays on the floor for
            // later.
            loot[0].SetScrapValue(100); loot[1].SetScrapValue(23); loot[2].SetScrapValue(0);
            p.PickUp(loot[0]); p.PickUp(loot[1]);
            var t = HostFixture.Spawn<TallymanAI>(new Vector3(-20f, -100f, 3f), 270f);
            try
            {
                HostSession.Run(8f);
                Assert.Same(p, t.targetPlayer);
                Assert.Equal("Counting: 123", t.scan.subText);
                // One page sound, one tick per carried item, then 123 read as words.
                Assert.Equal(new[] { "tally_page", "tally_tick", "tally_tick", "tv_one", "tv_hundred", "tv_and", "tv_twenty", "tv_three" },
                             Heard(t).SkipWhile(k => k != "tally_page").Take(8));
                Assert.InRange(Vector3.Distance(t.transform.position, p.transform.position), 1f, TallymanSettings.FollowDistance + 1f);

                // Moving the clock to 17:00 makes the next check audit the player while carried
                // scrap is under the amount owed.
                SetClock(17f);
                int heard = Heard(t).Length;
                HostSession.Run(8f);
                Assert.Equal("AUDIT", t.scan.subText);
                Assert.Equal(new[] { "tv_shriek", "tv_short" }, Heard(t).Skip(heard).SkipWhile(k => k != "tv_shriek").Take(2));
                Assert.True(HostFixture.Logged("Tallyman HOSTILE: ship 0 + carried 123 vs owed 130"));
                Assert.True(p.health < 100);

                // Revaluing the third item to 200 and moving it to (0, 1, 0), where scrap counts
                // as ship scrap, covers the debt, so the Tallyman returns to state 0.
                loot[2].SetScrapValue(200);
                loot[2].transform.position = new Vector3(0f, 1f, 0f);
                HostSession.Run(6f);
                Assert.Equal("Satisfied.", t.scan.subText);
                Assert.Equal(0, t.currentBehaviourStateIndex);

                // Any hit restarts the audit against the attacker, even though the account was
                // covered.
                t.HitEnemy(1, HostFixture.Player(1));
                Assert.Equal("AUDIT", t.scan.subText);
                Assert.Same(HostFixture.Player(1), t.targetPlayer);
                t.HitEnemy(TallymanSettings.HP, p);
                Assert.True(t.isEnemyDead);
                Assert.Equal("Closed account.", t.scan.subText);
            }
            finally { HostFixture.DropAll(p); }
        }

        [Fact]
        public void Shepherd_WalksToFarNodeCrying_HuntsWithinAggro_KillsOnContact_Dies()
        {
            HostFixture.Land();
            var p = HostFixture.Player(0);
            var s = HostFixture.Spawn<ShepherdAI>(new Vector3(-20f, -100f, -12f));
            // The node farthest from this point is where the Shepherd is expected to end its walk.
            var far = GameObject.FindGameObjectsWithTag("AINode").OrderByDescending(n => Vector3.Distance(n.transform.position, new Vector3(-29.4f, -100f, 0f))).First();
            HostSession.Run(45f);
            Assert.Equal(0, s.currentBehaviourStateIndex);
            Assert.InRange(Vector3.Distance(s.transform.position, far.transform.position), 0f, 2.5f);
            Assert.Contains(Heard(s), k => k.StartsWith("shep_cry"));

            // 10.5 m is within aggro range, so the hunt starts within half a second.
            p.transform.position = s.transform.position + new Vector3(-10.5f, 0f, 0f);
            HostSession.Run(0.5f);
            Assert.Equal(1, s.currentBehaviourStateIndex);
            Assert.Same(p, s.targetPlayer);
            Assert.Contains("shep_moan", Heard(s));
            HostSession.Run(8f);
            Assert.True(p.isPlayerDead);
            // The contact kill is reported as drowning.
            Assert.Equal(CauseOfDeath.Drowning, p.causeOfDeath);

            s.HitEnemy(ShepherdSettings.HP, HostFixture.Player(1));
            Assert.True(s.isEnemyDead);
            Assert.Equal("It has stopped crying.", s.scan.subText);
        }

        [Theory]
        [InlineData("16:00", 16f)]
        [InlineData("4pm", 16f)]
        [InlineData("12 am", 0f)]
        [InlineData("4:30pm", 16.5f)]
        [InlineData("30", 24f)]
        [InlineData("", 7f)]
        public void ParseHour_Formats(string s, float hour) => Assert.Equal(hour, TallymanAI.ParseHour(s, 7f), 3);

        [Theory]
        [InlineData(0, "nothing")]
        [InlineData(7, "seven")]
        [InlineData(13, "thirteen")]
        [InlineData(40, "forty")]
        [InlineData(123, "one hundred and twenty three")]
        [InlineData(1042, "one thousand and forty two")]
        [InlineData(2000, "two thousand")]
        [InlineData(1000000, "nine hundred and ninety nine thousand nine hundred and ninety nine")]
        public void NumberWords_Reads(int v, string words)
            => Assert.Equal(words.Split(' ').Select(w => "tv_" + w), TallymanAI.NumberWords(v));

        [Fact]
        public void QuotaVerdict_Under_Covered_CarriedExcluded()
        {
            HostFixture.Land();
            var tod = TimeOfDay.Instance;
            var loot = Scrap(2);
            loot[0].SetScrapValue(60); loot[1].SetScrapValue(50);
            HostFixture.DropAll(HostFixture.Player(0));
            HostFixture.Player(0).PickUp(loot[0]);
            loot[1].transform.position = new Vector3(0f, 1f, 0f);
            var t = HostFixture.Spawn<TallymanAI>(new Vector3(20f, -100f, 0f));
            // Binds the private EvaluateUnder to this Tallyman so it can be called without waiting
            // for the AI's own check.
            var under = AccessTools.MethodDelegate<System.Func<bool>>(AccessTools.Method(typeof(TallymanAI), "EvaluateUnder"), t);
            // Quota, fulfilled amount and IncludeCarried are shared game and mod state, so they
            // are restored in finally.
            int quota = tod.profitQuota, done = tod.quotaFulfilled; bool inc = TallymanSettings.IncludeCarried;
            try
            {
                tod.profitQuota = 150; tod.quotaFulfilled = 30;
                Assert.True(under());                   // ship 50 + carried 60 < 120 owed
                tod.quotaFulfilled = 50;
                Assert.False(under());                  // 110 covers 100 owed
                TallymanSettings.IncludeCarried = false;
                Assert.True(under());                   // ship 50 alone < 100 owed
            }
            finally { tod.profitQuota = quota; tod.quotaFulfilled = done; TallymanSettings.IncludeCarried = inc; HostFixture.DropAll(HostFixture.Player(0)); }
        }

        [Fact]
        public void Shepherd_LungesWhenClose_GivesUpAfterAboutFiveSeconds_HitWhileCryingHunts()
        {
            HostFixture.Land();
            var p = HostFixture.Player(0);
            var s = HostFixture.Spawn<ShepherdAI>(new Vector3(0f, -100f, 0f));
            // The player stands 8 m away, so the hunt starts at normal speed.
            p.transform.position = new Vector3(-8f, -100f, 0f);
            HostSession.Run(0.3f);
            Assert.Equal(1, s.currentBehaviourStateIndex);
            Assert.Equal(ShepherdSettings.Speed, s.agent.speed);
            // At 4 m it lunges at CorneredSpeed.
            p.transform.position = s.transform.position + new Vector3(-4f, 0f, 0f);
            HostSession.Run(0.25f);
            Assert.Equal(ShepherdSettings.CorneredSpeed, s.agent.speed);

            p.isInsideFactory = false;
            // Moving the player outside loses them. After 4.5 s it is still hunting at 60% speed,
            // and by 6.5 s it has dropped back to state 0 with no target.
            p.transform.position = StartOfRound.OutsideSpawn;
            HostSession.Run(4.5f);
            Assert.Equal(1, s.currentBehaviourStateIndex);
            Assert.Equal(ShepherdSettings.Speed * 0.6f, s.agent.speed);
            HostSession.Run(2f);
            Assert.Equal(0, s.currentBehaviourStateIndex);
            Assert.Null(s.targetPlayer);

            // A hit while crying sends it straight into the hunt on the attacker.
            s.HitEnemy(1, HostFixture.Player(1));
            Assert.Equal(1, s.currentBehaviourStateIndex);
            Assert.Same(HostFixture.Player(1), s.targetPlayer);
        }
    }
}
