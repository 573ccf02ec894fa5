// Stand-in for Unity's animation and audio (Animator, clips, controllers, Playables, AudioSource,
// AudioClip, AudioMixerGroup), written from what the mod calls. Nothing animates or sounds: they
// keep what is set on them; a playing graph's clips move on with game time.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Animations;
using UnityEngine.Audio;

namespace UnityEngine
{
    public class Motion : Object { }

    public sealed class AnimationClip : Motion
    {
        public float length;
    }

    /// <summary>The world builder fills animationClips.</summary>
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips = new AnimationClip[0];
    }

    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    /// <summary>
    /// Keeps its parameters by hash (a trigger is a bool that stays set). Each frame,
    /// between Update and LateUpdate, it writes its bodies' bones back to their first pose, as an
    /// evaluated clip would: what LateUpdate adds to a bone lasts one frame.
    /// </summary>
    public sealed class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public float speed = 1f;
        public bool logWarnings = true;
        public bool fireEvents = true;
        public AnimatorUpdateMode updateMode;
        public AnimatorCullingMode cullingMode;
        private readonly Dictionary<int, float> flottants = new Dictionary<int, float>();
        private readonly Dictionary<int, bool> booleens = new Dictionary<int, bool>();
        internal readonly List<AnimationPlayableOutput> sorties = new List<AnimationPlayableOutput>();

        /// <summary>For the host: the playable outputs of live graphs that play on this animator.</summary>
        public AnimationPlayableOutput[] Sorties { get { return sorties.Where(s => s.IsOutputValid()).ToArray(); } }

        /// <summary>32-bit FNV-1a of the name: stable across runs.</summary>
        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (char c in name) h = (h ^ c) * 16777619;
            return (int)h;
        }

        public void SetFloat(string name, float value) { flottants[StringToHash(name)] = value; }
        public void SetFloat(int id, float value) { flottants[id] = value; }
        public float GetFloat(string name) { return GetFloat(StringToHash(name)); }
        public float GetFloat(int id) { return flottants.TryGetValue(id, out float v) ? v : 0f; }
        public void SetBool(string name, bool value) { booleens[StringToHash(name)] = value; }
        public void SetBool(int id, bool value) { booleens[id] = value; }
        public bool GetBool(string name) { return GetBool(StringToHash(name)); }
        public bool GetBool(int id) { return booleens.TryGetValue(id, out bool v) && v; }
        public void SetTrigger(string name) { SetBool(name, true); }
        public void SetTrigger(int id) { SetBool(id, true); }

        private Dictionary<Transform, Quaternion> pose;
        internal void Evaluer()
        {
            if (pose == null) pose = GetComponentsInChildren<SkinnedMeshRenderer>(true).SelectMany(r => r.bones).Where(b => b != null).Distinct().ToDictionary(b => b, b => b.localRotation);
            foreach (KeyValuePair<Transform, Quaternion> os in pose) if (os.Key) os.Key.localRotation = os.Value;
        }
    }

    public sealed class AudioClip : Object
    {
        private float[] donnees = new float[0];
        private AudioClip() { }
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }

        /// <summary>
        /// The stream flag is ignored here, and every clip holds all of its lengthSamples ×
        /// channels samples at once; in Unity a streamed clip is not built this way.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                donnees = new float[lengthSamples * channels]
            };
        }
        /// <summary>
        /// This stub always returns true, while Unity's return value reports whether the data was
        /// set.
        /// </summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            int debut = offsetSamples * channels;
            Array.Copy(data, 0, donnees, debut, Math.Min(data.Length, donnees.Length - debut));
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    /// <summary>Plays from Play until Stop or until its clip, at its pitch, has run out in game time.</summary>
    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public AudioMixerGroup outputAudioMixerGroup;
        public float volume = 1f;
        public float pitch = 1f;
        public float spatialBlend;
        public bool playOnAwake = true;
        public AudioRolloffMode rolloffMode;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public float dopplerLevel = 1f;
        private bool joue;
        private float debut;

        public bool isPlaying
        {
            // Play time is counted with Time.time, so it follows Time.timeScale; in Unity an
            // AudioSource plays on the audio clock and is not slowed or paused by timeScale.
            get { return joue && isActiveAndEnabled && clip != null && Time.time - debut < clip.length / Mathf.Max(Mathf.Abs(pitch), 1e-3f); }
        }
        public void Play() { joue = true; debut = Time.time; }
        public void Stop() { joue = false; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    /// <summary>
    /// A graph and what it holds. While it plays (not Manual), its clips' time moves on by the
    /// clock (game time for GameTime) times their speed, reckoned when read.
    /// </summary>
    public struct PlayableGraph
    {
        internal sealed class Graphe
        {
            internal string nom;
            internal bool joue, detruit;
            internal DirectorUpdateMode mode = DirectorUpdateMode.GameTime;
            internal readonly List<AnimationClipPlayable.Jouable> jouables = new List<AnimationClipPlayable.Jouable>();
            /// <summary>
            /// DSPClock falls through to Time.unscaledTime here, whereas Unity drives a DSPClock
            /// graph from the audio DSP clock.
            /// </summary>
            internal double Horloge() { return mode == DirectorUpdateMode.GameTime ? Time.time : Time.unscaledTime; }
            internal bool Avance() { return joue && !detruit && mode != DirectorUpdateMode.Manual; }
        }

        internal Graphe g;

        public static PlayableGraph Create(string name) { return new PlayableGraph { g = new Graphe { nom = name } }; }
        public bool IsValid() { return g != null && !g.detruit; }
        public void SetTimeUpdateMode(DirectorUpdateMode value) { foreach (var j in g.jouables) j.Caler(); g.mode = value; }
        public void Play() { foreach (var j in g.jouables) j.Caler(); g.joue = true; }
        public void Destroy() { g.detruit = true; }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    /// <summary>Which playable plays on an animator, and at what weight.</summary>
    public struct AnimationPlayableOutput
    {
        private sealed class Sortie
        {
            internal PlayableGraph graphe;
            internal Animator cible;
            internal AnimationClipPlayable source;
            internal float poids = 1f;
        }

        private Sortie s;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            AnimationPlayableOutput o = new AnimationPlayableOutput { s = new Sortie { graphe = graph, cible = target } };
            target?.sorties.Add(o);
            return o;
        }
        public bool IsOutputValid() { return s != null && s.graphe.IsValid(); }
        public void SetSourcePlayable(AnimationClipPlayable value) { s.source = value; }
        public AnimationClipPlayable GetSourcePlayable() { return s.source; }
        public void SetWeight(float value) { s.poids = value; }
    }

    public struct AnimationClipPlayable
    {
        internal sealed class Jouable
        {
            internal PlayableGraph.Graphe graphe;
            internal AnimationClip clip;
            internal double temps, vitesse = 1, depuis;
            internal bool piedsIK = true;
            internal double Temps() { return temps + (graphe.Avance() ? (graphe.Horloge() - depuis) * vitesse : 0); }
            internal void Caler() { temps = Temps(); depuis = graphe.Horloge(); }
        }

        private Jouable j;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            Jouable n = new Jouable { graphe = graph.g, clip = clip };
            n.depuis = graph.g.Horloge();
            graph.g.jouables.Add(n);
            return new AnimationClipPlayable { j = n };
        }
        public bool IsValid() { return j != null && !j.graphe.detruit; }
        public AnimationClip GetAnimationClip() { return j.clip; }
        public void SetApplyFootIK(bool value) { j.piedsIK = value; }
        public void SetSpeed(double value) { j.Caler(); j.vitesse = value; }
        public double GetSpeed() { return j.vitesse; }
        public void SetTime(double value) { j.temps = value; j.depuis = j.graphe.Horloge(); }
        public double GetTime() { return j.Temps(); }
    }
}
