/*
 * Drives two wall-dwelling mobs, the pipe eel and the crawlspace hand, on the shared host session
 * and checks how each finds its spot, grabs player 0, drags them and lets go. Every test starts
 * from Land, which also clears decoy lockers, then spawns a mob, places players and steps time
 * with HostSession.Run or RunUntil. Settings are static and shared by every class in the host
 * collection, so each test that changes one saves it first and puts it back in a finally block.
 */
using System;
using System.Linq;
using HarmonyLib;
using MobPack.Mobs;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace MobPack.Tests
{
    [Collection("host")]
    public class EelCrawlTests
    {
        /// <summary>
        /// Horizontal distance: both heights are zeroed on the copies passed in, so a drag that
        /// also changes height is measured only across the floor.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0f; return Vector3.Distance(a, b); }

        static bool RunUntil(Func<bool> done, float seconds)
        {
            // Steps the session in Dt slices until the condition holds or the time runs out; the
            // final call reports the state after the last step, so a condition met right at the
            // limit still counts.
            for (float t = 0f; t < seconds && !done(); t += HostSession.Dt) HostSession.Run(HostSession.Dt);
            return done();
        }

        static void Land()
        {
            HostFixture.Land();
            // Decoy lockers spawned by the landing are destroyed so only the mobs a test spawns
            // are in the level.
            foreach (var d in UnityEngine.Object.FindObjectsOfType<DecoyLocker>()) UnityEngine.Object.Destroy(d.gameObject);
        }

        // An eel at the west room's vent strikes player 0 standing 4 m from it (StrikeChance 1).
        static PipeEelAI EelGrabs(int health = 100, bool kills = false)
        {
            Land();
            // The eel homes from here to the vent at z 14.9, so the player at z 10.9 stands the 4
            // m the comment above names.
            var eel = HostFixture.Spawn<PipeEelAI>(new Vector3(-20f, -100f, 13.6f));
            var p = HostFixture.Player(0);
            p.transform.position = new Vector3(-20f, -100f, 10.9f);
            p.health = health;
            float chance = PipeEelSettings.StrikeChance;
            // StrikeChance 1 makes the strike certain within the 13 s wait; the old value comes
            // back even when the assertion fails.
            PipeEelSettings.StrikeChance = 1f;
            // kills switches the wait from being held by this eel to being dead.
            try { Assert.True(RunUntil(() => kills ? p.isPlayerDead : p.inAnimationWithEnemy == eel, 13f)); }
            finally { PipeEelSettings.StrikeChance = chance; }
            return eel;
        }

        // A hand comes out of the west wall 2 m from player 0 and grabs them.
        static CrawlspaceAI HandGrabs()
        {
            Land();
            var p = HostFixture.Player(0);
            // The player at x -28 and the hand's wall at x -30, asserted later, give the 2 m of
            // the comment above.
            p.transform.position = new Vector3(-28f, -100f, -8f);
            var hand = HostFixture.Spawn<CrawlspaceAI>(new Vector3(4f, -100f, -13.6f));
            Assert.True(RunUntil(() => p.inAnimationWithEnemy == hand, 20f));
            return hand;
        }

        /// <summary>
        /// Each press is followed by a 0.04 s step, so presses land on separate frames.
        /// </summary>
        static void Jump(int times) { for (int i = 0; i < times; i++) { Keyboard.current.spaceKey.Press(); HostSession.Run(0.04f); } }

        [Fact]
        public void PipeEel_HomesToVent_StrikesDragsAndHurtsHalfAndHalf()
        {
            var eel = EelGrabs();
            var p = HostFixture.Player(0);
            // The eel ends on the vent's position, 0.3 m above the floor it spawned on and 1.3 m
            // further north.
            Assert.True(Vector3.Distance(new Vector3(-20f, -99.7f, 14.9f), eel.transform.position) < 0.01f);
            // It rattled on homing and again at 8 s.
            Assert.True(eel.creatureSFX.played.Count(x => x.clip.name == "MobPack_eel_rattle") >= 2);
            // The strike takes the first half of the damage, 100 to 95; the second half comes when
            // the drag ends, 95 to 90, after the player was moved more than 4 m across the floor.
            Assert.Equal(95, p.health);
            Vector3 start = p.transform.position;
            Assert.True(RunUntil(() => p.inAnimationWithEnemy == null, 3f));
            Assert.True(Flat(start, p.transform.position) > 4f);
            Assert.Equal(90, p.health);
            // RelocateSeconds (45) without a strike: it moves to another vent.
            p.isInsideFactory = false;
            HostSession.Run(56f);
            // The eel must sit exactly on some vent other than the west room one at x -20.
            Assert.Contains(RoundManager.Instance.allEnemyVents, v => v.transform.position == eel.transform.position && v.transform.position.x != -20f);
            // With no vents it lurks where it spawned.
            foreach (var v in RoundManager.Instance.allEnemyVents) UnityEngine.Object.Destroy(v.gameObject);
            // Destroy takes effect at the end of the frame, so a short step runs before the new
            // eel looks for vents.
            HostSession.Run(0.1f);
            var lurker = HostFixture.Spawn<PipeEelAI>(Vector3.down * 100f);
            HostSession.Run(0.5f);
            // Half a second was enough to home in earlier; here the position is unchanged and the
            // log names the missing vents.
            Assert.Equal(Vector3.down * 100f, lurker.transform.position);
            Assert.True(HostFixture.Logged("no vents on this map"));
        }

        [Fact]
        public void PipeEel_DragPath_CutToLength_ElseHoldInPlace()
        {
            Land();
            var eel = HostFixture.Spawn<PipeEelAI>(new Vector3(-20f, -100f, 13.6f));
            HostSession.Run(0.5f);
            float min = PipeEelSettings.DragMin, max = PipeEelSettings.DragMax;
            // Equal min and max fix the drag length at 5 m, so the path length can be checked
            // exactly.
            PipeEelSettings.DragMin = PipeEelSettings.DragMax = 5f;
            try
            {
                // DragPath is private, so it is reached through Harmony's AccessTools and called
                // with the start point.
                var drag = AccessTools.Method(typeof(PipeEelAI), "DragPath");
                var from = new Vector3(-20f, -100f, 0f);
                var path = (Vector3[])drag.Invoke(eel, new object[] { from });
                Assert.Equal(from, path[0]);
                // Summing the distances between consecutive points gives the path length, which
                // must be 5 m to two decimals.
                Assert.Equal(5f, path.Zip(path.Skip(1), Vector3.Distance).Sum(), 2);
                // Off the walkable area no path is found: a two-point path of one spot.
                var off = new Vector3(-20f, -95f, 0f);
                Assert.Equal(new[] { off, off }, (Vector3[])drag.Invoke(eel, new object[] { off }));
            }
            finally { PipeEelSettings.DragMin = min; PipeEelSettings.DragMax = max; }
        }

        [Fact]
        public void PipeEel_HitLetsGo_CanKillFalseKeeps1Hp_DeathSettles()
        {
            var eel = EelGrabs(health: 3);
            var p = HostFixture.Player(0);
            // With CanKill off, a strike on 3 hp stops at 1 hp instead of killing.
            Assert.Equal(1, p.health);
            // One hit from player 1 releases player 0 at once, before any step.
            eel.HitEnemy(1, HostFixture.Player(1));
            Assert.Null(p.inAnimationWithEnemy);
            Vector3 at = p.transform.position;
            HostSession.Run(0.2f);
            // After release the player stays where they were let go and is not killed by the rest
            // of the drag damage.
            Assert.Equal(at, p.transform.position);
            Assert.False(p.isPlayerDead);
            // The second hit, of force 2, kills the eel.
            eel.HitEnemy(2, HostFixture.Player(1));
            Assert.True(eel.isEnemyDead);
            HostSession.Run(2f);
            // Two seconds after death the body's Seg05 has settled to about y -99.85, just above
            // the floor.
            Assert.Equal(-99.85f, eel.rig.Part("Seg05").position.y, 0.05f);

            bool canKill = PipeEelSettings.CanKill;
            PipeEelSettings.CanKill = true;
            // With CanKill on, the same 3 hp victim must die within the grab wait.
            try { EelGrabs(3, kills: true); }
            finally { PipeEelSettings.CanKill = canKill; }
        }

        [Fact]
        public void Crawlspace_GrabsAtWall_DragsTowardIt_JumpPressesFree()
        {
            var hand = HandGrabs();
            var p = HostFixture.Player(0);
            // The hand grabbed from the wall face at x -30.
            Assert.Equal(-30f, hand.transform.position.x, 1);
            HostSession.Run(1f);
            // After a second the player has been pulled from x -28 toward the wall, past -28.5.
            Assert.True(p.transform.position.x < -28.5f);
            // Thirteen presses still leave the player held; the fourteenth frees them, and the
            // grab has cost some health.
            Jump(13);
            Assert.Equal(hand, p.inAnimationWithEnemy);
            Jump(1);
            Assert.Null(p.inAnimationWithEnemy);
            Assert.True(p.health < 100);
        }

        [Theory]
        [InlineData(2f, 0f, true)]
        [InlineData(1f, 0f, false)]
        [InlineData(2f, -45f, false)]
        public void Crawlspace_WallSpot_RejectsNearWallsAndSlopes(float dist, float tilt, bool found)
        {
            Land();
            var hand = HostFixture.Spawn<CrawlspaceAI>(new Vector3(4f, -100f, -13.6f));
            var p = HostFixture.Player(0);
            p.transform.position = new Vector3(-20f, -100f, -3f);
            // Layer 8, the Room layer, so the spot search can hit the test wall.
            var wall = new GameObject("TestWall") { layer = 8 };
            // The box centre sits dist + 0.1 beyond the player at x -20 and is 0.2 m thick, so its
            // near face is dist metres away: dist 2 puts the face at x -18, dist 1 at x -19; tilt
            // leans it about z.
            wall.transform.SetPositionAndRotation(new Vector3(-19.9f + dist, -99.2f, -3f), Quaternion.Euler(0f, 0f, tilt));
            wall.AddComponent<BoxCollider>().size = new Vector3(0.2f, 2f, 0.6f);
            // FindSpot fills its two output slots; only the first, a position, is read.
            var args = new object[] { p, null, null };
            Assert.Equal(found, (bool)AccessTools.Method(typeof(CrawlspaceAI), "FindSpot").Invoke(hand, args));
            // The found spot is 2 cm in front of the wall face at x -18.
            if (found) Assert.Equal(-18.02f, ((Vector3)args[1]).x, 2);
            UnityEngine.Object.Destroy(wall);
        }

        [Fact]
        public void Crawlspace_NoStruggle_OnlyAHitFrees()
        {
            int presses = CrawlSettings.StrugglePresses;
            // Zero presses turns struggling off: twenty jumps change nothing, and one hit from
            // player 1 frees the victim without killing the hand.
            CrawlSettings.StrugglePresses = 0;
            try
            {
                var hand = HandGrabs();
                Jump(20);
                Assert.Equal(hand, HostFixture.Player(0).inAnimationWithEnemy);
                hand.HitEnemy(1, HostFixture.Player(1));
                Assert.Null(HostFixture.Player(0).inAnimationWithEnemy);
                Assert.False(hand.isEnemyDead);
            }
            finally { CrawlSettings.StrugglePresses = presses; }
        }

        [Fact]
        public void Crawlspace_LetsGoAfterMaxHoldPlusDrag_OrAt6m()
        {
            float hold = CrawlSettings.MaxHold, cd = CrawlSettings.Cooldown;
            // A 1 s MaxHold and 2 s Cooldown shorten the cycle: the player is still held 2.6 s
            // after the grab and free by 3.4 s.
            CrawlSettings.MaxHold = 1f;
            CrawlSettings.Cooldown = 2f;
            try
            {
                var hand = HandGrabs();
                var p = HostFixture.Player(0);
                HostSession.Run(2.6f);
                Assert.Equal(hand, p.inAnimationWithEnemy);
                HostSession.Run(0.8f);
                Assert.Null(p.inAnimationWithEnemy);
                // A remote victim is moved by its own client: 6 m away, the hand lets go.
                var q = HostFixture.Player(1);
                (p.isInsideFactory, q.isInsideFactory, q.transform.position) = (false, true, p.transform.position);
                Assert.True(RunUntil(() => q.inAnimationWithEnemy == hand, 20f));
                // The test moves player 1 7 m, as their own client would, past the 6 m at which
                // the hand lets go.
                q.transform.position += new Vector3(7f, 0f, 0f);
                HostSession.Run(0.3f);
                Assert.Null(q.inAnimationWithEnemy);
            }
            finally { CrawlSettings.MaxHold = hold; CrawlSettings.Cooldown = cd; }
        }
    }
}
