// An example host: it does the loader's and the game's part for the plug-in and no more. It loads the
// plug-in, builds a small world from a file (one object a line: <Component> <x> <y> <z> <Biome>), runs
// frames and prints each object's snow state at the start, whenever one changes and at the end.
// Usage: Example <world file> [seconds, 3 by default] [-nographics] [expand_world_data]
// [zenritor.blastedswimmingtarredbugfix]; either GUID loads that mod's stand-in before the plug-in.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using NoSnowyBiome;
using UnityEngine;

const string WorldDataGuid = "expand_world_data", BuildingGuid = "zenritor.blastedswimmingtarredbugfix";
var positional = args.Where(argument => argument is not ("-nographics" or WorldDataGuid or BuildingGuid)).ToArray();
if (positional.Length == 0)
{
    System.Console.Error.WriteLine($"Usage: Example <world file> [seconds] [-nographics] [{WorldDataGuid}] [{BuildingGuid}]");
    return 1;
}
var seconds = positional.Length > 1 ? double.Parse(positional[1], System.Globalization.CultureInfo.InvariantCulture) : 3;

// The loader's part: every plug-in on one manager object, registered under its GUID, then Start.
var manager = new GameObject("BepInEx_Manager");
T Load<T>() where T : BaseUnityPlugin
{
    var loaded = manager.AddComponent<T>();
    var guid = ((BepInPlugin)System.Attribute.GetCustomAttribute(typeof(T), typeof(BepInPlugin))).GUID;
    Chainloader.PluginInfos[guid] = new PluginInfo { Instance = loaded };
    return loaded;
}
// The loader honours the plug-in's soft dependency: a partner mod loads first.
if (args.Contains(WorldDataGuid)) Load<ExpandWorldData.ExpandWorldDataPlugin>();
if (args.Contains(BuildingGuid)) Load<BlastedSwimmingTarredBugFix.BlastedSwimmingTarredBugFixPlugin>();
var plugin = Load<NoSnowyBiomePlugin>();
plugin.SendMessage("Start");

// The game's part: the world's biome at a position is that of the nearest listed object.
var components = new[] { typeof(StaticPhysics), typeof(Pickable), typeof(PickableItem), typeof(Plant), typeof(TreeBase), typeof(TreeLog), typeof(Destructible), typeof(MineRock5), typeof(Piece) }
    .ToDictionary(type => type.Name);
var objects = new List<(string Label, Vector3 Position, Heightmap.Biome Biome, Renderer Renderer)>();
WorldGenerator.instance = new WorldGenerator(position => objects.OrderBy(placed => (placed.Position - position).sqrMagnitude).FirstOrDefault().Biome);
ZoneSystem.instance = new ZoneSystem();
var lines = File.ReadAllLines(positional[0]);
for (var number = 1; number <= lines.Length; number++)
{
    var parts = lines[number - 1].Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length == 0) continue;
    var coordinates = new float[3];
    if (parts.Length != 5 || Enumerable.Range(0, 3).Any(i => !float.TryParse(parts[i + 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out coordinates[i])))
        System.Console.WriteLine($"Line {number}: expected <Component> <x> <y> <z> <Biome>; skipped");
    else if (!components.TryGetValue(parts[0], out var component))
        System.Console.WriteLine($"Line {number}: unknown component {parts[0]}; skipped");
    else if (!TryGetBiome(parts[4], out var biome))
        System.Console.WriteLine($"Line {number}: unknown biome {parts[4]}; skipped");
    else
    {
        var gameObject = new GameObject(parts[0] + number);
        gameObject.transform.position = new Vector3(coordinates[0], coordinates[1], coordinates[2]);
        var renderer = gameObject.AddComponent<Renderer>();
        var material = new Material { name = "snowy" };
        material.SetFloat("_AddSnow", 1f);
        renderer.sharedMaterials = new[] { material };
        objects.Add(($"{gameObject.name} {parts[4]} y={coordinates[1]}", gameObject.transform.position, biome, renderer));
        // The component's Awake runs here, and the plug-in's patch after it.
        typeof(GameObject).GetMethod(nameof(GameObject.AddComponent)).MakeGenericMethod(component).Invoke(gameObject, null);
    }
}

// With the world-data mod, its biomes are the world's too.
bool TryGetBiome(string name, out Heightmap.Biome biome) =>
    (args.Contains(WorldDataGuid) ? ExpandWorldData.Biome.BiomeManager.TryGetBiome(name, out biome)
        : System.Enum.TryParse(name, true, out biome) && System.Enum.IsDefined(biome)) && biome != Heightmap.Biome.None;

string State((string Label, Vector3 Position, Heightmap.Biome Biome, Renderer Renderer) placed) =>
    $"{placed.Label}: snow {(placed.Renderer.sharedMaterials[0].GetFloat("_AddSnow") > 0f ? "on" : "off")}";
var shown = objects.Select(State).ToArray();
foreach (var state in shown) System.Console.WriteLine(state);

// About 60 frames a second; a changed state is printed as it happens.
var end = System.DateTime.Now.AddSeconds(seconds);
while (System.DateTime.Now < end)
{
    plugin.SendMessage("Update");
    for (var i = 0; i < objects.Count; i++)
        if (State(objects[i]) is var state && state != shown[i]) System.Console.WriteLine(shown[i] = state);
    System.Threading.Thread.Sleep(16);
}

// Destroying the plug-in puts the original materials back and removes its patches.
Object.Destroy(manager);
System.Console.WriteLine("Plug-in destroyed:");
foreach (var placed in objects) System.Console.WriteLine(State(placed));
return 0;
