// Stand-in for UnityEngine's rendering, physics, events and Input System types (not Unity):
// data only, nothing is drawn or simulated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public Material sharedMaterial;
        public bool enabled = true;
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class MeshFilter : Component { }
    public sealed class Camera : Behaviour { }
    public sealed class Sprite : Object { }

    public class Collider : Component
    {
        public bool enabled = true;
        /// <summary>
        /// A plain Collider here has zero-size bounds at its transform's position, unlike Unity,
        /// whose bounds enclose the collider's shape.
        /// </summary>
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;

        // Axis-aligned: the box is scaled by the transform but not rotated.
        public override Bounds bounds
        {
            get
            {
                var scale = size;
                for (var t = transform; t != null; t = t.parent) scale = Vector3.Scale(scale, t.localScale);
                return new Bounds(transform.position, scale);
            }
        }
    }

    public sealed class Shader : Object
    {
        internal string[] properties;

        /// <summary>Only HDRP's Lit shader is loaded, as in the game.</summary>
        public static Shader Find(string name) => name == "HDRP/Lit"
            ? new Shader { name = name, properties = new[] { "_BaseColor", "_EmissiveColor", "_Smoothness" } } : null;
    }

    public sealed class Material : Object
    {
        private readonly Shader shader;
        private readonly Dictionary<string, object> values = new();
        private readonly HashSet<string> keywords = new();
        public Material(Shader shader) { this.shader = shader; }
        public bool HasProperty(string property) => shader.properties.Contains(property);
        public void SetColor(string property, Color color) => values[property] = color;
        public void SetFloat(string property, float value) => values[property] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase { }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> listeners = new();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void Invoke(T0 arg0) { foreach (var call in listeners.ToList()) call(arg0); }
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class InputAction
    {
        private bool pressed;
        public bool IsPressed() => pressed;
        /// <summary>Holds or releases the bound control, as a player would.</summary>
        public void SetPressed(bool value) => pressed = value;
    }

    public sealed class InputActionAsset
    {
        private readonly Dictionary<string, InputAction> actions = new();

        /// <summary>
        /// An unknown name here creates and keeps a new action and ignores throwIfNotFound, unlike
        /// the Input System, which returns null or throws.
        /// </summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            if (!actions.TryGetValue(actionNameOrId, out var action))
                actions[actionNameOrId] = action = new InputAction();
            return action;
        }
    }

    public static class InputSystem
    {
        /// <summary>The project-wide actions; a new asset on each engine reset.</summary>
        public static InputActionAsset actions { get; internal set; } = new();
    }
}
