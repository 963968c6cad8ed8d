// Stand-in for Unity's Visual Effect Graph: VisualEffect keeps its exposed properties and a playing flag.
using System;
using System.Collections.Generic;

namespace UnityEngine.VFX
{
    public class VisualEffect : Behaviour
    {
        Dictionary<(Type, string), object> m_Properties = new Dictionary<(Type, string), object>();

        // Stand-in state for tests: an effect plays from the start until Stop, like the default OnPlay event.
        public bool isPlaying { get; private set; } = true;

        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;

        // An exposed property is one that has been set (the scene or a test exposes it by setting it).
        bool Has<T>(string name) => m_Properties.ContainsKey((typeof(T), name));
        void Set<T>(string name, T v) => m_Properties[(typeof(T), name)] = v;

        public bool HasBool(string name) => Has<bool>(name);
        public void SetBool(string name, bool b) => Set(name, b);
        public bool HasFloat(string name) => Has<float>(name);
        public void SetFloat(string name, float f) => Set(name, f);
        public bool HasVector3(string name) => Has<Vector3>(name);
        public void SetVector3(string name, Vector3 v) => Set(name, v);
        public bool HasMesh(string name) => Has<Mesh>(name);
        public void SetMesh(string name, Mesh m) => Set(name, m);

        protected internal override void OnAfterClone()
        {
            base.OnAfterClone();
            m_Properties = new Dictionary<(Type, string), object>(m_Properties);
        }
    }
}

namespace UnityEngine.VFX.Utility
{
    public class VFXPropertyBinder : MonoBehaviour { }
}
