/*
 * Lets the jump-back throw start in the middle of a lunge. Prefix sets a bypass flag when the
 * secondary attack is pressed during a combo attack whose lunge hit has landed, with the player on
 * the ground. While the flag is set, InAttackPrefix makes the local player report not attacking,
 * so the game's start check does not refuse the throw. Finalizer clears the flag, then either arms
 * the throw tracking on ComboState and flips the spear, or logs the first reason it finds for the
 * refusal. SpecialHit drives the same flag through AnswerNotAttacking.
 */
using HarmonyLib;
using UnityEngine;

namespace SpearCombo
{
    internal static class LungeCancel
    {
        /// <summary>
        /// Shared with SpecialHit; each path that sets it clears it again in its own finalizer.
        /// </summary>
        private static bool bypass;

        internal static void AnswerNotAttacking(bool on)
        {
            bypass = on;
        }

        /// <summary>
        /// Overrides only for the local player and only while bypass is set; otherwise the original
        /// check runs.
        /// </summary>
        internal static bool InAttackPrefix(Player __instance, ref bool __result)
        {
            if (!bypass || __instance != Player.m_localPlayer) return true;
            __result = false;
            return false;
        }

        internal static void Prefix(Humanoid __instance, bool secondaryAttack, out bool __state)
        {
            __state = false;
            if (!secondaryAttack) return;
            if (!Plugin.JumpBackThrow.Value) { Plugin.Log.LogDebug("[jg] exit: JumpBackThrow disabled"); return; }
            if (__instance != Player.m_localPlayer) return;

            var atk = Refs.CurrentAttack.GetValue(__instance) as Attack;
            if (atk == null) { Plugin.Log.LogDebug("[jg] exit: current attack null"); return; }
            if (atk.m_attackAnimation != Plugin.ComboTrigger) { Plugin.Log.LogDebug("[jg] exit: anim=" + atk.m_attackAnimation + " want=spearcombo"); return; }
            var zanim = Refs.Zanim.GetValue(__instance) as ZSyncAnimation;
            if (zanim == null) { Plugin.Log.LogDebug("[jg] exit: no zanim"); return; }
            if (!ComboState.LungeHitLanded(zanim)) return;
            if (!__instance.IsOnGround()) { Plugin.Log.LogDebug("[jg] exit: airborne"); return; }

            bypass = true;
            __state = true;
        }

        internal static void Finalizer(Humanoid __instance, bool __state, bool __result)
        {
            // Runs even if the start call throws, so bypass never stays on after the call.
            if (!__state) return;
            bypass = false;
            if (__result)
            {
                Plugin.Log.LogDebug("Special during the lunge: lunge cut, jump-back throw started.");

                // ComboState is added if absent, and its throw tracking is reset so this throw is
                // followed from now.
                var state = __instance.GetComponent<ComboState>() ?? __instance.gameObject.AddComponent<ComboState>();
                state.ThrowAt = Time.time;
                state.JumpThrowSeen = false;
                state.JumpThrowMissed = false;
                state.PlainThrowAt = -10f;
                state.ThrowFired = false;
                var spearR = SpearFlip.RightItemOf(__instance);
                var mark = spearR != null ? spearR.GetComponent<FlipMark>() : null;
                // Keeps the spear flipped for 1.6 s.
                if (mark != null) { mark.Flipped = true; mark.ReflipAt = Time.time + 1.6f; }
                Plugin.Log.LogDebug($"[toss] jump toss armed at {Time.time:0.00} (item={(spearR != null ? spearR.name : "null")}, flip={(mark != null)})");
                return;
            }
            string why = "unknown";
            try
            {
                var weapon = __instance.GetCurrentWeapon();
                var sec = weapon?.m_shared?.m_secondaryAttack;
                // Conditions are tested in order and only the first match is logged, so a
                // staggering character is reported as staggering even if later checks would also
                // fail.
                if (__instance.IsStaggering()) why = "the character is staggering (took a hit)";
                else if (__instance.InDodge()) why = "the character is dodging";
                else if (!__instance.CanMove()) why = "the character cannot move";
                else if (__instance.InMinorAction()) why = "a minor action is playing";
                else if (weapon == null) why = "nothing in hand";
                else if (!weapon.HaveSecondaryAttack()) why = "the weapon has no secondary attack";
                else if (sec == null || string.IsNullOrEmpty(sec.m_attackAnimation)) why = "the secondary attack has no animation";
                else if (sec.m_cantUseInDungeon && __instance.InInterior()) why = "the throw is blocked indoors";
                else if (sec.m_requiresReload && !__instance.IsWeaponLoaded()) why = "the weapon is not loaded";
                else why = "vanilla refused it, no blocking state detected";
            }
            catch (System.Exception e) { why = "state read failed (" + e.GetType().Name + ")"; }
            Plugin.Log.LogDebug("Special during the lunge: the throw could not start - " + why + ".");
        }
    }
}
