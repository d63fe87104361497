// Stand-in for the Unity engine's rendering, animation, audio and IMGUI types: they hold values and draw or
// play nothing. Textures and images are in RenderingTextures.cs, particle systems in RenderingParticles.cs.
using System;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
    public class Material : Object
    {
        readonly Dictionary<string, object> _values = new();
        internal Renderer m_Owner;
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            foreach (var kv in source._values) _values[kv.Key] = kv.Value;
        }
        // A property exists once it has been given a value (the stand-in's shaders declare none).
        public bool HasProperty(string name) => _values.ContainsKey(name);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void SetColor(string name, Color value) => _values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.PropertyName(nameID), value);
        public Color GetColor(string name) => _values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetTexture(string name, Texture value) => _values[name] = value;
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_found = new();
        static readonly List<string> s_ids = new();
        // A stable id per property name, and back.
        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                int i = s_ids.IndexOf(name);
                if (i < 0) { s_ids.Add(name); i = s_ids.Count - 1; }
                return i + 1;
            }
        }
        internal static string PropertyName(int id)
        {
            lock (s_ids) return id >= 1 && id <= s_ids.Count ? s_ids[id - 1] : "";
        }
        // Every name finds a shader of that name (the same one each time).
        public static Shader Find(string name)
        {
            lock (s_found)
            {
                if (!s_found.TryGetValue(name, out var s) || !s) s_found[name] = s = new Shader { name = name };
                return s;
            }
        }
    }

    public class Renderer : Component
    {
        Material[] _shared = Array.Empty<Material>();
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material[] sharedMaterials { get => (Material[])_shared.Clone(); set => _shared = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); }
        public Material sharedMaterial
        {
            get => _shared.Length > 0 ? _shared[0] : null;
            set { if (_shared.Length == 0) _shared = new Material[1]; _shared[0] = value; }
        }
        // As in the engine, reading material(s) gives this renderer its own copies of its shared materials.
        public Material material { get => sharedMaterial ? Own(0) : null; set => sharedMaterial = value; }
        public Material[] materials
        {
            get { for (int i = 0; i < _shared.Length; i++) if (_shared[i]) Own(i); return sharedMaterials; }
            set => sharedMaterials = value;
        }
        Material Own(int i)
        {
            if (_shared[i].m_Owner != this) _shared[i] = new Material(_shared[i]) { name = _shared[i].name + " (Instance)", m_Owner = this };
            return _shared[i];
        }
        public Bounds bounds => WorldBounds();
        internal virtual Bounds WorldBounds() => new(transform.position, Vector3.zero);
    }

    public class MeshRenderer : Renderer
    {
        // The mesh filter's mesh bounds, carried into world space.
        internal override Bounds WorldBounds()
        {
            Mesh mesh = GetComponent<MeshFilter>() is { } f && f ? f.sharedMesh : null;
            if (!mesh) return base.WorldBounds();
            Bounds local = mesh.bounds; Vector3 c = local.center, e = local.extents;
            Bounds b = new(transform.TransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
    }
    public sealed class SkinnedMeshRenderer : Renderer { }
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] _positions = Array.Empty<Vector3>();
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, Math.Max(0, value)); }
        public Vector3 GetPosition(int index) => _positions[index];
        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < Math.Min(positions.Length, _positions.Length); i++) _positions[i] = positions[i];
        }
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreRender;
        // The first enabled camera tagged "MainCamera" on an active GameObject.
        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None)
            .FirstOrDefault(c => c && c.enabled && c.gameObject.activeInHierarchy && c.gameObject.CompareTag("MainCamera"));
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
        int pixelHeight => targetTexture ? targetTexture.height : Screen.height;
        public void CopyFrom(Camera other)
        {
            if (!other) return;
            transform.position = other.transform.position; transform.rotation = other.transform.rotation;
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            clearFlags = other.clearFlags; backgroundColor = other.backgroundColor; cullingMask = other.cullingMask;
            targetTexture = other.targetTexture;
        }
        // Draws nothing; it calls the pre-render callbacks as a render would.
        public void Render() => onPreRender?.Invoke(this);
        // The frame's render, for the frame driver to call after LateUpdate: each enabled camera of an active
        // GameObject renders.
        internal static void RenderAll()
        {
            foreach (Camera c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                if (c && c.enabled && c.gameObject.activeInHierarchy) c.Render();
        }
        // A pinhole (or, when orthographic, parallel) projection: x and y in pixels from the bottom left,
        // z the depth in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = pixelHeight, w = pixelWidth;
            if (orthographic) { float s = h / 2f / orthographicSize; return new(w / 2f + local.x * s, h / 2f + local.y * s, local.z); }
            if (Math.Abs(local.z) < 1e-6f) return new(w / 2f, h / 2f, local.z);
            float f = h / 2f / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            return new(w / 2f + local.x / local.z * f, h / 2f + local.y / local.z * f, local.z);
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        // The outermost canvas among this one and its parents.
        public Canvas rootCanvas => GetComponentsInParent<Canvas>(true).LastOrDefault() ?? this;
        // The stand-in's UI keeps no pending layout, so there is nothing to bring up to date.
        public static void ForceUpdateCanvases() { }
    }

    public struct AnimatorStateInfo
    {
        internal string m_Tag;
        public bool IsTag(string tag) => m_Tag == tag;
    }

    // Holds the parameters set on it; there is no state machine. A stand-in avatar: the bones are the descendants named
    // after HumanBodyBones ("Hips", "LeftHand", ...), and the animator is human when it has hips.
    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> _parameters = new();
        public AnimatorCullingMode cullingMode { get; set; }
        public bool isHuman => GetBoneTransform(HumanBodyBones.Hips);
        public void SetBool(string name, bool value) => _parameters[name] = value;
        public float GetFloat(string name) => _parameters.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void Update(float deltaTime) { }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new() { m_Tag = "" };
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            string bone = humanBoneId.ToString();
            return GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t != transform && t.name == bone);
        }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            alignment = other.alignment; fontSize = other.fontSize; wordWrap = other.wordWrap; richText = other.richText;
        }
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        // Lines of text at 1.2 times the font size (13 when unset), wrapping at about half a font size per character.
        public float CalcHeight(GUIContent content, float width)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            int perLine = Math.Max(1, (int)(width / (size * 0.5f)));
            int lines = 0;
            foreach (string line in (content?.text ?? "").Split('\n'))
                lines += wordWrap ? Math.Max(1, (line.Length + perLine - 1) / perLine) : 1;
            return lines * size * 1.2f;
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public sealed class AudioSource : Behaviour
    {
        public bool loop { get; set; }
    }

    // A sound's samples; the stand-in keeps none.
    public sealed class AudioClip : Object
    {
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name };
    }

    public sealed class LODGroup : Component { }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
}
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
