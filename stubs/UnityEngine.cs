// Stand-in for the Unity engine, which is not rebuilt here: only the members that the plug-in and
// its example host call. A host drives the frames by sending Start and Update, as the engine does.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;
        public string name { get; set; }

        // Runs OnDisable (when enabled) and OnDestroy, then marks the object destroyed.
        public static void Destroy(Object obj)
        {
            // Destruction happens at once here, while Unity defers it to the end of the current
            // frame.
            if (obj == null) return;
            obj.OnDestroying();
            obj._destroyed = true;
        }

        private protected virtual void OnDestroying() { }

        private static bool IsNull(Object obj) => obj is null || obj._destroyed;

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object left, Object right) =>
            IsNull(left) || IsNull(right) ? IsNull(left) && IsNull(right) : ReferenceEquals(left, right);

        public static bool operator !=(Object left, Object right) => !(left == right);
        public override bool Equals(object other) => other is Object obj && this == obj;
        public override int GetHashCode() => base.GetHashCode();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        // Calls the method on every component of this object, private or not, as the engine does.
        public void SendMessage(string methodName)
        {
            // A method name that no component defines is skipped silently, while Unity's
            // SendMessage logs an error by default when nothing receives it.
            foreach (var component in gameObject.Components.ToArray())
                if (component != null) component.Invoke(methodName);
        }

        internal void Invoke(string methodName)
        {
            for (var type = GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                if (method == null) continue;
                method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
        }

        private protected override void OnDestroying()
        {
            if (this is Behaviour { enabled: true }) Invoke("OnDisable");
            Invoke("OnDestroy");
            gameObject.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                Invoke(value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();

        public GameObject(string name)
        {
            this.name = name;
            // The transform stays outside the component list, so component searches never return
            // it, whereas in Unity it is the object's first component.
            transform = new Transform { gameObject = this };
        }

        public Transform transform { get; }

        // Runs the new component's Awake, then its OnEnable.
        public T AddComponent<T>() where T : Component
        {
            var component = (T)System.Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            Components.Add(component);
            component.Invoke("Awake");
            if (component is Behaviour { enabled: true }) component.Invoke("OnEnable");
            return component;
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var current = transform; current != null; current = current.parent)
                foreach (var component in current.gameObject.Components)
                    if (component is T found) return found;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Components.OfType<T>().Concat(transform.Children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

        private protected override void OnDestroying()
        {
            foreach (var component in Components.ToArray()) Destroy(component);
        }
    }

    public sealed class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new();
        /// <summary>
        /// Position is stored as set and ignores the parent, unlike Unity, where moving a parent
        /// moves its children.
        /// </summary>
        public Vector3 position { get; set; }

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.Children.Remove(this);
                _parent = value;
                value?.Children.Add(this);
            }
        }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = System.Array.Empty<Material>();
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> _floats = new();

        public Material() { }

        public Material(Material source)
        {
            name = source.name;
            _floats = new Dictionary<string, float>(source._floats);
        }

        public bool HasProperty(string propertyName) => _floats.ContainsKey(propertyName);
        public float GetFloat(string propertyName) => _floats.TryGetValue(propertyName, out var value) ? value : 0f;
        public void SetFloat(string propertyName, float value) => _floats[propertyName] = value;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator -(Vector3 left, Vector3 right) => new(left.x - right.x, left.y - right.y, left.z - right.z);
    }

    public static class Time
    {
        private static readonly System.DateTime ProcessStart = System.Diagnostics.Process.GetCurrentProcess().StartTime;
        public static float realtimeSinceStartup => (float)(System.DateTime.Now - ProcessStart).TotalSeconds;
    }

    /// <summary>
    /// graphicsDeviceType can be assigned here, while in Unity it is read-only.
    /// </summary>
    public static class SystemInfo
    {
        // Null when the process was started with -nographics, as the engine is on a dedicated server.
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } =
            System.Environment.GetCommandLineArgs().Contains("-nographics") ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.Vulkan;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Null = 4,
        Vulkan = 21
    }
}
