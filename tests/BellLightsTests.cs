/*
 * Host-side tests of the Bellwether and Lights Out mobs: each lands a round with a fixed seed
 * through HostFixture, spawns mobs, advances time with HostSession.Run and checks positions,
 * behaviour states, health, sounds and noise handling. Private fields and methods are reached by
 * name through Harmony's AccessTools, either directly or through F and Set. Tests that change
 * static settings such as LightsOutSettings.CutPower restore them in finally blocks, because a
 * leaked value would change every later test. Putting the class in the "host" collection stops
 * xUnit from running it in parallel with other classes in that collection.
 */
using System.Collections;
using System.Linq;
using HarmonyLib;
using MobPack.Core;
using MobPack.Mobs;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace MobPack.Tests
{
    [Collection("host")]
    public class BellLightsTests
    {
        /// <summary>
        /// Keeps the position and final argument, stored as id, of the last noise it heard; id
        /// starts at -1, so an ear that heard nothing fails the 7771 check.
        /// </summary>
        class Ear : EnemyAI { public Vector3 at; public int id = -1; public override void DetectNoise(Vector3 p, float l, int t = 0, int n = 0) { at = p; id = n; } }

        /// <summary>
        /// F and Set look up the field by name on the object's runtime type, private fields
        /// included; a misspelt name gives a null FieldInfo and so a NullReferenceException.
        /// </summary>
        static object F(object o, string f) => AccessTools.Field(o.GetType(), f).GetValue(o);
        static void Set(object o, string f, object v) => AccessTools.Field(o.GetType(), f).SetValue(o, v);
        static float ShipDist(Vector3 p) => new Vector2(p.x, p.z).magnitude;   // the ship is at the origin
        static Vector3 Node0 => RoundManager.Instance.outsideAINodes[0].transform.position;   // 35 m out
        /// <summary>
        /// Fixed spawn points for Lights Out, 40 m apart in x; one test spawns a mob at each in the
        /// same round.
        /// </summary>
        static readonly Vector3 West = new Vector3(-20f, -100f, -8f), East = new Vector3(20f, -100f, 0f);
        static LightsOutAI LO(Vector3 at) => HostFixture.Spawn<LightsOutAI>(at);
        static BreakerBox Box => Object.FindObjectOfType<BreakerBox>();
        static Vector3 V(float x, float z) => new Vector3(x, 0f, z);

        [Fact]
        public void Bellwether_KeepsOffShip_RingsAndLures_HurtsOnContact_Dies()
        {
            HostFixture.Land(seed: 11);
            var bell = HostFixture.Spawn<BellwetherAI>(Node0);
            var wearer = HostFixture.Spawn<WearerAI>(Node0 + V(50, 0));
            float min = 999f, t = 0f; bool turned = false;
            // Steps 0.02 s at a time until the bell is in state 1 and the wearer's destination is
            // within 7 m of it, giving up at 45 s; min tracks the bell's closest approach to the
            // ship the whole time.
            for (; t < 45f && !turned; t += 0.02f)
            {
                HostSession.Run(0.02f);
                min = Mathf.Min(min, ShipDist(bell.transform.position));
                turned = bell.currentBehaviourStateIndex == 1 && Vector3.Distance(wearer.destination, bell.transform.position) < 7f;
            }
            Assert.True(turned && wearer.isOutside);
            // Runs on to 90 s in total, so the keep-away check also covers a long stretch after
            // the lure.
            for (; t < 90f; t += 0.02f) { HostSession.Run(0.02f); min = Mathf.Min(min, ShipDist(bell.transform.position)); }
            Assert.True(min >= 28f);
            Assert.Contains(bell.creatureVoice.played, x => x.clip == MobAudio.Get("bell_groan"));

            var p0 = HostFixture.Player(0);
            p0.isInsideFactory = false;
            // transform.right has length 1, so the player starts at most 1 m from the bell
            // horizontally.
            p0.transform.position = bell.transform.position + bell.transform.right;
            HostSession.Run(1f);
            Assert.Equal(90, p0.health);   // once per ContactCooldown
            // ShipDist of a difference is the flat distance between player and bell; more than 2
            // means the player was pushed well past where it was put.
            Assert.True(ShipDist(p0.transform.position - bell.transform.position) > 2f);

            // One force-1 hit for each point of BellwetherSettings.HP must be enough to kill it.
            for (int i = 0; i < BellwetherSettings.HP; i++) bell.HitEnemy(1, p0);
            Assert.True(bell.isEnemyDead);
        }

        [Fact]
        public void Bellwether_ShipKeepAway_PathPassesShip()
        {
            // With the point Vector3.up * 3, radius 21 and heights ignored, the cases work out as
            // flat distances from the origin: the first segment crosses it (0), the second passes
            // at 20, the third at 25, the fourth's nearest point is its end at 30, and the last
            // collapses to a point 20 m out.
            var passes = AccessTools.Method(typeof(BellwetherAI), "PathPassesShip");
            bool P(Vector3 a, Vector3 b, float r) => (bool)passes.Invoke(null, new object[] { a, b, Vector3.up * 3f, r });
            Assert.True(P(V(0, 40), V(0, -40), 21f) && P(V(-40, 20), V(40, 20), 21f));
            Assert.False(P(V(-40, 25), V(40, 25), 21f));
            Assert.False(P(V(30, 0), V(60, 0), 21f));                 // clamped to its near end
            Assert.True(P(V(20, 0) + Vector3.up * 5f, V(20, 0), 21f)); // a point, heights ignored

            HostFixture.Land(seed: 12);
            // Spawned inside the keep-away ring, the bell is expected to back off along its own
            // bearing from the ship.
            var bell = HostFixture.Spawn<BellwetherAI>(V(0, 20));
            HostSession.Run(0.5f);
            Assert.True(Vector3.Distance(bell.destination, V(0, 40)) < 1f);   // straight out to keepAway + 12
            HostSession.Run(10f);
            Assert.True(ShipDist(bell.transform.position) > 28f);
        }

        [Fact]
        public void Bellwether_Ring_RpcOnce_NoiseAtBellMouth_LureFilters()
        {
            HostFixture.Land(seed: 13);
            var bell = HostFixture.Spawn<BellwetherAI>(Node0);
            var ear = new GameObject("Ear").AddComponent<Ear>();
            ear.transform.position = Node0 + Vector3.forward * 10f;
            // Seven wearers 3 m apart in a row 20 m behind Node0, with x from -9 to 9; w[0] and
            // w[6] stay normal, and w[1] to w[5] are each given one reason the lure must skip
            // them.
            var w = Enumerable.Range(0, 7).Select(i => HostFixture.Spawn<WearerAI>(Node0 + V(i * 3f - 9f, -20))).ToArray();
            var other = HostFixture.Spawn<BellwetherAI>(Node0 + V(0, -30));
            HostSession.Run(0.1f);
            foreach (var e in w.Cast<EnemyAI>().Append(other)) e.enabled = false;   // their own AI keeps out
            w[1].isEnemyDead = true;
            // Owner 7 makes w[2] belong to a client other than the host that runs the lure.
            AccessTools.Property(typeof(NetworkObject), "OwnerClientId").SetValue(w[2].NetworkObject, 7ul);
            w[3].isOutside = false;
            w[4].movingTowardsTargetPlayer = true; w[4].targetPlayer = HostFixture.Player(1);
            // Moves w[5] 95 m behind Node0, further than the lure is expected to reach.
            w[5].transform.position = Node0 + V(0, -95);
            // Indices 0 to 6 are the wearers and index 7 is the other bell, so the checks below
            // can compare each one with its earlier destination.
            var before = w.Select(e => e.destination).Append(other.destination).ToArray();
            // Cleared so the count below sees only sounds from this ring.
            bell.creatureSFX.played.Clear();

            // A zero ringTimer makes the bell ring on its next update; 0.3 s covers many frames,
            // so the check proves it rings once, not once per frame.
            Set(bell, "ringTimer", 0f);
            HostSession.Run(0.3f);
            Assert.Equal(1, bell.currentBehaviourStateIndex);
            Assert.Equal(1, bell.creatureSFX.played.Count(x => x.clip == MobAudio.Get("bell_ring")));
            // 7771 is the noise id that the Lights Out test treats as the bell's, and Lights Out
            // ignores it.
            Assert.Equal(7771, ear.id);
            Assert.True(Vector3.Distance(((Transform)F(bell, "bellMouth")).position, ear.at) < 1.5f);

            // A wearer counts as pulled when its destination was moved within 7 m of the bell.
            bool Pulled(EnemyAI e) => Vector3.Distance(e.destination, bell.transform.position) < 7f;
            Assert.True(Pulled(w[0]) && Pulled(w[6]));
            Assert.NotEqual(w[0].destination, w[6].destination);   // each its own bearing
            for (int i = 1; i <= 5; i++) Assert.Equal(before[i], w[i].destination);
            Assert.Equal(before[7], other.destination);

            BellwetherSettings.OverrideChasing = true;
            // A single MoveNext runs the Lure coroutine up to its first yield, which is enough for
            // it to retarget the chasing wearer while the override is on.
            try
            {
                ((IEnumerator)AccessTools.Method(typeof(BellwetherAI), "Lure").Invoke(bell, null)).MoveNext();
                Assert.True(Pulled(w[4]));
                Assert.False(w[4].movingTowardsTargetPlayer);
            }
            finally { BellwetherSettings.OverrideChasing = false; }
        }

        [Fact]
        public void LightsOut_CutsPower_ChargesNoise_KillsInDark_WeakWhenPowered()
        {
            HostFixture.Land(seed: 17);
            var lo = LO(West);
            HUDManager.Instance.UIAudio.played.Clear();
            // Three seconds is the time the test allows for the power cut to show in the levers,
            // the light animators and the HUD sound.
            HostSession.Run(3f);
            Assert.False(Box.isPowerOn);
            Assert.Equal(BreakerBox.Switches, Box.leversSwitchedOff);
            Assert.All(RoundManager.Instance.allPoweredLightsAnimators, a => Assert.False(a.GetBool("on")));
            Assert.Contains(HUDManager.Instance.UIAudio.played, x => x.clip == MobAudio.Get("lo_powerdown"));

            var noise = lo.transform.position + new Vector3(0f, 0f, 10f);
            // A noise 10 m away with range 20 and loudness 1 should put it in state 1 at full
            // speed and bring it within 6 m in one second.
            RoundManager.Instance.PlayAudibleNoise(noise, 20f, 1f);
            HostSession.Run(1f);
            Assert.Equal(1, lo.currentBehaviourStateIndex);
            Assert.Equal(LightsOutSettings.Speed, lo.agent.speed);
            Assert.True(Vector3.Distance(lo.transform.position, noise) < 6f);
            var p0 = HostFixture.Player(0);
            // Placing the player on the charging mob should kill the player within 0.1 s.
            p0.transform.position = lo.transform.position;
            HostSession.Run(0.1f);
            Assert.True(p0.isPlayerDead);

            // Second round: switching the breaker back on should make the mob weak, with state 2
            // and WeakSpeed, and take it more than 4 m further from the player in 5 s.
            HostFixture.Land(seed: 18);
            lo = LO(West);
            HostSession.Run(3f);
            Box.SwitchBreaker(true);
            float d0 = Vector3.Distance(lo.transform.position, p0.transform.position);
            HostSession.Run(5f);
            Assert.Equal(2, lo.currentBehaviourStateIndex);
            Assert.Equal(LightsOutSettings.WeakSpeed, lo.agent.speed);
            Assert.True(Vector3.Distance(lo.transform.position, p0.transform.position) > d0 + 4f);
            p0.transform.position = lo.transform.position;
            HostSession.Run(0.1f);
            // 80 is consistent with one weak touch at the WeakDamage of 20 that the other tests
            // restore, and the player survives it.
            Assert.Equal(80, p0.health);
        }

        [Fact]
        public void LightsOut_NoiseFilterAndScore()
        {
            HostFixture.Land(seed: 19);
            var lo = LO(East);
            HostSession.Run(0.1f);
            Vector3 At(float d) => lo.transform.position + Vector3.right * d;
            Vector3 Heard() => (Vector3)F(lo, "noisePos");
            // None of the next four should be accepted: the bell's id is ignored, a third argument
            // of 16 is refused while 15 is taken below, and reach is 30 m times loudness, so 0.5
            // gives 15 m for a noise 16 m away.
            lo.DetectNoise(At(3f), 1f, 0, 7771);   // the bell's id
            lo.DetectNoise(At(3f), 1f, 16, 0);
            lo.DetectNoise(At(16f), 0.5f, 0, 0);   // beyond 30 x 0.5
            lo.DetectNoise(At(37f), 2f, 0, 0);     // loudness caps at 1.2: 36 m
            // -99 is the noiseAt value while no noise has been accepted.
            Assert.Equal(-99f, (float)F(lo, "noiseAt"));
            // 35 m lies within the capped 36 m, and a third argument of 15 passes where 16 did
            // not.
            lo.DetectNoise(At(35f), 2f, 15, 0);
            Assert.Equal(At(35f), Heard());
            // The expected scores are loudness over distance: 0.5 / 10 = 0.05 loses to the held 2
            // / 35 ≈ 0.057, where the held noise keeps its uncapped loudness, and 0.8 / 4 = 0.2
            // wins.
            lo.DetectNoise(At(10f), 0.5f, 0, 0);   // score 0.05 < 2/35 within 2 s: kept
            Assert.Equal(At(35f), Heard());
            lo.DetectNoise(At(4f), 0.8f, 0, 0);    // 0.2: replaces
            Assert.Equal(At(4f), Heard());
            // After 2.1 s the held noise is more than 2 s old, so 0.7 / 20 = 0.035 replaces it
            // even though it scores lower.
            HostSession.Run(2.1f);
            lo.DetectNoise(At(20f), 0.7f, 0, 0);   // after 2 s any audible one does
            Assert.Equal(At(20f), Heard());
        }

        [Fact]
        public void LightsOut_OnePerRound_AndPowerCutConditions()
        {
            HostFixture.Land(seed: 21);
            // Two spawns in one round: only the first should survive.
            LightsOutAI first = LO(West), second = LO(East);
            HostSession.Run(1f);
            Assert.True(second == null && first != null);
            // Despawning the first mob does not free the round, so a third spawn is also expected
            // to vanish.
            first.NetworkObject.Despawn();
            HostSession.Run(0.1f);
            var third = LO(East);
            HostSession.Run(1f);
            Assert.True(third == null);   // the round stays claimed after the first is gone

            // With CutPower off, a new round should still allow one Lights Out and leave the power
            // on; the finally block turns it back on for the other tests.
            LightsOutSettings.CutPower = false;
            try
            {
                HostFixture.Land(seed: 22);
                var next = LO(West);
                HostSession.Run(3f);
                Assert.True(next != null);
                Assert.True(Box.isPowerOn);
            }
            finally { LightsOutSettings.CutPower = true; }
        }

        [Fact]
        public void LightsOut_WeakDamage_AndDoubleHits()
        {
            LightsOutSettings.CutPower = false;   // powered from the start: weak
            // The finally block restores CutPower and WeakDamage to true and 20, the values the
            // other tests rely on.
            try
            {
                HostFixture.Land(seed: 23);
                var lo = LO(West + Vector3.forward * 11f);
                HostSession.Run(0.5f);
                Assert.Equal(2, lo.currentBehaviourStateIndex);
                var p0 = HostFixture.Player(0);
                // Zeroing contactCd before each call skips the contact cooldown, so every Touch
                // applies damage at once.
                void Touch() { Set(lo, "contactCd", 0f); lo.OnCollideWithPlayer(p0.GetComponent<CharacterController>()); }
                Touch();
                Assert.Equal(80, p0.health);
                LightsOutSettings.WeakDamage = 0;
                Touch();
                Assert.Equal(80, p0.health);
                LightsOutSettings.WeakDamage = 20;
                // With 15 health, a 20-point weak touch goes past zero, and the test expects the
                // player to die.
                p0.health = 15;
                Touch();
                Assert.True(p0.isPlayerDead);   // a weak touch that reaches 0 kills

                // One force-1 hit from a player should take 2 HP while the mob is weak.
                lo.HitEnemy(1, HostFixture.Player(1));
                Assert.Equal(LightsOutSettings.HP - 2, lo.enemyHP);
                Assert.Equal(-99f, (float)F(lo, "noiseAt"));   // weak, it does not turn on the hitter
                // Three more force-1 hits with no hitter are expected to finish it.
                for (int i = 0; i < 3; i++) lo.HitEnemy(1);
                Assert.True(lo.isEnemyDead);
            }
            finally { LightsOutSettings.CutPower = true; LightsOutSettings.WeakDamage = 20; }
        }
    }
}
