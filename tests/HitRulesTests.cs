/*
 * Unit tests that pin the edges of the plugin's pure rule helpers: VideoHit's timing windows and
 * grip curves, TriggerHygiene's pending-trigger rules, TossPathJump's sampled path, and AimMath's
 * pitch limits and sync step. Every test calls the static helpers directly, with no world, player
 * or animator, so a failure here points at the rule itself and not at timing in a scene.
 */
using HarmonyLib;
using SpearCombo;
using UnityEngine;
using Xunit;

namespace ComboSpear.Tests;

/// <summary>Edges of the timing rules in VideoHit.</summary>
public class VideoHitTests
{
    /// <summary>
    /// The window boundaries are exact float comparisons (0.19 is closed, 0.2 is open), so any
    /// change to a hit time or a clip length has to move these rows with it.
    /// </summary>
    [Theory]
    [InlineData(0, 0.2f, true)]    // SpearL1 lands
    [InlineData(0, 0.19f, false)]  // just before it lands
    [InlineData(0, 0.35f, true)]   // clip end, inclusive
    [InlineData(0, 0.36f, false)]
    [InlineData(2, 0.45f, true)]   // SpearL3 lands
    [InlineData(2, 0.44f, false)]
    [InlineData(2, 0.9f, true)]
    [InlineData(0, -1f, false)]
    [InlineData(3, 0.3f, false)]
    [InlineData(-1, 0.3f, false)]
    public void SpecialOpenEdges(int level, float t, bool open)
        => Assert.Equal(open, VideoHit.SpecialOpen(level, t));

    /// <summary>
    /// Levels 0 and 1 lead to specials 1 and 2. The third level and any invalid level give 0, and
    /// special 0 has no clip, as the next test shows.
    /// </summary>
    [Theory]
    [InlineData(0, 1)]
    [InlineData(1, 2)]
    [InlineData(2, 0)]
    [InlineData(-1, 0)]
    public void SpecialAfterLevel(int level, int special) => Assert.Equal(special, VideoHit.SpecialAfter(level));

    /// <summary>
    /// Out-of-range lookups give null or zero instead of throwing. Grip alone answers a bad level
    /// with a negative value, the same sign it gives before its curve starts.
    /// </summary>
    [Fact]
    public void OutOfRangeHasNoValue()
    {
        Assert.Null(VideoHit.ClipOf(3));
        Assert.Null(VideoHit.ClipOf(-1));
        Assert.Null(VideoHit.GuardClipOf(3));
        Assert.Null(VideoHit.SpecialClip(0));
        Assert.Null(VideoHit.SpecialClip(3));
        Assert.Equal(0f, VideoHit.SpecialLength(0));
        Assert.Equal(0f, VideoHit.HitHeight(3));
        Assert.Equal(0f, VideoHit.GuardGrip(3, 0.2f));
        Assert.Equal(0f, VideoHit.SpecialGrip(0, 0.2f));
        Assert.True(VideoHit.Grip(3, 0.2f) < 0f);
        Assert.True(VideoHit.Grip(-1, 0.2f) < 0f);
    }

    /// <summary>
    /// For level 0 the curve reads -1 before GripStart, 0 exactly at GripStart, 1 at the landing
    /// time of 0.2 and 0 again at the clip end of 0.35. A negative result therefore stays distinct
    /// from the zero weight at the curve's ends.
    /// </summary>
    [Theory]
    [InlineData(0f, -1f)]                        // before the curve starts
    [InlineData(VideoHit.GripStart - 0.001f, -1f)]
    [InlineData(VideoHit.GripStart, 0f)]
    [InlineData(0.2f, 1f)]                       // SpearL1 lands
    [InlineData(0.35f, 0f)]                      // SpearL1 ends
    public void GripEdges(float t, float grip) => Assert.Equal(grip, VideoHit.Grip(0, t));

    /// <summary>
    /// Aiming runs from 0 up to, but not including, S3Release. The 0.79 row therefore requires
    /// S3Release to lie above 0.79.
    /// </summary>
    [Theory]
    [InlineData(-1f, false)]
    [InlineData(0f, true)]
    [InlineData(0.79f, true)]
    [InlineData(VideoHit.S3Release, false)]
    public void S3AimsUntilRelease(float t, bool aims) => Assert.Equal(aims, VideoHit.S3Aims(t));

    /// <summary>
    /// The weight ramps from 0 at S3RegripStart to 1 at S3RegripEnd, is still 1 at 0.84 and has
    /// dropped back to 0 by 0.86. Negative times give 0.
    /// </summary>
    [Theory]
    [InlineData(-1f, 0f)]
    [InlineData(VideoHit.S3RegripStart, 0f)]
    [InlineData(VideoHit.S3RegripEnd, 1f)]
    [InlineData(0.84f, 1f)]   // held just past the release
    [InlineData(0.86f, 0f)]
    public void S3RegripEdges(float t, float w) => Assert.Equal(w, VideoHit.S3Regrip(t));
}

/// <summary>Edges of the pending-trigger rules.</summary>
public class TriggerHygieneTests
{
    [Fact]
    public void TracksOthersAndLevelZeroStartsFresh()
    {
        // Tracking is on for false and off for true. Only level 0 starts a fresh combo; negative
        // levels do not.
        Assert.True(TriggerHygiene.TracksPending(false));
        Assert.False(TriggerHygiene.TracksPending(true));
        Assert.True(TriggerHygiene.StartsFresh(0));
        Assert.False(TriggerHygiene.StartsFresh(1));
        Assert.False(TriggerHygiene.StartsFresh(-1));
    }

    /// <summary>
    /// There are two waits. StaleAfter applies when the player's own clip is not showing and
    /// StaleAfterShowing applies when it is. An age equal to the wait already counts as stale.
    /// </summary>
    [Theory]
    [InlineData(0.49f, false, false)]
    [InlineData(TriggerHygiene.StaleAfter, false, true)]
    [InlineData(1.99f, true, false)]
    [InlineData(TriggerHygiene.StaleAfterShowing, true, true)]
    public void StaleAtEachWait(float age, bool ownShowing, bool stale)
        => Assert.Equal(stale, TriggerHygiene.IsStale(age, ownShowing));

    /// <summary>
    /// A pending trigger is an orphan only when its level differs from the combo's level and the
    /// fresh clip is already shown. A pending level 1 against combo level 2 qualifies; the same
    /// level, or a clip not yet shown, never does.
    /// </summary>
    [Theory]
    [InlineData(1, 2, true, true)]
    [InlineData(2, 2, true, false)]
    [InlineData(1, 2, false, false)]
    public void OrphanOnceFreshClipShows(int pending, int combo, bool shown, bool orphan)
        => Assert.Equal(orphan, TriggerHygiene.IsOrphan(pending, combo, shown));

    [Fact]
    public void OwnClipByPrefix()
    {
        // Matching is by prefix, so a suffixed clip such as SpearL1_Free counts as SpearL1's. A
        // null name is never an own clip.
        string[] own = { "", "SpearL1", "SpearBL1" };
        Assert.False(TriggerHygiene.IsOwnClip(null, own));
        Assert.True(TriggerHygiene.IsOwnClip("SpearL1_Free", own));
        Assert.True(TriggerHygiene.IsOwnClip("SpearBL1", own));
        Assert.False(TriggerHygiene.IsOwnClip("knife_stab0", own));   // the empty name matches nothing
        Assert.False(TriggerHygiene.IsOwnClip("spearl1", own));       // ordinal
    }
}

/// <summary>The jump toss path keeps to its captured points.</summary>
public class TossPathJumpTests
{
    /// <summary>
    /// The tolerance absorbs float round-off in the interpolated points; the clamping test further
    /// down compares exactly instead.
    /// </summary>
    private const float Tol = 1e-4f;

    /// <summary>
    /// Reads one of TossPathJump's static tables by reflection through Harmony's AccessTools. If
    /// the field is renamed, this throws rather than failing an assertion.
    /// </summary>
    private static float[] Table(string name)
        => (float[])AccessTools.Field(typeof(TossPathJump), name).GetValue(null);

    private static void Near(float x, float y, float z, Vector3 v)
    {
        Assert.InRange(v.x, x - Tol, x + Tol);
        Assert.InRange(v.y, y - Tol, y + Tol);
        Assert.InRange(v.z, z - Tol, z + Tol);
    }

    [Fact]
    public void PassesThroughItsEnds()
    {
        // The sample maps table S to x, H to y and B to z. u = 0 must hit the first entries and u
        // = 1 the last. A sample at 1e-6 must stay within tolerance of the start, so the path
        // cannot jump just after it begins.
        float[] h = Table("H"), s = Table("S"), b = Table("B");
        int last = h.Length - 1;
        Near(s[0], h[0], b[0], TossPathJump.Sample(0f));
        Near(s[last], h[last], b[last], TossPathJump.Sample(1f));
        Vector3 start = TossPathJump.Sample(0f);
        Near(start.x, start.y, start.z, TossPathJump.Sample(1e-6f));
    }

    [Theory]
    [InlineData(-0.5f, 0f)]
    [InlineData(1.5f, 1f)]
    public void ClampsOutsideTheTable(float u, float end)
    {
        // Values outside 0..1 must give exactly the end sample, with no extrapolation past the
        // table.
        Vector3 v = TossPathJump.Sample(u), e = TossPathJump.Sample(end);
        Assert.Equal(e.x, v.x);
        Assert.Equal(e.y, v.y);
        Assert.Equal(e.z, v.z);
    }
}

/// <summary>The bend's limits and its sync step.</summary>
public class AimMathTests
{
    /// <summary>
    /// The expected degrees follow the arcsine of lookY: 0.2 gives 11.54, and 0.5 gives 30, which
    /// is clamped to MaxBendUp (20). At 1.5 the arcsine is undefined, so the input has to be
    /// limited before it is taken. Values are compared to 2 decimal places.
    /// </summary>
    [Theory]
    [InlineData(0.2f, 11.54f)]   // within the limits
    [InlineData(0.5f, 20f)]      // 30 degrees up, limited to MaxBendUp
    [InlineData(-1f, -35f)]      // straight down, limited to MaxBendDown
    [InlineData(1.5f, 20f)]      // a slightly long vector gives no NaN
    public void PitchIsLimited(float lookY, float degrees) => Assert.Equal(degrees, AimMath.Pitch(lookY), 2);

    /// <summary>
    /// A change of 0.9 from the last sent value stays below the step and 1 reaches it. A return to
    /// zero is sent even though 0.6 is smaller than the step.
    /// </summary>
    [Theory]
    [InlineData(0f, 0.9f, false)]
    [InlineData(0f, 1f, true)]
    [InlineData(0.6f, 0f, true)]   // back to zero is sent once to clear it
    public void SyncsOnAStepOrBackToZero(float sent, float now, bool sync) => Assert.Equal(sync, AimMath.ShouldSync(sent, now));
}
