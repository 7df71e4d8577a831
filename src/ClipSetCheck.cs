using System.Collections.Generic;

namespace SpearCombo;

/// <summary>
/// Checks whether the clips applied to a character's clip set are still in place, and
/// picks the entry to put back over one found out of place.
/// </summary>
public static class ClipSetCheck
{
    public const float CheckEvery = 0.25f;

    /// <summary>
    /// At most one check per quarter second.
    /// </summary>
    public static bool Due(float now, float lastCheck) => now - lastCheck >= CheckEvery;

    /// <summary>True when the character still carries every clip the set was combined with.</summary>
    public static bool InPlace<T>(IReadOnlyList<KeyValuePair<string, T>> applied, System.Func<string, T> current)
        where T : class
    {
        // Nothing applied counts as in place.
        if (applied == null) return true;
        // Compared with Equals, so one changed clip makes the whole set out of place.
        for (int i = 0; i < applied.Count; i++)
            if (!Equals(current(applied[i].Key), applied[i].Value)) return false;
        return true;
    }

    /// <summary>
    /// The entry to put back over one found out of place: the wanted one, or where there is
    /// none, the held entry unless that one is ours.
    /// </summary>
    public static T Entry<T>(T wanted, T held, bool heldIsOurs) where T : class
        => wanted ?? (heldIsOurs ? null : held);
}
