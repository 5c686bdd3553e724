// Stand-in for the Unity engine (not the engine): particles, additive scene loads and the
// render pipeline's volume with its depth-of-field override.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class ParticleSystem : Component
    {
        public struct Particle
        {
            public Vector3 position;
        }

        /// <summary>Its settings act on the system it came from.</summary>
        public struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public int maxParticles { get => system.maxCount; set => system.maxCount = value; }
            public float gravityModifier { get => system.gravity; set => system.gravity = value; }
        }

        int maxCount = 1000;
        float gravity = 1f;
        Particle[] alive = new Particle[0];

        public MainModule main => new MainModule(this);

        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(alive.Length, particles.Length);
            Array.Copy(alive, particles, n);
            return n;
        }

        /// <summary>The host places the particles; the system keeps at most maxParticles.</summary>
        public void SetParticles(Particle[] particles, int size) => alive = particles.Take(Math.Min(size, maxCount)).ToArray();
    }

    public class AsyncOperation : YieldInstruction
    {
        public float progress { get; internal set; }
        public bool allowSceneActivation = true;
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Additive }

    public struct Scene
    {
        public string name;
        public bool isLoaded;
        internal bool valid;
        public bool IsValid() => valid;
    }

    /// <summary>The loaded scenes are empty; a load rises over the frames and holds at 0.9 until activation is allowed.</summary>
    public static class SceneManager
    {
        static readonly Dictionary<string, AsyncOperation> loading = new Dictionary<string, AsyncOperation>();
        static readonly HashSet<string> loaded = new HashSet<string>();

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            loading[sceneName] = op;
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            loading.Remove(sceneName);
            loaded.Remove(sceneName);
            return new AsyncOperation { progress = 1f };
        }

        public static Scene GetSceneByName(string sceneName) =>
            new Scene { name = sceneName, isLoaded = loaded.Contains(sceneName), valid = loaded.Contains(sceneName) || loading.ContainsKey(sceneName) };

        internal static void Advance()
        {
            foreach (var pair in loading.ToArray())
            {
                AsyncOperation op = pair.Value;
                op.progress = Math.Min(op.progress + 0.3f, op.allowSceneActivation ? 1f : 0.9f);
                if (op.progress < 1f) continue;
                loading.Remove(pair.Key);
                loaded.Add(pair.Key);
            }
        }

        internal static void Clear()
        {
            loading.Clear();
            loaded.Clear();
        }
    }
}

namespace UnityEngine.Rendering
{
    public class VolumeComponent
    {
        public bool active = true;
    }

    public enum IndexFormat { UInt16, UInt32 }

    /// <summary>A value acts on the effect only while its override is on.</summary>
    public class VolumeParameter<T>
    {
        public T value;
        public bool overrideState;

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public sealed class MinFloatParameter : VolumeParameter<float>
    {
        /// <summary>
        /// The min argument is ignored, so value is never clamped here; the render pipeline's
        /// MinFloatParameter keeps its value at or above min.
        /// </summary>
        public MinFloatParameter(float value, float min) { this.value = value; }
    }

    public sealed class VolumeProfile
    {
        readonly List<VolumeComponent> components = new List<VolumeComponent>();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }

        /// <summary>
        /// The overrides argument is ignored, so the new component's parameters keep overrideState
        /// false; in the render pipeline, Add sets the overrideState of every parameter of the new
        /// component to this argument.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            if (TryGet<T>(out _)) throw new InvalidOperationException($"Component already exists in the volume: {typeof(T).Name}");
            var c = new T();
            components.Add(c);
            return c;
        }
    }

    public class Volume : MonoBehaviour
    {
        public VolumeProfile profile = new VolumeProfile();
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum DepthOfFieldMode { Off, Gaussian, Bokeh }

    public sealed class DepthOfFieldModeParameter : UnityEngine.Rendering.VolumeParameter<DepthOfFieldMode> { }

    public sealed class DepthOfField : VolumeComponent
    {
        public DepthOfFieldModeParameter mode = new DepthOfFieldModeParameter();
        public MinFloatParameter focusDistance = new MinFloatParameter(10f, 0.1f);
    }
}
