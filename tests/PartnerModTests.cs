/*
 * Checks the plug-in beside two partner mods: a world-data mod whose expand_biomes.yaml defines
 * extra biomes, and a building mod that must hear of material changes before they happen.
 * ThrowingBuildingMod carries the building mod's GUID. The BuildingRenderCompatibility class
 * beside it records the snow it is shown and then throws, so the handling of a failing partner can
 * be seen.
 */
using System.IO;
using BepInEx;
using BlastedSwimmingTarredBugFix;
using ExpandWorldData;
using UnityEngine;
using Xunit;

namespace NoSnowyBiome.Tests
{
    public sealed class PartnerModTests : PluginTest
    {
        [Fact]
        public void RulesMatchBiomesThatTheWorldDataModDefinesOrGainsLater()
        {
            var biomes = Path.Combine(ConfigFolder, "expand_biomes.yaml");
            File.WriteAllText(biomes, "- biome: Frostlands\n  terrain: Mountain\n");
            File.WriteAllText(RulePath, "- biome: Frostlands\n  noSnow: true\n- biome: Emberlands\n  noSnow: true\n");
            // Negative x gives biome value 2048 and the rest 1024, so the spawns at x = 1 and x =
            // -1 stand for Frostlands and Emberlands.
            WorldGenerator.instance = new WorldGenerator(position => (Heightmap.Biome)(position.x < 0 ? 2048 : 1024));
            AddPlugin<ExpandWorldDataPlugin>();
            Load();
            Assert.Equal(1, Logged("EWD integration: True"));
            var frostlands = Spawn<Pickable>(1, 80);
            var emberlands = Spawn<Pickable>(-1, 80);
            Assert.True(Until(() => SnowOff(frostlands)));
            // Emberlands is not yet in the biome file, so its rule matches no biome and the snow
            // stays.
            Assert.False(SnowOff(emberlands));
            File.WriteAllText(biomes, "- biome: Frostlands\n- biome: Emberlands\n");
            Assert.True(Until(() => SnowOff(emberlands)));
        }

        [Fact]
        public void TheBuildingModHearsOfEachMaterialChangeUntilThePluginIsDestroyed()
        {
            var renderer = SwitchSnowOffAndOnBeside<BlastedSwimmingTarredBugFixPlugin>();
            // Two lines are expected: one when snow is switched off and one when it is switched
            // back on.
            Assert.Equal(2, Logged("[Info   :BlastedSwimmingTarredBugFix] Restoring own materials on 'Piece' before ConditionalSnowSuppressor changes them"));

            var suppressor = renderer.gameObject.GetComponentInParent<ConditionalSnowSuppressor>(true);
            // The suppressor is taken before Unload, and calling the hook with it afterwards must
            // add no log line.
            Unload();
            typeof(BlastedSwimmingTarredBugFixPlugin).Assembly.GetType("BlastedSwimmingTarredBugFix.BuildingRenderCompatibility")
                .GetMethod("BeforeMaterialsChange").Invoke(null, new object[] { suppressor });
            Assert.Equal(2, Logged("Restoring own materials"));
        }

        [Fact]
        public void ABuildingModHearsFirstAndIsDroppedWithOneWarningWhenItThrows()
        {
            SwitchSnowOffAndOnBeside<ThrowingBuildingMod>();
            // A single value of 1 shows that the hook ran before the snow was taken off and was
            // not called again after it threw.
            Assert.Equal(new[] { 1f }, ThrowingBuildingMod.SnowWhenNotified);
            Assert.Equal(1, Logged("[Warning:NoSnowyBiome] Disabled Blasted building compatibility after a notification failed: broken"));
        }

        // Loads the building mod, then the plug-in, and has one object's snow switched off and on again.
        private Renderer SwitchSnowOffAndOnBeside<T>() where T : BaseUnityPlugin
        {
            AddPlugin<T>();
            Load();
            var renderer = Spawn<Piece>(1, 80);
            Assert.True(Until(() => SnowOff(renderer)));
            NoSnowyBiomePlugin.ModEnabled.Value = false;
            Assert.True(Until(() => !SnowOff(renderer)));
            return renderer;
        }
    }

    // A building mod whose notification records the snow it sees, then throws.
    [BepInPlugin("zenritor.blastedswimmingtarredbugfix", "ThrowingBuildingMod", "1.0.0")]
    public sealed class ThrowingBuildingMod : BaseUnityPlugin
    {
        internal static readonly System.Collections.Generic.List<float> SnowWhenNotified = new();
    }
}

namespace BlastedSwimmingTarredBugFix
{
    public static class BuildingRenderCompatibility
    {
        /// <summary>
        /// The MemoryStream is only an IDisposable token; disposing it unregisters nothing.
        /// </summary>
        public static System.IDisposable RegisterMaterialModifier(System.Type modifier) => new System.IO.MemoryStream();

        public static void BeforeMaterialsChange(Component modifier)
        {
            NoSnowyBiome.Tests.ThrowingBuildingMod.SnowWhenNotified.Add(modifier.gameObject.GetComponentsInChildren<Renderer>(true)[0].sharedMaterials[0].GetFloat("_AddSnow"));
            throw new System.InvalidOperationException("broken");
        }
    }
}
