// Stand-in for the game's classes, which are not rebuilt here: the biome values, the world's biome
// lookup and water level, and the nine components whose Awake the plug-in patches.
using UnityEngine;

public class Heightmap
{
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }
}

public class WorldGenerator
{
    private readonly System.Func<Vector3, Heightmap.Biome> _biomeAt;

    // A host builds the world with its map of biomes by position.
    public WorldGenerator(System.Func<Vector3, Heightmap.Biome> biomeAt) => _biomeAt = biomeAt;

    public static WorldGenerator instance { get; set; }
    public Heightmap.Biome GetBiome(Vector3 position) => _biomeAt(position);
}

public class ZoneSystem
{
    public static ZoneSystem instance { get; set; }
    public float m_waterLevel = 30f;
}

public class StaticPhysics : MonoBehaviour { private void Awake() { } }
public class Pickable : MonoBehaviour { private void Awake() { } }
public class PickableItem : MonoBehaviour { private void Awake() { } }
public class Plant : MonoBehaviour { private void Awake() { } }
public class TreeBase : MonoBehaviour { private void Awake() { } }
public class TreeLog : MonoBehaviour { private void Awake() { } }
public class Destructible : MonoBehaviour { private void Awake() { } }
public class MineRock5 : MonoBehaviour { private void Awake() { } }
public class Piece : MonoBehaviour { private void Awake() { } }
