/*
 * Follows spawned objects through the suppressor's life: snow is taken off under the default rule,
 * put back when any condition lapses, refreshed in bounded batches each frame, restored when the
 * plug-in is destroyed, and logged once in verbose mode. The spawns treat positive x as Mistlands
 * and negative x as Mountain.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace NoSnowyBiome.Tests
{
    public sealed class SnowSuppressionTests : PluginTest
    {
        [Fact]
        public void DefaultRulesTakeSnowOffMistlandsAtOrAboveAltitudeFifty()
        {
            Load();
            var high = Spawn<Pickable>(1, 80);
            var low = Spawn<TreeBase>(1, 79);
            var mountain = Spawn<MineRock5>(-1, 80);
            var bare = Spawn<Piece>(1, 80, snow: 0f);
            Assert.True(Until(() => SnowOff(high)));
            // Waiting 0.2 seconds gives the low and Mountain objects time to be examined, so their
            // kept snow is not just a refresh that has not come yet.
            RunFor(0.2);
            Assert.False(SnowOff(low));
            Assert.False(SnowOff(mountain));
            // With no snow to take off, no suppressor is attached at all.
            Assert.Null(bare.gameObject.GetComponentInParent<ConditionalSnowSuppressor>(true));
        }

        [Fact]
        public void SnowComesBackWhenTheRuleTheSwitchThePositionOrTheWorldNoLongerHolds()
        {
            Load();
            var renderer = Spawn<Destructible>(1, 80);
            Assert.True(Until(() => SnowOff(renderer)));
            File.WriteAllText(RulePath, "[]");
            Assert.True(Until(() => !SnowOff(renderer)));
            File.WriteAllText(RulePath, SnowRuleFile.DefaultYaml);
            Assert.True(Until(() => SnowOff(renderer)));

            NoSnowyBiomePlugin.ModEnabled.Value = false;
            Assert.True(Until(() => !SnowOff(renderer)));
            NoSnowyBiomePlugin.ModEnabled.Value = true;
            Assert.True(Until(() => SnowOff(renderer)));

            renderer.transform.position = new Vector3(1, 60, 0);
            Assert.True(Until(() => !SnowOff(renderer)));
            renderer.transform.position = new Vector3(1, 80, 0);
            Assert.True(Until(() => SnowOff(renderer)));
            WorldGenerator.instance = new WorldGenerator(_ => Heightmap.Biome.Plains);
            Assert.True(Until(() => !SnowOff(renderer)));
        }

        [Fact]
        public void OneFrameExaminesAtMostMaxRefreshesPerFrameAndTheSweepReachesEveryOne()
        {
            Load();
            // With N refreshes per frame, 2N + 5 objects cannot all be handled in one frame and
            // need at least three.
            var renderers = Enumerable.Range(0, ConditionalSnowSuppressor.MaxRefreshesPerFrame * 2 + 5).Select(_ => Spawn<Plant>(1, 80)).ToArray();
            Plugin.SendMessage("Update");
            Assert.InRange(renderers.Count(SnowOff), 1, ConditionalSnowSuppressor.MaxRefreshesPerFrame);
            Assert.True(Until(() => renderers.All(SnowOff)));
        }

        [Fact]
        public void DestroyingThePluginPutsTheOriginalsBackAndRemovesThePatches()
        {
            Load();
            var renderer = Spawn<StaticPhysics>(1, 80);
            var original = renderer.sharedMaterials[0];
            Assert.True(Until(() => SnowOff(renderer)));
            var copy = renderer.sharedMaterials[0];
            Unload();
            Assert.Same(original, renderer.sharedMaterials[0]);
            // The copy was destroyed, and a destroyed object compares equal to null.
            Assert.True(copy == null);
            Assert.False(Harmony.HasAnyPatches(NoSnowyBiomePlugin.ModGuid));
            Assert.Null(Spawn<StaticPhysics>(1, 80).gameObject.GetComponentInParent<ConditionalSnowSuppressor>(true));
        }

        [Fact]
        public void VerboseLoggingReportsEachSuppressionOnce()
        {
            // The file is written before Load so that binding reads VerboseLogging as true.
            File.WriteAllText(Path.Combine(ConfigFolder, "zenritor.NoSnowyBiome.cfg"), "[Debug]\nVerboseLogging = true\n");
            Load();
            var renderer = Spawn<TreeLog>(1, 80);
            Assert.True(Until(() => SnowOff(renderer)));
            // Further refreshes over 1.2 seconds must not repeat the line.
            RunFor(1.2);
            Assert.Equal(1, Logged("Suppressed snow on 'TreeLog' in biome Mistlands at altitude 50"));
        }
    }
}
