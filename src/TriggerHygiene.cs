using System;

namespace SpearCombo;

/// <summary>
/// When a combo trigger sent to another player's character is tracked, and when a tracked one is
/// reset on the animator. Kept free of Unity so the rules are testable.
/// </summary>
public static class TriggerHygiene
{
    /// <summary>Seconds a pending trigger may stay set before it is reset.</summary>
    public const float StaleAfter = 0.5f;
    /// <summary>The longer wait while our own combo clip is on screen.</summary>
    public const float StaleAfterShowing = 2f;

    /// <summary>Pending triggers are tracked for other players' characters, not the local player.</summary>
    public static bool TracksPending(bool localPlayer) => !localPlayer;

    /// <summary>Level 0 opens a new combo.</summary>
    public static bool StartsFresh(int level) => level == 0;

    /// <summary>A trigger still held is stale once its age reaches the wait.</summary>
    public static bool IsStale(float age, bool ownShowing) => age >= (ownShowing ? StaleAfterShowing : StaleAfter);

    /// <summary>An entry from an earlier combo, once the fresh combo's clip shows.</summary>
    public static bool IsOrphan(int pendingComboId, int comboId, bool freshClipShown)
        => freshClipShown && pendingComboId != comboId;

    /// <summary>True when the clip starts with one of the non-empty names (ordinal); false for a null clip.</summary>
    public static bool IsOwnClip(string clip, string[] own)
    {
        if (clip == null || own == null) return false;
        foreach (string name in own)
            if (!string.IsNullOrEmpty(name) && clip.StartsWith(name, StringComparison.Ordinal)) return true;
        return false;
    }
}
