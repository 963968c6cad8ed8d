// Stand-in for Unity's AnimationCurve/Keyframe (Hermite keys, clamped ends) and Gradient (linear keys).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        internal bool autoTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; autoTangent = false;
        }
    }

    public class AnimationCurve
    {
        readonly List<Keyframe> _keys = new List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys)
        {
            _keys.AddRange(keys);
            _keys.Sort((p, q) => p.time.CompareTo(q.time));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

        // A key added by time and value gets smooth tangents (slope between its neighbours), kept up to date.
        public int AddKey(float time, float value)
        {
            int i = 0;
            while (i < _keys.Count && _keys[i].time < time) i++;
            if (i < _keys.Count && _keys[i].time == time) return -1;
            _keys.Insert(i, new Keyframe(time, value) { autoTangent = true });
            for (int k = 0; k < _keys.Count; k++)
            {
                if (!_keys[k].autoTangent) continue;
                Keyframe a = _keys[Math.Max(0, k - 1)], b = _keys[Math.Min(_keys.Count - 1, k + 1)];
                float slope = b.time > a.time ? (b.value - a.value) / (b.time - a.time) : 0f;
                Keyframe key = _keys[k];
                key.inTangent = key.outTangent = slope;
                _keys[k] = key;
            }
            return i;
        }

        public float Evaluate(float time)
        {
            int n = _keys.Count;
            if (n == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            if (time >= _keys[n - 1].time) return _keys[n - 1].value;
            int i = 1;
            while (_keys[i].time < time) i++;
            Keyframe k0 = _keys[i - 1], k1 = _keys[i];
            if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent)) return k0.value;
            float dt = k1.time - k0.time, s = (time - k0.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * k0.value + (s3 - 2f * s2 + s) * k0.outTangent * dt
                 + (-2f * s3 + 3f * s2) * k1.value + (s3 - s2) * k1.inTangent * dt;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        GradientColorKey[] _colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] _alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            _colorKeys = (GradientColorKey[])colorKeys.Clone();
            _alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
            Array.Sort(_colorKeys, (p, q) => p.time.CompareTo(q.time));
            Array.Sort(_alphaKeys, (p, q) => p.time.CompareTo(q.time));
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            int n = _colorKeys.Length;
            if (n > 0)
            {
                int i = 0;
                while (i < n && _colorKeys[i].time < time) i++;
                if (i == 0) c = _colorKeys[0].color;
                else if (i == n) c = _colorKeys[n - 1].color;
                else
                {
                    GradientColorKey p = _colorKeys[i - 1], q = _colorKeys[i];
                    c = Color.Lerp(p.color, q.color, q.time > p.time ? (time - p.time) / (q.time - p.time) : 1f);
                }
            }
            float a = 1f;
            n = _alphaKeys.Length;
            if (n > 0)
            {
                int i = 0;
                while (i < n && _alphaKeys[i].time < time) i++;
                if (i == 0) a = _alphaKeys[0].alpha;
                else if (i == n) a = _alphaKeys[n - 1].alpha;
                else
                {
                    GradientAlphaKey p = _alphaKeys[i - 1], q = _alphaKeys[i];
                    a = Mathf.Lerp(p.alpha, q.alpha, q.time > p.time ? (time - p.time) / (q.time - p.time) : 1f);
                }
            }
            c.a = a;
            return c;
        }
    }
}
