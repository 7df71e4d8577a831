/*
 * Starts special attacks out of a normal combo hit and adjusts damage on attacks as they start.
 * SpecialHit.Prefix, inside the special window of the current combo hit's video, briefly replaces
 * the weapon's shared secondary attack with a cached clone of the primary attack and sets
 * LungeCancel's bypass. Finalizer restores both and, on success, refuses further secondary presses
 * with that weapon until the special has played. SoftThrow rescales normal combo hits and a
 * pending jump-back throw once they start, and GameThrowWatch keeps a short history of attack
 * bursts.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SpearCombo
{
    internal static class SpecialHit
    {
        internal struct Swap
        {
            public ItemDrop.ItemData.SharedData Shared;
            public Attack Was;
            public int Special;
        }

        /// <summary>
        /// Keyed by shared item data and special number; each clone is built once, so config values
        /// are read only at the first build.
        /// </summary>
        private static readonly Dictionary<(ItemDrop.ItemData.SharedData, int), Attack> attacks =
            new Dictionary<(ItemDrop.ItemData.SharedData, int), Attack>();

        private static float noSecondaryUntil = -10f;
        private static ItemDrop.ItemData.SharedData noSecondaryFor;
        private const float AfterSpecial = 0.25f;

        internal static bool Prefix(Humanoid __instance, bool secondaryAttack, out Swap __state, ref bool __result)
        {
            __state = default;
            if (!secondaryAttack || __instance == null || __instance != Player.m_localPlayer) return true;

            // The lockout holds only for the same shared data, so switching weapons ends it early.
            if (Time.time < noSecondaryUntil && noSecondaryFor != null &&
                __instance.GetCurrentWeapon()?.m_shared == noSecondaryFor)
            {
                __result = false;
                return false;
            }

            var atk = Refs.CurrentAttack.GetValue(__instance) as Attack;
            if (atk == null || atk.m_attackAnimation != Plugin.ComboTrigger) return true;

            var st = __instance.GetComponent<ComboState>();
            if (st == null || st.Guard) return true;                 // the guard hits keep vanilla's own throw
            int special = VideoHit.SpecialAfter(st.Level);
            string clip = Plugin.VideoClipOf(st.Level);
            if (special == 0 || clip == null) return true;

            float videoTime = SpearFlip.ClipTime(__instance, clip);
            // Falls back to the game's own secondary attack unless the clip time is inside the
            // special window, the player is grounded, the weapon is a combo spear, a special
            // attack can be built and stamina covers it.
            if (!VideoHit.SpecialOpen(st.Level, videoTime)) return true;
            if (!__instance.IsOnGround()) return true;

            var shared = __instance.GetCurrentWeapon()?.m_shared;
            if (shared == null || !Combo.IsComboSpear(shared)) return true;
            var custom = AttackFor(shared, special);
            if (custom == null) return true;
            if (!__instance.HaveStamina(custom.m_attackStamina)) return true;

            // Swap keeps the original attack so Finalizer can put it back; a null Shared in
            // __state means nothing was swapped.
            __state = new Swap { Shared = shared, Was = Refs.SecondaryAttack.GetValue(shared) as Attack, Special = special };
            Refs.SecondaryAttack.SetValue(shared, custom);
            LungeCancel.AnswerNotAttacking(true);
            return true;
        }

        internal static void Finalizer(Swap __state, bool __result)
        {
            // Runs even if the start throws, so the shared secondary attack and the bypass are
            // always restored after a swap.
            if (__state.Shared == null) return;
            LungeCancel.AnswerNotAttacking(false);
            Refs.SecondaryAttack.SetValue(__state.Shared, __state.Was);
            if (!__result)
            {
                Plugin.Log.LogDebug($"[special] S{__state.Special} was refused by the game (stamina, stagger or another state).");
                return;
            }

            // Example: a special lasting 1.2 s blocks secondary presses for 1.45 s.
            noSecondaryUntil = Time.time + VideoHit.SpecialLength(__state.Special) + AfterSpecial;
            noSecondaryFor = __state.Shared;
            Plugin.Log.LogDebug($"[special] S{__state.Special} started out of the combo hit.");
        }

        private static Attack AttackFor(ItemDrop.ItemData.SharedData shared, int special)
        {
            if (VideoHit.SpecialClip(special) == null || Plugin.SpecialHost(special) == null ||
                CustomClips.Clip(VideoHit.SpecialClip(special)) == null) return null;
            if (shared.m_attack == null || shared.m_attack.m_attackAnimation != Plugin.ComboTrigger) return null;

            var key = (shared, special);
            if (attacks.TryGetValue(key, out var built)) return built;

            // Clone of the primary attack, with the special number appended to the special trigger
            // name, a single chain level and no random animation variants.
            built = shared.m_attack.Clone();
            built.m_attackAnimation = Plugin.SpecialTrigger + special;
            Refs.ChainLevels(built) = 1;
            built.m_attackRandomAnimations = 0;
            if (Refs.LastChainDamage != null)
                Refs.LastChainDamage(built) = 1f;
            // Damage and stamina are scaled from the primary attack's values.
            built.m_damageMultiplier = shared.m_attack.m_damageMultiplier * Plugin.SpecialDamage.Value;
            if (VideoHit.SpecialHitHeight(special) > 0f)
                built.m_attackHeight = VideoHit.SpecialHitHeight(special);
            built.m_attackStamina = shared.m_attack.m_attackStamina * Plugin.SpecialStamina.Value;
            attacks[key] = built;
            return built;
        }
    }

    internal static class SoftThrow
    {
        internal static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            // Acts only after a successful start by the local player.
            if (!__result || __instance != Player.m_localPlayer) return;
            var state = __instance.GetComponent<ComboState>();

            if (!secondaryAttack)
            {
                var hit = Refs.CurrentAttack?.GetValue(__instance) as Attack;
                if (hit != null && hit.m_attackAnimation == Plugin.ComboTrigger)
                {
                    float n = Plugin.NormalHitDamage.Value;
                    // A setting within float tolerance of 1 leaves the multiplier unchanged.
                    if (!Mathf.Approximately(n, 1f)) hit.m_damageMultiplier = n;
                    int lvl = Refs.ChainLevel != null ? Refs.ChainLevel(hit) : -1;
                    float normH = Plugin.VideoClipOf(lvl) != null ? VideoHit.HitHeight(lvl) : 0f;
                    if (normH > 0f) hit.m_attackHeight = normH;
                }
                return;
            }

            if (state == null || !state.SoftThrowPending) return;
            // Cleared here, so the throw damage applies to one throw only.
            state.SoftThrowPending = false;
            var atk = Refs.CurrentAttack?.GetValue(__instance) as Attack;
            if (atk != null)
            {
                atk.m_damageMultiplier = Plugin.ThrowDamage.Value;
                Plugin.Log.LogDebug($"Jump-back throw damage x{Plugin.ThrowDamage.Value:0.##} (this throw only).");
            }
        }
    }

    internal static class GameThrowWatch
    {
        private struct Burst
        {
            public Attack attack;
            public float at;
        }
        /// <summary>
        /// Holds the most recent bursts, oldest first.
        /// </summary>
        private static readonly List<Burst> bursts = new List<Burst>(16);

        internal static void BurstPostfix(Attack __instance)
        {
            if (__instance == null) return;
            bursts.Add(new Burst { attack = __instance, at = Time.time });
            // Example: the 17th burst drops the oldest entry, keeping the 16 newest.
            if (bursts.Count > 16) bursts.RemoveAt(0);
        }

        /// <summary>
        /// Scans newest first and matches by reference, so only bursts of that exact Attack
        /// instance count; bursts pushed out of the 16-entry history are forgotten.
        /// </summary>
        internal static bool FiredSince(Attack attack, float sinceAt)
        {
            for (int i = bursts.Count - 1; i >= 0; i--)
                if (bursts[i].attack == attack && bursts[i].at >= sinceAt)
                    return true;
            return false;
        }
    }
}
