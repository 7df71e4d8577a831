/*
 * Turns a spear attack pressed while blocking, or shortly after a guard chain, into a defence hit,
 * and keeps the block pose and the blocking answer consistent around it. Prefix swaps the weapon's
 * shared attack animation to the guard trigger before the game starts the attack. Finalizer swaps
 * it back and, on success, sets the hit's damage and height by chain level. DamagePrefix and
 * DamageFinalizer bracket incoming damage so IsBlockingPostfix can tell a damage check from any
 * other blocking query. The pose helpers raise or clear the block animator bool and the internal
 * blocking field, and WiresShim binds a prefix into another loaded assembly so its cancel skips
 * defence hits.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace SpearCombo
{
    internal static class GuardCombo
    {
        /// <summary>
        /// Time of the last attack press that Prefix saw while blocking; WiresShim treats the 0.5 s
        /// after it as guarding. The -10 start keeps every such window closed until a real press.
        /// </summary>
        internal static float ArmedGuardAt = -10f;
        /// <summary>
        /// Set when a defence hit is allowed to start. Prefix refuses a new one while the previous
        /// guard hit is unfinished and less than 1.5 s have passed since this time.
        /// </summary>
        private static float guardStartedAt = -10f;
        private static float lastTraceAt = -10f;
        /// <summary>
        /// Animator state that ReturnToBlock cross-fades into; HasState is checked first, so
        /// controllers without it are left alone.
        /// </summary>
        private static readonly int ShieldBlockingState = Animator.StringToHash("Shield blocking");

        /// <summary>
        /// Writes at most one debug line per 0.25 s. Messages inside that window are dropped rather
        /// than queued, so the log shows samples, not every call.
        /// </summary>
        private static void Trace(string text)
        {
            if (Time.time - lastTraceAt < 0.25f) return;
            lastTraceAt = Time.time;
            Plugin.Log.LogDebug("[guard] " + text);
        }

        /// <summary>
        /// Consumed by Finalizer: when set, the next successful defence hit keeps the damage and
        /// height it already has, and the flag is cleared.
        /// </summary>
        internal static bool SwallowedSinceStart;
        internal static int AttackStateHash;

        /// <summary>
        /// Short name hash of animator layer 0, captured in Prefix whenever blocking is seen.
        /// </summary>
        internal static int BlockStateHash;

        internal static float lastProbe;

        internal static int CallCount;

        internal static float LastCallAt;

        /// <summary>
        /// Gap since the last chain activity and whether it counts as continuing the chain; Prefix
        /// computes both and Finalizer only reads them for its log line.
        /// </summary>
        private static float pendingGap;
        private static bool pendingContinuing;
        /// <summary>
        /// Character whose damage call is in progress; IsBlockingPostfix compares against it to
        /// pick its branch.
        /// </summary>
        private static Character damaged;

        /// <summary>
        /// Reads the block button on keyboard or gamepad. Returns false while the radial HUD is
        /// open or if the input read throws.
        /// </summary>
        internal static bool BlockButtonHeld()
        {
            try
            {
                if (Hud.InRadial()) return false;
                return ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock");
            }
            catch { return false; }
        }

        /// <summary>
        /// __state tells Finalizer whether the shared attack was rewritten and must be restored.
        /// Returning false with __result false refuses the press outright; every other path lets
        /// the game's own start run.
        /// </summary>
        internal static bool Prefix(Humanoid __instance, bool secondaryAttack, out bool __state, ref bool __result)
        {
            __state = false;
            if (secondaryAttack) return true;
            if (!Plugin.DefenceCombo.Value) return true;
            if (__instance != Player.m_localPlayer) return true;

            if (Refs.Blocking == null) return true;
            // A null or non-bool field value counts as not blocking.
            bool blockField = Refs.Blocking.GetValue(__instance) is bool f && f;
            bool blockButton = BlockButtonHeld();
            bool isBlocking = blockField || blockButton;
            if (isBlocking) ArmedGuardAt = Time.time;

            if (isBlocking && Refs.Zanim != null)
            {
                var z = Refs.Zanim.GetValue(__instance) as ZSyncAnimation;
                if (z != null)
                {
                    var ani = z.GetComponent<Animator>();
                    if (ani != null) BlockStateHash = ani.GetCurrentAnimatorStateInfo(0).shortNameHash;
                }
            }

            // While blocking, the block pose is dropped on every spear press whatever
            // KeepBlockPose says. The later clear further down depends on that setting.
            string pressed = __instance.GetCurrentWeapon()?.m_shared?.m_attack?.m_attackAnimation;
            if (isBlocking && Refs.Zanim != null && (pressed == Plugin.ComboTrigger || pressed == Plugin.GuardTrigger))
            {
                var zk = Refs.Zanim.GetValue(__instance) as ZSyncAnimation;
                if (zk != null) ClearBlockPose(__instance, zk);
            }

            // Without block, the press still becomes a defence hit if the last chain was a guard
            // chain active within the last 0.5 s, so a brief release between presses does not fall
            // back to normal hits.
            if (!isBlocking)
            {
                var chain = __instance.GetComponent<ComboState>();
                if (chain == null || !chain.Guard || Time.time > chain.LastActive + 0.5f)
                {
                    Trace("skip: block neither held nor recent -> game starts a NORMAL combo hit");
                    return true;
                }
            }

            var shared = __instance.GetCurrentWeapon()?.m_shared;
            if (shared == null || shared.m_attack == null)
            {
                if (isBlocking) Trace("skip: no weapon/attack");
                return true;
            }
            string name = shared.m_attack.m_attackAnimation;
            if (name != Plugin.ComboTrigger && name != Plugin.GuardTrigger)
            {
                if (isBlocking) Trace("skip: attack name '" + name + "' (block held) -> game starts a NORMAL hit");
                return true;
            }

            // A guard hit counts as still running only if it is unfinished, the guard is not in
            // its holding phase, and it began under 1.5 s ago; the time limit stops an attack that
            // never reports done from refusing presses indefinitely.
            var running = Refs.CurrentAttack?.GetValue(__instance) as Attack;
            var guardState = __instance.GetComponent<ComboState>();
            bool holdingNow = guardState != null && guardState.GuardHolding;
            bool hitRunning = running != null && running.m_attackAnimation == Plugin.GuardTrigger
                              && !running.IsDone() && !holdingNow && Time.time - guardStartedAt < 1.5f;

            Trace($"block(field={blockField},button={blockButton}) running='{(running != null ? running.m_attackAnimation : "<none>")}' " +
                  $"done={(running != null ? running.IsDone().ToString() : "-")} held={holdingNow} sinceStart={Time.time - guardStartedAt:0.00} " +
                  "-> " + (hitRunning ? "REFUSE (hit still playing)" : "allow"));
            if (hitRunning)
            {
                __state = false;
                __result = false;
                return false;
            }

            // This writes to the weapon's shared data, which Finalizer restores after the start
            // call; last-chain damage is held at 1 for the length of that call.
            shared.m_attack.m_attackAnimation = Plugin.GuardTrigger;
            if (Refs.LastChainDamage != null)
                Refs.LastChainDamage(shared.m_attack) = 1f;

            var st = __instance.GetComponent<ComboState>();
            // With no ComboState the gap is 999, so the chain is never continuing. Example:
            // LastActive 0.4 s ago with GuardReset 1.0 gives a gap of 0.4, a continuing guard
            // chain, and the time-since-last-attack field is zeroed.
            pendingGap = st != null ? Time.time - st.LastActive : 999f;
            pendingContinuing = st != null && st.Guard && pendingGap <= Plugin.GuardReset.Value;
            if (pendingContinuing && Refs.TimeSinceLastAttack != null)
                Refs.TimeSinceLastAttack(__instance) = 0f;
            var zanim = Refs.Zanim?.GetValue(__instance) as ZSyncAnimation;
            if (zanim != null)
            {
                if (Refs.BlockingAnimHash != null && !Plugin.KeepBlockPose.Value) ClearBlockPose(__instance, zanim);
                if (Refs.AnimatorOf != null)
                {
                    var a = Refs.AnimatorOf(zanim);
                    // An animator paused below speed 0.01 is set back to 1 so the new attack
                    // animation plays.
                    if (a != null && a.speed < 0.01f) a.speed = 1f;
                }
            }
            guardStartedAt = Time.time;
            __state = true;
            return true;
        }

        /// <summary>
        /// As a finalizer it runs even if the original call throws, so whenever Prefix rewrote the
        /// shared attack, the combo trigger and the configured last-hit damage are put back.
        /// </summary>
        internal static void Finalizer(Humanoid __instance, bool __state, bool __result)
        {
            if (!__state) return;

            var shared = __instance.GetCurrentWeapon()?.m_shared;
            if (shared == null || shared.m_attack == null) return;

            shared.m_attack.m_attackAnimation = Plugin.ComboTrigger;
            if (Refs.LastChainDamage != null)
                Refs.LastChainDamage(shared.m_attack) = Plugin.LastHitDamage.Value;
            if (__result)
            {
                var current = Refs.CurrentAttack?.GetValue(__instance) as Attack;
                if (current != null && current.m_attackAnimation == Plugin.GuardTrigger && Refs.ChainLevel != null)
                {
                    if (SwallowedSinceStart)
                    {
                        SwallowedSinceStart = false; 
                        return;
                    }
                    // Chain levels above 2 share the third setting. Example: level 4 clamps to 2;
                    // with GuardDamage[2] at 1.5 and BlockHitDamage at 0.8 the hit gets x1.2.
                    int level = Mathf.Clamp(Refs.ChainLevel(current), 0, 2);
                    current.m_damageMultiplier = Plugin.GuardDamage[level].Value * Plugin.BlockHitDamage.Value;
                    // Height is overridden only when a guard video clip exists for this level and
                    // its height is positive; otherwise the attack keeps its own height.
                    float defH = Plugin.GuardVideoClipOf(level) != null
                                 ? VideoHit.GuardHitHeight(level) : 0f;
                    if (defH > 0f)
                        current.m_attackHeight = defH;
                    Plugin.Log.LogDebug(
                        $"Defence hit {level + 1} of 3: damage x{current.m_damageMultiplier:0.##} " +
                        $"(base {Plugin.GuardDamage[level].Value:0.##} x block-hit scale {Plugin.BlockHitDamage.Value:0.##}) " +
                        $"({(pendingContinuing ? "continuing the combo" : "fresh chain")}, {pendingGap:0.00}s since the last defence hit).");
                }
            }
        }

        internal static void DamagePrefix(Character __instance)
        {
            damaged = __instance;
        }

        internal static void DamageFinalizer()
        {
            damaged = null;
        }

        /// <summary>
        /// Outside a damage call on this character, a local player in a guard chain is reported as
        /// not blocking while a defence hit runs. With a shield, that means while the guard attack
        /// is unfinished. Without one, it means while the chain level is at least 0 or within 0.35
        /// s of the last activity.
        /// </summary>
        internal static void IsBlockingPostfix(Humanoid __instance, ref bool __result)
        {
            if (damaged != __instance)
            {
                if (__result && __instance == Player.m_localPlayer)
                {
                    var g = __instance.GetComponent<ComboState>();
                    if (g != null && g.Guard)
                    {
                        bool shield = HoldsShield(__instance);
                        bool hit = shield ? DefenceHitRunning(__instance)
                                          : (g.Level >= 0 || Time.time < g.LastActive + 0.35f);
                        if (hit) __result = false;
                    }
                }
                return;
            }
            // Inside a damage call, a player whose blocking field is set and whose current attack
            // is a guard hit is reported as blocking, unless staggering or dodging, so the
            // incoming hit can still be blocked mid-swing.
            if (__result) return;
            if (!(__instance is Player)) return;
            if (Refs.Blocking == null || Refs.CurrentAttack == null) return;
            if (!(Refs.Blocking.GetValue(__instance) is bool b && b)) return;

            var current = Refs.CurrentAttack.GetValue(__instance) as Attack;
            if (current == null || current.m_attackAnimation != Plugin.GuardTrigger) return;

            if (__instance.IsStaggering() || __instance.InDodge()) return;

            __result = true;
        }

        /// <summary>
        /// While a guard chain has a level, a buffered attack click on the local player is reset to
        /// 0.5 so it stays queued; a value of zero or below means no click and is left alone.
        /// </summary>
        internal static void KeepQueuedClick(ComboState st, ZSyncAnimation zanim)
        {
            if (st == null || !st.Guard || st.Level < 0 || Refs.QueuedAttack == null) return;
            var h = zanim.GetComponent<Humanoid>();
            if (h == null || h != Player.m_localPlayer) return;
            var pl = h as Player;
            if (pl == null || Refs.QueuedAttack(pl) <= 0f) return;
            Refs.QueuedAttack(pl) = 0.5f;
        }

        /// <summary>
        /// Lowers the block animator bool through the hash read from a static field, and clears the
        /// humanoid's internal blocking flag.
        /// </summary>
        private static void ClearBlockPose(Humanoid h, ZSyncAnimation zanim)
        {
            if (Refs.BlockingAnimHash != null)
                zanim.SetBool((int)Refs.BlockingAnimHash.GetValue(null), false);
            if (h != null && Refs.InternalBlocking != null)
                Refs.InternalBlocking(h) = false;
        }

        internal static void SnapToBlockOnPress(ZSyncAnimation zanim, ComboState st, GameObject spear, FlipMark mark, int level)
        {
            // Acts only on the rising edge of the block button, during a chain given either by the
            // level argument or by the ComboState level being at least 0.
            bool held = BlockButtonHeld();
            bool justPressed = held && !blockWasHeld;
            // The held state is recorded before the option check, so a press made while the option
            // is off does not fire later.
            blockWasHeld = held;
            if (!justPressed || !Plugin.DefenceCombo.Value) return;
            var h = zanim.GetComponent<Humanoid>();
            if (h == null || h != Player.m_localPlayer) return;
            if (!(level >= 0 || (st != null && st.Level >= 0))) return;

            if (mark != null && spear != null)
            {
                // Flips the spear for 1.5 s and applies the pose, then raises the block bool and
                // internal flag directly instead of playing a swing.
                mark.Flipped = true;
                mark.ReflipAt = Time.time + 1.5f;
                SpearFlip.ApplyPose(spear, mark, -1);
            }
            if (Refs.BlockingAnimHash != null)
                zanim.SetBool((int)Refs.BlockingAnimHash.GetValue(null), true);
            if (Refs.InternalBlocking != null)
                Refs.InternalBlocking(h) = true;
            Plugin.Log.LogDebug("[block] RMB during a chain - block stance snapped in (no side swing)");
        }

        private static bool blockWasHeld;

        internal static void SuppressBlockPose(ZSyncAnimation zanim, ComboState st)
        {
            // Applies only inside the GuardReset window after the guard chain's last activity, and
            // only while the block field or block button is on.
            if (st == null || !Plugin.DefenceCombo.Value || Refs.BlockingAnimHash == null) return;
            if (!st.Guard || Time.time > st.LastActive + Plugin.GuardReset.Value) return;
            var h = zanim.GetComponent<Humanoid>();
            if (h == null || h != Player.m_localPlayer) return;
            bool rmb = Refs.Blocking != null && Refs.Blocking.GetValue(h) is bool b && b;
            if (!rmb && !BlockButtonHeld()) return;

            // With a shield and no unfinished attack, ReturnToBlock takes over and the
            // KeepBlockPose handling below is skipped.
            if (HoldsShield(h))
            {
                var cur = Refs.CurrentAttack?.GetValue(h) as Attack;
                if (cur == null || cur.IsDone()) { ReturnToBlock(h, zanim, st); return; }
            }
            if (Plugin.KeepBlockPose.Value)
            {
                if (Refs.BlockingAnimHash != null)
                    zanim.SetBool((int)Refs.BlockingAnimHash.GetValue(null), true);
                if (Refs.InternalBlocking != null)
                    Refs.InternalBlocking(h) = true;
            }
            else
            {
                ClearBlockPose(h, zanim);
            }
        }

        /// <summary>
        /// Any left-hand item that is not a torch counts as a shield.
        /// </summary>
        private static bool HoldsShield(Humanoid h) =>
            !TriggerPatch.LeftHandEmpty(h) && !TriggerPatch.LeftHandTorch(h);

        private static bool DefenceHitRunning(Humanoid h)
        {
            var cur = Refs.CurrentAttack?.GetValue(h) as Attack;
            return cur != null && cur.m_attackAnimation == Plugin.GuardTrigger && !cur.IsDone();
        }

        private static void ReturnToBlock(Humanoid h, ZSyncAnimation zanim, ComboState st)
        {
            if (Refs.BlockingAnimHash != null)
                zanim.SetBool((int)Refs.BlockingAnimHash.GetValue(null), true);
            // The block bool is raised on every call, but the cross-fade happens at most once per
            // chain: BlockReturned is set before the animator checks, so a missing animator or
            // state is not retried.
            if (st.BlockReturned || st.Level < 0 || h.InDodge() || Refs.AnimatorOf == null) return;
            st.BlockReturned = true;
            var a = Refs.AnimatorOf(zanim);
            if (a == null || !a.HasState(0, ShieldBlockingState)) return;
            // During a transition the target state is compared, so a fade already heading to the
            // blocking state is not restarted.
            var cur = a.IsInTransition(0) ? a.GetNextAnimatorStateInfo(0) : a.GetCurrentAnimatorStateInfo(0);
            if (cur.shortNameHash != ShieldBlockingState)
                a.CrossFadeInFixedTime(ShieldBlockingState, 0.1f, 0);
        }
    }

    internal static class WiresShim
    {
        private static bool tried;
        private static float lastLogAt = -10f;

        internal static void Ensure()
        {
            // The flag is set before the lookup, so binding is attempted only once, whether it
            // succeeds, finds nothing or throws.
            if (tried) return;
            tried = true;

            try
            {
                System.Reflection.Assembly asm = null;
                // Matches loaded assemblies by simple name; an assembly not yet loaded when this
                // runs is not found.
                foreach (var a in System.AppDomain.CurrentDomain.GetAssemblies())
                    if (a.GetName().Name == "WiresCombatFlow") { asm = a; break; }

                var t = asm != null ? asm.GetType("WiresCombatFlow.CombatFlow") : null;
                var cancel = t != null ? HarmonyLib.AccessTools.Method(t, "TryCancel") : null;
                if (cancel == null)
                {
                    Plugin.Log.LogInfo("Wires Combat Flow not detected - its recovery-cancel cannot touch the defence hits.");
                    return;
                }

                new Harmony("ixtavio.combospear.wires").Patch(cancel,
                    prefix: new HarmonyMethod(HarmonyLib.AccessTools.Method(typeof(WiresShim), nameof(TryCancelPrefix))));
                Plugin.Log.LogInfo("Wires Combat Flow detected - its recovery-cancel is now skipped while a defence hit plays.");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Could not bind the Wires cancel immunity (" + e.GetType().Name + "); defence hits stay cancellable by it.");
            }
        }

        /// <summary>
        /// Returning false skips the other assembly's cancel. It is skipped while the local
        /// player's current attack is a guard hit, or while guarding: a guard chain within
        /// GuardReset of its last activity, or within 0.5 s of ArmedGuardAt. With no current attack
        /// the cancel runs.
        /// </summary>
        internal static bool TryCancelPrefix(Player player, int cancel)
        {
            if (player != Player.m_localPlayer || Refs.CurrentAttack == null) return true;
            var atk = Refs.CurrentAttack.GetValue(player) as Attack;
            if (atk == null) return true;

            var st = player.GetComponent<ComboState>();
            bool guarding = (st != null && st.Guard && Time.time <= st.LastActive + Plugin.GuardReset.Value) ||
                            Time.time <= GuardCombo.ArmedGuardAt + 0.5f;
            if (atk.m_attackAnimation != Plugin.GuardTrigger && !guarding) return true;

            // Logs at most once every 2 s, however often the cancel is suppressed.
            if (Time.time - lastLogAt > 2f)
            {
                lastLogAt = Time.time;
                Plugin.Log.LogDebug("Wires recovery-cancel suppressed during a defence hit (its Stop/reject/crossfade skipped).");
            }
            return false;
        }
    }
}
