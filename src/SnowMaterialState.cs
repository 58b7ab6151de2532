using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace NoSnowyBiome
{
    internal sealed class SnowMaterialState
    {
        // The game's shaders show snow where this float is above 0.
        private const string SnowProperty = "_AddSnow";
        private readonly List<(Renderer Renderer, Material[] Originals, Material[] Copies)> _changed = new();

        internal static bool HasSnowMaterials(GameObject gameObject) => SnowyRenderers(gameObject).Any();

        // Renderers on the object or any child, inactive ones too, with at least one snowy material.
        private static IEnumerable<Renderer> SnowyRenderers(GameObject gameObject) =>
            gameObject.GetComponentsInChildren<Renderer>(true).Where(renderer => renderer.sharedMaterials.Any(HasSnow));

        private static bool HasSnow(Material material) =>
            material != null && material.HasProperty(SnowProperty) && material.GetFloat(SnowProperty) > 0f;

        /// <summary>
        /// Returns true only when materials were changed. Asking for the state it already has
        /// changes nothing and notifies nobody.
        /// </summary>
        internal bool SetSuppressed(GameObject gameObject, ConditionalSnowSuppressor owner, bool suppressed)
        {
            if (suppressed == _changed.Count > 0) return false;
            if (!suppressed)
            {
                BlastedBuildingCompat.BeforeMaterialsChange(owner);
                Restore();
                return true;
            }
            var renderers = SnowyRenderers(gameObject).ToArray();
            if (renderers.Length == 0) return false;
            BlastedBuildingCompat.BeforeMaterialsChange(owner);
            foreach (var renderer in renderers)
            {
                var originals = renderer.sharedMaterials;
                // The copy keeps every other property; the original stays untouched for Restore.
                var copies = originals.Select(material => HasSnow(material) ? WithoutSnow(material) : material).ToArray();
                renderer.sharedMaterials = copies;
                _changed.Add((renderer, originals, copies));
            }
            return true;
        }

        private static Material WithoutSnow(Material material)
        {
            var copy = new Material(material);
            copy.SetFloat(SnowProperty, 0f);
            return copy;
        }

        internal void Restore()
        {
            foreach (var (renderer, originals, copies) in _changed)
            {
                // A renderer destroyed in the meantime keeps nothing to restore.
                if (renderer != null) renderer.sharedMaterials = originals;
                for (var i = 0; i < copies.Length; i++)
                    if (!ReferenceEquals(copies[i], originals[i])) Object.Destroy(copies[i]);
            }
            _changed.Clear();
        }
    }
}
