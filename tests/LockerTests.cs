/*
 * Tests the mimic locker mob and the decoy lockers that share its model and wall placement.
 * Helpers check that a locker stands with its back to a Room-layer wall, count the clips a source
 * played, test whether a point lies inside a locker's box, and wait out a meal. The mimic tests
 * follow one eating cycle: hidden placement, the grab into the Hold anchor, the spit, damage and
 * item theft, the cooldown rattle and death. Settings a test changes go back in finally blocks,
 * since every test in the host collection shares them.
 */
using System.Linq;
using MobPack.Core;
using MobPack.Mobs;
using UnityEngine;
using Xunit;

namespace MobPack.Tests
{
    [Collection("host")]
    public class LockerTests
    {
        // Back to a moon wall (the Room layer) with open floor in front of the door.
        static void AssertOnWall(Transform t)
        {
            // Probes at 1.2 m, chest height above the floor the locker stands on.
            Vector3 at = t.position + Vector3.up * 1.2f;
            // A 0.1 m ray starting 0.41 m behind the origin must hit a Room-layer (1 << 8)
            // collider within 0.51 m of it, and that collider must belong to something other than
            // the locker itself.
            Assert.True(Physics.Raycast(at - t.forward * 0.41f, -t.forward, out var hit, 0.1f, 1 << 8, QueryTriggerInteraction.Ignore));
            Assert.NotEqual(t, hit.collider.transform.root);
            // In front, from 0.45 m out, the next metre must be free of Room geometry.
            Assert.False(Physics.Raycast(at + t.forward * 0.45f, t.forward, 1f, 1 << 8, QueryTriggerInteraction.Ignore));
            Assert.Equal(-100f, t.position.y, 2);
        }

        /// <summary>
        /// Counts plays of the named clip by comparing clip objects, not names.
        /// </summary>
        static int Played(AudioSource s, string clip) => s.played.Count(x => x.clip == MobAudio.Get(clip));

        /// <summary>
        /// True only if every renderer under the part, inactive ones included, is enabled.
        /// </summary>
        static bool Shown(MobRig rig, string part) => rig.Part(part).GetComponentsInChildren<Renderer>(true).All(r => r.enabled);

        static bool Inside(Transform locker, Vector3 p)
        {
            // Works in the locker's local space: about 0.94 m wide, from 0.37 m behind to 0.4 m in
            // front of the origin, 2.4 m tall.
            Vector3 l = locker.InverseTransformPoint(p);
            return Mathf.Abs(l.x) < 0.47f && l.z > -0.37f && l.z < 0.4f && l.y > 0f && l.y < 2.4f;
        }

        /// <summary>
        /// The first scrap item in the level that nobody holds; First throws if there is none.
        /// </summary>
        static GrabbableObject Scrap() => Object.FindObjectsOfType<GrabbableObject>().First(g => g.itemProperties.isScrap && !g.isHeld);

        // Opens the locker as player 0 and runs until the meal lets go of them.
        static void OpenAndWaitForSpit(MimicLockerAI m, GameNetcodeStuff.PlayerControllerB p)
        {
            m.openTrigger.Interact(p.transform);
            // i == 0 forces one step, since the grab may not be set yet when Interact returns; 200
            // steps of 0.02 s cap the wait at 4 s.
            for (int i = 0; i < 200 && (i == 0 || p.inAnimationWithEnemy != null); i++) HostSession.Run(0.02f);
        }

        [Fact]
        public void MimicLocker_StandsOnWall_EatsOpener_RattlesOnCooldown_DiesHangingOpen()
        {
            float steal = MimicLockerSettings.StealChance;
            // StealChance 1 makes the held item always taken.
            MimicLockerSettings.StealChance = 1f;
            try
            {
                HostFixture.Land();
                var m = HostFixture.Spawn<MimicLockerAI>(new Vector3(-20f, -100f, 12.5f));
                HostSession.Run(0.2f);
                // For the first 0.2 s the mimic is unplaced, fully hidden and its door cannot be
                // touched; by 0.5 s it stands on a wall.
                Assert.False(m.IsPlaced);
                Assert.False(m.rig.renderers.Any(r => r.enabled));
                Assert.False(m.doorCollider.enabled);
                HostSession.Run(0.3f);
                Assert.True(m.IsPlaced);
                AssertOnWall(m.transform);
                // Before it eats, its scan node reads as a plain storage locker, with the interior
                // shown and the mouth hidden.
                Assert.Equal("Storage locker", m.scan.headerText);
                Assert.True(Shown(m.rig, LockerKit.Interior) && !Shown(m.rig, "Mouth"));

                var p = HostFixture.Player(0);
                var item = Scrap();
                Assert.True(p.PickUp(item));
                Transform hold = m.rig.Anchor("Hold"), spit = m.rig.Anchor("Spit");
                m.openTrigger.Interact(p.transform);
                HostSession.Run(1f);
                // A second after opening, the player is pinned at the Hold anchor and the scan
                // name has changed.
                Assert.True(Vector3.Distance(p.transform.position, hold.position) < 0.05f);
                Assert.Equal("Mimic Locker", m.scan.headerText);
                // Waits up to 2 s for release; the player lands near the Spit anchor with 30 hp
                // taken and the item gone from the hand.
                for (int i = 0; i < 100 && p.inAnimationWithEnemy != null; i++) HostSession.Run(0.02f);
                Assert.True(Vector3.Distance(p.transform.position, spit.position) < 0.3f);
                Assert.Equal(70, p.health);
                Assert.Null(p.currentlyHeldObjectServer);
                // Three seconds later the stolen item lies free inside the locker's box and the
                // mimic is back in state 0.
                HostSession.Run(3f);
                Assert.False(item.isHeld);
                Assert.True(Inside(m.transform, item.transform.position));
                Assert.Equal(0, m.currentBehaviourStateIndex);

                // Opened again during the cooldown: only a rattle.
                int rattles = Played(m.creatureSFX, "locker_rattle");
                m.openTrigger.Interact(p.transform);
                HostSession.Run(0.5f);
                // Exactly one extra rattle, with no grab and no damage.
                Assert.Equal(rattles + 1, Played(m.creatureSFX, "locker_rattle"));
                Assert.Null(p.inAnimationWithEnemy);
                Assert.Equal(70, p.health);

                // Four hits of force 1 leave it alive; the fifth kills it within a second.
                for (int i = 0; i < 4; i++) m.HitEnemy(1, p);
                Assert.False(m.isEnemyDead);
                m.HitEnemy(1, p);
                HostSession.Run(1f);
                Assert.True(m.isEnemyDead);
                Assert.False(m.doorCollider.enabled);
                // Dead, its door collider stays off, the scan says it hangs open, and the door
                // sits 100 degrees from rest.
                Assert.Equal("Dead. Hanging open.", m.scan.subText);
                int door = m.rig.PartIndex("Door");
                Assert.Equal(100f, Quaternion.Angle(m.rig.restRot[door], m.rig.parts[door].localRotation), 1);
            }
            finally { MimicLockerSettings.StealChance = steal; }
        }

        [Fact]
        public void DecoyLockers_StandOnWalls_ToggleOnInteract_HoldCheapScrap()
        {
            float chance = DecoySettings.Chance;
            int min = DecoySettings.Min, max = DecoySettings.Max;
            // Chance 1 with Min = Max = 2 makes exactly two decoys spawn.
            DecoySettings.Chance = 1f;
            DecoySettings.Min = DecoySettings.Max = 2;
            try
            {
                // A seed of its own (decoys spawn once per moon and map seed) that puts a brass bell (48-80) in one.
                HostFixture.Land("Experimentation", 506);
                // 2.5 s lets both decoys place themselves on walls.
                HostSession.Run(2.5f);
                Assert.Equal(2, DecoyLocker.All.Count);
                var scrap = Object.FindObjectsOfType<GrabbableObject>();
                var p = HostFixture.Player(0);
                foreach (var d in DecoyLocker.All)
                {
                    AssertOnWall(d.transform);
                    // Exactly one scrap item lies inside each decoy, valued 2 to 60.
                    var inside = scrap.Single(g => Inside(d.transform, g.transform.position));
                    Assert.InRange(inside.scrapValue, 2, 60);

                    int door = d.rig.PartIndex("Door");
                    // Door angle from its rest rotation, read after each toggle.
                    float Angle() => Quaternion.Angle(d.rig.restRot[door], d.rig.parts[door].localRotation);
                    d.trigger.Interact(p.transform);
                    HostSession.Run(1.1f);
                    // Opening swings the door to 108 degrees within 1.1 s, flips the hover tip to
                    // Close and creaks once; closing returns it to 0, flips the tip back and slams
                    // once.
                    Assert.Equal(108f, Angle(), 1);
                    Assert.Equal("Close locker : [E]", d.trigger.hoverTip);
                    Assert.Equal(1, Played(d.sfx, "locker_creak"));
                    d.trigger.Interact(p.transform);
                    HostSession.Run(1.1f);
                    Assert.Equal(0f, Angle(), 1);
                    Assert.Equal("Open locker : [E]", d.trigger.hoverTip);
                    Assert.Equal(1, Played(d.sfx, "locker_slam"));
                }
            }
            finally { DecoySettings.Chance = chance; DecoySettings.Min = min; DecoySettings.Max = max; }
        }

        [Fact]
        public void WallSpot_KeepsClearOfEntrancesAndLockers_FacesAwayFromWall()
        {
            HostFixture.Land();
            // A fixed random seed so the spot search picks the same wall each run.
            Random.InitState(7);
            // Every wall within reach of this point lies within 3.5 m of the main entrance (-29.4, 0).
            Assert.False(LockerKit.FindWallSpot(new Vector3(-28.5f, -100f, 0.5f), null, null, out _, out _));
            // Further north the west wall at x -29.57 qualifies, and the spot faces 90 degrees,
            // toward +x, away from the wall.
            Assert.True(LockerKit.FindWallSpot(new Vector3(-28.5f, -100f, 8f), null, null, out var pos, out float yaw));
            Assert.Equal(-29.57f, pos.x, 2);
            Assert.Equal(90f, yaw, 1);

            // A locker (shell switched off) standing at the foot of the north wall: nothing reachable is 2.5 m clear.
            var go = Object.Instantiate(DecoyLocker.Prefab, new Vector3(-20f, -100f, 14.57f), Quaternion.Euler(0f, 180f, 0f));
            // Spawned as a network object like a placed decoy.
            go.GetComponent<Unity.Netcode.NetworkObject>().Spawn(true);
            var d = go.GetComponent<DecoyLocker>();
            d.HideLocal();
            var near = new Vector3(-20f, -100f, 13f);
            // Without the locker passed in, no spot is found; given it as the third argument, the
            // search returns that locker's own place, z 14.57, and facing, 180 degrees.
            Assert.False(LockerKit.FindWallSpot(near, null, null, out _, out _));
            Assert.True(LockerKit.FindWallSpot(near, null, d, out pos, out yaw));
            Assert.Equal(14.57f, pos.z, 2);
            Assert.Equal(180f, yaw, 1);
        }

        [Fact]
        public void Meal_CanKillFalse_LeavesOneHp_NoSteal_EatsAgainAfterCooldown()
        {
            int dmg = MimicLockerSettings.Damage;
            float steal = MimicLockerSettings.StealChance, cool = MimicLockerSettings.Cooldown;
            bool canKill = MimicLockerSettings.CanKill;
            // Damage 50 with CanKill off, no theft and a 2 s cooldown.
            MimicLockerSettings.Damage = 50;
            MimicLockerSettings.CanKill = false;
            MimicLockerSettings.StealChance = 0f;
            MimicLockerSettings.Cooldown = 2f;
            var p = HostFixture.Player(0);
            try
            {
                HostFixture.Land();
                var m = HostFixture.Spawn<MimicLockerAI>(new Vector3(-20f, -100f, 12.5f));
                HostSession.Run(0.5f);
                var item = Scrap();
                p.PickUp(item);
                OpenAndWaitForSpit(m, p);
                // The player survives at 1 hp and keeps the item.
                Assert.Equal(1, p.health);
                Assert.False(p.isPlayerDead);
                Assert.Same(item, p.currentlyHeldObjectServer);
                // Waits past the 2 s cooldown; the mimic looks like a storage locker again and
                // grabs on the next open.
                HostSession.Run(2.5f + 2.2f);
                Assert.Equal("Storage locker", m.scan.headerText);
                m.openTrigger.Interact(p.transform);
                HostSession.Run(0.1f);
                Assert.Same(m, p.inAnimationWithEnemy);
                // The second meal leaves health at 1 without killing.
                HostSession.Run(3f);
                Assert.Equal(1, p.health);
            }
            finally
            {
                MimicLockerSettings.Damage = dmg;
                MimicLockerSettings.CanKill = canKill;
                MimicLockerSettings.StealChance = steal;
                MimicLockerSettings.Cooldown = cool;
                // Drops the item kept through both meals so later tests find it unheld.
                p.DiscardHeldObject();
            }
        }
    }
}
