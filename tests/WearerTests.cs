/*
 * Drives the Wearer enemy through a hosted round. Each test spawns it with HostFixture, places
 * players with Put, and then either advances simulated time with HostSession.Run or calls
 * DoAIInterval directly. It then checks the behaviour state index, target, agent speed, scan node,
 * name tag and both rigs. The asserts show state 2 as attacking and state 1 as wearing a killed
 * victim. Static WearerSettings and player fields are changed per test and put back in finally
 * blocks, because every test shares one host session and any leftover value would change later
 * tests.
 */
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using MobPack.Core;
using MobPack.Mobs;
using TMPro;
using UnityEngine;
using Xunit;

namespace MobPack.Tests
{
    /// <summary>
    /// xUnit runs tests in one collection one at a time, so the shared host and static settings are
    /// never touched by two tests at once.
    /// </summary>
    [Collection("host")]
    public class WearerTests
    {
        /// <summary>
        /// Reads the private field "tag" by reflection. It is null when the victim had no name, as
        /// the empty-name case shows.
        /// </summary>
        static GameObject Tag(WearerAI w) => (GameObject)AccessTools.Field(typeof(WearerAI), "tag").GetValue(w);

        /// <summary>
        /// Passing inside as false also marks the player as out of the factory, which the Wearer
        /// treats as the player being gone.
        /// </summary>
        static void Put(PlayerControllerB p, Vector3 pos, bool inside = true)
        {
            p.transform.position = pos;
            p.isInsideFactory = inside;
            // Pushes the new transform into physics at once, so sight and distance checks in the
            // very next AI step see the moved player.
            Physics.SyncTransforms();
        }

        // A fresh round with a Wearer 3 m from player 0, who stands alone at the entrance.
        static WearerAI Near0()
        {
            HostFixture.Land();
            // A fixed seed makes the random rolls the same on every run, so the timings asserted
            // below hold.
            Random.InitState(3);
            return HostFixture.Spawn<WearerAI>(new Vector3(-24f, -100f, 3f));
        }

        [Fact]
        public void Wearer_HuntsLonePlayer_WearsTheVictim_TwistsAndAttacksInRange()
        {
            HostFixture.Land();
            Random.InitState(3);
            PlayerControllerB p0 = HostFixture.Player(0), p1 = HostFixture.Player(1);
            var w = HostFixture.Spawn<WearerAI>(new Vector3(-20f, -100f, 3f));
            // Half a second is enough for it to pick the lone player 0 and switch to attacking at
            // ChaseSpeed.
            HostSession.Run(0.5f);
            Assert.Equal(2, w.currentBehaviourStateIndex);
            Assert.Same(p0, w.targetPlayer);
            Assert.Equal(WearerSettings.ChaseSpeed, w.agent.speed);
            // With the default Damage of 100, one bite kills. It then wears the victim: its own
            // rig is hidden, the suit rig is shown, and the scan header and tag carry the victim's
            // name.
            HostSession.Run(3f);
            Assert.True(p0.isPlayerDead);
            Assert.Equal(1, w.currentBehaviourStateIndex);
            Assert.Equal(p0.playerUsername, w.scan.headerText);
            Assert.Equal(p0.playerUsername, Tag(w).GetComponentInChildren<TextMeshProUGUI>().text);
            Assert.True(Tag(w).activeInHierarchy);
            Assert.False(w.rig.renderers.Any(r => r.enabled));
            Assert.True(w.suitRig.renderers.All(r => r.enabled));

            // Player 1 comes inside, 8 m off: it walks their way at WalkSpeed and does not attack.
            Put(p1, w.transform.position + new Vector3(8f, 0f, 0f));
            float d0 = Vector3.Distance(w.transform.position, p1.transform.position);
            HostSession.Run(0.6f);
            Assert.Equal(1, w.currentBehaviourStateIndex);
            Assert.Equal(WearerSettings.WalkSpeed, w.agent.speed);
            // It must close at least 1 m of the 8 m gap within 0.6 s.
            Assert.True(Vector3.Distance(w.transform.position, p1.transform.position) < d0 - 1f);

            // Within 4 m the head twists round and it attacks.
            Put(p1, w.transform.position + new Vector3(3.5f, 0f, 0f));
            HostSession.Run(0.8f);
            Assert.Equal(2, w.currentBehaviourStateIndex);
            Assert.Same(p1, w.targetPlayer);
            int h = w.suitRig.PartIndex("Head");
            // The head's local rotation must be 179 to 180 degrees away from its rest pose, which
            // means it has turned fully round.
            Assert.InRange(Quaternion.Angle(w.suitRig.restRot[h], w.suitRig.parts[h].localRotation), 179f, 180f);
        }

        [Fact]
        public void Hunt_OnlyALonePlayerInSightWithin18m()
        {
            HostFixture.Land();
            PlayerControllerB p0 = HostFixture.Player(0), p1 = HostFixture.Player(1);
            var w = HostFixture.Spawn<WearerAI>(new Vector3(20f, -100f, -5f));
            HostSession.Run(0.1f);
            // Resets to state 0 with no target and runs exactly one AI step. It returns true only
            // if that step chose player 0. With no p1At, player 1 is parked outside so it cannot
            // count as a teammate.
            bool Hunts(Vector3 at, Vector3 p0At, Vector3? p1At)
            {
                w.agent.Warp(at);
                Put(p0, p0At);
                if (p1At.HasValue) Put(p1, p1At.Value); else Put(p1, new Vector3(0f, 0f, 40f), false);
                w.SwitchToBehaviourState(0);
                w.targetPlayer = null;
                w.DoAIInterval();
                return w.currentBehaviourStateIndex == 2 && w.targetPlayer == p0;
            }
            Vector3 a = new Vector3(-20f, -100f, 3f), b = new Vector3(-27f, -100f, 3f);
            // From a to b is 7 m along x, inside 18 m, with no one else near.
            Assert.True(Hunts(a, b, null));
            // A teammate within LoneRadius (10 m) spoils it, unless the radius is set below their distance.
            Assert.False(Hunts(a, b, b + new Vector3(0f, 0f, 5f)));
            try
            {
                // The teammate is 5 m from player 0, so a 4 m radius no longer sees them as
                // company.
                WearerSettings.LoneRadius = 4f;
                Assert.True(Hunts(a, b, b + new Vector3(0f, 0f, 5f)));
            }
            finally { WearerSettings.LoneRadius = 10f; }
            // 20 m off in plain sight, and 10 m off behind the partition wall: no hunt.
            Assert.False(Hunts(new Vector3(28f, -100f, -12f), new Vector3(12f, -100f, 0f), null));
            Assert.False(Hunts(new Vector3(-5f, -100f, 8f), new Vector3(-15f, -100f, 8f), null));
        }

        [Theory]
        [InlineData(1, true, "Ada", 100)]   // the victim's suit
        [InlineData(99, true, "Ada", 100)]  // suit id out of range: the victim's model material
        [InlineData(1, false, "Ada", 100)]  // CopySuit off: the plain suit
        [InlineData(0, true, "", 100)]      // no name: "Employee" on the scanner, no tag
        [InlineData(1, true, "Ada", 40)]    // bites 100 -> 60 -> 20; the third would reach 0 and kills
        public void Kill_WearsTheVictim(int suitId, bool copy, string name, int damage)
        {
            var p0 = HostFixture.Player(0);
            // The original material and username are kept so the finally block can restore them.
            var model = p0.thisPlayerModel.sharedMaterial;
            string user = p0.playerUsername;
            try
            {
                WearerSettings.CopySuit = copy;
                WearerSettings.Damage = damage;
                var w = Near0();
                p0.currentSuitID = suitId;
                p0.playerUsername = name;
                // A fresh copy gives the fallback case its own instance to compare by reference.
                p0.thisPlayerModel.sharedMaterial = new Material(model) { name = "Model" };
                HostSession.Run(1.2f);
                // With Damage 40, the first bite leaves 60 HP. It stays in attack with its own rig
                // visible. It needs 2.5 s more for the two further bites.
                if (damage < 100)
                {
                    Assert.Equal(60, p0.health);
                    Assert.Equal(2, w.currentBehaviourStateIndex);
                    Assert.True(w.rig.renderers.All(r => r.enabled));
                    Assert.False(w.suitRig.renderers.Any(r => r.enabled));
                    HostSession.Run(2.5f);
                }
                Assert.True(p0.isPlayerDead);
                Assert.Equal(1, w.currentBehaviourStateIndex);
                var suits = StartOfRound.Instance.unlockablesList.unlockables;
                // Picks the expected material. CopySuit off gives the stock "suit" material. An
                // in-range id gives that unlockable's suit. Id 99 is past the list, so it falls
                // back to the model material.
                var want = !copy ? MobMaterials.Get("suit") : suitId < suits.Count ? suits[suitId].suitMaterial : p0.thisPlayerModel.sharedMaterial;
                var r = w.suitRig;
                // Only renderers keyed "suit" are checked, so other parts of the suit rig may keep
                // their own materials.
                Assert.All(Enumerable.Range(0, r.renderers.Length).Where(i => r.keys[i] == "suit"), i => Assert.Same(want, r.renderers[i].sharedMaterial));
                Assert.Equal(name == "" ? "Employee" : name, w.scan.headerText);
                if (name == "") Assert.Null(Tag(w));
                else Assert.Equal(name, Tag(w).GetComponentInChildren<TextMeshProUGUI>().text);
            }
            finally
            {
                WearerSettings.CopySuit = true; WearerSettings.Damage = 100;
                p0.currentSuitID = 0; p0.playerUsername = user; p0.thisPlayerModel.sharedMaterial = model;
            }
        }

        [Fact]
        public void Wearing_AttacksOnlyWithinAttackRange_LosesTarget_DiesToHits()
        {
            var w = Near0();
            var p1 = HostFixture.Player(1);
            // Two seconds is enough for it to kill player 0 and start wearing them.
            HostSession.Run(2f);
            Assert.Equal(1, w.currentBehaviourStateIndex);
            try
            {
                WearerSettings.AttackRange = 6f;
                // With range 6, 6.5 m keeps it wearing and 5.5 m sets it attacking. The state is
                // reset to 1 before each case so they don't affect each other.
                foreach (var (d, want) in new[] { (6.5f, 1), (5.5f, 2) })
                {
                    w.SwitchToBehaviourState(1);
                    Put(p1, w.transform.position + new Vector3(d, 0f, 0f));
                    w.DoAIInterval();
                    Assert.Equal(want, w.currentBehaviourStateIndex);
                }
            }
            finally { WearerSettings.AttackRange = 4f; }

            // Its target gone outside for 5 s: back to wearing.
            Put(p1, new Vector3(0f, 0f, 40f), false);
            // At 4.6 s, under 5 s, it is still attacking. After 6 s in total it has given up.
            HostSession.Run(4.6f);
            Assert.Equal(2, w.currentBehaviourStateIndex);
            HostSession.Run(1.4f);
            Assert.Equal(1, w.currentBehaviourStateIndex);

            // A hit turns it on the hitter; HP (5) hits kill it and it shows what it is.
            w.HitEnemy(1, p1);
            Assert.Equal(2, w.currentBehaviourStateIndex);
            Assert.Same(p1, w.targetPlayer);
            // Four more hits plus the first make five, equal to its HP.
            for (int i = 0; i < 4; i++) w.HitEnemy(1, p1);
            Assert.True(w.isEnemyDead);
            // Once dead, the scan node shows its own name again and the victim's tag is hidden.
            Assert.Equal("Wearer", w.scan.headerText);
            Assert.Equal("Dead.", w.scan.subText);
            Assert.False(Tag(w).activeSelf);
        }
    }
}
