// Plain stand-in of the Unity engine's rendering types (meshes, materials, renderers, camera,
// animator, sprites, screen, GUI), written from the mod's calls; not Unity's code. Nothing is
// drawn: GUI labels drawn during a frame are kept for the host to print.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, OpenGLCore }

    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public static class SystemInfo
    {
        /// <summary>
        /// Always reports OpenGLCore in this stub, unlike Unity, which reports the graphics API
        /// actually in use.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.OpenGLCore;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub, unlike Unity, where both follow the current window
        /// or display.
        /// </summary>
        public static int width => 1920;

        public static int height => 1080;
    }

    public class Texture : Object
    {
    }

    public sealed class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D { name = "white" };
    }

    public sealed class Sprite : Object
    {
        internal Sprite(string name)
        {
            this.name = name;
        }
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        internal Material(string name, params string[] propertyNames)
        {
            this.name = name;
            foreach (string property in propertyNames) properties[property] = null;
        }

        public Material(Material source)
        {
            name = source.name;
            properties = new Dictionary<string, object>(source.properties);
        }

        /// <summary>
        /// True only for names given to the internal constructor or set since then, whereas Unity
        /// asks the material's shader, so a SetColor or SetFloat here makes HasProperty true
        /// afterwards.
        /// </summary>
        public bool HasProperty(string name)
        {
            return properties.ContainsKey(name);
        }

        public void SetColor(string name, Color value)
        {
            properties[name] = value;
        }

        public void SetFloat(string name, float value)
        {
            properties[name] = value;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class LODGroup : Component
    {
    }

    public sealed class Camera : Behaviour
    {
        public float nearClipPlane { get; set; } = 0.3f;
    }

    // Plays one pose: every frame after Update it puts the bones under it back where they were
    // when it first ran, as an animation would, before LateUpdate.
    public sealed class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> flags = new Dictionary<string, bool>();
        private List<(Transform bone, Vector3 position, Quaternion rotation)> pose;

        internal void Animate()
        {
            if (pose == null)
            {
                pose = new List<(Transform, Vector3, Quaternion)>();
                foreach (Transform bone in GetComponentsInChildren<Transform>(true)) if (bone != transform) pose.Add((bone, bone.localPosition, bone.localRotation));
            }
            foreach ((Transform bone, Vector3 position, Quaternion rotation) in pose)
            {
                bone.localPosition = position;
                bone.localRotation = rotation;
            }
        }

        /// <summary>
        /// An unknown parameter reads as false, and SetBool creates it, where Unity warns and
        /// ignores it.
        /// </summary>
        public bool GetBool(string name)
        {
            return flags.TryGetValue(name, out bool value) && value;
        }

        public void SetBool(string name, bool value)
        {
            flags[name] = value;
        }
    }

    public enum FontStyle { Normal, Bold }

    public sealed class GUIStyleState
    {
        public Color textColor;
    }

    public sealed class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize;
        public FontStyle fontStyle;
        public GUIStyleState normal = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        private static readonly List<string> Labels = new List<string>();

        public static GUISkin skin { get; } = new GUISkin();

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static Color color { get; set; } = Color.white;

        // The labels drawn in the last frame's OnGUI, in drawing order.
        internal static IReadOnlyList<string> Drawn => Labels;

        internal static void Begin()
        {
            Labels.Clear();
        }

        /// <summary>
        /// Only keeps the text, ignoring position and style; unlike Unity, nothing is drawn here or
        /// by DrawTexture.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style)
        {
            Labels.Add(text);
        }

        public static void DrawTexture(Rect position, Texture image)
        {
        }
    }

    public enum KeyCode { None, A, D, E, Q, S, W, Space, LeftShift, RightShift }

    public static class Input
    {
        private static HashSet<KeyCode> held = new HashSet<KeyCode>(), before = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key)
        {
            return held.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return held.Contains(key) && !before.Contains(key);
        }

        public static bool GetKeyUp(KeyCode key)
        {
            return !held.Contains(key) && before.Contains(key);
        }

        internal static void Hold(IEnumerable<KeyCode> keys)
        {
            held = new HashSet<KeyCode>(keys);
        }

        internal static void EndFrame()
        {
            before = new HashSet<KeyCode>(held);
        }

        internal static void Reset()
        {
            held.Clear();
            before.Clear();
        }
    }
}
