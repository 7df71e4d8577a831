using UnityEngine;

namespace SpearCombo
{
    /// <summary>
    /// Offset path of the toss: height (H), side (S) and back (B) per clip time (T).
    /// </summary>
    internal static class TossPath
    {
        /// <summary>
        /// Evenly spaced at about 1/30 s. Sample treats the points as evenly spaced in u, so the
        /// spacing must stay uniform.
        /// </summary>
        private static readonly float[] T = {
            0.2f, 0.2333f, 0.2667f, 0.3f, 0.3333f, 0.3667f, 0.4f, 0.4333f,
            0.4667f, 0.5f, 0.5333f, 0.5667f, 0.6f, 0.6333f, 0.6667f, 0.7f
        };

        private static readonly float[] H = {
            -0.0027f, 0.2007f, 0.4903f, 0.7951f, 1.1482f, 1.4101f, 1.4864f, 1.4592f,
            1.4082f, 1.3153f, 1.2159f, 1.126f, 1.0411f, 0.978f, 0.9346f, 0.9074f
        };

        private static readonly float[] S = {
            0.0062f, 0.016f, 0.0298f, 0.0421f, 0.0516f, 0.0709f, 0.1138f, 0.1637f,
            0.1924f, 0.2031f, 0.2042f, 0.1988f, 0.1846f, 0.1579f, 0.1153f, 0.0824f
        };

        /// <summary>
        /// Must hold as many entries as T, because Sample indexes it with T's indices.
        /// </summary>
        private static readonly float[] B = new float[16];

        internal static int Count { get { return T.Length; } }

        /// <summary>0..1 over the whole toss: 0 at the start, 1 at the end.</summary>
        internal static float U(float t)
        {
            float start = T[0], end = T[T.Length - 1];
            // Example: t=0.45 gives (0.45-0.2)/0.5 = 0.5.
            return end > start ? Mathf.Clamp01((t - start) / (end - start)) : 0f;
        }

        /// <summary>Catmull-Rom over the captured points.</summary>
        internal static Vector3 Sample(float u)
        {
            return Sample(H, S, B, u);
        }

        /// <summary>Catmull-Rom over the given points; S and B must hold as many entries as H.</summary>
        internal static Vector3 Sample(float[] H, float[] S, float[] B, float u)
        {
            int n = H.Length;
            if (n == 0) return Vector3.zero;
            if (n == 1) return new Vector3(S[0], H[0], B[0]);

            // Example: u=0.5 over 16 points gives f=7.5, segment i=7, t=0.5.
            float f = Mathf.Clamp01(u) * (n - 1);
            int i = Mathf.Clamp(Mathf.FloorToInt(f), 0, n - 2);
            float t = f - i;
            // At either end the edge point is repeated instead of reading past the array.
            int i0 = Mathf.Max(i - 1, 0), i1 = Mathf.Min(i + 1, n - 1), i2 = Mathf.Min(i + 2, n - 1);
            float h = CatmullRom(H[i0], H[i], H[i1], H[i2], t);
            float s = CatmullRom(S[i0], S[i], S[i1], S[i2], t);
            float b = CatmullRom(B[i0], B[i], B[i1], B[i2], t);
            return new Vector3(s, h, b);
        }

        private static float CatmullRom(float p0, float p1, float p2, float p3, float t)
        {
            float t2 = t * t, t3 = t2 * t;
            // Equals p1 at t=0 and p2 at t=1, so the path passes through every captured point.
            return 0.5f * (2f * p1 + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                + (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
        }
    }
}
