// Stand-in for Unity's Animator: parameters by hash, current/next state set by Play and CrossFade, time advancing per frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AnimationClip : Object
    {
        // Host-set clip length in seconds (Unity reads it from the asset).
        public float length { get; set; } = 1f;
    }

    public class RuntimeAnimatorController : Object
    {
        // The host builds a controller from clips; each clip name is a state name on layer 0.
        public RuntimeAnimatorController(params AnimationClip[] clips) { animationClips = clips ?? new AnimationClip[0]; }
        public AnimationClip[] animationClips { get; }
    }

    public struct AnimatorClipInfo
    {
        internal AnimatorClipInfo(AnimationClip clip) { this.clip = clip; }
        public AnimationClip clip { get; }
    }

    public struct AnimatorStateInfo
    {
        internal AnimatorStateInfo(int hash, float normalizedTime, float length) { shortNameHash = hash; this.normalizedTime = normalizedTime; this.length = length; }
        public int shortNameHash { get; }
        public float normalizedTime { get; }
        public float length { get; }
        /// <summary>
        /// Only the short name hash is compared, so a layer-qualified name such as "Base Layer.Run"
        /// never matches here; Unity's IsName also accepts the full path.
        /// </summary>
        public bool IsName(string name) => Animator.StringToHash(name) == shortNameHash;
    }

    public class Animator : Behaviour, IEngineTick
    {
        struct State { public int hash; public float time, length; }

        Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        Dictionary<int, int> m_Ints = new Dictionary<int, int>();
        Dictionary<int, bool> m_Bools = new Dictionary<int, bool>();
        HashSet<int> m_Played = new HashSet<int>();
        RuntimeAnimatorController m_Controller;
        State m_Current = new State { length = 1f };
        State? m_Next;
        float m_TransitionLeft;

        public float speed { get; set; } = 1f;
        /// <summary>
        /// Always 1 here, with or without a controller; Unity reports the number of layers in the
        /// assigned controller.
        /// </summary>
        public int layerCount => 1;
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_Controller;
            set
            {
                m_Controller = value;
                m_Next = null;
                var clips = value?.animationClips;
                m_Current = MakeState(clips != null && clips.Length > 0 && clips[0] != null ? StringToHash(clips[0].name) : 0, 0f);
            }
        }

        // FNV-1a; any stable string hash serves, callers only compare hashes made here.
        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (char c in name ?? "") { h ^= c; h *= 16777619; }
            return (int)h;
        }

        public void SetFloat(int id, float value) => m_Floats[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => m_Floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetBool(int id, bool value) => m_Bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => m_Bools.TryGetValue(id, out var v) && v;
        public void SetInteger(int id, int value) => m_Ints[id] = value;
        // Triggers share the bool table, as in Unity; with no state machine nothing consumes them.
        public void SetTrigger(int id) => m_Bools[id] = true;
        public void ResetTrigger(int id) => m_Bools[id] = false;

        AnimationClip ClipFor(int hash)
        {
            if (m_Controller != null)
                foreach (var clip in m_Controller.animationClips)
                    if (clip != null && StringToHash(clip.name) == hash) return clip;
            return null;
        }

        State MakeState(int hash, float time)
        {
            var clip = ClipFor(hash);
            return new State { hash = hash, time = time, length = clip != null && clip.length > 0f ? clip.length : 1f };
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
        /// <summary>
        /// The layer argument is ignored, since every state sits on one layer here. Any hash
        /// becomes the current state, with length 1 when no clip has that name; Unity instead warns
        /// that the state could not be found and keeps the current one.
        /// </summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            m_Played.Add(stateNameHash);
            bool keep = float.IsNegativeInfinity(normalizedTime) && m_Next == null && m_Current.hash == stateNameHash;
            m_Next = null;
            if (keep) return;
            var s = MakeState(stateNameHash, 0f);
            s.time = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime * s.length;
            m_Current = s;
        }

        // During the fade the current state stays the source; the target is the next state until the fade ends.
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
        {
            int hash = StringToHash(stateName);
            m_Played.Add(hash);
            if (m_Next.HasValue && m_Next.Value.hash == hash) return;
            var s = MakeState(hash, fixedTimeOffset);
            if (fixedTransitionDuration <= 0f) { m_Current = s; m_Next = null; return; }
            m_Next = s;
            m_TransitionLeft = fixedTransitionDuration;
        }

        static AnimatorStateInfo Info(State s) => new AnimatorStateInfo(s.hash, s.time / s.length, s.length);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => Info(m_Current);
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => m_Next.HasValue ? Info(m_Next.Value) : default;
        public bool IsInTransition(int layerIndex) => m_Next.HasValue;
        /// <summary>
        /// Any hash once passed to Play or CrossFadeInFixedTime counts as a state here, even with
        /// no clip; Unity reports only states in the controller.
        /// </summary>
        public bool HasState(int layerIndex, int stateID) => m_Played.Contains(stateID) || ClipFor(stateID) != null;

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            var clip = ClipFor(m_Current.hash);
            return clip != null ? new[] { new AnimatorClipInfo(clip) } : new AnimatorClipInfo[0];
        }

        void IEngineTick.EngineTick()
        {
            float dt = Time.deltaTime * speed;
            m_Current.time += dt;
            if (!m_Next.HasValue) return;
            var next = m_Next.Value;
            next.time += dt;
            m_Next = next;
            if ((m_TransitionLeft -= dt) <= 0f) { m_Current = next; m_Next = null; }
        }

        protected internal override void OnAfterClone()
        {
            m_Floats = new Dictionary<int, float>(m_Floats);
            m_Ints = new Dictionary<int, int>(m_Ints);
            m_Bools = new Dictionary<int, bool>(m_Bools);
            m_Played = new HashSet<int>(m_Played);
            runtimeAnimatorController = m_Controller; // a clone starts in the default state
        }
    }
}
