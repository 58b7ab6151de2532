/*
 * Covers where snow rules come from and how bad input is handled: the default file written on
 * first load, edits picked up by polling, text that SnowRules.Parse refuses, values pushed through
 * the synchronized setting, and loading on a server without graphics.
 */
using System.IO;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace NoSnowyBiome.Tests
{
    public sealed class RuleLoadingTests : PluginTest
    {
        [Fact]
        public void LoadingWritesTheDefaultFileKeepsAnExistingOneAndLoadsItsRules()
        {
            Load();
            Assert.Equal(SnowRuleFile.DefaultYaml, File.ReadAllText(RulePath));
            Assert.Equal(1, Logged("[Info   :NoSnowyBiome] Loaded 1 snow rules (local)."));
            Assert.Equal(1, Logged("NoSnowyBiome 1.1.3 loaded (EWD integration: False)"));
            // Height 80 is logged as altitude 50 in the verbose-logging test, so 79 sits just
            // under the default Mistlands threshold of 50.
            Assert.True(Suppresses(1, 80));
            Assert.False(Suppresses(1, 79));

            Unload();
            const string rules = "- biome: Mountain\n  noSnow: true\n  noSnowMinAltitude: 10\n";
            File.WriteAllText(RulePath, rules);
            Load();
            // An existing file is read, not overwritten, and its Mountain rule replaces the
            // Mistlands default.
            Assert.Equal(rules, File.ReadAllText(RulePath));
            Assert.True(Suppresses(-1, 40));
            Assert.False(Suppresses(1, 80));
        }

        [Fact]
        public void AnEditTakesEffectOnTheNextPollAndABadFileKeepsThePreviousRules()
        {
            Load();
            File.WriteAllText(RulePath, "- biome: Mountain\n  noSnow: true\n");
            Assert.True(Until(() => Suppresses(-1, 80)));
            Assert.False(Suppresses(1, 80));

            File.WriteAllText(RulePath, "- biome: 4\n");
            Assert.True(Until(() => Logged("[Warning:NoSnowyBiome] Could not load") == 1));
            File.Delete(RulePath);
            Assert.True(Until(() => Logged("File missing") == 1));
            // The count stays at two through 1.2 more seconds of polling, so a failure is not
            // reported again on every poll, and the last good Mountain rule still holds.
            RunFor(1.2);
            Assert.Equal(2, Logged("Could not load"));
            Assert.True(Suppresses(-1, 80));
        }

        /// <summary>
        /// The cases are empty text, a rule without a biome, a number, two biomes in one entry,
        /// None, a duplicate after trimming and case folding, and a NaN or infinite altitude.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("- noSnow: true")]
        [InlineData("- biome: 512")]
        [InlineData("- biome: Mistlands, Mountain")]
        [InlineData("- biome: None")]
        [InlineData("- biome: Mistlands\n- biome: ' mistlands '")]
        [InlineData("- biome: Mistlands\n  noSnowMinAltitude: .nan")]
        [InlineData("- biome: Mistlands\n  noSnowMinAltitude: .inf")]
        public void ParseRefusesInvalidRules(string yaml) => Assert.Throws<InvalidDataException>(() => SnowRules.Parse(yaml));

        /// <summary>
        /// The spaces alone equal the limit, so the two brackets push the text just over it.
        /// </summary>
        [Fact]
        public void ParseRefusesTextOverOneMiB() =>
            Assert.Throws<InvalidDataException>(() => SnowRules.Parse("[]" + new string(' ', SnowRules.MaximumYamlLength)));

        [Fact]
        public void AnInvalidSynchronizedValueKeepsThePreviousRules()
        {
            Load();
            var synced = (ServerSync.CustomSyncedValue<string>)typeof(NoSnowyBiomePlugin)
                .GetField("_syncedRules", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(Plugin);
            // Mistlands twice is a duplicate, so the default rules stay in force.
            synced.Value = "- biome: Mistlands\n- biome: Mistlands\n";
            Assert.Equal(1, Logged("Rejected invalid synchronized snow rules; keeping the previous rules"));
            Assert.True(Suppresses(1, 80));
        }

        [Fact]
        public void ADedicatedServerLoadsRulesButAppliesNoPatch()
        {
            SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;
            Load();
            Assert.Equal(1, Logged("Loaded 1 snow rules (local)."));
            Assert.True(Suppresses(1, 80));
            Assert.False(Harmony.HasAnyPatches(NoSnowyBiomePlugin.ModGuid));
        }
    }
}
