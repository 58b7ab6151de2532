// Stand-in for the ServerSync library, which no registry serves. Its other side is the game's server,
// and none is connected here, so this side is always the source of truth.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public sealed class ConfigSync
    {
        public ConfigSync(string name) { }

        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public bool ModRequired { get; set; }
        public bool IsLocked { get; set; }
        public bool IsSourceOfTruth => true;

        // With no server to share it with, a local entry keeps its own value.
        public void AddConfigEntry<T>(ConfigEntry<T> entry) { }
    }

    public sealed class CustomSyncedValue<T>
    {
        private readonly ConfigSync _configSync;
        private T _value;

        public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default, int priority = 0)
        {
            _configSync = configSync;
            _value = value;
        }

        public event System.Action ValueChanged;

        // Setting it, as a value from the server would, raises ValueChanged when it changes.
        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ValueChanged?.Invoke();
            }
        }

        public void AssignLocalValue(T value)
        {
            if (_configSync.IsSourceOfTruth) Value = value;
        }
    }
}
