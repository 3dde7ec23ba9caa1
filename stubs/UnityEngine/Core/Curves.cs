// Stand-in for the game engine's AnimationCurve/Keyframe/Gradient (UnityEngine): Hermite curve and keyed gradient evaluation; see README.
using System;
using System.Linq;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    [Serializable]
    public class AnimationCurve
    {
        Keyframe[] m_Keys;
        public AnimationCurve() { m_Keys = Array.Empty<Keyframe>(); }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys { get => (Keyframe[])m_Keys.Clone(); set => m_Keys = (value ?? Array.Empty<Keyframe>()).OrderBy(k => k.time).ToArray(); }
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => new(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));

        // Cubic Hermite between neighbouring keys; clamped outside the key range.
        public float Evaluate(float time)
        {
            var k = m_Keys;
            if (k.Length == 0) return 0f;
            // This stub always clamps to the end values outside the keys. Unity's AnimationCurve
            // also honours its preWrapMode and postWrapMode settings (loop, ping-pong), which this
            // stub does not model.
            if (time <= k[0].time) return k[0].value;
            if (time >= k[k.Length - 1].time) return k[k.Length - 1].value;
            int i = 0;
            while (i < k.Length - 2 && time > k[i + 1].time) i++;
            Keyframe a = k[i], b = k[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
            float h00 = 2f * t3 - 3f * t2 + 1f, h10 = t3 - 2f * t2 + t, h01 = -2f * t3 + 3f * t2, h11 = t3 - t2;
            return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
        }
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        GradientColorKey[] m_Colors = { new(Color.white, 0f), new(Color.white, 1f) };
        GradientAlphaKey[] m_Alphas = { new(1f, 0f), new(1f, 1f) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_Colors = colorKeys.OrderBy(k => k.time).ToArray();
            m_Alphas = alphaKeys.OrderBy(k => k.time).ToArray();
        }
        public Color Evaluate(float time)
        {
            Color c = Color.white;
            if (m_Colors.Length > 0)
            {
                int i = 0;
                while (i < m_Colors.Length - 1 && time > m_Colors[i + 1].time) i++;
                var a = m_Colors[i]; var b = m_Colors[Math.Min(i + 1, m_Colors.Length - 1)];
                // Colours and alphas are always blended linearly between keys here. Unity's
                // Gradient also has a fixed mode, where each key's value holds until the next key;
                // this stub does not model it.
                c = b.time > a.time ? Color.Lerp(a.color, b.color, (time - a.time) / (b.time - a.time)) : (time < a.time ? a.color : b.color);
            }
            float alpha = 1f;
            if (m_Alphas.Length > 0)
            {
                int i = 0;
                while (i < m_Alphas.Length - 1 && time > m_Alphas[i + 1].time) i++;
                var a = m_Alphas[i]; var b = m_Alphas[Math.Min(i + 1, m_Alphas.Length - 1)];
                alpha = b.time > a.time ? Mathf.Lerp(a.alpha, b.alpha, (time - a.time) / (b.time - a.time)) : (time < a.time ? a.alpha : b.alpha);
            }
            c.a = alpha;
            return c;
        }
    }
}
