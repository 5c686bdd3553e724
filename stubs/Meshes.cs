// Stand-in for the Unity engine (not the engine): meshes, mesh filters, renderers, materials and
// the camera's projection.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        Vector3[] norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        Color[] cols = new Color[0];
        List<int[]> subMeshes = new List<int[]> { new int[0] };
        List<(string name, float weight, Vector3[] vertices, Vector3[] normals)> shapes = new List<(string, float, Vector3[], Vector3[])>();
        Bounds box;

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = (Color[])value.Clone(); }
        public Rendering.IndexFormat indexFormat = Rendering.IndexFormat.UInt16;
        public int vertexCount => verts.Length;
        public Bounds bounds => box;
        public int blendShapeCount => shapes.Count;

        /// <summary>Every submesh's triangles, one after the other.</summary>
        public int[] triangles
        {
            get => subMeshes.SelectMany(s => s).ToArray();
            set
            {
                subMeshes = new List<int[]> { new int[0] };
                SetTriangles(value, 0);
            }
        }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count > value) subMeshes.RemoveAt(subMeshes.Count - 1);
                while (subMeshes.Count < value) subMeshes.Add(new int[0]);
            }
        }

        public int[] GetTriangles(int submesh) => (int[])subMeshes[submesh].Clone();
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh);

        public void SetTriangles(int[] tris, int submesh)
        {
            // As in the engine, indices past the vertices are refused.
            if (tris.Any(i => i < 0 || i >= verts.Length))
            {
                Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                return;
            }
            if (indexFormat == Rendering.IndexFormat.UInt16 && tris.Any(i => i > ushort.MaxValue))
            {
                Debug.LogError("Failed setting triangles. 16-bit indices reach no vertex past 65535.");
                return;
            }
            subMeshes[submesh] = (int[])tris.Clone();
            RecalculateBounds();
        }

        public void SetVertices(List<Vector3> v) => verts = v.ToArray();
        public void SetNormals(List<Vector3> n) => norms = n.ToArray();
        /// <summary>
        /// The channel argument is ignored, so every call replaces the one UV set, unlike Unity,
        /// which writes the UVs into the channel given.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> u) => uvs = u.ToArray();

        public void RecalculateBounds() => box = Bounds.FromPoints(verts);

        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            int[] tris = triangles;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 face = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
                n[tris[i]] += face;
                n[tris[i + 1]] += face;
                n[tris[i + 2]] += face;
            }
            norms = n.Select(v => v.normalized).ToArray();
        }

        /// <summary>
        /// Each call adds a new blend shape and drops deltaTangents, whereas Unity adds a further
        /// frame to an existing shape of the same name and keeps the tangent deltas.
        /// </summary>
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents) =>
            shapes.Add((shapeName, frameWeight, (Vector3[])deltaVertices.Clone(), deltaNormals == null ? null : (Vector3[])deltaNormals.Clone()));

        internal Mesh Copy()
        {
            var m = (Mesh)MemberwiseClone();
            m.subMeshes = subMeshes.ToList();
            m.shapes = shapes.ToList();
            return m;
        }

        // Writes this mesh into target with each blend shape applied at weight / frame weight.
        internal void BakeInto(Mesh target, Func<int, float> weight)
        {
            Vector3[] v = vertices, n = normals;
            for (int s = 0; s < shapes.Count; s++)
            {
                // Each shape is applied linearly as its weight over its single frame weight, and
                // no bones deform the mesh, whereas Unity's BakeMesh also skins the vertices by
                // the renderer's bones.
                float k = weight(s) / shapes[s].weight;
                if (k == 0f) continue;
                for (int i = 0; i < v.Length; i++)
                {
                    v[i] += shapes[s].vertices[i] * k;
                    if (shapes[s].normals != null && i < n.Length) n[i] += shapes[s].normals[i] * k;
                }
            }
            target.verts = v;
            target.norms = n;
            target.uvs = uvs;
            target.cols = cols;
            target.subMeshes = subMeshes.ToList();
            target.RecalculateBounds();
        }

        internal static Mesh Quad()
        {
            var m = new Mesh { name = "Quad" };
            m.verts = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
            m.uvs = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            m.triangles = new[] { 0, 3, 1, 3, 0, 2 };
            m.RecalculateNormals();
            return m;
        }

        internal static Mesh Cube()
        {
            var m = new Mesh { name = "Cube" };
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            foreach (Vector3 n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, -Vector3.forward })
            {
                // Two axes across the face, so that each face is a quad of its own.
                Vector3 a = new Vector3(n.y, n.z, n.x), b = Vector3.Cross(n, a);
                int s = v.Count;
                v.Add((n - a - b) * 0.5f); v.Add((n + a - b) * 0.5f); v.Add((n + a + b) * 0.5f); v.Add((n - a + b) * 0.5f);
                uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(1, 0)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(0, 1));
                t.AddRange(new[] { s, s + 2, s + 1, s, s + 3, s + 2 });
            }
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            return m;
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh shared;
        bool ownsMesh;

        public Mesh sharedMesh { get => shared; set { shared = value; ownsMesh = false; } }

        /// <summary>On first read the filter gets its own copy of the shared mesh.</summary>
        public Mesh mesh
        {
            get
            {
                if (!ownsMesh && shared != null)
                {
                    string n = shared.name;
                    shared = Instantiate(shared);
                    shared.name = n + " Instance";
                    ownsMesh = true;
                }
                return shared;
            }
            set { shared = value; ownsMesh = true; }
        }
    }

    public abstract class Renderer : Component
    {
        Material[] mats = new Material[0];
        bool instanced;

        public Material sharedMaterial { get => mats.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        public Material material { get => materials.FirstOrDefault(); set => sharedMaterial = value; }

        public Material[] sharedMaterials
        {
            get => (Material[])mats.Clone();
            set { mats = (Material[])value.Clone(); instanced = false; }
        }

        /// <summary>The first read replaces the shared materials with copies of this renderer's own.</summary>
        public Material[] materials
        {
            get
            {
                if (!instanced)
                {
                    mats = mats.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                    instanced = true;
                }
                return (Material[])mats.Clone();
            }
            set => sharedMaterials = value;
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        readonly Dictionary<int, float> weights = new Dictionary<int, float>();

        public Mesh sharedMesh;

        public Bounds localBounds => sharedMesh != null ? sharedMesh.bounds : default;

        public float GetBlendShapeWeight(int index) => weights.TryGetValue(index, out float w) ? w : 0f;

        public void SetBlendShapeWeight(int index, float value)
        {
            if (sharedMesh == null || index < 0 || index >= sharedMesh.blendShapeCount)
            {
                Debug.LogError($"SetBlendShapeWeight: blend shape index {index} out of range");
                return;
            }
            weights[index] = value;
        }

        /// <summary>Writes the current pose, blend shapes applied, into mesh.</summary>
        public void BakeMesh(Mesh mesh) => sharedMesh.BakeInto(mesh, GetBlendShapeWeight);
    }

    public class Material : Object
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public bool enableInstancing;

        public Material(string name) { this.name = name; }

        public Material(Material source)
        {
            name = source.name;
            enableInstancing = source.enableInstancing;
            values = new Dictionary<string, object>(source.values);
        }

        public void SetFloat(string n, float v) => values[n] = v;
        public void SetInt(string n, int v) => values[n] = v;
        public void SetColor(string n, Color v) => values[n] = v;
        public void SetVector(string n, Vector4 v) => values[n] = v;
        public void SetMatrix(string n, Matrix4x4 v) => values[n] = v;
        public void SetBuffer(string n, ComputeBuffer v) => values[n] = v;
        public void SetTexture(string n, Texture v) => values[n] = v;

        public float GetFloat(string n) => Get<float>(n);
        public Color GetColor(string n) => Get<Color>(n);
        public Vector4 GetVector(string n) => Get<Vector4>(n);
        public Matrix4x4 GetMatrix(string n) => Get<Matrix4x4>(n);
        public Texture GetTexture(string n) => Get<Texture>(n);
        public ComputeBuffer GetBuffer(string n) => Get<ComputeBuffer>(n);
        /// <summary>
        /// True only for names already set on this material, unlike Unity, which answers from the
        /// properties of the material's shader.
        /// </summary>
        public bool HasProperty(string n) => values.ContainsKey(n);

        T Get<T>(string n) => values.TryGetValue(n, out object v) ? (T)v : default;

        /// <summary>Makes this material the one that the next DrawProceduralNow uses.</summary>
        public bool SetPass(int pass)
        {
            // The pass index is ignored and the result is always true, unlike Unity, which returns
            // false when the pass cannot be used.
            Graphics.activeMaterial = this;
            return true;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void Clear() => values.Clear();
        public void SetFloatArray(string n, float[] v) => values[n] = (float[])v.Clone();
        public void SetInt(string n, int v) => values[n] = v;
    }

    /// <summary>A perspective camera that looks along its +Z.</summary>
    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        // The screen size in pixels, set by the host.
        public int pixelWidth = 1920;
        public int pixelHeight = 1080;

        public float aspect => (float)pixelWidth / pixelHeight;

        public static Camera main =>
            FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");

        public static Camera current { get; internal set; }

        float TanHalfFov => Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);

        /// <summary>x and y run 0..1 across the view; z is the distance along the camera's forward.</summary>
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            return new Vector3(
                0.5f + 0.5f * local.x / (local.z * TanHalfFov * aspect),
                0.5f + 0.5f * local.y / (local.z * TanHalfFov),
                local.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            var local = new Vector3((v.x - 0.5f) * 2f * v.z * TanHalfFov * aspect, (v.y - 0.5f) * 2f * v.z * TanHalfFov, v.z);
            return transform.position + transform.rotation * local;
        }

        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);

        // Camera space looks along -Z, so the camera's Z axis is flipped.
        public Matrix4x4 cameraToWorldMatrix => Matrix4x4.TRS(transform.position, transform.rotation, new Vector3(1f, 1f, -1f));
    }
}
