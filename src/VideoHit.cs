using System;

namespace SpearCombo;

/// <summary>
/// Timing of the bundle's hit clips: names, lengths, hit times and the grip curve along them.
/// Kept free of Unity so the rules are testable. The numbers must match spearcombo.bundle.
/// </summary>
public static class VideoHit
{
    /// <summary>Clip time at which a grip curve starts; before it Grip has no value.</summary>
    public const float GripStart = 0.03f;
    /// <summary>Seconds at the end of a clip over which the grip falls back to 0.</summary>
    public const float GripFall = 0.1f;
    /// <summary>What Grip answers where its level has no value.</summary>
    public const float NoGrip = -1f;

    /// <summary>The jump-back throw's release (SpearS3's OnAttackTrigger).</summary>
    public const float S3Release = 0.8f;
    // The jump-back throw's re-grip rises between these clock times.
    public const float S3RegripStart = 0.15f;
    public const float S3RegripEnd = 0.55f;
    /// <summary>How long the re-grip holds past the release.</summary>
    public const float S3RegripAfter = 0.05f;

    // Per combo level 0..2: clip, length and OnAttackTrigger time, seconds.
    private static readonly string[] HitClips = { "SpearL1", "SpearL2", "SpearL3" };
    private static readonly float[] HitLengths = { .35f, .35f, .9f };
    private static readonly float[] HitTimes = { .2f, .2f, .45f };
    private static readonly float[] HitHeights = { 1.2f, 1f, .8f };

    // Per guard level 0..2.
    private static readonly string[] GuardClips = { "SpearBL1", "SpearBL2", "SpearBL3" };
    private static readonly float[] GuardLengths = { .4f, .4f, .6f };
    private static readonly float[] GuardTimes = { .2f, .2f, .3f };
    private static readonly float[] GuardHeights = { 1.3f, 1.1f, .9f };

    // Per special 1..2, stored from index 0.
    private static readonly string[] SpecialClips = { "SpearS1", "SpearS2" };
    private static readonly float[] SpecialLengths = { .8f, .9f };
    private static readonly float[] SpecialTimes = { .4f, .45f };
    private static readonly float[] SpecialHeights = { 1.4f, .6f };

    /// <summary>The timed clip of a combo level; null outside 0..2.</summary>
    public static string ClipOf(int level) => In(level, HitClips) ? HitClips[level] : null;

    /// <summary>The timed clip of a guard level; null outside 0..2.</summary>
    public static string GuardClipOf(int level) => In(level, GuardClips) ? GuardClips[level] : null;

    /// <summary>Seconds from a hit's start until it lands; 0 outside 0..2.</summary>
    public static float HitTime(int level) => In(level, HitTimes) ? HitTimes[level] : 0f;

    /// <summary>
    /// Grip weight 0..1 at clip time t of a combo level; <see cref="NoGrip"/> for a level out of
    /// range or a t before the curve starts.
    /// </summary>
    public static float Grip(int level, float t)
        => In(level, HitLengths) ? Curve(t, HitTimes[level], HitLengths[level]) : NoGrip;

    /// <summary>Grip weight 0..1 at clip time t of a guard level; 0 where out of range.</summary>
    public static float GuardGrip(int level, float t)
        => In(level, GuardLengths) ? Math.Max(0f, Curve(t, GuardTimes[level], GuardLengths[level])) : 0f;

    /// <summary>Grip weight 0..1 at clip time t of a special; 0 where out of range.</summary>
    public static float SpecialGrip(int special, float t)
        => In(special - 1, SpecialLengths)
            ? Math.Max(0f, Curve(t, SpecialTimes[special - 1], SpecialLengths[special - 1])) : 0f;

    /// <summary>The jump-back throw aims from its clock's start until the release.</summary>
    public static bool S3Aims(float t) => t >= 0f && t < S3Release;

    /// <summary>Re-grip weight 0..1 along the jump-back throw's clock; 0 outside it.</summary>
    public static float S3Regrip(float t)
    {
        // Holds 1 until shortly after the release, as SpearFlip.PlainRegrip does.
        if (t < 0f || t > S3Release + S3RegripAfter) return 0f;
        return Clamp01((t - S3RegripStart) / (S3RegripEnd - S3RegripStart));
    }

    /// <summary>The clip of special 1 or 2; null for anything else.</summary>
    public static string SpecialClip(int special) => In(special - 1, SpecialClips) ? SpecialClips[special - 1] : null;

    /// <summary>
    /// The special a secondary press opens out of a combo level, 0 for none. The third hit's
    /// secondary is the jump-back throw.
    /// </summary>
    public static int SpecialAfter(int level) => level == 0 ? 1 : level == 1 ? 2 : 0;

    /// <summary>From the hit landing until the level's clip ends, both inclusive.</summary>
    public static bool SpecialOpen(int level, float t)
        => t >= 0f && In(level, HitLengths) && t >= HitTimes[level] && t <= HitLengths[level];

    /// <summary>A special clip's length in seconds; 0 for none.</summary>
    public static float SpecialLength(int special) => In(special - 1, SpecialLengths) ? SpecialLengths[special - 1] : 0f;

    /// <summary>Attack height of a combo hit; 0 keeps the attack's own.</summary>
    public static float HitHeight(int level) => In(level, HitHeights) ? HitHeights[level] : 0f;

    /// <summary>Attack height of a guard hit; 0 keeps the attack's own.</summary>
    public static float GuardHitHeight(int level) => In(level, GuardHeights) ? GuardHeights[level] : 0f;

    /// <summary>Attack height of a special; 0 keeps the attack's own.</summary>
    public static float SpecialHitHeight(int special) => In(special - 1, SpecialHeights) ? SpecialHeights[special - 1] : 0f;

    /// <summary>
    /// Rises from 0 at GripStart to 1 at the hit, holds, and falls to 0 over the last GripFall
    /// seconds; <see cref="NoGrip"/> before GripStart.
    /// </summary>
    private static float Curve(float t, float hit, float length)
    {
        if (t < GripStart) return NoGrip;
        // Example: SpearL1 (hit 0.2, length 0.35) at t=0.3 gives min(1.59, 0.5) = 0.5.
        return Clamp01(Math.Min((t - GripStart) / (hit - GripStart), (length - t) / GripFall));
    }

    private static bool In<T>(int i, T[] table) => i >= 0 && i < table.Length;

    private static float Clamp01(float v) => Math.Max(0f, Math.Min(1f, v));
}
