// Stand-in for the Unity engine: animation and audio components. Headless, they keep their state and
// play nothing; an audio source counts as playing for its clip's length.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Animator : Behaviour
    {
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();

        public AnimatorCullingMode cullingMode { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }
        public float speed { get; set; } = 1f;
        internal string State { get; private set; }

        /// FNV-1a over the UTF-16 code units: the same name always gives the same id.
        public static int StringToHash(string n)
        {
            var h = 2166136261u;
            foreach (var c in n) h = (h ^ c) * 16777619u;
            return (int)h;
        }

        /// A state exists when the controller has a clip of that name.
        public bool HasState(int layerIndex, int stateID)
        {
            if (runtimeAnimatorController == null) return false;
            foreach (var clip in runtimeAnimatorController.animationClips)
                if (StringToHash(clip.name) == stateID) return true;
            return false;
        }

        public void Play(string s, int layer, float t) => State = s;

        /// <summary>
        /// Only records the state name. The transition duration, layer and offsets are ignored,
        /// whereas Unity blends into the state over the given seconds.
        /// </summary>
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0, float normalizedTransitionTime = 0) =>
            State = stateName;

        public void SetFloat(int id, float v) => _floats[id] = v;
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; internal set; } = new AnimationClip[0];
    }

    public sealed class AnimationClip : Object
    {
        public Vector3 averageSpeed { get; internal set; }
    }

    public sealed class Animation : Behaviour, IEnumerable
    {
        private readonly List<AnimationState> _states = new List<AnimationState>();

        public bool playAutomatically { get; set; } = true;
        internal AnimationState Playing { get; private set; }

        public AnimationState this[string n] => _states.Find(s => s.name == n);
        public IEnumerator GetEnumerator() => _states.GetEnumerator();

        public bool Play(string n)
        {
            var s = this[n];
            if (s == null) return false;
            Playing = s;
            return true;
        }

        /// <summary>
        /// The fade length f is ignored and the state switches at once, whereas Unity's CrossFade
        /// blends in over f seconds.
        /// </summary>
        public void CrossFade(string n, float f) => Play(n);
    }

    public sealed class AnimationState
    {
        public string name { get; internal set; }
        public float length { get; internal set; }
        public float speed { get; set; } = 1f;
        public float time { get; set; }
    }

    public sealed class AudioSource : Behaviour
    {
        private bool _playing;
        private float _started;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;

        /// True from Play until the clip has run its length (at this pitch), or for ever when looping.
        public bool isPlaying =>
            _playing && clip != null && (loop || (Time.unscaledTime - _started) * Mathf.Abs(pitch) < clip.length);

        public void Play()
        {
            _playing = true;
            _started = Time.unscaledTime;
        }

        public void Stop() => _playing = false;

        public void PlayOneShot(AudioClip c, float v) { }
    }

    public sealed class AudioClip : Object
    {
        private float[] _data;

        public AudioClipLoadType loadType { get; private set; } = AudioClipLoadType.DecompressOnLoad;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        internal float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>
        /// The stream flag is ignored and every clip keeps its samples in memory. In Unity, stream
        /// set to true creates a streamed clip.
        /// </summary>
        public static AudioClip Create(string name, int len, int ch, int freq, bool stream) =>
            new AudioClip { name = name, samples = len, channels = ch, frequency = freq, _data = new float[len * ch] };

        public bool GetData(float[] d, int off)
        {
            var n = Math.Min(d.Length, _data.Length - off * channels);
            if (n < 0) return false;
            Array.Copy(_data, off * channels, d, 0, n);
            return true;
        }

        public bool SetData(float[] d, int off)
        {
            var n = Math.Min(d.Length, _data.Length - off * channels);
            if (n < 0) return false;
            Array.Copy(d, 0, _data, off * channels, n);
            return true;
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms }
    public enum AudioClipLoadType { DecompressOnLoad }
}
