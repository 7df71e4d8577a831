using UnityEngine;

namespace SpearCombo
{
    /// <summary>
    /// Offset path of the toss made while jumping back: height (H), side (S) and back (B), evenly
    /// spaced over clip times 0.15 to 0.65 s. A lower arc than TossPath's, drifting back a little.
    /// </summary>
    internal static class TossPathJump
    {
        private static readonly float[] H = {
            -0.002f, 0.1402f, 0.3415f, 0.553f, 0.779f, 0.9412f, 1.0021f, 0.985f,
            0.948f, 0.887f, 0.8205f, 0.7598f, 0.703f, 0.6605f, 0.6312f, 0.613f
        };

        private static readonly float[] S = {
            0.005f, 0.0121f, 0.0225f, 0.0318f, 0.039f, 0.0533f, 0.0851f, 0.122f,
            0.1436f, 0.1515f, 0.1524f, 0.1483f, 0.1377f, 0.1178f, 0.086f, 0.0615f
        };

        /// <summary>
        /// Must hold as many entries as H, because Sample indexes it with H's indices.
        /// </summary>
        private static readonly float[] B = {
            0f, -0.004f, -0.011f, -0.02f, -0.031f, -0.044f, -0.058f, -0.073f,
            -0.089f, -0.105f, -0.121f, -0.137f, -0.152f, -0.168f, -0.184f, -0.2f
        };

        /// <summary>TossPath's Catmull-Rom over these points: u 0..1 over the whole toss.</summary>
        internal static Vector3 Sample(float u)
        {
            return TossPath.Sample(H, S, B, u);
        }
    }
}
