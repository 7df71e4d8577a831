using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using static ItemDrop;
using static SpearCombo.Plugin;

namespace SpearCombo;

/// <summary>
/// The player's own attack state: which clip is playing, when the action check runs it, when the
/// pose may finish. A MonoBehaviour on the player's ZSyncAnimation, created on first use.
/// </summary>
internal class ComboState : MonoBehaviour
{
    public string Clip;
    public int Level = -1;
    public float CaptureAt; public float LastActive = -10f;
    public float ExpireAt;
    public float HitAt = -1f;
    public float LungeUntil = -10f;

    public bool JumpThrowSeen;
    public bool JumpThrowMissed;
    public float ThrowAt = -10f;
    public float PlainThrowAt = -10f;
    public float NoKickUntil = -10f;
    /// <summary>Which combo clip set is on the animator right now. -1 = none.</summary>
    public int PreloadedSet = -1;
    public float SetCheckedAt = -10f;
    public int PlainPhase;
    public bool ThrowFired;
    public Attack PendingThrow;

    public bool Guard;                  // that clip is the block
    public bool GuardHolding;
    public bool GuardHoldDone;
    public float GuardHoldFrom = -10f;
    public bool BlockReturned;
    public bool Exiting;

    public bool SpeedSet;

    public bool SoftThrowPending;

    public int Special;
    public bool SpecialSeen;
    public float SpecialAt = -10f;

    public int ComboId;
    public string LastComboName;
    public string LastGuardName;
    public float LastComboAt = -10f;
    public float LastGuardAt = -10f;
    public readonly Dictionary<string, float> Pending = new Dictionary<string, float>();
    public readonly Dictionary<string, int> PendingCombo = new Dictionary<string, int>();

    /// <summary>A combo hit (or the block) starts: from level 2 on, the lunge window opens once the hit lands.</summary>
    internal static void Begin(ZSyncAnimation zanim, int level, bool guard = false)
    {
        ComboState state = zanim.GetComponent<ComboState>() ?? zanim.gameObject.AddComponent<ComboState>();
        state.Special = 0;
        state.Level = level;
        state.Guard = guard;
        state.GuardHolding = false;
        state.GuardHoldDone = false;
        state.BlockReturned = false;
        state.Exiting = false;
        state.Clip = null;
        // The clip is captured 0.05 s after the hit starts. For example, a hit begun at 10.00 is
        // read from 10.05 on.
        state.CaptureAt = Time.time + 0.05f;
        state.LastActive = Time.time;
        state.PlainThrowAt = -10f;
        // The state lapses four seconds after the hit began unless another Begin pushes it on.
        state.ExpireAt = Time.time + 4f;
        // The block gets no hit time and no lunge window, so InThrowWindow and LungeHitLanded both
        // stay false while guarding.
        if (guard)
        {
            state.HitAt = -1f;
            state.LungeUntil = -10f;
            return;
        }
        // Levels below 2 keep the HitAt and LungeUntil left by the last hit.
        if (level >= 2)
        {
            // With the 0.667 s fallback, a hit begun at 10.00 lands at 10.667, and its lunge
            // window closes at 12.267.
            state.HitAt = Time.time + (VideoClipOf(level) != null ? VideoHit.HitTime(level) : LungeHitSeconds);
            state.LungeUntil = state.HitAt + ThrowWindowSeconds;
        }
    }

    /// <summary>A special attack starts: the combo level and the lunge window are cleared.</summary>
    internal static void BeginSpecial(ZSyncAnimation zanim, int special)
    {
        ComboState state = zanim.GetComponent<ComboState>() ?? zanim.gameObject.AddComponent<ComboState>();
        state.Level = -1;
        state.Guard = false;
        state.Exiting = false;
        state.Clip = null;
        state.HitAt = -1f;
        state.LungeUntil = -10f;
        state.PlainThrowAt = -10f;
        state.LastActive = Time.time;
        state.Special = special;
        state.SpecialAt = Time.time;
        state.SpecialSeen = false;
    }

    /// <summary>A combo hit is timed and its lunge window has not ended yet.</summary>
    internal static bool InThrowWindow(ZSyncAnimation zanim)
    {
        ComboState state = zanim != null ? zanim.GetComponent<ComboState>() : null;
        // Unlike LungeHitLanded, this does not wait for HitAt, so the window counts from the
        // moment the hit starts.
        return state != null && state.HitAt > 0f && Time.time <= state.LungeUntil;
    }

    /// <summary>A combo hit of level 2 or more has landed and its lunge window is still open.</summary>
    internal static bool LungeHitLanded(ZSyncAnimation zanim)
    {
        ComboState state = zanim != null ? zanim.GetComponent<ComboState>() : null;
        if (state != null)
            Log.LogDebug($"[jumpgate] level={state.Level} hitAt={state.HitAt:F2} lungeUntil={state.LungeUntil:F2} now={Time.time:F2} ok={state.Level >= 2 && state.HitAt > 0f && Time.time >= state.HitAt && Time.time <= state.LungeUntil}");
        // HitAt of -1 means untimed. A lunge needs level 2 or more and a time between HitAt and
        // LungeUntil inclusive.
        return state != null && state.Level >= 2 && state.HitAt > 0f
            && Time.time >= state.HitAt && Time.time <= state.LungeUntil;
    }

    /// <summary>The throw is committed: end the aimed window.</summary>
    internal static void Spend(ZSyncAnimation zanim)
    {
        ComboState state = zanim != null ? zanim.GetComponent<ComboState>() : null;
        if (state == null) return;
        // Both checks fail from here until Begin times a new hit.
        state.LungeUntil = -10f;
        state.Level = -1;
    }

    /// <summary>Marks the next throw as a soft one.</summary>
    internal static void MarkSoftThrow(ZSyncAnimation zanim)
    {
        ComboState state = zanim.GetComponent<ComboState>() ?? zanim.gameObject.AddComponent<ComboState>();
        state.SoftThrowPending = true;
    }

    /// <summary>
    /// The jump throw started: reset the throw tracking and flip the spear item for the throw.
    /// </summary>
    internal static void Throw(ZSyncAnimation zanim)
    {
        ComboState prevState = zanim.GetComponent<ComboState>();
        // Only an existing state is marked as having no preloaded set, so the next set check
        // applies one again.
        if (prevState != null) { prevState.PreloadedSet = -1; }
        ComboState state = zanim.GetComponent<ComboState>() ?? zanim.gameObject.AddComponent<ComboState>();
        state.Level = -1;
        // LastActive is set one second ahead of now.
        state.LastActive = Time.time + 1f;
        state.Exiting = false;
        state.ThrowAt = Time.time;
        state.JumpThrowSeen = false; state.JumpThrowMissed = false;
        state.PlainThrowAt = -10f;

        GameObject itemObject = SpearFlip.RightItemOf(zanim);
        FlipMark mark = itemObject != null ? itemObject.GetComponent<FlipMark>() : null;
        // The spear stays flipped for 1.6 s after the throw starts.
        if (mark != null) { mark.Flipped = true; mark.ReflipAt = Time.time + 1.6f; }
        else Log.LogWarning("[toss] jump throw started but the spear item's FlipMark was not found");

        state.ThrowFired = false;
        state.PendingThrow = null;
    }

    /// <summary>The chain cleared: the combo level is dropped.</summary>
    internal static void End(ZSyncAnimation zanim)
    {
        ComboState state = zanim.GetComponent<ComboState>();
        // Only the level is dropped; HitAt and LungeUntil are kept, so InThrowWindow can still be
        // true.
        if (state != null) state.Level = -1;
    }
}
