using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

// The plug-in, the loader's registry and the world are static, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace NoSnowyBiome.Tests
{
    // Each test gets a fresh config folder, a world that is Mountain west of x 0 and Mistlands east of
    // it with water at 30, and loads plug-ins onto a manager object as the loader does.
    public abstract class PluginTest : System.IDisposable
    {
        protected readonly string ConfigFolder = Directory.CreateTempSubdirectory().FullName;
        private readonly StringWriter _output = new();
        private GameObject _manager;
        protected NoSnowyBiomePlugin Plugin;

        protected PluginTest()
        {
            Paths.ConfigPath = ConfigFolder;
            System.Console.SetOut(_output);
            SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
            ZoneSystem.instance = new ZoneSystem();
            WorldGenerator.instance = new WorldGenerator(position => position.x < 0 ? Heightmap.Biome.Mountain : Heightmap.Biome.Mistlands);
        }

        protected string RulePath => Path.Combine(ConfigFolder, "NoSnowyBiome.yaml");
        protected string[] Log => _output.ToString().Split('\n');
        protected int Logged(string text) => Log.Count(line => line.Contains(text));

        protected T AddPlugin<T>() where T : BaseUnityPlugin
        {
            _manager ??= new GameObject("BepInEx_Manager");
            var plugin = _manager.AddComponent<T>();
            var guid = ((BepInPlugin)System.Attribute.GetCustomAttribute(typeof(T), typeof(BepInPlugin))).GUID;
            Chainloader.PluginInfos[guid] = new PluginInfo { Instance = plugin };
            return plugin;
        }

        protected void Load()
        {
            Plugin = AddPlugin<NoSnowyBiomePlugin>();
            Plugin.SendMessage("Start");
        }

        protected void Unload()
        {
            Object.Destroy(_manager);
            _manager = null;
            Chainloader.PluginInfos.Clear();
        }

        // Sends Update about 60 times a second until the condition holds or the time is up.
        protected bool Until(System.Func<bool> condition, double seconds = 3)
        {
            var end = System.DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (System.DateTime.Now > end) return false;
                Plugin.SendMessage("Update");
                System.Threading.Thread.Sleep(16);
            }
            return true;
        }

        protected void RunFor(double seconds) => Until(() => false, seconds);

        protected bool Suppresses(float x, float y) => Plugin.ShouldSuppress(new Vector3(x, y, 0), out _, out _);

        // An object as the game makes one: a renderer with a snowy material, then a patched component.
        protected static Renderer Spawn<T>(float x, float y, float snow = 1f) where T : MonoBehaviour
        {
            var gameObject = new GameObject(typeof(T).Name);
            gameObject.transform.position = new Vector3(x, y, 0);
            var renderer = gameObject.AddComponent<Renderer>();
            var material = new Material { name = "snowy" };
            material.SetFloat("_AddSnow", snow);
            renderer.sharedMaterials = new[] { material };
            gameObject.AddComponent<T>();
            return renderer;
        }

        protected static bool SnowOff(Renderer renderer) => renderer.sharedMaterials[0].GetFloat("_AddSnow") == 0f;

        public void Dispose()
        {
            Unload();
            System.Console.SetOut(new StreamWriter(System.Console.OpenStandardOutput()) { AutoFlush = true });
            Directory.Delete(ConfigFolder, true);
        }
    }
}
