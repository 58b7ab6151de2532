// Stand-in for the building mod (GUID zenritor.blastedswimmingtarredbugfix), which no registry serves:
// only the material-change hand-shake that the plug-in calls.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace BlastedSwimmingTarredBugFix
{
    [BepInPlugin("zenritor.blastedswimmingtarredbugfix", "BlastedSwimmingTarredBugFix", "1.0.0")]
    public sealed class BlastedSwimmingTarredBugFixPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        private void Awake() => Log = Logger;
    }

    public static class BuildingRenderCompatibility
    {
        private static readonly List<System.Type> Modifiers = new();

        public static System.IDisposable RegisterMaterialModifier(System.Type modifier)
        {
            Modifiers.Add(modifier);
            return new Registration(modifier);
        }

        // A registered modifier announces its change first, so the mod can put its own materials back.
        public static void BeforeMaterialsChange(Component modifier)
        {
            if (modifier is not null && Modifiers.Contains(modifier.GetType()))
                BlastedSwimmingTarredBugFixPlugin.Log.LogInfo($"Restoring own materials on '{modifier.gameObject.name}' before {modifier.GetType().Name} changes them");
        }

        private sealed class Registration : System.IDisposable
        {
            private System.Type _modifier;

            internal Registration(System.Type modifier) => _modifier = modifier;

            public void Dispose()
            {
                if (_modifier != null) Modifiers.Remove(_modifier);
                _modifier = null;
            }
        }
    }
}
