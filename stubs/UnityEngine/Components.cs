// Stand-in for the Unity engine's plain components (Animator, renderers, Camera, audio),
// written from the plug-in's calls. They hold state; nothing is drawn or heard.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        public float speed { get; set; } = 1f;

        T Get<T>(string n) => parameters.TryGetValue(n, out var v) && v is T t ? t : default;
        public void SetFloat(string name, float value) => parameters[name] = value;
        public float GetFloat(string name) => Get<float>(name);
        public void SetBool(string name, bool value) => parameters[name] = value;
        public bool GetBool(string name) => Get<bool>(name);
        public void SetInteger(string name, int value) => parameters[name] = value;
        public int GetInteger(string name) => Get<int>(name);
        /// <summary>
        /// A trigger stays true here until ResetTrigger, while Unity also clears it by itself once
        /// a transition uses it.
        /// </summary>
        public void SetTrigger(string name) => parameters[name] = true;
        public void ResetTrigger(string name) => parameters[name] = false;
        /// <summary>
        /// This does nothing here, while Unity switches the animator to the named state.
        /// </summary>
        public void Play(string stateName) { }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        // Not in Unity: the local size of the drawn shape, used when the object has no collider.
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>
        /// Unity takes renderer bounds from the drawn mesh, never from a collider as this stub
        /// does.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                var c = GetComponent<Collider>();
                if (c != null) return c.bounds;
                return new Bounds(transform.position, Vector3.Scale(size, transform.lossyScale));
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class Camera : Behaviour
    {
        internal static Camera cachedMain;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;

        public static Camera main
        {
            get
            {
                if (!IsMain(cachedMain))
                {
                    cachedMain = null;
                    foreach (var o in World.Find(typeof(Camera), false))
                        if (IsMain((Camera)o)) { cachedMain = (Camera)o; break; }
                }
                return cachedMain;
            }
        }
        static bool IsMain(Camera c) => c != null && c.isActiveAndEnabled && c.CompareTag("MainCamera");
    }

    public class AudioClip : Object
    {
        public float length { get; set; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        /// <summary>
        /// This stays true until Stop or Pause, while Unity turns it false when a clip that does
        /// not loop ends.
        /// </summary>
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void Pause() => isPlaying = false;
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }
    }

    public class AudioListener : Behaviour { }
}
