// Stand-in for the Unity engine, not the engine: components that only keep the state the scripts
// set and read. Nothing is drawn and no sound is played.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A named blank placeholder for a sound file.</summary>
    public class AudioClip : Object { }

    public class Texture2D : Object { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public bool playOnAwake = true;
        public float volume = 1f;
        public float spatialBlend;
        public bool isPlaying { get; private set; }

        /// <summary>
        /// isPlaying stays true until Stop even without loop, while in Unity it turns false when
        /// the clip ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        /// <summary>
        /// Ignores both arguments here; Unity plays the shot once.
        /// </summary>
        public void PlayOneShot(AudioClip shot, float volumeScale) { }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
    }

    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
        public RigidbodyInterpolation interpolation;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        [SerializeField] private List<Vector3> points = new List<Vector3>();
        public float startWidth = 1f, endWidth = 1f;

        public int positionCount
        {
            get => points.Count;
            set { while (points.Count > value) points.RemoveAt(points.Count - 1); while (points.Count < value) points.Add(Vector3.zero); }
        }
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < positions.Length && i < points.Count; i++) points[i] = positions[i]; }
        public Vector3 GetPosition(int index) => points[index];
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        private MinMaxGradient startColor;

        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public MainModule main => new MainModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public MinMaxGradient startColor { get => system.startColor; set => system.startColor = value; }
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; }
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }
}
