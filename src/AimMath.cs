using System;

namespace SpearCombo;

/// <summary>The pitch the body bend uses, kept free of Unity so the sync step is testable.</summary>
public static class AimMath
{
    public const float MaxPitch = 40f;
    // Limits of the bend looking up and looking down.
    public const float MaxBendUp = 20f;
    public const float MaxBendDown = 35f;
    // Weight of the bend while the spear hit plays, units per second.
    public const float BlendRate = 8f;
    public const float Smoothing = 10f;
    // Degrees the synced value has to move before it is sent again.
    public const float SyncStep = 1f;
    // How the bend is shared up the spine; the last joint is the shoulders.
    public static readonly float[] SpineShare = { .25f, .35f, .4f };

    /// <summary>Degrees of pitch towards a look direction's height (Vector3.Dot with up).</summary>
    public static float Pitch(float lookY)
    {
        // Clamped before Asin so a slightly long vector cannot give NaN. lookY 0.5 gives 30
        // degrees, limited to 20.
        float degrees = (float)(Math.Asin(Math.Max(-1d, Math.Min(1d, lookY))) * 180d / Math.PI);
        return Math.Max(-MaxBendDown, Math.Min(MaxBendUp, degrees));
    }

    /// <summary>Moves the weight towards 1 while attacking and towards 0 otherwise, at BlendRate per second.</summary>
    public static float Blend(float weight, bool attacking, float dt)
    {
        float step = BlendRate * Math.Max(0f, dt);
        return attacking ? Math.Min(1f, weight + step) : Math.Max(0f, weight - step);
    }

    /// <summary>Degrees to turn a move direction onto a facing (x/z). 0 when either is underfoot.</summary>
    public static float YawToFacing(float dx, float dz, float fx, float fz)
    {
        if (dx * dx + dz * dz < 1e-10f || fx * fx + fz * fz < 1e-10f) return 0f;
        // Wrapped into -180..180: facing 170 and direction -170 give 340, then -20.
        double d = (Math.Atan2(fx, fz) - Math.Atan2(dx, dz)) * 180d / Math.PI;
        while (d > 180d) d -= 360d;
        while (d < -180d) d += 360d;
        return (float)d;
    }

    /// <summary>
    /// Whether a value has moved at least <see cref="SyncStep"/> since <paramref name="sent"/>,
    /// or has gone back to zero and must be sent once to clear it.
    /// </summary>
    public static bool ShouldSync(float sent, float now)
    {
        // The zero clause clears small values: sent 0.6, now 0 is sent although under SyncStep.
        return Math.Abs(now - sent) >= SyncStep || (now == 0f && sent != 0f);
    }
}
