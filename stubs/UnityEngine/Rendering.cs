// Stand-in for the Unity engine API: camera projection, meshes, materials, shaders, renderers and textures (stored, not drawn).
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { SolidColor = 2 }
    public enum FilterMode { Bilinear = 1, Trilinear = 2 }
    public enum RenderTextureFormat { ARGBHalf = 2 }
    public enum MeshTopology { Triangles = 0, Lines = 3, Points = 5 }

    /// <summary>Perspective camera looking along its transform's forward.</summary>
    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        /// <summary>Called by Engine.Step for each enabled camera after LateUpdate.</summary>
        public static CameraCallback onPostRender;

        float _aspect = -1f;

        /// <summary>Vertical field of view, degrees.</summary>
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>Engine.ScreenWidth / Engine.ScreenHeight unless set.</summary>
        public float aspect { get => _aspect > 0f ? _aspect : (float)Engine.ScreenWidth / Engine.ScreenHeight; set => _aspect = value; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public RenderTexture targetTexture { get; set; }

        /// <summary>The first enabled camera on a GameObject tagged "MainCamera".</summary>
        public static Camera main => allCameras.FirstOrDefault(c => c._go.tag == "MainCamera");

        /// <summary>Enabled cameras on active GameObjects, in creation order.</summary>
        public static Camera[] allCameras => Engine._components.OfType<Camera>().Where(c => c._live).ToArray();

        /// <summary>x, y in 0..1 across the view, z = depth along the camera's forward.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(p.x / (p.z * t * aspect) * 0.5f + 0.5f, p.y / (p.z * t) * 0.5f + 0.5f, p.z);
        }

        /// <summary>Ray from the near plane through the viewport point (x, y; z ignored).</summary>
        public Ray ViewportPointToRay(Vector3 pos)
        {
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 d = transform.rotation * new Vector3((pos.x * 2f - 1f) * t * aspect, (pos.y * 2f - 1f) * t, 1f);
            return new Ray(transform.position + d * nearClipPlane, d);
        }
    }

    /// <summary>Geometry store: vertices, colours and per-submesh indices with their topology.</summary>
    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Color[] _colors = new Color[0];
        readonly List<(int[] indices, MeshTopology topology)> _subs = new List<(int[], MeshTopology)>();

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
        public Color[] colors => (Color[])_colors.Clone();

        /// <summary>One triangle submesh.</summary>
        public int[] triangles
        {
            set
            {
                _subs.Clear();
                SetSub(0, (int[])value.Clone(), MeshTopology.Triangles);
            }
        }

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void SetColors(List<Color> inColors) => _colors = inColors.ToArray();
        public void SetTriangles(List<int> triangles, int submesh) => SetSub(submesh, triangles.ToArray(), MeshTopology.Triangles);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles, submesh);
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh) => SetSub(submesh, indices.ToArray(), topology);
        /// <summary>A submesh never set (a new or cleared mesh) has no indices, as in Unity.</summary>
        public int[] GetIndices(int submesh) => submesh < _subs.Count ? (int[])_subs[submesh].indices.Clone() : new int[0];
        public MeshTopology GetTopology(int submesh) => _subs[submesh].topology;

        public void Clear(bool keepVertexLayout = true)
        {
            _vertices = new Vector3[0];
            _colors = new Color[0];
            _subs.Clear();
        }

        public void MarkDynamic() { }
        public void RecalculateBounds() { }

        void SetSub(int submesh, int[] indices, MeshTopology topology)
        {
            while (_subs.Count <= submesh) _subs.Add((new int[0], MeshTopology.Triangles));
            _subs[submesh] = (indices, topology);
        }
    }

    /// <summary>Shader asset; global shader floats are kept by property id.</summary>
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> _found = new Dictionary<string, Shader>();
        static readonly Dictionary<int, float> _globals = new Dictionary<int, float>();

        Shader() { }

        /// <summary>The one shader of that name (any name is found).</summary>
        public static Shader Find(string name)
        {
            if (!_found.TryGetValue(name, out Shader s) || !s) _found[name] = s = new Shader { _name = name };
            return s;
        }

        /// <summary>A stable id per name, the same for the whole process.</summary>
        public static int PropertyToID(string name)
        {
            if (!_ids.TryGetValue(name, out int id)) _ids[name] = id = _ids.Count + 1;
            return id;
        }

        public static void SetGlobalFloat(int nameID, float value) => _globals[nameID] = value;
        public static void SetGlobalFloat(string name, float value) => _globals[PropertyToID(name)] = value;
    }

    /// <summary>Shader plus property values by id.</summary>
    public class Material : Object
    {
        readonly Shader _shader;
        readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();

        public Material(Shader shader) { _shader = shader; }

        public Material(Material source)
        {
            _shader = source._shader;
            _name = source._name;
            renderQueue = source.renderQueue;
            _floats = new Dictionary<int, float>(source._floats);
            _textures = new Dictionary<int, Texture>(source._textures);
        }

        public int renderQueue { get; set; }

        /// <summary>True when the property was given a value.</summary>
        public bool HasProperty(string name)
        {
            int id = Shader.PropertyToID(name);
            return _floats.ContainsKey(id) || _textures.ContainsKey(id);
        }

        public float GetFloat(string name) => _floats.GetValueOrDefault(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => _floats[nameID] = value;
        public void SetFloat(string name, float value) => _floats[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => _textures[nameID] = value;
    }

    /// <summary>Per-renderer property overrides by id.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public void SetTexture(int nameID, Texture value) => _values[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => _values[nameID] = value;
    }

    /// <summary>Draws with a material (stored only).</summary>
    public class Renderer : Component
    {
        readonly Dictionary<int, object> _block = new Dictionary<int, object>();

        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }

        /// <summary>Copies the renderer's overrides into properties.</summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties._values.Clear();
            foreach (KeyValuePair<int, object> p in _block) properties._values[p.Key] = p.Value;
        }

        /// <summary>Replaces the renderer's overrides with those of properties.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block.Clear();
            foreach (KeyValuePair<int, object> p in properties._values) _block[p.Key] = p.Value;
        }
    }

    public sealed class MeshRenderer : Renderer { }

    /// <summary>Holds the mesh a MeshRenderer draws.</summary>
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Texture asset (stored only).</summary>
    public class Texture : Object
    {
        public FilterMode filterMode { get; set; }
    }

    /// <summary>Render target (stored only).</summary>
    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { }

        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public int antiAliasing { get; set; }

        public bool Create() => true;
        public void Release() { }
    }

    /// <summary>GPU copies (nothing is drawn).</summary>
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
    }

    /// <summary>Layer names: "Default" is 0, "Vectors" (the game's layer) 8, others undefined (-1).</summary>
    public struct LayerMask
    {
        public static int NameToLayer(string layerName) => layerName == "Default" ? 0 : layerName == "Vectors" ? 8 : -1;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0 }
}
