/*
 * Hides snow on world objects whose biome and altitude match rules read from a YAML file. The
 * plugin polls the file once per real second and publishes its text through a ServerSync value, so
 * a server's rules replace a client's. Each change is parsed, resolved from biome names to numeric
 * IDs and compared with the current set, and a real change bumps a revision counter. Harmony
 * postfixes on several Awake methods attach a suppressor to objects with snow materials.
 * Suppressors sit in a static list that a time-limited round-robin sweep re-checks against that
 * revision. Two optional reflection adapters add EWD biome names and material-change
 * notifications, and each one switches itself off after a failure.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using UnityEngine;

namespace NoSnowyBiome
{
    /// <summary>
    /// Owns all rule state; the static Instance is how patches and suppressors reach it, and it is
    /// cleared in OnDestroy so late callers see null.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(ExpandWorldDataCompat.PluginGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class NoSnowyBiomePlugin : BaseUnityPlugin
    {
        internal const string ModName = "NoSnowyBiome";
        internal const string ModVersion = "1.1.3";
        internal const string Author = "zenritor";
        internal const string ModGuid = Author + "." + ModName;

        /// <summary>
        /// Keyed by ModGuid, so UnpatchSelf in OnDestroy removes only the patches made through this
        /// instance.
        /// </summary>
        private readonly Harmony _harmony = new(ModGuid);
        private readonly ExpandWorldDataCompat _ewd = new();
        private ConfigSync _configSync;
        private CustomSyncedValue<string> _syncedRules;
        private SnowRuleFile _ruleFile;
        private System.Func<string, int?> _resolveBiome;
        /// <summary>
        /// Parsed rules in file order, still keyed by biome name; they are re-resolved to IDs on
        /// every poll.
        /// </summary>
        private List<BiomeSnowRule> _entries = new();
        /// <summary>
        /// Effective rules keyed by biome ID; _ruleBuffer is a spare dictionary that Resolve fills,
        /// and the two swap roles when the result differs.
        /// </summary>
        private Dictionary<int, BiomeSnowRule> _rules = new();
        private Dictionary<int, BiomeSnowRule> _ruleBuffer = new();
        /// <summary>
        /// The last world generator seen; a new one (another world loaded) bumps the revision so
        /// every suppressor re-evaluates.
        /// </summary>
        private WorldGenerator _world;
        private float _nextPoll;
        private bool _renderingEnabled;

        internal static NoSnowyBiomePlugin Instance { get; private set; }
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> ModEnabled;
        internal static ConfigEntry<bool> VerboseLogging;
        internal int RulesRevision { get; private set; }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // A Null graphics device means nothing is drawn, so no patches or suppressors are set
            // up, though rules are still read and synchronized.
            _renderingEnabled = SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;

            // IsLocked makes server values override local ones on clients; ModRequired false lets
            // peers without the mod connect.
            _configSync = new ConfigSync(ModGuid)
            {
                DisplayName = ModName,
                CurrentVersion = ModVersion,
                ModRequired = false,
                IsLocked = true
            };
            ModEnabled = Config.Bind("General", "Enabled", true, "Enables snow suppression. Synchronized from the server when it has NoSnowyBiome installed.");
            // VerboseLogging is never added to _configSync, so each machine keeps its own value.
            VerboseLogging = Config.Bind("Debug", "VerboseLogging", false, "Logs local biome resolution and suppression decisions. Not synchronized.");
            _configSync.AddConfigEntry(ModEnabled);
            ModEnabled.SettingChanged += EnabledChanged;

            // Runs before the first PollRules so biome names from EWD can resolve on the first
            // pass.
            _ewd.Initialize();
            _resolveBiome = ResolveBiome;
            _syncedRules = new CustomSyncedValue<string>(_configSync, "SnowRules", "[]", 0);
            _syncedRules.ValueChanged += SyncedRulesChanged;
            // Read warnings go to the log instead of throwing, so a bad file never stops the
            // plugin from loading.
            _ruleFile = new SnowRuleFile(Path.Combine(Paths.ConfigPath, "NoSnowyBiome.yaml"), message => Log.LogWarning(message));
            _ruleFile.EnsureExists();
            // The first poll reads the freshly created or existing file at once instead of waiting
            // one second.
            PollRules();

            if (_renderingEnabled)
                _harmony.PatchAll(typeof(AttachSnowSuppressorPatches));
            Log.LogInfo($"{ModName} {ModVersion} loaded (EWD integration: {_ewd.Available})");
        }

        private void Start()
        {
            // Connection waits until Start and is skipped without rendering, because notifications
            // only matter when materials are swapped.
            if (_renderingEnabled)
                BlastedBuildingCompat.Connect();
        }

        private void Update()
        {
            if (Time.realtimeSinceStartup >= _nextPoll)
            {
                // Real time is used so pausing or time scaling does not stop file polling.
                _nextPoll = Time.realtimeSinceStartup + 1f;
                PollRules();
            }
            if (_renderingEnabled)
                ConditionalSnowSuppressor.RefreshFrame();
        }

        /// <summary>
        /// Re-resolving on every poll, even when the file is unchanged, lets names that only
        /// resolve later (through EWD) take effect; Equivalent stops this from bumping the revision
        /// when nothing differs.
        /// </summary>
        private void PollRules()
        {
            // Only validated, changed text is assigned; the synchronized value's change event then
            // parses it into _entries.
            if (_ruleFile.TryRead(out var yaml))
                _syncedRules.AssignLocalValue(yaml);
            RefreshResolvedRules();
            if (_world != WorldGenerator.instance)
            {
                _world = WorldGenerator.instance;
                InvalidateRules();
            }
        }

        /// <summary>
        /// Parse throws before _entries is assigned, so bad server text leaves the previous rule
        /// list in force.
        /// </summary>
        private void SyncedRulesChanged()
        {
            try
            {
                _entries = SnowRules.Parse(_syncedRules.Value);
                RefreshResolvedRules();
                Log.LogInfo($"Loaded {_entries.Count} snow rules ({(_configSync.IsSourceOfTruth ? "local" : "server")}).");
            }
            catch (System.Exception exception)
            {
                Log.LogWarning("Rejected invalid synchronized snow rules; keeping the previous rules: " + exception.Message);
            }
        }

        /// <summary>
        /// Resolve clears and refills the spare buffer. If the result matches _rules, the buffer
        /// stays spare; otherwise the old dictionary becomes the next buffer, so no dictionary is
        /// allocated per poll.
        /// </summary>
        private void RefreshResolvedRules()
        {
            var rules = SnowRules.Resolve(_entries, _resolveBiome, _ruleBuffer);
            if (SnowRules.Equivalent(_rules, rules)) return;
            _ruleBuffer = _rules;
            _rules = rules;
            InvalidateRules();
        }

        // Only the server's persisted EWD registry is authoritative; a client-local entry cannot
        // change server snow or be trusted by a peer. Vanilla names remain available without EWD.
        private int? ResolveBiome(string name)
        {
            // EWD is asked first. For vanilla names, case is ignored ("mistlands" gives
            // Mistlands), and IsDefined rejects values that are not single named members.
            if (_ewd.TryGetBiome(name, out var ewdBiome)) return (int)ewdBiome;
            return System.Enum.TryParse(name, true, out Heightmap.Biome biome)
                && System.Enum.IsDefined(typeof(Heightmap.Biome), biome)
                && biome != Heightmap.Biome.None
                    ? (int)biome
                    : null;
        }

        /// <summary>
        /// Toggling Enabled, locally or through sync, only needs suppressors to re-run
        /// ShouldSuppress.
        /// </summary>
        private void EnabledChanged(object sender, System.EventArgs args) => InvalidateRules();

        private void InvalidateRules()
        {
            RulesRevision++;
            if (_renderingEnabled)
                ConditionalSnowSuppressor.RequestRefresh();
        }

        /// <summary>
        /// Altitude is worked out before the enabled check, so callers always get it for logging.
        /// Example: y = 80 with water level 30 gives altitude 50, which meets a Mistlands rule with
        /// noSnowMinAltitude 50 because the test is &gt;=.
        /// </summary>
        internal bool ShouldSuppress(Vector3 position, out Heightmap.Biome biome, out float altitude)
        {
            // Stock snow uses world altitude above ocean level, not this game's terrain-height slider.
            altitude = position.y - (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f);
            biome = Heightmap.Biome.None;
            if (!ModEnabled.Value || WorldGenerator.instance == null) return false;
            biome = WorldGenerator.instance.GetBiome(position);
            return SnowRules.ShouldSuppress(_rules, (int)biome, altitude);
        }

        internal static void TryAttach(GameObject gameObject)
        {
            // GetComponentInParent checks the object itself and its ancestors, including inactive
            // ones, so nested patched components in one hierarchy get only one suppressor.
            if (Instance == null || !Instance._renderingEnabled || gameObject == null || gameObject.GetComponentInParent<ConditionalSnowSuppressor>(true) != null)
                return;
            // Objects with no snow materials get no component and never cost a sweep slot.
            if (SnowMaterialState.HasSnowMaterials(gameObject))
                gameObject.AddComponent<ConditionalSnowSuppressor>();
        }

        /// <summary>
        /// Handlers are removed first so no invalidation runs during teardown; the finally block
        /// disconnects and unpatches even if restoring materials throws.
        /// </summary>
        private void OnDestroy()
        {
            ModEnabled.SettingChanged -= EnabledChanged;
            _syncedRules.ValueChanged -= SyncedRulesChanged;
            try { ConditionalSnowSuppressor.RestoreAll(); }
            finally
            {
                BlastedBuildingCompat.Disconnect();
                _harmony.UnpatchSelf();
                Instance = null;
            }
        }
    }

    /// <summary>
    /// One postfix serves the Awake method declared on each listed type, so every spawned object of
    /// those kinds is offered a suppressor.
    /// </summary>
    [HarmonyPatch]
    internal static class AttachSnowSuppressorPatches
    {
        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var type in new[] { typeof(StaticPhysics), typeof(Pickable), typeof(PickableItem), typeof(Plant), typeof(TreeBase), typeof(TreeLog), typeof(Destructible), typeof(MineRock5), typeof(Piece) })
                yield return AccessTools.DeclaredMethod(type, "Awake");
        }

        /// <summary>
        /// MonoBehaviour is a common base of every target type, so one parameter type fits all of
        /// them.
        /// </summary>
        [HarmonyPostfix]
        private static void AwakePostfix(MonoBehaviour __instance) => NoSnowyBiomePlugin.TryAttach(__instance.gameObject);
    }

    /// <summary>
    /// Binds by reflection to another plugin's public static API. It registers
    /// ConditionalSnowSuppressor as a material modifier and keeps a callback to invoke before this
    /// mod changes materials.
    /// </summary>
    internal static class BlastedBuildingCompat
    {
        private const string PluginGuid = "zenritor.blastedswimmingtarredbugfix";
        private static System.IDisposable _registration;
        private static System.Action<Component> _beforeChange;

        internal static void Connect()
        {
            // A second call while registered, or a missing or unloaded plugin, does nothing.
            if (_registration is not null || !Chainloader.PluginInfos.TryGetValue(PluginGuid, out var info) || info.Instance == null) return;
            try
            {
                var assembly = info.Instance.GetType().Assembly;
                var compatibility = assembly.GetType("BlastedSwimmingTarredBugFix.BuildingRenderCompatibility");
                // The type must be public and defined in that plugin's own assembly, not a type of
                // the same name from elsewhere.
                if (compatibility is null || compatibility.Assembly != assembly || !compatibility.IsPublic) return;
                // ExactBinding with exact parameter arrays rejects overloads that only match
                // through conversions.
                var register = compatibility.GetMethod("RegisterMaterialModifier", BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly | BindingFlags.ExactBinding, null, new[] { typeof(System.Type) }, null);
                var beforeChange = compatibility.GetMethod("BeforeMaterialsChange", BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly | BindingFlags.ExactBinding, null, new[] { typeof(Component) }, null);
                // A missing method gives a null ReturnType, which fails these checks, so
                // CreateDelegate only sees methods with the expected signatures.
                if (register?.ReturnType != typeof(System.IDisposable) || beforeChange?.ReturnType != typeof(void)) return;
                var registerDelegate = (System.Func<System.Type, System.IDisposable>)System.Delegate.CreateDelegate(typeof(System.Func<System.Type, System.IDisposable>), register);
                var callback = (System.Action<Component>)System.Delegate.CreateDelegate(typeof(System.Action<Component>), beforeChange);
                _registration = registerDelegate(typeof(ConditionalSnowSuppressor));
                // The callback is kept only once registration returned a handle, so notifications
                // are never sent while unregistered.
                if (_registration is not null) _beforeChange = callback;
            }
            catch (System.Exception exception) { NoSnowyBiomePlugin.Log.LogWarning("Blasted building compatibility unavailable: " + exception.Message); }
        }

        internal static void BeforeMaterialsChange(ConditionalSnowSuppressor owner)
        {
            // Any exception disconnects for good, because Connect runs only from Start.
            try { _beforeChange?.Invoke(owner); }
            catch (System.Exception exception)
            {
                Disconnect();
                NoSnowyBiomePlugin.Log.LogWarning("Disabled Blasted building compatibility after a notification failed: " + exception.Message);
            }
        }

        internal static void Disconnect()
        {
            // Fields are cleared before Dispose, so a throwing Dispose still leaves the adapter
            // disconnected.
            var registration = _registration;
            _registration = null;
            _beforeChange = null;
            try { registration?.Dispose(); }
            catch (System.Exception exception) { NoSnowyBiomePlugin.Log.LogWarning("Blasted building compatibility cleanup failed: " + exception.Message); }
        }
    }

    /// <summary>
    /// Binds EWD's static TryGetBiome by reflection when that plugin is present; otherwise
    /// Available stays false and only vanilla names resolve.
    /// </summary>
    internal sealed class ExpandWorldDataCompat
    {
        internal const string PluginGuid = "expand_world_data";
        internal const string BiomeManagerTypeName = "ExpandWorldData.Biome.BiomeManager";
        /// <summary>
        /// A custom delegate is needed because Func cannot declare an out parameter.
        /// </summary>
        private delegate bool TryGetBiomeDelegate(string name, out Heightmap.Biome biome);
        private TryGetBiomeDelegate _tryGetBiome;
        internal bool Available => _tryGetBiome != null;

        internal void Initialize()
        {
            if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out var info)) return;
            try
            {
                var method = info.Instance.GetType().Assembly.GetType(BiomeManagerTypeName)?
                    .GetMethod("TryGetBiome", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string), typeof(Heightmap.Biome).MakeByRefType() }, null);
                // A missing or mismatched method is thrown so it shares the single warning path
                // below.
                if (method is null || method.ReturnType != typeof(bool)) throw new System.MissingMethodException("ExpandWorldData.Biome.BiomeManager.TryGetBiome");
                _tryGetBiome = (TryGetBiomeDelegate)System.Delegate.CreateDelegate(typeof(TryGetBiomeDelegate), method);
            }
            catch (System.Exception exception)
            {
                NoSnowyBiomePlugin.Log.LogWarning("EWD name lookup unavailable; vanilla rules still work: " + exception.Message);
            }
        }

        internal bool TryGetBiome(string name, out Heightmap.Biome biome)
        {
            biome = Heightmap.Biome.None;
            if (_tryGetBiome == null) return false;
            // A None result counts as a failed lookup. An exception drops the delegate, so later
            // names skip straight to the vanilla enum.
            try { return _tryGetBiome(name, out biome) && biome != Heightmap.Biome.None; }
            catch (System.Exception exception)
            {
                _tryGetBiome = null;
                NoSnowyBiomePlugin.Log.LogWarning("EWD name lookup failed; disabling the adapter: " + exception.Message);
                return false;
            }
        }
    }

    // YAML field names are deliberately camelCase; all-caps identifiers would look like internal constants.
    internal sealed class BiomeSnowRule
    {
        /// <summary>
        /// A rule naming only a biome has NoSnow false and suppresses nothing; the minimum altitude
        /// defaults to 50.
        /// </summary>
        public string Biome { get; set; } = "";
        public bool NoSnow { get; set; }
        public float NoSnowMinAltitude { get; set; } = 50f;
    }

    internal static class SnowRules
    {
        /// <summary>
        /// 1048576 is 1024 × 1024, compared with the string's character count.
        /// </summary>
        internal const int MaximumYamlLength = 1048576;
        /// <summary>
        /// The camelCase convention maps keys such as noSnowMinAltitude onto the properties, and
        /// duplicate key checking rejects a mapping that repeats a key.
        /// </summary>
        private static readonly YamlDotNet.Serialization.IDeserializer Deserializer = new YamlDotNet.Serialization.DeserializerBuilder()
            .WithNamingConvention(YamlDotNet.Serialization.NamingConventions.CamelCaseNamingConvention.Instance)
            .WithDuplicateKeyChecking().Build();

        /// <summary>
        /// Validates the whole list and trims names in place; any bad entry throws, so a file is
        /// accepted whole or not at all.
        /// </summary>
        internal static List<BiomeSnowRule> Parse(string yaml)
        {
            if (yaml is null || yaml.Length > MaximumYamlLength)
                throw new InvalidDataException("Snow rules must be at most 1 MiB of text.");
            // Rejecting empty text prevents an exception/comment/truncated file from silently clearing every rule.
            var list = Deserializer.Deserialize<List<BiomeSnowRule>>(yaml) ?? throw new InvalidDataException("Use [] for an empty rule list.");
            // Duplicates ignore case, so "Mistlands" and "mistlands" count as one biome.
            var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var entry in list)
            {
                if (entry is null || string.IsNullOrWhiteSpace(entry.Biome)) throw new InvalidDataException("Every rule needs a biome name.");
                entry.Biome = entry.Biome.Trim();
                // Rejecting "None", comma lists and integers stops Enum.TryParse from accepting
                // flag combinations or raw IDs in place of one biome name.
                if (entry.Biome.Equals("None", System.StringComparison.OrdinalIgnoreCase) ||
                    entry.Biome.Contains(",") || long.TryParse(entry.Biome, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out _))
                    throw new InvalidDataException("Use a single biome name, not a numeric ID or mask: " + entry.Biome);
                if (!seen.Add(entry.Biome)) throw new InvalidDataException("Duplicate biome rule: " + entry.Biome);
                // NaN would make every >= comparison false, and infinities would turn a rule fully
                // on or off, so both are refused.
                if (float.IsNaN(entry.NoSnowMinAltitude) || float.IsInfinity(entry.NoSnowMinAltitude))
                    throw new InvalidDataException("Invalid minimum altitude for " + entry.Biome + ".");
            }
            return list;
        }

        /// <summary>
        /// Names that do not resolve, or resolve to 0, are skipped. If two different names resolve
        /// to the same ID, the later entry in the list wins.
        /// </summary>
        internal static Dictionary<int, BiomeSnowRule> Resolve(IEnumerable<BiomeSnowRule> entries, System.Func<string, int?> resolve, Dictionary<int, BiomeSnowRule> result = null)
        {
            result ??= new();
            result.Clear();
            foreach (var entry in entries)
            {
                var id = resolve(entry.Biome);
                if (id is { } biomeId and not 0) result[biomeId] = entry;
            }
            return result;
        }

        /// <summary>
        /// Only the ID set, NoSnow and the altitude are compared; a change that only affects the
        /// name string does not count as a change.
        /// </summary>
        internal static bool Equivalent(Dictionary<int, BiomeSnowRule> left, Dictionary<int, BiomeSnowRule> right)
        {
            if (left.Count != right.Count) return false;
            foreach (var pair in left)
                if (!right.TryGetValue(pair.Key, out var other) || pair.Value.NoSnow != other.NoSnow || pair.Value.NoSnowMinAltitude != other.NoSnowMinAltitude)
                    return false;
            return true;
        }

        /// <summary>
        /// Example: a rule {Mistlands, noSnow true, 50} with altitude 49.9 gives false, and 50
        /// gives true; a biome with no rule never suppresses.
        /// </summary>
        internal static bool ShouldSuppress(Dictionary<int, BiomeSnowRule> rules, int biome, float altitude) =>
            rules.TryGetValue(biome, out var rule) && rule.NoSnow && altitude >= rule.NoSnowMinAltitude;
    }

    /// <summary>
    /// Watches one rules file and hands back its text only when the content has changed and parses
    /// cleanly.
    /// </summary>
    internal sealed class SnowRuleFile
    {
        internal const string DefaultYaml = "# NoSnowyBiome rules. This file is separate from EWD's expand_biomes.yaml.\n" +
            "# Mistlands snow suppression is enabled by default. Use [] to clear all rules.\n" +
            "- biome: Mistlands\n  noSnow: true\n  noSnowMinAltitude: 50\n";
        private readonly string _path;
        private readonly System.Action<string> _warn;
        /// <summary>
        /// Text last read and parsed, so touching the file without editing it does not re-send the
        /// same rules.
        /// </summary>
        private string _lastAttempt;
        /// <summary>
        /// Last warning text, so a persistent error is logged once instead of every second.
        /// </summary>
        private string _lastReadError;
        private bool _stampKnown;
        /// <summary>
        /// Size and UTC times from the last check; a missing file is stamped with length -1 so its
        /// absence is noticed once.
        /// </summary>
        private long _length, _writeTime, _creationTime;
        /// <summary>
        /// Forces a read on the next poll even if the stamp is unchanged, after a locked or denied
        /// read.
        /// </summary>
        private bool _retryRead;
        internal int ContentReadCount { get; private set; }
        internal SnowRuleFile(string path, System.Action<string> warn) { _path = path; _warn = warn; }
        internal void EnsureExists()
        {
            try
            {
                // Creates the config directory if needed; an existing directory is fine.
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                // CreateNew is atomic: an existing/concurrently-created file is never truncated.
                if (File.Exists(_path)) return;
                using var stream = new FileStream(_path, FileMode.CreateNew, FileAccess.Write);
                // UTF-8 without a byte-order mark, so the file starts directly with the YAML
                // comment.
                using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false));
                writer.Write(DefaultYaml);
            }
            catch (IOException) when (File.Exists(_path)) { }
            catch (System.Exception exception) { _warn("Could not create " + _path + ": " + exception.Message); }
        }

        // Do not reopen an unchanged file on every poll.
        internal bool TryRead(out string yaml)
        {
            yaml = "";
            try
            {
                var info = new FileInfo(_path);
                // A missing file gets times of 0, and the stamp still updates, so it is reported
                // once and checked again only when it reappears.
                var length = info.Exists ? info.Length : -1;
                var writeTime = info.Exists ? info.LastWriteTimeUtc.Ticks : 0;
                var creationTime = info.Exists ? info.CreationTimeUtc.Ticks : 0;
                // An unchanged stamp skips opening the file entirely, unless the last read failed.
                if (_stampKnown && !_retryRead && length == _length && writeTime == _writeTime && creationTime == _creationTime) return false;
                _stampKnown = true; _length = length; _writeTime = writeTime; _creationTime = creationTime; _retryRead = false;
                // A deleted file keeps the previous rules instead of clearing them.
                if (!info.Exists) throw new FileNotFoundException("File missing; keeping the previous rules. Use [] to clear them.");
                // This checks bytes before reading; Parse later applies the same limit to
                // characters.
                if (info.Length > SnowRules.MaximumYamlLength) throw new InvalidDataException("File exceeds 1 MiB.");
                string text;
                try
                {
                    ContentReadCount++;
                    text = File.ReadAllText(_path);
                }
                catch (IOException)
                {
                    _retryRead = true; // a mutable file can change between two stats with the same text
                    throw;
                }
                catch (System.UnauthorizedAccessException)
                {
                    _retryRead = true;
                    throw;
                }
                // A successful read clears the saved error, so a later failure with the same
                // message is logged again.
                _lastReadError = null;
                // Same text as last time counts as no change, whether that text was valid or not.
                if (text == _lastAttempt) return false;
                _lastAttempt = text;
                // Parsing here only validates; invalid text throws into the warning path and is
                // never handed to synchronization.
                SnowRules.Parse(text);
                yaml = text;
                return true;
            }
            catch (System.Exception exception)
            {
                // The same message repeated on later polls is not logged again.
                if (_lastReadError != exception.Message)
                    _warn("Could not load " + _path + "; keeping the previous rules: " + exception.Message);
                _lastReadError = exception.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// Per-object component that swaps snow materials on or off. Instances share a static
    /// round-robin list so rule changes reach all of them within a bounded time per frame.
    /// </summary>
    internal sealed class ConditionalSnowSuppressor : MonoBehaviour
    {
        /// <summary>
        /// About one millisecond in Stopwatch ticks, never below 1; with a 10,000,000 Hz frequency
        /// that is 10,000 ticks.
        /// </summary>
        private static long RefreshBudgetTicks => System.Math.Max(1L, System.Diagnostics.Stopwatch.Frequency / 1000L);
        internal const int MaxRefreshesPerFrame = 64;
        /// <summary>
        /// Every enabled suppressor, in the order it was enabled.
        /// </summary>
        private static readonly LinkedList<ConditionalSnowSuppressor> Active = new();
        /// <summary>
        /// Where the next sweep step resumes; it wraps from the tail to the head.
        /// </summary>
        private static LinkedListNode<ConditionalSnowSuppressor> _cursor;
        private readonly SnowMaterialState _materials = new();
        private LinkedListNode<ConditionalSnowSuppressor> _node;
        /// <summary>
        /// Suppressors still to visit in the current sweep; 0 means no sweep is running.
        /// </summary>
        private static int _remaining;
        private static float _nextSweep;
        /// <summary>
        /// int.MinValue never matches a real revision, so the next Refresh always re-evaluates.
        /// </summary>
        private int _revision = int.MinValue;
        private Vector3 _position;
        private float _waterLevel;

        private void OnEnable()
        {
            _revision = int.MinValue;
            _node = Active.AddLast(this);
            // The first enabled suppressor also starts the cursor.
            _cursor ??= _node;
            // Zeroing the next-sweep time makes a new component start a sweep on the next idle
            // frame.
            RequestRefresh();
        }

        private void OnDisable()
        {
            Unregister();
            // Disabled objects get their original materials back at once rather than staying
            // suppressed.
            _materials.Restore();
        }

        private void OnDestroy()
        {
            Unregister();
            _materials.Restore();
        }

        private void Unregister()
        {
            if (_node == null) return;
            // Continue the current sweep rather than restarting at the list head every time a
            // suppressor is disabled or destroyed.
            if (_cursor == _node) _cursor = _node.Next ?? (Active.Count > 1 ? Active.First : null);
            Active.Remove(_node);
            _node = null;
            // Clamping stops a sweep from counting more entries than remain in the list.
            _remaining = System.Math.Min(_remaining, Active.Count);
        }

        /// <summary>
        /// This does not interrupt a sweep already running; it only lets the next one start without
        /// waiting.
        /// </summary>
        internal static void RequestRefresh() => _nextSweep = 0f;

        // Bound only the number of calls and the stopwatch-enclosed loop. A preempted or slow WorldGenerator
        // call can therefore exceed the target slightly without permitting unlimited callbacks to compound.
        internal static int RefreshFrame()
        {
            if (_remaining == 0)
            {
                // With no request, a full sweep starts at most once per real second.
                if (Time.realtimeSinceStartup < _nextSweep) return 0;
                // A sweep visits Active.Count entries from the cursor on. For example, 200
                // suppressors with a cap of 64 take at least four frames.
                _remaining = Active.Count;
                _nextSweep = Time.realtimeSinceStartup + 1f;
            }
            var start = System.Diagnostics.Stopwatch.GetTimestamp();
            var examined = 0;
            while (_remaining > 0 && _cursor != null && examined < MaxRefreshesPerFrame &&
                   (examined == 0 || System.Diagnostics.Stopwatch.GetTimestamp() - start < RefreshBudgetTicks))
            {
                var current = _cursor.Value;
                // The cursor moves before Refresh runs, so it already points past the current
                // entry if that entry unregisters.
                _cursor = _cursor.Next ?? Active.First;
                _remaining--;
                examined++;
                if (current != null) current.Refresh();
            }
            return examined;
        }

        internal static void RestoreAll()
        {
            // The list is copied because disabling calls Unregister, which removes nodes from
            // Active during the loop.
            foreach (var suppressor in Active.ToArray())
            {
                if (suppressor == null) continue;
                // Destroy is deferred; disable now so an unpatch can't remain suppressed until then.
                suppressor.enabled = false;
                Destroy(suppressor);
            }
            // Clears nodes left for already-destroyed components that the loop skipped.
            Active.Clear();
            _cursor = null;
            _remaining = 0;
            _nextSweep = 0f;
        }

        private void Refresh()
        {
            var plugin = NoSnowyBiomePlugin.Instance;
            // A component can survive one final scene/session frame after the plugin has gone.
            if (plugin == null || WorldGenerator.instance == null)
            {
                _materials.Restore();
                // Resetting the revision makes a later sweep re-evaluate once the plugin and world
                // exist again.
                _revision = int.MinValue;
                return;
            }
            var position = transform.position;
            var waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // Wind/instance churn should not re-query noise, but a rule edit or permanent movement had better take effect.
            if (_revision == plugin.RulesRevision && (position - _position).sqrMagnitude < 0.0001f && waterLevel == _waterLevel)
                return;
            _revision = plugin.RulesRevision;
            _position = position;
            _waterLevel = waterLevel;
            // SetSuppressed reports whether materials actually changed, so the verbose message
            // appears once per transition to suppressed, not on every sweep.
            var shouldSuppress = plugin.ShouldSuppress(position, out var biome, out var altitude);
            var changed = _materials.SetSuppressed(gameObject, this, shouldSuppress);
            if (changed && shouldSuppress && NoSnowyBiomePlugin.VerboseLogging.Value)
                NoSnowyBiomePlugin.Log.LogInfo($"Suppressed snow on '{gameObject.name}' in biome {biome} at altitude {altitude:0.##}");
        }
    }
}
