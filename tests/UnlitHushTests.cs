/*
 * Tests the Unlit and the Hush, and the Horror helpers they share: line of sight, whether a
 * player's torch is lit, temporary torch jamming, nearest and lone player queries, and walking a
 * point along a navigation path. The Unlit freezes in a torch beam or under a lit lamp, creeps
 * when unseen, and rushes when the light is gone. The Hush holds still while watched, hops closer
 * when not, and strangles a lone player after a countdown. The constructor and Dispose both empty
 * every player's hands, because held items survive between rounds.
 */
using GameNetcodeStuff;
using MobPack.Core;
using MobPack.Mobs;
using UnityEngine;
using Xunit;

namespace MobPack.Tests
{
    [Collection("host")]
    public class UnlitHushTests : System.IDisposable
    {
        // Players keep what they hold across rounds: each test starts and ends with empty hands.
        public UnlitHushTests() => Dispose();
        public void Dispose()
        {
            foreach (var p in StartOfRound.Instance.allPlayerScripts) HostFixture.DropAll(p);
        }

        // Player 0 landed inside; i stands at pos facing yaw (90 = down the hall, +x).
        static PlayerControllerB Put(int i, Vector3 pos, float yaw)
        {
            var p = HostFixture.Player(i);
            p.transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, yaw, 0f));
            // The indoor level lies at y -100, so anything below -80 counts as inside the factory.
            p.isInsideFactory = pos.y < -80f;
            // Pushes the new transform into the physics scene at once, so raycasts in the same
            // frame see the player's new position.
            Physics.SyncTransforms();
            return p;
        }

        static FlashlightItem Torch(PlayerControllerB p, bool on)
        {
            var f = FlashlightItem.Create(p.transform.position);
            p.PickUp(f);
            f.SwitchFlashlight(on);
            return f;
        }

        static readonly Vector3 P0 = new Vector3(-27f, -100f, 3f);

        [Fact]
        public void Unlit_HeldByTorch_KillsLamp_RushesWhenTorchOff_DiesToHits()
        {
            // A fixed seed makes the flicker outcome the same on every run.
            Random.InitState(12);   // the flickering beam misses by chance
            HostFixture.Land();
            var p0 = Put(0, P0, 90f);
            var f = Torch(p0, true);
            // 10 m ahead of the player and facing back at them, since yaw 270 looks down -x.
            var u = HostFixture.Spawn<UnlitAI>(P0 + new Vector3(10f, 0f, 0f), 270f);
            HostSession.Run(3f);
            // Held at bay: 10 m is inside the jam radius, so the beam flickers and it may edge up to PushRange.
            Assert.Equal(100, p0.health);
            Assert.True(Vector3.Distance(u.transform.position, P0) > UnlitSettings.PushRange - 0.5f);
            Assert.Equal(1, f.flashlightInterferenceLevel);
            // Stays below 1 - 6 / batteryUsage, so the 3 s drained more than twice a normal 3 s
            // drain.
            Assert.True(f.insertedBattery.charge < 1f - 2f * 3f / f.itemProperties.batteryUsage);   // drains 3x
            // The lamp at x -20, z 6 is the one nearest the held-off Unlit.
            var lamp = RoundManager.Instance.allPoweredLightsAnimators.Find(a => a.transform.position.x == -20f && a.transform.position.z == 6f);
            Assert.False(lamp.GetBool("on"));   // ~4.7 m from it
            f.SwitchFlashlight(false);
            HostSession.Run(2f);
            Assert.Equal(30, p0.health);   // RushDamage 70
            for (int i = 0; i < UnlitSettings.HP; i++) u.HitEnemy(1, p0);
            Assert.True(u.isEnemyDead);
            HostSession.Run(1f);
            // Killing the Unlit lifts its jam on the torch within a second.
            Assert.Equal(0, f.flashlightInterferenceLevel);   // jam restored
        }

        [Fact]
        public void Hush_HoldsWhileWatched_HopsWhenNot_KillsLonePlayer_DiesToHits()
        {
            HostFixture.Land();
            var p0 = Put(0, new Vector3(-27f, -100f, 0f), 90f);
            var h = HostFixture.Spawn<HushAI>(new Vector3(-7f, -100f, 0f), 270f);
            // While the player faces it, the Hush stays at x -7.
            HostSession.Run(4f);
            Assert.Equal(-7f, h.transform.position.x, 2);
            p0.transform.rotation = Quaternion.Euler(0f, 270f, 0f);
            int hops = 0;
            Vector3 last = h.transform.position;
            // At most 15 s in 0.1 s steps, stopping once the player dies.
            for (int i = 0; i < 150 && !p0.isPlayerDead; i++)
            {
                HostSession.Run(0.1f);
                float step = Vector3.Distance(last, h.transform.position);
                // No single hop may exceed HushSettings.Step.
                Assert.True(step <= HushSettings.Step + 0.01f);
                if (step > 0.01f) hops++;
                last = h.transform.position;
            }
            Assert.True(p0.isPlayerDead);
            Assert.Equal(3, hops);   // 7 m, 7 m, then just behind them
            // The player stands at -27 facing -x, so -25.9 is 1.1 m behind them.
            Assert.Equal(-25.9f, h.transform.position.x, 1);
            for (int i = 0; i < HushSettings.HP; i++) h.HitEnemy(1, p0);
            Assert.True(h.isEnemyDead);
        }

        [Fact]
        public void Horror_Sight_Torch_Jams_Nearest_Alone_AlongPath()
        {
            HostFixture.Land();
            var p0 = Put(0, P0, 90f);
            // The third argument is the range, so 5 fails for a point 12 m away.
            Assert.True(Horror.Sees(p0, new Vector3(-15f, -98.4f, 3f), 90f, 70f));
            Assert.False(Horror.Sees(p0, new Vector3(-5f, -98.4f, 3f), 90f, 70f));    // partition at x -10
            Assert.False(Horror.Sees(p0, new Vector3(-29f, -98.4f, 3f), 90f, 70f));   // behind: outside the cone
            Assert.False(Horror.Sees(p0, new Vector3(-15f, -98.4f, 3f), 5f, 70f));    // out of range

            var f = Torch(p0, false);
            // A torch counts as lit only when switched on, with charge above zero and an
            // interference level other than 2.
            Assert.False(Horror.TorchLit(p0));
            f.SwitchFlashlight(true);
            Assert.True(Horror.TorchLit(p0));
            f.insertedBattery.charge = 0f;
            Assert.False(Horror.TorchLit(p0));
            f.insertedBattery.charge = 1f;
            f.flashlightInterferenceLevel = 2;
            Assert.False(Horror.TorchLit(p0));
            f.flashlightInterferenceLevel = 0;
            Torch(p0, false);   // the lit torch goes to the pocket and still counts
            Assert.True(Horror.TorchLit(p0));

            // Jamming sets level 1 and plays one sound. After the duration, TickJams puts the
            // level back to 0.
            Horror.Jam(f, 0.3f);
            Assert.Equal(1, f.flashlightInterferenceLevel);
            Assert.Single(f.flashlightAudio.played);
            HostSession.Run(0.4f);
            Horror.TickJams();
            Assert.Equal(0, f.flashlightInterferenceLevel);
            Horror.Jam(f, 0.3f);
            // A level of 2 set by something else survives the tick, and a new Jam does not lower
            // it.
            f.flashlightInterferenceLevel = 2;   // broken by something else meanwhile
            HostSession.Run(0.4f);
            Horror.TickJams();
            Horror.Jam(f, 0.3f);
            Assert.Equal(2, f.flashlightInterferenceLevel);
            f.flashlightInterferenceLevel = 0;

            var p1 = Put(1, new Vector3(-20f, -100f, 3f), 0f);
            Vector3 at = new Vector3(-17f, -100f, 3f);
            // p1 is 3 m away and p0 is 10 m away. The filter skips p1, and a 2 m range finds no
            // one.
            Assert.Same(p1, Horror.Nearest(at, 70f));
            Assert.Same(p0, Horror.Nearest(at, 70f, p => p != p1));
            Assert.Null(Horror.Nearest(at, 2f));
            // p1 stands 7 m from p0, inside 12 m but outside 5 m.
            Assert.False(Horror.Alone(p0, 12f));
            Assert.True(Horror.Alone(p0, 5f));
            // Moved outside, p1 is in another area and is ignored although it is horizontally only
            // 3 m away.
            Put(1, new Vector3(-17f, 0f, 3f), 0f);   // outside: another area
            Assert.Same(p0, Horror.Nearest(at, 70f));

            // Walks 7 m along the 20 m path and reports the full length in len.
            Assert.Equal(new Vector3(-20f, -100f, 0f), Horror.AlongPath(new Vector3(-27f, -100f, 0f), new Vector3(-7f, -100f, 0f), 7f, out float len));
            Assert.Equal(20f, len, 2);
            Vector3 end = new Vector3(0f, -100f, 10f);
            // A step longer than the path returns the end itself. The straight-line distance is 20
            // m, so a length above 27 shows the route goes around the wall.
            Assert.Equal(end, Horror.AlongPath(new Vector3(-20f, -100f, 10f), end, 99f, out len));
            Assert.True(len > 27f);   // through the doorway, not through the wall
            // An unreachable target gives null and a length of 0.
            Assert.Null(Horror.AlongPath(P0, new Vector3(0f, 0f, 40f), 5f, out len));
            Assert.Equal(0f, len);
        }

        [Theory]
        [InlineData("beam", 10f, 0f, 1)]
        [InlineData("push", 5f, 0f, 1)]
        [InlineData("wall", 20f, 0f, 0)]     // torch off but out of sight behind the partition: creeps
        [InlineData("lamp", 7f, 3f, 1)]      // under a lit lamp
        [InlineData("breaker", 7f, 3f, 2)]   // same lamp with the power off
        public void Unlit_FreezeOrRush(string when, float dx, float dz, int state)
        {
            float jam = UnlitSettings.JamRadius;
            // A jam radius of 0 keeps the beam steady, so the outcome does not depend on a random
            // flicker.
            UnlitSettings.JamRadius = 0f;   // a steady beam
            try
            {
                HostFixture.Land();
                var p0 = Put(0, P0, 90f);
                Torch(p0, when == "beam" || when == "push");
                // Switching the breaker off turns the lamp off, so the same spot that froze the
                // Unlit now lets it rush.
                if (when == "breaker") Object.FindObjectOfType<BreakerBox>().SwitchBreaker(false);
                Vector3 start = P0 + new Vector3(dx, 0f, dz);
                var u = HostFixture.Spawn<UnlitAI>(start, 270f);
                HostSession.Run(0.6f);
                // State 0 is creeping, 1 is held by light and 2 is rushing.
                Assert.Equal(state, u.currentBehaviourStateIndex);
                if (when == "beam") Assert.Equal(start, u.transform.position);
                // At 5 m the beam pushes it back by more than 0.3 m.
                if (when == "push") Assert.True(Vector3.Distance(u.transform.position, P0) > dx + 0.3f);
            }
            finally { UnlitSettings.JamRadius = jam; }
        }

        [Fact]
        public void Hush_ArmingRestartsWhenWatched_TeammateSpares()
        {
            // The same approach runs twice: once with the player alone and once with a teammate
            // beside them.
            foreach (bool teammate in new[] { false, true })
            {
                HostFixture.Land();
                // Facing -x, the player has their back to the Hush, which approaches from +x.
                var p0 = Put(0, new Vector3(-27f, -100f, 0f), 270f);
                var h = HostFixture.Spawn<HushAI>(new Vector3(-22f, -100f, 0f), 270f);
                for (int i = 0; i < 40 && h.transform.position.x > -25f; i++) HostSession.Run(0.1f);
                Assert.Equal(-25.9f, h.transform.position.x, 1);   // armed just behind them
                HostSession.Run(1f);
                if (teammate)
                {
                    // A teammate 2 m away means the player is no longer alone, so the Hush never
                    // kills.
                    Put(1, new Vector3(-27f, -100f, 2f), 270f);
                    HostSession.Run(8f);
                    Assert.False(p0.isPlayerDead);
                    continue;
                }
                p0.transform.rotation = Quaternion.Euler(0f, 90f, 0f);   // looks at it: the countdown restarts
                HostSession.Run(1f);
                p0.transform.rotation = Quaternion.Euler(0f, 270f, 0f);
                // One second after turning away again the player is still alive, because looking
                // restarted the countdown. The kill comes within the following second.
                HostSession.Run(1f);
                Assert.False(p0.isPlayerDead);
                HostSession.Run(1f);
                Assert.Equal(CauseOfDeath.Strangulation, p0.causeOfDeath);
            }
        }
    }
}
