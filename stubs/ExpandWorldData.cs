// Stand-in for the world-data mod (GUID expand_world_data), which no registry serves: only the biome
// lookup that the plug-in calls. It defines extra biomes from expand_biomes.yaml in the config folder,
// each new name the next free biome bit after Mistlands, and reads that file again when it changes.
using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace ExpandWorldData
{
    [BepInPlugin("expand_world_data", "Expand World Data", "1.0.0")]
    public sealed class ExpandWorldDataPlugin : BaseUnityPlugin { }
}

namespace ExpandWorldData.Biome
{
    public static class BiomeManager
    {
        private static readonly YamlDotNet.Serialization.IDeserializer Deserializer = new YamlDotNet.Serialization.DeserializerBuilder()
            .WithNamingConvention(YamlDotNet.Serialization.NamingConventions.CamelCaseNamingConvention.Instance)
            .IgnoreUnmatchedProperties().Build();
        private static readonly Dictionary<string, Heightmap.Biome> Biomes = new(System.StringComparer.OrdinalIgnoreCase);
        private static string _stamp;

        public static bool TryGetBiome(string name, out Heightmap.Biome biome)
        {
            Reload();
            return Biomes.TryGetValue(name, out biome);
        }

        private static void Reload()
        {
            var file = new FileInfo(Path.Combine(Paths.ConfigPath, "expand_biomes.yaml"));
            var stamp = $"{file.FullName} {(file.Exists ? file.Length : -1)} {(file.Exists ? file.LastWriteTimeUtc.Ticks : 0)}";
            if (stamp == _stamp) return;
            _stamp = stamp;
            Biomes.Clear();
            foreach (var biome in System.Enum.GetValues<Heightmap.Biome>()) Biomes[biome.ToString()] = biome;
            if (!file.Exists) return;
            var next = (int)Heightmap.Biome.Mistlands;
            // A name already known keeps its biome.
            foreach (var entry in Deserializer.Deserialize<List<BiomeEntry>>(File.ReadAllText(file.FullName)) ?? new())
                if (!string.IsNullOrWhiteSpace(entry.Biome) && !Biomes.ContainsKey(entry.Biome))
                    Biomes[entry.Biome] = (Heightmap.Biome)(next <<= 1);
        }

        private sealed class BiomeEntry
        {
            public string Biome { get; set; }
        }
    }
}
