/*
 * Checks how mobs get into moon spawn lists and out of the world again. It covers weighted
 * spawning across the host's waves, the test-spawn mode that places one of each listed mob on
 * landing, cleanup when the ship leaves or the local player disconnects, the moon filter syntax,
 * test-list parsing, and a config-driven dual spawn location. Every test changes static state
 * shared by the whole run: MobSpawns.Entries, their rarity and moons, DecoySettings.Chance,
 * TestSpawn and the test list. Each one saves those values first and restores them in a finally
 * block, so a failing assert does not leak settings into the next test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using MobPack.Core;
using MobPack.Mobs;
using UnityEngine;
using Xunit;

namespace MobPack.Tests
{
    /// <summary>
    /// Tests in the "host" collection never run in parallel, because they all drive the one
    /// RoundManager, StartOfRound and HostFixture.Log.
    /// </summary>
    [Collection("host")]
    public class RoundTests
    {
        /// <summary>
        /// First throws if no entry's type is named with the "MobPack_" prefix plus id, so a
        /// misspelt id fails loudly instead of matching nothing.
        /// </summary>
        static MobSpawns.Entry E(string id) => MobSpawns.Entries.First(e => e.type.name == "MobPack_" + id);
        /// <summary>
        /// Returns null when the type is absent from the list. SingleOrDefault throws when the type
        /// appears twice, which is how the double Titan landing detects a duplicate.
        /// </summary>
        static SpawnableEnemyWithRarity In(List<SpawnableEnemyWithRarity> l, string id) => l.SingleOrDefault(s => s.enemyType == E(id).type);
        /// <summary>
        /// Mark and Since read the log under a lock on the list itself, so the count and the later
        /// copy are taken consistently. Since returns only the lines logged after the mark, so each
        /// assert sees just what the step under test wrote.
        /// </summary>
        static int Mark() { lock (HostFixture.Log) return HostFixture.Log.Count; }
        static string[] Since(int mark) { lock (HostFixture.Log) return HostFixture.Log.Skip(mark).ToArray(); }

        /// <summary>
        /// Fills a fresh level's lists without landing. Fill is private and static, so it is
        /// invoked by reflection with a null target.
        /// </summary>
        static SelectableLevel Filled(string planet)
        {
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            level.PlanetName = planet;
            AccessTools.Method(typeof(MobSpawns), "Fill").Invoke(null, new object[] { level });
            return level;
        }

        [Fact]
        public void Spawning_FollowsMoons_Rarity_MaxCount_ThroughTheHostsWaves()
        {
            // Keeps each entry's rarity and moons for the finally block, because the test rewrites
            // both on shared entries.
            var saved = MobSpawns.Entries.Select(e => (e, e.rarity, e.moons)).ToList();
            try
            {
                foreach (var e in MobSpawns.Entries)
                    if (!new[] { "Tallyman", "Bellwether", "Hush" }.Any(id => e == E(id))) e.rarity = 0;
                // Hush is limited to Titan, so it must be left out of the Experimentation lists
                // and spawn nothing there.
                E("Hush").moons = "Titan";
                HostFixture.Land("Experimentation", 21, waves: true);
                var exp = RoundManager.Instance.currentLevel;
                Assert.Equal(new[] { E("Tallyman").type }, exp.Enemies.Select(s => s.enemyType));
                Assert.Equal(new[] { E("Bellwether").type }, exp.OutsideEnemies.Select(s => s.enemyType));
                // 31 s of simulation is long enough for all RoundManager.Waves waves. With
                // MaxCount 1 each type still spawns exactly once.
                HostSession.Run(31f);
                // Three waves: the one indoor and the one outdoor type each spawn once (MaxCount 1).
                Assert.Equal(RoundManager.Waves, RoundManager.Instance.wavesSpawned);
                Assert.Equal(1, E("Tallyman").type.numberSpawned);
                Assert.Equal(1, E("Bellwether").type.numberSpawned);
                Assert.All(MobSpawns.Entries.Where(e => e.rarity == 0 || e == E("Hush")), e => Assert.Equal(0, e.type.numberSpawned));

                // Landing twice on Titan: Hush is in its list once.
                HostFixture.Land("Titan", 21);
                // The second landing on the same moon must not add Hush again, or In would throw.
                HostFixture.Land("Titan", 22);
                Assert.NotNull(In(HostSession.Moon("Titan").Enemies, "Hush"));
                // The Titan entry must not have leaked into the earlier moon's list.
                Assert.Null(In(exp.Enemies, "Hush"));
            }
            finally { foreach (var (e, r, m) in saved) { e.rarity = r; e.moons = m; } }
        }

        [Fact]
        public void SpawnOnLanding_SpawnsOneOfEachListedMob_AtVentsAndOutsideNodes_WithDecoys()
        {
            float chance = DecoySettings.Chance;
            // In test-spawn mode, landing places one of each listed mob directly instead of
            // waiting for waves.
            MobSpawns.TestSpawn = true;
            // "MimicLocker" is written without the space the enemy name has, so name matching must
            // ignore spaces.
            MobSpawns.SetTestList("Bellwether, MimicLocker");
            // With the decoy chance at 0, the decoys asserted below can only come from test mode
            // listing the Mimic Locker.
            DecoySettings.Chance = 0f;
            try
            {
                int mark = Mark();
                HostFixture.Land("Assurance", 33);
                var rm = RoundManager.Instance;
                // The inside mob goes to the first vent's floor node and the outside mob to the
                // first outside AI node. Assert.Single also proves each is logged only once.
                Assert.Single(Since(mark), l => l.Contains($"test spawn: Mimic Locker at {rm.allEnemyVents[0].floorNode.position} (inside)"));
                Assert.Single(Since(mark), l => l.Contains($"test spawn: Bellwether at {rm.outsideAINodes[0].transform.position} (outside)"));
                HostSession.Run(2.5f);
                Assert.Equal(new[] { "Bellwether", "Mimic Locker" }, Object.FindObjectsOfType<MobAI>().Select(m => m.enemyType.enemyName).OrderBy(n => n));
                Assert.NotEmpty(DecoyLocker.All);
            }
            finally { MobSpawns.TestSpawn = false; MobSpawns.SetTestList(""); DecoySettings.Chance = chance; }
        }

        [Fact]
        public void Cleanup_ShipLeavingRemovesEverything_StrayMobsRemoveThemselves()
        {
            float chance = DecoySettings.Chance;
            // A chance of 1 during landing guarantees decoys exist for the cleanup count. It is
            // restored right after landing.
            DecoySettings.Chance = 1f;
            try { HostFixture.Land("Experimentation", 44); }
            finally { DecoySettings.Chance = chance; }
            HostFixture.Spawn<HushAI>(new Vector3(20f, -100f, 0f));
            HostFixture.Spawn<BellwetherAI>(new Vector3(40f, 0f, 40f));
            var prop = new GameObject("LooseProp");
            MobCleanup.TrackLoose(prop);
            var torch = FlashlightItem.Create(new Vector3(-25f, -99f, 3f));
            // A 60 s jam is still active when the ship leaves, so cleanup itself has to bring the
            // interference level back to 0.
            Horror.Jam(torch, 60f);
            HostSession.Run(2.5f);
            int decoys = DecoyLocker.All.Count;
            Assert.True(decoys > 0);
            Assert.Equal(1, torch.flashlightInterferenceLevel);

            int mark = Mark();
            HostSession.Leave();
            // One cleanup when the ship has left; the later steps of the leaving find nothing left.
            Assert.Equal(new[] { $"[MobPack] cleanup (ship has left): {2 + decoys} mob(s)/locker(s) ({decoys} decoy), 1 loose object(s)." },
                Since(mark).Where(l => l.Contains("cleanup (")).Select(l => l.Substring(l.IndexOf("[MobPack]"))));
            Assert.Empty(Object.FindObjectsOfType<MobAI>());
            Assert.Empty(DecoyLocker.All);
            // Unity's == reports a destroyed object as null, so this proves the loose prop was
            // destroyed, not merely untracked.
            Assert.True(prop == null);
            Assert.Equal(0, torch.flashlightInterferenceLevel);

            // In orbit a stray mob keeps its 15 s grace, then removes itself.
            var stray = HostFixture.Spawn<TallymanAI>(new Vector3(0f, 0f, 30f));
            // After 14 s the stray still exists and by 16 s it is gone, which brackets the 15 s
            // grace.
            HostSession.Run(14f);
            Assert.True(stray != null);
            HostSession.Run(2f);
            Assert.True(stray == null);

            // On a moon without enemies it goes at once.
            HostFixture.Land("Gordion");
            stray = HostFixture.Spawn<TallymanAI>(new Vector3(0f, 0f, 30f));
            // 1.1 s allows about a one-second check and no grace.
            HostSession.Run(1.1f);
            Assert.True(stray == null);

            // A local disconnect cleans before the moon goes.
            HostFixture.Land("Experimentation", 45);
            HostFixture.Spawn<HushAI>(new Vector3(20f, -100f, 0f));
            MobCleanup.TrackLoose(new GameObject("LooseProp"));
            HostSession.Run(0.1f);
            StartOfRound.Instance.OnLocalDisconnect();
            // The count includes the loose prop tracked just before the disconnect.
            Assert.True(HostFixture.Logged("cleanup (local disconnect): 1 mob(s)/locker(s) (0 decoy), 1 loose object(s)."));
        }

        /// <summary>
        /// "All" matches ordinary moons. Names ignore case and surrounding spaces, a fragment such
        /// as "!tit" excludes Titan, and an exclusion beats "All". An exclusion alone or an empty
        /// string matches nothing, and Gordion never matches, even by name.
        /// </summary>
        [Theory]
        [InlineData("Experimentation", "All", true)]
        [InlineData("Titan", " titan ", true)]
        [InlineData("Rend", "Titan,REND", true)]
        [InlineData("Experimentation", "Titan, Rend", false)]
        [InlineData("Titan", "All, !Titan", false)]
        [InlineData("Titan", "!tit,All", false)]
        [InlineData("Experimentation", "!Titan", false)]
        [InlineData("Experimentation", "", false)]
        [InlineData("Gordion", "All", false)]
        [InlineData("Gordion", "Gordion", false)]
        public void MoonMatches_AllFragmentsExcludesAndTheCompany(string moon, string moons, bool match)
        {
            Assert.Equal(match, MobSpawns.MoonMatches(HostSession.Moon(moon), moons));
        }

        [Fact]
        public void SetTestList_IgnoresSpacesAndCase_EmptyMeansAll()
        {
            MobSpawns.TestSpawn = true;
            try
            {
                // Items are trimmed, compared without case, and empty items between commas are
                // skipped.
                MobSpawns.SetTestList(" hush , UNLIT,,");
                var level = Filled("8 Titan");
                // Listed mobs are forced to rarity 100, while unlisted ones such as Tallyman keep
                // their configured rarity.
                Assert.Equal(100, In(level.Enemies, "Hush").rarity);
                Assert.Equal(100, In(level.Enemies, "Unlit").rarity);
                Assert.Equal(E("Tallyman").rarity, In(level.Enemies, "Tallyman").rarity);
                Assert.False(MobSpawns.TestDecoys);
                // Only listing the Mimic Locker turns test decoys on; here the list's case and
                // spacing differ from the enemy name.
                MobSpawns.SetTestList(" Mimic locker");
                Assert.True(MobSpawns.TestDecoys);
                // An empty list means every mob: all rarities are at least 100 and decoys are on.
                MobSpawns.SetTestList("");
                level = Filled("8 Titan");
                Assert.All(level.Enemies.Concat(level.OutsideEnemies), s => Assert.True(s.rarity >= 100));
                Assert.True(MobSpawns.TestDecoys);
            }
            finally { MobSpawns.TestSpawn = false; MobSpawns.SetTestList(""); }
        }

        [Fact]
        public void WearerSpawnLocationBoth_PutsItInBothLists()
        {
            string path = Path.Combine(HostFixture.Dir, "both.cfg");
            // The upper case and extra spaces check that the setting value is trimmed and compared
            // without case.
            File.WriteAllText(path, "[Wearer]\nSpawnLocation =  BOTH \n");
            // Register adds to both the entry list and LethalLib's spawnable enemies, so both are
            // snapshotted and restored.
            var entries = MobSpawns.Entries.ToList();
            var enemies = LethalLib.Modules.Enemies.spawnableEnemies.ToList();
            try
            {
                // With the list cleared, the Wearer is the only entry, so each level list must
                // hold exactly one item.
                MobSpawns.Entries.Clear();
                WearerAI.Register(new ConfigFile(path, true));
                var level = Filled("41 Experimentation");
                Assert.Single(level.Enemies);
                Assert.Single(level.OutsideEnemies);
                // The type in the inside list is not flagged as outside, even though the same mob
                // also sits in the outside list.
                Assert.False(level.Enemies[0].enemyType.isOutsideEnemy);
            }
            finally
            {
                MobSpawns.Entries.Clear(); MobSpawns.Entries.AddRange(entries);
                LethalLib.Modules.Enemies.spawnableEnemies.Clear(); LethalLib.Modules.Enemies.spawnableEnemies.AddRange(enemies);
            }
        }
    }
}
