// Stand-in for the Unity engine (not the engine): there is no renderer. Compute shaders, buffers,
// textures, draws and gizmos keep a record of what the scripts bind, dispatch and draw.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum MeshTopology { Points, Lines, Triangles }
    public enum RenderTextureFormat { ARGB32 }

    public sealed class ComputeShader : Object
    {
        readonly (string name, uint x, uint y, uint z)[] kernels;

        /// <summary>Uniforms, buffers and textures by name, as last set.</summary>
        public readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public readonly List<(int kernel, int x, int y, int z)> dispatches = new List<(int, int, int, int)>();

        public ComputeShader(string name, params (string name, uint x, uint y, uint z)[] kernels)
        {
            this.name = name;
            this.kernels = kernels;
        }

        public int FindKernel(string kernelName) => Array.FindIndex(kernels, k => k.name == kernelName);

        public void GetKernelThreadGroupSizes(int kernel, out uint x, out uint y, out uint z) =>
            (_, x, y, z) = kernels[kernel];

        /// <summary>
        /// The kernel argument is ignored: values are keyed by name alone, so a buffer or texture
        /// set for one kernel shows for every kernel in this stub, unlike Unity, which binds them
        /// per kernel.
        /// </summary>
        public void SetBuffer(int kernel, string n, ComputeBuffer buffer) => values[n] = buffer;
        public void SetTexture(int kernel, string n, Texture texture) => values[n] = texture;
        public void SetFloat(string n, float v) => values[n] = v;
        public void SetInt(string n, int v) => values[n] = v;
        public void SetVector(string n, Vector4 v) => values[n] = v;
        public void SetMatrix(string n, Matrix4x4 v) => values[n] = v;

        public void Dispatch(int kernel, int x, int y, int z)
        {
            if (kernel < 0 || kernel >= kernels.Length) throw new ArgumentException($"Kernel index {kernel} is invalid");
            dispatches.Add((kernel, x, y, z));
        }
    }

    /// <summary>GPU memory of count * stride bytes.</summary>
    public sealed class ComputeBuffer
    {
        byte[] bytes;

        public int count { get; }
        public int stride { get; }

        public ComputeBuffer(int count, int stride)
        {
            // Only count is checked in this stub; Unity also rejects a stride that is not a
            // multiple of 4.
            if (count <= 0) throw new ArgumentException("Attempting to create a zero length compute buffer", nameof(count));
            this.count = count;
            this.stride = stride;
            bytes = new byte[count * stride];
        }

        public bool IsValid() => bytes != null;
        public void Release() => bytes = null;

        public void SetData<T>(List<T> data) where T : struct => SetData(data.ToArray());

        public void SetData(Array data) => Copy(data, true);

        public void GetData(Array data) => Copy(data, false);

        void Copy(Array data, bool upload)
        {
            int size = Math.Min(bytes.Length, data.Length * Marshal.SizeOf(data.GetType().GetElementType()));
            GCHandle pin = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                if (upload) Marshal.Copy(pin.AddrOfPinnedObject(), bytes, 0, size);
                else Marshal.Copy(bytes, 0, pin.AddrOfPinnedObject(), size);
            }
            finally
            {
                pin.Free();
            }
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; }
        public virtual int height { get; }
        protected Texture(int width, int height) { this.width = width; this.height = height; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) : base(width, height) { }
    }

    public sealed class RenderTexture : Texture
    {
        bool created;
        public bool enableRandomWrite;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : base(width, height) { }
        public bool Create() => created = true;
        public void Release() => created = false;
        public bool IsCreated() => created;
    }

    /// <summary>One draw as recorded, with the property values it was given.</summary>
    public sealed class DrawCall
    {
        public string method;
        public Mesh mesh;
        public Material material;
        public MeshTopology topology;
        public int count;
        public Matrix4x4[] matrices;
        public Bounds bounds;
        public Dictionary<string, object> properties;
    }

    public static class Graphics
    {
        /// <summary>The draws of the current frame.</summary>
        public static readonly List<DrawCall> drawn = new List<DrawCall>();
        internal static Material activeMaterial;

        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, List<Matrix4x4> matrices, MaterialPropertyBlock properties)
        {
            if (matrices.Count > 1023) throw new ArgumentException("DrawMeshInstanced takes at most 1023 instances");
            // properties must not be null in this stub, because its values are copied; Unity's
            // DrawMeshInstanced accepts a null property block.
            drawn.Add(new DrawCall { method = nameof(DrawMeshInstanced), mesh = mesh, material = material, count = matrices.Count, matrices = matrices.ToArray(), properties = new Dictionary<string, object>(properties.values) });
        }

        public static void DrawMeshInstancedProcedural(Mesh mesh, int submeshIndex, Material material, Bounds bounds, int count) =>
            drawn.Add(new DrawCall { method = nameof(DrawMeshInstancedProcedural), mesh = mesh, material = material, bounds = bounds, count = count, properties = new Dictionary<string, object>(material.values) });

        /// <summary>
        /// The stub records instead of drawing: instanceCount is not kept, and the material is
        /// whatever activeMaterial holds.
        /// </summary>
        public static void DrawProceduralNow(MeshTopology topology, int vertexCount, int instanceCount) =>
            drawn.Add(new DrawCall { method = nameof(DrawProceduralNow), material = activeMaterial, topology = topology, count = vertexCount, properties = new Dictionary<string, object>(activeMaterial.values) });
    }

    public static class Gizmos
    {
        /// <summary>What the last gizmo pass drew, in world space.</summary>
        public static readonly List<(string shape, Color color, Vector3 a, Vector3 b, float radius)> drawn = new List<(string, Color, Vector3, Vector3, float)>();

        public static Color color = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;

        public static void DrawLine(Vector3 from, Vector3 to) =>
            drawn.Add(("line", color, matrix.MultiplyPoint3x4(from), matrix.MultiplyPoint3x4(to), 0f));

        public static void DrawWireSphere(Vector3 center, float radius) =>
            drawn.Add(("sphere", color, matrix.MultiplyPoint3x4(center), Vector3.zero, radius));

        /// <summary>
        /// Only the centre goes through Gizmos.matrix in this stub; size, like the sphere's radius,
        /// is kept unscaled and unrotated, whereas Unity applies the whole matrix to the shape.
        /// </summary>
        public static void DrawWireCube(Vector3 center, Vector3 size) =>
            drawn.Add(("cube", color, matrix.MultiplyPoint3x4(center), size, 0f));
    }
}
